using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Welmetia;

public sealed partial class AnnotateForm : Form
{
    /// <summary>
    /// Single-window entry point for a new screenshot: it reuses the open editor or creates one,
    /// and it takes ownership of image, so every path either loads it, stashes it or disposes it.
    /// </summary>
    public static void Present(Bitmap image)
    {
        AnnotateForm? f = _current;
        if (f is null || f.IsDisposed)
        {
            f = new AnnotateForm(image);
            _current = f;
            // The handler clears _current only if it still points at this instance, so closing an
            // old window can never orphan a newer one.
            AnnotateForm created = f;
            f.FormClosed += (_, _) => { if (ReferenceEquals(_current, created)) _current = null; };
            f.Show();
        }
        else
        {
            if (f._modalDepth > 0)
            {
                // Only the latest screenshot is kept while a modal is open; an older pending one
                // is disposed here.
                f._pending?.Dispose();
                f._pending = image;
                f.ShowToast("Yeni ekran görüntüsü alındı; açık pencere kapanınca yüklenecek.");
                // A failed beep is ignored; the toast already tells the user.
                try { MessageBeep(64); } catch { }
                return;
            }
            if (!f.Visible) f.Show();
            if (f.WindowState == FormWindowState.Minimized) f.WindowState = FormWindowState.Normal;

            // The confirmation from NewCapture is good for one screenshot only, so it is consumed
            // here whatever happens next.
            bool discardOk = f._discardConfirmed;
            f._discardConfirmed = false;
            // Finish any drag or open text box first, so an unfinished edit counts towards _dirty
            // before we decide whether to ask.
            f._canvas.CancelDrag();
            f._canvas.CommitText();
            if (f._dirty && !discardOk)
            {
                f.Activate();
                if (f.RunModal(() => MessageBox.Show(f, "Düzenlemeler kaydedilmedi veya kopyalanmadı. Yeni ekran görüntüsü açılsın mı?\n(Hayır: yeni görüntü atılır, mevcut düzenleme kalır.)",
                        "Welmetia", MessageBoxButtons.YesNo, MessageBoxIcon.Question)) != DialogResult.Yes)
                {
                    // Declining keeps the current edit, so the new capture has no owner and is
                    // disposed.
                    image.Dispose();
                    if (!f.IsDisposed) f.Activate();
                    return;
                }
                // The window can be closed while the message box is up; then nothing will load the
                // image.
                if (f.IsDisposed) { image.Dispose(); return; }
            }
            // LoadImage takes over the bitmap and disposes the old base and composite.
            f.LoadImage(image);
        }
        // Not minimized (RunModal may have restored it). Show ON TOP so a
        // screenshot can't leave the window buried behind the desktop; drop
        // back down afterwards so it isn't annoying.
        if (f.WindowState == FormWindowState.Minimized) f.WindowState = FormWindowState.Normal;
        f.TopMost = true;
        f.Activate();
        f.TopMost = false;
    }

    // A new screenshot arrived while this window sits behind another modal.
    // Show it only after that modal is gone, so we never draw over it.
    private Bitmap? _pending;

    /// <summary>
    /// Every dialog shown from this window goes through here, so _modalDepth tells Present and
    /// HideForCapture that a modal is up. A screenshot parked meanwhile is applied only after the
    /// outermost dialog closes.
    /// </summary>
    private DialogResult RunModal(Func<DialogResult> show)
    {
        _modalDepth++;
        try { return show(); }
        finally
        {
            _modalDepth--;
            if (_modalDepth == 0 && _pending is not null && !IsDisposed && IsHandleCreated)
            {
                // Posted, not called, so Present runs after the dialog call has fully returned. If
                // the handle is gone the post fails and the bitmap stays in _pending, where
                // Form_Closed picks it up.
                try { BeginInvoke(new Action(ApplyPending)); } catch (InvalidOperationException) { }
            }
        }
    }

    private void ApplyPending()
    {
        // Take it out of _pending before Present, which may park it again if another modal opens.
        Bitmap? p = _pending;
        _pending = null;
        if (p is null) return;
        if (IsDisposed) { p.Dispose(); return; }   // closed while the modal ran
        Present(p);
    }

    /// <summary>
    /// Toolbar and Ctrl+N path: asks once about unsaved work, then starts a region capture.
    /// </summary>
    private void NewCapture()
    {
        _canvas.CancelDrag();
        _canvas.CommitText();
        if (_dirty && RunModal(() => MessageBox.Show(this,
            "Düzenlemeler kaydedilmedi veya kopyalanmadı. Yeni ekran görüntüsü alınsın mı?",
            "Welmetia", MessageBoxButtons.YesNo, MessageBoxIcon.Question)) != DialogResult.Yes)
            return;
        // Remembered so that Present does not ask a second time when the resulting screenshot
        // arrives.
        _discardConfirmed = _dirty;
        // Deferred: this button is on this window and QuickRegion hides it
        // before the overlay, so calling it inline would re-enter while we
        // are still inside this click handler.
        BeginInvoke(new Action(ScreenshotForm.QuickRegion));
    }

