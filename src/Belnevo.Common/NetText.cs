using System.Text;

namespace Belnevo.Common;

/// Akış üzerinde "\n" ile biten UTF-8 satırlar.
public static class NetText
{
    public static async Task WriteLineAsync(Stream s, string line, CancellationToken ct)
    {
        await s.WriteAsync(Encoding.UTF8.GetBytes(line + "\n"), ct);
        await s.FlushAsync(ct);
    }

    /// Baytı bayt okur ve "\n"den öteye geçmez; akış satırdan önce biterse null.
    public static async Task<string?> ReadLineAsync(Stream s, CancellationToken ct, int maxChars)
    {
        var buf = new List<byte>();
        var one = new byte[1];
        int chars = 0;
        while (true)
        {
            if (await s.ReadAsync(one, ct) == 0)
            {
                if (buf.Count == 0) return null;
                throw new IOException("satır yarıda kesildi");
            }
            if (one[0] == (byte)'\n') break;
            buf.Add(one[0]);
            // UTF-8 devam baytları (10xxxxxx) yeni karakter başlatmaz; sondaki "\r" sayılmaz.
            if ((one[0] & 0xC0) != 0x80 && one[0] != (byte)'\r' && ++chars > maxChars)
                throw new IOException("satır çok uzun");
        }
        var text = Encoding.UTF8.GetString(buf.ToArray());
        if (text.EndsWith('\r')) text = text[..^1];
        return text;
    }
}
