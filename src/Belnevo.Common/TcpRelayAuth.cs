/*
 * Runs the TCP side of a challenge-response handshake with a relay, used to register a device,
 * open a host connection or rotate its secret. Each public entry first refuses weak secrets, then
 * calls ExchangeAsync. ExchangeAsync sends the verb line and reads and checks the CHALLENGE line.
 * It then derives two ECDH shares with a fresh P-256 key and answers with an HMAC proof over the
 * whole transcript. Registration and rotation also seal a value into the reply and wait for an OK
 * line.
 */
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace Belnevo.Common;

public static class TcpRelayAuth
{
    /// <summary>
    /// Seals the device secret itself into the PROVE line. After the relay answers OK, it returns
    /// the key HostSessionKey derives from that secret, the ephemeral share and the challenge
    /// nonce.
    /// </summary>
    public static Task<byte[]> RegisterAsync(
        NetworkStream stream,
        string relayHost,
        int relayPort,
        string id,
        string secret,
        string? lanIp,
        int lanPort,
        CancellationToken ct,
        string? relayPublicKey = null)
    {
        if (!UdpBootstrap.IsStrong(secret))
            throw new IOException("cihaz sırrı yetersiz");
        return ExchangeAsync(
            stream, relayHost, relayPort, "HELLO", id, secret, null,
            "tcp-reg", expectOk: true, lanIp, lanPort, relayPublicKey, ct);
    }

    /// <summary>
    /// Because expectOk is false, nothing after the proof line is read here. Whatever the relay
    /// sends next is left on the stream for the caller.
    /// </summary>
    public static async Task OpenHostAsync(
        NetworkStream stream,
        string relayHost,
        int relayPort,
        string id,
        string secret,
        CancellationToken ct,
        string? relayPublicKey = null)
    {
        if (!UdpBootstrap.IsStrong(secret))
            throw new IOException("cihaz sırrı yetersiz");
        await ExchangeAsync(
            stream, relayHost, relayPort, "HOPEN", id, secret, null,
            "tcp-host", expectOk: false, null, 0, relayPublicKey, ct);
    }

    /// <summary>
    /// The proof is made with current, while next travels sealed under a key derived from the
    /// relay's static share. The session key ExchangeAsync derives is not returned.
    /// </summary>
    public static async Task RotateAsync(
        NetworkStream stream,
        string relayHost,
        int relayPort,
        string id,
        string current,
        string next,
        CancellationToken ct,
        string? relayPublicKey = null)
    {
        if (!UdpBootstrap.IsStrong(current) || !UdpBootstrap.IsStrong(next))
            throw new IOException("cihaz sırrı yetersiz");
        await ExchangeAsync(
            stream, relayHost, relayPort, "ROPEN", id, current, next,
            "tcp-rotate", expectOk: true, null, 0, relayPublicKey, ct);
    }

    private static async Task<byte[]> ExchangeAsync(
        NetworkStream stream,
        string relayHost,
        int relayPort,
        string verb,
        string id,
        string secret,
        string? wrapped,
        string purpose,
        bool expectOk,
        string? lanIp,
        int lanPort,
        string? relayPublicKey,
        CancellationToken ct)
    {
        using var eph = UdpBootstrap.NewKey();
        string clientEph = UdpBootstrap.PublicHex(eph);
        await NetText.WriteLineAsync(stream, $"{verb} {id} {clientEph}", ct);
        var challenge = await ReadChallenge(stream, ct);
        // Pinning runs on the relay key exactly as received, before any share is derived from it.
        UdpRelayPin.Require(relayHost, relayPort, challenge.Rk, relayPublicKey);
        if (!UdpBootstrap.TrySpki(challenge.Rk, out var relayRk) ||
            !UdpBootstrap.TrySpki(challenge.Eph, out var relayEph))
            throw new IOException("relay sınaması bozuk");

        byte[] nonce = Convert.FromHexString(challenge.Nonce);
        byte[] staticShared = UdpBootstrap.Agree(eph, relayRk);
        byte[] ephShared = UdpBootstrap.Agree(eph, relayEph);
        string proof = Convert.ToHexString(UdpBootstrap.Proof(
            secret, purpose, id, challenge.Nonce, clientEph, challenge.Rk,
            challenge.Eph, challenge.Ts));
        // Example: a host open sends 'HPROOF ' plus 64 hex characters of HMAC-SHA256. A
        // registration sends 'PROVE ', the proof and then the sealed secret.
        string req = (purpose == "tcp-host" ? "HPROOF "
            : purpose == "tcp-rotate" ? "RPROOF " : "PROVE ") + proof;
        if (wrapped is not null || purpose == "tcp-reg")
        {
            string plain = wrapped ?? secret;
            string sealed_ = UdpBootstrap.Seal(
                UdpBootstrap.WrapKey(staticShared, nonce), nonce, plain, "tcp-wrap");
            req = string.Concat(req, " ", sealed_);
        }
        // The LAN endpoint goes last, so a registration with lanIp set and port 7000 ends in the
        // address and ' 7000'. An empty or null lanIp adds nothing.
        if (lanIp is { Length: > 0 })
            req = string.Concat(
                req, " ", lanIp, " ",
                lanPort.ToString(CultureInfo.InvariantCulture));
        await NetText.WriteLineAsync(stream, req, ct);
        if (!expectOk) return [];
        // A closed stream and any reply other than exactly OK raise the same error. The line is
        // capped at 1024 characters.
        string verdict = await NetText.ReadLineAsync(stream, ct, 1024) ??
            throw new IOException("relay kaydı reddetti");
        if (verdict != "OK")
            throw new IOException("relay kaydı reddetti");
        return UdpBootstrap.HostSessionKey(secret, ephShared, nonce);
    }

    private static async Task<ChallengeLine> ReadChallenge(
        NetworkStream stream,
        CancellationToken ct)
    {
        string line = await NetText.ReadLineAsync(stream, ct, 1024) ??
            throw new IOException("relay kapandı");
        // The expected form is 'CHALLENGE <nonce> <ts> <relay key> <relay ephemeral>', split on
        // single spaces. Any other field count is rejected.
        var p = line.Split(' ');
        if (p.Length != 5 || p[0] != "CHALLENGE" || p[1].Length != 32 ||
            !long.TryParse(p[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out long ts) ||
            !UdpBootstrap.TrySpki(p[3], out _) || !UdpBootstrap.TrySpki(p[4], out _))
            throw new IOException("relay sınaması bozuk");
        // ts is in Unix milliseconds. With MaxSkewMs at 60000, a challenge stamped 61 seconds away
        // from local time in either direction is refused.
        if (Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - ts) > UdpBootstrap.MaxSkewMs)
            throw new IOException("relay sınama süresi geçti");
        return new(p[1], ts, p[3], p[4]);
    }

    private readonly record struct ChallengeLine(
        string Nonce,
        long Ts,
        string Rk,
        string Eph);
}
