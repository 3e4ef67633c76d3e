/*
 * Seals and opens UDP payloads with AES-GCM under a 32-byte per-session key. Seal builds the nonce
 * from a session id prefix, the packet type and a caller-supplied counter. It binds version, pair,
 * type, sequence and session id as associated data. TryOpen rebuilds that data from the values the
 * caller expects, so a packet opens only under the same key, pair, type and seq it was sealed
 * with.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Belnevo.Common;

/// Yol şifrelemesi v2 — oturum-bağlı AEAD (AES-GCM, 12 baytlık nonce, 16 baytlık etiket).
/// Sarmalayıcı v2: [1 ver][16 oturum][12 nonce][ciphertext][16 tag]. Oturum kimliği hem
/// nonce'a hem AD'ye girer; yön başına ayrı anahtar etiketleri tanımlıdır.
public static class UdpAead
{
    public const byte Version = 2;
    public const int SessionSize = 16;
    public const int NonceSize = 12;
    public const int TagSize = 16;
    public const int Overhead = 1 + SessionSize + NonceSize + TagSize; // 45
    public const int KeySize = 32;

    /// <summary>
    /// Each label is the HKDF info in DeriveKey, so one master key and session id give a distinct
    /// key per label.
    /// </summary>
    public const string DirHostToViewer = "belnevo-aead-h2v-v2";
    public const string DirViewerToHost = "belnevo-aead-v2h-v2";
    public const string DirClientToRelay = "belnevo-aead-c2r-v2";
    public const string DirRelayToClient = "belnevo-aead-r2c-v2";

    /// oturum_anahtarı = HKDF(master, salt = oturum_kimliği, info = label).
    public static byte[] DeriveKey(ReadOnlySpan<byte> masterKey, ReadOnlySpan<byte> sessionId, string label) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, masterKey.ToArray(), KeySize, sessionId.ToArray(), Encoding.UTF8.GetBytes(label));

    /// Sarmalı paket mi (sürüm baytı ve en az ek yük kadar boyut).
    public static bool LooksSealed(ReadOnlySpan<byte> packet) => packet.Length >= Overhead && packet[0] == Version;

    /// Paketten oturum kimliğini okur (açmak için değil, o ayrı ve kimlik-doğrulamalıdır).
    public static bool TryReadSession(ReadOnlySpan<byte> packet, out byte[] sessionId)
    {
        sessionId = Array.Empty<byte>();
        if (!LooksSealed(packet)) return false;
        // These bytes are read without authentication. An id taken from them only selects a key,
        // and the packet must still pass the tag check in TryOpen.
        sessionId = packet.Slice(1, SessionSize).ToArray();
        return true;
    }

    public static byte[] Seal(ReadOnlySpan<byte> key, ReadOnlySpan<byte> sessionId,
        uint pair, byte type, uint seq, ulong packetCounter, ReadOnlySpan<byte> plain)
    {
        if (key.Length != KeySize) throw new ArgumentException("oturum anahtarı 32 bayt olmalı");
        if (sessionId.Length != SessionSize) throw new ArgumentException("oturum kimliği 16 bayt olmalı");
        // (anahtar, nonce) çifti asla tekrarlanmamalı; sayaç 0 geçersizdir.
        if (packetCounter == 0) throw new ArgumentOutOfRangeException(nameof(packetCounter), "paket sayacı 0 olamaz");
        Span<byte> nonce = stackalloc byte[NonceSize];
        // Example: counter 1 with type 7 gives the first three session bytes, then 7, then seven
        // zero bytes and a final 1.
        FillNonce(nonce, sessionId, type, packetCounter);
        var ct = new byte[plain.Length];
        var tag = new byte[TagSize];
        byte[] aad = AssociatedData(sessionId, pair, type, seq);
        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(nonce, plain, ct, tag, aad);
        // Example: a 10-byte plaintext gives a 55-byte packet, with ciphertext at bytes 29 to 38
        // and the tag at bytes 39 to 54.
        var outp = new byte[Overhead + plain.Length];
        outp[0] = Version;
        sessionId.CopyTo(outp.AsSpan(1));
        nonce.CopyTo(outp.AsSpan(1 + SessionSize));
        ct.CopyTo(outp.AsSpan(1 + SessionSize + NonceSize));
        tag.CopyTo(outp.AsSpan(1 + SessionSize + NonceSize + plain.Length));
        return outp;
    }

    /// Nonce'un ilk üç baytı oturum kimliğiyle, dördüncü baytı türle tutmalı; tutmuyorsa
    /// paket reddedilir.
    public static bool TryOpen(ReadOnlySpan<byte> key, uint pair, byte type, uint seq,
        ReadOnlySpan<byte> packet, out byte[] plain)
    {
        plain = Array.Empty<byte>();
        if (key.Length != KeySize || !LooksSealed(packet)) return false;
        var session = packet.Slice(1, SessionSize);
        var nonce = packet.Slice(1 + SessionSize, NonceSize);
        // The nonce prefix and type are checked before any decryption, so packets for another
        // session prefix or type are dropped without running AES-GCM.
        if (!CryptographicOperations.FixedTimeEquals(nonce[..3], session[..3]) || nonce[3] != type)
            return false;
        // LooksSealed guarantees at least 45 bytes, so ctLen is never negative. A packet of
        // exactly 45 bytes opens to an empty payload.
        int ctLen = packet.Length - Overhead;
        var ct = packet.Slice(1 + SessionSize + NonceSize, ctLen);
        var tag = packet.Slice(packet.Length - TagSize, TagSize);
        var plainOut = new byte[ctLen];
        try
        {
            using var aes = new AesGcm(key, TagSize);
            // pair and seq are not stored in the packet. They reach the check only through the
            // associated data, so a mismatch shows up as a tag failure.
            aes.Decrypt(nonce, ct, tag, plainOut, AssociatedData(session, pair, type, seq));
        }
        catch (CryptographicException)
        {
            return false;
        }
        plain = plainOut;
        return true;
    }

    public static byte[] NewKey() => RandomNumberGenerator.GetBytes(KeySize);

    public static byte[] NewSessionId() => RandomNumberGenerator.GetBytes(SessionSize);

    /// Nonce = [oturum_kimliği[0..3]][tür][paket_sayacı] (12 bayt).
    static void FillNonce(Span<byte> nonce, ReadOnlySpan<byte> sessionId, byte type, ulong packetCounter)
    {
        sessionId[..3].CopyTo(nonce);
        nonce[3] = type;
        // Bytes 4 to 11 hold the counter in big-endian order. Nonce uniqueness per key depends on
        // callers never reusing a counter.
        BinaryPrimitives.WriteUInt64BigEndian(nonce[4..], packetCounter);
    }

    /// AD = [sürüm][pair][type][seq][oturum_id] (26 bayt).
    static byte[] AssociatedData(ReadOnlySpan<byte> sessionId, uint pair, byte type, uint seq)
    {
        var aad = new byte[1 + 4 + 1 + 4 + SessionSize];
        aad[0] = Version;
        BinaryPrimitives.WriteUInt32BigEndian(aad.AsSpan(1), pair);
        aad[5] = type;
        BinaryPrimitives.WriteUInt32BigEndian(aad.AsSpan(6), seq);
        sessionId.CopyTo(aad.AsSpan(10));
        return aad;
    }
}
