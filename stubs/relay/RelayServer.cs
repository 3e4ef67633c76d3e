// Stand-in for the relay server, which is not part of this repository: a small working replacement
// written from its callers in Belnevo.Common (TcpRelayAuth, UdpRelayClient, UdpCtrlChannel,
// ReliableUdpStream). TCP and UDP on one port, one registry of device ID to secret for both.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Belnevo.Common;

namespace Belnevo.RelayStub;

/// Relay yerine geçen küçük sunucu: kayıt, sınama/kanıt, UDP eşleştirme ve veri aktarımı.
public sealed class RelayServer : IDisposable
{
    const long ChallengeMs = UdpBootstrap.MaxSkewMs, HostAliveMs = 10_000, PairIdleMs = 20_000;
    const byte Ctrl = UdpRelayWire.TypeCtrl;

    readonly ECDiffieHellman _key;
    readonly TcpListener _tcp;
    readonly UdpClient _udp;
    readonly CancellationTokenSource _cts = new();
    readonly object _gate = new();
    readonly Dictionary<string, string> _secrets = new();
    readonly Dictionary<string, Host> _hosts = new();
    readonly Dictionary<string, Sess> _sess = new();
    readonly Dictionary<uint, Pair> _pairs = new();
    readonly Dictionary<string, Chal> _chal = new();
    /// Uç başına son istek ve yanıtı: aynı baytlarla gelen yeniden deneme (SendCtrlWait) aynı yanıtı,
    /// mühürlüyse yeni bir seriyle, yeniden alır.
    readonly Dictionary<IPEndPoint, (byte[] Req, Reply Reply)> _last = new();
    uint _pairNo;

    public string PublicKeyHex { get; }
    public IPEndPoint EndPoint { get; }

    /// Port 0 ise TCP ve UDP'de birlikte boş olan bir port seçilir.
    public RelayServer(IPAddress listen, int port, string keyFile)
    {
        _key = UdpBootstrap.NewKey();
        if (File.Exists(keyFile)) _key.ImportFromPem(File.ReadAllText(keyFile));
        else File.WriteAllText(keyFile, _key.ExportECPrivateKeyPem());
        PublicKeyHex = UdpBootstrap.PublicHex(_key);
        for (var tries = 0; ; tries++)
        {
            var tcp = new TcpListener(listen, port);
            tcp.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            tcp.Start();
            EndPoint = (IPEndPoint)tcp.LocalEndpoint;
            try { _udp = new UdpClient(EndPoint); _tcp = tcp; break; }
            catch (SocketException) { tcp.Stop(); if (port != 0 || tries > 20) throw; }
        }
        _udp.Client.ReceiveBufferSize = 1 << 20;
    }

    public void Start()
    {
        _ = Task.Run(UdpLoop);
        _ = Task.Run(TcpLoop);
    }

    static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    // ---------------------------------------------------------------- ortak

