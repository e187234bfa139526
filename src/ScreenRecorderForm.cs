/*
 * Lets the user record the whole screen, a dragged region or one application window to an MP4 or
 * GIF, and drives a ScreenRecorder through start, pause and finish. Every start/stop path (button,
 * hotkey, mini bar, closing) goes through RunToggleAsync and ToggleAsync. Those lead either to
 * StartRecordingAsync (find ffmpeg, check the source, optional 3-2-1 overlay, then start the
 * recorder and show the overlays) or to FinishAsync and FinishCoreAsync (stop, restore the UI,
 * report the file). The flags _starting, _startCancelled, _countdownCts and _finishTask are shared
 * between these paths, so a repeated click, hotkey, recorder event or closing form cannot start or
 * finish the same recording twice. A half-second timer redraws the elapsed time, with pauses
 * subtracted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Welmetia;

/// <summary>Ekran, bölge ya da açık bir uygulamayı ffmpeg ile MP4'e veya animasyonlu GIF'e
/// kaydeden araç.</summary>
public sealed class ScreenRecorderForm : Form
{
    private static bool s_countdown = true;    // static: son seçim oturum boyunca korunur
    /// <summary>
    /// Kept across panel instances like s_countdown: the constructor reads it into the checkbox,
    /// and the CheckedChanged handler writes it back.
    /// </summary>
    private static bool s_miniBar = true;

    /// <summary>
    /// Picks which source control SetMode shows and which recorder start call StartRecordingAsync
    /// makes.
    /// </summary>
    private enum Mode { Screen, Region, Window }

    /// <summary>
    /// Microphone combo entry; only Id reaches the recorder. Index 0 of the combo is a plain
    /// string, not a MicItem.
    /// </summary>
    private sealed record MicItem(string Id, string Name)
    {
        public override string ToString() => $"Mikrofon: {Name}";
    }

    private const string GlyphApp = "\uE737";
    private const string GlyphRegion = "\uE7A8";
    private const string GlyphVolume = "\uE767";
    private const string GlyphMouse = "\uE962";
    private const string GlyphPointer = "\uE7C9";

    /// <summary>
    /// One recorder per panel; its IsRecording, IsStopping and IsPaused are queried directly
    /// instead of being copied into form fields.
    /// </summary>
    private readonly ScreenRecorder _recorder = new();

    private readonly DarkCombo _screenPicker = new();
    private readonly DarkCombo _windowPicker = new() { Placeholder = "Kaydedilecek uygulamayı seçin" };
    private readonly PillButton _refreshBtn = new() { Glyph = "\uE72C" };               // Yenile
    private readonly PillButton _pickWindowBtn = new() { Glyph = GlyphPointer };            // İmleçle seç
    private readonly PillButton _regionBtn = new() { Text = "Bölge seçmek için tıklayın", Glyph = GlyphRegion };
    private readonly PillButton _modeScreen = new() { Text = "Tüm ekran", Glyph = "\uE7F4" };
    private readonly PillButton _modeRegion = new() { Text = "Bölge", Glyph = GlyphRegion };
    private readonly PillButton _modeWindow = new() { Text = "Uygulama", Glyph = GlyphApp };
    private readonly Label _sourceLabel = DarkUi.MakeText("Ekran:", Rectangle.Empty, 11f);
    private readonly DarkCheck _systemAudio = new() { Text = "Sistem sesi" };
    private readonly DarkCombo _mic = new();
    private readonly DarkCheck _showCursor = new() { Text = "İmleci göster ve tıklamaları vurgula", Checked = true };
    private readonly DarkCheck _countdown = new() { Text = "3 sn geri sayım" };
    private readonly DarkCheck _showMiniBar = new() { Text = "Kayıt sırasında küçük kontrol çubuğu göster" };
    private readonly ToolTip _tips = new();
    private readonly DarkCombo _fps = new();
    private readonly DarkCombo _format = new();
    private readonly PillButton _pauseBtn = new() { Text = "Duraklat", Glyph = "\uE769", Visible = false };  // Pause
    private readonly Label _statusTitle = DarkUi.MakeText("Durum:", Rectangle.Empty, 10.5f);
    private readonly Label _status = DarkUi.MakeText("Hazır.", Rectangle.Empty, 10f, UiKit.InkSoft);
    private readonly PillButton _startStop = new() { Text = "Kaydı başlat", Glyph = "\uE7C8", Primary = true };
    /// <summary>
    /// Runs for the panel's whole lifetime from the constructor on, but its tick only acts while
    /// recording, so the status clock moves in half-second steps.
    /// </summary>
    private readonly System.Windows.Forms.Timer _clock = new() { Interval = 500 };

    /// <summary>
    /// Parallel to _screenPicker's items: combo index N is _screens[N]. RefreshScreens rebuilds
    /// both together.
    /// </summary>
    private Screen[] _screens = Array.Empty<Screen>();
    private Mode _mode;
    /// <summary>
    /// Null until the first region of at least 16x16 is picked; a cancelled pick keeps the previous
    /// value.
    /// </summary>
    private Rectangle? _region;
    private string? _ffmpegPath;
    private string? _outputPath;
    /// <summary>
    /// Set only through SetStatus's last argument, so any later SetStatus call without it clears
    /// the path and turns off click-to-open.
    /// </summary>
    private string? _savedPath;
    private DateTime _startedAt;

    // Duraklatma
    private TimeSpan _pausedTotal = TimeSpan.Zero;
    /// <summary>
    /// Non-null exactly while paused; Elapsed subtracts both the finished pauses in _pausedTotal
    /// and this running one.
    /// </summary>
    private DateTime? _pauseStart;

    // Overlay'ler (duraklat/durdur çubuğu + pencere çercevesi) ve pencere kaydında overlay'leri
    // ekran görüntüsüne almayan SetWindowDisplayAffinity için
    private RecordingMiniBar? _miniBar;
    private RecordingFrame? _frame;
    /// <summary>
    /// Nonzero only during window recordings with overlays, so UpdateRecordingAids can keep the
    /// frame on the moving window.
    /// </summary>
    private IntPtr _recordHwnd;
    internal const uint WDA_NONE = 0x0;                 // normal — yakalayıcılar görür
    internal const uint WDA_EXCLUDEFROMCAPTURE = 0x00000011;  // Windows bu pencereyi kaydetmez/göstermez

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetWindowDisplayAffinity(IntPtr hwnd, uint affinity);
    // kayıt sürerken gelen hata notu; durum satırında gösterilir
    private string? _recordingNote;
    private Task? _finishTask;           // kayıt sonlandırılıyorsa dolu
    private bool _starting;              // geri sayım ya da pencere seçimi sırasında mı?
    private bool _startCancelled;        // geri sayım sırasında iptal dendi mi?
    private CancellationTokenSource? _countdownCts;
    /// <summary>
    /// True from the moment CountdownAsync stores its token source until its finally clears it.
    /// </summary>
    private bool CountingDown => _countdownCts != null;

    private const string HotkeyHint = "Win+Alt+E: kaydı başlat/durdur";

    public ScreenRecorderForm()
    {
        DarkUi.PrepareForm(this, "Welmetia: Ekran Kaydedici", new Size(600, 624));
        int y = DarkUi.AddHeader(this, "\uE714", DarkUi.Red, "Welmetia: Ekran Kaydedici");
        // Runs while _screenPicker is still empty, so the previous selection is -1 and the primary
        // screen gets selected.
        RefreshScreens();
        _fps.Items.AddRange(new object[] { "10 fps", "15 fps", "24 fps", "30 fps", "60 fps" });
        // Index 2 is also what the default arm of the fps switch in StartRecordingAsync maps to.
        _fps.SelectedIndex = 2; // 24 fps
        _format.Items.AddRange(new object[] { "MP4 video", "GIF animasyon" });
        _format.SelectedIndex = 0;

        // With this string selected, `SelectedItem as MicItem` is null, so no microphone id goes
        // into the recorder options.
        _mic.Items.Add("Mikrofon yok");
        foreach (var (id, name) in ScreenRecorder.ListMicrophones())
            _mic.Items.Add(new MicItem(id, name));
        _mic.SelectedIndex = 0;

        var source = new RoundedPanel
        {
            Fill = UiKit.PanelFill,
            BorderColor = UiKit.SurfaceLine,
            Radius = 12,
            Bounds = new Rectangle(20, y, 560, 356)
        };
        source.Controls.Add(DarkUi.IconBadge("\uE714", new Rectangle(16, 16, 44, 44))); // Camera
        source.Controls.Add(DarkUi.MakeText("Kaynak:", new Rectangle(76, 16, 100, 44), 11f));

        _modeScreen.Bounds = new Rectangle(180, 18, 116, 40);
        _modeRegion.Bounds = new Rectangle(303, 18, 116, 40);
        _modeWindow.Bounds = new Rectangle(426, 18, 116, 40);
        source.Controls.Add(_modeScreen);
        source.Controls.Add(_modeRegion);
        source.Controls.Add(_modeWindow);

        source.Controls.Add(DarkUi.IconBadge("\uE7F4", new Rectangle(16, 16 + 56, 44, 44))); // DeveloperTools
        _sourceLabel.Bounds = new Rectangle(76, 72, 100, 44);
        source.Controls.Add(_sourceLabel);
        // The screen picker, window picker (with its two small buttons) and region button share
        // the slot at x=180, y=74; SetMode makes only one group visible.
        _screenPicker.Bounds = new Rectangle(180, 74, 362, 40);
        _windowPicker.Bounds = new Rectangle(180, 74, 262, 40);
        _pickWindowBtn.Bounds = new Rectangle(450, 74, 42, 40);
        _refreshBtn.Bounds = new Rectangle(450 + 50, 74, 42, 40);
        _regionBtn.Bounds = new Rectangle(180, 74, 362, 40);
        _tips.SetToolTip(_refreshBtn, "Açık uygulamalar listesini yenile");
        _tips.SetToolTip(_pickWindowBtn, "Tıklayarak seç: ekranda kaydedilecek pencereye tıklayın");
        source.Controls.Add(_screenPicker);
        source.Controls.Add(_windowPicker);
        source.Controls.Add(_pickWindowBtn);
        source.Controls.Add(_refreshBtn);
        source.Controls.Add(_regionBtn);

        source.Controls.Add(DarkUi.IconBadge("\uE8B2", new Rectangle(16, 128, 44, 44))); // Sync
        source.Controls.Add(DarkUi.MakeText("Kayıt:", new Rectangle(76, 128, 100, 44), 11f));
        _fps.Bounds = new Rectangle(180, 130, 140, 40);
        _format.Bounds = new Rectangle(330, 130, 212, 40);
        source.Controls.Add(_fps);
        source.Controls.Add(_format);
        new ToolTip().SetToolTip(_format, "GIF: sessiz, kısa animasyonlar için (sohbete ya da belgeye eklemek gibi).");
        _format.SelectedIndexChanged += (_, _) =>
        {
            // Index 1 is the GIF entry; GIF has no audio, so both audio controls are disabled.
            bool gif = _format.SelectedIndex == 1;
            _systemAudio.Enabled = !gif;
            _mic.Enabled = !gif;
            if (gif && _fps.SelectedIndex > 1) _fps.SelectedIndex = 1; // GIF'te 15 fps üst sınır
            // Only shown when idle, because while recording the timer owns the status line.
            if (!_recorder.IsRecording) SetStatus("Durum:", gif ? "GIF sessizdir; kısa kayıtlar için uygundur (uzun kayıtlarda dosya büyür)." : "Hazır.", UiKit.InkSoft);
        };

        source.Controls.Add(DarkUi.IconBadge(GlyphVolume, new Rectangle(16, 184, 44, 44)));
        source.Controls.Add(DarkUi.MakeText("Ses:", new Rectangle(76, 184, 100, 44), 11f));
        _systemAudio.Bounds = new Rectangle(180, 195, 120, 22);
        _mic.Bounds = new Rectangle(306, 186, 236, 40);
        _tips.SetToolTip(_systemAudio, "Bilgisayarda çalan sesler (video, oyun, görüşme) kayda eklenir.");
        source.Controls.Add(_systemAudio);
        source.Controls.Add(_mic);

        source.Controls.Add(DarkUi.IconBadge(GlyphMouse, new Rectangle(16, 240, 44, 44)));
        source.Controls.Add(DarkUi.MakeText("Fare:", new Rectangle(76, 240, 100, 44), 11f));
        _showCursor.Bounds = new Rectangle(180, 251, 362, 22);
        source.Controls.Add(_showCursor);

        source.Controls.Add(DarkUi.IconBadge("\uE823", new Rectangle(16, 288, 44, 44))); // Starting
        source.Controls.Add(DarkUi.MakeText("Başlat:", new Rectangle(76, 288, 100, 44), 11f));
        _countdown.Checked = s_countdown;
        _countdown.Bounds = new Rectangle(180, 293, 150, 22);
        // Writes the static back so the next panel opened in this session starts with the same
        // choice.
        _countdown.CheckedChanged += (_, _) => s_countdown = _countdown.Checked;
        _tips.SetToolTip(_countdown, "Kayıt başlamadan önce ekranın ortasında 3-2-1 sayılır (sayaç kayda girmez).");
        source.Controls.Add(_countdown);
        source.Controls.Add(DarkUi.MakeText(HotkeyHint, new Rectangle(336, 290, 210, 26), 9f, UiKit.InkSoft));

        _showMiniBar.Checked = s_miniBar;
        _showMiniBar.Bounds = new Rectangle(180, 321, 362, 22);
        _showMiniBar.CheckedChanged += (_, _) => s_miniBar = _showMiniBar.Checked;
        _tips.SetToolTip(_showMiniBar, "Geçen süre, Duraklat/Devam ve Durdur düğmeleri olan, sürüklenebilen küçük bir çubuk; bölge ve pencere kaydında alanın çevresinde ince kırmızı bir çerçeve de gösterilir. İkisi de kayda girmez.");
        source.Controls.Add(_showMiniBar);
        Controls.Add(source);

        var statusPanel = new RoundedPanel
        {
            Fill = UiKit.PanelFill,
            BorderColor = UiKit.SurfaceLine,
            Radius = 12,
            Bounds = new Rectangle(20, y + 368, 560, 88)
        };
        statusPanel.Controls.Add(DarkUi.IconBadge("\uE8B7", new Rectangle(16, 22, 44, 44))); // Video/Recording
        _statusTitle.Bounds = new Rectangle(76, 10, 104, 34);
        _status.Bounds = new Rectangle(180, 10, 366, 68);
        _status.TextAlign = ContentAlignment.TopLeft;
        _status.Padding = new Padding(0, 7, 0, 0);
        statusPanel.Controls.Add(_statusTitle);
        statusPanel.Controls.Add(_status);
        Controls.Add(statusPanel);
        // OpenSavedFolder returns at once unless the last SetStatus call carried a saved path that
        // still exists.
        _status.Click += (_, _) => OpenSavedFolder();

        _startStop.Bounds = new Rectangle(20, y + 468, 560, 52);
        Controls.Add(_startStop);
        // Overlaps the right end of the start/stop button; while recording SetButton shrinks that
        // button to 390 wide, giving 20–410 and 420–580 side by side.
        _pauseBtn.Bounds = new Rectangle(420, y + 468, 160, 52);
        Controls.Add(_pauseBtn);
        _pauseBtn.Click += (_, _) => TogglePause();

        // Working() blocks source changes during start, recording and finishing.
        _modeScreen.Click += (_, _) => { if (!Working()) SetMode(Mode.Screen); };
        _modeRegion.Click += (_, _) => { if (!Working()) SetMode(Mode.Region); };
        _modeWindow.Click += (_, _) => { if (!Working()) SetMode(Mode.Window); };
        _refreshBtn.Click += (_, _) => { if (!Working()) RefreshWindows(); };
        _regionBtn.Click += (_, _) => { if (!Working()) PickRegion(); };
        _pickWindowBtn.Click += (_, _) => { if (!Working()) PickWindowByClick(); };

        // Both recorder events go through PostToUi and recheck IsRecording on the UI thread,
        // because the recording may already have ended by then. The FinishAsync task isn't awaited
        // here; FinishCoreAsync catches its own exceptions.
        _recorder.SourceEnded += () => PostToUi(() =>
        {
            if (_recorder.IsRecording) FinishAsync("Pencere kapandı, kayıt bitti.");
        });
        _recorder.Fatal += reason => PostToUi(() =>
        {
            if (_recorder.IsRecording) FinishAsync("Kayıt beklenmedik şekilde durdu. " + reason);
        });
        _ffmpegPath = ScreenRecorder.FindFfmpeg(); // SetMode reads it for the status line
        SetMode(Mode.Screen);

        // An async void handler; RunToggleAsync catches every exception, so none escapes to the
        // message loop.
        _startStop.Click += async (_, _) => await RunToggleAsync();
        SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
        // SystemEvents is static and holds its subscribers, so the handler must be removed here.
        // Cancelling the token ends a pending countdown delay.
        FormClosed += (_, _) =>
        {
            SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
            _countdownCts?.Cancel();
            _clock.Dispose();
            HideRecordingAids();
        };
        _clock.Tick += (_, _) =>
        {
            if (_recorder.IsRecording)
            {
                var elapsed = Elapsed();
                UpdateRecordingAids(elapsed);
                // The second status line shows the last recorder error if there is one, otherwise
                // the hotkey hint.
                var note = _recordingNote != null ? "\n" + _recordingNote : "\n" + HotkeyHint;
                if (_recorder.IsPaused)
                    SetStatus("Duraklatıldı:", "⏸ " + ClockText(elapsed) + "  (devam etmek için Devam et)" + note, DarkUi.Orange);
                else
                    SetStatus("Kaydediliyor:", "● " + ClockText(elapsed) + note, DarkUi.Red);
            }
        };
        _clock.Start();
        // Marshals to the UI thread when the event arrives from another thread.
        _recorder.Error += msg =>
        {
            if (InvokeRequired) BeginInvoke(() => OnRecorderError(msg));
            else OnRecorderError(msg);
        };
        // The handler is async void, so e.Cancel has to be set before its first await; only
        // changes made before that await count when the close is decided.
        FormClosing += async (_, e) =>
        {
            // While a finish is running the close is refused outright rather than queued.
            if (_finishTask != null || _recorder.IsStopping)
            {
                // aynı kayıt için iki finalize denemesi olmasın — ikincisi ffmpeg dosyasıyla yarışırdı
                e.Cancel = true;
                MessageBox.Show(this, "Kayıt tamamlanıyor, lütfen bekleyin.", "Welmetia");
                return;
            }
            if (_recorder.IsRecording)
            {
                // The close is cancelled first; after FinishAsync completes, Close() is called
                // again, and that second pass finds no recording and takes the else branch.
                e.Cancel = true;
                // Captured before the await. Cancelling this close also cancels an
                // Application.Exit, so the exit is requested again once the form is really gone.
                bool appExit = e.CloseReason == CloseReason.ApplicationExitCall;
                if (MessageBox.Show(this, "Kayıt sürüyor. Durdurup çıkmak ister misiniz?", "Welmetia",
                        MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    try { await FinishAsync(); } catch { /* kaydedilmiş ya da yarım — yine de çık */ }
                    if (!IsDisposed) Close();
                    if (appExit && IsDisposed) ExitApplication();
                }
            }
            else
            {
                if (_starting) _startCancelled = true; // pencere seçimi sırasında kapatılırsa seçim boşa çıksın
                _countdownCts?.Cancel();
                // The timer stops on a normal close; it is disposed in FormClosed.
                _clock.Stop();
            }
        };

        if (_ffmpegPath == null)
            SetStatus("Durum:", "ffmpeg bulunamadı — kayda başlarken konumunu seçmeniz istenecek.", UiKit.InkSoft);
    }

    /// <summary>Kısayol: kayıt varsa durdurur, geri sayım varsa iptal eder; panel açıksa öne getirip
    /// kaydı başlatır; hiç panel yoksa yalnızca paneli açar.</summary>
    public static void HotkeyToggle()
    {
        try
        {
            var forms = Application.OpenForms.OfType<ScreenRecorderForm>().Where(f => !f.IsDisposed).ToList();
            // A form that is recording or counting down gets the toggle, which stops the recording
            // or cancels the countdown. The task isn't awaited because RunToggleAsync reports its
            // own errors.
            var busy = forms.FirstOrDefault(f => f._recorder.IsRecording || f.CountingDown);
            if (busy != null) { busy.RunToggleAsync(); return; }  // kayıt durdurma ya da geri sayım iptali
            // A finish in progress makes the hotkey do nothing until the file is written.
            if (forms.Any(f => f._recorder.IsStopping || f._finishTask != null)) return; // finalize sürüyor — yarışmak yok
            var form = forms.FirstOrDefault();
            // An idle open panel is brought forward and starts recording, going through the same
            // checks as the button.
            if (form != null) { form.ShowAndActivate(); form.RunToggleAsync(); }
            else ShowOrActivate();                                // panel de yok — aç, ama kayıt başlatma
        }
        catch (Exception ex) { MessageBox.Show("Ekran kaydedici açılamadı: " + ex.Message, "Welmetia"); }
    }

    /// <summary>Kısayol: çalışan kaydı duraklat/devam ettir (kayıt olmadığında hiçbir şey yapmaz).</summary>
    public static void HotkeyPause()
    {
        try
        {
            // Only a form that is recording and not finishing is toggled; in every other case the
            // hotkey is ignored.
            Application.OpenForms.OfType<ScreenRecorderForm>()
                .FirstOrDefault(x => !x.IsDisposed && x._recorder.IsRecording && x._finishTask == null)?.TogglePause();
        }
        catch { }
    }

    private static void ExitApplication()
    {
        // Exit goes through the first live HubForm when there is one; Application.Exit is used
        // only when there isn't or the lookup throws.
        try { if (Application.OpenForms.OfType<HubForm>().FirstOrDefault(h => !h.IsDisposed) is HubForm hub) { hub.RequestExit(); return; } }
        catch { }
        Application.Exit();
    }

    public static ScreenRecorderForm ShowOrActivate()
    {
        // Reuses the first live panel, so at most one panel is created through this path.
        var form = Application.OpenForms.OfType<ScreenRecorderForm>().FirstOrDefault(x => !x.IsDisposed)
            ?? new ScreenRecorderForm();
        form.ShowAndActivate();
        return form;
    }

    private void ShowAndActivate()
    {
        if (!Visible) Show();
        // The form is restored before Activate, because activating a minimized window leaves it on
        // the taskbar.
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    // form kapanırken BeginInvoke hata verebilir — sessizce geç
    private void PostToUi(Action a)
    {
        // Without a handle BeginInvoke would throw, so the action is dropped. The catch covers a
        // handle destroyed between this check and the call.
        if (IsDisposed || !IsHandleCreated) return;
        try { BeginInvoke(a); }
        catch (InvalidOperationException) { }
    }

    /// <summary>Başlat/durdur hatalarını kullanıcıya gösterir; çağıranların çoğu sonucu beklemez.</summary>
    private async Task RunToggleAsync()
    {
        try { await ToggleAsync(); }
        catch (Exception ex)
        {
            if (!IsDisposed)
                MessageBox.Show(this, "Ekran kaydedici hatası: " + ex.Message, "Welmetia");
        }
    }

    /// <summary>
    /// True at any stage from the start press to the end of finishing; it guards the source
    /// buttons.
    /// </summary>
    private bool Working() => _starting || _recorder.IsRecording || _recorder.IsStopping || _finishTask != null;

    // pencerenin ekran yakalamaya görünürlüğünü ayarlar; başarısızsa false döner
    internal static bool TrySetAffinity(Control? c, uint affinity)
    {
        // The pattern requires a live handle first: reading Handle on a control without one would
        // create it. A native failure or any exception gives false.
        try { return c is { IsDisposed: false, IsHandleCreated: true } && SetWindowDisplayAffinity(c.Handle, affinity); }
        catch { return false; }
    }

    // yenilemede kullanıcının ekran seçimi korunur (aygıt adıyla); bulunamazsa birincil ekran seçilir
    private void RefreshScreens()
    {
        // The device name is read before _screens is replaced, because the combo index refers to
        // the old array.
        string? previous = _screenPicker.SelectedIndex >= 0 && _screenPicker.SelectedIndex < _screens.Length
            ? _screens[_screenPicker.SelectedIndex].DeviceName : null;
        try { _screens = Screen.AllScreens; }
        catch { _screens = Array.Empty<Screen>(); }
        _screenPicker.Items.Clear();
        foreach (var s in _screens)
            _screenPicker.Items.Add($"{s.Bounds.Width}x{s.Bounds.Height}{(s.Primary ? " (birincil)" : "")}");
        // Example: screen 1 was selected and a monitor is unplugged, so FindIndex by device name
        // gives -1 and the primary is chosen. Math.Max(0, …) falls back to index 0 when no screen
        // is marked primary.
        int keep = previous == null ? -1 : Array.FindIndex(_screens, s => s.DeviceName == previous);
        // With an empty list the selection is -1. StartRecordingAsync then finds no chosen screen
        // and refreshes instead of recording.
        _screenPicker.SelectedIndex = _screens.Length == 0 ? -1
            : keep >= 0 ? keep
            : Math.Max(0, Array.FindIndex(_screens, s => s.Primary));
        _screenPicker.Invalidate();
    }

    /// <summary>Ekran düzeni değişince, kayıt ya da geri sayım yoksa ekran listesi yenilenir.</summary>
    private void OnDisplaySettingsChanged(object? sender, EventArgs e)
    {
        // Posted to the UI thread. The list is left as is while recording or counting down, since
        // those already hold the bounds they use.
        PostToUi(() =>
        {
            if (!_recorder.IsRecording && !CountingDown) RefreshScreens();
        });
    }

    /// <summary>
    /// Updates the buttons and visible controls first; status text is only touched when idle.
    /// </summary>
    private void SetMode(Mode mode)
    {
        _mode = mode;
        _modeScreen.Primary = mode == Mode.Screen;
        _modeRegion.Primary = mode == Mode.Region;
        _modeWindow.Primary = mode == Mode.Window;
        _screenPicker.Visible = mode == Mode.Screen;
        _regionBtn.Visible = mode == Mode.Region;
        _windowPicker.Visible = mode == Mode.Window;
        _refreshBtn.Visible = mode == Mode.Window;
        _pickWindowBtn.Visible = mode == Mode.Window;
        _sourceLabel.Text = mode switch { Mode.Region => "Bölge:", Mode.Window => "Uygulama:", _ => "Ekran:" };
        // While recording only the visuals change, so the timer's status text isn't overwritten.
        if (_recorder.IsRecording) return;
        if (mode == Mode.Window)
        {
            SetStatus("Durum:", "Yalnızca seçtiğiniz uygulamanın penceresi kaydedilir; üstüne başka pencere gelse de görünmez. Pencere küçültülürse görüntü donar.", UiKit.InkSoft);
            // Entering window mode reloads the window list every time, keeping the old selection
            // if its handle is still listed.
            RefreshWindows();
        }
        else if (mode == Mode.Region)
        {
            SetStatus("Durum:", "Ekranda fareyle sürükleyerek bir alan seçin; yalnızca o alan kaydedilir.", UiKit.InkSoft);
        }
        else if (_savedPath == null)
        {
            SetStatus("Durum:", _ffmpegPath == null
                ? "ffmpeg bulunamadı — kayda başlarken konumunu seçmeniz istenecek."
                : "Hazır.", UiKit.InkSoft);
        }
    }

    /// <summary>
    /// Returns whether a usable region exists afterwards; StartRecordingAsync uses that to decide
    /// whether to go on.
    /// </summary>
    private bool PickRegion()
    {
        // kendi bölge seçimi (pencereyi gizleyerek) ekran seçicinin üstüne binmesin
        if (!CaptureGate.TryEnter()) { SetStatus("Durum:", "Başka bir araçta ekran seçimi açık; önce onu tamamlayın.", DarkUi.Red); return false; }
        // The panel is hidden, then 200 ms pass, so the panel is off screen before the region
        // overlay takes its shot.
        Hide();
        try
        {
            System.Threading.Thread.Sleep(200);
            var sel = ScreenPick.PickRegion();
            // Returning true on cancel lets a start continue with the region that was already
            // chosen.
            if (sel == null) return _region != null;  // iptal — önceki seçim kalsın
            // Only the rectangle is used, so the picker's screenshot is released at once.
            sel.Value.Shot.Dispose();
            var r = sel.Value.Rectangle;
            // Example: a 10x200 drag is rejected and returns false even if an earlier region
            // exists, but _region keeps that earlier value.
            if (r.Width < 16 || r.Height < 16)
            {
                SetStatus("Durum:", "Seçilen alan çok küçük; daha büyük bir alan seçin.", DarkUi.Red);
                return false;
            }
            _region = r;
            _regionBtn.Text = $"{r.Width}x{r.Height}  ·  ({r.X}, {r.Y})  —  değiştir";
            _regionBtn.Invalidate();
            return true;
        }
        finally
        {
            CaptureGate.Exit();
            // The panel comes back in every outcome unless it was disposed while hidden.
            if (!IsDisposed) { Show(); Activate(); }
        }
    }

    /// <summary>Kaydedilecek pencereyi elle seçtirir: imleci bir pencereye tıklatınca o pencere listeye alınır ve seçilir.</summary>
    private void PickWindowByClick()
    {
        if (!CaptureGate.TryEnter())
        { SetStatus("Durum:", "Başka bir araçta ekran seçimi açık; önce onu tamamlayın.", DarkUi.Red); return; }
        var picked = IntPtr.Zero;
        Hide();
        try
        {
            // Pumps messages so the Hide takes effect before the blocking click pick starts.
            Application.DoEvents();            // pencere gerçekten gizlensin
            System.Threading.Thread.Sleep(200);
            picked = WindowCapture.PickByClick();
        }
        catch (Exception ex)
        {
            SetStatus("Hata:", "Pencere seçilemedi: " + ex.Message, DarkUi.Red);
        }
        finally
        {
            CaptureGate.Exit();
            if (!IsDisposed) { Show(); Activate(); }
        }
        // A zero handle (cancelled), a window that closed meanwhile, or a closed panel ends the
        // pick with no change.
        if (picked == IntPtr.Zero || IsDisposed || !WindowCapture.IsAlive(picked)) return;
        if (picked == Handle) return;          // kendi paneline tıklanmış olabilir

        // The list is reloaded so the picked window is selected by handle if it's listed;
        // otherwise it is described and inserted at the top.
        RefreshWindows();
        int idx = _windowPicker.Items.FindIndex(o => o is WindowInfo wi && wi.Handle == picked);
        if (idx < 0) { _windowPicker.Items.Insert(0, WindowCapture.Describe(picked)); idx = 0; }
        _windowPicker.SelectedIndex = idx;
        _windowPicker.Invalidate();
        SetStatus("Durum:", "Seçilen pencere: " + _windowPicker.SelectedItem, UiKit.InkSoft);
    }

    private void RefreshWindows()
    {
        // The selection is remembered by handle so a refresh keeps the same window if it still
        // exists.
        var previous = _windowPicker.SelectedItem as WindowInfo;
        _windowPicker.Items.Clear();
        try
        {
            // The panel's own handle is passed to the listing call.
            foreach (var w in WindowCapture.ListWindows(Handle))
                _windowPicker.Items.Add(w);
        }
        catch (Exception ex) { SetStatus("Hata:", "Açık uygulamalar listelenemedi: " + ex.Message, DarkUi.Red); }
        // Falls back to the first entry when the previous window is gone; an empty list leaves the
        // selection at -1.
        int idx = previous == null ? -1 : _windowPicker.Items.FindIndex(o => o is WindowInfo w && w.Handle == previous.Handle);
        _windowPicker.SelectedIndex = idx;
        if (idx < 0 && _windowPicker.Items.Count > 0)
            _windowPicker.SelectedIndex = 0;
        _windowPicker.Invalidate();
    }

    /// <summary>
    /// Each call also resets _savedPath: it is set to the argument, or cleared when none is given.
    /// </summary>
    private void SetStatus(string title, string text, Color color, string? savedPath = null)
    {
        _statusTitle.Text = title;
        _status.Text = text;
        _status.ForeColor = color;
        _savedPath = savedPath;
        _status.Cursor = savedPath != null ? Cursors.Hand : Cursors.Default;
    }

    private void OpenSavedFolder()
    {
        if (_savedPath == null || !File.Exists(_savedPath)) return;
        // Explorer's /select argument opens the folder with the file highlighted; failures are
        // ignored.
        try { Process.Start("explorer.exe", "/select,\"" + _savedPath + "\""); } catch { }
    }

    private void TogglePause()
    {
        if (!_recorder.IsRecording) return;
        // Pause time is tracked here, not in the recorder, so Elapsed can subtract it.
        bool pause = !_recorder.IsPaused;
        _recorder.SetPaused(pause);
        // Example: started at 0:00, paused from 0:30 to 0:40; resuming adds 10 s to _pausedTotal,
        // so at 1:00 Elapsed shows 00:50.
        if (pause) _pauseStart = DateTime.Now;
        else if (_pauseStart.HasValue) { _pausedTotal += DateTime.Now - _pauseStart.Value; _pauseStart = null; }
        _pauseBtn.Text = pause ? "Devam et" : "Duraklat";
        _pauseBtn.Glyph = pause ? "\uE768" : "\uE769";
        _pauseBtn.Primary = pause;
        _pauseBtn.Invalidate();
        // Refreshes the mini bar right away instead of waiting up to 500 ms for the next tick.
        UpdateRecordingAids(Elapsed());
    }

    /// <summary>
    /// While paused, the running pause is subtracted too, so the clock stands still instead of
    /// jumping when recording resumes.
    /// </summary>
    private TimeSpan Elapsed() => DateTime.Now - _startedAt - _pausedTotal
        - (_pauseStart.HasValue ? DateTime.Now - _pauseStart.Value : TimeSpan.Zero);

    private void ShowRecordingAids(Rectangle? area, IntPtr hwnd, bool withFrame)
    {
        // Any overlays from before are closed first, so one recording never has two bars or
        // frames.
        HideRecordingAids();
        _recordHwnd = hwnd;
        try
        {
            var bar = new RecordingMiniBar();
            bar.PauseClicked += TogglePause;
            bar.StopClicked += () => RunToggleAsync();
            // çubuk, kaydedilen alanın bulunduğu ekranın alt ortasına konur; kayıttan gizlenemezse
            // alanın dışına taşınır, o da olmazsa hiç gösterilmez
            var rect = area ?? WindowAreaForOverlay(hwnd);
            // The bar goes to the bottom centre of the working area of the screen holding the
            // captured area, 16 px above its bottom.
            var workArea = SafeWorkingArea(rect);
            bar.Location = new Point(
                workArea.X + (workArea.Width - bar.Width) / 2,
                workArea.Bottom - bar.Height - 16);
            bar.Show();
            _miniBar = bar;
            // If the bar cannot be hidden from capture, region and screen recordings try to move
            // it outside the area and close it if no spot fits. A window recording passes a null
            // area, so its bar stays where it is.
            if (!TrySetAffinity(bar, WDA_EXCLUDEFROMCAPTURE) && area is { } areaRect && !MoveOutside(bar, areaRect))
            {
                bar.Close();
                bar.Dispose();
                _miniBar = null;
            }
            // Starts the bar at 00:00 before the first tick.
            UpdateRecordingAids(TimeSpan.Zero);
            if (withFrame)
            {
                // The frame uses the same rectangle as the bar; screen recordings pass withFrame
                // false and get no frame.
                var frame = new RecordingFrame(area ?? WindowAreaForOverlay(hwnd));
                frame.Show();
                TrySetAffinity(frame, WDA_EXCLUDEFROMCAPTURE);
                _frame = frame;
            }
        }
        catch { /* overlay'ler yardımcı — gösterilemezse kaydı etkileme */ }
    }

    private static Rectangle SafeWorkingArea(Rectangle r)
    {
        // Falls back to the primary working area, or a fixed 1280x800 if even that is unavailable.
        try { return Screen.FromRectangle(r).WorkingArea; }
        catch { return Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 800); }
    }

    private static bool MoveOutside(Form bar, Rectangle area)
    {
        // Candidates are tried in order: below, above, right of, then left of the area, and
        // finally the bottom centre of each screen.
        var candidates = new List<Point>();
        var workArea = SafeWorkingArea(area);
        // Example: area at (100,100) sized 400x300 and a 200x40 bar give cx = 100 + (400−200)/2 =
        // 200, so the first candidate is (200, 408).
        int cx = area.X + (area.Width - bar.Width) / 2;
        candidates.Add(new Point(cx, area.Bottom + 8));
        candidates.Add(new Point(cx, area.Top - bar.Height - 8));
        candidates.Add(new Point(area.Right + 8, area.Bottom - bar.Height));
        candidates.Add(new Point(area.Left - bar.Width - 8, area.Bottom - bar.Height));
        Screen[] screens;
        try { screens = Screen.AllScreens; }
        catch { screens = Array.Empty<Screen>(); }
        foreach (var sc in screens)
            candidates.Add(new Point(sc.WorkingArea.X + (sc.WorkingArea.Width - bar.Width) / 2,
                sc.WorkingArea.Bottom - bar.Height - 16));
        foreach (var p in candidates)
        {
            var r = new Rectangle(p, bar.Size);
            // A spot is accepted only if it doesn't touch the area and lies entirely inside one
            // screen's working area. With no screen list, the area's own working area is used.
            if (r.IntersectsWith(area)) continue;
            if (screens.Length > 0 ? screens.Any(sc => sc.WorkingArea.Contains(r)) : workArea.Contains(r))
            {
                bar.Location = p;
                return true;
            }
        }
        return false;
    }

    /// <summary>The elapsed recording time as mm:ss, or h:mm:ss from the first hour on.</summary>
    internal static string ClockText(TimeSpan elapsed) => elapsed.ToString(elapsed.TotalHours >= 1 ? @"h\:mm\:ss" : @"mm\:ss");

    private void UpdateRecordingAids(TimeSpan elapsed)
    {
        // overlay'ler yardımcı, ana kayıttan bağımsız; hataları kaydı durdurmamalı
        try
        {
            // The bar is updated only while it's still alive; it can be closed from its own side.
            if (_miniBar is { IsDisposed: false }) _miniBar.UpdateState(elapsed, _recorder.IsPaused);
            if (_frame is { IsDisposed: false } && _recordHwnd != IntPtr.Zero)
            {
                // The frame follows the window on each tick; it is hidden while the window is
                // closed or minimized and shown again once it reappears.
                var alive = WindowCapture.IsAlive(_recordHwnd) && !WindowCapture.IsMinimized(_recordHwnd);
                if (!alive)
                {
                    if (_frame.Visible) _frame.Hide();
                }
                else
                {
                    _frame.SetArea(WindowAreaForOverlay(_recordHwnd));
                    if (!_frame.Visible) _frame.Show();
                }
            }
        }
        catch { }
    }

    private void HideRecordingAids()
    {
        // The fields are cleared before Close, so calls that come during closing no longer reach
        // these overlays.
        var bar = _miniBar;
        _miniBar = null;
        if (bar != null) { try { bar.Close(); bar.Dispose(); } catch { } }
        var frame = _frame;
        _frame = null;
        if (frame != null) { try { frame.Close(); frame.Dispose(); } catch { } }
        _recordHwnd = IntPtr.Zero;
    }

    private void SetButton(bool recording)
    {
        // 390 makes room for the pause button beside it; 560 is the full row.
        _startStop.Width = recording ? 390 : 560;
        _pauseBtn.Visible = recording;
        // The pause button goes back to its "Duraklat" state both ways, while pause time is reset
        // only when recording stops.
        _pauseBtn.Text = "Duraklat";
        _pauseBtn.Glyph = "\uE769";
        _pauseBtn.Primary = false;
        if (!recording)
        {
            _pausedTotal = TimeSpan.Zero;
            _pauseStart = null;
        }
        _startStop.Text = recording ? "Kaydı durdur" : "Kaydı başlat";
        _startStop.Glyph = recording ? "\uE71A" : "\uE7C8";
        _startStop.Danger = recording;   // kırmızı yalnız kayıt sürerken
        _startStop.Primary = !recording;
        SetSettingsEnabled(!recording);
    }

    // kayıt sürerken kaynak ve biçim ayarları kilitli kalır
    private void SetSettingsEnabled(bool on)
    {
        foreach (var c in new Control[] { _screenPicker, _windowPicker, _refreshBtn, _pickWindowBtn, _regionBtn, _modeScreen, _modeRegion, _modeWindow,
            _fps, _format, _showCursor, _countdown, _showMiniBar })
            c.Enabled = on;
        // The audio controls stay off for GIF even when the other settings are turned back on.
        _systemAudio.Enabled = on && _format.SelectedIndex != 1;
        _mic.Enabled = on && _format.SelectedIndex != 1;
    }

    private void OnRecorderError(string msg)
    {
        // During a recording the error becomes a note that the timer shows; after a deliberate
        // stop it is dropped; when idle it is shown as an error and the buttons are reset.
        if (_recorder.IsRecording)
            _recordingNote = msg;
        else if (_recorder.IsStopping || _finishTask != null)
        { /* bilerek durdurmada gelen hatalar gösterilmiyor */ }
        else
        {
            SetStatus("Hata:", msg, DarkUi.Red);
            SetButton(false);
        }
    }

    private async Task ToggleAsync()
    {
        // The checks run in this order so that a second press during the countdown cancels it
        // instead of being ignored as "starting".
        if (CountingDown) { _countdownCts?.Cancel(); return; }  // geri sayımı iptal et
        if (_finishTask != null || _recorder.IsStopping) return;  // kayıt bitince düğme tekrar kullanılabilir
        if (_recorder.IsRecording) { await FinishAsync(); return; }
        // A start already running (ffmpeg dialog, region pick, window restore) makes further
        // presses do nothing.
        if (_starting) return;
        _starting = true;
        // Reset for each attempt; FormClosing sets it to abort an attempt that is waiting for a
        // pick.
        _startCancelled = false;
        SetSettingsEnabled(false);
        try
        {
            await StartRecordingAsync();
        }
        finally
        {
            // Settings come back only if nothing started and nothing is finishing; a running
            // recording keeps them locked through SetButton.
            _starting = false;
            // başlayamadıysa ayarlar yeniden açılsın
            if (!IsDisposed && !_recorder.IsRecording && !_recorder.IsStopping && _finishTask == null)
                SetSettingsEnabled(true);
        }
    }

    private async Task StartRecordingAsync()
    {
        // An unset or missing ffmpeg path asks the user for the executable; cancelling the dialog
        // ends the attempt quietly.
        if (_ffmpegPath == null || !File.Exists(_ffmpegPath))
        {
            MessageBox.Show(this,
                "Kayıt için ffmpeg gerekiyor. Yüklü değilse https://ffmpeg.org adresinden indirin, ardından aşağıdaki pencerede ffmpeg.exe dosyasını seçin.",
                "Welmetia: ffmpeg gerekli");
            using var dlg = new System.Windows.Forms.OpenFileDialog { Title = "ffmpeg.exe seçin", Filter = "ffmpeg.exe|ffmpeg.exe|Tüm dosyalar|*.*" };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            _ffmpegPath = dlg.FileName;
        }

        // Repeated after each wait, because the panel may have closed during the dialog, pick,
        // delay or countdown.
        if (IsDisposed || _startCancelled) return;

        WindowInfo? window = null;
        if (_mode == Mode.Window)
        {
            window = _windowPicker.SelectedItem as WindowInfo;
            if (window == null) { SetStatus("Durum:", "Önce kaydedilecek uygulamayı seçin.", DarkUi.Red); return; }
            if (!WindowCapture.IsAlive(window.Handle))
            {
                SetStatus("Durum:", "Seçilen pencere kapanmış. Listeyi yenileyip tekrar seçin.", DarkUi.Red);
                RefreshWindows();
                return;
            }
            // A minimized window is restored and given 400 ms before recording.
            if (WindowCapture.IsMinimized(window.Handle))
            {
                // küçültülmüş pencere önce geri yüklenir
                WindowCapture.Restore(window.Handle);
                await Task.Delay(400);
                if (IsDisposed || _startCancelled) return;
            }
        }
        else if (_mode == Mode.Region && _region == null)
        {
            // Region mode with no region yet opens the picker; a cancelled or too-small pick ends
            // the attempt.
            if (!PickRegion()) return;
        }

        if (IsDisposed || _startCancelled) return;
        // Mode and region are copied here, and the rest of the method uses these copies.
        var mode = _mode;
        var region = _region;
        if (mode == Mode.Region && region == null) return;

        Rectangle screenBounds = Rectangle.Empty;
        if (window == null && mode == Mode.Screen)
        {
            int selIndex = _screenPicker.SelectedIndex;
            var chosen = selIndex >= 0 && selIndex < _screens.Length ? _screens[selIndex] : null;
            Screen[] current;
            try { current = Screen.AllScreens; } catch { current = Array.Empty<Screen>(); }
            // The screen must still match by device name and bounds. Example: a resolution change
            // from 1920x1080 to 2560x1440 changes Bounds, so the list is refreshed and the start
            // is abandoned.
            var s = chosen == null ? null : current.FirstOrDefault(scr => scr.DeviceName == chosen.DeviceName && scr.Bounds == chosen.Bounds);
            if (s == null)
            {
                RefreshScreens();
                SetStatus("Durum:", "Ekran düzeni değişmiş; liste yenilendi. Ekranı kontrol edip yeniden başlatın.", DarkUi.Red);
                return;
            }
            screenBounds = s.Bounds;
        }

        // Index 2 and any unexpected index fall to 24 fps.
        int fps = _fps.SelectedIndex switch { 0 => 10, 1 => 15, 3 => 30, 4 => 60, _ => 24 };
        bool gif = _format.SelectedIndex == 1;
        // Passes the cursor option, system audio (never for GIF) and the microphone id (null for
        // GIF or "Mikrofon yok"), plus the GIF flag.
        var opts = new ScreenRecorder.Options(_showCursor.Checked,
            !gif && _systemAudio.Checked, gif ? null : (_mic.SelectedItem as MicItem)?.Id, gif);

        string folder;
        try
        {
            // Output goes into a subfolder of the user's Videos folder; if that can't be created,
            // the temp folder is used.
            folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Welmetia Kayıtları");
            Directory.CreateDirectory(folder);
        }
        catch { folder = Path.GetTempPath(); }
        _outputPath = Path.Combine(folder, $"welmetia-kayit-{DateTime.Now:yyyyMMdd-HHmmss}{(gif ? ".gif" : ".mp4")}");

        if (_countdown.Checked)
        {
            // sayaç, kaydedilecek alanın üzerinde gösterilir
            var overlayArea = window != null ? WindowAreaForOverlay(window.Handle)
                            : mode == Mode.Region ? region!.Value
                            : screenBounds;
            if (!await CountdownAsync(overlayArea))
            {
                if (!IsDisposed) SetStatus("Durum:", "Geri sayım iptal edildi.", UiKit.InkSoft);
                return;
            }
            if (IsDisposed || _startCancelled) return;
            // The window is checked again, because it may have closed during the three seconds.
            if (window != null && !WindowCapture.IsAlive(window.Handle))
            {
                SetStatus("Durum:", "Seçilen pencere kapanmış. Listeyi yenileyip tekrar seçin.", DarkUi.Red);
                return;
            }
        }
        if (IsDisposed || _startCancelled) return;

        try
        {
            _recordingNote = null;
            // panel kayda girmesin
            TrySetAffinity(this, WDA_EXCLUDEFROMCAPTURE);
            if (window != null) _recorder.StartWindow(_ffmpegPath, _outputPath, window.Handle, fps, opts);
            else if (mode == Mode.Region) _recorder.Start(_ffmpegPath, _outputPath, region!.Value, fps, opts);
            else _recorder.Start(_ffmpegPath, _outputPath, screenBounds, fps, opts);
            // Set after Start returns, so the time spent launching ffmpeg isn't counted.
            _startedAt = DateTime.Now;
            SetButton(true);
            // The recorder may already have reported an error during Start; in that case the note
            // replaces the hotkey hint.
            SetStatus("Kaydediliyor:", "● 00:00\n" + (_recordingNote ?? HotkeyHint), DarkUi.Red);
            if (_showMiniBar.Checked)
            {
                // Window recordings pass a null area so the overlays follow the window handle
                // instead of a fixed rectangle.
                if (window != null) ShowRecordingAids(null, window.Handle, withFrame: true);
                else if (mode == Mode.Region) ShowRecordingAids(region!.Value, IntPtr.Zero, withFrame: true);
                else ShowRecordingAids(screenBounds, IntPtr.Zero, withFrame: false);
            }
        }
        catch (Exception ex)
        {
            // If the start fails, the panel is made visible to capture again.
            try { TrySetAffinity(this, WDA_NONE); } catch { }
            MessageBox.Show(this, "Kayıt başlatılamadı: " + ex.Message, "Welmetia");
        }
    }

    // pencerenin ekranda görünen alanı; alınamazsa birincil ekran
    private static Rectangle WindowAreaForOverlay(IntPtr hwnd)
    {
        try { return WindowCapture.VisibleBounds(hwnd); }
        catch { return Screen.PrimaryScreen?.Bounds ?? new Rectangle(0, 0, 800, 600); }
    }

    private async Task<bool> CountdownAsync(Rectangle area)
    {
        // Storing the source makes CountingDown true; ToggleAsync, the hotkey and FormClosing
        // cancel through it.
        var cts = new CancellationTokenSource();
        _countdownCts = cts;
        var oldText = _startStop.Text;
        _startStop.Text = "Geri sayımı iptal et";
        _startStop.Invalidate();
        CountdownOverlay? overlay = null;
        try
        {
            overlay = new CountdownOverlay(area);
            overlay.Show();
            // sayaç kayda girmesin
            TrySetAffinity(overlay, WDA_EXCLUDEFROMCAPTURE);
            // Shows 3, 2, 1 for one second each; a cancel during any delay throws
            // OperationCanceledException, which returns false.
            for (int n = 3; n >= 1; n--)
            {
                overlay.Number = n;
                SetStatus("Durum:", $"Kayıt {n} saniye sonra başlıyor…  (iptal: düğmeye ya da Win+Alt+E'ye basın)", UiKit.AccentSoft);
                await Task.Delay(1000, cts.Token);
            }
            overlay.Close();
            overlay.Dispose();
            overlay = null;
            // overlay ekrandan tamamen kalksın
            await Task.Delay(120, cts.Token);
            return true;
        }
        catch (OperationCanceledException) { return false; }
        finally
        {
            if (overlay != null) { try { overlay.Close(); overlay.Dispose(); } catch { } }
            // Cleared in every outcome, so CountingDown turns false even on cancel or error.
            _countdownCts = null;
            cts.Dispose();
            // The button text saved before the countdown is put back; the caller changes it again
            // through SetButton if recording starts.
            if (!IsDisposed) { _startStop.Text = oldText; _startStop.Invalidate(); }
        }
    }

    private Task FinishAsync(string? reason = null)
    {
        // Callers that come in while a finish is running share the same task instead of stopping
        // the recorder twice.
        if (_finishTask != null) return _finishTask;            // zaten sonlandırılıyor
        if (!_recorder.IsRecording && !_recorder.IsStopping) return Task.CompletedTask;
        var task = FinishCoreAsync(reason);
        // If FinishCoreAsync finished synchronously, its finally has already cleared _finishTask.
        // Storing the completed task would leave Working() and ToggleAsync blocked for good.
        _finishTask = task.IsCompleted ? null : task;           // senkron tamamlanırsa birikmesin
        return task;
    }

    private async Task FinishCoreAsync(string? reason)
    {
        try
        {
        // Both buttons stay disabled until StopAsync returns, so nothing can toggle mid-finish.
        _startStop.Enabled = false;
        _pauseBtn.Enabled = false;
        // Overlays close before stopping, so the stop sequence never waits on them.
        HideRecordingAids();
        SetStatus("Durum:", "Kayıt tamamlanıyor…", UiKit.InkSoft);
        string note;
        try { note = await _recorder.StopAsync(); }
        catch (Exception ex) { note = "Kayıt sonlandırılırken hata oluştu: " + ex.Message; }
        // If the panel closed during the stop, the UI isn't touched.
        if (IsDisposed) return;
        try { TrySetAffinity(this, WDA_NONE); } catch { }
        _startStop.Enabled = true;
        _pauseBtn.Enabled = true;
        SetButton(false);
        _recordingNote = null;

        // The stop reason and the recorder's note are joined line by line; empty parts are left
        // out.
        var parts = new[] { reason, note }.Where(x => !string.IsNullOrEmpty(x));
        var info = string.Join("\n", parts);
        bool hasInfo = info.Length > 0;

        // Counts as saved only if the output file exists and isn't empty.
        if (_outputPath != null && File.Exists(_outputPath) && new FileInfo(_outputPath).Length > 0)
        {
            // Passing the path makes the status line clickable; the colour is orange when there's
            // extra information.
            SetStatus("Kaydedildi:", _outputPath + (hasInfo ? "\n" + info : ""), hasInfo ? DarkUi.Orange : UiKit.AccentSoft, _outputPath);
            var msg = "Kayıt kaydedildi:\n" + _outputPath + "\n" + (hasInfo ? "\n" + info + "\n" : "")
                      + "\nKlasörü açmak ister misiniz?";
            if (MessageBox.Show(this, msg, "Welmetia", MessageBoxButtons.YesNo) == DialogResult.Yes) OpenSavedFolder();
        }
        else
        {
            var msg = hasInfo ? info : "Kayıt oluşturulamadı (ffmpeg hata vermiş olabilir).";
            var err = _recorder.LastFfmpegError;
            // The last ffmpeg error is added unless the message already contains it.
            if (err.Length > 0 && !msg.Contains(err)) msg += "\nffmpeg: " + err;
            SetStatus("Durum:", msg, DarkUi.Red);
            // A message box appears only when there is a reason, meaning the recording stopped on
            // its own; a stop the user asked for shows only the status line.
            if (reason != null) MessageBox.Show(this, msg, "Welmetia");
        }
        }
        catch (Exception ex)
        {
            // çağıranların bir kısmı sonucu beklemiyor — buradan kaçan bir hata uygulamayı çökertebilir
            if (!IsDisposed) SetStatus("Hata:", "Kayıt sonlandırılamadı: " + ex.Message, DarkUi.Red);
        }
        finally
        {
            // Cleared in every outcome, so after a failure the button can start a new recording.
            _finishTask = null;
        }
    }
}