    // ---- Recapture support ----

    /// <summary>
    /// Hides this window so it can't appear in a fresh region capture.
    /// False when the window is busy — a modal dialog is open (hiding it
    /// then would orphan the dialog) or it isn't showing at all — so the
    /// caller knows there is nothing to recover later.
    /// </summary>
    public static bool HideForCapture()
    {
        AnnotateForm? f = _current;
        if (f is null || f.IsDisposed || !f.Visible || f._modalDepth > 0) return false;
        f.Hide();
        // Let the hide take effect before the capture overlay appears.
        Application.DoEvents();
        return true;
    }

    /// <summary>Shows the hidden window again.</summary>
    public static void RestoreAfterCapture()
    {
        AnnotateForm? f = _current;
        if (f is null || f.IsDisposed) return;
        // The capture ended without a new image, so a later screenshot must ask about unsaved work
        // again.
        f._discardConfirmed = false;
        f.Show();
        f.Activate();
    }

    /// <summary>
    /// Replaces everything with a new capture: annotations, undo and redo are cleared, and the
    /// result is copied to the clipboard straight away.
    /// </summary>
    private void LoadImage(Bitmap image)
    {
        _canvas.CancelDrag();
        _canvas.CommitText();
        _annots.Clear();
        _history.Clear();
        _future.Clear();
        _editSnapshot = null;
        SelectedIndex = -1;
        // The old bitmaps are disposed only after the new ones are in place, so Composite never
        // points at a disposed image.
        Bitmap oldBase = _base, oldComposite = Composite;
        _base = image;
        Composite = (Bitmap)image.Clone();
        oldBase.Dispose();
        oldComposite.Dispose();
        _lastSaved = null;
        _dirty = false;
        // Crop coordinates belong to the previous image, so the crop tool is not left armed.
        if (Tool == AnnotTool.Crop) SelectTool(AnnotTool.Arrow);
        UpdateTitleAndHistory();
        _canvas.Invalidate();
        CopyToClipboard();
    }

    private void PaintColorButton(Graphics g)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var r = new Rectangle(0, 0, _colorBtn.Width - 1, _colorBtn.Height - 1);
        using (var fill = new SolidBrush(UiKit.Field)) UiKit.FillRounded(g, r, 9, fill);
        using (var pen = new Pen(System.Drawing.Color.FromArgb(52, 92, 160))) UiKit.BorderRounded(g, r, 9, pen);
        // Swatch size is clamped to 10–18 px; on a 40 px button the client rectangle is 39 px
        // high, 39 - 20 = 19, so the swatch is 18.
        int cube = Math.Max(10, Math.Min(18, r.Height - 20));
        var cubeR = new Rectangle(7, (r.Height - cube) / 2 + 1, cube, cube);
        using (var b = new SolidBrush(CurrentColor)) g.FillRectangle(b, cubeR);
        using (var pen = new Pen(System.Drawing.Color.White)) g.DrawRectangle(pen, cubeR);
        using Font arrow = Glyphs.Font(7f);
        TextRenderer.DrawText(g, "\uE70D", arrow,
            new Rectangle(cubeR.Right + 1, 0, Math.Max(8, r.Width - cubeR.Right - 3), r.Height),
            UiKit.AccentSoft, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }

    // ---- The bottom bar reflows: widest layout that fits -> labels give
    // way to icon-only pills -> the colour swatches collapse into one
    // preview that opens the full palette -> the rows wrap. Nothing is
    // permanently clipped. ----

    // Width of a pill with its label and glyph — what it takes on the widest
    // layout. Cached per button.
    private readonly Dictionary<PillButton, int> _fullWidth = new();

    /// <summary>
    /// Measured once per button with the fonts the pill draws with; the extra 12 px separates the
    /// glyph from the label.
    /// </summary>
    private int FullWidth(PillButton b, string label)
    {
        if (_fullWidth.TryGetValue(b, out int cached)) return cached;
        const TextFormatFlags fl = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;
        using Font tf = b.Primary ? new Font("Segoe UI Semibold", 11f, FontStyle.Bold) : new Font("Segoe UI", 10.25f);
        using Font gf = Glyphs.Font(b.Primary ? 13f : 14f);
        int textW = TextRenderer.MeasureText(label, tf, Size.Empty, fl).Width;
        int iconW = b.Glyph.Length > 0 ? TextRenderer.MeasureText(b.Glyph, gf, Size.Empty, fl).Width + 12 : 0;
        int width = textW + iconW + Dpi(22);
        _fullWidth[b] = width;
        return width;
    }

    // Compact width of an icon-only pill.
    private int _iconWidth;

