/*
 * Finds, picks and captures top-level Windows desktop windows through user32 and dwmapi calls.
 * ListWindows and ListPickable walk every top-level window with EnumWindows and apply two
 * different filters: one keeps titled windows that would appear as taskbar entries, the other
 * keeps any sizeable, non-click-through window together with its bounds. PickByClick shoots the
 * virtual screen and hands that image and the pickable list to WindowPickOverlay, which highlights
 * the window under the cursor and returns the clicked handle. WindowGrabber captures one window
 * with PrintWindow into reused bitmaps and crops away the shadow margin. Rectangle and cursor
 * calls run inside a PerMonitorDpi scope, so window bounds, grab sizes and cursor positions all
 * share physical pixel coordinates and can be compared directly.
 */
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;

namespace Welmetia;

/// <summary>
/// Pairs a window handle with its title and process name; ToString builds the text shown for it.
/// </summary>
public sealed record WindowInfo(nint Handle, string Title, string ProcessName)
{
    /// <summary>
    /// Titles over 70 characters are cut to 70 plus an ellipsis, and the dash and process name are
    /// added only when a name is known, e.g. "Notepad  —  notepad.exe".
    /// </summary>
    public override string ToString() =>
        (Title.Length > 70 ? Title[..70] + "…" : Title) + (ProcessName.Length > 0 ? "  —  " + ProcessName : "");
}

public static class WindowCapture
{
    /// <summary>
    /// Internal so that WindowGrabber can pass it to PrintWindow.
    /// </summary>
    internal const uint PW_RENDERFULLCONTENT = 2;
    private const int GWL_EXSTYLE = -20;
    private const long WS_EX_TOOLWINDOW = 0x80;
    private const long WS_EX_APPWINDOW = 0x40000;
    private const long WS_EX_TRANSPARENT = 0x20;
    private const uint GW_OWNER = 4;
    private const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
    private const int DWMWA_CLOAKED = 14;
    private const int SW_RESTORE = 9;

    /// <summary>
    /// Callback for EnumWindows; returning true asks the enumeration to continue with the next
    /// window.
    /// </summary>
    private delegate bool EnumWindowsProc(nint hwnd, nint lParam);

    /// <summary>
    /// Field order and int widths must match the Win32 RECT; Right and Bottom are the far edges, so
    /// width is Right minus Left.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc cb, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool IsWindow(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hwnd, int cmd);

