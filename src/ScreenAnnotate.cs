using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Welmetia;

/// <summary>
/// Ekrana çizim ve büyüteç oturumları: aynı anda tek oturum; oturum boyunca ekran seçimi kapısını tutar.
/// </summary>
internal static class ScreenAnnotate
{
    /// <summary>Açık oturumun penceresi; yoksa null.</summary>
    internal static ScreenAnnotateOverlay? Current { get; private set; }

    public static bool IsActive => Current != null;

    /// <summary>Başlayan her oturum kapanınca bir kez.</summary>
    public static event Action? Ended;

    public static bool StartDraw() => Start(zoom: false);

    public static bool StartZoom() => Start(zoom: true);

    public static void ToggleDraw() { if (Current != null) Current.Close(); else StartDraw(); }

    public static void ToggleZoom() { if (Current != null) Current.Close(); else StartZoom(); }

    /// <summary>
    /// False when a session is already open or another capture holds the gate. If the overlay
    /// cannot be built the gate is released and the error goes to the caller; no Ended follows.
    /// </summary>
    private static bool Start(bool zoom)
    {
        if (Current != null || !CaptureGate.TryEnter()) return false;
        ScreenAnnotateOverlay? f = null;
        try
        {
            f = new ScreenAnnotateOverlay(zoom);
            Current = f;
            f.Show();
            f.Activate();
        }
        catch
        {
            Current = null;
            f?.Dispose();
            CaptureGate.Exit();
            throw;
        }
        f.FormClosed += (_, _) =>
        {
            Current = null;
            CaptureGate.Exit();
            Ended?.Invoke();
        };
        return true;
    }
}

/// <summary>
/// İmlecin bulunduğu ekranı kaplayan çizim/büyüteç penceresi. Çizimler görüntü koordinatlarında
/// Annot kayıtlarıdır ve AnnotateForm.DrawAnnot ile çizilir; kalınlık her kaydın yanında tutulan
/// genişlik tabanıyla verilir (StrokeFor(taban) = kalınlık).
/// Canlı mod (masaüstü altta görünür) katmanlı pencere ister: masaüstü birleştirme yoksa ekran
/// dondurulmuş olarak açılır ve öyle kalır.
/// </summary>
internal sealed class ScreenAnnotateOverlay : Form
{
    private static readonly Dictionary<Keys, Color> Colors = new()
    {
        [Keys.R] = Color.FromArgb(239, 68, 68),
        [Keys.G] = Color.FromArgb(34, 197, 94),
        [Keys.B] = Color.FromArgb(59, 130, 246),
        [Keys.Y] = Color.FromArgb(250, 204, 21),
        [Keys.O] = Color.FromArgb(249, 115, 22),
        [Keys.P] = Color.FromArgb(236, 72, 153),
        [Keys.K] = Color.Black,
        [Keys.W] = Color.White
    };

    private readonly bool _zoomMode;
    /// <summary>Per-pixel alpha window (Windows with desktop composition): live mode is possible.</summary>
    private readonly bool _layered;
    private readonly Bitmap _frame;
    /// <summary>The still screen under the drawings; null in live mode.</summary>
    private Bitmap? _frozen;
    private Color? _board;

    private List<(Annot A, int W)> _items = new();
    private readonly Stack<List<(Annot A, int W)>> _undo = new(), _redo = new();
    private Color _color = Colors[Keys.R];
    private int _thick = 5;
    private bool _highlight, _arrowNext, _textArmed;

    private List<Point>? _pts;
    private Point _start;
    private Keys _mods;
    private Point? _textAt;
    private string _text = "";

    /// <summary>Magnification (1 when drawing); the view shows the image from _origin on.</summary>
    internal float Zoom { get; private set; } = 1f;
    private PointF _origin;

    private string? _toast;
    private readonly System.Windows.Forms.Timer _toastTimer = new() { Interval = 2500 };

