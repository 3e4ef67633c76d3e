using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Belnevo.Common;

/// <summary>
/// Relay ile bir UDP soketi üzerinden şifreli kontrol kanalı + akış sağlar. Tek üretici gönderiyor:
/// her giden datagram aynı socket'ten gider — TCP ile relay kaydının soketlerini bağlı tutmaya gerek yok.
/// Seri numarası her gönderimde elle ilerletilir ve kanal-bilinçli AEAD ile mühürlenir.
/// </summary>
internal sealed class UdpCtrlChannel : IDisposable
{
    private readonly UdpClient _sock;
    private readonly IPEndPoint _remote;
    private readonly object _gate = new();
    private readonly Dictionary<string, TaskCompletionSource<JsonElement>> _pending = new(StringComparer.Ordinal);
    private readonly HashSet<uint> _seenRings = new();
    private readonly Dictionary<uint, (byte[] Key, byte[] Sid)> _pairMaterial = new();
    private Func<uint, Task>? _onRing;
    private byte[]? _sessionKey, _txKey, _rxKey, _sessionId, _armKey;
    private ReplayWindow _rx;
    private TxCounter _tx = new();
    private readonly CancellationTokenSource _sockCts = new();
    private readonly CancellationTokenSource _rxCts = new();
    private Task? _loop;
    private volatile string? _lastLoopError;

    /// <summary>Paylaşılan soketi verirsen onu kullanır; verilmezse kendi oluşturur.</summary>
    public UdpCtrlChannel(IPEndPoint remote, UdpClient? sock = null)
    {
        _remote = remote;
        _sock = sock ?? new UdpClient();
        // Binding fails if the socket passed in is already bound. The error is swallowed so a
        // shared socket keeps its existing local port.
        try { _sock.Client.Bind(new IPEndPoint(IPAddress.Any, 0)); } catch { }
        // Connecting sets the default destination, so Send(datagram) below needs no endpoint.
        try { _sock.Connect(_remote); } catch { }
    }

    /// <summary>Oturum anahtarı belli olana kadar kontrol gönderimi/alımı başlatma.</summary>
    public void SetSession(byte[] key, byte[] sessionId)
    {
        lock (_gate)
        {
            _sessionKey = key;
            // Each direction gets its own key from the same secret and session id. A frame sealed
            // for the relay (c2r) therefore never opens as an incoming (r2c) frame.
            _txKey = UdpAead.DeriveKey(key, sessionId, UdpAead.DirClientToRelay);
            _rxKey = UdpAead.DeriveKey(key, sessionId, UdpAead.DirRelayToClient);
            _sessionId = sessionId;
            _armKey = null;
            // Sequence numbers under the new keys start over, so the old window must not carry
            // across.
            _rx = new ReplayWindow();
        }
    }

    /// <summary>
    /// Açık el öncesi, giden önerinin ham anahtarı: gönderici yalnızca ham anahtarı burada tutar,
    /// yön anahtarlarını türetmez; onlar ancak relay'den ilk şifreli kare geldiğinde oturum kimliğiyle türetilir.
    /// </summary>
    public void Arm(byte[] key)
    {
        lock (_gate)
        {
            // While armed, no direction keys exist. TryReadControl takes the armed path until the
            // first sealed frame opens under this key.
            _armKey = key;
            _sessionKey = null;
            _txKey = null;
            _rxKey = null;
            _sessionId = null;
            _rx = new ReplayWindow();
        }
    }

    /// <summary>Öneren tarafı: giden serisi açılan kanalın serisiyle çakışmasın (haber toplular aynı kaynaktan).</summary>
    public void ShareTransmit(UdpCtrlChannel source) { lock (_gate) _tx = source._tx; }

    public void CopySession(out byte[] key, out byte[] sessionId)
    {
        lock (_gate)
        {
            key = _sessionKey ?? Array.Empty<byte>();
            sessionId = _sessionId ?? Array.Empty<byte>();
        }
    }