    [DllImport("user32.dll")]
    private static extern nint GetWindow(nint hwnd, uint cmd);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr(nint hwnd, int index);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint hwnd, StringBuilder sb, int max);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextLength(nint hwnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint hwnd, StringBuilder sb, int max);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);

    [DllImport("user32.dll")]
    internal static extern bool GetWindowRect(nint hwnd, out RECT rect);

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out Point p);

    [DllImport("user32.dll")]
    internal static extern bool PrintWindow(nint hwnd, nint hdc, uint flags);

    /// <summary>
    /// Two overloads bind the same native function with different out types; the size argument has
    /// to match that type, 4 for an int and Marshal.SizeOf for RECT.
    /// </summary>
    [DllImport("dwmapi.dll", EntryPoint = "DwmGetWindowAttribute")]
    private static extern int DwmGetWindowAttribute(nint hwnd, int attr, out int value, int size);

    [DllImport("dwmapi.dll", EntryPoint = "DwmGetWindowAttribute")]
    private static extern int DwmGetWindowAttribute(nint hwnd, int attr, out RECT value, int size);

    /// <summary>Görev çubuğunda görünen, başlığı olan üst düzey pencereler.</summary>
    public static List<WindowInfo> ListWindows(nint? exclude = null)
    {
        // Titled windows that pass IsUsable, in enumeration order; the optional handle is skipped.
        var list = new List<WindowInfo>();
        // Caches one name per process id, so several windows of the same process query Process
        // only once; a failed lookup is cached as an empty name.
        var processNames = new Dictionary<uint, string>();
        EnumWindows((hwnd, _) =>
        {
            try
            {
                if (exclude.HasValue && hwnd == exclude.Value) return true;
                if (!IsUsable(hwnd)) return true;
                var title = GetTitle(hwnd);
                if (title.Length == 0) return true;
                GetWindowThreadProcessId(hwnd, out var pid);
                if (!processNames.TryGetValue(pid, out var name))
                {
                    try
                    {
                        using var proc = Process.GetProcessById((int)pid);
                        name = proc.ProcessName + ".exe";
                    }
                    catch { name = ""; }
                    processNames[pid] = name;
                }
                list.Add(new WindowInfo(hwnd, title, name));
            }
            catch { }
            return true;
        }, IntPtr.Zero);
        return list;
    }

    /// <summary>
    /// A window qualifies only if it is visible, not a tool window, either unowned or marked as an
    /// app window, not cloaked by DWM, and not a desktop or taskbar shell class.
    /// </summary>
    private static bool IsUsable(nint hwnd)
    {
        if (!IsWindowVisible(hwnd)) return false;
        // The extended style is widened to long so it can be masked with the long constants.
        var exStyle = ((IntPtr)GetWindowLongPtr(hwnd, GWL_EXSTYLE)).ToInt64();
        if ((exStyle & WS_EX_TOOLWINDOW) != 0) return false;
        if (GetWindow(hwnd, GW_OWNER) != IntPtr.Zero && (exStyle & WS_EX_APPWINDOW) == 0) return false;
        // A nonzero result means the attribute query failed, and then the window is not treated as
        // cloaked.
        if (DwmGetWindowAttribute(hwnd, DWMWA_CLOAKED, out int cloaked, 4) == 0 && cloaked != 0) return false;
        var cls = GetClass(hwnd);
        if (cls is "Progman" or "WorkerW" or "Shell_TrayWnd" or "Shell_SecondaryTrayWnd") return false;
        return true;
    }

    public static bool IsAlive(nint hwnd) => IsWindow(hwnd);

    public static bool IsMinimized(nint hwnd) => IsIconic(hwnd);

    public static void Restore(nint hwnd)
    {
        // Only minimized windows are restored, so a normal or maximized window keeps its state.
        if (IsIconic(hwnd)) ShowWindow(hwnd, SW_RESTORE);
    }

    /// <summary>Gölgesiz, görünen pencere sınırları (fiziksel piksel).</summary>
    public static Rectangle VisibleBounds(nint hwnd)
    {
        // The DPI scope makes the rectangle come back in physical pixels whatever the process's
        // own DPI awareness is.
        using (PerMonitorDpi.Enter())
        {
            // The extended frame bounds leave out the drop shadow; when the query fails or gives
            // zero width, the plain window rectangle, shadow margin included, is returned instead.
            if (DwmGetWindowAttribute(hwnd, DWMWA_EXTENDED_FRAME_BOUNDS, out RECT r, Marshal.SizeOf<RECT>()) == 0
                && r.Right > r.Left)
                return Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
            GetWindowRect(hwnd, out r);
            return Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
        }
    }

    public static Bitmap? CaptureOnce(nint hwnd)
    {
        // Grab returns a bitmap owned by the grabber, which is disposed at the end of this method,
        // so the caller receives a clone.
        using var grabber = new WindowGrabber(hwnd);
        var bmp = grabber.Grab();
        return bmp is null ? null : (Bitmap)bmp.Clone();
    }

    internal static List<(nint Hwnd, Rectangle Bounds)> ListPickable()
    {
        // Unlike ListWindows, untitled and owned windows are kept, while minimized, click-through,
        // cloaked, shell and tiny windows are dropped; the overlay takes the first entry
        // containing the cursor, so list order decides which of two overlapping windows wins.
        var list = new List<(nint Hwnd, Rectangle Bounds)>();
        EnumWindows((hwnd, _) =>
        {
            try
            {
                if (!IsWindowVisible(hwnd) || IsIconic(hwnd)) return true;
                var exStyle = ((IntPtr)GetWindowLongPtr(hwnd, GWL_EXSTYLE)).ToInt64();
                if ((exStyle & WS_EX_TRANSPARENT) != 0) return true;
                if ((exStyle & WS_EX_TOOLWINDOW) != 0 && (exStyle & WS_EX_APPWINDOW) == 0) return true;
                if (DwmGetWindowAttribute(hwnd, DWMWA_CLOAKED, out int cloaked, 4) == 0 && cloaked != 0) return true;
                var cls = GetClass(hwnd);
                if (cls is "Progman" or "WorkerW" or "Shell_TrayWnd" or "Shell_SecondaryTrayWnd") return true;
                var bounds = VisibleBounds(hwnd);
                // Windows under 8 pixels in either direction are left out as too small to click.
                if (bounds.Width < 8 || bounds.Height < 8) return true;
                list.Add((hwnd, bounds));
            }
            catch { }
            return true;
        }, IntPtr.Zero);
        return list;
    }

    /// <summary>Ekranı karartıp kullanıcının tıkladığı pencereyi döndürür; vazgeçilirse sıfır.</summary>
    public static nint PickByClick()
    {
        // The window list and the screenshot are taken before the overlay exists, so the overlay
        // never appears in either; the shot is disposed after the dialog closes.
        var windows = ListPickable();
        using var shot = ScreenPick.CaptureVirtualScreen();
        using var overlay = new WindowPickOverlay(shot, windows);
        return overlay.ShowDialog() == DialogResult.OK ? overlay.Picked : IntPtr.Zero;
    }

    public static WindowInfo Describe(nint hwnd)
    {
        // An empty process name is kept when the process lookup throws, and an untitled window
        // gets a fixed placeholder title.
        var processName = "";
        try
        {
            GetWindowThreadProcessId(hwnd, out var pid);
            using var proc = Process.GetProcessById((int)pid);
            processName = proc.ProcessName + ".exe";
        }
        catch { }
        var title = GetTitle(hwnd);
        return new WindowInfo(hwnd, title.Length > 0 ? title : "(adsız pencere)", processName);
    }

    internal static string TitleOf(nint hwnd) => GetTitle(hwnd);

    private static string GetTitle(nint hwnd)
    {
        // A zero or negative length returns an empty string without reading the text.
        var len = GetWindowTextLength(hwnd);
        if (len <= 0) return "";
        // One extra character of capacity leaves room for the terminating null the native call
        // writes.
        var sb = new StringBuilder(len + 1);
        GetWindowText(hwnd, sb, sb.Capacity);
        // Trimming makes a whitespace-only title empty, which ListWindows then skips.
        return sb.ToString().Trim();
    }

    private static string GetClass(nint hwnd)
    {
        var sb = new StringBuilder(256);
        GetClassName(hwnd, sb, sb.Capacity);
        return sb.ToString();
    }

    public static bool GetPhysicalCursorPos(out Point p)
    {
        // Runs in the same DPI scope as VisibleBounds, so the overlay can test the cursor against
        // window bounds without converting coordinates.
        using (PerMonitorDpi.Enter())
            return GetCursorPos(out p);
    }

    /// <summary>İş parçacığını geçici olarak monitör başına DPI farkındalığına alır; Dispose eskisine döndürür.</summary>
    internal sealed class PerMonitorDpi : IDisposable
    {
        /// <summary>
        /// Passed as the per-monitor-v2 awareness context handle.
        /// </summary>
        private static readonly nint PerMonitorV2 = new IntPtr(-4);
        /// <summary>
        /// Shared by every scope: once the entry point is found missing, later Enter calls skip the
        /// native call entirely.
        /// </summary>
        private static bool _unsupported;
        /// <summary>
        /// Previous context returned by the native call; zero means there is nothing to restore.
        /// </summary>
        private nint _old;

        [DllImport("user32.dll")]
        private static extern nint SetThreadDpiAwarenessContext(nint context);

        public static PerMonitorDpi Enter()
        {
            var scope = new PerMonitorDpi();
            if (_unsupported) return scope;
            try { scope._old = SetThreadDpiAwarenessContext(PerMonitorV2); }
            catch (EntryPointNotFoundException) { _unsupported = true; }
            catch { }
            return scope;
        }

        public void Dispose()
        {
            // _old is cleared after restoring, so a second Dispose does nothing.
            if (_old == IntPtr.Zero) return;
            try { SetThreadDpiAwarenessContext(_old); } catch { }
            _old = IntPtr.Zero;
        }
    }
}

