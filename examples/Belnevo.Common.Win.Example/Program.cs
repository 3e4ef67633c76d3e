/*
 * Draws five 320x240 frames, encodes each to H.264 and feeds every access unit the encoder returns
 * to a decoder that writes into one reused bitmap. The PNG therefore holds the last frame that
 * decoded. After that, a fixed secret is round-tripped through SecretBox, and the size of the icon
 * from AppIcon.Get is printed. Main returns 1 if either codec could not be created and 0
 * otherwise.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace Belnevo.Common.Win.Example;

/// <summary>
/// Belnevo.Common.Win örneği: çizilmiş bir görüntüyü H.264 ile kodlar ve çözer, son kareyi PNG olarak
/// kaydeder, bir sırrı SecretBox'tan geçirir ve uygulama simgesinin boyutunu yazar.
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        // GetFullPath resolves a relative argument against the current directory, so the path
        // printed at the end is absolute.
        string png = Path.GetFullPath(args.Length > 0 ? args[0] : "son-kare.png");
        const int w = 320, h = 240;

        using var enc = MfH264Encoder.TryCreate(w, h, 30, 2_000_000);
        using var dec = MfH264Decoder.TryCreate(w, h);
        // Both codecs are checked before either is used; `using var` on a null reference is
        // allowed, so whichever one did get created is still disposed on this early return.
        if (enc is null || dec is null)
        {
            Console.Error.WriteLine("H.264 kodlayıcı ya da çözücü oluşturulamadı.");
            return 1;
        }
        Console.WriteLine($"Kodlayıcı: {enc.CodecName}");

        // frame is redrawn on every pass; picture is only the decode target, so it keeps whatever
        // the last successful Decode wrote, and stays as created if nothing decoded.
        using var frame = new Bitmap(w, h, PixelFormat.Format32bppRgb);
        using var picture = new Bitmap(w, h, PixelFormat.Format32bppRgb);
        int decoded = 0;
        for (int i = 0; i < 5; i++)
        {
            Draw(frame, i);
            // The fourth frame asks for a key frame.
            var au = enc.Encode(frame, forceKeyFrame: i == 3, out bool key);
            // A null access unit means the encoder gave no output for this frame; the decoder is
            // skipped, so decoded counts only frames that produced output and then decoded.
            if (au is null)
            {
                Console.WriteLine($"Kare {i}: çıktı yok");
                continue;
            }
            Console.WriteLine($"Kare {i}: {au.Length} bayt, anahtar kare: {(key ? "evet" : "hayır")}");
            if (dec.Decode(au, picture)) decoded++;
        }
        picture.Save(png, ImageFormat.Png);
        Console.WriteLine($"Çözülen kare: {decoded}; son kare kaydedildi: {png}");

        const string secret = "örnek gizli parola";
        string blob = SecretBox.Protect(secret);
        Console.WriteLine($"SecretBox: {blob.Length} karakterlik blob, geri açılınca eşleşiyor: {SecretBox.Unprotect(blob) == secret}");

        var icon = AppIcon.Get();
        Console.WriteLine($"Uygulama simgesi: {icon.Width}x{icon.Height}");
        return 0;
    }

    /// <summary>A gradient with a circle that moves right by 40 pixels a frame.</summary>
    private static void Draw(Bitmap bmp, int i)
    {
        using var g = Graphics.FromImage(bmp);
        var all = new Rectangle(0, 0, bmp.Width, bmp.Height);
        using var bg = new LinearGradientBrush(all, Color.MidnightBlue, Color.Teal, 45f);
        g.FillRectangle(bg, all);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The circle's left edge is 30 + i * 40: 30 for frame 0 and 190 for frame 4, so its right
        // edge (190 + 100 = 290) stays inside the 320-pixel width.
        g.FillEllipse(Brushes.Orange, 30 + i * 40, 70, 100, 100);
        // With a one-pixel pen the rectangle covers x = 10 through 10 + 299 = 309, leaving the
        // same 10-pixel margin on the right and bottom as on the left and top.
        g.DrawRectangle(Pens.White, 10, 10, bmp.Width - 21, bmp.Height - 21);
    }
}
