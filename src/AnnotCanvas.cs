namespace Welmetia;

using System.Drawing;
using System.Drawing.Drawing2D;

/// <summary>
/// Drawing surface for AnnotateForm: shows the editable composite image at zoom-to-fit,
/// lets the host drag shapes, type text, and commit annotations on mouse up. Pen strokes use
/// the composite's OWN width (image px), so stroke size belongs to the screenshot; the screen
/// zoom never changes output resolution.
/// </summary>
internal sealed class AnnotCanvas : Control
{
    private readonly AnnotateForm _owner;
    private Point? _dragStart;
    private Point _dragNow;
    private List<Point>? _pen;
    private TextBox? _textBox;
    private Point _textAt;

    // Select-tool drag state: which annotation is being moved or reshaped, from where, to where.
    private SelDrag _selDrag = SelDrag.None;
    private int _selHandle;
    private Annot? _selOrigin;
    private Point _selStart;
    private Point _selLast;
    private enum SelDrag { None, Move, Handle }

    public AnnotCanvas(AnnotateForm owner)
    {
        _owner = owner;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Color.FromArgb(7, 11, 24);
    }

    public bool IsEditingText => _textBox != null;

    /// <summary>Aborts any in-flight drag (shape, pen, or select move/resize) because capture was
    /// lost without a MouseUp. Returns true if there was one; the host then drops the pending
    /// snapshot via CancelEdit so no phantom undo entry is recorded.</summary>
    public bool CancelDrag()
    {
        var had = false;
        if (_dragStart != null) { _dragStart = null; had = true; }
        if (_pen != null) { _pen = null; had = true; }
        if (_selDrag != SelDrag.None) { _selDrag = SelDrag.None; _selOrigin = null; _owner.CancelEdit(); had = true; }
        if (!had) return false;
        Capture = false;
        Invalidate();
        return true;
    }

    private (float zoom, RectangleF rect) View()
    {
        var b = _owner.Composite;
        float pad = 20;
        // Zoom is capped at 1 so the image is never upscaled, with a 20px margin on each side. For
        // example, a 1000x500 composite in a 520x270 control gives min(480/1000, 230/500) = 0.46.
        float z = Math.Min(1f, Math.Min((Width - pad * 2) / b.Width, (Height - pad * 2) / b.Height));
        // A control smaller than its margins gives zero or negative zoom; the floor keeps the
        // divisions in ToImage and HitAt finite.
        if (z <= 0) z = 0.01f;
        float w = b.Width * z, h = b.Height * z;
        return (z, new RectangleF((Width - w) / 2f, (Height - h) / 2f, w, h));
    }

    private Point ToImage(Point p)
    {
        var (zoom, rect) = View();
        var b = _owner.Composite;
        // Clamped to the last pixel index, so new shapes always start and end inside the image
        // even when the mouse is captured outside it.
        return new Point(
            Math.Clamp((int)((p.X - rect.X) / zoom), 0, b.Width - 1),
            Math.Clamp((int)((p.Y - rect.Y) / zoom), 0, b.Height - 1));
    }

    // Unclamped mapping for hit tests: a negative coordinate means the cursor is OUTSIDE the
    // image, and snapping that to (0,0) would grab annotations hovering past the top-left edge.
    private Point ToImageRaw(Point p)
    {
        var (zoom, rect) = View();
        return new Point((int)Math.Round((p.X - rect.X) / zoom), (int)Math.Round((p.Y - rect.Y) / zoom));
    }

    private Point ToScreen(Point p)
    {
        var (zoom, rect) = View();
        return new Point((int)(rect.X + p.X * zoom), (int)(rect.Y + p.Y * zoom));
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        // Any open text box is committed first, so clicking elsewhere keeps the typed text before
        // the next tool acts.
        CommitText();
        var p = ToImage(e.Location);
        switch (_owner.Tool)
        {
            case AnnotTool.Text: StartText(p, e.Location); break;
            case AnnotTool.Number: _owner.Add(new NumberAnnot(p, _owner.NextNumber, _owner.CurrentColor)); break;
            // Capture keeps mouse moves and the mouse up coming while the drag leaves the control.
            case AnnotTool.Pen: _pen = new List<Point> { p }; Capture = true; Invalidate(); break;
            case AnnotTool.Select: BeginSelect(e.Location); break;
            default: _dragStart = p; _dragNow = p; Capture = true; break;
        }
    }

