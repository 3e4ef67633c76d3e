/*
 * Checks the exact bytes of a framed message and how MsgIO.Read tells a clean end from truncation.
 * It also shows that NetText reads one line, stops right after the newline, strips CR and LF, and
 * enforces a byte limit.
 */
using System.Text;
using Belnevo.Common;

namespace Belnevo.Common.Tests;

public class FramingTests
{
    [Fact]
    public void MsgIOReadsFramesAndTellsEndFromTruncation()
    {
        var ms = new MemoryStream();
        new MessageWriter(ms).Send(Msg.Chat, [1, 2, 3]);
        // 18 is Msg.Chat, followed by length 3 in little-endian and then the payload.
        Assert.Equal(new byte[] { 18, 3, 0, 0, 0, 1, 2, 3 }, ms.ToArray());
        ms.Position = 0;
        Assert.Equal((int)Msg.Chat, MsgIO.Read(ms, out var p));
        Assert.Equal(new byte[] { 1, 2, 3 }, p);
        // The stream is now exactly at its end, so Read returns -1; the next stream has a header
        // claiming 3 bytes but only 1, so it throws.
        Assert.Equal(-1, MsgIO.Read(ms, out _));
        Assert.ThrowsAny<IOException>(() => MsgIO.Read(new MemoryStream([18, 3, 0, 0, 0, 1]), out _));
    }

    [Fact]
    public async Task NetTextReadsOneLineAndNeverPastIt()
    {
        var s = new MemoryStream(Encoding.UTF8.GetBytes("OK\r\nsonraki"));
        Assert.Equal("OK", await NetText.ReadLineAsync(s, default, 10));
        // Position 4 means exactly "OK\r\n" was consumed and "sonraki" was left in the stream.
        Assert.Equal(4, s.Position);
        await Assert.ThrowsAsync<IOException>(() => NetText.ReadLineAsync(s, default, 10));   // satır yarıda bitti
        // The failed read above consumed the rest of the stream, so this read finds a clean end
        // and returns null.
        Assert.Null(await NetText.ReadLineAsync(s, default, 10));
        // "çok uzun" is longer than the limit of 7, so the read throws before a newline is found.
        await Assert.ThrowsAsync<IOException>(() => NetText.ReadLineAsync(new MemoryStream("çok uzun\n"u8.ToArray()), default, 7));

        var w = new MemoryStream();
        await NetText.WriteLineAsync(w, "HELLO ş", default);
        // WriteLineAsync ends the line with "\n" only.
        Assert.Equal("HELLO ş\n", Encoding.UTF8.GetString(w.ToArray()));
    }
}
