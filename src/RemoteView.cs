namespace Welmetia;

/// <summary>
/// Uzak ekranın görüntüsü: kilitli bir arka tampon, alana sığacak biçimde (en-boy oranı korunarak)
/// çizilir. Çizim çağrıları çözme iş parçacığından gelir; boyama arayüz iş parçacığında yapılır.
/// </summary>
internal sealed class RemoteView : Control
{
    private readonly object _lock = new();
    private Bitmap? _buffer;

    public RemoteView()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.Selectable, true);
        BackColor = Color.Black;
        TabStop = true;
    }

    public Size FrameSize { get; private set; }

    /// <summary>Arrows, Tab and the rest go to the remote side instead of moving the focus.</summary>
    protected override bool IsInputKey(Keys keyData) => true;

    protected override void OnMouseDown(MouseEventArgs e)
    {
        Focus();
        base.OnMouseDown(e);
    }

    /// <summary>The area the frame is drawn into: scaled to fit, centred; empty before the first frame.</summary>
    private Rectangle Target()
    {
        var f = FrameSize;
        if (f.Width <= 0 || f.Height <= 0 || Width <= 0 || Height <= 0) return Rectangle.Empty;
        double scale = Math.Min((double)Width / f.Width, (double)Height / f.Height);
        int w = (int)Math.Round(f.Width * scale), h = (int)Math.Round(f.Height * scale);
        return new Rectangle((Width - w) / 2, (Height - h) / 2, w, h);
    }

    /// <summary>Maps a point on the control to 0..1 on the remote screen; false outside the picture.</summary>
    public bool TryMap(Point p, out double x, out double y)
    {
        var t = Target();
        x = y = 0;
        if (!t.Contains(p)) return false;
        x = (p.X - t.X + 0.5) / t.Width;
        y = (p.Y - t.Y + 0.5) / t.Height;
        return true;
    }

    /// <summary>Allocates the back buffer for a new frame size; true when the size changed.</summary>
    public bool EnsureFrameSize(int w, int h)
    {
        lock (_lock)
        {
            if (_buffer != null && FrameSize == new Size(w, h)) return false;
            var old = _buffer;
            _buffer = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
            FrameSize = new Size(w, h);
            old?.Dispose();
            return true;
        }
    }

    public void DrawFull(Bitmap bmp)
    {
        lock (_lock)
        {
            EnsureFrameSize(bmp.Width, bmp.Height);
            DrawTile(bmp, new Rectangle(Point.Empty, FrameSize));
        }
    }

    public void DrawTile(Bitmap bmp, Rectangle rect)
    {
        lock (_lock)
        {
            if (_buffer == null) return;
            // JPEG tiles are opaque, so the default compositing copies them (SourceCopy would
            // clear the rest of the buffer under libgdiplus).
            using var g = Graphics.FromImage(_buffer);
            g.DrawImage(bmp, rect);
        }
    }

    /// <summary>Repaints only the screen areas that cover the given frame rectangles.</summary>
    public void InvalidateSource(IEnumerable<Rectangle> rects)
    {
        var t = Target();
        var f = FrameSize;
        if (t.IsEmpty) return;
        double sx = (double)t.Width / f.Width, sy = (double)t.Height / f.Height;
        foreach (var r in rects)
            Invalidate(Rectangle.FromLTRB(t.X + (int)(r.Left * sx) - 1, t.Y + (int)(r.Top * sy) - 1,
                t.X + (int)Math.Ceiling(r.Right * sx) + 1, t.Y + (int)Math.Ceiling(r.Bottom * sy) + 1));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // FillRectangle rather than Clear: libgdiplus clears outside the clip too.
        using (var back = new SolidBrush(BackColor)) e.Graphics.FillRectangle(back, ClientRectangle);
        lock (_lock)
        {
            var t = Target();
            if (_buffer == null || t.IsEmpty) return;
            // 1:1 is copied as is; a scaled picture is smoothed.
            e.Graphics.InterpolationMode = t.Size == FrameSize
                ? System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor
                : System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
            e.Graphics.DrawImage(_buffer, t);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) lock (_lock) { _buffer?.Dispose(); _buffer = null; }
        base.Dispose(disposing);
    }
}
