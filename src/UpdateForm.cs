namespace Welmetia;

/// <summary>
/// Güncelleme penceresi: yeni sürüm, notlar ve uzak oturum uyarısı. "Şimdi güncelle" kurulumu
/// indirip doğrular (InstallerPath + OK), "Bu sürümü atla" sürümü kaydeder, "Sonra" kapatır.
/// </summary>
internal sealed class UpdateForm : Form
{
    private readonly UpdateInfo _info;
    private readonly DarkProgress _progress = new() { Visible = false };
    private readonly Label _status;
    private readonly PillButton _update = new() { Text = "Şimdi güncelle", Glyph = DarkUi.GlyphRefresh, Primary = true };
    private readonly PillButton _skip = new() { Text = "Bu sürümü atla" };
    private readonly PillButton _later = new() { Text = "Sonra" };
    private CancellationTokenSource? _cts;

    /// <summary>Doğrulanmış kurulum dosyası; pencere OK ile kapandığında geçerlidir.</summary>
    public string? InstallerPath { get; private set; }

    public UpdateForm(UpdateInfo info, bool autoShown, string? remoteWarning)
    {
        _info = info;
        DarkUi.PrepareForm(this, "Welmetia: Güncelleme", new Size(540, 440));
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        int y = DarkUi.AddHeader(this, DarkUi.GlyphRefresh, UiKit.Accent, "Güncelleme hazır");

        Controls.Add(DarkUi.MakeText("Welmetia " + Updater.VersionText(info.Version), new Rectangle(20, y, 500, 32), 15f, Color.White));
        string published = info.Published.Length > 0 ? "   ·   Yayın tarihi: " + info.Published : "";
        Controls.Add(DarkUi.MakeText("Kullandığınız sürüm: " + Updater.CurrentVersionText + published,
            new Rectangle(20, y + 34, 500, 22), 9.75f, UiKit.InkSoft));

        var notes = new TextBox
        {
            Multiline = true, ReadOnly = true, BorderStyle = BorderStyle.None, ScrollBars = ScrollBars.Vertical,
            BackColor = UiKit.Field, ForeColor = UiKit.Ink, Font = new Font("Segoe UI", 10f), TabStop = false,
            Text = info.Notes.Length > 0 ? info.Notes : "Sürüm notu yok.",
        };
        var notesFrame = new RoundedPanel { Fill = UiKit.Field, BorderColor = UiKit.FieldLine, Radius = 10, Bounds = new Rectangle(20, y + 64, 500, 130) };
        notes.Bounds = new Rectangle(12, 10, 476, 110);
        notesFrame.Controls.Add(notes);
        Controls.Add(notesFrame);

        // Uzak oturum uyarısı; yoksa otomatik açılışta denetimin kapatılabileceği hatırlatılır.
        string? hint = remoteWarning ?? (autoShown ? "Otomatik denetimi Ayarlar › Güncellemeler'den kapatabilirsiniz." : null);
        if (hint != null)
            Controls.Add(DarkUi.MakeText(hint, new Rectangle(20, y + 200, 500, 40), 9.5f,
                remoteWarning != null ? DarkUi.Orange : UiKit.InkSoft));

        _progress.Bounds = new Rectangle(20, y + 248, 500, 10);
        Controls.Add(_progress);
        _status = DarkUi.MakeText("", new Rectangle(20, y + 262, 500, 36), 9.5f, UiKit.InkSoft);
        Controls.Add(_status);

        _later.Bounds = new Rectangle(20, y + 304, 110, 42);
        _skip.Bounds = new Rectangle(140, y + 304, 170, 42);
        _update.Bounds = new Rectangle(320, y + 304, 200, 42);
        Controls.AddRange(new Control[] { _later, _skip, _update });
        ActiveControl = _update;

        _update.Click += async (_, _) => await DownloadAsync();
        _skip.Click += (_, _) =>
        {
            var prefs = UpdatePrefs.Load();
            prefs.SkippedVersion = Updater.VersionText(_info.Version);
            prefs.Save();
            DialogResult = DialogResult.Cancel;
        };
        // İndirme sürerken "Sonra" iptal düğmesidir.
        _later.Click += (_, _) => { if (_cts != null) _cts.Cancel(); else DialogResult = DialogResult.Cancel; };
        FormClosing += (_, _) => _cts?.Cancel();
    }

    private async Task DownloadAsync()
    {
        if (_cts != null) return;
        _cts = new CancellationTokenSource();
        _update.Enabled = _skip.Enabled = false;
        _later.Text = "İptal";
        _progress.Value = 0;
        _progress.Visible = true;
        _status.ForeColor = UiKit.InkSoft;
        _status.Text = "İndiriliyor…";
        try
        {
            var path = await Updater.DownloadAsync(_info, new Progress<int>(p =>
            {
                if (IsDisposed || _cts == null) return; // geç gelen bildirim sonucu ezmesin
                _progress.Value = p;
                _status.Text = $"İndiriliyor… %{p}";
            }), _cts.Token);
            if (IsDisposed) return;
            InstallerPath = path;
            DialogResult = DialogResult.OK;
        }
        catch (Exception ex)
        {
            if (IsDisposed) return;
            _status.ForeColor = DarkUi.Red;
            _status.Text = ex is OperationCanceledException ? "İndirme iptal edildi."
                : ex is HttpRequestException ? "Sunucuya ulaşılamadı; internetinizi kontrol edin."
                : ex.Message;
        }
        finally
        {
            _cts.Dispose();
            _cts = null;
            if (!IsDisposed)
            {
                _update.Enabled = _skip.Enabled = true;
                _later.Text = "Sonra";
                _progress.Visible = false;
            }
        }
    }
}
