/*
 * Flips mute on every active capture endpoint through NAudio's Core Audio wrappers, and keeps a
 * remembered state that an on-screen indicator and event subscribers follow. Toggle reads the
 * current state from the default communications endpoint, or the first active one, writes the
 * inverse to all endpoints, then records it through SetLast, which shows or hides the indicator
 * and notifies listeners. A one-second WinForms timer polls the state only while the indicator is
 * enabled or someone is subscribed, so outside changes are picked up too. Preferences load lazily
 * from a JSON file under AppData on first use and are saved after each setter.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using NAudio.CoreAudioApi;

namespace Welmetia;

/// <summary>
/// Microphone mute: flips Mute on every active capture endpoint at once, so a Global Hotkeys binding
/// on one key gives a single-key toggle without reaching for the taskbar. Endpoint-level mute (as
/// opposed to WASAPI exclusive hogging) is what Discord/Zoom/Teams react to, so it works in practice
/// even though muting the endpoint isn't a kernel-level guarantee that no app can still read the mic.
/// </summary>
public static class MicMute
{
    // Segoe Fluent Icons glyphs — the mic pair ships with Windows 11 ("classic" Segoe UI also has them).
    private const string GlyphMic = "\uE720";
    private const string GlyphMicOff = "\uEC54";

    /// <summary>
    /// Indexed by the Corner preference (0 to 3), so the order must match the corner mapping in
    /// IndicatorLocation.
    /// </summary>
    internal static readonly string[] CornerNames = { "Sağ üst", "Sağ alt", "Sol üst", "Sol alt" };

    private static readonly string PrefsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Welmetia", "micmute.json");

    /// <summary>
    /// Loaded lazily by EnsurePrefs; every reader calls that first, which is why later code
    /// dereferences it with the null-forgiving operator.
    /// </summary>
    private static MicMutePrefs? _prefs;
    private static bool _initialized;
    private static bool? _last;                                    // null = unknown (no capture device)
    private static System.Windows.Forms.Timer? _poll;
    private static PillWindow? _indicator;
    private static PillWindow? _toast;
    private static System.Windows.Forms.Timer? _toastTimer;
    private static long _toastStart;
    private static Action<bool>? _stateChanged;
    private static string? _pollError;                             // last poll failure logged; null after a good poll

    /// <summary>Fires with the current state whenever it changes (hotkey-driven toggles included).</summary>
    public static event Action<bool> StateChanged
    {
        // Each subscribe or unsubscribe re-evaluates polling, so the timer starts when the first
        // listener arrives and stops when the last leaves, unless the indicator still needs it.
        add { _stateChanged += value; UpdatePolling(); }
        remove { _stateChanged -= value; UpdatePolling(); }
    }

    /// <summary>Safe to call more than once. Seeds the known state but stays silent about the
    /// initial tick — this also runs at app start, where a missing/unplugged capture endpoint
    /// would otherwise toast a spurious "couldn't reach" before the user has touched anything.</summary>
    public static void Initialize()
    {
        // Set before the work runs, so a failure inside the try still counts as initialized and is
        // not retried on the next call.
        if (_initialized) return;
        _initialized = true;
        try
        {
            EnsurePrefs();
            // Assigned directly rather than through SetLast, so no subscriber is notified and no
            // toast shows for the starting state.
            _last = ReadState();
            UpdatePolling();
            UpdateIndicator();
        }
        catch (Exception ex) { ErrorLog.Write(ex, "mikrofon sessize al: başlatma"); }
    }

    public static bool? IsMuted()
    {
        // Returns null both when no capture device exists and when reading throws, so callers
        // cannot tell the two apart.
        try { return ReadState(); }
        catch (Exception ex) { ErrorLog.Write(ex, "mikrofon durumu"); return null; }
    }

    /// <summary>Toggles every active capture endpoint and returns the new state (true = muted).
    /// When no endpoint could be set, returns the unchanged state.</summary>
    public static bool Toggle()
    {
        try
        {
            EnsurePrefs();
            // A single enumerator serves both the device list and the default-endpoint read, and
            // is disposed when the method exits.
            using var en = new MMDeviceEnumerator();
            var devices = ActiveDevices(en);
            try
            {
                if (devices.Count == 0)
                {
                    ShowToast(GlyphMicOff, "Mikrofon bulunamadı", DarkUi.Orange);
                    // Records the unknown state, which hides the indicator and, if the state was
                    // previously known, notifies subscribers with false.
                    SetLast(null);
                    return false;
                }

                // Mute state comes from the default (communications) endpoint — that's what Discord,
                // Teams, Zoom and friends key off; the first active device is the fallback.
                bool curr = ReadDefaultMuted(en) ?? ReadMuted(devices[0]) ?? false;
                bool muted = !curr;
                // Counts endpoints that accepted the new mute value; one device failing does not
                // stop the others from being set.
                int set = 0;
                foreach (var d in devices)
                {
                    try { d.AudioEndpointVolume.Mute = muted; set++; }
                    catch (Exception ex) { ErrorLog.Write(ex, "mikrofon sessize al: aygıt"); }
                }
                // Only when every endpoint refused is the attempt treated as failed, and the
                // remembered state is left as it was.
                if (set == 0)
                {
                    ShowToast(GlyphMicOff, "Mikrofon ayarlanamadı", DarkUi.Orange);
                    return curr;
                }
                // Updated before the toast and sound, so the indicator and subscribers change even
                // if the feedback that follows fails.
                SetLast(muted);
                ShowToast(muted ? GlyphMicOff : GlyphMic, muted ? "Mikrofon kapalı" : "Mikrofon açık",
                    muted ? DarkUi.Red : DarkUi.Green);
                // Sound errors are swallowed, so a missing audio output never turns a successful
                // toggle into the error path below.
                if (_prefs!.Sound)
                {
                    try { (muted ? System.Media.SystemSounds.Exclamation : System.Media.SystemSounds.Asterisk).Play(); }
                    catch { }
                }
                return muted;
            }
            finally
            {
                // Release the COM-backed device objects, tolerating failures.
                foreach (var d in devices) Release(d);
            }
        }
        catch (Exception ex)
        {
            ErrorLog.Write(ex, "mikrofon sessize al");
            try { ShowToast(GlyphMicOff, "Mikrofon ayarlanamadı", DarkUi.Orange); } catch { }
            // Falls back to a fresh read so the caller gets the real state after a partial
            // failure, or false if that read fails too.
            return IsMuted() ?? false;
        }
    }

    // ---- prefs (Indicator / Corner / Sound) ---------------------------------------------------

    internal static bool IndicatorEnabled
    {
        get { EnsurePrefs(); return _prefs!.Indicator; }
        // Turning the indicator on or off can start or stop the poll timer, and the pill is shown
        // or hidden at once.
        set { EnsurePrefs(); _prefs!.Indicator = value; SavePrefs(); UpdatePolling(); UpdateIndicator(); }
    }

    internal static int Corner
    {
        get { EnsurePrefs(); return _prefs!.Corner; }
        // Out-of-range values are clamped, so 7 becomes 3 (bottom left) and -2 becomes 0 (top
        // right).
        set { EnsurePrefs(); _prefs!.Corner = Math.Clamp(value, 0, 3); SavePrefs(); UpdateIndicator(); }
    }

    internal static bool SoundEnabled
    {
        get { EnsurePrefs(); return _prefs!.Sound; }
        set { EnsurePrefs(); _prefs!.Sound = value; SavePrefs(); }
    }

    internal static string? DefaultDeviceName()
    {
        try
        {
            using var en = new MMDeviceEnumerator();
            var d = en.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
            try { return d.FriendlyName; } finally { Release(d); }
        }
        catch { return null; }
    }

    internal static int ActiveMicCount()
    {
        try
        {
            using var en = new MMDeviceEnumerator();
            var devices = ActiveDevices(en);
            // Each device is released as soon as it has been counted; only the count leaves the
            // method.
            foreach (var d in devices) Release(d);
            return devices.Count;
        }
        catch { return 0; }
    }

    // ---- internals ----------------------------------------------------------------------------

    private static List<MMDevice> ActiveDevices(MMDeviceEnumerator en)
    {
        var list = new List<MMDevice>();
        // An enumeration failure is logged and yields the devices gathered so far, often none, so
        // callers treat it like "no microphone".
        try
        {
            foreach (var d in en.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
                list.Add(d);
        }
        catch (Exception ex) { ErrorLog.Write(ex, "mikrofon listesi"); }
        return list;
    }

    private static bool? ReadMuted(MMDevice d)
    {
        try { return d.AudioEndpointVolume.Mute; } catch { return null; }
    }

    private static bool? ReadDefaultMuted(MMDeviceEnumerator en)
    {
        MMDevice? d = null;
        // Any failure, including having no default capture endpoint, yields null so callers move
        // on to the first active device.
        try { d = en.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications); return d.AudioEndpointVolume.Mute; }
        catch { return null; }
        finally { Release(d); }
    }

    /// <summary>
    /// Uses the same priority as Toggle: default communications endpoint first, then the first
    /// active endpoint, else null when none exist.
    /// </summary>
    private static bool? ReadState()
    {
        using var en = new MMDeviceEnumerator();
        var def = ReadDefaultMuted(en);
        if (def.HasValue) return def;
        var devices = ActiveDevices(en);
        try { return devices.Count == 0 ? null : ReadMuted(devices[0]); }
        finally { foreach (var d in devices) Release(d); }
    }

    /// <summary>
    /// Tolerates null so finally blocks can release a device that was never obtained.
    /// </summary>
    private static void Release(MMDevice? d)
    {
        if (d == null) return;
        try { (d as IDisposable)?.Dispose(); } catch { }
    }

    private static void UpdatePolling()
    {
        try
        {
            EnsurePrefs();
            // Polling is needed only while the indicator can be shown or some listener wants
            // change notifications.
            bool need = _prefs!.Indicator || _stateChanged != null;
            // The timer is created once and then only enabled or disabled, so its Tick handler is
            // never attached twice.
            if (need && _poll == null)
            {
                _poll = new System.Windows.Forms.Timer { Interval = 1000 };
                _poll.Tick += (_, _) => PollTick();
            }
            if (_poll != null && _poll.Enabled != need) _poll.Enabled = need;
        }
        catch (Exception ex) { ErrorLog.Write(ex, "mikrofon yoklama"); }
    }

    /// <summary>
    /// Runs every second on the UI thread while polling is enabled, picking up mute changes made
    /// outside this class.
    /// </summary>
    private static void PollTick()
    {
        try
        {
            SetLast(ReadState());                                 // notifies subscribers on change
            // The pill is repositioned each tick so it tracks changes to the primary screen's work
            // area.
            if (_indicator != null && !_indicator.IsDisposed && _indicator.Visible)
            {
                _indicator.MoveTo(IndicatorLocation(_indicator.Size));   // follows monitor/taskbar changes
                _indicator.KeepOnTop();
            }
            // Cleared after a good tick, so a recurring failure is logged again if it comes back
            // after recovering.
            _pollError = null;
        }
        catch (Exception ex)
        {
            // A failure is logged once until it changes, not on every tick.
            if (ex.ToString() == _pollError) return;
            _pollError = ex.ToString();
            ErrorLog.Write(ex, "mikrofon yoklama");
        }
    }

    private static void SetLast(bool? state)
    {
        // Repeated reads of the same value are ignored, so the indicator is not redrawn and
        // listeners are not called each second.
        if (_last == state) return;
        _last = state;
        UpdateIndicator();
        var cb = _stateChanged;
        if (cb == null) return;
        // Each handler runs on its own, so one that throws is logged and the rest still receive
        // the state.
        foreach (Action<bool> d in cb.GetInvocationList().Cast<Action<bool>>())
        {
            // Unknown state is reported as false (not muted), because the event carries a plain
            // bool.
            try { d(state ?? false); }
            catch (Exception ex) { ErrorLog.Write(ex, "mikrofon durumu bildirimi"); }
        }
    }

    private static void UpdateIndicator()
    {
        try
        {
            EnsurePrefs();
            // The pill appears only when the preference is on and the mic is known to be muted; an
            // unknown state hides it.
            if (!_prefs!.Indicator || !(_last ?? false))
            {
                if (_indicator != null && !_indicator.IsDisposed && _indicator.Visible) _indicator.Hide();
                return;
            }
            // Rebuilt if it was never created or has been disposed, and its content is set once
            // because it only ever shows the muted state.
            if (_indicator == null || _indicator.IsDisposed)
            {
                _indicator = new PillWindow(0.93);
                _indicator.SetContent(GlyphMicOff, "Mikrofon kapalı", DarkUi.Red, 10f);
            }
            _indicator.MoveTo(IndicatorLocation(_indicator.Size));
            if (!_indicator.Visible) _indicator.Show();
            _indicator.KeepOnTop();
        }
        catch (Exception ex) { ErrorLog.Write(ex, "mikrofon göstergesi"); }
    }

    private static Rectangle WorkArea()
        => Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 720);

    /// <summary>
    /// Corner 0 and 1 sit on the right, 1 and 3 at the bottom, each 16 px in from the work area's
    /// edge. For example, with a 1920×1040 work area, a 160×36 pill and corner 1, the result is
    /// (1744, 988).
    /// </summary>
    private static Point IndicatorLocation(Size size)
    {
        var wa = WorkArea();
        int c = _prefs?.Corner ?? 0;
        bool right = c is 0 or 1, bottom = c is 1 or 3;
        const int m = 16;
        return new Point(right ? wa.Right - size.Width - m : wa.Left + m,
                         bottom ? wa.Bottom - size.Height - m : wa.Top + m);
    }

    // Big, centered confirmation pill — unmistakable, unlike a taskbar flyout or system beep.
    private static void ShowToast(string glyph, string text, Color accent)
    {
        try
        {
            // One toast window is reused, so repeated toggles replace its content rather than
            // stacking new pills.
            if (_toast == null || _toast.IsDisposed) _toast = new PillWindow(0.95);
            _toast.SetContent(glyph, text, accent, 13f);
            var wa = WorkArea();
            _toast.MoveTo(new Point(wa.Left + (wa.Width - _toast.Width) / 2,
                                    wa.Top + (wa.Height - _toast.Height) / 2));
            // Resets any fade left by an earlier toast that was cut short mid-fade.
            _toast.Opacity = 0.95;
            if (!_toast.Visible) _toast.Show();
            _toast.KeepOnTop();
            // Restarting the clock on every call gives a fresh hold period, even when a toast is
            // already fading.
            _toastStart = Environment.TickCount64;
            if (_toastTimer == null)
            {
                _toastTimer = new System.Windows.Forms.Timer { Interval = 30 };
                _toastTimer.Tick += (_, _) => ToastTick();
            }
            _toastTimer.Start();
        }
        catch (Exception ex) { ErrorLog.Write(ex, "mikrofon bildirimi"); }
    }

    /// <summary>
    /// Holds the toast at full opacity for 850 ms, then fades it linearly over 350 ms. At an age of
    /// 1000 ms the opacity is 0.95 × (1 − 150/350) ≈ 0.54, and from 1200 ms on it is hidden.
    /// </summary>
    private static void ToastTick()
    {
        try
        {
            if (_toast == null || _toast.IsDisposed) { _toastTimer?.Stop(); return; }
            long age = Environment.TickCount64 - _toastStart;
            const int readMs = 850, fadeMs = 350;
            const double peak = 0.95;
            if (age < readMs) return;                             // hold at peak
            // Opacity goes back to the peak after hiding, so the next Show does not start out
            // faded.
            if (age >= readMs + fadeMs) { _toastTimer?.Stop(); _toast.Hide(); _toast.Opacity = peak; return; }
            // The 0.02 floor keeps the form from reaching zero opacity before it is hidden.
            _toast.Opacity = Math.Max(0.02, peak * (1.0 - (age - readMs) / (double)fadeMs));
        }
        catch (Exception ex) { _toastTimer?.Stop(); ErrorLog.Write(ex, "mikrofon bildirimi"); }
    }

    private static void EnsurePrefs()
    {
        if (_prefs != null) return;
        // An unreadable or corrupt file is treated as absent, and defaults are used instead.
        try { _prefs = AtomicFile.LoadJson<MicMutePrefs>(PrefsPath); } catch { _prefs = null; }
        _prefs ??= new MicMutePrefs();
        // Values edited by hand in the JSON are brought back into the 0–3 range used for
        // CornerNames.
        _prefs.Corner = Math.Clamp(_prefs.Corner, 0, 3);
    }

    /// <summary>
    /// Save errors are logged and not rethrown, so a settings change still takes effect in memory
    /// for this session.
    /// </summary>
    private static void SavePrefs()
    {
        try
        {
            if (_prefs == null) return;
            AtomicFile.WriteAllText(PrefsPath, JsonSerializer.Serialize(_prefs, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) { ErrorLog.Write(ex, "mikrofon ayarları kaydı"); }
    }

    /// <summary>
    /// Serialized as-is to the preferences JSON. Indicator defaults to on and Sound to off.
    /// </summary>
    internal sealed class MicMutePrefs
    {
        public bool Indicator { get; set; } = true;
        public int Corner { get; set; }                           // 0 TR, 1 BR, 2 TL, 3 BL
        public bool Sound { get; set; }
    }

    // ---- indicator window ---------------------------------------------------------------------

    private sealed class PillWindow : Form
    {
        private string _glyph = "", _text = "";
        private Color _accent = Color.White;
        private float _fontSize = 10f;

        /// <summary>
        /// The starting size is replaced on the first SetContent, which measures the real content.
        /// </summary>
        public PillWindow(double opacity)
        {
            // Scaling is done by hand from ScreenDpi in SetContent, so WinForms autoscale must not
            // resize the window as well.
            AutoScaleMode = AutoScaleMode.None;                    // fixed px size, like the hotkeys overlay
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            ControlBox = false;
            Text = "Welmetia mikrofon";
            TopMost = true;
            BackColor = Color.FromArgb(14, 22, 42);
            Opacity = opacity;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                   | ControlStyles.UserPaint, true);
            Size = new Size(160, 36);
        }

        /// <summary>
        /// The pill never takes focus from the app the user is typing in when it appears.
        /// </summary>
        protected override bool ShowWithoutActivation => true;

        /// <summary>
        /// The extended styles keep the window from activating, hide it from Alt+Tab, and let mouse
        /// input pass through to what lies beneath.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                cp.ExStyle |= 0x08000000 /* WS_EX_NOACTIVATE */ | 0x00000080 /* WS_EX_TOOLWINDOW */ | 0x00080000 /* WS_EX_LAYERED */
                            | 0x00000008 /* WS_EX_TOPMOST */ | 0x00000020 /* WS_EX_TRANSPARENT */;
                return cp;
            }
        }

        protected override void WndProc(ref Message m)
        {
            // Refuses activation on click and reports every point as transparent to hit-testing,
            // so the pill cannot be clicked or dragged.
            if (m.Msg == 0x0021 /* WM_MOUSEACTIVATE */) { m.Result = (IntPtr)3 /* MA_NOACTIVATE */; return; }
            if (m.Msg == 0x0084 /* WM_NCHITTEST */) { m.Result = (IntPtr)(-1 /* HTTRANSPARENT */); return; }
            base.WndProc(ref m);
        }

        /// <summary>
        /// The window is sized to fit the glyph, gap and text, and clipped to a capsule shape whose
        /// corner radius is half its height. At 144 DPI the scale is 1.5, so the left padding is 27
        /// px, the gap 15 px, the right margin 30 px, and 24 px is added to the taller of the two
        /// measured heights.
        /// </summary>
        public void SetContent(string glyph, string text, Color accent, float fontSize)
        {
            _glyph = glyph; _text = text; _accent = accent; _fontSize = fontSize;
            float s = this.ScreenDpi / 96f;
            using var textFont = new Font("Segoe UI Semibold", fontSize);
            using var glyphFont = Glyphs.Font(fontSize + 1);
            var tSize = TextRenderer.MeasureText(text, textFont, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
            var gSize = TextRenderer.MeasureText(glyph, glyphFont, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
            int h = Math.Max(tSize.Height, gSize.Height) + (int)(16 * s);
            int pad = (int)(18 * s), gap = (int)(10 * s);
            int w = pad + gSize.Width + gap + tSize.Width + (int)(20 * s);
            var size = new Size(w, h);
            // Assigning Size only when it changes avoids a resize and relayout while the pill is
            // already on screen.
            if (Size != size) Size = size;
            // The previous Region is disposed only after the new one is assigned, so the window is
            // never left with a disposed region.
            var old = Region;
            using var path = UiKit.RoundedRect(new Rectangle(0, 0, w, h), h / 2);
            Region = new Region(path);
            old?.Dispose();
            Invalidate();
        }

        public void MoveTo(Point p) { if (Location != p) Location = p; }

        /// <summary>
        /// SetWindowPos with these flags changes only the z-order, leaving position, size and focus
        /// untouched.
        /// </summary>
        public void KeepOnTop()
        {
            if (!IsHandleCreated) return;
            const uint flags = 0x0010 | 0x0002 | 0x0001 | 0x0200; // NOACTIVATE|NOMOVE|NOSIZE|NOOWNERZORDER
            // -1 is HWND_TOPMOST. Topmost is re-asserted because other topmost windows can cover
            // the pill.
            // Without user32 (Mono) TopMost alone keeps it up.
            try { SetWindowPos(Handle, new IntPtr(-1), 0, 0, 0, 0, flags); } catch { }
        }

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);

        /// <summary>
        /// Layout repeats SetContent's padding and gap, so the drawn content fits the size computed
        /// there. A dimmed accent outline is drawn one pixel inside the rounded clip.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(BackColor);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            float s = this.ScreenDpi / 96f;
            var body = new Rectangle(0, 0, Width - 1, Height - 1);
            using (var pen = new Pen(DarkTheme.Dim(_accent, BackColor, 110), Math.Max(1f, 1.5f * s)))
            using (var path = UiKit.RoundedRect(new Rectangle(1, 1, Width - 3, Height - 3), (Height - 3) / 2))
                g.DrawPath(pen, path);
            using var textFont = new Font("Segoe UI Semibold", _fontSize);
            using var glyphFont = Glyphs.Font(_fontSize + 1);
            var gFlags = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                       | TextFormatFlags.Left | TextFormatFlags.VerticalCenter;
            var gSize = TextRenderer.MeasureText(g, _glyph, glyphFont, Size.Empty, gFlags);
            int x = (int)(18 * s);
            TextRenderer.DrawText(g, _glyph, glyphFont, new Rectangle(x, 0, gSize.Width + 2, body.Height), _accent, gFlags);
            x += gSize.Width + (int)(10 * s);
            TextRenderer.DrawText(g, _text, textFont, new Rectangle(x, 0, Width - x, body.Height), Color.White, gFlags);
        }
    }
}
