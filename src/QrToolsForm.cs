/*
 * Builds a two-tab dark window for QR codes. The create tab turns typed text or Wi-Fi settings
 * into a QR bitmap on every edit, and the read tab decodes a QR from a screen region, an image
 * file or the clipboard. Every create-tab edit funnels into Regenerate, which asks CurrentPayload
 * for the string to encode and renders it with QRCoder; saving and copying re-render that same
 * payload at a larger module size. Every read path ends in Decode, which takes the bitmap over as
 * the preview, runs DecodeQr through ZXing and updates the result text and buttons. Links found in
 * a code open only after IsWebLink accepts them and the user confirms.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using QRCoder;
using ZXing;

namespace Welmetia;

/// <summary>
/// Welmetia: QR araçları. Tek pencerede iki sekme:
///   • Oluştur — metin/bağlantı veya Wi-Fi için anında QR (PNG kaydet / kopyala)
///   • Oku — ekranın bir bölgesinden, resim dosyasından ya da pano resminden
///           QR çözme (ZXing). Bağlantılar asla otomatik açılmaz; onay istenir.
/// </summary>
public sealed class QrToolsForm : Form
{
    public static readonly Color AccentSky = Color.FromArgb(14, 165, 233);

    private readonly DarkTabs _tabs;

    // ----------------------------- Oluştur -----------------------------
    private readonly DarkCombo _kind;
    private readonly TextBox _content;
    private readonly TextBox _ssid;
    private readonly TextBox _wifiPass;
    private readonly DarkCombo _security;
    private readonly DarkCheck _hidden;
    private readonly PictureBox _qr;
    private readonly Label _genInfo;
    private readonly PillButton _saveQr, _copyQr;
    private readonly List<Control> _textRows;
    private readonly List<Control> _wifiRows;

    // ------------------------------- Oku -------------------------------
    private readonly PictureBox _readPreview;
    private readonly TextBox _result;
    private readonly Label _readStatus;
    private readonly PillButton _copyResult, _openResult;

    /// <summary>
    /// Controls are created first and positioned later by the Build methods, which also attach
    /// their event handlers, so the fields must exist before either Build call runs.
    /// </summary>
    public QrToolsForm()
    {
        _tabs = new DarkTabs();

        // ----- Oluştur -----
        _kind = new DarkCombo();
        _content = new TextBox { Multiline = true, BorderStyle = BorderStyle.None, BackColor = UiKit.Field, ForeColor = UiKit.Ink, Font = new Font("Segoe UI", 10.5f), ScrollBars = ScrollBars.Vertical, PlaceholderText = "Metin ya da bağlantı (ör. https://ornek.example)" };
        _ssid = MakeBox("Ağ adı (SSID)");
        _wifiPass = MakeBox("Wi-Fi parolası");
        _security = new DarkCombo();
        _hidden = new DarkCheck { Text = "Gizli ağ" };
        _qr = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White };
        _genInfo = DarkUi.MakeText("", new Rectangle(0, 0, 0, 0), 9f, UiKit.InkSoft, ContentAlignment.TopCenter);
        _saveQr = new PillButton { Text = "PNG kaydet…", Glyph = "\uE74E", Enabled = false };
        _copyQr = new PillButton { Text = "Kopyala", Glyph = "\uE8C8", Enabled = false };
        _textRows = new List<Control>();
        _wifiRows = new List<Control>();

        // ----- Oku -----
        _readPreview = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, BackColor = UiKit.Field };
        _result = new TextBox { Multiline = true, BorderStyle = BorderStyle.None, BackColor = UiKit.Field, ForeColor = UiKit.Ink, Font = new Font("Segoe UI", 10.5f), ScrollBars = ScrollBars.Vertical, ReadOnly = true, PlaceholderText = "Okunan içerik burada görünecek." };
        _readStatus = DarkUi.MakeText("", new Rectangle(0, 0, 0, 0), 9.75f, UiKit.InkSoft, ContentAlignment.MiddleLeft);
        _copyResult = new PillButton { Text = "Kopyala", Glyph = "\uE8C8", Enabled = false };
        _openResult = new PillButton { Text = "Bağlantıyı aç", Glyph = "\uE71B", Enabled = false };

        DarkUi.PrepareForm(this, "Welmetia: QR Kod", new Size(720, 560));
        int top = DarkUi.AddHeader(this, "\uED14", AccentSky, "Welmetia: QR Kod Oluşturucu ve Okuyucu");

        // Both tab pages share one bounds rectangle, 44 pixels below the header's returned top,
        // which is the height of the tab buttons placed side by side at x 20 and x 176.
        var pageBounds = new Rectangle(20, top + 44, 680, 416);
        BuildCreateTab(_tabs.Add(this, "Oluştur", "\uE710", new Rectangle(20, top, 150, 44), pageBounds));
        BuildReadTab(_tabs.Add(this, "Oku", "\uE721", new Rectangle(176, top, 130, 44), pageBounds));
        _tabs.Select(0);

        // The picture boxes own their images, so whatever is still shown is disposed when the form
        // closes.
        FormClosed += (_, _) => { _qr.Image?.Dispose(); _readPreview.Image?.Dispose(); };
    }

    /// <summary>
    /// Single-line version of the field style used by _content, shared by the SSID and password
    /// boxes.
    /// </summary>
    private static TextBox MakeBox(string placeholder) => new()
    {
        BorderStyle = BorderStyle.None, BackColor = UiKit.Field, ForeColor = UiKit.Ink,
        Font = new Font("Segoe UI", 10.5f), PlaceholderText = placeholder,
    };

    // ===== Oluştur sekmesi =====
    private void BuildCreateTab(RoundedPanel page)
    {
        page.Controls.Add(DarkUi.MakeText("Tür:", new Rectangle(16, 16, 60, 40), 10.5f, null, ContentAlignment.MiddleLeft));
        _kind.Items.AddRange(new object[] { "Metin / bağlantı", "Wi-Fi ağı" });
        _kind.SelectedIndex = 0;
        _kind.Bounds = new Rectangle(76, 16, 300, 40);
        page.Controls.Add(_kind);

        // Sol sütun üst: metin alanı (Metin modu)
        var textFrame = new RoundedPanel { Fill = UiKit.Field, BorderColor = UiKit.FieldLine, Radius = 10, Bounds = new Rectangle(16, 68, 360, 270) };
        _content.Bounds = new Rectangle(12, 10, 338, 250);
        textFrame.Controls.Add(_content);
        page.Controls.Add(textFrame);
        // _textRows and _wifiRows hold the controls that UpdateCreateVisibility swaps. The text
        // frame and the SSID box both start at y 68, so only one set may be visible at a time.
        _textRows.Add(textFrame);

        var ssidBox = new FieldBox(_ssid, 12) { Bounds = new Rectangle(16, 68, 360, 42) };
        var passBox = new FieldBox(_wifiPass, 12) { Bounds = new Rectangle(16, 120, 360, 42) };
        _security.Items.AddRange(new object[] { "WPA/WPA2/WPA3", "WEP", "Parolasız" });
        _security.SelectedIndex = 0;
        _security.Bounds = new Rectangle(16, 172, 220, 40);
        _hidden.Bounds = new Rectangle(250, 181, 126, 22);
        var infoCard = DarkUi.InfoCard(new Rectangle(16, 224, 360, 114),
            "Telefon kamerasıyla okutulunca ağa parola yazmadan bağlanılır.\nQR kodu gören herkes parolayı öğrenebilir;\nyalnızca güvendiğiniz kişilerle paylaşın.", 8.75f);
        foreach (Control c in new Control[] { ssidBox, passBox, _security, _hidden, infoCard })
        {
            page.Controls.Add(c);
            _wifiRows.Add(c);
        }

        // Sağ sütun: QR + eylemler
        var qrFrame = new RoundedPanel { Fill = Color.White, BorderColor = UiKit.FieldLine, Radius = 12, Bounds = new Rectangle(392, 16, 272, 272) };
        _qr.Bounds = new Rectangle(10, 10, 252, 252);
        qrFrame.Controls.Add(_qr);
        page.Controls.Add(qrFrame);
        _genInfo.Bounds = new Rectangle(392, 292, 272, 46);
        page.Controls.Add(_genInfo);
        _saveQr.Bounds = new Rectangle(392, 350, 150, 44);
        _copyQr.Bounds = new Rectangle(550, 350, 114, 44);
        page.Controls.Add(_saveQr);
        page.Controls.Add(_copyQr);

        page.Controls.Add(DarkUi.MakeText("QR kod siz yazdıkça güncellenir.", new Rectangle(16, 350, 360, 44), 9.5f, UiKit.InkSoft, ContentAlignment.MiddleLeft));

        // Every input that affects the payload triggers Regenerate, so the preview always matches
        // what CurrentPayload would return.
        _kind.SelectedIndexChanged += (_, _) => UpdateCreateVisibility();
        foreach (var t in new Control[] { _content, _ssid, _wifiPass })
            t.TextChanged += (_, _) => Regenerate();
        _security.SelectedIndexChanged += (_, _) =>
        {
            // Index 2 is the passwordless option. The password box is disabled because
            // CurrentPayload then leaves out the P field, but its text is kept.
            _wifiPass.Enabled = _security.SelectedIndex != 2;
            Regenerate();
        };
        _hidden.CheckedChanged += (_, _) => Regenerate();
        // Called once here so the Wi-Fi rows start hidden and the info label shows its prompt.
        UpdateCreateVisibility();

        _saveQr.Click += (_, _) =>
        {
            // A non-null preview means Regenerate last found a payload, which is why
            // CurrentPayload is dereferenced with ! below.
            if (_qr.Image == null) return;
            using var dlg = new SaveFileDialog { Filter = "PNG resmi|*.png", FileName = _kind.SelectedIndex == 1 ? "wifi-qr.png" : "qr-kod.png" };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            try
            {
                // Saved at 12 pixels per module, twice the preview's 6, for a larger file image.
                using var full = Render(CurrentPayload()!, 12);
                full.Save(dlg.FileName, ImageFormat.Png);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Kaydedilemedi: " + ex.Message, "Welmetia");
            }
        };
        _copyQr.Click += (_, _) =>
        {
            var payload = CurrentPayload();
            if (payload == null) return;
            try
            {
                // Copied at 10 pixels per module. The outcome is reported in the info label rather
                // than in a dialog.
                using var full = Render(payload, 10);
                _genInfo.Text = ClipboardSafe.TrySetImage(full, out var whyNot) ? "Panoya kopyalandı." : "Kopyalanamadı: " + whyNot;
            }
            catch (Exception ex) { _genInfo.Text = "Kopyalanamadı: " + ex.Message; }
        };
    }

    /// <summary>Seçilen türe göre metin ya da Wi-Fi alanlarını gösterir ve QR'ı yeniler.</summary>
    private void UpdateCreateVisibility()
    {
        // Index 1 is Wi-Fi; any other index is treated as text.
        bool wifi = _kind.SelectedIndex == 1;
        foreach (var c in _textRows) c.Visible = !wifi;
        foreach (var c in _wifiRows) c.Visible = wifi;
        Regenerate();
    }

    /// <summary>
    /// Geçerli içeriği QR türüne göre oluşturur (ZXing uyumlu standart Wi-Fi
    /// biçimi). Yetersizse null döner.
    /// </summary>
    private string? CurrentPayload()
    {
        // Text mode trims the input, so an entry made only of whitespace counts as empty and
        // yields null.
        if (_kind.SelectedIndex == 0)
        {
            var text = _content.Text.Trim();
            return text.Length == 0 ? null : text;
        }
        // Wi-Fi needs at least one SSID character. Example: SSID Ev;Ag, WPA, password a:b, not
        // hidden gives WIFI:T:WPA;S:Ev\;Ag;P:a\:b;; with the final semicolon closing the record.
        if (_ssid.Text.Length == 0) return null;
        // The WPA entry and any unexpected index map to WPA. The passwordless choice writes nopass
        // and drops the P field entirely.
        string auth = _security.SelectedIndex switch { 1 => "WEP", 2 => "nopass", _ => "WPA" };
        string pass = _security.SelectedIndex == 2 ? "" : $"P:{EscapeWifi(_wifiPass.Text)};";
        return $"WIFI:T:{auth};S:{EscapeWifi(_ssid.Text)};{pass}{(_hidden.Checked ? "H:true;" : "")};";
    }

    /// <summary>
    /// Backslashes are escaped first. Escaping them later would double the backslashes just
    /// inserted before ; , : and the quote.
    /// </summary>
    private static string EscapeWifi(string s) => s
        .Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").Replace(":", "\\:").Replace("\"", "\\\"");

    /// <summary>
    /// ppm is pixels per module, and error correction is fixed at level M. The caller owns the
    /// returned bitmap and must dispose it.
    /// </summary>
    private static Bitmap Render(string payload, int ppm)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M);
        using var qr = new QRCode(data);
        return qr.GetGraphic(ppm);
    }

    private void Regenerate()
    {
        var payload = CurrentPayload();
        // The old image is detached before disposal so the picture box never paints a disposed
        // bitmap. The buttons then stay disabled on every early return below.
        var old = _qr.Image;
        _qr.Image = null;
        old?.Dispose();
        _saveQr.Enabled = _copyQr.Enabled = false;
        if (payload == null)
        {
            _genInfo.Text = _kind.SelectedIndex == 1 ? "Ağ adını yazın." : "İçerik yazın.";
            return;
        }
        // The limit counts UTF-8 bytes, so 700 three-byte characters (2100 bytes) are refused,
        // while the label below reports payload.Length, which counts UTF-16 characters.
        if (Encoding.UTF8.GetByteCount(payload) > 2000)
        {
            _genInfo.Text = "İçerik çok uzun (en fazla ~2000 karakter).";
            return;
        }
        try
        {
            // The preview uses 6 pixels per module. An encoder exception leaves both buttons
            // disabled and shows its message instead.
            _qr.Image = Render(payload, 6);
            _saveQr.Enabled = _copyQr.Enabled = true;
            _genInfo.Text = $"{payload.Length} karakter";
        }
        catch (Exception ex) { _genInfo.Text = "Oluşturulamadı: " + ex.Message; }
    }

    // ===== Oku sekmesi =====
    private void BuildReadTab(RoundedPanel page)
    {
        var pick = new PillButton { Text = "Ekrandan seç", Glyph = "\uE7A8", Primary = true, Bounds = new Rectangle(16, 16, 200, 44) };
        var openFile = new PillButton { Text = "Resim aç…", Glyph = "\uE91B", Bounds = new Rectangle(226, 16, 160, 44) };
        var fromPaste = new PillButton { Text = "Panodan", Glyph = "\uE77F", Bounds = new Rectangle(396, 16, 140, 44) };
        foreach (Control c in new Control[] { pick, openFile, fromPaste }) page.Controls.Add(c);

        var previewFrame = new RoundedPanel { Fill = UiKit.Field, BorderColor = UiKit.FieldLine, Radius = 10, Bounds = new Rectangle(16, 72, 240, 240) };
        _readPreview.Bounds = new Rectangle(8, 8, 224, 224);
        previewFrame.Controls.Add(_readPreview);
        page.Controls.Add(previewFrame);

        var resultFrame = new RoundedPanel { Fill = UiKit.Field, BorderColor = UiKit.FieldLine, Radius = 10, Bounds = new Rectangle(268, 72, 396, 240) };
        _result.Bounds = new Rectangle(12, 10, 374, 220);
        resultFrame.Controls.Add(_result);
        page.Controls.Add(resultFrame);

        _copyResult.Bounds = new Rectangle(268, 324, 150, 42);
        _openResult.Bounds = new Rectangle(428, 324, 180, 42);
        _readStatus.Bounds = new Rectangle(16, 324, 240, 42);
        _readStatus.AutoEllipsis = true;
        foreach (Control c in new Control[] { _copyResult, _openResult, _readStatus }) page.Controls.Add(c);

        page.Controls.Add(DarkUi.MakeText("Bağlantılar otomatik açılmaz; açmadan önce adresi kontrol edin.", new Rectangle(16, 372, 648, 30), 9f, UiKit.InkSoft, ContentAlignment.MiddleLeft));

        // All three image sources end in Decode, which takes ownership of the bitmap each one
        // passes.
        pick.Click += async (_, _) => await ReadFromScreenAsync();
        openFile.Click += (_, _) =>
        {
            using var dlg = new OpenFileDialog { Title = "QR kod içeren resim", Filter = "Resimler|*.png;*.jpg;*.jpeg;*.bmp;*.gif" };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            try
            {
                // The loaded image is copied into a new Bitmap so the using block can dispose the
                // original while Decode keeps the copy as the preview.
                using var img = Image.FromFile(dlg.FileName);
                Decode(new Bitmap(img));
            }
            catch (Exception ex) { _readStatus.Text = "Resim açılamadı: " + ex.Message; }
        };
        fromPaste.Click += (_, _) =>
        {
            var img = ClipboardSafe.TryGetImage(out var whyNot);
            if (img == null)
            {
                // whyNot carries a clipboard access problem. When it is null, the clipboard simply
                // holds no picture.
                _readStatus.Text = whyNot ?? "Panoda resim yok.";
                return;
            }
            try { Decode(img); }
            catch (Exception ex) { _readStatus.Text = "Okunamadı: " + ex.Message; }
        };
        _copyResult.Click += (_, _) =>
            _readStatus.Text = ClipboardSafe.TrySetText(_result.Text, out var whyNot) ? "Kopyalandı." : "Kopyalanamadı: " + whyNot;
        _openResult.Click += (_, _) =>
        {
            // The link is checked again on click and opened through the shell only after Yes in
            // the confirmation dialog.
            if (!IsWebLink(_result.Text, out var uri)) return;
            if (MessageBox.Show(this, $"Bu adres tarayıcıda açılsın mı?\n\n{uri}", "Welmetia",
                    MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri!.ToString()) { UseShellExecute = true }); }
            catch { /* tarayıcı bulunamadı; bağlantıyı kopyalamak kalıyor */ }
        };
    }

    /// <summary>Ekrandan seçilen bölgeyi yakalar ve Oku sekmesinde çözer.</summary>
    public async System.Threading.Tasks.Task ReadFromScreenAsync()
    {
        // When CaptureGate.TryEnter returns false, the call returns without touching the window.
        // Otherwise the finally block releases the gate whether the pick completes or throws.
        if (!CaptureGate.TryEnter()) return;
        (Bitmap patch, Rectangle region)? captured;
        try
        {
            _tabs.Select(1);
            // The Oku tab is selected first so the decoded result is visible when the form
            // returns. The form is then hidden and given 200 ms so it is out of the way of the
            // region picker.
            Hide();
            await System.Threading.Tasks.Task.Delay(200);
            captured = ScreenPick.PickRegion();
        }
        finally
        {
            CaptureGate.Exit();
            // The form may have been closed during the pick, so it is shown and activated again
            // only if it is still alive.
            if (!IsDisposed)
            {
                Show();
                Activate();
            }
        }
        // A disposed form has no preview to take ownership of the captured patch, so the patch is
        // disposed here. A cancelled pick yields null and nothing is decoded.
        if (IsDisposed)
        {
            captured?.patch.Dispose();
            return;
        }
        if (captured.HasValue) Decode(captured.Value.patch);
    }

    private void Decode(Bitmap bmp)
    {
        // Decode takes ownership of bmp: it becomes the preview and the previous preview is
        // disposed, so callers must not dispose or reuse it.
        var old = _readPreview.Image;
        _readPreview.Image = bmp;
        old?.Dispose();
        var text = DecodeQr(bmp);
        // On failure the result is cleared and both buttons are disabled. The open button is
        // enabled only for http or https links.
        _result.Text = text ?? "";
        _copyResult.Enabled = text != null;
        _openResult.Enabled = text != null && IsWebLink(text, out _);
        _readStatus.Text = text == null ? "QR kod bulunamadı. Kodun tamamını, biraz boşlukla seçin." : "QR kod okundu.";
    }

    /// <summary>
    /// Only absolute http and https URIs, checked after trimming, count as links. Other schemes or
    /// plain text keep the open button disabled.
    /// </summary>
    private static bool IsWebLink(string text, out Uri? uri) =>
        Uri.TryCreate(text.Trim(), UriKind.Absolute, out uri) &&
        (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);

    /// <summary>
    /// QR çözme (ZXing). 300 pikselden küçük görüntüler en yakın komşu ile 3×
    /// büyütülür, beyaz zemine çizilip BGRA32 baytlara kopyalanır. Yalnız QR
    /// biçimi aranır; TryHarder küçük ekran görüntülerini, TryInverted ters
    /// renkli kodları yakalar.
    /// </summary>
    public static string? DecodeQr(Bitmap source)
    {
        // Example: a 200×150 patch has its longer side under 300, so it is drawn at 600×450. A
        // 400×100 image stays at 1×.
        int scale = Math.Max(source.Width, source.Height) < 300 ? 3 : 1;
        using var work = new Bitmap(source.Width * scale, source.Height * scale, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(work))
        {
            // Painting white first turns transparent pixels white rather than leaving them zero.
            // Nearest-neighbour sampling with half pixel offset keeps module edges hard when
            // enlarging.
            g.Clear(Color.White);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
            g.DrawImage(source, 0, 0, work.Width, work.Height);
        }
        var data = work.LockBits(new Rectangle(0, 0, work.Width, work.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        byte[] pixels;
        try
        {
            // Rows in the locked data are Stride bytes apart, which need not equal Width*4, so
            // each row is copied on its own into the tightly packed buffer.
            pixels = new byte[work.Width * work.Height * 4];
            for (int y = 0; y < work.Height; y++)
                Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * work.Width * 4, work.Width * 4);
        }
        finally { work.UnlockBits(data); }
        // Format32bppArgb is stored in memory in B, G, R, A byte order, which matches the BGRA32
        // layout given to ZXing.
        var luminance = new RGBLuminanceSource(pixels, work.Width, work.Height, RGBLuminanceSource.BitmapFormat.BGRA32);
        var reader = new BarcodeReaderGeneric
        {
            AutoRotate = true,
            Options = new ZXing.Common.DecodingOptions
            {
                TryHarder = true,
                TryInverted = true,
                PossibleFormats = new List<BarcodeFormat> { BarcodeFormat.QR_CODE },
            },
        };
        // Returns null when ZXing finds no QR code in the image.
        return reader.Decode(luminance)?.Text;
    }
}
