/*
 * Parses update-manifest JSON into an immutable record, checking each field and normalizing its
 * text, and builds the exact text that a signature is checked against. Parse reports any bad field
 * with InvalidDataException. Allowed URLs, hash format and size limits come from AppUpdater.
 * UpdateCheckResult pairs the local version and exe hash with a remote manifest, which may be
 * null.
 */
using System.IO;
using System.Text.Json;

namespace Belnevo.Common;

public sealed record UpdateManifest(
    string Version,
    string ZipUrl,
    string ZipSha256,
    string ExeSha256,
    long ZipSize,
    string Signature = "")
{
    /// <summary>
    /// A fixed header and the fields joined by newlines, leaving out Signature itself. Changing the
    /// order or format changes the signed text, so signatures made over the old text would no
    /// longer match.
    /// </summary>
    public string CanonicalSigningText() =>
        $"BELNEVO-MANIFEST-V1\n{Version}\n{ZipUrl}\n{ZipSha256}\n{ExeSha256}\n{ZipSize}";

    public static UpdateManifest Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            throw new InvalidDataException("Boş güncelleme bildirimi.");

        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("Güncelleme bildirimi JSON nesnesi değil.");

        var version = GetString(root, "version");
        // The trimmed value must parse as System.Version: "1.2.3" passes, "v1.2" fails.
        if (string.IsNullOrWhiteSpace(version) || !System.Version.TryParse(version.Trim(), out _))
            throw new InvalidDataException("Geçersiz sürüm numarası.");
        version = version.Trim();

        // A missing or non-string zipUrl becomes empty, so it falls back to the default URL, which
        // still has to pass the allow check.
        var zipUrl = GetString(root, "zipUrl")?.Trim() ?? "";
        if (zipUrl.Length == 0)
            zipUrl = AppUpdater.DefaultDownloadUrl;
        if (!AppUpdater.IsAllowedUrl(zipUrl))
            throw new InvalidDataException("İzin verilmeyen indirme adresi.");

        var zipSha = GetString(root, "zipSha256");
        if (!AppUpdater.IsValidSha256(zipSha))
            throw new InvalidDataException("Geçersiz zipSha256 değeri.");
        // Trimming and lowercasing means an uppercase hex value gives the same canonical text as
        // its lowercase form.
        zipSha = zipSha!.Trim().ToLowerInvariant();

        var exeSha = GetString(root, "exeSha256");
        if (!AppUpdater.IsValidSha256(exeSha))
            throw new InvalidDataException("Geçersiz exeSha256 değeri.");
        exeSha = exeSha!.Trim().ToLowerInvariant();

        // A missing zipSize stays 0. A present one must be a JSON integer from 0 to
        // AppUpdater.MaxZipBytes, so a quoted "1024" is rejected.
        long zipSize = 0;
        if (root.TryGetProperty("zipSize", out var sz))
        {
            if (sz.ValueKind != JsonValueKind.Number || !sz.TryGetInt64(out zipSize) ||
                zipSize < 0 || zipSize > AppUpdater.MaxZipBytes)
                throw new InvalidDataException("Geçersiz zipSize değeri.");
        }

        // A missing signature becomes empty, matching the record's default.
        var signature = GetString(root, "signature")?.Trim() ?? "";
        return new UpdateManifest(version, zipUrl, zipSha, exeSha, zipSize, signature);
    }

    /// <summary>
    /// Returns null for a missing property and for any non-string value, such as a number.
    /// </summary>
    private static string? GetString(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}

public sealed record UpdateCheckResult(
    bool UpdateAvailable,
    string CurrentVersion,
    string LocalExeSha256,
    UpdateManifest? Remote);