    /// <summary>
    /// The material is handed out at most once. A second call for the same pair returns false.
    /// </summary>
    public bool TakePairMaterial(uint pair, out byte[] key, out byte[] sessionId)
    {
        lock (_gate)
        {
            if (_pairMaterial.Remove(pair, out var m))
            {
                key = m.Key;
                sessionId = m.Sid;
                return true;
            }
        }
        key = Array.Empty<byte>();
        sessionId = Array.Empty<byte>();
        return false;
    }

    /// <summary>Relay "ring" deyince çağrılır — yalnızca host tarafı bağlar.</summary>
    public Func<uint, Task>? RingHandler { set { lock (_gate) _onRing = value; } }

    public void StartLoop()
    {
        _loop = Task.Run(async () =>
        {
            try
            {
                while (!_rxCts.IsCancellationRequested)
                {
                    var r = await _sock.ReceiveAsync(_rxCts.Token);
                    // Frames from any other endpoint are dropped before parsing.
                    if (!r.RemoteEndPoint.Equals(_remote)) continue; // yabancı kaynak çerçevesi yok sayılır
                    // Only control frames with pair 0 and a body of at most 4096 bytes reach
                    // decryption.
                    if (!UdpRelayWire.TryParse(r.Buffer, r.Buffer.Length, out var f) || f.Type != UdpRelayWire.TypeCtrl || f.Pair != 0 || f.Len > 4096) continue;
                    if (!TryReadControl(f, out var json)) continue; // sırrı bilmeyenin sahteleyemeyeceği tek hâl
                    HandleCtrl(json);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { _lastLoopError = ex.Message; } // sessiz yutma yerine görünür
        });
    }

    private bool TryReadControl(UdpFrame f, out string json)
    {
        json = "";
        byte[] body = f.Buf.AsSpan(f.Off, f.Len).ToArray(); // yayılım garantisi yok; kasıtlı kopya
        byte[]? rx; byte[]? sessionIdCopy; byte[]? arm;
        // Keys are snapshotted under the lock and used outside it, so decryption does not hold
        // _gate.
        lock (_gate) { rx = _rxKey; sessionIdCopy = _sessionId; arm = _armKey; }
        if (rx is not null && sessionIdCopy is not null)
        {
            // The frame is authenticated before its session id is trusted or the replay window is
            // touched. A forged frame can therefore never advance the window.
            if (!UdpAead.TryOpen(rx, f.Pair, f.Type, f.Seq, body, out var pt)) return false;
            if (!UdpAead.TryReadSession(body, out var wireSession) || !wireSession.AsSpan().SequenceEqual(sessionIdCopy)) return false;
            if (!AcceptSeq(f.Seq)) return false; // yeniden oynatma penceresi
            json = Encoding.UTF8.GetString(pt);
            return true;
        }
        // Armed path: the session id comes from the first sealed frame. The channel switches to
        // the derived keys only after that frame actually opens.
        if (arm is not null && UdpAead.LooksSealed(body))
        {
            if (!UdpAead.TryReadSession(body, out var firstSid)) return false;
            var firstIn = UdpAead.DeriveKey(arm, firstSid, UdpAead.DirRelayToClient);
            if (!UdpAead.TryOpen(firstIn, f.Pair, f.Type, f.Seq, body, out var firstPt)) return false;
            lock (_gate)
            {
                // Another frame or a SetSession call may have changed state since the snapshot.
                // Only one promotion proceeds.
                if (_armKey is null) return false;
                var rxCopy = new ReplayWindow();
                // The first frame's sequence is recorded in the fresh window, so replaying it
                // later is refused.
                if (!rxCopy.Accept(f.Seq)) return false;
                _sessionKey = _armKey;
                _txKey = UdpAead.DeriveKey(_armKey, firstSid, UdpAead.DirClientToRelay);
                _rxKey = firstIn;
                _sessionId = firstSid;
                _armKey = null;
                _rx = rxCopy;
            }
            json = Encoding.UTF8.GetString(firstPt);
            return true;
        }
        // A sealed frame that neither key opens is dropped, never read as clear text.
        if (UdpAead.LooksSealed(body)) return false;
        json = Encoding.UTF8.GetString(body);
        // Clear text that carries key material is refused outright.
        if (UdpBootstrap.ClearCarriesMaterial(json)) return false;
        if (!UdpBootstrap.TryParse(json, out var msg)) return false;
        // Unsealed input is limited to bootstrap replies. A clear "ok" is taken only when not
        // armed, because after Arm the "ok" must arrive sealed.
        if (msg.Op is not ("hello" or "challenge" or "reject" or "notfound" or "busy")
            && !(msg.Op == "ok" && arm is null)) return false;
        return true;
    }

    /// <summary>Yeniden oynatma savunmasını şifreli okuma yoluna kilit altında uygular.</summary>
    private bool AcceptSeq(uint seq)
    {
        lock (_gate)
        {
            // Accept runs on a local copy and is stored back only on success, so a rejected
            // sequence leaves _rx unchanged.
            var window = _rx;
            if (!window.Accept(seq)) return false;
            _rx = window;
            return true;
        }
    }

    /// <summary>Kontrol yanıtlarını requestId ile eşleyip bekleyeni çözer; relay'in gönderdiği ring'i ayrıca yönlendirir.</summary>
    private void HandleCtrl(string json)
    {
        JsonElement obj;
        // Clone because the document is disposed when this statement ends.
        try { using var doc = JsonDocument.Parse(json); obj = doc.RootElement.Clone(); } catch { return; } // parse edip ortadan at, ipucu yok
        if (obj.ValueKind != JsonValueKind.Object) return;
        var op = obj.TryGetProperty("op", out var o) ? o.GetString() : null;
        var req = obj.TryGetProperty("requestId", out var r) ? r.GetString() : null;
        if (!string.IsNullOrEmpty(req))
        {
            TaskCompletionSource<JsonElement>? tcs;
            // Removal under the lock means a duplicate reply finds no waiter and is ignored.
            lock (_gate) _pending.Remove(req, out tcs);
            tcs?.TrySetResult(obj);
        }
        if (op == "ring")
        {
            var pair = obj.GetProperty("pair").GetUInt32();
            var key = obj.TryGetProperty("k", out var k) ? k.GetString() : null;
            var sid = obj.TryGetProperty("sid", out var s) ? s.GetString() : null;
            Func<uint, Task>? h; bool first;
            lock (_gate)
            {
                // Only the first ring for a pair stores material and runs the handler; repeats are
                // ignored. Key is 64 hex chars (32 bytes), sid is 32 hex chars (16 bytes).
                first = _seenRings.Add(pair);
                h = _onRing;
                if (first && key?.Length == 64 && sid?.Length == 32)
                {
                    try { _pairMaterial[pair] = (Convert.FromHexString(key), Convert.FromHexString(sid)); }
                    catch (FormatException) { first = false; }
                }
            }
            // The handler runs on the thread pool so the receive loop never waits on it. Its
            // exceptions are discarded.
            if (h is not null && first) _ = Task.Run(async () => { try { await h(pair); } catch { } });
        }
    }

    /// <summary>Mesajı UDP üzerinden yollar; relay'in HTTP'deki gibi requestId ile bu kanaldan cevaplaması şart.</summary>
    public async Task<JsonElement> SendCtrlWait(string json, string expectOp, string? altOp, string? altOp2,
        int tries, int everyMs, CancellationToken ct)
    {
        if (!UdpBootstrap.TryParse(json, out var msg)) throw new IOException("UDP kontrol mesajı bozuk");
        // 16 random bytes give a 32-char hex id. The id is shared by every retry, so a late reply
        // to an earlier attempt still completes the current wait.
        msg.RequestId = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        json = UdpBootstrap.Serialize(msg);
        // Encoded once, so every retry resends identical bytes with the same sequence number.
        var datagram = EncodeCtrl(Encoding.UTF8.GetBytes(json));
        for (int attempt = 0; attempt < tries; attempt++)
        {
            // beklenti HER göndermeden ÖNCE kaydolur — önce-kaydol-sonra-gönder düzeni
            // Task.WhenAny, dağıtım (HandleCtrl) ile aralarındaki yarışı kapatır.
            var tcs = RegisterPending(msg.RequestId);
            try { _sock.Send(datagram); }
            catch (Exception e) { UnregisterPending(tcs); throw new IOException("UDP gönderme hatası: " + e.Message); }
            // Each attempt waits everyMs. With 25 tries of 400 ms the total is about 10 s.
            var winner = await Task.WhenAny(tcs.Task, Task.Delay(everyMs, ct));
            if (winner == tcs.Task) return tcs.Task.Result;
            UnregisterPending(tcs);
            // If ct fired, the delay finishes canceled and this throws instead of retrying.
            ct.ThrowIfCancellationRequested();
        }
        throw new IOException("relay UDP yanıt vermiyor (döngü hatası: " + (_lastLoopError ?? "yok") + ")");
    }

    /// <summary>Cevabı beklenmez (ping) — kaybolursa bir sonraki ping tüm durumu taşır.</summary>
    public void SendFireForget(string json)
    {
        try { _sock.Send(EncodeCtrl(Encoding.UTF8.GetBytes(json))); }
        catch (SocketException ex) { _lastLoopError = ex.SocketErrorCode.ToString(); } // gönderim hatası görünür kalır
    }

    /// <summary>Kontrol zarfı: bootstrap ya da şifreli yol — relay ikisini de aynı imzayla taşır.</summary>
    private byte[] EncodeCtrl(byte[] json)
    {
        lock (_gate)
        {
            // Until direction keys exist, frames go out unsealed with sequence 0.
            if (_txKey is null || _sessionId is null) return UdpRelayWire.Encode(0, UdpRelayWire.TypeCtrl, 0, json);
            // Seq and nonce are taken as one pair under the counter lock, so concurrent senders
            // never share either value.
            var (seq, nonce) = _tx.NextPair();
            var body = UdpAead.Seal(_txKey, _sessionId, 0, UdpRelayWire.TypeCtrl, seq, nonce, json);
            return UdpRelayWire.Encode(0, UdpRelayWire.TypeCtrl, seq, body);
        }
    }

    public ReliableUdpStream StartStream(uint pair, byte[] key, byte[] sessionId, bool isHost) =>
        ReliableUdpStream.Start(_sock, _remote, pair, key, sessionId, isHost);

    private TaskCompletionSource<JsonElement> RegisterPending(string requestId)
    {
        // Continuations run asynchronously, so TrySetResult in the receive loop never runs the
        // waiter's code inline.
        var tcs = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_gate) _pending[requestId] = tcs;
        return tcs;
    }

    private void UnregisterPending(TaskCompletionSource<JsonElement> t)
    {
        // Removal is by value, so only this attempt's entry goes, not a newer one registered under
        // the same id.
        lock (_gate)
            foreach (var kv in _pending.Where(kv => kv.Value == t).ToList()) _pending.Remove(kv.Key);
    }

    /// <summary>Okuma döngüsünü bitirir ama soketi AÇIK tutar — soket ardından akışa devredilir.</summary>
    public void StopListening()
    {
        try { _rxCts.Cancel(); } catch { }
        // Waits at most 250 ms for the loop to end; the socket stays open.
        try { _loop?.Wait(250); } catch { }
    }

    public void Dispose()
    {
        try { _rxCts.Cancel(); } catch { }
        try { _sockCts.Cancel(); } catch { }
        try { _sock.Close(); } catch { } // receive bekleyenleri ObjectDisposedException ile düşürür
    }

    /// <summary>Toplulanan her gönderim kendi benzersiz seriyi alır; sayaç kilit altında yarışmaz.</summary>
    private sealed class TxCounter
    {
        /// <summary>
        /// Both counters start at 0, so the first NextPair is (1, 1).
        /// </summary>
        private readonly object Gate = new();
        private uint _n;
        private ulong _nonce;
        public uint Next() { lock (Gate) return ++_n; }
        public ulong NextNonce() { lock (Gate) return ++_nonce; }
        public (uint Seq, ulong Nonce) NextPair() { lock (Gate) return (++_n, ++_nonce); }
        public uint Current { get { lock (Gate) return _n; } }
    }
}
