/*
 * Defines an 11-byte big-endian datagram header and builds a reliable, ordered byte Stream on top
 * of it over a connected UDP socket. Writers split data into chunks of at most MaxPlain bytes and
 * queue them under _txGate. A background SendPump assigns sequence numbers, seals and sends
 * chunks, retransmits stale ones, and emits cumulative acks and keepalives. ReceiveLoop keeps only
 * datagrams that match the endpoint and pair and that decrypt successfully; it reorders data by
 * sequence into a ready queue and trims the unacked set when acks arrive. Readers drain that queue
 * under _rxGate and wait on a semaphore. All paths share the _open flag, and clearing it ends both
 * loops.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace Belnevo.Common;

/// <summary>Ayrıştırılmış tek bir relay datagramı.</summary>
public readonly struct UdpFrame
{
    /// <summary>
    /// Taken from the first four bytes of the datagram. ReceiveLoop drops any frame whose value
    /// differs from the stream's own pair.
    /// </summary>
    public readonly uint Pair;
    public readonly byte Type;
    public readonly uint Seq;
    /// <summary>
    /// The frame points into the received datagram array instead of copying it. The payload is
    /// Buf[Off..Off+Len], and TryParse always sets Off to Header.
    /// </summary>
    public readonly byte[] Buf;
    public readonly int Off;
    public readonly int Len;

    public UdpFrame(uint pair, byte type, uint seq, byte[] buf, int off, int len)
    {
        Pair = pair;
        Type = type;
        Seq = seq;
        Buf = buf;
        Off = off;
        Len = len;
    }
}

/// <summary>
/// Relay üzerinden gönderilen datagram'ların wire biçimi.
///
/// Yapı: [pairId u32][type u8][seq u32][len u16][payload]
/// type 1=ctrl  2=data chunk  3=cumulative ack  4=keepalive
///
/// Wire maksimum: 11 + 1150 = 1161 byte (datagram).
/// </summary>
public static class UdpRelayWire
{
    public const byte TypeCtrl = 1;
    public const byte TData = 2;
    public const byte TAck = 3;
    public const byte TKeep = 4;
    /// <summary>
    /// 4 bytes of pair, 1 byte of type, 4 bytes of seq and 2 bytes of length make 11.
    /// </summary>
    public const int Header = 11;

    /// <summary>Tek bir wire datagram'ının payload üst sınırı.</summary>
    public const int MaxChunk = 1150;

    /// <summary>Inner plaintext üst sınırı (AEAD tag sonrası wire datagram &lt; MaxDatagram).</summary>
    public const int MaxPlain = 1105;

    /// <summary>Wire datagram'ının teorik max boyutu — IP MTU (1500) altı güvenli.</summary>
    public const int MaxDatagram = Header + MaxChunk;

    /// <summary>
    /// Fields are written big-endian at offsets 0, 4, 5 and 9. For example, a 100-byte payload
    /// produces a 111-byte array whose bytes 9 and 10 are 0x00 and 0x64. The length is cast to
    /// ushort, so it is only accurate for payloads under 65536 bytes.
    /// </summary>
    public static byte[] Encode(uint pair, byte type, uint seq, ReadOnlySpan<byte> payload)
    {
        var b = new byte[Header + payload.Length];
        BinaryPrimitives.WriteUInt32BigEndian(b, pair);
        b[4] = type;
        BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(5), seq);
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(9), (ushort)payload.Length);
        payload.CopyTo(b.AsSpan(Header));
        return b;
    }

    /// <summary>
    /// Accepts counts from 11 to 1161 only, and the declared length must account for exactly the
    /// remaining bytes. For example, a count of 20 requires a length of 9. Type and contents are
    /// not checked here.
    /// </summary>
    public static bool TryParse(byte[] datagram, int count, out UdpFrame f)
    {
        f = default;
        if (count < Header || count > MaxDatagram)
            return false;
        var len = BinaryPrimitives.ReadUInt16BigEndian(datagram.AsSpan(9));
        if (Header + len != count)
            return false;
        f = new UdpFrame(
            BinaryPrimitives.ReadUInt32BigEndian(datagram),
            datagram[4],
            BinaryPrimitives.ReadUInt32BigEndian(datagram.AsSpan(5)),
            datagram,
            Header,
            len);
        return true;
    }
}

/// <summary>Relay üzerinden şifreli, güvenilir ve sıralı stream.</summary>
/// <remarks>
/// Her chunk bir seq ile gönderilir; alıcı chunk'ları sıraya dizer ve kümülatif ack yollar.
/// Ack gelmeyen chunk'lar RetransmitMs sonra yeniden gönderilir.
/// </remarks>
public sealed class ReliableUdpStream : Stream
{
    /// <summary>Ack bu süre içinde gelmezse veri tekrar gönderilir.</summary>
    private const int RetransmitMs = 180;

    /// <summary>Ack en sık bu aralıkla gönderilir.</summary>
    private const int AckEveryMs = 25;

    /// <summary>Keepalive aralığı.</summary>
    private const int KeepaliveMs = 2500;

    /// <summary>Bu süre boyunca karşıdan geçerli datagram gelmezse bağlantı kapanır.</summary>
    private const int DeadPeerMs = 20000;

    /// <summary>Ack bekleyen en fazla chunk sayısı.</summary>
    private const int InFlight = 96;

    /// <summary>Kuyruktaki ve ack bekleyen chunk'ların toplam üst sınırı; aşılırsa yazıcı bekler.</summary>
    private const int MaxQueued = 400;

    private readonly UdpClient _sock;
    private readonly IPEndPoint _remote;
    private readonly uint _pair;
    /// <summary>
    /// Keys are derived per direction and swapped by role: the host seals with DirHostToViewer and
    /// opens with DirViewerToHost, and the viewer does the reverse.
    /// </summary>
    private readonly byte[] _txKey;
    private readonly byte[] _rxKey;
    private readonly byte[] _sessionId;
    /// <summary>
    /// The next data sequence number. It changes only under _txGate and wraps as a uint.
    /// </summary>
    private uint _sendSeq;
    /// <summary>
    /// Incremented atomically once per sealed frame, starting at 1. Data, retransmissions, acks and
    /// keepalives all consume a nonce.
    /// </summary>
    private long _txNonce;
    private readonly CancellationTokenSource _cts = new();

    private readonly object _txGate = new();
    /// <summary>
    /// Maps a sequence number to its chunk and the tick it was last sent. Guarded by _txGate.
    /// </summary>
    private readonly Dictionary<uint, (byte[] buf, long sent)> _unacked = new();
    /// <summary>
    /// Chunks that have been written but not yet given a sequence number.
    /// </summary>
    private readonly Queue<byte[]> _queue = new();

    private readonly object _rxGate = new();
    /// <summary>
    /// Received chunks keyed by sequence, held until every earlier sequence has arrived. _oooBytes
    /// tracks their total length.
    /// </summary>
    private readonly Dictionary<uint, byte[]> _ooo = new();
    private int _oooBytes;
    private const int MaxOutOfOrderFrames = 256;
    private const int MaxOutOfOrderBytes = 4 * 1024 * 1024;
    /// <summary>
    /// Only sequences from _rxNext up to _rxNext+4095 are stored. Unsigned wrap makes already
    /// delivered sequences look far ahead.
    /// </summary>
    private const uint ReceiveWindow = 4096;
    private uint _rxNext;
    private readonly Queue<byte[]> _ready = new();
    private readonly SemaphoreSlim _readySignal = new(0, int.MaxValue);
    /// <summary>
    /// The chunk currently being read and the offset reached in it. Guarded by _rxGate.
    /// </summary>
    private (byte[] data, int off)? _unconsumed;
    /// <summary>
    /// Set by ReceiveLoop whenever an ack should be sent, and cleared by SendPump after it sends
    /// one.
    /// </summary>
    private volatile bool _ackDirty;
    private volatile bool _open = true;
    /// <summary>
    /// Refreshed only by authenticated datagrams. SendPump compares it against DeadPeerMs.
    /// </summary>
    private long _lastRxTick = Environment.TickCount64;

    /// <summary>
    /// Both loops run on the thread pool and their tasks are discarded, so a failure shows up only
    /// through _open.
    /// </summary>
    public static ReliableUdpStream Start(UdpClient sock, IPEndPoint remote, uint pair, byte[] key, byte[] sessionId, bool isHost)
    {
        var s = new ReliableUdpStream(sock, remote, pair, key, sessionId, isHost);
        _ = Task.Run(s.SendPump);
        _ = Task.Run(s.ReceiveLoop);
        return s;
    }

    private ReliableUdpStream(UdpClient sock, IPEndPoint remote, uint pair, byte[] key, byte[] sessionId, bool isHost)
    {
        _sock = sock;
        _remote = remote;
        _pair = pair;
        _txKey = UdpAead.DeriveKey(key, sessionId, isHost ? UdpAead.DirHostToViewer : UdpAead.DirViewerToHost);
        _rxKey = UdpAead.DeriveKey(key, sessionId, isHost ? UdpAead.DirViewerToHost : UdpAead.DirHostToViewer);
        _sessionId = sessionId;
        DirectPath.DisableUdpConnReset(_sock);
        try
        {
            // Connect fixes the destination used by Send. If it fails the stream starts closed:
            // both loops exit at once and reads throw.
            _sock.Connect(_remote);
        }
        catch (SocketException)
        {
            _open = false;
        }
    }

    private static long Now => Environment.TickCount64;

    /// <summary>
    /// Diagnostic counters, each read under the lock that guards its collection.
    /// </summary>
    internal int OutOfOrderCount
    {
        get { lock (_rxGate) return _ooo.Count; }
    }

    internal int OutOfOrderBytes
    {
        get { lock (_rxGate) return _oooBytes; }
    }

    internal int UnackedCount
    {
        get { lock (_txGate) return _unacked.Count; }
    }

    /// <summary>
    /// The ciphertext from UdpAead.Seal becomes the wire payload. Socket errors clear _open instead
    /// of throwing, so callers holding _txGate are never unwound mid-update.
    /// </summary>
    private void SendFrame(byte type, uint seq, ReadOnlySpan<byte> payload)
    {
        if (!_open) return;
        var nonce = (ulong)Interlocked.Increment(ref _txNonce);
        var token = UdpAead.Seal(_txKey, _sessionId, _pair, type, seq, nonce, payload);
        try
        {
            var wire = UdpRelayWire.Encode(_pair, type, seq, token);
            _sock.Send(wire);
        }
        catch (SocketException) { _open = false; }
        catch (ObjectDisposedException) { _open = false; }
    }

    private async Task SendPump()
    {
        var lastKeep = 0L;
        var lastAck = 0L;
        while (_open && !_cts.IsCancellationRequested)
        {
            var now = Now;
            // The pump stops once 20 s pass without an authenticated datagram. For example, last
            // receive at 1000 and now at 21001 closes the stream.
            if (now - Interlocked.Read(ref _lastRxTick) > DeadPeerMs)
            {
                _open = false;
                break;
            }
            var idle = true;
            lock (_txGate)
            {
                // Queued chunks are sent until 96 await acks. Sequence numbers are assigned at
                // send time, so queue order becomes sequence order.
                while (_unacked.Count < InFlight && _queue.Count > 0)
                {
                    var id = _sendSeq++;
                    var chunk = _queue.Dequeue();
                    SendFrame(UdpRelayWire.TData, id, chunk);
                    _unacked[id] = (chunk, now);
                    idle = false;
                }

                // Picks chunks last sent more than 180 ms ago.
                List<uint> resend = new();
                foreach (var (id, (_, at)) in _unacked)
                {
                    if (now - at <= RetransmitMs)
                        continue;
                    resend.Add(id);
                }

                // At most 12 chunks are retransmitted per pass. When more are due, sorting selects
                // the lowest sequence numbers in unsigned order.
                if (resend.Count > 12)
                    resend.Sort();
                for (var i = 0; i < Math.Min(resend.Count, 12); i++)
                {
                    var id = resend[i];
                    SendFrame(UdpRelayWire.TData, id, _unacked[id].buf);
                    // Resets the timestamp, so the chunk waits another 180 ms before it is resent
                    // again.
                    _unacked[id] = (_unacked[id].buf, now);
                    idle = false;
                }

                // If nothing has been delivered in order yet, _rxNext-1 would wrap, so no ack is
                // sent. _rxGate is nested inside _txGate only here; ReceiveLoop takes the two
                // locks separately.
                bool anyReceived;
                lock (_rxGate)
                    anyReceived = _rxNext > 0;

                if (_ackDirty && anyReceived && now - lastAck > AckEveryMs)
                {
                    uint ack;
                    lock (_rxGate)
                        ack = _rxNext - 1;
                    // The cumulative ack carries the last in-order sequence in its seq field with
                    // an empty payload. For example, _rxNext of 10 sends ack 9.
                    SendFrame(UdpRelayWire.TAck, ack, []);
                    _ackDirty = false;
                    lastAck = now;
                    idle = false;
                }
            }

            // Sent every 2.5 s whatever other traffic there is, which keeps the peer's dead-peer
            // timer fresh.
            if (now - lastKeep > KeepaliveMs)
            {
                SendFrame(UdpRelayWire.TKeep, 0, []);
                lastKeep = now;
            }

            // The pump sleeps 15 ms only when this pass sent no data or ack; a keepalive does not
            // count.
            if (idle)
            {
                try
                {
                    await Task.Delay(15, _cts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { }
            }
        }

        // Releases a reader blocked in ReadAsync so it sees that _open is false.
        WakeReaders();
    }

    private async Task ReceiveLoop()
    {
        try
        {
            while (_open && !_cts.IsCancellationRequested)
            {
                UdpReceiveResult r;
                try
                {
                    r = await _sock.ReceiveAsync(_cts.Token).ConfigureAwait(false);
                }
                catch (SocketException ex) when (ex.SocketErrorCode == SocketError.Interrupted || ex.SocketErrorCode == SocketError.ConnectionReset)
                {
                    continue;
                }
                // Silently drops datagrams from any other endpoint and any with a malformed
                // header.
                if (!r.RemoteEndPoint.Equals(_remote) || !UdpRelayWire.TryParse(r.Buffer, r.Buffer.Length, out var frame))
                    continue;
                // Frames with the wrong pair or failed authentication are dropped without
                // refreshing _lastRxTick.
                if (frame.Pair != _pair || !UdpAead.TryOpen(_rxKey, frame.Pair, frame.Type, frame.Seq, frame.Buf.AsSpan(frame.Off, frame.Len), out var plain))
                    continue;
                Interlocked.Exchange(ref _lastRxTick, Now);
                switch (frame.Type)
                {
                    case UdpRelayWire.TData:
                        {
                            // Empty or oversized plaintext is not stored, but an ack is still
                            // requested.
                            if (plain.Length == 0 || plain.Length > UdpRelayWire.MaxPlain)
                            {
                                _ackDirty = true;
                                break;
                            }
                            var drained = false;
                            var outOfOrderOverflow = false;
                            lock (_rxGate)
                            {
                                unchecked
                                {
                                // The difference is unsigned. A seq equal to _rxNext gives 0 and
                                // one 4095 ahead gives 4095. An already delivered seq (for example
                                // 9 when _rxNext is 10) wraps to 4294967295 and is skipped, but it
                                // still triggers an ack so the sender drops its copy.
                                if (frame.Seq - _rxNext >= ReceiveWindow)
                                {
                                    _ackDirty = true;
                                }
                                else if (!_ooo.ContainsKey(frame.Seq) && (_ooo.Count >= MaxOutOfOrderFrames || _oooBytes + plain.Length > MaxOutOfOrderBytes))
                                {
                                    // A new sequence that would exceed 256 buffered frames or 4
                                    // MiB closes the stream rather than being discarded. A
                                    // sequence that is already buffered bypasses this check.
                                    outOfOrderOverflow = true;
                                }
                                else
                                {
                                    // A duplicate of a buffered sequence keeps the first copy.
                                    if (!_ooo.ContainsKey(frame.Seq))
                                    {
                                        var keep = new byte[plain.Length];
                                        plain.CopyTo(keep);
                                        _ooo[frame.Seq] = keep;
                                        _oooBytes += keep.Length;
                                    }
                                    // Delivers consecutive sequences starting at _rxNext. For
                                    // example, with _rxNext 5 and 5, 6 and 8 buffered, chunks 5
                                    // and 6 move to _ready, 8 stays, and _rxNext becomes 7.
                                    while (_ooo.Remove(_rxNext, out var next))
                                    {
                                        _oooBytes -= next.Length;
                                        _ready.Enqueue(next);
                                        drained = true;
                                        _rxNext++;
                                    }
                                }
                                }
                            }
                            if (outOfOrderOverflow)
                            {
                                _open = false;
                            }
                            else
                            {
                                // One release per batch is enough because ReadAsync drains every
                                // ready chunk it finds. Any extra count only causes wakeups that
                                // loop back harmlessly.
                                if (drained) _readySignal.Release();
                                _ackDirty = true;
                            }
                            break;
                        }
                    case UdpRelayWire.TAck:
                        {
                            lock (_txGate)
                            {
                                // An ack is ignored when nothing has been sent or nothing is
                                // outstanding.
                                if (_sendSeq == 0 || _unacked.Count == 0)
                                    break;
                                var max = _sendSeq - 1;
                                // The signed difference rejects acks beyond the highest sent
                                // sequence. For example, with max 20, an ack of 25 gives 5 and is
                                // ignored.
                                if ((int)(frame.Seq - max) > 0)
                                    break;
                                // Removes every outstanding sequence at or before the ack, using a
                                // wrap-aware signed comparison. ToList copies the keys before any
                                // removal.
                                foreach (var id in _unacked.Keys.Where(k => (int)(k - frame.Seq) <= 0).ToList())
                                    _unacked.Remove(id);
                            }

                            break;
                        }
                    // A keepalive only refreshes _lastRxTick, which already happened above.
                    case UdpRelayWire.TKeep:
                        break;
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception) { _open = false; }
        finally { WakeReaders(); }
    }

    /// <summary>
    /// Adds one semaphore count. Extra counts only cause wakeups that ReadAsync loops past.
    /// </summary>
    private void WakeReaders() => _readySignal.Release();

    private static IOException Closed() => new("UDP bağlantısı kapandı");

    /// <summary>
    /// A zero count returns 0 without checking whether the stream is closed. Otherwise the call
    /// blocks on ReadAsync.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count)
    {
        if (count == 0) return 0;
        return ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
    }

    /// <summary>
    /// Copies across as many ready chunks as fit and returns as soon as any bytes were copied. It
    /// throws only when nothing is buffered and the stream is closed, so data received before close
    /// can still be read. Cancellation surfaces as IOException.
    /// </summary>
    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
    {
        if (buffer.Length == 0) return 0;
        while (true)
        {
            var total = 0;
            lock (_rxGate)
            {
                while (total < buffer.Length)
                {
                    if (_unconsumed is null)
                    {
                        if (_ready.Count == 0) break;
                        _unconsumed = (_ready.Dequeue(), 0);
                    }

                    var (data, pos) = _unconsumed.Value;
                    var n = Math.Min(data.Length - pos, buffer.Length - total);
                    data.AsSpan(pos, n).CopyTo(buffer.Span[total..]);
                    total += n;
                    pos += n;
                    // The unread remainder of a chunk is kept for the next call.
                    _unconsumed = pos < data.Length ? (data, pos) : null;
                }
            }

            if (total > 0) return total;
            if (!_open) throw Closed();
            try
            {
                // After a wakeup the loop retries. An empty queue while still open simply waits
                // again.
                await _readySignal.WaitAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { throw Closed(); }
        }
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        if (count > 0)
            WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
    }

    /// <summary>
    /// Returns once every chunk is queued, not once it is acknowledged. For example, 3000 bytes are
    /// queued as chunks of 1105, 1105 and 790 bytes. If the stream closes partway through, chunks
    /// queued earlier remain queued.
    /// </summary>
    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default)
    {
        var off = 0;
        var len = buffer.Length;
        while (off < len)
        {
            if (!_open) throw Closed();
            int queued;
            int inFlight;
            lock (_txGate)
            {
                queued = _queue.Count;
                inFlight = _unacked.Count;
            }
            // Polls every 15 ms until queued plus in-flight chunks drop below 400. Cancelling ct
            // throws out of Task.Delay.
            if (queued + inFlight >= MaxQueued)
            { await Task.Delay(15, ct).ConfigureAwait(false); continue; }
            var take = Math.Min(UdpRelayWire.MaxPlain, len - off);
            // The chunk is a copy, because it is kept until acknowledged, long after the call
            // returns.
            var chunk = buffer.Slice(off, take).ToArray();
            lock (_txGate) _queue.Enqueue(chunk);
            off += take;
        }
    }

    /// <summary>
    /// Clearing _open, cancelling and closing the socket stops both loops. The release afterwards
    /// wakes a reader still waiting.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        _open = false;
        try { _cts.Cancel(); } catch { }
        try { _sock.Close(); } catch { }
        WakeReaders();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Both read and write capability follow _open, so they turn false after any close, error or
    /// timeout.
    /// </summary>
    public override bool CanRead => _open;
    public override bool CanWrite => _open;
    public override bool CanSeek => false;
    /// <summary>
    /// Written data is already handed to the queue, and SendPump sends it on its own schedule.
    /// </summary>
    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
}
