/*
 * Shows a frozen bitmap across the whole virtual screen and lets the user drag out a rectangle
 * with the left button, closing itself by setting DialogResult. Mouse down starts the drag, mouse
 * move updates the live selection and repaints only the changed area, and mouse up trims the
 * result to the bitmap and picks OK or Cancel. Callers read Selection after the dialog closes.
 * Escape or a right-click cancels.
 */
namespace Welmetia;

/// <summary>
/// Full‑screen overlay over a frozen capture for rectangle region selection. Dims the area
/// outside the selection and shows its dimensions; the result is in capture coordinates.
/// </summary>
internal sealed class RegionSelector : Form
{
    private readonly Bitmap _image;
    private Point _start;
    private bool _dragging;
    private Rectangle _sel;

    public Rectangle Selection => _sel;

    public RegionSelector(Bitmap image)
    {
        _image = image;
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        // Spanning the virtual screen puts client point (0,0) at the top-left corner of all
        // monitors together, which may lie at negative desktop coordinates.
        Bounds = SystemInformation.VirtualScreen;
        TopMost = true;
        ShowInTaskbar = false;
        Cursor = Cursors.Cross;
        KeyPreview = true;
        // Double buffering stops flicker while mouse moves invalidate the form over and over.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) DialogResult = DialogResult.Cancel; };
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Right) { DialogResult = DialogResult.Cancel; return; }
        if (e.Button != MouseButtons.Left) return;
        _start = e.Location;
        _dragging = true;
        // Clearing the old selection makes OnPaint dim the whole form until the mouse moves.
        _sel = Rectangle.Empty;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (!_dragging) return;
        var old = _sel;
        _sel = Normalize(_start, e.Location);
        // The union covers both the old and the new border, and inflating it leaves room for the
        // size label drawn above and beside the selection.
        var r = Rectangle.Union(old, _sel);
        r.Inflate(160, 40);
        Invalidate(r);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        if (!_dragging || e.Button != MouseButtons.Left) return;
        _dragging = false;
        // A drag that runs past the bitmap edge is trimmed to the image bounds.
        _sel = Rectangle.Intersect(Normalize(_start, e.Location), new Rectangle(Point.Empty, _image.Size));
        // A plain click gives a 0×0 rectangle, and any area narrower or shorter than 2 pixels
        // cancels.
        DialogResult = _sel.Width >= 2 && _sel.Height >= 2 ? DialogResult.OK : DialogResult.Cancel;
    }

    /// <summary>
    /// Dragging from (50,80) back to (10,20) gives X=10, Y=20, Width=40, Height=60.
    /// </summary>
    private static Rectangle Normalize(Point a, Point b) =>
        Rectangle.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // The frozen screenshot is fully opaque, so the desktop stays visible via it.
        g.DrawImage(_image, e.ClipRectangle, e.ClipRectangle, GraphicsUnit.Pixel);

        using (var dim = new SolidBrush(Color.FromArgb(120, 0, 0, 0)))
        {
            if (_sel.Width > 0 && _sel.Height > 0)
            {
                // Dim everything outside selection; keep selection bright/clear.
                using var outside = new Region(ClientRectangle); outside.Exclude(_sel);
                g.FillRegion(dim, outside);
            }
            else g.FillRectangle(dim, ClientRectangle);
        }

        if (_sel.Width > 0 && _sel.Height > 0)
        {
            using var pen = new Pen(ScreenshotForm.AccentPink, 2f);
            g.DrawRectangle(pen, _sel);
            string dims = $"{_sel.Width} × {_sel.Height}";
            using var f = new Font("Segoe UI Semibold", 10f);
            var sz = TextRenderer.MeasureText(dims, f);
            // The label sits 8 pixels above the selection and is clamped to y=0 when the selection
            // touches the top edge.
            var pill = new Rectangle(_sel.X, Math.Max(0, _sel.Y - sz.Height - 8), sz.Width + 12, sz.Height + 4);
            using (var br = new SolidBrush(Color.FromArgb(220, 10, 16, 32))) g.FillRectangle(br, pill);
            TextRenderer.DrawText(g, dims, f, pill, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
        else
        {
            using var f = new Font("Segoe UI Semibold", 13f);
            const string hint = "Yakalamak istediğiniz alanı sürükleyerek seçin  ·  Esc: vazgeç";
            var sz = TextRenderer.MeasureText(hint, f);
            var screen = Screen.PrimaryScreen?.Bounds ?? ClientRectangle;
            // Subtracting Bounds.X and Bounds.Y turns primary-screen coordinates into client
            // coordinates, so the hint is centred on the primary monitor even when the virtual
            // screen starts at a negative offset.
            var hr = new Rectangle(screen.X - Bounds.X + (screen.Width - sz.Width) / 2 - 16, screen.Y - Bounds.Y + 40, sz.Width + 32, sz.Height + 16);
            using var br = new SolidBrush(Color.FromArgb(230, 10, 16, 32));
            UiKit.FillRounded(g, hr, 10, br);
            TextRenderer.DrawText(g, hint, f, hr, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}