    public ScreenAnnotateOverlay(bool zoom)
    {
        _zoomMode = zoom;
        _layered = !zoom && CompositionEnabled();
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        Bounds = Screen.FromPoint(Cursor.Position).Bounds;
        TopMost = true;
        ShowInTaskbar = false;
        Cursor = Cursors.Cross;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);
        _frame = new Bitmap(Width, Height, PixelFormat.Format32bppArgb);
        if (!_layered) _frozen = CaptureScreen();
        if (zoom)
        {
            Zoom = 2f;
            Follow(new Point(Cursor.Position.X - Left, Cursor.Position.Y - Top));
        }
        _toastTimer.Tick += (_, _) => { _toastTimer.Stop(); _toast = null; Redraw(); };
        ShowToast(zoom ? "Büyüteç · Tekerlek / ↑ ↓: yakınlık · Esc / sağ tık: kapat"
                       : "Ekrana çizim · Esc / sağ tık: çık");
    }

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            if (_layered) cp.ExStyle |= 0x00080000; // WS_EX_LAYERED
            return cp;
        }
    }

    /// <summary>The part of the virtual screen this window covers.</summary>
    private Bitmap CaptureScreen()
    {
        using var all = ScreenPick.CaptureVirtualScreen();
        var vs = SystemInformation.VirtualScreen;
        return all.Clone(new Rectangle(Left - vs.X, Top - vs.Y, Width, Height), PixelFormat.Format32bppArgb);
    }

    /// <summary>Live mode: the desktop under this window, taken while the window is hidden.</summary>
    private Bitmap CaptureUnder()
    {
        Hide();
        try
        {
            Thread.Sleep(150);
            return CaptureScreen();
        }
        finally
        {
            Show();
            Activate();
        }
    }

    /// <summary>Keeps the image point under the cursor where the cursor is.</summary>
    private void Follow(Point p) => _origin = new PointF(p.X * (1 - 1 / Zoom), p.Y * (1 - 1 / Zoom));

    private Point ToImage(Point p) => new((int)(_origin.X + p.X / Zoom), (int)(_origin.Y + p.Y / Zoom));

    /// <summary>Background, drawings and — on screen only — the shape being dragged, the text being typed and the toast.</summary>
    private void Compose(Graphics g, Bitmap target, Bitmap? background, bool screen)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        g.CompositingMode = CompositingMode.SourceCopy;
        if (_board is Color board) g.Clear(board);
        else if (background == null) g.Clear(Color.FromArgb(1, 0, 0, 0)); // alpha 1: invisible but still takes the mouse
        else
        {
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            g.DrawImage(background, new RectangleF(0, 0, target.Width, target.Height),
                new RectangleF(_origin.X, _origin.Y, target.Width / Zoom, target.Height / Zoom), GraphicsUnit.Pixel);
            g.PixelOffsetMode = PixelOffsetMode.Default;
        }
        g.CompositingMode = CompositingMode.SourceOver;

        var state = g.Save();
        g.ScaleTransform(Zoom, Zoom);
        g.TranslateTransform(-_origin.X, -_origin.Y);
        foreach (var (a, w) in _items) AnnotateForm.DrawAnnot(g, target, a, w);
        if (screen && _pts != null && Shape(_pts[_pts.Count - 1]) is { } drag) AnnotateForm.DrawAnnot(g, target, drag.A, drag.W);
        if (screen && _textAt is Point at) AnnotateForm.DrawAnnot(g, target, new TextAnnot(at, _text + "|", _color), _thick * 380);
        g.Restore(state);

        if (screen && _toast != null)
        {
            using var f = new Font("Segoe UI Semibold", 13f);
            var sz = g.MeasureString(_toast, f);
            var r = new Rectangle((int)(target.Width - sz.Width) / 2 - 16, 40, (int)sz.Width + 32, (int)sz.Height + 16);
            using (var bg = new SolidBrush(Color.FromArgb(230, 10, 16, 32))) UiKit.FillRounded(g, r, 10, bg);
            using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            g.DrawString(_toast, f, Brushes.White, r, sf);
        }
    }

    /// <summary>Renders the frame and puts it on screen.</summary>
    private void Redraw()
    {
        using (var g = Graphics.FromImage(_frame)) Compose(g, _frame, _frozen, true);
        if (_layered && IsHandleCreated) PushLayered();
        else Invalidate();
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        Redraw();
    }

    protected override void OnPaint(PaintEventArgs e) =>
        e.Graphics.DrawImage(_frame, e.ClipRectangle, e.ClipRectangle, GraphicsUnit.Pixel);

    /// <summary>What the user sees, without the toast: for saving and copying.</summary>
    private Bitmap Snapshot()
    {
        using var under = _frozen == null && _board == null ? CaptureUnder() : null;
        var bmp = new Bitmap(Width, Height, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bmp);
        Compose(g, bmp, _frozen ?? under, false);
        return bmp;
    }

    /// <summary>The drag so far as an annotation with its width basis; null while it has no extent.</summary>
    private (Annot A, int W)? Shape(Point end)
    {
        if (_pts == null || _pts.Count < 2) return null;
        var c = _highlight ? Color.FromArgb(AnnotateForm.HighlightAlpha, _color) : _color;
        var r = Rectangle.FromLTRB(Math.Min(_start.X, end.X), Math.Min(_start.Y, end.Y), Math.Max(_start.X, end.X), Math.Max(_start.Y, end.Y));
        bool ctrl = (_mods & Keys.Control) != 0, shift = (_mods & Keys.Shift) != 0;
        Annot a = _arrowNext ? new ArrowAnnot(_start, end, c)
            : ctrl && shift ? new EllipseAnnot(r, c)
            : ctrl ? new BoxAnnot(r, c)
            : shift ? new PenAnnot([_start, end], c)
            : new PenAnnot(_pts.ToArray(), c);
        return (a, _thick * 380 * (_highlight ? 3 : 1));
    }

    private void Add((Annot A, int W) item)
    {
        _undo.Push(new(_items));
        _redo.Clear();
        _items.Add(item);
    }

    private void CommitText()
    {
        if (_textAt is Point at && _text.Length > 0) Add((new TextAnnot(at, _text, _color), _thick * 380));
        _textAt = null;
        _text = "";
        Redraw();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        // A click while typing only finishes the text.
        if (_textAt != null) { CommitText(); return; }
        var p = ToImage(e.Location);
        if (_textArmed)
        {
            _textArmed = false;
            Cursor = Cursors.Cross;
            _textAt = p;
            Redraw();
            return;
        }
        _start = p;
        _mods = ModifierKeys;
        _pts = [p];
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_pts != null)
        {
            var p = ToImage(e.Location);
            if (p != _pts[_pts.Count - 1]) _pts.Add(p);
            Redraw();
        }
        else if (_zoomMode)
        {
            // The view stays put while a stroke is drawn on it.
            Follow(e.Location);
            Redraw();
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // Closed on the release, not the press: a window closed while the button is down keeps
        // the mouse captured under Mono.
        if (e.Button == MouseButtons.Right) { Close(); return; }
        if (_pts == null || e.Button != MouseButtons.Left) return;
        var p = ToImage(e.Location);
        if (p != _pts[_pts.Count - 1]) _pts.Add(p);
        if (Shape(p) is { } item)
        {
            Add(item);
            _arrowNext = false;
        }
        _pts = null;
        Redraw();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        if (_zoomMode) SetZoom(e.Delta > 0);
        else { _thick = Math.Clamp(_thick + Math.Sign(e.Delta), 3, 30); Redraw(); }
    }

    private void SetZoom(bool closer)
    {
        Zoom = Math.Clamp(closer ? Zoom * 1.25f : Zoom / 1.25f, 1.25f, 8f);
        Follow(PointToClient(Cursor.Position));
        Redraw();
    }

    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        base.OnKeyPress(e);
        if (_textAt == null || char.IsControl(e.KeyChar)) return;
        _text += e.KeyChar;
        Redraw();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (_textAt != null)
        {
            // While typing the keys are text; Enter or Esc ends it.
            if (e.KeyCode is Keys.Enter or Keys.Escape) CommitText();
            else if (e.KeyCode == Keys.Back && _text.Length > 0) { _text = _text.Substring(0, _text.Length - 1); Redraw(); }
            return;
        }
        if (e.KeyCode == Keys.Escape) { Close(); return; }
        if (_zoomMode)
        {
            if (e.KeyCode is Keys.Up or Keys.Down) SetZoom(e.KeyCode == Keys.Up);
            return;
        }
        if (e.Control)
        {
            switch (e.KeyCode)
            {
                case Keys.Z: Step(_undo, _redo); break;
                case Keys.Y: Step(_redo, _undo); break;
                case Keys.W: _board = _board == Color.White ? null : Color.White; break;
                case Keys.K: _board = _board == Color.Black ? null : Color.Black; break;
                case Keys.S: Save(); break;
                case Keys.C: Copy(); break;
            }
        }
        else if (Colors.TryGetValue(e.KeyCode, out var c)) _color = c;
        else switch (e.KeyCode)
        {
            case Keys.A: _arrowNext = true; break;
            case Keys.H: _highlight = !_highlight; break;
            case Keys.T: _textArmed = true; Cursor = Cursors.IBeam; break;
            case Keys.E when _items.Count > 0: _undo.Push(_items); _redo.Clear(); _items = new(); break;
            case Keys.Oemplus or Keys.Add: _thick = Math.Min(30, _thick + 1); break;
            case Keys.OemMinus or Keys.Subtract: _thick = Math.Max(3, _thick - 1); break;
            case Keys.F or Keys.Space: ToggleFreeze(); break;
        }
        Redraw();
    }

    /// <summary>Undo when from is the undo stack, redo when it is the redo stack.</summary>
    private void Step(Stack<List<(Annot A, int W)>> from, Stack<List<(Annot A, int W)>> to)
    {
        if (from.Count == 0) return;
        to.Push(_items);
        _items = from.Pop();
    }

    private void ToggleFreeze()
    {
        if (!_layered) { ShowToast("Canlı mod için masaüstü saydamlığı gerekli; ekran donmuş kalır."); return; }
        if (_frozen != null) { _frozen.Dispose(); _frozen = null; }
        else _frozen = CaptureUnder();
    }

    private void Save()
    {
        try
        {
            string path = AnnotateForm.QuickSavePath();
            using var shot = Snapshot();
            shot.Save(path, ImageFormat.Png);
            ShowToast("Kaydedildi: " + path);
        }
        catch (Exception ex) { ShowToast("Kaydedilemedi: " + ex.Message); }
    }

    private void Copy()
    {
        using var shot = Snapshot();
        ShowToast(ClipboardSafe.TrySetImage(shot, out string? err) ? "Panoya kopyalandı." : "Kopyalanamadı: " + err);
    }

    private void ShowToast(string text)
    {
        _toast = text;
        _toastTimer.Stop();
        _toastTimer.Start();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _toastTimer.Dispose();
        _frozen?.Dispose();
        _frame.Dispose();
        base.OnFormClosed(e);
    }

    // ---- Windows: desktop composition and the per-pixel alpha window of live mode ----

    /// <summary>False where the call is missing (no DWM): the overlay then stays frozen.</summary>
    private static bool CompositionEnabled()
    {
        try { return DwmIsCompositionEnabled(out bool on) == 0 && on; }
        catch { return false; }
    }

    private void PushLayered()
    {
        IntPtr screen = GetDC(IntPtr.Zero), mem = CreateCompatibleDC(screen), bmp = _frame.GetHbitmap(Color.FromArgb(0)), old = SelectObject(mem, bmp);
        try
        {
            Point dst = Location, src = Point.Empty;
            Size size = _frame.Size;
            var blend = new BlendFunction { AlphaFormat = 1 /* AC_SRC_ALPHA */, SourceConstantAlpha = 255 };
            UpdateLayeredWindow(Handle, screen, ref dst, ref size, mem, ref src, 0, ref blend, 2 /* ULW_ALPHA */);
        }
        finally
        {
            SelectObject(mem, old);
            DeleteObject(bmp);
            DeleteDC(mem);
            ReleaseDC(IntPtr.Zero, screen);
        }
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct BlendFunction { public byte BlendOp, BlendFlags, SourceConstantAlpha, AlphaFormat; }

    [DllImport("dwmapi.dll")] private static extern int DwmIsCompositionEnabled(out bool enabled);
    [DllImport("user32.dll")] private static extern bool UpdateLayeredWindow(IntPtr hwnd, IntPtr hdcDst, ref Point pptDst, ref Size psize, IntPtr hdcSrc, ref Point pptSrc, int crKey, ref BlendFunction pblend, int dwFlags);
    [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hwnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr hdc);
    [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr hdc);
}
