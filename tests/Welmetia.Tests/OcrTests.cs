/*
 * Renders Turkish text to bitmaps and checks OCR both through the form's open-image path, driven
 * by Modal, and through RecognizeFullAsync directly. A separate collection empties PATH to check
 * the form's status text and the recogniser's exception message when no OCR language is available.
 */
using System.Drawing.Text;

namespace Welmetia.Tests;

[Collection("WinForms")]
public class OcrTests
{
    private static Bitmap Draw(int width, params (string Text, int X, int Y)[] parts)
    {
        // The height is 60 pixels for each band of rows, up to the lowest part: Y divided by 60,
        // plus one. Parts at Y 10 and 70 give 2 × 60 = 120 pixels.
        var bmp = new Bitmap(width, 60 * parts.Max(p => p.Y / 60 + 1));
        using var g = Graphics.FromImage(bmp);
        using var font = new Font("DejaVu Sans", 28f, GraphicsUnit.Pixel);
        g.Clear(Color.White);
        g.TextRenderingHint = TextRenderingHint.AntiAlias;
        foreach (var (text, x, y) in parts) g.DrawString(text, font, Brushes.Black, x, y);
        return bmp;
    }

    [UiFact]
    public void OpenedImageIsRecognisedInTurkish()
    {
        var path = Path.Combine(Modal.Dir(), "yazi.png");
        using (var bmp = Draw(640, ("Çalışkan öğrenci şu ağacı gördü.", 10, 10), ("Işık ılık, güneş parlıyor.", 10, 70)))
            bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        var form = new OcrForm();
        form.Show();
        using var modal = new Modal().File(path);
        Modal.Button(form, "Resim aç…").PerformClick();
        var status = (Label)Modal.Field(form, "_status");
        // Until pumps the posted continuations until the status ends with its completion text.
        modal.Until(() => status.Text.EndsWith("okundu."));
        Assert.Equal("2 satır okundu.", status.Text);
        Assert.Equal(["Çalışkan öğrenci şu ağacı gördü.", "Işık ılık, güneş parlıyor."], ((TextBox)Modal.Field(form, "_text")).Lines);
        form.Close();
    }

    [UiFact]
    public void LayoutKeepsTwoColumnsApartWithTabs()
    {
        using var bmp = Draw(900, ("Ürün adı", 10, 10), ("Fiyat", 520, 10), ("Çilek reçeli", 10, 70), ("45 lira", 520, 70));
        // Requires the tr-TR recogniser to be installed, because Single fails otherwise.
        var turkish = Windows.Media.Ocr.OcrEngine.AvailableRecognizerLanguages.Single(l => l.LanguageTag == "tr-TR");
        // Task.Run keeps the awaits inside off this thread's synchronization context, so blocking
        // on GetResult cannot deadlock.
        var result = Task.Run(() => OcrForm.RecognizeFullAsync(bmp, turkish)).GetAwaiter().GetResult();
        // The 510-pixel gap between the columns must come out as a tab in Layout, while Plain
        // contains no tabs.
        Assert.Equal("Ürün adı\tFiyat" + Environment.NewLine + "Çilek reçeli\t45 lira", result.Layout);
        Assert.DoesNotContain("\t", result.Plain);
    }
}

/// <summary>
/// DisableParallelization stops this collection from running alongside any other, so the changed
/// PATH cannot affect other tests.
/// </summary>
[CollectionDefinition("PATH", DisableParallelization = true)]
public class PathCollection;

// Changes the process-wide PATH, so it runs alone.
[Collection("PATH")]
public class OcrWithoutTesseractTests
{
    [UiFact]
    public void FormSaysNoLanguageAndRecognitionFailsWithItsMessage()
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        // Points PATH at a fresh empty directory for the duration of the test. The finally block
        // restores the old value.
        Environment.SetEnvironmentVariable("PATH", Modal.Dir());
        try
        {
            using var form = new OcrForm();
            Assert.Equal("Windows'ta OCR dili yok.", ((Label)Modal.Field(form, "_status")).Text);
            using var bmp = new Bitmap(10, 10);
            var ex = Assert.Throws<InvalidOperationException>(() => Task.Run(() => OcrForm.RecognizeFullAsync(bmp, null)).GetAwaiter().GetResult());
            Assert.StartsWith("Windows metin tanıma motoru başlatılamadı.", ex.Message);
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }
}
