using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

namespace Belnevo.Common.Win.Tests;

/// <summary>
/// The encoder and decoder through the Media Foundation stand-in (stubs/mediafoundation). One class,
/// so the test that hides the hardware encoder never runs beside one that needs it.
/// </summary>
public class MfCodecTests
{
    // Not multiples of 16: the decoder's NV12 output is padded to stride 112 and 64 rows.
    private const int W = 100, H = 60;

    [Fact]
    public void HardwareEncoderRoundTripsAndKeyFramesFollowRequests()
    {
        using var enc = MfH264Encoder.TryCreate(W, H, 30, 2_000_000);
        Assert.NotNull(enc);
        Assert.True(enc!.IsHardware);
        Assert.Equal("H.264 HW", enc.CodecName);
        Assert.Equal([true, false, false, true, false], RoundTrip(enc, forceAt: 3));
    }

    [Fact]
    public void WithoutHardwareTheSoftwareEncoderRoundTrips()
    {
        Environment.SetEnvironmentVariable("BELNEVO_MF_NO_HARDWARE", "1");
        try
        {
            using var enc = MfH264Encoder.TryCreate(W, H, 30, 2_000_000);
            Assert.NotNull(enc);
            Assert.False(enc!.IsHardware);
            Assert.Equal([true, false, false, false, false], RoundTrip(enc, forceAt: -1));
        }
        finally { Environment.SetEnvironmentVariable("BELNEVO_MF_NO_HARDWARE", null); }
    }

    [Fact]
    public void OddHeightFramesEncode()
    {
        // BgraToNv12 writes (h + 1) / 2 chroma rows, one more than W * h * 3 / 2 leaves room for.
        using var enc = MfH264Encoder.TryCreate(W, H + 1, 30, 2_000_000);
        using var src = new Bitmap(W, H + 1, PixelFormat.Format32bppRgb);
        for (int f = 0; f < 3; f++)
            Assert.NotNull(enc!.Encode(src, false, out _));
    }

    [Fact]
    public void DecoderIsAvailableAndEmptyInputDecodesNothing()
    {
        Assert.True(MfH264Decoder.IsAvailable());
        using var dec = MfH264Decoder.TryCreate(W, H);
        using var bmp = new Bitmap(W, H, PixelFormat.Format32bppRgb);
        Assert.False(dec!.Decode([], bmp));
    }

    /// <summary>
    /// Encodes five different frames and decodes each access unit, comparing every picture with its
    /// source. One colour per 2x2 block, so only NV12's fixed-point rounding (at most 3) remains.
    /// Returns the key-frame flags.
    /// </summary>
    private static List<bool> RoundTrip(MfH264Encoder enc, int forceAt)
    {
        using var dec = MfH264Decoder.TryCreate(W, H);
        Assert.NotNull(dec);
        using var src = new Bitmap(W, H, PixelFormat.Format32bppRgb);
        using var dst = new Bitmap(W, H, PixelFormat.Format32bppRgb);
        var keys = new List<bool>();
        var px = new byte[W * H * 4];
        for (int f = 0; f < 5; f++)
        {
            for (int i = 0; i < px.Length; i++)
            {
                int x = i / 4 % W / 2, y = i / 4 / W / 2;
                px[i] = (byte)(i % 4 == 0 ? x * 9 + f * 40 : i % 4 == 1 ? y * 7 + f * 3 : (x + y) * 5 + f * 20);
            }
            CommonWinTests.Pixels(src, px);
            var au = enc.Encode(src, f == forceAt, out bool key);
            Assert.NotNull(au);
            keys.Add(key);
            Assert.True(dec!.Decode(au!, dst));
            var back = CommonWinTests.Pixels(dst, null);
            for (int i = 0; i < px.Length; i++)
                if (i % 4 != 3 && Math.Abs(back[i] - px[i]) > 3)
                    Assert.Fail($"kare {f}, piksel {i / 4 % W},{i / 4 / W} kanal {i % 4}: {px[i]} -> {back[i]}");
        }
        return keys;
    }
}