    /// <summary>
    /// One width for every icon-only pill, measured on the arrow glyph and never below Dpi(32).
    /// </summary>
    private int IconWidth()
    {
        if (_iconWidth > 0) return _iconWidth;
        const TextFormatFlags fl = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;
        using Font g = Glyphs.Font(14f);
        int glyph = TextRenderer.MeasureText("\uE72A", g, Size.Empty, fl).Width;
        return _iconWidth = Math.Max(Dpi(32), glyph + Dpi(10));
    }

    /// <summary>
    /// Scales 96-DPI pixels to the window's DPI: at 144 DPI, Dpi(16) = 24. Never returns 0.
    /// </summary>
    private int Dpi(int px) => Math.Max(1, (int)Math.Round(px * this.ScreenDpi / 96.0));

    private bool _layingOut;

    /// <summary>
    /// Setting _bar.Height raises Resize, which calls back in here; the flag stops that nested
    /// layout. Levels 0–3 are measured and the first that fits is used; level 4 is applied without
    /// measuring, since it is the last resort.
    /// </summary>
    private void LayoutBar()
    {
        if (_layingOut) return;
        _layingOut = true;
        try
        {
            int cw = _bar.ClientSize.Width;
            int level = 0;
            while (level < 4 && LayoutBarAt(level, false) > cw) level++;
            // Level 4 needs a second row, so the bar grows from 64 to 112.
            int h = level >= 4 ? 112 : 64;
            if (_bar.Height != h) _bar.Height = h;
            LayoutBarAt(level, true);
        }
        finally { _layingOut = false; }
    }

    // One arrangement. level: 0 full labels; 1 icon-only tools; 2 also
    // undo, redo and save; 3 swatches -> palette button, copy icon-only;
    // 4 the delivery group wraps under its own row.
    private int LayoutBarAt(int level, bool apply)
    {
        void SetText(PillButton b, string text) { if (b.Text != text) { b.Text = text; b.Invalidate(); } }
        int icon = IconWidth();
        int left = Dpi(level >= 3 ? 8 : 16);
        int x = left;
        void Place(PillButton b, string label, bool compact, int gapAfter)
        {
            int w = compact ? icon : FullWidth(b, label);
            if (apply) { SetText(b, compact ? "" : label); b.SetBounds(x, 12, w, 40); }
            x += w + gapAfter;
        }
        Place(_newShot, "Yeni", level >= 3, Dpi(level >= 3 ? 6 : 8));
        foreach (var (t, label, _, _) in ToolOrder)
            Place(_toolButtons[t], label, level >= 1, Dpi(level >= 3 ? 2 : level >= 1 ? 3 : 6));
        x += Dpi(level >= 3 ? 3 : 6);
        if (level >= 3)
        {
            if (apply)
            {
                foreach (var sw in _swatches) sw.Visible = false;
                _colorBtn.SetBounds(x, 12, icon + Dpi(10), 40);
                _colorBtn.Visible = true; _colorBtn.Invalidate();
            }
            x += icon + Dpi(10);
        }
        else
        {
            // Swatches shrink from 24 to 20 px before they collapse into the single colour button
            // at level 3.
            int swatchSize = Dpi(level >= 2 ? 20 : 24);
            int step = swatchSize + Dpi(4);
            foreach (var s in _swatches)
            {
                if (apply) { s.SetBounds(x, 12 + (40 - swatchSize) / 2, swatchSize, swatchSize); s.Visible = true; }
                x += step;
            }
            if (apply) _colorBtn.Visible = false;
        }
        x += Dpi(level >= 3 ? 3 : 6);
        Place(_undo, "Geri al", level >= 2, Dpi(3));
        Place(_redo, "İleri al", level >= 2, 0);

        // Undo/redo stay clicked by muscle memory — they never wrap. The
        // delivery group pays for the newline instead, and ends up right-
        // aligned either way.
        int leftEnd = x;
        int gap = Dpi(6);
        int copyW = level >= 3 ? icon : FullWidth(_copy, "Kopyala");
        int saveW = level >= 2 ? icon : FullWidth(_save, "Kaydet");
        int delivery = copyW + gap + saveW + gap + icon;
        bool wrap = level >= 4;
        if (apply)
        {
            // On the second row of a 112-high bar the pills sit at y 60 instead of 12.
            int rowY = wrap ? 60 : 12;
            // The delivery group is placed from the right edge leftwards: copy, save, then
            // save-as.
            int dx = _bar.ClientSize.Width - left;
            SetText(_copy, level >= 3 ? "" : "Kopyala"); _copy.SetBounds(dx - copyW, rowY, copyW, 40); dx -= copyW + gap;
            SetText(_save, level >= 2 ? "" : "Kaydet"); _save.SetBounds(dx - saveW, rowY, saveW, 40); dx -= saveW + gap;
            _saveAs.SetBounds(dx - icon, rowY, icon, 40);
        }
        // When wrapped, the bar needs whichever row is wider; otherwise both groups share one row
        // with Dpi(10) between them.
        return wrap ? Math.Max(leftEnd + left, delivery + left * 2) : leftEnd + Dpi(10) + delivery + left;
    }

