/*
 * Tests the image compressor in two ways. Through its form, it batch-shrinks a large JPEG and a
 * transparent PNG with the default preset; through the static Compress call, it handles a tiny
 * image. Each source image is a solid fill with one red pixel in the centre. The tests check
 * output sizes, name suffixes, and that the original files' bytes never change.
 */
using System.Drawing.Imaging;
using System.Security.Cryptography;

namespace Welmetia.Tests;

public class ImageCompressTests
{
    private static string NewDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

    private static string Save(string dir, string name, int w, int h, ImageFormat format, Color color)
    {
        using var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bmp)) g.Clear(color);
        bmp.SetPixel(w / 2, h / 2, Color.Red);
        var path = Path.Combine(dir, name);
        bmp.Save(path, format);
        return path;
    }

    /// <summary>
    /// A Base64 SHA-256 of the file's bytes, used only to prove that a file is byte-identical
    /// before and after.
    /// </summary>
    private static string Hash(string path) => Convert.ToBase64String(SHA256.Create().ComputeHash(File.ReadAllBytes(path)));

    [UiFact]
    public void PresetShrinksLargeImagesAndKeepsOriginals()
    {
        var dir = NewDir();
        var jpg = Save(dir, "foto.jpg", 4000, 3000, ImageFormat.Jpeg, Color.SteelBlue);
        var png = Save(dir, "seffaf.png", 3000, 4000, ImageFormat.Png, Color.Transparent);
        var hashes = new[] { Hash(jpg), Hash(png) };
        using var form = new ImageCompressForm();
        form.Show();
        form.Controls.OfType<FileDropList>().Single().AddFiles(new[] { jpg, png });
        // Installed after the files are added and before the click, so that ui.RunUntil drives the
        // work the click starts on this thread.
        var ui = QueuedUiContext.Install();
        form.Controls.OfType<PillButton>().Single(b => b.Text == "Küçült").PerformClick();
        var status = form.Controls.OfType<Label>().Single(l => l.Text.StartsWith("Resim ekleyin"));
        ui.RunUntil(() => status.Text.StartsWith("Tamamlandı"));
        Assert.StartsWith("Tamamlandı: 2 resim", status.Text);
        Assert.Equal(hashes, new[] { Hash(jpg), Hash(png) });
        // A 4000×3000 source keeps its 4:3 ratio as 1600×1200. The portrait PNG becomes 1200×1600,
        // so the long side ends up at 1600 either way.
        using (var a = Image.FromFile(Path.Combine(dir, "foto_eposta.jpg"))) Assert.Equal(new Size(1600, 1200), a.Size);
        using (var b = new Bitmap(Path.Combine(dir, "seffaf_eposta.jpg")))
        {
            Assert.Equal(new Size(1200, 1600), b.Size);
            // JPEG has no alpha channel, so the transparent corner must come out near white
            // (brightness above 0.95) rather than dark.
            Assert.True(b.GetPixel(0, 0).GetBrightness() > 0.95f);
        }
        Assert.True(new FileInfo(Path.Combine(dir, "foto_eposta.jpg")).Length < new FileInfo(jpg).Length);
    }

    [UiFact]
    public void SmallImageIsCopiedWhenReencodingDoesNotShrinkIt()
    {
        var dir = NewDir();
        var png = Save(dir, "simge.png", 8, 8, ImageFormat.Png, Color.White);
        // Presets[1] writes the _whatsapp suffix. For an 8×8 image, re-encoding gains nothing, so
        // the original bytes are copied and the .png extension stays.
        var r = ImageCompressForm.Compress(png, dir, ImageCompressForm.Presets[1]);
        Assert.True(r.Copied);
        Assert.Equal(Path.Combine(dir, "simge_whatsapp.png"), r.Path);
        Assert.Equal(Hash(png), Hash(r.Path));
    }
}
