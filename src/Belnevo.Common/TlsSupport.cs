/*
 * Supplies TLS for host connections. The host serves one self-signed RSA certificate made on first
 * use, and clients accept it by its SHA-256 pin rather than by chain trust. Both wrappers limit
 * protocols to TLS 1.2 and 1.3, skip revocation checks and disable renegotiation.
 * ValidateHostCertificate is the client's callback: it tolerates only chain and name errors, then
 * checks the certificate's dates, subject, fingerprint length and, when one is given, the pin.
 */
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Belnevo.Common;

public static class TlsSupport
{
    public const SslProtocols Protocols = SslProtocols.Tls12 | SslProtocols.Tls13;
    static X509Certificate2? _cert;
    /// <summary>
    /// Cached after first use. Each CreateSelfSigned call makes a new key pair and fingerprint, so
    /// reusing one certificate keeps the pin stable for the process lifetime.
    /// </summary>
    public static X509Certificate2 HostCertificate => _cert ??= CreateSelfSigned();

    public static X509Certificate2 CreateSelfSigned()
    {
        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest("CN=BELNEVO Host", rsa,
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        var eku = new OidCollection { new("1.3.6.1.5.5.7.3.1") };
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(eku, critical: true));
        // NotBefore is set five minutes back, matching the five-minute allowance
        // ValidateHostCertificate gives for clocks that differ.
        var cert = req.CreateSelfSigned(
            DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(10));
        // Reloading from an exported PFX gives the returned certificate its own private key,
        // independent of rsa, which is disposed when the method returns.
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null,
            X509KeyStorageFlags.Exportable);
    }

    public static async Task<SslStream> WrapServerAsync(
        Stream inner,
        X509Certificate2 cert,
        CancellationToken ct = default)
    {
        var ssl = new SslStream(inner, leaveInnerStreamOpen: false);
        var auth = ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
        {
            ServerCertificate = cert,
            ClientCertificateRequired = false,
            EnabledSslProtocols = Protocols,
            CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
            AllowRenegotiation = false
        });
        // The handshake gets 15 seconds. If the delay finishes first, which also happens when ct
        // is cancelled, the stream and its inner stream are disposed and a timeout IOException is
        // thrown.
        if (await Task.WhenAny(auth, Task.Delay(TimeSpan.FromSeconds(15), ct)) != auth)
        {
            ssl.Dispose();
            throw new IOException("TLS handshake zaman aşımı");
        }
        // Awaiting the finished task rethrows any handshake failure.
        await auth;
        return ssl;
    }

    public static async Task<SslStream> WrapClientAsync(Stream inner, string expectedFingerprint)
    {
        // Without a PIN any self-signed "BELNEVO Host" certificate would pass.
        ArgumentException.ThrowIfNullOrEmpty(expectedFingerprint);
        var ssl = new SslStream(inner, leaveInnerStreamOpen: false);
        await ssl.AuthenticateAsClientAsync(ClientOptions(expectedFingerprint));
        return ssl;
    }

    /// TLS+PIN istemci seçenekleri.
    /// Zincir değil, PIN bağlıdır: BELNEVO Host sertifikası 10 yıllık kendi kendine imzalıdır,
    /// zincir denetimi onu her zaman reddeder.
    public static SslClientAuthenticationOptions ClientOptions(
        string? expectedFingerprint = null) =>
        new()
        {
            TargetHost = "BELNEVO Host",
            RemoteCertificateValidationCallback = (sender, certificate, chain, errors) =>
                ValidateHostCertificate(
                    sender, certificate, chain, errors, expectedFingerprint),
            EnabledSslProtocols = Protocols,
            CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
            AllowRenegotiation = false
        };

    /// Zincir değil sertifikanın kendisi denetlenir: geçerlilik penceresinde olmalı, Subject
    /// "CN=BELNEVO Host" içermeli ve PIN verildiyse SHA-256 parmak izi onunla tutmalıdır.
    public static bool ValidateHostCertificate(
        object? sender,
        X509Certificate? certificate,
        X509Chain? chain,
        SslPolicyErrors errors,
        string? expectedFingerprint = null)
    {
        if (certificate is null) return false;
        const SslPolicyErrors acceptable =
            SslPolicyErrors.RemoteCertificateNameMismatch |
            SslPolicyErrors.RemoteCertificateChainErrors;
        // Any other policy flag fails validation, whatever the pin.
        if ((errors & ~acceptable) != 0) return false;

        X509Certificate2 local;
        try
        {
            local = certificate as X509Certificate2 ??
                X509CertificateLoader.LoadCertificate(
                    certificate.Export(X509ContentType.Cert));
        }
        catch
        {
            return false;
        }
        try
        {
            DateTime now = DateTime.UtcNow;
            // Example: a certificate whose NotBefore is three minutes ahead of local UTC still
            // passes, but one ten minutes ahead does not.
            if (local.NotBefore.ToUniversalTime() > now.AddMinutes(5)) return false;
            if (local.NotAfter.ToUniversalTime() < now) return false;
            if (!local.Subject.Contains("CN=BELNEVO Host", StringComparison.Ordinal))
                return false;
            string fingerprint = AuthCrypto.Fingerprint(local);
            // A SHA-256 fingerprint in hex is 64 characters, so any other length is refused before
            // the pin is compared.
            if (fingerprint.Length != 64) return false;
            // With no pin, any certificate passing the checks above is accepted. WrapClientAsync
            // never reaches this case because it requires a pin.
            if (!string.IsNullOrEmpty(expectedFingerprint) &&
                !HostPinStore.PinEquals(expectedFingerprint, fingerprint))
                return false;
            return true;
        }
        finally
        {
            // Only a copy loaded here is disposed; the certificate object handed in is left to its
            // owner.
            if (!ReferenceEquals(local, certificate)) local.Dispose();
        }
    }
}
