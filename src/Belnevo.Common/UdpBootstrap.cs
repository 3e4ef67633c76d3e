using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Belnevo.Common;

/// Denetim satırı JSON'u ve el sıkışma malzemesi (ECDH anahtarları, sarma, kanıt, oturum anahtarları).
public static class UdpBootstrap
{
    public const int NonceSize = 16;

    /// Sınama zaman damgası için izin verilen en büyük saat sapması (ms).
    public const long MaxSkewMs = 60_000;

    /// Düz bir denetim satırının anahtar/oturum malzemesi alanı taşıyıp taşımadığı.
    public static bool ClearCarriesMaterial(string json) =>
        json.Contains("\"secret\"", StringComparison.OrdinalIgnoreCase) ||
        json.Contains("\"skey\"", StringComparison.OrdinalIgnoreCase) ||
        json.Contains("\"next\"", StringComparison.OrdinalIgnoreCase) ||
        json.Contains("\"sid\"", StringComparison.OrdinalIgnoreCase) ||
        json.Contains("\"k\"", StringComparison.OrdinalIgnoreCase);

    /// Denetim iletisini JSON satırına çevirir.
    public static string Serialize(CtrlMsg msg) => JsonSerializer.Serialize(msg, UdpJsonContext.Default.CtrlMsg);

    /// JSON satırını çözer. Bozuk JSON'da ya da `Op` boşsa `false` döner.
    public static bool TryParse(string json, out CtrlMsg msg)
    {
        msg = new CtrlMsg();
        try
        {
            var parsed = JsonSerializer.Deserialize(json, UdpJsonContext.Default.CtrlMsg);
            // The JSON literal null and a missing or empty op both return false.
            if (parsed?.Op is not { Length: > 0 }) return false;
            msg = parsed;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    // ---------------------------------------------------------------------------------
    // El sıkışma malzemesi
    // ---------------------------------------------------------------------------------

    public static ECDiffieHellman NewKey() => ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
    public static string PublicHex(ECDiffieHellman key) =>
        Convert.ToHexString(key.PublicKey.ExportSubjectPublicKeyInfo());
    public static bool TrySpki(string hex, out byte[] spki)
    {
        spki = Array.Empty<byte>();
        // 160–400 hex chars is 80–200 bytes, and a P-256 key is 182 chars. Odd-length or non-hex
        // input returns false.
        if (hex is not { Length: >= 160 and <= 400 }) return false; // P-256 SPKI = 91 bayt
        try { spki = Convert.FromHexString(hex); }
        catch (FormatException) { return false; }
        return spki.Length is >= 80 and <= 200;
    }
    public static bool IsStrong(string secret) => AuthGate.HostSecretStrength(secret) != HostSecretStrength.Weak;
    /// <summary>
    /// Throws CryptographicException if the peer bytes are not a valid SPKI. A key on another curve
    /// fails at the agreement.
    /// </summary>
    public static byte[] Agree(ECDiffieHellman mine, ReadOnlySpan<byte> peerSpki)
    {
        using ECDiffieHellman peer = ECDiffieHellman.Create();
        peer.ImportSubjectPublicKeyInfo(peerSpki, out _);
        // For P-256 this is the 32-byte shared x coordinate.
        return mine.DeriveRawSecretAgreement(peer.PublicKey);
    }

    /// <summary>
    /// Always 32 bytes, the AES-256 key size that Seal and UdpAead expect.
    /// </summary>
    public static byte[] Hkdf(byte[] ikm, byte[] salt, string info) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, UdpAead.KeySize, salt, Encoding.UTF8.GetBytes(info));

    /// AES-GCM ile sarar; nonce'un ilk 12 baytı, AD olarak amaç kullanılır. Çıktı: hex(ciphertext + tag).
    public static string Seal(byte[] key, byte[] nonce, string plain, string purpose)
    {
        byte[] p = Encoding.UTF8.GetBytes(plain);
        var ct = new byte[p.Length];
        // The tag is 16 bytes, and only the first 12 nonce bytes go to AES-GCM. Example: a
        // 10-byte UTF-8 value packs to 26 bytes, which is 52 hex chars.
        var tag = new byte[UdpAead.TagSize];
        using var aes = new AesGcm(key, UdpAead.TagSize);
        aes.Encrypt(nonce.AsSpan(0, UdpAead.NonceSize), p, ct, tag, Encoding.UTF8.GetBytes(purpose));
        var packed = new byte[ct.Length + tag.Length];
        ct.CopyTo(packed); tag.CopyTo(packed.AsSpan(ct.Length));
        return Convert.ToHexString(packed);
    }
    /// <see cref="Seal"/> ile sarılmış değeri açar.
    public static bool TryOpen(byte[] key, byte[] nonce, string packedHex, string purpose, out string plain)
    {
        plain = "";
        byte[] p;
        try { p = Convert.FromHexString(packedHex); }
        catch (FormatException) { return false; }
        // Packed length must be 17–256 bytes, so plaintext is 1–240 bytes. An empty sealed value
        // never opens.
        if (p.Length is < UdpAead.TagSize + 1 or > 256) return false;
        int ctLen = p.Length - UdpAead.TagSize;
        try
        {
            var pt = new byte[ctLen];
            using var aes = new AesGcm(key, UdpAead.TagSize);
            aes.Decrypt(nonce.AsSpan(0, UdpAead.NonceSize), p.AsSpan(0, ctLen), p.AsSpan(ctLen), pt, Encoding.UTF8.GetBytes(purpose));
            plain = Encoding.UTF8.GetString(pt);
            return true;
        }
        catch (CryptographicException) { return false; }
    }

    /// Sahiplik kanıtı: HMAC-SHA256(secret, alanların '|' ile birleşimi).
    public static byte[] Proof(string secret, string role, string id, string nonceHex,
        string clientEk, string relayRk, string relayEk, long ts)
    {
        // Field order matters, so both sides must join identically, with ts in invariant format.
        string b = string.Join('|', role, id, nonceHex, clientEk, relayRk, relayEk,
            ts.ToString(CultureInfo.InvariantCulture));
        return HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(b));
    }

    /// <summary>
    /// The IKM is HMAC(secret, ephShared), so the key needs both the secret and this exchange's
    /// ephemeral agreement.
    /// </summary>
    public static byte[] HostSessionKey(string secret, byte[] ephShared, byte[] nonce) =>
        Hkdf(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), ephShared), nonce, "belnevo-udp-session-v1");
    public static byte[] ViewerKey(byte[] staticShared, byte[] ephShared, byte[] nonce)
    {
        // staticShared followed by ephShared, which is 64 bytes for P-256.
        byte[] combo = new byte[staticShared.Length + ephShared.Length];
        staticShared.CopyTo(combo); ephShared.CopyTo(combo.AsSpan(staticShared.Length));
        return Hkdf(combo, nonce, "belnevo-udp-viewer-v1");
    }
    /// <summary>
    /// Uses the static agreement only, so the result depends on the relay's static key and the
    /// nonce, not on its ephemeral key.
    /// </summary>
    public static byte[] WrapKey(byte[] staticShared, byte[] nonce) =>
        Hkdf(staticShared, nonce, "belnevo-udp-wrap-v1");
}
