/*
 * Builds and parses length-prefixed messages: one type byte, a four-byte little-endian payload
 * length, then the payload. Enc and Dec wrap a BinaryWriter or BinaryReader using UTF-8 to build
 * or read a payload body. Frame produces the wire bytes and Read parses them back, returning the
 * type byte as 0 to 255 and -1 only for a clean end of stream.
 */
using System.Buffers.Binary;
using System.Text;

namespace Belnevo.Common;

/// Mesaj çerçevesi: [Msg u8][uzunluk i32 LE][gövde].
public static class MsgIO
{
    public static byte[] Enc(Action<BinaryWriter> write)
    {
        using var ms = new MemoryStream();
        // The writer is disposed before ToArray so everything it wrote is in ms; leaveOpen keeps
        // ms usable after that.
        using (var w = new BinaryWriter(ms, Encoding.UTF8, leaveOpen: true)) write(w);
        return ms.ToArray();
    }

    public static BinaryReader Dec(byte[] payload) => new(new MemoryStream(payload, false), Encoding.UTF8);

    /// Bir mesaj okur; akış mesajdan önce biterse -1, ortasında biterse IOException.
    public static int Read(Stream s, out byte[] payload)
    {
        payload = [];
        Span<byte> head = stackalloc byte[5];
        // Only a missing first byte counts as a clean end; once a byte has arrived, ReadExactly
        // throws EndOfStreamException (an IOException) if the header or payload is cut short.
        int first = s.ReadByte();
        if (first < 0) return -1;
        head[0] = (byte)first;
        s.ReadExactly(head[1..]);
        int len = BinaryPrimitives.ReadInt32LittleEndian(head[1..]);
        // A negative length cannot be a payload size, so it throws instead of allocating.
        if (len < 0) throw new IOException("geçersiz mesaj boyutu");
        payload = new byte[len];
        s.ReadExactly(payload);
        return first;
    }

    internal static byte[] Frame(Msg type, ReadOnlySpan<byte> payload)
    {
        // Example: type 18 with payload [1,2,3] gives 18, 3, 0, 0, 0, 1, 2, 3.
        var buf = new byte[5 + payload.Length];
        buf[0] = (byte)type;
        BinaryPrimitives.WriteInt32LittleEndian(buf.AsSpan(1), payload.Length);
        payload.CopyTo(buf.AsSpan(5));
        return buf;
    }
}
