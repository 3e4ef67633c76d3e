/*
 * Covers the self-update path: manifest parsing and field checks, RSA signature verification
 * against a test certificate or the pinned publisher, the version-or-hash update rule, zip
 * verification and extraction, the download host allow list, and the writability check on the
 * target exe. Manifests are built from a JSON template, re-signed with the test key whenever a
 * field changes, and then checked through AppUpdater.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Belnevo.Common;

namespace Belnevo.Common.Tests;

public class UpdateTests
{
    static readonly RSA Key = RSA.Create(2048);
    // Testin kendi yayıncı sertifikası; sabitlenmiş yayıncı anahtarı için anahtar üretilmez.
    static readonly byte[] CertDer = new CertificateRequest("CN=Test Publisher", Key, HashAlgorithmName.SHA256,
        RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1)).RawData;
    const string Hash = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

    /// <summary>
    /// Signs the manifest's canonical signing text with SHA-256 and PKCS#1 v1.5 and stores it as
    /// base64, so changing any field covered by that text afterwards invalidates the signature.
    /// </summary>
    static UpdateManifest Signed(UpdateManifest m) => m with
    {
        Signature = Convert.ToBase64String(Key.SignData(Encoding.UTF8.GetBytes(m.CanonicalSigningText()),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)),
    };

    /// <summary>
    /// Values are pasted in raw, which lets a test turn zipSize into a JSON string.
    /// </summary>
    static string Json(string version = "2.5.0", string url = "https://www.belnevo.example/b.zip",
        string sha = Hash, string size = "1024") =>
        $$"""{"version":"{{version}}","zipUrl":"{{url}}","zipSha256":"{{sha}}","exeSha256":"{{Hash}}","zipSize":{{size}}}""";

    [Fact]
    public void ParseRefusesBadFields()
    {
        var m = UpdateManifest.Parse(Json());
        Assert.Equal(1024, m.ZipSize);
        // Each case breaks one field: a non-numeric version, a host off the allow list, plain
        // http, a short hash, and a quoted size.
        foreach (var bad in new[] { Json(version: "2.x"), Json(url: "https://evil.example/b.zip"),
                     Json(url: "http://belnevo.example/b.zip"), Json(sha: "abc"), Json(size: "\"1024\"") })
            Assert.Throws<InvalidDataException>(() => UpdateManifest.Parse(bad));
    }

    [Fact]
    public void SignatureChecksTheTestCertificateAndThePinnedOneStaysInForce()
    {
        var m = Signed(UpdateManifest.Parse(Json()));
        Assert.True(AppUpdater.VerifyManifestSignature(m, CertDer));
        // ZipSize is part of the signed text, so changing it by one fails verification.
        Assert.False(AppUpdater.VerifyManifestSignature(m with { ZipSize = 1025 }, CertDer));
        // Without the test certificate only the pinned publisher is tried, and it did not sign
        // this manifest.
        Assert.False(AppUpdater.VerifyManifestSignature(m));
    }

    [Fact]
    public void IsUpdateAvailableRules()
    {
        var m = UpdateManifest.Parse(Json());
        Assert.False(AppUpdater.IsUpdateAvailable("2.4.0", Hash, m));           // aynı dosya
        Assert.True(AppUpdater.IsUpdateAvailable("2.4.17", "", m));             // daha yeni
        // Versions compare numerically per part, so 2.10.0 counts as newer than 2.5.0.
        Assert.False(AppUpdater.IsUpdateAvailable("2.10.0", "ff", m));          // daha eski
        Assert.True(AppUpdater.IsUpdateAvailable("2.5.0", "ff", m));            // aynı sürüm, başka dosya
        // An equal version with no known exe hash is not treated as a different file.
        Assert.False(AppUpdater.IsUpdateAvailable("2.5.0", "", m));
    }

    [Fact]
    public void VerifyAndExtractZipTakesOnlyAMatchingZip()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var exe = new byte[200];
        // The exe bytes only begin with 'MZ' and carry no signature, which is why Authenticode
        // checking is turned off below.
        exe[0] = (byte)'M'; exe[1] = (byte)'Z';
        var zip = Path.Combine(dir, "b.zip");
        using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
        using (var e = z.CreateEntry("Belnevo.exe").Open()) e.Write(exe);
        string Sha(byte[] b) => Convert.ToHexString(SHA256.HashData(b)).ToLowerInvariant();
        // ZipSize is 0 here and extraction still succeeds.
        var m = Signed(new UpdateManifest("2.5.0", AppUpdater.DefaultDownloadUrl, AppUpdater.ComputeFileSha256(zip), Sha(exe), 0));

        var path = AppUpdater.VerifyAndExtractZip(zip, m, Path.Combine(dir, "out"), CertDer, verifyAuthenticode: false);
        Assert.Equal(exe, File.ReadAllBytes(path));

        // The manifest is re-signed, so only the zip hash mismatch can cause the refusal.
        var other = Signed(m with { ZipSha256 = Hash });
        Assert.Throws<InvalidDataException>(() =>
            AppUpdater.VerifyAndExtractZip(zip, other, Path.Combine(dir, "out2"), CertDer, verifyAuthenticode: false));
        // A refused zip leaves no output directory behind.
        Assert.False(Directory.Exists(Path.Combine(dir, "out2")));
    }

    [Fact]
    public async Task DownloadsStayOnTheAllowListAndTargetMustBeWritable()
    {
        await Assert.ThrowsAsync<InvalidDataException>(() => AppUpdater.CheckAsync(null, "https://evil.example/version.json"));
        // The host merely begins with the allowed name, and the allow list still refuses it.
        var m = UpdateManifest.Parse(Json()) with { ZipUrl = "https://belnevo.example.evil.example/b.zip" };
        await Assert.ThrowsAsync<InvalidDataException>(() => AppUpdater.DownloadAndVerifyAsync(m));

        var dir = Directory.CreateTempSubdirectory().FullName;
        Assert.True(AppUpdater.CanWriteTargetExe(Path.Combine(dir, "Belnevo.exe")));
        // A target whose folder does not exist is reported as not writable.
        Assert.False(AppUpdater.CanWriteTargetExe(Path.Combine(dir, "yok", "Belnevo.exe")));
    }
}
