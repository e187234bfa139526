/*
 * Runs Windows OCR on a bitmap taken from a screen region, an image file or the clipboard, and
 * shows the recognized text in an editable box. Every source ends in RunAsync, which owns the
 * bitmap, shows it as the preview and calls RecognizeFullAsync. RecognizeFullAsync upscales the
 * image, converts it for the Windows OCR engine and returns both a plain text and a layout text.
 * BuildLayout rebuilds the layout text from word positions by grouping words into rows and putting
 * tabs between columns. The busy flag and the last result are shared by these steps, so a toggle
 * of the layout checkbox can redraw the text without running OCR again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Welmetia;

public sealed class OcrForm : Form
{
    // ── Glifler
    public static readonly Color AccentLime = Color.FromArgb(132, 204, 22);

    private const string GlyphOcr = "\uE8D2";

    private readonly PictureBox _preview;
    private readonly TextBox _text;
    private readonly DarkCombo _lang;
    private readonly Label _status;
    private readonly PillButton _copyBtn, _saveBtn;
    private readonly DarkCheck _keepLayout;
    /// <summary>
    /// Last recognition result, kept so that a change of the layout option can redraw the text
    /// without running OCR again.
    /// </summary>
    private OcrText? _last;
    /// <summary>
    /// Bitmap shown in the preview; the form owns it and disposes it when it is replaced or when
    /// the form closes.
    /// </summary>
    private Bitmap? _image;
    /// <summary>
    /// Set while OCR runs; every capture or image that arrives meanwhile is dropped.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Static, so the layout choice carries over to later instances of the form in the same
    /// process.
    /// </summary>
    private static bool s_keepLayout = true;

    public OcrForm()
    {
        DarkUi.PrepareForm(this, "Welmetia: Ekrandan Metin Okuma", new Size(640, 620));

        int y = DarkUi.AddHeader(this, GlyphOcr, AccentLime, "Welmetia: Ekrandan Metin Okuma (OCR)");

        var pick   = new PillButton { Text = "Ekrandan alan seç", Glyph = "\uE7A8", Primary = true, Bounds = new Rectangle(20, y, 210, 44) };
        var openImage = new PillButton { Text = "Resim aç…", Glyph = "\uE91B", Bounds = new Rectangle(240, y, 150, 44) };
        var fromClipboard = new PillButton { Text = "Panodan", Glyph = "\uE77F", Bounds = new Rectangle(400, y, 120, 44) };
        _lang = new DarkCombo { Bounds = new Rectangle(530, y + 2, 90, 40) };
        foreach (var c in new Control[] { pick, openImage, fromClipboard, _lang }) Controls.Add(c);
        new ToolTip().SetToolTip(_lang, "Tanıma dili (Windows'ta yüklü dil paketleri)");

        var previewHost = new RoundedPanel { Fill = UiKit.Field, BorderColor = UiKit.FieldLine, Radius = 10, Bounds = new Rectangle(20, y + 56, 600, 150) };
        _preview = new PictureBox { Bounds = new Rectangle(8, 8, 584, 134), SizeMode = PictureBoxSizeMode.Zoom, BackColor = UiKit.Field };
        previewHost.Controls.Add(_preview);
        Controls.Add(previewHost);

        var textHost = new RoundedPanel { Fill = UiKit.Field, BorderColor = UiKit.FieldLine, Radius = 10, Bounds = new Rectangle(20, y + 218, 600, 192) };
        _text = new TextBox
        {
            Bounds = new Rectangle(12, 10, 578, 172),
            Multiline = true, ScrollBars = ScrollBars.Both, BorderStyle = BorderStyle.None,
            AcceptsTab = true, BackColor = UiKit.Field, ForeColor = UiKit.Ink,
            Font = new Font("Segoe UI", 10.5f), WordWrap = false,
            PlaceholderText = "Tanınan metin burada görünecek. Düzenleyebilirsiniz.",
        };
        textHost.Controls.Add(_text);
        Controls.Add(textHost);

        _keepLayout = new DarkCheck { Text = "Yerleşimi koru (tablo/sütunlar yan yana; Excel'e yapıştırılabilir)", Bounds = new Rectangle(20, y + 418, 600, 26), Checked = s_keepLayout };
        Controls.Add(_keepLayout);
        // Passes false so that redrawing the text never copies it to the clipboard a second time.
        _keepLayout.CheckedChanged += (_, _) => { s_keepLayout = _keepLayout.Checked; if (_last is not null) ShowResult(_last, false); };
        _text.HandleCreated += (_, _) => DarkUi.DarkScrollbars(_text);

        _copyBtn = new PillButton { Text = "Metni kopyala", Glyph = "\uE8C8", Bounds = new Rectangle(20, y + 452, 200, 42), Enabled = false };
        _saveBtn = new PillButton { Text = "Kaydet (.txt)", Glyph = "\uE74E", Bounds = new Rectangle(230, y + 452, 180, 42), Enabled = false };
        _status = DarkUi.MakeText("", new Rectangle(420, y + 452, 200, 42), 9.75f, UiKit.InkSoft, ContentAlignment.MiddleLeft);
        _status.AutoEllipsis = true;
        foreach (var c in new Control[] { _copyBtn, _saveBtn, _status }) Controls.Add(c);

        FillLanguages();

        pick.Click += async (_, _) => await CaptureRegionAsync();
        openImage.Click += async (_, _) =>
        {
            using var dlg = new OpenFileDialog { Title = "Yazı içeren resim", Filter = "Resimler|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff" };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            // The copy outlives the using block, which disposes the image loaded from the file.
            try { using var img = Image.FromFile(dlg.FileName); await RunAsync(new Bitmap(img)); }
            catch (Exception ex) { _status.Text = "Resim açılamadı: " + ex.Message; }
        };
        fromClipboard.Click += async (_, _) =>
        {
            var img = ClipboardSafe.TryGetImage(out var err);
            if (img is null) { _status.Text = err ?? "Panoda resim yok."; return; }
            try { await RunAsync(img); }
            catch (Exception ex) { _status.Text = "Okunamadı: " + ex.Message; }
        };

        _copyBtn.Click += (_, _) =>
        {
            if (_text.TextLength == 0) return;
            _status.Text = ClipboardSafe.TrySetText(_text.Text, out var err)
                ? "Panoya kopyalandı."
                : "Kopyalanamadı: " + err;
        };
        _saveBtn.Click += (_, _) =>
        {
            using var dlg = new SaveFileDialog { Filter = "Metin dosyası|*.txt", FileName = "metin.txt" };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            try { File.WriteAllText(dlg.FileName, _text.Text); _status.Text = "Kaydedildi."; }
            catch (Exception ex) { _status.Text = "Kaydedilemedi: " + ex.Message; }
        };
        // Copy and save are enabled only while the box holds text, whether it came from OCR or
        // from typing.
        _text.TextChanged += (_, _) => _copyBtn.Enabled = _saveBtn.Enabled = _text.TextLength > 0;

        FormClosed += (_, _) => { _preview.Image = null; _image?.Dispose(); };
    }

    private void FillLanguages()
    {
        try
        {
            var langs = Windows.Media.Ocr.OcrEngine.AvailableRecognizerLanguages;
            foreach (var l in langs) _lang.Items.Add(new LangItem(l));
            if (langs.Count == 0)
            {
                // Panelde yazı için TextBox kullanılır; çok satırlı yol tarifi sığsın.
                _status.Text = "Windows'ta OCR dili yok.";
                _text.PlaceholderText = "Windows'ta metin tanıma destekli bir dil paketi bulunamadı. "
                    + "Ayarlar > Zaman ve dil > Dil ve bölge bölümünden bir dil ekleyin (ör. Türkçe veya İngilizce), "
                    + "ardından Welmetia'i yeniden açın.";
                return;
            }

            // A Turkish recognizer is preferred, then the user-profile default, then the first
            // entry; a default that is missing gives -1, which Math.Max turns into 0.
            int trIdx = _lang.Items.FindIndex(o => o is LangItem li && li.Lang.LanguageTag.StartsWith("tr", StringComparison.OrdinalIgnoreCase));
            int defIdx = -1;
            var def = Windows.Media.Ocr.OcrEngine.TryCreateFromUserProfileLanguages()?.RecognizerLanguage?.LanguageTag;
            if (def is not null) defIdx = _lang.Items.FindIndex(o => o is LangItem li && li.Lang.LanguageTag == def);
            _lang.SelectedIndex = trIdx >= 0 ? trIdx : Math.Max(0, defIdx);
        }
        catch { _status.Text = "Windows OCR kullanılamıyor."; }
    }

    public async Task CaptureRegionAsync(bool copyResult = false)
    {
        // The busy check rejects a new capture while OCR is running; the gate then keeps two
        // region pickers from opening together.
        if (_busy) return;
        // ShowDialog işlerken Visible hâlâ true olduğu için çift tetiklemeyi elle kapatırız.
        if (!CaptureGate.TryEnter()) return;
        (Bitmap, Rectangle)? pick;
        try
        {
            // The form is hidden and given 200 ms to disappear, so it is off screen while the
            // region is picked.
            if (Visible && WindowState != FormWindowState.Minimized)
            {
                Hide();
                await Task.Delay(200);
            }
            pick = ScreenPick.PickRegion();
        }
        finally
        {
            CaptureGate.Exit();
            // Runs even when picking throws, so the form always comes back, restored and
            // activated, unless it was disposed meanwhile.
            if (!IsDisposed) { Show(); if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal; Activate(); }
        }
        // If the form closed during the pick, nothing is shown and the captured bitmap is disposed
        // here.
        if (IsDisposed) { pick?.Item1.Dispose(); return; }
        if (pick is null) return;
        await RunAsync(pick.Value.Item1, copyResult);
    }

    private async Task RunAsync(Bitmap image, bool copyResult = false)
    {
        // RunAsync takes ownership of the bitmap, so a frame that is rejected must be disposed
        // here.
        if (_busy) { image.Dispose(); return; }
        _busy = true;
        // The old image is taken out of the preview before it is disposed, so the control never
        // holds a disposed bitmap.
        _preview.Image = null; _image?.Dispose(); _image = image;
        _preview.Image = image;
        _status.Text = "Okunuyor…";
        try
        {
            var lang = (_lang.SelectedItem as LangItem)?.Lang;
            _last = await RecognizeFullAsync(image, lang);
            ShowResult(_last, copyResult);
        }
        catch (Exception ex) { _status.Text = "Okunamadı."; _text.Text = ""; MessageBox.Show(this, ex.Message, "Welmetia"); }
        finally { _busy = false; }
    }

    private void ShowResult(OcrText r, bool copyResult)
    {
        string t = _keepLayout.Checked ? r.Layout : r.Plain;
        _text.Text = t;
        if (t.Length == 0) { _status.Text = "Yazı bulunamadı."; return; }
        // Both texts use Environment.NewLine, so counting '\n' gives the line count; for example
        // "a\r\nb" gives 2.
        int n = t.Split('\n').Length;
        _status.Text = $"{n} satır okundu.";
        if (copyResult)
        {
            _status.Text += ClipboardSafe.TrySetText(t, out var err) ? " Panoya kopyalandı." : " Panoya kopyalanamadı: " + err;
        }
    }

    /// <summary>
    /// Returns only the layout text of the full result.
    /// </summary>
    public static async Task<string> RecognizeAsync(Bitmap source, Windows.Globalization.Language? lang)
        => (await RecognizeFullAsync(source, lang)).Layout;

    /// <summary>
    /// Görselden yazı okur. <c>Plain</c> satırları düz olarak, <c>Layout</c> ise tablo/sütun
    /// düzenini sekmelerle koruyarak birleştirilir (Excel'e yapıştırılabilir).
    /// </summary>
    public static async Task<OcrText> RecognizeFullAsync(Bitmap source, Windows.Globalization.Language? lang)
    {
        var engine = lang is not null
            ? Windows.Media.Ocr.OcrEngine.TryCreateFromLanguage(lang)
            : Windows.Media.Ocr.OcrEngine.TryCreateFromUserProfileLanguages();
        if (engine is null) throw new InvalidOperationException("Windows metin tanıma motoru başlatılamadı. Ayarlar > Zaman ve dil bölümünden bir dil paketi ekleyin.");

        double max = Windows.Media.Ocr.OcrEngine.MaxImageDimension;
        // Scales the longer side toward 2600 px, with the factor between 1 and 3: an 800x400 image
        // gives 3.25, clamped to 3 and so 2400x1200, while a 3000x1000 image keeps a factor of 1.
        double scale = Math.Clamp(2600.0 / Math.Max(1, Math.Max(source.Width, source.Height)), 1, 3);
        // If the scaled size would pass the engine's limit, the factor is lowered to fit the
        // limit, and never below 0.1.
        if (Math.Max(source.Width, source.Height) * scale > max) scale = Math.Max(0.1, max / Math.Max(source.Width, source.Height));
        int w = Math.Max(1, (int)(source.Width * scale)), h = Math.Max(1, (int)(source.Height * scale));

        using var big = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(big))
        {
            // A white fill first makes transparent areas of the source white behind the text.
            g.Clear(Color.White);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.DrawImage(source, 0, 0, w, h);
        }
        using var ms = new MemoryStream();
        // A PNG round trip through memory gives the WinRT BitmapDecoder a stream it can read and
        // turn into the Bgra8 SoftwareBitmap the engine takes.
        big.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        ms.Position = 0;
        var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(ms.AsRandomAccessStream());
        using var soft = await decoder.GetSoftwareBitmapAsync(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied);
        var result = await engine.RecognizeAsync(soft);
        // The plain text is the engine's lines joined with newlines and trimmed.
        return new OcrText(
            string.Join(Environment.NewLine, result.Lines.Select(l => l.Text)).Trim(),
            BuildLayout(result));
    }

    /// <summary>
    /// Kelimelerin konumundan satır/sütun düzeni oluşturur. Belgenin eğimi (TextAngle)
    /// bulunup düzeltilir; böylece taranmış/yan verilip çekilmiş tablolarda da sütunlar
    /// tespit edilir. Tablo sütunları sekme karakteriyle ayrılır (Excel'e yapışır).
    /// </summary>
    private static string BuildLayout(Windows.Media.Ocr.OcrResult result)
    {
        double ang = 0;
        // Any exception while reading TextAngle leaves the angle at 0.
        try { ang = result.TextAngle ?? 0; } catch { /* alınamazsa düzeltmesiz devam */ }
        // Skew is corrected only when it lies between 0.3 and 45 degrees; the rotation uses the
        // negated angle to undo the tilt.
        double rad = Math.Abs(ang) > 0.3 && Math.Abs(ang) < 45 ? -ang * Math.PI / 180.0 : 0;
        double cos = Math.Cos(rad), sin = Math.Sin(rad);

        var words = new List<(string Text, double Left, double Top, double Width, double Height)>();
        foreach (var line in result.Lines)
            foreach (var w in line.Words)
            {
                var r = w.BoundingRect;
                // Blank words and boxes with no height are left out, so they do not affect row or
                // column detection.
                if (string.IsNullOrWhiteSpace(w.Text) || r.Height <= 0) continue;
                double cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2;
                // Only the word's center is rotated; the box keeps its width and height around the
                // new center.
                double rx = cx * cos - cy * sin, ry = cx * sin + cy * cos;
                words.Add((w.Text, rx - r.Width / 2, ry - r.Height / 2, r.Width, r.Height));
            }
        // With no usable words the layout text is empty, even if the engine returned lines.
        if (words.Count == 0) return "";

        var heights = words.Select(w => w.Height).OrderBy(h => h).ToList();
        // For an even count this takes the upper of the two middle heights; for example heights
        // 10, 12, 14 and 20 give 14.
        double medH = heights[heights.Count / 2];

        // Döndürmeden sonra satırlar tekrar yatay hizalıdır; satır kümelenmesi artık basittir.
        var rows = new List<List<(string Text, double Left, double Top, double Width, double Height)>>();
        var refCenters = new List<double>(); var refH = new List<double>();
        // Words are visited from top to bottom, so each word can only join the newest row or start
        // a new one.
        foreach (var c in words.OrderBy(w => w.Top + w.Height / 2))
        {
            double cy = c.Top + c.Height / 2;
            int bi = rows.Count - 1;
            // A word joins the row if its center lies within 0.55 times the larger of its height
            // and the row's average height; a row centered at 100 with height 20 takes a word
            // centered at 110 (10 ≤ 11) and rejects one at 112.
            if (bi >= 0 && Math.Abs(cy - refCenters[bi]) <= Math.Max(c.Height, refH[bi]) * 0.55)
            {
                rows[bi].Add(c);
                // The row's center and height are recomputed as averages after each word, so the
                // row follows a gentle drift.
                refCenters[bi] = rows[bi].Average(x => x.Top + x.Height / 2);
                refH[bi] = rows[bi].Average(x => x.Height);
            }
            else { rows.Add(new List<(string, double, double, double, double)> { c }); refCenters.Add(cy); refH.Add(c.Height); }
        }

        var sb = new System.Text.StringBuilder();
        double? prevRowBottom = null;
        foreach (var row in rows)
        {
            var ordered = row.OrderBy(w => w.Left).ToList();
            double rowTop = ordered.Min(w => w.Top), rowBottom = ordered.Max(w => w.Top + w.Height);
            // Satırlar arasında çok büyük dikey aralık varsa (tablo başlığı vb.) boş satır.
            if (prevRowBottom is not null && rowTop - prevRowBottom.Value > medH * 1.6)
                sb.AppendLine();
            for (int i = 0; i < ordered.Count; i++)
            {
                if (i > 0)
                {
                    var a = ordered[i - 1]; var b = ordered[i];
                    double gap = b.Left - (a.Left + a.Width);
                    // Normal sözcük aralığı kadar genişse sekme, değilse sırayla akan boş.
                    bool column = gap > Math.Max(a.Height, b.Height) * 1.2;
                    sb.Append(column ? '\t' : ' ');
                }
                sb.Append(ordered[i].Text);
            }
            sb.AppendLine();
            prevRowBottom = rowBottom;
        }
        // Only trailing whitespace is removed, so leading tabs and the blank lines inside are
        // kept.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Wraps a recognizer language for the combo; ToString supplies its native name as the
    /// displayed text.
    /// </summary>
    private sealed record LangItem(Windows.Globalization.Language Lang)
    {
        public override string ToString() => Lang.NativeName;
    }

    /// <summary>
    /// Plain holds the engine's lines as they came; Layout holds the rebuilt rows with
    /// tab-separated columns.
    /// </summary>
    public sealed record OcrText(string Plain, string Layout);
}
