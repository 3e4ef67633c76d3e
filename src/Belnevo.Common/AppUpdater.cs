/*
 * Checks for, downloads, verifies and installs a newer build of the application executable.
 * CheckAsync fetches a size-capped JSON manifest from an allowed HTTPS host, verifies its RSA
 * signature against a pinned certificate, and compares its version and executable hash with the
 * running copy. DownloadAndVerifyAsync streams the zip into a fresh temp folder and hands it to
 * VerifyAndExtractZip, which rechecks the signature, then the zip hash, the extracted exe's header
 * and hash, and on Windows its Authenticode signer. LaunchSelfReplace then starts a batch script
 * that waits for this process to exit, swaps the executable and restarts it. Every HTTP request
 * passes through SendWithSafeRedirectsAsync, so each redirect target is checked again by
 * IsAllowedUrl.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Belnevo.Common;

public static class AppUpdater
{
    public const string DefaultManifestUrl = "https://belnevo.example/version.json";
    public const string DefaultDownloadUrl = "https://belnevo.example/belnevo.zip";
    /// <summary>
    /// 200 MiB, i.e. 209,715,200 bytes; it is enforced both on the declared length and on the bytes
    /// actually received.
    /// </summary>
    public const long MaxZipBytes = 200L * 1024 * 1024;

    // Pinlenmiş yayıncı sertifikası.
    public const string PinnedSigningCertSha256 = "3301b3261cd412236ed608403acd158e951d00ff503c2a66e777f77382e6886b";

    /// <summary>
    /// DER bytes of the publisher certificate, base64-encoded; VerifyManifestSignature loads it
    /// whenever the caller passes no certificate of its own.
    /// </summary>
    public const string PinnedSigningCertDerBase64 =
        "MIIDCjCCAfKgAwIBAgIQc+0qDniWNpFGqzkFIEFO+jANBgkqhkiG9w0BAQsFADAdMRsw" +
        "GQYDVQQDDBJBbGRlRml4IExvY2FsIFRlc3QwHhcNMjYwODIyMjI0OTAxWhcNMjcwODIy" +
        "MjI1OTAxWjAdMRswGQYDVQQDDBJBbGRlRml4IExvY2FsIFRlc3QwggEiMA0GCSqGSIb3" +
        "DQEBAQUAA4IBDwAwggEKAoIBAQC5QAKXt2cAsJTGeQvYMl84r+Pl9+gMXt0hqas4+mEl" +
        "lo3ijbrIW48UjuJGcpVFkOEA9E/U+r/4p2Q8d3ByXtQcjB+0PY4pXHZRlW25yUyUoKMq" +
        "qxX+8Pw1wQ7/+qSPMDiF3A75qliEgQ7idijfOZYT+YMcKQKvaxVZwgBVjwAIjxfKFHq8" +
        "Z3T89sLqRCe3iQ+ijztM+97hFL8F/57hUjMcxSY+MqCLCyUgx+k6EKsIGM9Mt0WinKng" +
        "7jLMSKF4EnuzsKu7gzp40euzHhUnt8sYgegvP/sMFy27C37JJfIapDo9Pqydw0R2PY/z" +
        "MDgHY0czAAZPCy6m4DgGDFEG/5SdAgMBAAGjRjBEMA4GA1UdDwEB/wQEAwIHgDATBgNV" +
        "HSUEDDAKBggrBgEFBQcDAzAdBgNVHQ4EFgQUdlXpNJEVRw521W6WiEp+gHTsceQwDQYJ" +
        "KoZIhvcNAQELBQADggEBAKaCm6IBxQdZ6B9V+ahvMP6ZohCLlHWl1I1dw1EPxkm2sBGg" +
        "rmHE+VoLUojA31wYwVJ4FSgxzfjKZs+27E3ymC7g70+B4p8VdkDKmU7FSMSgOFS7/y9I" +
        "4bLjwHvhj0qWrcMSJWyAtdcTOQo/6Hq+L7hHsKSav+/dnQ/12j+9JGLFUjw5Tf4UulHp" +
        "rxv/3IqG3eVuQc59QGLF6pr1rBT6jqsAmLnF4cNjpYa0+vQkRCR8Mrfp6pkS9Xx2dvUx" +
        "V25hDGKTFg2ffLdCpUjgwRL0K7c7nr6C8bdFWb8XhZpMDknnaAPOjCjjxjBV8gJzO3QL" +
        "2IxL0TXcElMYzEvdk2N5+I0=";

    /// <summary>
    /// 32 KiB (32,768 bytes) cap on the manifest body, checked against Content-Length and again
    /// while reading.
    /// </summary>
    private const int MaxManifestBytes = 32 * 1024;
    /// <summary>
    /// Number of redirects followed; the request loop allows MaxRedirects + 1 requests in total.
    /// </summary>
    private const int MaxRedirects = 2;

    // WinVerifyTrust — uzak sunucu erişimi yok (WTD_REVOKE_NONE), izin verilen kök ve uzak CRL/OCSP çağrısı engellenir.
    [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust")]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionId, ref WintrustData pWVTData);

    /// <summary>
    /// Managed mirror of WINTRUST_DATA; field order must match the native struct, because it is
    /// passed by reference to WinVerifyTrust.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WintrustData
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    /// <summary>
    /// Flag values written into WintrustData: no UI, file-based verification, a verify call
    /// followed by a close call, and provider flags that limit revocation and URL retrieval.
    /// </summary>
    private const uint WtdUiNone = 2;
    private const uint WtdRevokeNone = 0;
    private const uint WtdChoiceFile = 1;
    private const uint WtdStateActionVerify = 1;
    private const uint WtdStateActionClose = 2;
    private const uint WtdRevocationCheckNone = 0x00000010;
    private const uint WtdCacheOnlyUrlRetrieval = 0x00001000;

    // CERT_E_UNTRUSTEDROOT / CERT_E_UNTRUSTEDTESTROOT — pinlenmiş yerel test kökü doğrulanırken
    // sistem güven deposu test kökünü henüz reddedebilir; bu durumda SHA-256 pin kontrolüyle devam edilir.
    private const int CertEUntrustedRoot = unchecked((int)0x800B0109);
    private const int CertEUntrustedTestRoot = unchecked((int)0x800B010D);

    /// <summary>
    /// Manifest imzasını pinlenmiş yayıncı sertifikasının açık anahtarıyla RSA-SHA256 doğrular.
    /// Geçersiz imza durumunda istemci yapılandırılmış manifesti hiçbir zaman uygulamaz.
    /// </summary>
    /// <param name="utcNow">Testler için sabit UTC; null ise şimdiki zamana göre sertifika NotBefore/NotAfter kontrol edilir.</param>
    public static bool VerifyManifestSignature(
        UpdateManifest manifest,
        byte[]? trustedCertDer = null,
        DateTimeOffset? utcNow = null)
    {
        // A missing or blank signature is rejected before any decoding or certificate work.
        if (string.IsNullOrWhiteSpace(manifest.Signature))
        {
            return false;
        }

        try
        {
            // Surrounding whitespace is trimmed; invalid base64 throws and is turned into false by
            // the catch below.
            var signature = Convert.FromBase64String(manifest.Signature.Trim());

            // A caller-supplied DER certificate replaces the embedded one.
            using var cert = X509CertificateLoader.LoadCertificate(trustedCertDer ?? Convert.FromBase64String(PinnedSigningCertDerBase64));
            var now = (utcNow ?? DateTimeOffset.UtcNow).UtcDateTime;
            // The certificate must be inside its validity window at "now"; passing a fixed utcNow
            // makes this check repeatable.
            if (now < cert.NotBefore.ToUniversalTime() || now > cert.NotAfter.ToUniversalTime())
            {
                return false;
            }

            // A certificate without an RSA key yields null here, and the signature is then
            // rejected.
            using var rsa = cert.GetRSAPublicKey();
            if (rsa is null)
            {
                return false;
            }

            // The signature covers the UTF-8 bytes of the manifest's canonical text, not the raw
            // JSON that was downloaded, so field order or spacing in the JSON does not affect the
            // check.
            var messageBytes = System.Text.Encoding.UTF8.GetBytes(manifest.CanonicalSigningText());
            return rsa.VerifyData(messageBytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch
        {
            // Any exception from decoding, loading or verification counts as an invalid signature.
            return false;
        }
    }

    /// <summary>
    /// Runs the WinVerifyTrust generic verify action on a file. It returns true on success, or,
    /// when allowUntrustedRoot is set, on the two untrusted-root errors, leaving the signer pin
    /// check to the caller.
    /// </summary>
    private static bool VerifyAuthenticodeSignatureWithWinVerifyTrust(string exePath, bool allowUntrustedRoot)
    {
        // WINTRUST_ACTION_GENERIC_VERIFY_V2
        var action = new Guid("{00AAC56B-CD44-11D0-8CC2-00C04FC295EE}");

        // WINTRUST_FILE_INFO holds a size, a path pointer, a file handle and a subject GUID
        // pointer, which takes 32 bytes in a 64-bit process and 16 in a 32-bit one.
        var fileInfoSize = IntPtr.Size == 8 ? 32 : 16;
        var pPath = Marshal.StringToCoTaskMemUni(exePath);
        var pFileInfo = Marshal.AllocHGlobal(fileInfoSize);
        // cbStruct is the marshalled size of WintrustData, 88 bytes with 8-byte pointers and
        // padding, or 52 bytes with thirteen 4-byte fields.
        var data = new WintrustData
        {
            cbStruct = (uint)(IntPtr.Size == 8 ? 88 : 52),
            dwUIChoice = WtdUiNone,
            fdwRevocationChecks = WtdRevokeNone,
            dwUnionChoice = WtdChoiceFile,
            pFile = pFileInfo,
            dwStateAction = WtdStateActionVerify,
            dwProvFlags = WtdRevocationCheckNone | WtdCacheOnlyUrlRetrieval
        };

        try
        {
            // Fills WINTRUST_FILE_INFO: size at offset 0, the path after it, then a null handle
            // and a null subject GUID at pointer-sized offsets.
            Marshal.WriteInt32(pFileInfo, 0, fileInfoSize);
            Marshal.WriteIntPtr(pFileInfo, IntPtr.Size == 8 ? 8 : 4, pPath);
            Marshal.WriteIntPtr(pFileInfo, IntPtr.Size == 8 ? 16 : 8, IntPtr.Zero);
            Marshal.WriteIntPtr(pFileInfo, IntPtr.Size == 8 ? 24 : 12, IntPtr.Zero);

            var result = WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            // Zero means the signature chain verified fully.
            if (result == 0)
            {
                return true;
            }

            return allowUntrustedRoot
                && (result == CertEUntrustedRoot || result == CertEUntrustedTestRoot);
        }
        finally
        {
            // The close call releases the state data from the verify call and must run before the
            // unmanaged buffers are freed.
            data.dwStateAction = WtdStateActionClose;
            WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            Marshal.FreeHGlobal(pFileInfo);
            Marshal.FreeCoTaskMem(pPath);
        }
    }

    /// <summary>
    /// Çalıştırılmadan önce mevcut exe üzerinde Authenticode doğrulaması (pinlenmiş yayıncı sertifikası).
    /// </summary>
    /// <param name="expectedCertSha256">Beklenen SHA-256 imzalayıcı sertifika hash'i; varsayılan: gömülü yayıncı.</param>
    /// <param name="allowPinnedUntrustedRoot">Kendinden imzalı yayıncı kök güvenilmiyorsa (CERT_E_UNTRUSTEDROOT), sertifika parmak izi kontrolüyle devam edilir.</param>
    public static bool VerifyAuthenticodeSigner(
        string exePath,
        string expectedCertSha256 = PinnedSigningCertSha256,
        bool allowPinnedUntrustedRoot = true,
        DateTimeOffset? utcNow = null)
    {
        // Outside Windows, and for blank or missing paths, the result is false without calling
        // native code.
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
        {
            return false;
        }

        try
        {
            if (!VerifyAuthenticodeSignatureWithWinVerifyTrust(exePath, allowPinnedUntrustedRoot))
            {
                return false;
            }

            // Takes the signer certificate from the file's embedded signature and reloads it to
            // read its validity dates and compute a SHA-256 hash.
            using var signer = X509Certificate.CreateFromSignedFile(exePath);
            using var cert = X509CertificateLoader.LoadCertificate(signer.GetRawCertData());
            var now = (utcNow ?? DateTimeOffset.UtcNow).UtcDateTime;
            if (now < cert.NotBefore.ToUniversalTime() || now > cert.NotAfter.ToUniversalTime())
            {
                return false;
            }

            // The certificate's SHA-256 hash in lowercase hex is compared case-insensitively with
            // the expected pin. This is what accepts a file that the previous step passed only
            // because of an untrusted root.
            var thumb = Convert.ToHexString(cert.GetCertHash(HashAlgorithmName.SHA256)).ToLowerInvariant();
            return string.Equals(thumb, expectedCertSha256, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Version of the entry assembly as major.minor.build, also sent in the User-Agent header.
    /// </summary>
    public static string CurrentVersion
    {
        get
        {
            var version = Assembly.GetEntryAssembly()?.GetName().Version;
            if (version is not null)
            {
                // Build is -1 when the version has only two parts, so "2.4" becomes "2.4.0".
                return $"{version.Major}.{version.Minor}.{Math.Max(0, version.Build)}";
            }

            // Used when no entry assembly or version is available.
            return "2.0.0";
        }
    }

    /// <summary>
    /// Accepts only absolute HTTPS URLs without user info whose host is one of the two listed
    /// names; manifest, download and redirect URLs are all checked here.
    /// </summary>
    public static bool IsAllowedUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
        {
            return false;
        }

        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Kullanıcı bilgisi içeren fake host hilelerini engelle.
        if (!string.IsNullOrEmpty(uri.UserInfo))
        {
            return false;
        }

        return string.Equals(uri.Host, "belnevo.example", StringComparison.OrdinalIgnoreCase)
            || string.Equals(uri.Host, "www.belnevo.example", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True only for exactly 64 hex digits of either case once surrounding whitespace is removed;
    /// null or blank input gives false.
    /// </summary>
    public static bool IsValidSha256(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex))
        {
            return false;
        }

        var span = hex.AsSpan().Trim();
        if (span.Length != 64)
        {
            return false;
        }

        for (var i = 0; i < span.Length; i++)
        {
            var c = span[i];
            var ok = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
            if (!ok)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Hashes the whole file as a stream and returns lowercase hex. The share flags let it read a
    /// file that another process holds open for writing or deletion.
    /// </summary>
    public static string ComputeFileSha256(string path)
    {
        using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>Sadece farklı exe hash veya üst manifest sürümü olduğunda güncelleme var say (ör: 2.4.17 yerel vs 2.4.6 manifest).</summary>
    public static bool IsUpdateAvailable(string currentVersion, string localExeSha256, UpdateManifest remote)
    {
        // An identical executable hash means nothing to install, whatever the versions say.
        if (!string.IsNullOrEmpty(localExeSha256)
            && string.Equals(localExeSha256, remote.ExeSha256, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // If either version string does not parse, no update is reported.
        if (!Version.TryParse(currentVersion, out var local) || !Version.TryParse(remote.Version, out var remoteVer))
        {
            return false;
        }

        // Version compares parts numerically: manifest 2.4.6 against local 2.4.17 compares 6 with
        // 17, so it falls to the branch below and returns false.
        if (remoteVer > local)
        {
            return true;
        }

        if (remoteVer < local)
        {
            return false;
        }

        // Aynı semver ama dosya farklı (derleme yükseldi) tam güncelleme gerekli
        return !string.IsNullOrEmpty(localExeSha256)
            && !string.Equals(localExeSha256, remote.ExeSha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns whether an update applies, together with the current version, the local hash and the
    /// verified manifest. It throws InvalidDataException for a rejected URL, an oversized or badly
    /// signed manifest, or a redirect problem.
    /// </summary>
    public static async Task<UpdateCheckResult> CheckAsync(
        string? currentExePath = null,
        string manifestUrl = DefaultManifestUrl,
        CancellationToken ct = default)
    {
        if (!IsAllowedUrl(manifestUrl))
        {
            throw new InvalidDataException("Geçersiz bildirim adresi.");
        }

        // Automatic redirects are off so that SendWithSafeRedirectsAsync can check each hop
        // against the allowed hosts.
        using var handler = new HttpClientHandler { AllowAutoRedirect = false };
        using var client = CreateHttpClient(handler, TimeSpan.FromSeconds(10));
        using var resp = await SendWithSafeRedirectsAsync(client, manifestUrl, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();

        var contentLength = resp.Content.Headers.ContentLength;
        // A declared length over the limit is rejected before reading; a missing header leaves
        // only the running check below.
        if (contentLength is > MaxManifestBytes)
        {
            throw new InvalidDataException("Güncelleme bildirimi çok büyük.");
        }

        await using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        await using var ms = new MemoryStream();
        var buf = new byte[4096];
        int n;
        while ((n = await stream.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
        {
            // The running total is checked before each write, so a body with no or false
            // Content-Length still stops at 32 KiB.
            if (ms.Length + n > MaxManifestBytes)
            {
                throw new InvalidDataException("Güncelleme bildirimi boyut sınırı aşıldı.");
            }

            ms.Write(buf, 0, n);
        }

        var json = System.Text.Encoding.UTF8.GetString(ms.ToArray());
        var manifest = UpdateManifest.Parse(json);
        // The signature is verified before the manifest is used for any decision.
        if (!VerifyManifestSignature(manifest, utcNow: null))
        {
            throw new InvalidDataException("Güncelleme bildirimi imza doğrulaması başarısız.");
        }

        var curVer = CurrentVersion;
        var localHash = "";
        if (!string.IsNullOrWhiteSpace(currentExePath) && File.Exists(currentExePath))
        {
            // Hashing can take a while on a large exe, so it runs off the calling thread;
            // localHash stays empty when no path is given or the file is missing.
            localHash = await Task.Run(() => ComputeFileSha256(currentExePath), ct).ConfigureAwait(false);
        }

        return new UpdateCheckResult(IsUpdateAvailable(curVer, localHash, manifest), curVer, localHash, manifest);
    }

    /// <summary>Zip içinden yalnızca Belnevo.exe çıkarır; manifest SHA-256 ile doğrular.</summary>
    public static string VerifyAndExtractZip(
        string zipPath,
        UpdateManifest manifest,
        string destDir,
        byte[]? trustedCertDer = null,
        bool verifyAuthenticode = true)
    {
        // The signature is checked again here, so a manifest passed in from any source is verified
        // before its hashes are trusted.
        if (!VerifyManifestSignature(manifest, trustedCertDer, utcNow: null))
        {
            throw new InvalidDataException("Güncelleme bildirimi imza doğrulaması başarısız.");
        }

        // The whole zip must match the manifest hash before the archive is opened.
        if (!string.Equals(ComputeFileSha256(zipPath), manifest.ZipSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("ZIP SHA-256 doğrulaması başarısız.");
        }

        Directory.CreateDirectory(destDir);
        // The fixed output name overwrites any earlier extraction in the same folder.
        var exePath = Path.Combine(destDir, "Belnevo.exe");

        using (var archive = ZipFile.OpenRead(zipPath))
        {
            ZipArchiveEntry? entry = null;
            // Only an entry at the archive root named exactly Belnevo.exe, ignoring case, is
            // taken. The first match wins.
            foreach (var item in archive.Entries)
            {
                // Entries with any path separator are skipped, which keeps extraction to the root
                // of destDir.
                if (item.FullName.Contains('/') || item.FullName.Contains('\\'))
                {
                    continue;
                }

                if (item.FullName.Contains("..", StringComparison.Ordinal))
                {
                    continue;
                }

                if (!string.Equals(item.FullName, "Belnevo.exe", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                entry = item;
                break;
            }

            if (entry is null)
            {
                throw new InvalidDataException("ZIP içinde Belnevo.exe bulunamadı.");
            }

            entry.ExtractToFile(exePath, overwrite: true);
        }

        // Every check from here on deletes the extracted file on failure and then rethrows the
        // original exception.
        try
        {
            var info = new FileInfo(exePath);
            // A file under 64 bytes is rejected before the header is read.
            if (!info.Exists || info.Length < 64)
            {
                throw new InvalidDataException("Çıkarılan dosya geçersiz.");
            }

            using (var header = File.OpenRead(exePath))
            {
                var first = header.ReadByte();
                var second = header.ReadByte();
                // A Windows executable starts with the bytes 'M' 'Z'.
                if (first != 'M' || second != 'Z')
                {
                    throw new InvalidDataException("Çıkarılan dosya geçerli PE (MZ) değil.");
                }
            }

            if (!string.Equals(ComputeFileSha256(exePath), manifest.ExeSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Belnevo.exe SHA-256 doğrulaması başarısız.");
            }

            if (verifyAuthenticode && OperatingSystem.IsWindows())
            {
                // This uses the default pinned hash, not the certificate given in trustedCertDer.
                if (!VerifyAuthenticodeSigner(exePath))
                {
                    throw new InvalidDataException("Belnevo.exe imza sertifikası doğrulanamadı.");
                }
            }
        }
        catch
        {
            try
            {
                if (File.Exists(exePath))
                {
                    File.Delete(exePath);
                }
            }
            catch
            {
                /* ignore */
            }

            throw;
        }

        return exePath;
    }

    /// <summary>
    /// Returns the path of the verified Belnevo.exe inside a new temp folder that also holds the
    /// zip. That folder is deleted on any failure, and on success it is left for LaunchSelfReplace,
    /// whose script removes it.
    /// </summary>
    public static async Task<string> DownloadAndVerifyAsync(
        UpdateManifest manifest,
        IProgress<int>? progress = null,
        CancellationToken ct = default)
    {
        if (!IsAllowedUrl(manifest.ZipUrl))
        {
            throw new InvalidDataException("İzin verilmeyen indirme adresi.");
        }

        // A new GUID per call keeps concurrent or repeated downloads in separate folders.
        var stageDir = Path.Combine(Path.GetTempPath(), "Belnevo.Update." + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stageDir);
        var zipPath = Path.Combine(stageDir, "belnevo.zip");

        try
        {
            using var handler = new HttpClientHandler { AllowAutoRedirect = false };
            using var client = CreateHttpClient(handler, TimeSpan.FromMinutes(3));
            using var resp = await SendWithSafeRedirectsAsync(
                    client, manifest.ZipUrl, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();

            // When the server sends no Content-Length, the manifest's ZipSize serves as the
            // expected total for the size check and progress; if neither exists, progress is only
            // reported at the end.
            var total = resp.Content.Headers.ContentLength ?? (manifest.ZipSize > 0 ? manifest.ZipSize : null);
            if (total is > MaxZipBytes)
            {
                throw new InvalidDataException("Güncelleme paketi boyut sınırını aşıyor.");
            }

            await using (var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            await using (var dst = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buf = new byte[64 * 1024];
                var received = 0L;
                var lastPct = -1;
                int r;
                while ((r = await src.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
                {
                    received += r;
                    // The received count is checked before writing, so the limit holds even when
                    // the declared total is absent or lower.
                    if (received > MaxZipBytes)
                    {
                        throw new InvalidDataException("İndirilen paket boyut sınırını aştı.");
                    }

                    await dst.WriteAsync(buf.AsMemory(0, r), ct).ConfigureAwait(false);
                    if (total is > 0 && progress is not null)
                    {
                        // Example: total 200,000,000 and received 3,000,000 gives 1. The clamp
                        // keeps the value at 100 if more bytes arrive than were declared.
                        var pct = (int)Math.Clamp(received * 100L / total.Value, 0, 100);
                        // A value is reported only when the whole percentage changes, at most once
                        // per point.
                        if (pct != lastPct)
                        {
                            lastPct = pct;
                            progress.Report(pct);
                        }
                    }
                }
            }

            progress?.Report(100);

            // Extraction and hashing run on a worker thread, and the extracted exe goes into the
            // same stage folder as the zip.
            return await Task.Run(
                    () => VerifyAndExtractZip(zipPath, manifest, stageDir),
                    ct)
                .ConfigureAwait(false);
        }
        catch
        {
            try
            {
                Directory.Delete(stageDir, recursive: true);
            }
            catch
            {
                /* ignore */
            }

            throw;
        }
    }

    /// <summary>
    /// Builds a client over the given handler with a per-request timeout and a User-Agent carrying
    /// the current version.
    /// </summary>
    private static HttpClient CreateHttpClient(HttpClientHandler handler, TimeSpan timeout)
    {
        var http = new HttpClient(handler) { Timeout = timeout };
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"BELNEVO/{CurrentVersion}");
        return http;
    }

    private static async Task<HttpResponseMessage> SendWithSafeRedirectsAsync(
        HttpClient client,
        string url,
        HttpCompletionOption completion,
        CancellationToken ct)
    {
        var currentUrl = url;
        // hop runs from 0 to MaxRedirects, so two redirects are followed; a third redirect
        // response leaves the loop and throws.
        for (var hop = 0; hop <= MaxRedirects; hop++)
        {
            var resp = await client.GetAsync(currentUrl, completion, ct).ConfigureAwait(false);
            var code = (int)resp.StatusCode;
            // A 3xx response with no Location header is returned as is, and the callers'
            // EnsureSuccessStatusCode then throws on it.
            if (code is >= 300 and < 400)
            {
                var loc = resp.Headers.Location;
                if (loc is not null)
                {
                    var baseUri = new Uri(currentUrl, UriKind.Absolute);
                    // A relative Location is resolved against the URL that produced it.
                    var next = loc.IsAbsoluteUri ? loc : new Uri(baseUri, loc);
                    // The redirect response is disposed here because only the final response is
                    // handed to the caller, who disposes it.
                    resp.Dispose();
                    var nextUrl = next.AbsoluteUri;
                    if (!IsAllowedUrl(nextUrl))
                    {
                        throw new InvalidDataException("Yönlendirme adresi güvenli değil.");
                    }

                    currentUrl = nextUrl;
                    continue;
                }
            }

            return resp;
        }

        throw new InvalidDataException("Çok fazla yönlendirme.");
    }

    /// <summary>
    /// Tests write access by creating and deleting an empty uniquely named file next to the target;
    /// any failure, including a missing directory, gives false.
    /// </summary>
    public static bool CanWriteTargetExe(string targetExePath)
    {
        try
        {
            var dir = Path.GetDirectoryName(targetExePath);
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
            {
                return false;
            }

            var probe = Path.Combine(dir, ".belnevo-write-probe." + Guid.NewGuid().ToString("N"));
            using (File.Create(probe))
            {
            }

            File.Delete(probe);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Doubles each percent sign so paths survive variable expansion inside the batch file; null
    /// becomes an empty string.
    /// </summary>
    private static string EscapeForBatch(string? value)
    {
        return (value ?? "").Replace("%", "%%");
    }

    /// <summary>
    /// Writes apply-update.cmd into the folder of the new exe and starts it hidden. True means only
    /// that the script started, and the current process must then exit so the script's wait loop
    /// can move on.
    /// </summary>
    public static bool LaunchSelfReplace(string newExePath, string targetExePath, int currentPid, out string? error)
    {
        error = null;
        try
        {
            var stageDir = Path.GetDirectoryName(newExePath);
            if (string.IsNullOrEmpty(stageDir))
            {
                error = "Geçici güncelleme klasörü bulunamadı.";
                return false;
            }

            // The existing exe is renamed to .old first, so it can be restored if moving the new
            // file in fails.
            var tmpOld = targetExePath + ".old";
            var script = Path.Combine(stageDir, "apply-update.cmd");
            var batchOld = EscapeForBatch(tmpOld);
            var batchTarget = EscapeForBatch(targetExePath);
            var batchNew = EscapeForBatch(newExePath);
            var batchStage = EscapeForBatch(stageDir);
            // The script polls tasklist once a second, up to 20 times, until the PID is gone, and
            // continues even if it is not. It then swaps the files, moves .old back if the second
            // move fails, starts the new exe, and removes the stage folder that contains the
            // script itself.
            var cmd = $@"@echo off
setlocal
for /l %%i in (1,1,20) do (
  tasklist /FI ""PID eq {currentPid}"" /FO CSV /NH 2>nul | find "",\""{currentPid}\"""" >nul || goto :ready
  timeout /t 1 /nobreak >nul
)
:ready
if exist ""{batchOld}"" del /f /q ""{batchOld}"" >nul 2>&1
if exist ""{batchTarget}"" move /y ""{batchTarget}"" ""{batchOld}"" >nul 2>&1
if errorlevel 1 exit /b 1
move /y ""{batchNew}"" ""{batchTarget}"" >nul 2>&1
if errorlevel 1 (
  if exist ""{batchOld}"" move /y ""{batchOld}"" ""{batchTarget}"" >nul 2>&1
  exit /b 1
)
if exist ""{batchOld}"" del /f /q ""{batchOld}"" >nul 2>&1
start """" ""{batchTarget}""
(goto) 2>nul & rd /s /q ""{batchStage}""
";
            // Written without a byte-order mark, which cmd.exe would otherwise read as part of the
            // first command.
            File.WriteAllText(script, cmd, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            var psi = new ProcessStartInfo("cmd.exe", "/c \"" + script + "\"")
            {
                CreateNoWindow = true,
                UseShellExecute = false
            };
            Process.Start(psi);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }
}