    /// <summary>
    /// Finishes text and drops any drag before the tool changes, so a half-done gesture is not
    /// completed by the new tool.
    /// </summary>
    private void SelectTool(AnnotTool tool)
    {
        _canvas.CommitText();
        _canvas.CancelDrag();
        Tool = tool;
        foreach (var (t, b) in _toolButtons) b.Checked = t == tool;
        if (tool != AnnotTool.Select) SetSelection(-1);
        _canvas.Cursor = tool == AnnotTool.Select ? Cursors.Default : tool == AnnotTool.Text ? Cursors.IBeam : Cursors.Cross;
    }

    private void SetColor(Color c)
    {
        CurrentColor = c;
        foreach (var sw in _swatches) sw.Invalidate();
        _colorBtn.Invalidate();
        // Recolouring the selection changes that annotation's own colour and
        // nothing else — blur and crop have no colour, so for them the
        // palette just changes what the NEXT drawing uses.
        int sel = SelectedIndex;
        // Only annotations after the last crop can be recoloured, and blur and crop have no colour
        // of their own.
        if (Tool == AnnotTool.Select && sel >= FirstEditable && sel < _annots.Count &&
            _annots[sel] is not BlurAnnot and not CropAnnot && _annots[sel].Color != c)
        {
            PushHistory();
            // Offset by zero gives a PenAnnot a fresh Points array, so the recoloured record does
            // not share its array with the snapshot in history.
            _annots[sel] = Offset(_annots[sel], 0, 0) with { Color = c };
            _dirty = true;
            Rebuild();
        }
    }

    // ---- Annotation model & history ----

    private void PushHistory()
    {
        // A shallow copy is enough, because annotations are only ever replaced in the list, never
        // changed in place. Any new action drops the redo stack.
        _history.Push(new List<Annot>(_annots));
        _future.Clear();
    }

    /// <summary>Records a new annotation as one undo step and marks the work unsaved.</summary>
    internal void Add(Annot a)
    {
        PushHistory();
        _annots.Add(a);
        _dirty = true;
        SelectedIndex = -1;
        Rebuild();
        if (a is CropAnnot)
            SelectTool(AnnotTool.Arrow);   // drag-done is one Crop stroke — don't leave the next click cropping the old selection again
    }

    /// <summary>Selects the annotation at <paramref name="index"/>; -1 clears the selection.</summary>
    internal void SetSelection(int index)
    {
        SelectedIndex = index;
        _canvas.Invalidate();
    }

    /// <summary>
    /// Starts grouping a drag/resize of the selection into a single undo
    /// step. Nothing is recorded unless it ends up actually changing
    /// something — see <see cref="CommitEdit"/>.
    /// </summary>
    internal void BeginEdit()
    {
        // ??= keeps the first snapshot if a drag calls this more than once.
        _editSnapshot ??= new List<Annot>(_annots);
    }

    /// <summary>Moves/resizes one annotation to its current proposed shape and repaints — not a history entry of its own, that's the point of this group.</summary>
    internal void PreviewReplace(int index, Annot a)
    {
        if (index < 0 || index >= _annots.Count) return;
        _annots[index] = a;
        Rebuild();
    }

    /// <summary>Ends the group. Pushes one undo step only if anything actually moved — a click-and-release with no drag leaves history untouched.</summary>
    internal void CommitEdit()
    {
        List<Annot>? snapshot = _editSnapshot;
        _editSnapshot = null;
        if (snapshot is null) return;
        // Record equality: a press and release that moved nothing compares equal and leaves
        // history and _dirty unchanged.
        if (!snapshot.SequenceEqual(_annots))
        {
            _history.Push(snapshot);
            _future.Clear();
            _dirty = true;
        }
        UpdateTitleAndHistory();
    }

    /// <summary>Cancels an in-progress drag and puts the annotations back as they were.</summary>
    internal void CancelEdit()
    {
        List<Annot>? snapshot = _editSnapshot;
        _editSnapshot = null;
        if (snapshot is null) return;
        _annots.Clear();
        _annots.AddRange(snapshot);
        Rebuild();
    }

    /// <summary>Deletes the selected annotation. Only ever something the user added — never the base image.</summary>
    internal bool DeleteSelected()
    {
        int i = SelectedIndex;
        // Anything before FirstEditable is baked in by a crop and cannot be deleted.
        if (i < FirstEditable || i >= _annots.Count) return false;
        _canvas.CancelDrag();
        PushHistory();
        _annots.RemoveAt(i);
        _dirty = true;
        SelectedIndex = -1;
        Rebuild();
        return true;
    }

    private void Undo()
    {
        _canvas.CancelDrag();   // a click mid-drag could otherwise commit after this
        if (_history.Count == 0) return;
        _future.Push(new List<Annot>(_annots));
        RestoreState(_history.Pop());
        // Undoing back to the original means there's nothing unsaved anymore —
        // don't make the user confirm closing something they didn't change.
        _dirty = _annots.Count > 0;
        Rebuild();
    }