    /// <summary>Select tool: a handle drag on the already-selected annotation reshapes it;
    /// anywhere else pick the topmost annotation under the cursor and start a move. The click and
    /// the whole gesture are one undoable edit.</summary>
    private void BeginSelect(Point screen)
    {
        var raw = ToImageRaw(screen);
        var annots = _owner.Annots;
        int i = _owner.SelectedIndex;
        // The selection only counts when it is in the editable range; annotations below
        // FirstEditable are never hit or reshaped.
        if (i >= _owner.FirstEditable && i < annots.Count)
        {
            // Handles of the selected annotation are tested before hit testing, so a handle wins
            // over another annotation lying on top of it.
            int h = HandleAt(annots[i], screen);
            if (h >= 0) { StartSelDrag(SelDrag.Handle, i, h, raw); return; }
        }
        int hit = HitAt(raw);
        // A miss selects -1, which clears the selection.
        _owner.SetSelection(hit);
        if (hit >= 0) StartSelDrag(SelDrag.Move, hit, -1, raw);
    }

    private void StartSelDrag(SelDrag kind, int index, int handle, Point raw)
    {
        _selDrag = kind;
        _selHandle = handle;
        // Every preview is computed from this starting copy, not from the last preview, so
        // repeated moves never accumulate rounding.
        _selOrigin = _owner.Annots[index];
        _selStart = raw;
        _selLast = raw;
        // Opens the undo snapshot; OnMouseUp closes it with CommitEdit and CancelDrag drops it
        // with CancelEdit.
        _owner.BeginEdit();
        Capture = true;
    }

    /// <summary>Topmost editable annotation whose geometry sits under the raw (unscaled) point.</summary>
    private int HitAt(Point raw)
    {
        // A 5 screen-pixel tolerance in image pixels: at zoom 0.5 it is 10.
        float tolerance = 5f / View().zoom;
        var annots = _owner.Annots;
        // Walks from the end so the topmost annotation wins, and stops at FirstEditable.
        for (int i = annots.Count - 1; i >= _owner.FirstEditable; i--)
        {
            if (AnnotateForm.HitTest(annots[i], raw, tolerance, _owner.StrokeBasis)) return i;
        }
        return -1;
    }

