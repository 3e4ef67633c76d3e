/*
 * Password authentication helpers shared by both ends. A PBKDF2-SHA256 verifier is derived from
 * the password, plus the salt and iteration count sent in a challenge. The proof is an HMAC keyed
 * by that verifier over the server nonce followed by the certificate's SubjectPublicKeyInfo.
 * AuthCrypto encodes and decodes the challenge and request bodies, and sanitizes caller name and
 * id both when sending and when receiving. AuthClient runs the client side in a fixed order: read
 * the challenge, derive the proof, send the request, then read the verdict. An optional caps byte
 * on the challenge and an optional marker-plus-strings tail on the request let older peers keep
 * the plain layouts.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Belnevo.Common;

// Parola tabanlı kimlik doğrulama: PBKDF2 ile türetilen doğrulayıcı, sunucunun
// nonce'u ve sunucu sertifikasının SPKI'si üzerinde HMAC-SHA256 kanıtı.
//
//   auth-challenge { nonce[32], salt[16], iterations u32 [, caps u8] }
//   auth-req       { proof[32] [, 0x01, name str, id str] }
//
// Kanıt SPKI'ye bağlı olduğundan, farklı sertifika sunan bir aracıdan geçirilen
// kanıt sunucuda tutmaz.
public static class AuthCrypto {
    public const int Iterations = 210_000; // OWASP 2023 PBKDF2-SHA256 önerisi
    public const int SaltLength = 16;
    public const int VerifierLength = 32;
    public const int NonceLength = 32;
    /// <summary>
    /// DeriveVerifier checks these bounds, so a challenge can ask for no fewer than 10,000 and no
    /// more than 1,000,000 PBKDF2 rounds.
    /// </summary>
    public const int MinIterations = 10_000;
    public const int MaxIterations = 1_000_000;

    // Bu bit challenge gövdesinin sonuna isteğe bağlı bir bayt olarak yazılır;
    // eski alanların sırası değiştirilmez.
    public const byte ChallengeCapCallerInfo = 1 << 0;

    /// <summary>
    /// Encoders and decoders both apply these caps, so longer values from a peer are cut down on
    /// receipt.
    /// </summary>
    public const int MaxCallerNameChars = 32;
    public const int MaxCallerIdChars = 16;

    // Denetim karakterlerini boşluğa çevirir, art arda gelen boşlukları teke
    // indirir ve adı MaxCallerNameChars karakterle sınırlar.
    public static string SanitizeCallerName(string? name) {
        // Null, empty or all-whitespace input gives an empty string, never null.
        if (string.IsNullOrWhiteSpace(name)) return "";
        var sb = new System.Text.StringBuilder(Math.Min(name.Length, MaxCallerNameChars));
        // Bölünen ayraç parçaları tek boşluğa indirilsin ("a\n\tb" → "a b").
        bool pendingSpace = false;
        foreach (var raw in name) {
            char c = char.IsControl(raw) ? ' ' : raw;
            if (char.IsWhiteSpace(c)) {
                // A space is appended only after some visible character and only once per run, so
                // leading runs vanish; "  Ali\n\tVeli " becomes "Ali Veli".
                if (sb.Length > 0 && !pendingSpace) { sb.Append(' '); pendingSpace = true; }
                // The cap is checked after each append, so output stops at 32 characters; if the
                // 32nd is a space, Trim later leaves 31.
                if (sb.Length >= MaxCallerNameChars) break;
                continue;
            }
            sb.Append(c);
            pendingSpace = false;
            if (sb.Length >= MaxCallerNameChars) break;
        }
        // Trim drops the single trailing space kept when the input ends in whitespace.
        return sb.ToString().Trim();
    }

    // ID 9 haneliyse okunaklı biçimde, ad varsa "ad (ID)" olarak gösterilir.
    public static string FormatCallerLabel(string? callerName, string? callerId) {
        var name = SanitizeCallerName(callerName);
        var id = IdFormat.Normalize(callerId);
        // Ids longer than 16 characters after normalization are cut, as in EncodeAuthReq and
        // DecodeAuthReq.
        if (id.Length > MaxCallerIdChars) id = id[..MaxCallerIdChars];
        var prettyId = id.Length == 9 ? IdFormat.Pretty(id) : id;
        // When both name and id are empty the label is an empty string.
        if (name.Length > 0 && prettyId.Length > 0) return $"{name} ({prettyId})";
        if (name.Length > 0) return name;
        return prettyId;
    }

    public static byte[] NewSalt() {
        return RandomNumberGenerator.GetBytes(SaltLength);
    }

    public static byte[] NewNonce() {
        return RandomNumberGenerator.GetBytes(NonceLength);
    }

    public static byte[] DeriveVerifier(string password, byte[] salt, int iterations) {
        // The range check runs before PBKDF2, so an out-of-range count from a decoded challenge
        // fails as an IOException like other protocol errors instead of costing unbounded work.
        if (iterations < MinIterations || iterations > MaxIterations)
            throw new IOException("geçersiz parola parametresi");
        return Rfc2898DeriveBytes.Pbkdf2(
            System.Text.Encoding.UTF8.GetBytes(password), salt, iterations,
            HashAlgorithmName.SHA256, VerifierLength);
    }

    // Sertifikanın SubjectPublicKeyInfo baytları.
    public static byte[] PublicKeyInfo(X509Certificate cert) {
        // Only the public key feeds the proof, so a certificate reissued with the same key keeps
        // the same proof input and fingerprint.
        if (cert is X509Certificate2 c2) return c2.PublicKey.ExportSubjectPublicKeyInfo();
        // X509Certificate2 değilse geçici bir kopya yüklenip hemen bırakılır.
        using var c2tmp = X509CertificateLoader.LoadCertificate(cert.Export(X509ContentType.Cert));
        return c2tmp.PublicKey.ExportSubjectPublicKeyInfo();
    }

    public static string Fingerprint(X509Certificate cert) {
        // SHA-256 over the SPKI, as 64 uppercase hex characters.
        return Convert.ToHexString(SHA256.HashData(PublicKeyInfo(cert)));
    }

    // Kanıt: doğrulayıcı anahtarıyla nonce | spki üzerinde HMAC-SHA256.
    public static byte[] Proof(byte[] verifier, byte[] nonce, byte[] spki) {
        // The nonce comes first and the SPKI follows; Verify rebuilds the same buffer, so both
        // sides must keep this order.
        var buf = new byte[nonce.Length + spki.Length];
        nonce.CopyTo(buf, 0);
        spki.CopyTo(buf, nonce.Length);
        return HMACSHA256.HashData(verifier, buf);
    }

    public static bool Verify(byte[] verifier, byte[] nonce, byte[] spki, ReadOnlySpan<byte> proof) {
        var expected = Proof(verifier, nonce, spki);
        // A proof of any length other than 32 bytes is rejected; equal lengths are compared in
        // fixed time.
        return proof.Length == expected.Length
            && CryptographicOperations.FixedTimeEquals(proof, expected);
    }

    // auth-challenge: nonce[32] | salt[16] | iterations u32 [| caps u8].
    public static byte[] EncodeChallenge(byte[] nonce, byte[] salt, int iterations,
        byte caps = ChallengeCapCallerInfo) {
        // With caps 0 the byte is left out, giving the three-field layout that DecodeChallengeEx
        // reads back as caps 0.
        return MsgIO.Enc(w => { w.Write(nonce); w.Write(salt); w.Write(iterations); if (caps != 0) w.Write(caps); });
    }

    public static (byte[] nonce, byte[] salt, int iterations) DecodeChallenge(byte[] payload) {
        // Drops the caps byte for callers that need only the first three fields.
        var r = DecodeChallengeEx(payload);
        return (r.nonce, r.salt, r.iterations);
    }

    public static (byte[] nonce, byte[] salt, int iterations, byte caps) DecodeChallengeEx(byte[] payload) {
        using var r = MsgIO.Dec(payload);
        var nonce = r.ReadBytes(NonceLength);
        var salt = r.ReadBytes(SaltLength);
        // ReadBytes returns fewer bytes on a short body instead of failing, so the lengths are
        // checked here.
        if (nonce.Length != NonceLength || salt.Length != SaltLength)
            throw new IOException("kimlik sorusu eksik");
        // The iteration count is not range-checked here; DeriveVerifier rejects bad values later.
        var iterations = r.ReadInt32();
        // Caps is read only when bytes remain; anything after it is ignored.
        var caps = r.BaseStream.Position < r.BaseStream.Length ? r.ReadByte() : (byte)0;
        return (nonce, salt, iterations, caps);
    }

    // Geriye uyumlu auth-req: proof[32] ya da proof[32] | 0x01 | name str | id str.
    public static byte[] EncodeAuthReq(byte[] proof, string? callerName, string? callerId,
        bool includeCallerInfo) {
        // Without caller info the body is the bare 32-byte proof, which DecodeAuthReq recognizes
        // by its exact length.
        if (!includeCallerInfo) return proof;
        var cleanName = SanitizeCallerName(callerName);
        var cleanId = IdFormat.Normalize(callerId);
        if (cleanId.Length > MaxCallerIdChars) cleanId = cleanId[..MaxCallerIdChars];
        // The marker byte 1 separates the proof from the two strings; DecodeAuthReq rejects any
        // other marker.
        return MsgIO.Enc(w => { w.Write(proof); w.Write((byte)1); w.Write(cleanName); w.Write(cleanId); });
    }

    public static bool DecodeAuthReq(byte[] payload, out byte[] proof, out string callerName, out string callerId) {
        proof = [];
        callerName = "";
        callerId = "";
        // Outputs start empty so every false return leaves defined values; bodies shorter than a
        // proof fail.
        if (payload is null || payload.Length < VerifierLength) return false;
        // In the plain case the payload array itself becomes the proof.
        if (payload.Length == VerifierLength) { proof = payload; return true; }

        // From here the proof stays set even when the tail fails to parse and false is returned.
        proof = payload[..VerifierLength];
        try {
            using var ms = new MemoryStream(payload, VerifierLength, payload.Length - VerifierLength, false);
            // BinaryReader strings are length-prefixed UTF-8; a truncated or malformed tail throws
            // and the catch turns it into false, while bytes after the id are ignored.
            using var r = new BinaryReader(ms, System.Text.Encoding.UTF8);
            if (r.ReadByte() != 1) return false;
            // The name is sanitized again on receipt, so the limits hold whatever the sender did.
            callerName = SanitizeCallerName(r.ReadString());
            callerId = IdFormat.Normalize(r.ReadString());
            if (callerId.Length > MaxCallerIdChars) callerId = callerId[..MaxCallerIdChars];
            return true;
        } catch {
            return false;
        }
    }
}

// İstemci tarafı parola kanıtı: challenge'ı okur, kanıtı gönderir, sonucu bekler.
public static class AuthClient {
    /// <summary>
    /// Returns normally only on AuthOk; every other outcome throws IOException, including a busy
    /// reply at either read.
    /// </summary>
    public static void Authenticate(
        Stream app,
        MessageWriter w,
        string password,
        X509Certificate remoteCert,
        string? callerName = null,
        string? callerId = null
    ) {
        var rType = MsgIO.Read(app, out var rPayload);
        // A negative type from MsgIO.Read is treated as the connection having closed.
        if (rType < 0) throw new IOException("bağlantı erken kapandı");
        if ((Msg)rType == Msg.Busy) {
            throw new IOException("Sunucu meşgul");
        }
        if ((Msg)rType != Msg.AuthChallenge) {
            throw new IOException("kimlik sorusu gelmedi");
        }

        var (nonce, salt, iterations, caps) = AuthCrypto.DecodeChallengeEx(rPayload);
        var verifier = AuthCrypto.DeriveVerifier(password, salt, iterations);
        // The proof is bound to the certificate seen on this connection, so a relay presenting
        // another key produces a proof the server rejects.
        var proof = AuthCrypto.Proof(verifier, nonce,
            AuthCrypto.PublicKeyInfo(remoteCert));

        // Caller info is sent only if the challenge advertised support and at least one of name or
        // id has visible text; otherwise the 32-byte request goes out.
        bool includeCaller = ((caps & AuthCrypto.ChallengeCapCallerInfo) != 0)
            && (!string.IsNullOrWhiteSpace(callerName) || !string.IsNullOrWhiteSpace(callerId));

        w.Send(Msg.AuthReq,
            AuthCrypto.EncodeAuthReq(proof, callerName, callerId, includeCaller));

        rType = MsgIO.Read(app, out rPayload);
        if (rType < 0) throw new IOException("bağlantı erken kapandı");
        if ((Msg)rType == Msg.Busy) {
            throw new IOException("Sunucu meşgul");
        }
        if ((Msg)rType == Msg.AuthFail) {
            var reason = "kimlik doğrulama başarısız";
            // The reason string is optional; if the payload cannot be read, the generic message is
            // kept.
            try { using var r = MsgIO.Dec(rPayload); reason = r.ReadString(); } catch { }
            throw new IOException(reason);
        }
        // Any other message type is reported by its enum name.
        if ((Msg)rType != Msg.AuthOk) throw new IOException(
            $"beklenmeyen yanıt: {(Msg)rType}");
    }
}
