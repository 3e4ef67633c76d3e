/*
 * Tests Windows-only helpers: the shared application icon, SecretBox string protection, the Annex
 * B key-frame probe of MfRuntime, and a BGRA to NV12 and back pixel conversion. The Pixels helper
 * moves raw 32-bit pixel bytes in and out of a Bitmap, so the conversion test can compare input
 * and output byte by byte.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Belnevo.Common.Win.Tests;

public class CommonWinTests
{
    [Fact]
    public void AppIconIsOneSharedIcon()
    {
        var icon = AppIcon.Get();
        Assert.NotNull(icon);
        // Repeated calls return the very same instance.
        Assert.Same(icon, AppIcon.Get());
    }

    [Fact]
    public void SecretBoxRoundTripsAndRejectsForeignBlobs()
    {
        const string secret = "gizli şifre 123";
        string blob = SecretBox.Protect(secret);
        Assert.NotEqual(secret, blob);
        Assert.Equal(secret, SecretBox.Unprotect(blob));

        // An empty secret protects to an empty string, but unprotecting an empty string yields
        // null rather than empty.
        Assert.Equal("", SecretBox.Protect(""));
        Assert.Null(SecretBox.Unprotect(""));

        var tampered = Convert.FromBase64String(blob);
        // Flipping one byte in the middle of the decoded blob must make Unprotect return null
        // instead of throwing.
        tampered[tampered.Length / 2] ^= 0x5A;
        Assert.Null(SecretBox.Unprotect(Convert.ToBase64String(tampered)));
        // Same user, other entropy: another app's blob.
        var foreign = ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes("başka"), DataProtectionScope.CurrentUser);
        Assert.Null(SecretBox.Unprotect(Convert.ToBase64String(foreign)));
        // Input that is not base64 also gives null.
        Assert.Null(SecretBox.Unprotect("base64 değil!"));
    }

    [Fact]
    public void AnnexBKeyFrameProbe()
    {
        Assert.True(MfRuntime.IsAnnexBKeyFrame([0, 0, 0, 1, 0x65, 0x88]));          // IDR, 4-byte start code
        Assert.True(MfRuntime.IsAnnexBKeyFrame([0, 0, 1, 0x67]));                   // SPS, 3-byte start code
        Assert.True(MfRuntime.IsAnnexBKeyFrame([0, 0, 0, 1, 0x09, 0xF0, 0, 0, 1, 0x65])); // AUD, then IDR
        Assert.False(MfRuntime.IsAnnexBKeyFrame([0, 0, 0, 1, 0x41, 0x9A, 0, 0, 1, 0x01])); // non-IDR slices
        Assert.False(MfRuntime.IsAnnexBKeyFrame([0, 0, 0, 1]));                     // start code, no NAL
        Assert.False(MfRuntime.IsAnnexBKeyFrame([0, 0, 1]));
        Assert.False(MfRuntime.IsAnnexBKeyFrame([]));
    }

    [Theory]
    [InlineData(64, 48)]
    [InlineData(320, 241)] // converted in parallel bands; odd height leaves a single-row last pair
    public unsafe void Nv12RoundTrip(int w, int h)
    {
        // One colour per 2x2 block, so chroma subsampling loses nothing and only the fixed-point
        // rounding (at most 3 per channel over all colours) remains.
        var px = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                // bx and by index the 2x2 block, so all four pixels of a block get the same
                // colour.
                int i = (y * w + x) * 4, bx = x / 2, by = y / 2;
                // Bytes 0 to 2 are blue, green and red; the fourth stays 0, and the casts wrap
                // large values modulo 256.
                px[i] = (byte)(bx * 37 + by * 11); px[i + 1] = (byte)(by * 53 + bx * 5); px[i + 2] = (byte)((bx + by) * 71);
            }
        using var src = new Bitmap(w, h, PixelFormat.Format32bppRgb);
        using var dst = new Bitmap(w, h, PixelFormat.Format32bppRgb);
        Pixels(src, px);
        // NV12 needs w*h luma bytes plus one interleaved UV row of w bytes per row pair; for
        // 320x241 that is 77120 + 320*121 = 115840 bytes.
        var nv12 = new byte[w * h + w * ((h + 1) / 2)];
        // The buffer is pinned so the raw pointer stays valid through both conversions.
        fixed (byte* p = nv12)
        {
            MfRuntime.BgraToNv12(src, p, w, h);
            MfRuntime.Nv12ToBgra(p, w, h, dst, w, h);
        }
        var back = Pixels(dst, null);
        // The fourth byte of each pixel is skipped, and every other channel may differ by at most
        // 3.
        for (int i = 0; i < px.Length; i++)
            if (i % 4 != 3 && Math.Abs(back[i] - px[i]) > 3)
                Assert.Fail($"piksel {i / 4 % w},{i / 4 / w} kanal {i % 4}: {px[i]} -> {back[i]}");
    }

    /// <summary>Reads the bitmap's BGRX bytes, or writes set into it.</summary>
    internal static byte[] Pixels(Bitmap b, byte[]? set)
    {
        // Read or write locking follows whether set was given.
        var d = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), set is null ? ImageLockMode.ReadOnly : ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
        try
        {
            var px = set ?? new byte[b.Width * b.Height * 4];
            // One contiguous copy works because a 32-bit row is always Width*4 bytes, leaving no
            // row padding.
            if (set is null) Marshal.Copy(d.Scan0, px, 0, px.Length); else Marshal.Copy(px, 0, d.Scan0, px.Length);
            return px;
        }
        finally { b.UnlockBits(d); }
    }
}