    /// <summary>Screen-space handle under the cursor (same 6px test as drawing), or -1.</summary>
    private int HandleAt(Annot a, Point screen)
    {
        var handles = AnnotateForm.HandlesOf(a);
        for (int i = 0; i < handles.Length; i++)
        {
            var s = ToScreen(handles[i]);
            // The 6px box is in screen space, so handles are equally easy to grab at any zoom; the
            // first matching handle wins when they overlap.
            if (Math.Abs(s.X - screen.X) <= 6 && Math.Abs(s.Y - screen.Y) <= 6) return i;
        }
        return -1;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_selDrag != SelDrag.None && _selOrigin != null)
        {
            // Track the UNCLAMPED position too: clamping the total delta would drop how far the
            // cursor traveled outside the image and jump the shape the moment it came back in.
            var raw = ToImageRaw(e.Location);
            // An unchanged image position produces no new preview.
            if (raw == _selLast) return;
            _selLast = raw;
            var moved = _selDrag == SelDrag.Move
                ? AnnotateForm.Offset(_selOrigin, raw.X - _selStart.X, raw.Y - _selStart.Y)
                : AnnotateForm.DragHandle(_selOrigin, _selHandle, ToImage(e.Location));
            _owner.PreviewReplace(_owner.SelectedIndex, moved);
            return;
        }
        if (_pen != null)
        {
            var p = ToImage(e.Location);
            var last = _pen[^1];
            float zoom = View().zoom;
            // The minimum step is 2 screen pixels in image pixels, never below 1. At zoom 0.25 a
            // new point needs a Manhattan distance of 8.
            float minStep = Math.Max(1f, 2f / zoom);
            if (Math.Abs(p.X - last.X) + Math.Abs(p.Y - last.Y) >= minStep) { _pen.Add(p); Invalidate(); }
        }
        else if (_dragStart != null) { _dragNow = ToImage(e.Location); Invalidate(); }
        else if (_owner.Tool == AnnotTool.Select && e.Button == MouseButtons.None)
            UpdateSelectCursor(e.Location);
    }

    /// <summary>Select-tool hover feedback: resize crosshair over a selected annotation's
    /// handles, move arrows over any annotation, default elsewhere (clears stale crosshairs).</summary>
    private void UpdateSelectCursor(Point screen)
    {
        var annots = _owner.Annots;
        int sel = _owner.SelectedIndex;
        var cur = Cursors.Default;
        if (sel >= _owner.FirstEditable && sel < annots.Count
            && HandleAt(annots[sel], screen) >= 0) cur = Cursors.Cross;
        else if (HitAt(ToImageRaw(screen)) >= 0) cur = Cursors.SizeAll;
        if (Cursor != cur) Cursor = cur;
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (_selDrag != SelDrag.None)
        {
            _selDrag = SelDrag.None;
            _selOrigin = null;
            Capture = false;
            _owner.CommitEdit();
            Invalidate();
            return;
        }
        if (_pen != null)
        {
            var pts = _pen; _pen = null; Capture = false;
            // A plain click still yields a two-point stroke instead of a single point.
            if (pts.Count == 1) pts.Add(new Point(pts[0].X + 1, pts[0].Y));
            _owner.Add(new PenAnnot(pts.ToArray(), _owner.CurrentColor));
            Invalidate();
            return;
        }
        if (_dragStart is not { } s) return;
        _dragStart = null; Capture = false;
        var end = ToImage(e.Location);
        // Normalized so that dragging in any direction gives a positive-size rectangle.
        var r = Rectangle.FromLTRB(Math.Min(s.X, end.X), Math.Min(s.Y, end.Y), Math.Max(s.X, end.X), Math.Max(s.Y, end.Y));
        switch (_owner.Tool)
        {
            case AnnotTool.Arrow:
                // Arrows of 6 image pixels or less, by Manhattan length, are dropped as stray
                // clicks.
                if (Math.Abs(s.X - end.X) + Math.Abs(s.Y - end.Y) > 6)
                    _owner.Add(new ArrowAnnot(s, end, _owner.CurrentColor));
                break;
            case AnnotTool.Box:
                // Boxes, ellipses, highlights, crops and blurs need both sides above 3 image
                // pixels.
                if (r.Width > 3 && r.Height > 3) _owner.Add(new BoxAnnot(r, _owner.CurrentColor));
                break;
            case AnnotTool.Ellipse:
                if (r.Width > 3 && r.Height > 3) _owner.Add(new EllipseAnnot(r, _owner.CurrentColor));
                break;
            case AnnotTool.Highlight:
                if (r.Width > 3 && r.Height > 3) _owner.Add(new HighlightAnnot(r, _owner.CurrentColor));
                break;
            case AnnotTool.Crop:
                // r is INCLUSIVE (TL..BR pixel indices); Crop's rect is exclusive, so widen by one.
                if (r.Width > 3 && r.Height > 3) _owner.Add(new CropAnnot(
                    Rectangle.FromLTRB(r.Left, r.Top, r.Right + 1, r.Bottom + 1)));
                break;
            case AnnotTool.Blur:
                if (r.Width > 3 && r.Height > 3) _owner.Add(new BlurAnnot(r));
                break;
        }
        Invalidate();
    }

    private void StartText(Point imagePoint, Point screenPoint)
    {
        var (zoom, _) = View();
        _textAt = imagePoint;
        float size = AnnotateForm.TextSizeFor(_owner.StrokeBasis) * zoom;
        _textBox = new TextBox
        {
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = Color.FromArgb(20, 30, 56),
            ForeColor = _owner.CurrentColor == Color.Black ? Color.White : _owner.CurrentColor,
            Font = new Font("Segoe UI Semibold", Math.Max(9f, size), GraphicsUnit.Pixel),
            Location = screenPoint,
            Width = 260,
        };
        _textBox.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { CommitText(); e.SuppressKeyPress = true; }
            else if (e.KeyCode == Keys.Escape) { CancelText(); e.SuppressKeyPress = true; }
        };
        // Deferred out of the focus event. If Enter already committed, _textBox is null and the
        // queued call returns at once.
        _textBox.LostFocus += (_, _) => BeginInvoke(new Action(CommitText));
        Controls.Add(_textBox);
        _textBox.Focus();
    }

    public void CommitText()
    {
        var tb = _textBox;
        if (tb == null) return;
        // Cleared before Remove and Dispose, because removing the focused box raises LostFocus and
        // queues another CommitText, which must find nothing.
        _textBox = null;
        var text = tb.Text.Trim();
        Controls.Remove(tb);
        tb.Dispose();
        tb.Font.Dispose();
        // Focus goes back to the canvas, so the form's shortcuts keep working (Mono moves it nowhere).
        Focus();
        // Empty or whitespace-only input adds no annotation.
        if (text.Length > 0) _owner.Add(new TextAnnot(_textAt, text, _owner.CurrentColor));
    }

    private void CancelText()
    {
        var tb = _textBox;
        if (tb == null) return;
        _textBox = null;
        Controls.Remove(tb); tb.Dispose(); tb.Font.Dispose();
        Focus();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        var (zoom, rect) = View();
        // Zoom never exceeds 1, so NearestNeighbor applies only at exactly 1:1, where pixels map
        // straight through.
        g.InterpolationMode = zoom < 1 ? InterpolationMode.HighQualityBicubic : InterpolationMode.NearestNeighbor;
        g.PixelOffsetMode = PixelOffsetMode.Half;
        g.DrawImage(_owner.Composite, rect);
        using (var edge = new Pen(UiKit.SurfaceLine))
            g.DrawRectangle(edge, rect.X - 1, rect.Y - 1, rect.Width + 1, rect.Height + 1);
        g.SmoothingMode = SmoothingMode.HighQuality;
        // The preview stroke follows the image stroke scaled to screen, but at least 2px so it
        // stays visible when zoomed far out.
        float penWidth = Math.Max(2, AnnotateForm.StrokeFor(_owner.StrokeBasis) * zoom);

        // DrawLines needs at least two points.
        if (_pen is { Count: >= 2 } pts)
        {
            using var p = new Pen(_owner.CurrentColor, penWidth) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
            g.DrawLines(p, pts.Select(ToScreen).ToArray());
        }

        // Drawn before the drag check so the selection shows even when no drag is in progress.
        DrawSelection(g);

        if (_dragStart is not { } s) return;
        var a = ToScreen(s);
        var b = ToScreen(_dragNow);
        var r = Rectangle.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
        switch (_owner.Tool)
        {
            case AnnotTool.Arrow:
                {
                    using var cap = new AdjustableArrowCap(4, 4, true);
                    using var p = new Pen(_owner.CurrentColor, penWidth) { CustomEndCap = cap };
                    g.DrawLine(p, a, b);
                    break;
                }
            case AnnotTool.Box:
                {
                    using var p = new Pen(_owner.CurrentColor, penWidth);
                    g.DrawRectangle(p, r);
                    break;
                }
            case AnnotTool.Ellipse:
                {
                    using var p = new Pen(_owner.CurrentColor, penWidth);
                    g.DrawEllipse(p, r);
                    break;
                }
            case AnnotTool.Highlight:
                {
                    using var fill = new SolidBrush(Color.FromArgb(AnnotateForm.HighlightAlpha, _owner.CurrentColor));
                    g.FillRectangle(fill, r);
                    break;
                }
            case AnnotTool.Crop:
                {
                    // Dim everything OUTSIDE the drag, clipped to the image, so crop is WYSIWYG.
                    using var img = new Region(Rectangle.Round(rect));
                    using var dim = new SolidBrush(Color.FromArgb(150, 0, 0, 0));
                    img.Exclude(r);
                    g.FillRegion(dim, img);
                    using var border = new Pen(Color.White, 1.5f) { DashStyle = DashStyle.Dash };
                    g.DrawRectangle(border, r);
                }
                break;
            case AnnotTool.Blur:
                {
                    using var wash = new SolidBrush(Color.FromArgb(90, 120, 140, 180));
                    g.FillRectangle(wash, r);
                    using var border = new Pen(Color.White, 1f) { DashStyle = DashStyle.Dash };
                    g.DrawRectangle(border, r);
                }
                break;
        }
    }

    /// <summary>Bounds + resize handles for the selected annotation, drawn from its GEOMETRY
    /// (model-space rect and handle points) so they track moves and reshapes live.</summary>
    private void DrawSelection(System.Drawing.Graphics g)
    {
        var annots = _owner.Annots;
        int sel = _owner.SelectedIndex;
        // The selection is drawn only for the Select tool and a valid editable index.
        if (_owner.Tool != AnnotTool.Select || sel < _owner.FirstEditable || sel >= annots.Count) return;
        var a = annots[sel];
        var box = AnnotateForm.BoundsOf(a, _owner.StrokeBasis);
        var tl = ToScreen(box.Location);
        var br = ToScreen(new Point(box.Right, box.Bottom));
        var rect = Rectangle.FromLTRB(tl.X, tl.Y, br.X, br.Y);
        // Pushed 4px outward so the outline does not sit on the shape's own stroke.
        rect.Inflate(4, 4);
        using (var halo = new Pen(Color.FromArgb(160, 0, 0, 0), 3f)) g.DrawRectangle(halo, rect);
        using (var outline = new Pen(UiKit.AccentCyan, 1.5f) { DashStyle = DashStyle.Dash })
            g.DrawRectangle(outline, rect);

        using var border = new Pen(UiKit.Accent);
        foreach (var hp in AnnotateForm.HandlesOf(a))
        {
            var p = ToScreen(hp);
            // A 10x10 square centered on the handle, inside the ±6px box HandleAt accepts.
            var hr = new Rectangle(p.X - 5, p.Y - 5, 10, 10);
            g.FillRectangle(Brushes.White, hr);
            g.DrawRectangle(border, hr);
        }
    }
}
