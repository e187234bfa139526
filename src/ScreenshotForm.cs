namespace Welmetia;

/// <summary>
/// Ekran görüntüsü aracının penceresi: bölge, pencere ya da tam ekran yakalar ve görüntüyü
/// düzenleyicide (AnnotateForm) açar.
/// </summary>
internal sealed class ScreenshotForm : Form
{
    public static readonly Color AccentPink = Color.FromArgb(236, 72, 153);

    private const string GlyphCamera = "\uE722";

    private readonly Label _status;

    public ScreenshotForm()
    {
        DarkUi.PrepareForm(this, "Welmetia: Ekran Görüntüsü", new Size(640, 300));
        int y = DarkUi.AddHeader(this, GlyphCamera, AccentPink, "Welmetia: Ekran Görüntüsü");

        var region = new PillButton { Text = "Bölge", Glyph = "\uE7A8", Primary = true, Bounds = new Rectangle(20, y, 190, 52) };
        var window = new PillButton { Text = "Pencere", Glyph = "\uE8A7", Bounds = new Rectangle(225, y, 190, 52) };
        var full = new PillButton { Text = "Tam ekran", Glyph = "\uE740", Bounds = new Rectangle(430, y, 190, 52) };
        Controls.Add(DarkUi.InfoCard(new Rectangle(20, y + 68, 600, 60),
            "Bölge: alanı sürükleyerek seçin (Esc: vazgeç). Pencere: yakalanacak pencereye tıklayın.\n" +
            "Görüntü düzenleyicide açılır ve panoya kopyalanır.", 8.75f));
        _status = DarkUi.MakeText("", new Rectangle(20, y + 140, 600, 30), 9.75f, UiKit.InkSoft);
        _status.AutoEllipsis = true;
        foreach (var c in new Control[] { region, window, full, _status }) Controls.Add(c);

        region.Click += async (_, _) => await CaptureAsync(RegionToEditor);
        window.Click += async (_, _) => await CaptureAsync(CaptureWindow);
        full.Click += async (_, _) => await CaptureAsync(() => { AnnotateForm.Present(ScreenPick.CaptureVirtualScreen()); return true; });
    }

    /// <summary>
    /// Bölge seçip düzenleyicide açar (tepsi, kısayol tuşu ve düzenleyicinin "Yeni" düğmesi).
    /// Açık düzenleyici seçim süresince gizlenir; görüntü çıkmazsa geri gelir.
    /// </summary>
    public static void QuickRegion() => RegionToEditor();

    /// <summary>QuickRegion'ın kendisi; görüntü düzenleyiciye gittiyse true.</summary>
    private static bool RegionToEditor()
    {
        if (!CaptureGate.TryEnter()) return false;
        bool hid = AnnotateForm.HideForCapture();
        (Bitmap Shot, Rectangle Rectangle)? pick = null;
        try { pick = ScreenPick.PickRegion(); }
        finally
        {
            CaptureGate.Exit();
            // Every exit without an image brings the editor back, which also disarms its
            // one-shot discard confirmation.
            if (pick is null && hid) AnnotateForm.RestoreAfterCapture();
        }
        if (pick is not { } p) return false;
        AnnotateForm.Present(p.Shot);
        return true;
    }

    /// <summary>Tıklanan pencereyi yakalar; pencere seçimi Windows'a özgüdür, olmazsa durum satırı söyler.</summary>
    private bool CaptureWindow()
    {
        if (!CaptureGate.TryEnter()) return false;
        nint picked;
        try { picked = WindowCapture.PickByClick(); }
        catch (Exception ex)
        {
            // Window enumeration is a Windows facility; without it the pick fails here.
            _status.Text = "Pencere seçilemedi: " + (ex is DllNotFoundException or EntryPointNotFoundException ? "pencere listesi alınamıyor." : ex.Message);
            return false;
        }
        finally { CaptureGate.Exit(); }
        if (picked == IntPtr.Zero) return false;
        Bitmap? shot = null;
        try { shot = WindowCapture.CaptureOnce(picked); } catch { }
        if (shot is null) { _status.Text = "Pencere yakalanamadı (kapanmış ya da simge durumunda olabilir)."; return false; }
        AnnotateForm.Present(shot);
        return true;
    }

    /// <summary>
    /// Bu pencere görüntüye girmesin diye yakalama süresince gizlenir; görüntü düzenleyicide
    /// açıldıysa yerini ona bırakır, açılmadıysa (vazgeçildi ya da olmadı) geri gelir.
    /// </summary>
    private async Task CaptureAsync(Func<bool> capture)
    {
        if (CaptureGate.Busy) return;
        _status.Text = "";
        Hide();
        // Gives the hidden window time to leave the screen before it is captured.
        await Task.Delay(250);
        bool presented = false;
        try { presented = capture(); }
        catch (Exception ex) { ErrorLog.Write(ex, "ekran görüntüsü"); _status.Text = "Yakalanamadı: " + ex.Message; }
        if (!presented && !IsDisposed) { Show(); Activate(); }
    }
}