    private void Redo()
    {
        _canvas.CancelDrag();
        if (_future.Count == 0) return;
        _history.Push(new List<Annot>(_annots));
        RestoreState(_future.Pop());
        _dirty = true;
        Rebuild();
    }

    private void RestoreState(List<Annot> state)
    {
        _annots.Clear();
        _annots.AddRange(state);
        SelectedIndex = -1;
    }

    private void UpdateTitleAndHistory()
    {
        Text = $"Welmetia: Ekran görüntüsü ({Composite.Width} × {Composite.Height})";
        _undo.Enabled = _history.Count > 0;
        _redo.Enabled = _future.Count > 0;
    }

    /// <summary>
    /// Redraws the composite from the base image: annotations are drawn in
    /// order, and each crop cuts the image drawn so far down to its
    /// rectangle.
    /// </summary>
    private void Rebuild()
    {
        static void Prepare(Graphics gr)
        {
            gr.SmoothingMode = SmoothingMode.AntiAlias;
            gr.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        }
        // Undo or delete can leave the selection pointing past the end.
        if (SelectedIndex >= _annots.Count) SelectedIndex = -1;

        // Each rebuild starts over from a clone of the untouched base, so undo is just a different
        // list.
        Bitmap baseNow = (Bitmap)_base.Clone();
        Graphics g = Graphics.FromImage(baseNow);
        try
        {
            Prepare(g);
            foreach (Annot a in _annots)
            {
                if (a is CropAnnot crop)
                {
                    // A crop is in the coordinates of the image as drawn so far, and annotations
                    // after it are in the cropped image's coordinates. Crops under 2 px are
                    // skipped.
                    Rectangle keep = Rectangle.Intersect(crop.Rect, new Rectangle(Point.Empty, baseNow.Size));
                    if (keep.Width < 2 || keep.Height < 2) continue;
                    // The Graphics must be released before its bitmap is disposed and replaced.
                    g.Dispose();
                    Bitmap cropped = baseNow.Clone(keep, PixelFormat.Format32bppArgb);
                    baseNow.Dispose();
                    baseNow = cropped;
                    g = Graphics.FromImage(baseNow);
                    Prepare(g);
                }
                else
                {
                    // StrokeBasis is the uncropped width, so cropping does not change stroke or
                    // text size.
                    DrawAnnot(g, baseNow, a, StrokeBasis);
                }
            }
        }
        finally { g.Dispose(); }

        Bitmap? old = Composite;
        Composite = baseNow;
        old?.Dispose();
        UpdateTitleAndHistory();
        _canvas.Invalidate();
    }

    // Sizes scale with the capture's width (Rebuild passes StrokeBasis, the
    // width of the uncropped base image).
    internal static float StrokeFor(int imageWidth) => Math.Max(3f, imageWidth / 380f);
    internal static float TextSizeFor(int imageWidth) => Math.Max(16f, imageWidth / 55f);
    internal static float NumberRadius(int imageWidth) => Math.Max(13f, imageWidth / 75f);