    /// Bilinmeyen ID ilk geçerli kayıttaki sırla kaydolur; bilinen ID kayıtlı sırrı kanıtlamalı.
    bool Admit(string id, string secret)
    {
        lock (_gate)
        {
            if (_secrets.TryGetValue(id, out var had))
                return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(had), Encoding.UTF8.GetBytes(secret));
            if (!UdpBootstrap.IsStrong(secret)) return false;
            _secrets[id] = secret;
            return true;
        }
    }

    /// (statik anlaşma, geçici anlaşma) istemcinin geçici anahtarıyla.
    (byte[] St, byte[] Eph) Agree(Chal c)
    {
        var spki = Convert.FromHexString(c.Ek);
        lock (_gate) return (UdpBootstrap.Agree(_key, spki), UdpBootstrap.Agree(c.Eph, spki));
    }

    bool ProofOk(string secret, string purpose, Chal c, string? proofHex)
    {
        var want = UdpBootstrap.Proof(secret, purpose, c.Id, c.Nonce, c.Ek, PublicKeyHex, c.EphHex, c.Ts);
        try { return proofHex is not null && CryptographicOperations.FixedTimeEquals(want, Convert.FromHexString(proofHex)); }
        catch (FormatException) { return false; }
    }

    // ---------------------------------------------------------------- TCP

    async Task TcpLoop()
    {
        while (true)
        {
            TcpClient c;
            try { c = await _tcp.AcceptTcpClientAsync(_cts.Token); }
            catch (Exception) { return; }
            _ = Task.Run(async () => { using (c) try { await Serve(c.GetStream(), _cts.Token); } catch (Exception) { } });
        }
    }

    /// "HELLO|HOPEN|ROPEN id ek" → CHALLENGE → kanıt satırı → OK/NO (HOPEN: açık kalır ya da kapanır).
    async Task Serve(NetworkStream s, CancellationToken ct)
    {
        var p = (await NetText.ReadLineAsync(s, ct, 1024))?.Split(' ');
        if (p is not [var verb and ("HELLO" or "HOPEN" or "ROPEN"), var id, var ek] || !UdpBootstrap.TrySpki(ek, out _)) return;
        using var c = new Chal(verb, id, ek);
        await NetText.WriteLineAsync(s, $"CHALLENGE {c.Nonce} {c.Ts} {PublicKeyHex} {c.EphHex}", ct);
        var q = (await NetText.ReadLineAsync(s, ct, 1024))?.Split(' ') ?? [];
        var wrapKey = UdpBootstrap.WrapKey(Agree(c).St, c.NonceB);
        string? Open(int i) => q.Length > i && UdpBootstrap.TryOpen(wrapKey, c.NonceB, q[i], "tcp-wrap", out var v) ? v : null;
        string? stored;
        lock (_gate) _secrets.TryGetValue(id, out stored);
        bool ok;
        if (verb == "HOPEN")
        {
            if (q is not ["HPROOF", var hp] || stored is null || !ProofOk(stored, "tcp-host", c, hp)) return;
            // Host'un verisi: bağlantı host kapatana dek açık kalır.
            var buf = new byte[4096];
            while (await s.ReadAsync(buf, ct) > 0) { }
            return;
        }
        if (verb == "HELLO")
            ok = q is ["PROVE", var rp, _, ..] && Open(2) is { } secret && ProofOk(secret, "tcp-reg", c, rp) && Admit(id, secret);
        else if (q is ["RPROOF", var xp, _] && stored is not null && ProofOk(stored, "tcp-rotate", c, xp)
            && Open(2) is { } next && UdpBootstrap.IsStrong(next))
        {
            lock (_gate) _secrets[id] = next;
            ok = true;
        }
        else ok = false;
        await NetText.WriteLineAsync(s, ok ? "OK" : "NO", ct);
    }

    // ---------------------------------------------------------------- UDP

    async Task UdpLoop()
    {
        while (true)
        {
            UdpReceiveResult r;
            try { r = await _udp.ReceiveAsync(_cts.Token); }
            catch (SocketException) { continue; }
            catch (Exception) { return; }
            // Bozuk bir datagram döngüyü durdurmaz.
            try { lock (_gate) OnDatagram(r.Buffer, r.RemoteEndPoint); }
            catch (Exception) { }
        }
    }

    void OnDatagram(byte[] d, IPEndPoint ep)
    {
        if (!UdpRelayWire.TryParse(d, d.Length, out var f)) return;
        if (f.Pair != 0) { Forward(f.Pair, d, ep); return; }
        if (f.Type != Ctrl) return;
        if (_last.TryGetValue(ep, out var last) && last.Req.AsSpan().SequenceEqual(d)) { _udp.Send(Wire(last.Reply), ep); return; }
        var body = d.AsSpan(f.Off, f.Len).ToArray();
        Reply? reply;
        if (UdpAead.LooksSealed(body))
        {
            // Mühürlü kare oturum kimliğiyle bulunur; açılır, sonra oturumun yeniden oynatma penceresinden geçer.
            if (!UdpAead.TryReadSession(body, out var sid) || !_sess.TryGetValue(Convert.ToHexString(sid), out var s)
                || !UdpAead.TryOpen(s.Rx, 0, Ctrl, f.Seq, body, out var pt) || !s.Win.Accept(f.Seq)
                || !UdpBootstrap.TryParse(Encoding.UTF8.GetString(pt), out var m)) return;
            reply = OnSealed(s, m, ep);
        }
        else if (UdpBootstrap.TryParse(Encoding.UTF8.GetString(body), out var m)) reply = OnClear(m, ep);
        else return;
        if (reply is not { } r) return;
        _last[ep] = (d, r);
        _udp.Send(Wire(r), ep);
    }

    /// Veri kareleri (pair ≠ 0) eşin öbür ucuna olduğu gibi gider.
    void Forward(uint no, byte[] d, IPEndPoint ep)
    {
        if (!_pairs.TryGetValue(no, out var p)) return;
        var to = ep.Equals(p.HostEp) ? p.ViewerEp : ep.Equals(p.ViewerEp) ? p.HostEp : null;
        if (to is null) return;
        p.Seen = Now;
        _udp.Send(d, to);
    }

    Reply? OnClear(CtrlMsg m, IPEndPoint ep)
    {
        if (m.Op == "hello")
        {
            if (m.Role is not ("host" or "viewer") || string.IsNullOrEmpty(m.Id) || !UdpBootstrap.TrySpki(m.Ek ?? "", out _))
                return Clear(m, "reject");
            var nc = new Chal(m.Role, m.Id, m.Ek!);
            _chal[nc.Nonce] = nc;
            return Clear(m, "challenge", new() { ["rk"] = PublicKeyHex, ["ek"] = nc.EphHex, ["nonce"] = nc.Nonce, ["ts"] = nc.Ts });
        }
        if (m.Op != "auth") return null;
        if (m.Nonce is null || !_chal.Remove(m.Nonce, out var c)) return Clear(m, "reject");
        using (c)
        {
            if (c.Role != m.Role || c.Id != m.Id || c.Ek != m.Ek || Now - c.Ts > ChallengeMs) return Clear(m, "reject");
            var (st, eph) = Agree(c);
            if (c.Role == "host")
            {
                if (m.Wrap is null || !UdpBootstrap.TryOpen(UdpBootstrap.WrapKey(st, c.NonceB), c.NonceB, m.Wrap, "wrap", out var secret)
                    || !ProofOk(secret, "host", c, m.Proof) || !Admit(c.Id, secret)) return Clear(m, "reject");
                if (_hosts.Remove(c.Id, out var old)) _sess.Remove(old.S.Hex);
                var h = new Host(c.Id, ep) { Seen = Now };
                h.S = AddSess(UdpBootstrap.HostSessionKey(secret, eph, c.NonceB), UdpAead.NewSessionId(), h);
                _hosts[c.Id] = h;
                return Sealed(h.S, m, "ok");
            }
            if (!_hosts.TryGetValue(c.Id, out var host) || Now - host.Seen > HostAliveMs) return Clear(m, "notfound");
            if (host.Paired is { } cur && Now - cur.Seen < PairIdleMs) return Clear(m, "busy");
            if (host.Paired is { } done) { _pairs.Remove(done.No); _sess.Remove(done.S.Hex); }
            var p = new Pair(++_pairNo, UdpAead.NewKey(), UdpAead.NewSessionId(), host) { Seen = Now };
            p.S = new Sess(p.K, p.Sid) { Pair = p };
            _sess[p.S.Hex] = p.S;
            _pairs[p.No] = host.Paired = p;
            JsonObject Material() => new() { ["pair"] = p.No, ["k"] = Convert.ToHexString(p.K), ["sid"] = Convert.ToHexString(p.Sid) };
            _udp.Send(Wire(Sealed(host.S, null, "ring", Material())), host.Ctrl);
            return Sealed(new Sess(UdpBootstrap.ViewerKey(st, eph, c.NonceB), UdpAead.NewSessionId()), m, "ok", Material());
        }
    }

    Reply? OnSealed(Sess s, CtrlMsg m, IPEndPoint ep)
    {
        switch (m.Op)
        {
            case "ping":
                if (s.Host is { } alive) alive.Seen = Now;
                return null;
            case "session" when m.Role == "viewer" && s.Pair is { } vp && vp.No == m.Pair:
                vp.ViewerEp = ep;
                return Sealed(s, m, "ok");
            case "session" when m.Role == "host" && s.Host is { } h && _pairs.TryGetValue(m.Pair, out var hp) && hp.Host == h:
                hp.HostEp = ep;
                return Sealed(s, m, "ok");
            case "rotate" when s.Host is { } rh && m.Id == rh.Id && m.Next is { } next && UdpBootstrap.IsStrong(next):
                _secrets[rh.Id] = next;
                var key = UdpAead.NewKey();
                var sid = UdpAead.NewSessionId();
                // Yanıt eski oturumla mühürlenir; ardından denetim oturumu yenisine geçer.
                var ok = Sealed(s, m, "ok", new() { ["skey"] = Convert.ToHexString(key), ["sid"] = Convert.ToHexString(sid) });
                _sess.Remove(s.Hex);
                rh.S = AddSess(key, sid, rh);
                return ok;
            default:
                return Sealed(s, m, "reject");
        }
    }

    Sess AddSess(byte[] key, byte[] sid, Host h)
    {
        var s = new Sess(key, sid) { Host = h };
        _sess[s.Hex] = s;
        return s;
    }

    static byte[] Json(CtrlMsg? req, string op, JsonObject? o)
    {
        o ??= new();
        o["op"] = op;
        if (req?.RequestId is { } r) o["requestId"] = r;
        return Encoding.UTF8.GetBytes(o.ToJsonString());
    }

    static Reply Clear(CtrlMsg req, string op, JsonObject? o = null) => new(null, Json(req, op, o));

    static Reply Sealed(Sess s, CtrlMsg? req, string op, JsonObject? o = null) => new(s, Json(req, op, o));

    /// Düz ya da relay'den istemciye yön anahtarıyla mühürlü kare; seri ve nonce sayacı oturum başına birlikte artar.
    static byte[] Wire(Reply r)
    {
        if (r.S is not { } s) return UdpRelayWire.Encode(0, Ctrl, 0, r.Json);
        var n = ++s.TxN;
        return UdpRelayWire.Encode(0, Ctrl, n, UdpAead.Seal(s.Tx, s.Sid, 0, Ctrl, n, n, r.Json));
    }

    /// Bir denetim yanıtı: JSON'u ve mühürleneceği oturum (düzse null).
    readonly record struct Reply(Sess? S, byte[] Json);

    public void Dispose()
    {
        _cts.Cancel();
        _tcp.Stop();
        _udp.Dispose();
    }

    /// Bekleyen bir sınama: istemcinin geçici anahtarı, relay'in geçici anahtarı, nonce ve zaman.
    sealed class Chal(string role, string id, string ek) : IDisposable
    {
        public readonly string Role = role, Id = id, Ek = ek;
        public readonly ECDiffieHellman Eph = UdpBootstrap.NewKey();
        public readonly byte[] NonceB = RandomNumberGenerator.GetBytes(UdpBootstrap.NonceSize);
        public readonly long Ts = Now;
        public string Nonce => Convert.ToHexString(NonceB);
        public string EphHex => UdpBootstrap.PublicHex(Eph);
        public void Dispose() => Eph.Dispose();
    }

    /// Relay tarafında bir denetim oturumu (host denetimi ya da eşin oturumu).
    sealed class Sess(byte[] key, byte[] sid)
    {
        public readonly byte[] Sid = sid;
        public readonly string Hex = Convert.ToHexString(sid);
        public readonly byte[] Rx = UdpAead.DeriveKey(key, sid, UdpAead.DirClientToRelay);
        public readonly byte[] Tx = UdpAead.DeriveKey(key, sid, UdpAead.DirRelayToClient);
        public ReplayWindow Win;
        public uint TxN;
        public Host? Host;
        public Pair? Pair;
    }

    sealed class Host(string id, IPEndPoint ctrl)
    {
        public readonly string Id = id;
        public readonly IPEndPoint Ctrl = ctrl;
        public Sess S = null!;
        public long Seen;
        public Pair? Paired;
    }

    sealed class Pair(uint no, byte[] k, byte[] sid, Host host)
    {
        public readonly uint No = no;
        public readonly byte[] K = k, Sid = sid;
        public readonly Host Host = host;
        public Sess S = null!;
        public IPEndPoint? HostEp, ViewerEp;
        public long Seen;
    }
}
