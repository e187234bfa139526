using System.Drawing.Imaging;

namespace Welmetia.Tests;

[Collection("Tool forms")]
public class BatchProcessorTests
{
    [UiFact]
    public void ImagesShrinkToJpegAndOverwriteReplacesInPlace()
    {
        var dir = FormDriver.TempDir();
        using (var big = new Bitmap(3000, 2000)) { using (var g = Graphics.FromImage(big)) g.Clear(Color.SteelBlue); big.Save(Path.Combine(dir, "buyuk.jpg"), ImageFormat.Jpeg); }
        using (var png = new Bitmap(800, 600, PixelFormat.Format32bppArgb)) png.Save(Path.Combine(dir, "saydam.png"), ImageFormat.Png);
        using (var gif = new Bitmap(120, 80)) gif.Save(Path.Combine(dir, "kucuk.gif"), ImageFormat.Gif);
        using var f = new BatchProcessorForm();
        f.Show();
        FormDriver.Get<TextBox>(f, "_imgFolder").Text = dir;
        FormDriver.Get<DarkCombo>(f, "_format").SelectedIndex = 1;   // JPEG
        var status = FormDriver.Get<Label>(f, "_imgStatus");
        using (FormDriver.Answer(DialogResult.OK))
        {
            FormDriver.Click(FormDriver.Get<PillButton>(f, "_imgRun"));
            Assert.True(FormDriver.Until(() => status.Text.StartsWith("Tamamlandı")));
        }
        string outDir = Path.Combine(dir, "İşlenmiş");
        using (var b = Image.FromFile(Path.Combine(outDir, "buyuk.jpg"))) Assert.Equal((1600, ImageFormat.Jpeg.Guid), (b.Width, b.RawFormat.Guid));
        using (var s = new Bitmap(Path.Combine(outDir, "saydam.jpg"))) Assert.Equal(Color.White.ToArgb(), s.GetPixel(5, 5).ToArgb());
        using (var k = Image.FromFile(Path.Combine(outDir, "kucuk.jpg"))) Assert.Equal(120, k.Width);

        FormDriver.Get<DarkCheck>(f, "_overwrite").Checked = true;
        status.Text = "";
        FormDriver.Click(FormDriver.Get<PillButton>(f, "_imgRun"));
        Assert.True(FormDriver.Until(() => status.Text.StartsWith("Tamamlandı")));
        using (var b = Image.FromFile(Path.Combine(dir, "buyuk.jpg"))) Assert.Equal(1600, b.Width);
        Assert.True(File.Exists(Path.Combine(dir, "saydam.jpg")));
    }

    [UiFact]
    public void RenameWithTemplateThenUndo()
    {
        var dir = FormDriver.TempDir();
        var names = new[] { "IMG_7.txt", "IMG_14.txt", "IMG_21.txt", "IMG_28.txt", "IMG_35.txt" };
        foreach (var n in names) File.WriteAllText(Path.Combine(dir, n), n);
        using var f = new BatchProcessorForm();
        f.Show();
        FormDriver.Get<TextBox>(f, "_renameFolder").Text = dir;
        FormDriver.Get<TextBox>(f, "_pattern").Text = "tatil_{num}";
        using (FormDriver.Answer(DialogResult.Yes))
        {
            FormDriver.Get<PillButton>(f, "_renameApply").PerformClick();
            var renamed = Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n).ToArray();
            Assert.Equal(new[] { "tatil_001.txt", "tatil_002.txt", "tatil_003.txt", "tatil_004.txt", "tatil_005.txt" }, renamed);
            Assert.True(FormDriver.Get<PillButton>(f, "_renameUndo").Enabled);
            FormDriver.Get<PillButton>(f, "_renameUndo").PerformClick();
        }
        Assert.Equal(names.OrderBy(n => n), Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n));
        foreach (var n in names) Assert.Equal(n, File.ReadAllText(Path.Combine(dir, n)));
    }
}