/// <summary>Bir pencereyi tekrar tekrar yakalar; bit eşlemleri yeniden kullanır.</summary>
public sealed class WindowGrabber : IDisposable
{
    /// <summary>
    /// Owns both bitmaps; each is reallocated only when the needed size changes, so repeated grabs
    /// of a steady window allocate nothing.
    /// </summary>
    private readonly nint _hwnd;
    private Bitmap? _full;
    private Bitmap? _visible;

    public WindowGrabber(nint hwnd)
    {
        _hwnd = hwnd;
    }

    /// <summary>Pencerenin görünen kısmı; dönen bit eşlem bu nesneye aittir.</summary>
    public Bitmap? Grab()
    {
        // Returns null when the window is gone or minimized, its rectangle cannot be read, it is
        // under 2 pixels, or PrintWindow fails; the bitmap returned is overwritten by the next
        // Grab and disposed with the grabber.
        if (!WindowCapture.IsAlive(_hwnd) || WindowCapture.IsMinimized(_hwnd)) return null;
        // GetWindowRect and VisibleBounds must both give physical pixels, or the crop offsets
        // below would be scaled wrongly.
        using var dpi = WindowCapture.PerMonitorDpi.Enter();
        if (!WindowCapture.GetWindowRect(_hwnd, out var rect)) return null;
        var width = rect.Right - rect.Left;
        var height = rect.Bottom - rect.Top;
        if (width < 2 || height < 2) return null;

        if (_full is null || _full.Width != width || _full.Height != height)
        {
            _full?.Dispose();
            _full = new Bitmap(width, height, PixelFormat.Format24bppRgb);
        }

        bool printed;
        using (var g = Graphics.FromImage(_full))
        {
            // The device context is released in finally before the Graphics is disposed, since the
            // Graphics cannot be drawn on while the context is held.
            var hdc = g.GetHdc();
            try { printed = WindowCapture.PrintWindow(_hwnd, hdc, WindowCapture.PW_RENDERFULLCONTENT); }
            finally { g.ReleaseHdc(hdc); }
        }
        if (!printed) return null;

        var visible = WindowCapture.VisibleBounds(_hwnd);
        // The crop is the visible bounds moved into bitmap coordinates; e.g. a rect of
        // (100,100)-(900,700) with visible bounds (107,100)-(893,693) gives a crop of (7,0) sized
        // 786 × 593.
        var crop = new Rectangle(visible.Left - rect.Left, visible.Top - rect.Top, visible.Width, visible.Height);
        crop.Intersect(new Rectangle(0, 0, width, height));
        // A crop that is empty or under 2 pixels after clamping falls back to the whole captured
        // bitmap.
        if (crop.Width < 2 || crop.Height < 2) crop = new Rectangle(0, 0, width, height);
        // When nothing needs trimming the full bitmap itself is returned, without a copy.
        if (crop.X == 0 && crop.Y == 0 && crop.Width == width && crop.Height == height) return _full;

        if (_visible is null || _visible.Width != crop.Width || _visible.Height != crop.Height)
        {
            _visible?.Dispose();
            _visible = new Bitmap(crop.Width, crop.Height, PixelFormat.Format24bppRgb);
        }
        using (var g = Graphics.FromImage(_visible))
            g.DrawImage(_full, new Rectangle(0, 0, crop.Width, crop.Height), crop, GraphicsUnit.Pixel);
        return _visible;
    }