    internal static void DrawAnnot(Graphics g, Bitmap target, Annot a, int imageWidth)
    {
        float stroke = StrokeFor(imageWidth);
        switch (a)
        {
            case ArrowAnnot ar:
                using (var cap = new AdjustableArrowCap(4f, 4f, true))
                using (var pen = new Pen(ar.Color, stroke) { StartCap = LineCap.Round, CustomEndCap = cap })
                    g.DrawLine(pen, ar.A, ar.B);
                break;
            case BoxAnnot bo:
                using (var pen = new Pen(bo.Color, stroke) { LineJoin = LineJoin.Round })
                    g.DrawRectangle(pen, bo.Rect);
                break;
            case EllipseAnnot el:
                using (var pen = new Pen(el.Color, stroke)) g.DrawEllipse(pen, el.Rect);
                break;
            case HighlightAnnot hi:
                using (var brush = new SolidBrush(System.Drawing.Color.FromArgb(HighlightAlpha, hi.Color))) g.FillRectangle(brush, hi.Rect);
                break;
            case PenAnnot pe:
                if (pe.Points.Length < 2) break;
                using (var pen = new Pen(pe.Color, stroke) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                {
                    if (pe.Points.Length == 2) g.DrawLine(pen, pe.Points[0], pe.Points[1]);
                    else g.DrawCurve(pen, pe.Points, 0.5f);
                }
                break;
            case NumberAnnot n:
                DrawNumber(g, n.Center, n.Number, n.Color, NumberRadius(imageWidth));
                break;
            case TextAnnot t:
                using (var font = new Font("Segoe UI Semibold", TextSizeFor(imageWidth), GraphicsUnit.Pixel))
                using (var brush = new SolidBrush(t.Color))
                using (var shadow = new SolidBrush(System.Drawing.Color.FromArgb(160, t.Color.GetBrightness() > 0.5f ? System.Drawing.Color.Black : System.Drawing.Color.White)))
                {
                    g.DrawString(t.Text, font, shadow, t.At.X + 1.5f, t.At.Y + 1.5f);
                    g.DrawString(t.Text, font, brush, t.At);
                }
                break;
            case BlurAnnot bl:
                Pixelate(target, g, bl.Rect);
                break;
        }
    }

    internal static void DrawNumber(Graphics g, PointF center, int number, System.Drawing.Color color, float radius)
    {
        var ellipse = new RectangleF(center.X - radius, center.Y - radius, radius * 2, radius * 2);
        // Weighted brightness with the usual 299/587/114 luma weights. For yellow (250, 204, 21)
        // it is 196, above 150, so the marker text is black.
        System.Drawing.Color contrast = (color.R * 299 + color.G * 587 + color.B * 114) / 1000 > 150 ? System.Drawing.Color.Black : System.Drawing.Color.White;
        using (var brush = new SolidBrush(color)) g.FillEllipse(brush, ellipse);
        using (var pen = new Pen(System.Drawing.Color.FromArgb(200, contrast), Math.Max(1.5f, radius / 9f))) g.DrawEllipse(pen, ellipse);
        string s = number.ToString();
        // Two-digit and longer numbers get smaller type so they stay inside the circle.
        float size = radius * (s.Length >= 3 ? 0.75f : s.Length == 2 ? 0.95f : 1.15f);
        using var font = new Font("Segoe UI", size, FontStyle.Bold, GraphicsUnit.Pixel);
        using var textBrush = new SolidBrush(contrast);
        using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        g.DrawString(s, font, textBrush, ellipse, format);
    }

    /// <summary>
    /// Exact bounds of a text annotation's rendered glyphs — used for
    /// hit-testing, drawing the selection outline, and fitting the text box
    /// while editing. Measures with the same font <see cref="DrawAnnot"/>
    /// draws with, so what's shown/selected always matches what gets exported.
    /// </summary>
    internal static Rectangle TextBounds(TextAnnot tx, int imageWidth)
    {
        // A 1×1 bitmap just provides a Graphics with the same rendering hint that DrawAnnot uses.
        using var probe = new Bitmap(1, 1);
        using var g = Graphics.FromImage(probe);
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        using var font = new Font("Segoe UI Semibold", TextSizeFor(imageWidth), GraphicsUnit.Pixel);
        SizeF sz = g.MeasureString(tx.Text, font);
        return new Rectangle(tx.At.X, tx.At.Y, (int)Math.Ceiling(sz.Width) + 2, (int)Math.Ceiling(sz.Height) + 2);
    }

    /// <summary>Hit test in image coordinates; <paramref name="tol"/> is in image pixels, not screen pixels.</summary>
    internal static bool HitTest(Annot a, PointF p, float tol, int imageWidth)
    {
        // The tolerance is added on both sides of the line, hence twice.
        float stroke = StrokeFor(imageWidth) + tol * 2;
        switch (a)
        {
            case ArrowAnnot ar:
                return OnOutline(path => path.AddLine(ar.A, ar.B), p, stroke);
            case BoxAnnot bo:
                return OnOutline(path => path.AddRectangle(bo.Rect), p, stroke);
            case EllipseAnnot el:
                // Degenerate shapes, such as a zero-sized ellipse or a pen stroke under 2 points,
                // are never hit.
                return el.Rect.Width > 0 && el.Rect.Height > 0 &&
                       OnOutline(path => path.AddEllipse(el.Rect), p, stroke);
            case PenAnnot pe:
                return pe.Points.Length >= 2 && OnOutline(path => path.AddLines(pe.Points), p, stroke);
            case HighlightAnnot hi:
                return RectangleF.Inflate(hi.Rect, tol, tol).Contains(p);
            case BlurAnnot bl:
                return RectangleF.Inflate(bl.Rect, tol, tol).Contains(p);
            case TextAnnot t:
                return RectangleF.Inflate(TextBounds(t, imageWidth), tol, tol).Contains(p);
            case NumberAnnot n:
                float dx = p.X - n.Center.X, dy = p.Y - n.Center.Y;
                float r = NumberRadius(imageWidth) + tol;
                return dx * dx + dy * dy <= r * r;
            default:
                return false;
        }
    }

    private static bool OnOutline(Action<GraphicsPath> build, PointF p, float width)
    {
        using var path = new GraphicsPath();
        build(path);
        using var pen = new Pen(System.Drawing.Color.Black, Math.Max(1f, width));
        return path.IsOutlineVisible(p, pen);
    }

    /// <summary>Image-space bounds of an annotation, with outline/halo included, so the marquee and selection frame both match exactly what gets drawn.</summary>
    internal static Rectangle BoundsOf(Annot a, int imageWidth)
    {
        int pad = (int)Math.Ceiling(StrokeFor(imageWidth) / 2f) + 1;
        switch (a)
        {
            case ArrowAnnot ar:
                return Rectangle.Inflate(Rectangle.FromLTRB(
                    Math.Min(ar.A.X, ar.B.X), Math.Min(ar.A.Y, ar.B.Y),
                    Math.Max(ar.A.X, ar.B.X), Math.Max(ar.A.Y, ar.B.Y)), pad * 3, pad * 3);
            case BoxAnnot bo:
                return Rectangle.Inflate(bo.Rect, pad, pad);
            case EllipseAnnot el:
                return Rectangle.Inflate(el.Rect, pad, pad);
            case HighlightAnnot hi:
                // Fills have no outline, so their bounds are the rectangle itself.
                return hi.Rect;
            case BlurAnnot bl:
                return bl.Rect;
            case TextAnnot t:
                return TextBounds(t, imageWidth);
            case PenAnnot pe:
                if (pe.Points.Length == 0) return Rectangle.Empty;
                return Rectangle.Inflate(Rectangle.FromLTRB(
                    pe.Points.Min(q => q.X), pe.Points.Min(q => q.Y),
                    pe.Points.Max(q => q.X), pe.Points.Max(q => q.Y)), pad, pad);
            case NumberAnnot n:
                int r = (int)Math.Ceiling(NumberRadius(imageWidth));
                return new Rectangle(n.Center.X - r, n.Center.Y - r, r * 2, r * 2);
            default:
                return Rectangle.Empty;
        }
    }

    private static Point Shift(Point p, int dx, int dy) => new(p.X + dx, p.Y + dy);
    private static Rectangle Shift(Rectangle r, int dx, int dy) => new(r.X + dx, r.Y + dy, r.Width, r.Height);

    internal static Annot Offset(Annot a, int dx, int dy) => a switch
    {
        ArrowAnnot ar => ar with { A = Shift(ar.A, dx, dy), B = Shift(ar.B, dx, dy) },
        BoxAnnot bo => bo with { Rect = Shift(bo.Rect, dx, dy) },
        EllipseAnnot el => el with { Rect = Shift(el.Rect, dx, dy) },
        HighlightAnnot hi => hi with { Rect = Shift(hi.Rect, dx, dy) },
        BlurAnnot bl => bl with { Rect = Shift(bl.Rect, dx, dy) },
        TextAnnot t => t with { At = Shift(t.At, dx, dy) },
        PenAnnot pe => pe with { Points = pe.Points.Select(q => Shift(q, dx, dy)).ToArray() },
        NumberAnnot n => n with { Center = Shift(n.Center, dx, dy) },
        _ => a
    };

    private static Point[] Corners(Rectangle r) =>
        [new(r.Left, r.Top), new(r.Right, r.Top), new(r.Right, r.Bottom), new(r.Left, r.Bottom)];

    internal static Point[] HandlesOf(Annot a) => a switch
    {
        ArrowAnnot ar => [ar.A, ar.B],
        BoxAnnot bo => Corners(bo.Rect),
        EllipseAnnot el => Corners(el.Rect),
        HighlightAnnot hi => Corners(hi.Rect),
        BlurAnnot bl => Corners(bl.Rect),
        _ => []
    };

    internal static Annot DragHandle(Annot a, int handle, Point p) => a switch
    {
        ArrowAnnot ar => handle == 0 ? ar with { A = p } : ar with { B = p },
        BoxAnnot bo => bo with { Rect = ResizeRect(bo.Rect, handle, p) },
        EllipseAnnot el => el with { Rect = ResizeRect(el.Rect, handle, p) },
        HighlightAnnot hi => hi with { Rect = ResizeRect(hi.Rect, handle, p) },
        BlurAnnot bl => bl with { Rect = ResizeRect(bl.Rect, handle, p) },
        _ => a
    };

    /// <summary>Resizes a rectangle from one of its corners while keeping the opposite corner fixed. Never collapses below a few pixels.</summary>
    private static Rectangle ResizeRect(Rectangle r, int handle, Point p)
    {
        Point[] corners = Corners(r);
        // Corners are ordered top-left, top-right, bottom-right, bottom-left, so +2 is the
        // opposite corner: handle 0 keeps corner 2 fixed.
        Point fixedPt = corners[(handle + 2) % 4];
        var moved = Rectangle.FromLTRB(Math.Min(fixedPt.X, p.X), Math.Min(fixedPt.Y, p.Y), Math.Max(fixedPt.X, p.X), Math.Max(fixedPt.Y, p.Y));
        // The minimum size of 4 px grows the rectangle right and down from its top-left.
        if (moved.Width < 4) moved.Width = 4;
        if (moved.Height < 4) moved.Height = 4;
        return moved;
    }

    /// <summary>
    /// Pixelates whatever has been drawn so far inside rect, including earlier annotations.
    /// Example: a 300×120 area gives cell 12, averaged down to 25×10 and blown back up as blocks.
    /// </summary>
    private static void Pixelate(Bitmap target, Graphics g, Rectangle rect)
    {
        rect = Rectangle.Intersect(rect, new Rectangle(Point.Empty, target.Size));
        if (rect.Width < 2 || rect.Height < 2) return;
        // Earlier drawing must reach the bitmap before this area is read back.
        g.Flush(FlushIntention.Sync);
        int cell = Math.Max(10, Math.Min(rect.Width, rect.Height) / 10);
        int w = Math.Max(1, rect.Width / cell), h = Math.Max(1, rect.Height / cell);
        using Bitmap area = target.Clone(rect, PixelFormat.Format32bppArgb);
        using Bitmap cellBmp = new(w, h, PixelFormat.Format32bppArgb);
        using (Graphics cg = Graphics.FromImage(cellBmp))
        {
            // Bilinear averaging makes each cell the mean of its pixels; nearest-neighbour on the
            // way back up keeps hard block edges.
            cg.InterpolationMode = InterpolationMode.HighQualityBilinear;
            cg.DrawImage(area, new Rectangle(0, 0, w, h));
        }
        var prevInterpolation = g.InterpolationMode;
        var prevOffset = g.PixelOffsetMode;   // restored after the scaled blit so later strokes keep their own settings
        g.InterpolationMode = InterpolationMode.NearestNeighbor;
        // Half pixel offset stops the blocks from shifting half a pixel at the edges of rect.
        g.PixelOffsetMode = PixelOffsetMode.Half;
        g.DrawImage(cellBmp, rect);
        g.InterpolationMode = prevInterpolation;
        g.PixelOffsetMode = prevOffset;
    }

    private void CopyToClipboard()
    {
        _canvas.CommitText();
        // A successful copy counts as delivered, so closing won't warn.
        if (ClipboardSafe.TrySetImage(Composite, out string? err))
        {
            _dirty = false;
            ShowToast("Panoya kopyalandı (Pano Geçmişi'nde de görünür).");
        }
        else ShowToast("Kopyalanamadı: " + err);
    }

    private void SaveQuick()
    {
        _canvas.CommitText();
        try
        {
            string path = QuickSavePath();
            Composite.Save(path, ImageFormat.Png);
            SavedTo(path);
        }
        catch (Exception ex) { ShowToast("Kaydedilemedi: " + ex.Message); }
    }

    /// <summary>A free name in the screenshots folder, which is created when missing.</summary>
    internal static string QuickSavePath()
    {
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Welmetia Ekran Görüntüleri");
        Directory.CreateDirectory(folder);
        // Timestamps are per second; a second save in the same second gets -1, -2 and so on.
        string path = Path.Combine(folder, $"ekran-{DateTime.Now:yyyyMMdd-HHmmss}.png");
        int n = 1;
        while (File.Exists(path)) path = Path.Combine(folder, $"ekran-{DateTime.Now:yyyyMMdd-HHmmss}-{n++}.png");
        return path;
    }

    private void SaveAs()
    {
        _canvas.CommitText();
        using var dlg = new SaveFileDialog
        {
            Filter = "PNG resmi|*.png|JPEG resmi|*.jpg",
            FileName = $"ekran-{DateTime.Now:yyyyMMdd-HHmmss}.png"
        };
        if (RunModal(() => dlg.ShowDialog(this)) != DialogResult.OK) return;
        try
        {
            // FilterIndex is 1-based, so 2 is the JPEG entry.
            if (dlg.FilterIndex == 2)
            {
                // JPEG has no alpha, so the image is flattened onto white first.
                using var flat = new Bitmap(Composite.Width, Composite.Height, PixelFormat.Format24bppRgb);
                using (var gg = Graphics.FromImage(flat)) { gg.Clear(System.Drawing.Color.White); gg.DrawImage(Composite, 0, 0); }
                var enc = ImageCodecInfo.GetImageEncoders().First(e => e.FormatID == ImageFormat.Jpeg.Guid);
                using var ep = new EncoderParameters(1);
                ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 92L);
                flat.Save(dlg.FileName, enc, ep);
            }
            else Composite.Save(dlg.FileName, ImageFormat.Png);
            SavedTo(dlg.FileName);
        }
        catch (Exception ex) { ShowToast("Kaydedilemedi: " + ex.Message); }
    }

    private void SavedTo(string path)
    {
        _lastSaved = path;
        _dirty = false;
        ShowToast("Kaydedildi: " + path + "  (klasörü açmak için tıklayın)");
    }

    private void OpenSavedFolder()
    {
        if (_lastSaved is null || !File.Exists(_lastSaved)) return;
        // /select opens the folder with the file highlighted; failure to launch is ignored.
        try { Process.Start("explorer.exe", "/select,\"" + _lastSaved + "\""); } catch { }
    }

    private void ShowToast(string text)
    {
        _toast.Text = text;
        // Restarting the timer gives each new message its full display time.
        _toastTimer.Stop();
        _toastTimer.Start();
    }

    [DllImport("user32.dll")]
    private static extern bool MessageBeep(uint type);
}
