/*
 * Tests FailLock timing, FrameDiff's change detection and tile copy, and IncomingFile's rules for
 * keeping or deleting a received file. Times are passed to FailLock as millisecond numbers, so no
 * test waits on a clock.
 */
using System.Security.Cryptography;
using Belnevo.Common;

namespace Belnevo.Common.Tests;

public class HostPartsTests
{
    static void FailTimes(FailLock f, int n, long now) { for (int i = 0; i < n; i++) f.Fail(now); }

    [Fact]
    public void FailLockLocksOnFifthFailureAndLongerOnThirdLock()
    {
        var f = new FailLock();
        // Four failures leave access allowed. The fifth locks until 60 000 ms after it, so access
        // is refused at 59 999 and allowed at 60 000.
        FailTimes(f, 4, 0);
        Assert.True(f.Allowed(0));
        f.Fail(0);
        Assert.False(f.Allowed(59_999));
        Assert.True(f.Allowed(60_000));

        FailTimes(f, 5, 60_000);                 // ikinci kilit
        // The third lock lasts 900 000 ms: it is still closed at 180 000, where a 60 s lock would
        // have ended, and open at 1 020 000.
        FailTimes(f, 5, 120_000);                // üçüncü kilit: 900 s
        Assert.False(f.Allowed(120_000 + 60_000));
        Assert.True(f.Allowed(120_000 + 900_000));

        f.Success();                              // çalışan kilidi kaldırmaz
        FailTimes(f, 5, 2_000_000);
        // After the Success calls, five failures at 2 000 000 lock for 60 000 ms again, since
        // access is allowed at 2 060 000.
        f.Success();
        Assert.False(f.Allowed(2_000_000));
        Assert.True(f.Allowed(2_060_000));
    }

    [Fact]
    public void FailLockBlocksThirtyFailuresWithinAMinute()
    {
        var f = new FailLock();
        // A Success after every fourth failure keeps the consecutive count below five, so only the
        // thirty-failures rule can lock: 29 failures at 0 to 28 ms stay allowed and the 30th
        // locks.
        for (int i = 0; i < 29; i++) { f.Fail(i); if (i % 4 == 3) f.Success(); }
        Assert.True(f.Allowed(29));
        f.Fail(29);
        Assert.False(f.Allowed(30));
        Assert.True(f.Allowed(60_030));
    }

    [Fact]
    public void FrameDiffCountsThreeSamplesOverTwentyAndCopyTileRefreshesPrev()
    {
        const int stride = 128;
        var prev = new int[stride * 64];
        var curr = new int[stride * 64];
        curr[0] = 21; curr[3] = 21;               // iki örnek
        curr[1] = 0xFFFFFF;                        // örneklenmeyen sütun
        curr[6] = 20;                              // eşiği aşmaz
        curr[3 * stride] = unchecked((int)0xFF000000); // yalnız alfa
        Assert.False(FrameDiff.IsTileChanged(prev, curr, stride, 0, 0, 64, 64));
        // Each channel of 0x000F0F differs by only 15, yet it counts as a third sample, so the
        // differences of the channels add up (15 + 15 = 30 > 20).
        curr[3 * stride + 3] = 0x000F0F;           // üçüncü örnek
        Assert.True(FrameDiff.IsTileChanged(prev, curr, stride, 0, 0, 64, 64));

        curr[64] = 7;                              // karonun dışında
        // Index 64 is column 64 of row 0, outside the 64-wide tile, so CopyTile leaves prev[64] at
        // 0.
        FrameDiff.CopyTile(prev, curr, stride, 0, 0, 64, 64);
        Assert.False(FrameDiff.IsTileChanged(prev, curr, stride, 0, 0, 64, 64));
        Assert.Equal(curr[3 * stride + 3], prev[3 * stride + 3]);
        Assert.Equal(0, prev[64]);
    }

    [Fact]
    public void IncomingFileKeepsOnlyVerifiedCompleteFiles()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        byte[] data = RandomNumberGenerator.GetBytes(1000);
        var path = Path.Combine(dir, "a.bin");

        using var f = new IncomingFile();
        Assert.True(f.Start(1, data.Length, path));
        // A second Start is refused while a transfer is running, and a Write with a different ID
        // is refused below.
        Assert.False(f.Start(2, 1, Path.Combine(dir, "b.bin")));
        Assert.True(f.Write(1, data.AsSpan(0, 600)));
        Assert.False(f.Write(9, data.AsSpan(600)));
        Assert.True(f.Write(1, data.AsSpan(600)));
        // Finish returns the target path and sets ok only when the SHA-256 of the written bytes
        // matches; the file is checked after Dispose.
        Assert.Equal(path, f.Finish(1, SHA256.HashData(data), out var ok));
        Assert.True(ok);
        f.Dispose();
        Assert.Equal(data, File.ReadAllBytes(path));

        using var g = new IncomingFile();
        g.Start(2, data.Length, path);
        g.Write(2, data);
        // A wrong hash gives null and ok false, and the partly written file is deleted.
        Assert.Null(g.Finish(2, new byte[32], out ok));
        Assert.False(ok);
        Assert.False(File.Exists(path));

        using var h = new IncomingFile();
        h.Start(3, 10, path);
        // Writing 11 bytes into a 10-byte transfer fails and removes the file; any later write to
        // the same transfer is refused too.
        Assert.False(h.Write(3, data.AsSpan(0, 11)));
        Assert.False(File.Exists(path));
        Assert.False(h.Write(3, data.AsSpan(0, 1)));
    }
}
