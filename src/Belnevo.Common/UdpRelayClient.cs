/*
 * Registers with a relay or pairs through it over UDP, using UdpCtrlChannel for every control
 * exchange. Both roles resolve the relay, start the channel's receive loop, and run the hello →
 * challenge → auth handshake. The host then keeps its control channel alive with pings and opens a
 * session channel for each pair when the relay rings. The viewer reads the pair key and session id
 * from the relay's ok reply, confirms the session on a second channel, and hands that channel's
 * socket to a ReliableUdpStream.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace Belnevo.Common;

/// <summary>
/// OS-seviyesi proxy / güvenlik duvarı gibi durumlarda TCP yolu kullanılamazsa buraya geçilir.
/// TCP relay'in hello/challenge/auth/ok/session/ring akışını UDP üzerinde konuşur;
/// her eşleşme için ayrı bir oturum açılır ve bütün veri trafiği o oturum üzerinden gider.
/// </summary>
public sealed class UdpRelayClient : IDisposable
{
    /// <summary>
    /// Long-lived control channel; ring handling and the per-pair key material collected from rings
    /// both live inside it.
    /// </summary>
    private readonly UdpCtrlChannel _ctrl;
    private readonly string _relayHost;
    private readonly int _relayPort;
    private readonly string _id;
    /// <summary>
    /// Not readonly because RotateSecretAsync replaces it, and only after the relay answers ok.
    /// </summary>
    private string _secret;
    /// <summary>
    /// Incremented with Interlocked, so the first ping carries N = 1, the next N = 2, and so on.
    /// </summary>
    private long _pingCounter;
    private readonly CancellationTokenSource _cts = new();

    private UdpRelayClient(string host, int port, UdpCtrlChannel ctrl, string id, string secret)
    {
        _relayHost = host; _relayPort = port; _ctrl = ctrl; _id = id; _secret = secret;
    }

    private static IPEndPoint Resolve(string relayHost, int relayPort)
    {
        // IPv4 is preferred; if there is none, the first address of any family is used; an empty
        // result ends in the IOException below.
        var addrs = Dns.GetHostAddresses(relayHost);
        var v4 = addrs.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addrs.FirstOrDefault();
        return new IPEndPoint(v4 ?? throw new IOException("sunucuya ulaşılamadı"), relayPort);
    }

    /// <summary>
    /// Relay'e UDP üzerinden host olarak kaydolur ve kendi ID'siyle bekler; arka planda keepalive gönderir.
    /// Ring geldiğinde çağıran, RingHandler üzerinden OpenSessionAsync ile oturumu açar.
    /// </summary>
    public static async Task<UdpRelayClient> StartHostModeAsync(string relayHost, int relayPort, string id,
        string secret, Action<string>? report, CancellationToken ct, string? relayPublicKey = null)
    {
        // Checked before Resolve, so a weak secret fails without touching the network.
        if (!UdpBootstrap.IsStrong(secret)) throw new IOException("cihaz sırrı yetersiz"); // kendi cihazımızdır, resolve'dan önce
        var ep = Resolve(relayHost, relayPort);
        var ch = new UdpCtrlChannel(ep);
        try
        {
            // The loop must run before any SendCtrlWait, because replies only complete through the
            // loop's dispatch by requestId.
            ch.StartLoop();
            await HandshakeAsync(ch, relayHost, relayPort, "host", id, secret, relayPublicKey, ct);
            var client = new UdpRelayClient(relayHost, relayPort, ch, id, secret);
            // Runs until Dispose cancels _cts.
            _ = Task.Run(client.KeepaliveAsync);
            report?.Invoke("Bağlandı");
            return client;
        }
        catch { ch.Dispose(); throw; }
    }

    /// <summary>Viewer tarafı — relay üzerinden Id eşleşmesi, ardından gerçek oturum UDP ile açılır.</summary>
    public static async Task<ReliableUdpStream> ConnectViewerThroughRelayAsync(string relayHost, int relayPort, string id,
        Action<string>? report, CancellationToken ct, string? relayPublicKey = null)
    {
        var ep = Resolve(relayHost, relayPort);
        var ctrl = new UdpCtrlChannel(ep);
        try
        {
            ctrl.StartLoop();
            // Viewer handshake sends no secret; the reply may be ok, notfound or busy, which are
            // told apart below.
            var ok = await HandshakeAsync(ctrl, relayHost, relayPort, "viewer", id, null, relayPublicKey, ct);
            var op = ok.GetProperty("op").GetString();
            if (op == "notfound") throw new IOException("ID bulunamadı (" + id + ") — host kapalı olabilir");
            if (op == "busy") throw new IOException("Host şu anda meşgul (başka bir oturum açık)");
            if (op != "ok") throw new IOException("relay UDP: eşleşme reddedildi");

            // The "!" assumes the ok reply has k and sid; missing or non-hex values throw, and the
            // catch blocks dispose both channels.
            var pair = ok.GetProperty("pair").GetUInt32();
            var pairKey = Convert.FromHexString(ok.GetProperty("k").GetString()!);
            var pairSid = Convert.FromHexString(ok.GetProperty("sid").GetString()!);
            // A second channel with its own socket; the stream later reads from that socket.
            var session = new UdpCtrlChannel(ep);
            try
            {
                // The key is set directly rather than armed, so the relay's sealed reply is opened
                // with the derived receive key.
                session.SetSession(pairKey, pairSid);
                session.StartLoop();
                // 25 attempts, each waiting 400 ms, gives roughly 10 seconds before IOException.
                var r = await session.SendCtrlWait(UdpBootstrap.Serialize(new CtrlMsg
                {
                    Op = "session", Pair = pair, Role = "viewer",
                }), "ok", "reject", null, 25, 400, ct);
                // Any reply other than reject counts as acceptance.
                if (r.GetProperty("op").GetString() == "reject") throw new IOException("relay UDP: oturum reddedildi");
                // The loop is stopped first so it no longer competes with the stream for datagrams
                // on the shared socket.
                session.StopListening(); // asla kapatma — okuma soketi ReliableUdpStream'e geçti
                var stream = session.StartStream(pair, pairKey, pairSid, false);
                report?.Invoke("UDP relay eşleşti");
                // The bootstrap control channel is disposed only after the stream exists.
                ctrl.Dispose();
                return stream;
            }
            catch { session.Dispose(); throw; }
        }
        catch { ctrl.Dispose(); throw; }
    }

    /// <summary>
    /// Set-only and forwarded; the handler is invoked once per pair number.
    /// </summary>
    public Func<uint, Task>? RingHandler { set => _ctrl.RingHandler = value; }

    public async Task<ReliableUdpStream> OpenSessionAsync(uint pair, string role, CancellationToken ct)
    {
        var ep = Resolve(_relayHost, _relayPort);
        var session = new UdpCtrlChannel(ep);
        try
        {
            // Pair material is removed when taken, so a second call for the same pair throws.
            if (!_ctrl.TakePairMaterial(pair, out var pairKey, out var pairSid))
                throw new IOException("relay UDP: eşleşme anahtarı yok");
            // The session channel reuses the control channel's session key and id.
            _ctrl.CopySession(out var key, out var sessionId);
            session.SetSession(key, sessionId);
            // Both channels then draw sequence and nonce from one counter, so frames sealed under
            // the same transmit key never reuse a pair.
            session.ShareTransmit(_ctrl);
            session.StartLoop();
            var r = await session.SendCtrlWait(UdpBootstrap.Serialize(new CtrlMsg
            {
                Op = "session", Pair = pair, Role = role,
            }), "ok", "reject", null, 25, 400, ct);
            if (r.GetProperty("op").GetString() == "reject") throw new IOException("relay UDP: oturum reddedildi");
            session.StopListening(); // asla kapatma — okuma soketi ReliableUdpStream'e geçti
            // Host mode is chosen only when role is exactly "host".
            return session.StartStream(pair, pairKey, pairSid, role == "host");
        }
        catch { session.Dispose(); throw; }
    }

    private async Task KeepaliveAsync()
    {
        while (true)
        {
            // Cancellation breaks out of the loop; a failed send is only recorded by the channel.
            try { await Task.Delay(2500, _cts.Token); } catch (OperationCanceledException) { break; }
            var n = Interlocked.Increment(ref _pingCounter);
            _ctrl.SendFireForget(UdpBootstrap.Serialize(new CtrlMsg { Op = "ping", Id = _id, N = n }));
        }
    }

    /// <summary>Cihaz sırrını relay'de yeniler ve kendi tarafını da günceller.</summary>
    public async Task RotateSecretAsync(string newSecret, CancellationToken ct)
    {
        // An identical secret is rejected as well as a weak one.
        if (!UdpBootstrap.IsStrong(newSecret) || string.Equals(newSecret, _secret, StringComparison.Ordinal))
            throw new IOException("yeni sır yetersiz");
        var r = await _ctrl.SendCtrlWait(UdpBootstrap.Serialize(
            new CtrlMsg { Op = "rotate", Id = _id, Next = newSecret }), "ok", "reject", null, 10, 400, ct);
        // On failure the local secret and session stay unchanged.
        if (r.GetProperty("op").GetString() != "ok") throw new IOException("relay UDP: sır yenilenemedi");
        _secret = newSecret;
        // Sunucu yanıtta yeni oturum anahtarını da söyler; kontrol trafiği artık onun üzerinden gider.
        _ctrl.SetSession(Convert.FromHexString(r.GetProperty("skey").GetString()!),
            Convert.FromHexString(r.GetProperty("sid").GetString()!));
    }

    // El sıkışma: hello → challenge (relay anahtarı, karşı anahtar, nonce, zaman) → auth → ok.
    private static async Task<JsonElement> HandshakeAsync(UdpCtrlChannel ch, string relayHost, int relayPort,
        string role, string id, string? secret, string? relayPublicKey, CancellationToken ct)
    {
        // The ephemeral key is disposed when the handshake returns or throws.
        using var eph = UdpBootstrap.NewKey();
        var ek = UdpBootstrap.PublicHex(eph);
        var challenge = await ch.SendCtrlWait(UdpBootstrap.Serialize(new CtrlMsg { Op = "hello", Role = role, Id = id, Ek = ek }),
            "challenge", "reject", null, 25, 400, ct);
        if (challenge.GetProperty("op").GetString() == "reject") throw new IOException("relay UDP: kayıt reddedildi");
        var rk = challenge.GetProperty("rk").GetString() ?? "";
        var relayEk = challenge.GetProperty("ek").GetString() ?? "";
        var nonce = challenge.GetProperty("nonce").GetString() ?? "";
        var ts = challenge.GetProperty("ts").GetInt64();
        // rk, the relay ephemeral key and our own ek must all parse; the nonce must be 32 hex
        // characters, which is 16 bytes.
        if (!UdpBootstrap.TrySpki(rk, out var relaySpki) || !UdpBootstrap.TrySpki(relayEk, out var relayEkSpki)
            || !UdpBootstrap.TrySpki(ek, out _) || nonce.Length != 32)
            throw new IOException("relay UDP: sınama bozuk");
        byte[] nonceBytes;
        try { nonceBytes = Convert.FromHexString(nonce); }
        catch (FormatException) { throw new IOException("relay UDP: sınama bozuk"); }
        // The absolute difference rejects relay timestamps that are too early as well as too late.
        var drift = Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - ts);
        if (nonceBytes.Length != UdpBootstrap.NonceSize || drift > UdpBootstrap.MaxSkewMs) throw new IOException("relay UDP: sınama süresi geçti");
        // The pin is checked before any key agreement uses rk.
        UdpRelayPin.Require(relayHost, relayPort, rk, relayPublicKey); // bilinen sunucu anahtarına bakar
        // Two agreements are made: one with the relay's static key and one with its ephemeral key.
        var staticShared = UdpBootstrap.Agree(eph, relaySpki);
        var ephShared = UdpBootstrap.Agree(eph, relayEkSpki);
        var auth = new CtrlMsg { Op = "auth", Role = role, Id = id, Ek = ek, Nonce = nonce };
        byte[] keyCtrl;
        // The host wraps its secret under a key from the static agreement and proves knowledge of
        // it over every challenge field; its control key comes from the secret plus the ephemeral
        // agreement.
        if (role == "host")
        {
            if (secret is null) throw new IOException("cihaz sırrı yok");
            var wrapKey = UdpBootstrap.WrapKey(staticShared, nonceBytes);
            auth.Wrap = UdpBootstrap.Seal(wrapKey, nonceBytes, secret, "wrap");
            auth.Proof = Convert.ToHexString(UdpBootstrap.Proof(secret, role, id, nonce, ek, rk, relayEk, ts));
            keyCtrl = UdpBootstrap.HostSessionKey(secret, ephShared, nonceBytes);
        }
        else keyCtrl = UdpBootstrap.ViewerKey(staticShared, ephShared, nonceBytes);
        // Armed before auth is sent, because the reply to auth is the first sealed frame; its
        // session id completes the direction keys.
        ch.Arm(keyCtrl);
        // The viewer also accepts notfound and busy as replies; the host accepts only reject as
        // the alternative.
        var miss = role == "viewer" ? "notfound" : "reject";
        var full = role == "viewer" ? "busy" : null;
        var done = await ch.SendCtrlWait(UdpBootstrap.Serialize(auth), "ok", miss, full, 25, 400, ct);
        // Only the host fails here; the viewer's caller interprets the op itself.
        if (role == "host" && done.GetProperty("op").GetString() != "ok") throw new IOException("relay UDP: kayıt reddedildi");
        return done;
    }

    /// <summary>Kimlik taşımayan tek bir ping gönderir; cevap beklemez.</summary>
    public void SendCtrlKeepalive() => _ctrl.SendFireForget("{\"op\":\"ping\"}");

    /// <summary>Keepalive'ı durdurur ve kontrol kanalının soketini kapatır.</summary>
    public void Dispose()
    {
        // Cancelling stops the keepalive loop before the channel's socket is closed.
        try { _cts.Cancel(); } catch { }
        _ctrl.Dispose();
    }
}