    public void Dispose()
    {
        _full?.Dispose();
        _visible?.Dispose();
    }
}

/// <summary>Karartılmış ekran görüntüsü üstünde imlecin altındaki pencereyi vurgular; tıklanan pencere seçilir.</summary>
internal sealed class WindowPickOverlay : Form
{
    /// <summary>
    /// Hint text drawn at the top of the primary screen.
    /// </summary>
    private const string Hint = "Yakalamak istediğiniz pencereye tıklayın  ·  Esc: vazgeç";

    private readonly Bitmap _shot;
    private readonly List<(nint Hwnd, Rectangle Bounds)> _windows;
    /// <summary>
    /// Virtual screen bounds, whose origin is negative when a monitor sits left of or above the
    /// primary one.
    /// </summary>
    private readonly Rectangle _virtual;
    /// <summary>
    /// Index into _windows of the highlighted window, or -1 when the cursor is over none.
    /// </summary>
    private int _hover = -1;
    private string _hoverTitle = "";
    // Where the last label was drawn; it can be wider than its window.
    private Rectangle _labelBox;

    /// <summary>
    /// Stays zero unless a left click on a listed window closes the dialog with OK.
    /// </summary>
    public nint Picked { get; private set; }

    public WindowPickOverlay(Bitmap shot, List<(nint Hwnd, Rectangle Bounds)> windows)
    {
        _shot = shot;
        _windows = windows;
        _virtual = SystemInformation.VirtualScreen;
        // Scaling is turned off so the form keeps the virtual screen bounds it is given.
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        Bounds = _virtual;
        TopMost = true;
        ShowInTaskbar = false;
        Cursor = Cursors.Hand;
        // Key preview lets Escape reach the form's handler whatever control has focus.
        KeyPreview = true;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape) DialogResult = DialogResult.Cancel;
        };
        // Computing the hover once on show highlights the window under the cursor before the mouse
        // first moves.
        Shown += (_, _) => UpdateHover();
    }

    /// <summary>
    /// Converts screen pixels to client pixels; e.g. with the virtual origin at X -1920, a window
    /// at X -1800 lands at client X 120.
    /// </summary>
    private Rectangle ToClient(Rectangle screen) =>
        new(screen.X - _virtual.X, screen.Y - _virtual.Y, screen.Width, screen.Height);

    private void UpdateHover()
    {
        // The cursor is read in physical screen pixels, the same space as the window bounds.
        if (!WindowCapture.GetPhysicalCursorPos(out var p)) return;
        var index = _windows.FindIndex(w => w.Bounds.Contains(p));
        // Unchanged hover returns early, so ordinary mouse movement causes no repaint.
        if (index == _hover) return;
        var previous = _hover;
        _hover = index;
        // The title is read again on each hover change rather than stored in the list.
        _hoverTitle = index >= 0 ? WindowCapture.TitleOf(_windows[index].Hwnd) : "";
        // Areas are inflated 8 pixels sideways and 40 vertically to include the border pen and a
        // label placed above the window; the old label box is repainted too because it may be
        // wider than its window.
        if (previous >= 0) Invalidate(Rectangle.Inflate(ToClient(_windows[previous].Bounds), 8, 40));
        Invalidate(_labelBox);
        if (index >= 0) Invalidate(Rectangle.Inflate(ToClient(_windows[index].Bounds), 8, 40));
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        UpdateHover();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button == MouseButtons.Right)
        {
            DialogResult = DialogResult.Cancel;
            return;
        }
        if (e.Button != MouseButtons.Left) return;
        // The hover is refreshed before use, so the click acts on the window under the current
        // cursor position.
        UpdateHover();
        // A click outside every listed window is ignored and the overlay stays open.
        if (_hover < 0) return;
        Picked = _windows[_hover].Hwnd;
        DialogResult = DialogResult.OK;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // Only the clipped area of the screenshot is copied, at matching client and image
        // coordinates.
        g.DrawImage(_shot, e.ClipRectangle, e.ClipRectangle, GraphicsUnit.Pixel);
        var hover = _hover >= 0 ? ToClient(_windows[_hover].Bounds) : Rectangle.Empty;

        using (var dim = new SolidBrush(Color.FromArgb(110, 0, 0, 0)))
        using (var region = new Region(ClientRectangle))
        {
            // The hovered window is cut out of the dim region, so it alone shows at full
            // brightness.
            if (!hover.IsEmpty) region.Exclude(hover);
            g.FillRegion(dim, region);
        }

        if (!hover.IsEmpty)
        {
            using var pen = new Pen(ScreenshotForm.AccentPink, 4f);
            // Insetting by half the 4-pixel pen keeps the whole stroke inside the window's bounds.
            g.DrawRectangle(pen, Rectangle.Inflate(hover, -2, -2));
            var label = _hoverTitle.Length > 60 ? _hoverTitle[..60] + "…" : _hoverTitle;
            label = (label.Length > 0 ? label + "  ·  " : "") + $"{hover.Width} × {hover.Height}";
            using var font = new Font("Segoe UI Semibold", 10f);
            var size = TextRenderer.MeasureText(label, font);
            // The label sits 8 pixels above the window; e.g. with hover.Y 10 and a text height of
            // 20, the box would reach past the window top, so it moves inside to Y 14.
            var box = new Rectangle(hover.X, Math.Max(0, hover.Y - size.Height - 8), size.Width + 12, size.Height + 4);
            if (box.Y < 0 || box.Bottom > hover.Y) box.Y = Math.Max(0, hover.Y + 4);
            // Remembered so the next hover change can repaint the spot where this label was drawn.
            _labelBox = box;
            using (var bg = new SolidBrush(Color.FromArgb(220, 10, 16, 32)))
                g.FillRectangle(bg, box);
            TextRenderer.DrawText(g, label, font, box, Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }

        using var hintFont = new Font("Segoe UI Semibold", 13f);
        var hintSize = TextRenderer.MeasureText(Hint, hintFont);
        // The hint is centered on the primary screen 40 pixels below its top, shifted into client
        // coordinates; without a primary screen the client rectangle is used.
        var screen = Screen.PrimaryScreen?.Bounds ?? ClientRectangle;
        var pill = new Rectangle(screen.X - _virtual.X + (screen.Width - hintSize.Width) / 2 - 16,
            screen.Y - _virtual.Y + 40, hintSize.Width + 32, hintSize.Height + 16);
        using (var pillBrush = new SolidBrush(Color.FromArgb(230, 10, 16, 32)))
            UiKit.FillRounded(g, pill, 10, pillBrush);
        TextRenderer.DrawText(g, Hint, hintFont, pill, Color.White,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}
