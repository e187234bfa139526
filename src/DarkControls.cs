/*
 * A numeric spin field and a progress bar, each painted by hand as one rounded surface. DarkNumber
 * holds an int behind a borderless TextBox child, and every change goes through the Value setter
 * or Commit. Both clamp to Minimum..Maximum and raise ValueChanged only when the stored number
 * really changes. DarkProgress clamps Value to 0..Maximum, repaints on each set, and draws a
 * gradient fill sized by Value/Maximum over a pill-shaped track.
 */
namespace Welmetia;

// Web-design controls: flat rounded surfaces, Navy/Blue palette, Segoe-iconed spin caps,
// gradient progress bar. No frameworks beyond WinForms. Colors/geometry shared via UiKit.

// Web-design spin/numeric field: editable text + stacked up/down caps in a divided rail,
// drawn as one rounded surface. Arrows work,
// mouse wheel works, typed values clamp to range on commit.
sealed class DarkNumber : Panel
{
    readonly TextBox _box;
    /// <summary>
    /// The last committed, clamped number; the box text can differ from it while the user is
    /// typing.
    /// </summary>
    int _value;
    /// <summary>
    /// Chooses the accent or the plain border color in OnPaint.
    /// </summary>
    bool _focused;

    public int Minimum { get; }
    public int Maximum { get; }
    public event EventHandler? ValueChanged;

    public DarkNumber(int min, int max, int value)
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
               | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Minimum = min;
        Maximum = max;
        _box = new TextBox
        {
            BorderStyle = BorderStyle.None, BackColor = UiKit.Field,
            ForeColor = UiKit.Ink, Font = new Font("Segoe UI", 11f),
        };
        Controls.Add(_box);
        // min must not exceed max, or Math.Clamp throws ArgumentException.
        _value = Math.Clamp(value, min, max);
        _box.Text = _value.ToString();

        _box.GotFocus += (_, _) => { _focused = true; Invalidate(); };
        // Leaving the box commits whatever was typed.
        _box.LostFocus += (_, _) => { _focused = false; Commit(); Invalidate(); };
        _box.KeyDown += (_, e) =>
        {
            // Value += 1 first reads the getter, which commits typed text, then sets it. With "7"
            // typed over a stored 5, the result is 8, and ValueChanged fires twice.
            if (e.KeyCode == Keys.Up) { Value += 1; e.Handled = true; }
            else if (e.KeyCode == Keys.Down) { Value -= 1; e.Handled = true; }
            else if (e.KeyCode == Keys.Enter) { Commit(); e.SuppressKeyPress = true; }
        };
        // Only digits and control characters get through, so a minus sign can't be typed; negative
        // values are reached only by stepping.
        _box.KeyPress += (_, e) => { if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar)) e.Handled = true; };
        // Each wheel notch steps by exactly one, whatever the size of Delta.
        _box.MouseWheel += (_, e) => Value += e.Delta > 0 ? 1 : -1;
        Cursor = Cursors.Hand;
    }

    public int Value
    {
        // Reading Value commits pending text, so a read can rewrite the box and raise
        // ValueChanged.
        get { Commit(); return _value; }
        set
        {
            int v = Math.Clamp(value, Minimum, Maximum);
            // The text is rewritten even when the value is unchanged, which drops any uncommitted
            // typing. Setting 150 with Maximum 100 shows "100".
            _box.Text = v.ToString();
            if (v != _value) { _value = v; ValueChanged?.Invoke(this, EventArgs.Empty); }
        }
    }

    void Commit()
    {
        // Unparsable text, such as an empty box, reverts to the stored value. "999" with Maximum
        // 100 becomes 100 and the box is rewritten.
        if (!int.TryParse(_box.Text, out int v)) v = _value;
        v = Math.Clamp(v, Minimum, Maximum);
        if (_box.Text != v.ToString()) _box.Text = v.ToString();
        if (v != _value) { _value = v; ValueChanged?.Invoke(this, EventArgs.Empty); }
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        // The box sits 12 px in, is centred vertically, and leaves 40 px on the right for the cap
        // rail.
        _box.SetBounds(12, (Height - _box.Height) / 2, Width - 12 - 40, _box.Height);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // The rightmost 34 px are the caps; with Height 32, a click at Y below 16 steps up and
        // anything lower steps down.
        if (e.X >= Width - 34)
            Value = Value + (e.Y < Height / 2 ? 1 : -1);  // stacked divided caps
        else
            _box.Focus();
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // Painting the color behind the control lets the rounded corners blend into it.
        using var bg = new SolidBrush(DarkTheme.BackUnder(this));
        e.Graphics.FillRectangle(bg, ClientRectangle);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // One pixel less in each dimension keeps the border stroke inside the client area.
        var r = new Rectangle(0, 0, Width - 1, Height - 1);
        using (var fill = new SolidBrush(UiKit.Field))
            UiKit.FillRounded(g, r, 8, fill);
        using (var pen = new Pen(_focused ? UiKit.Accent : UiKit.FieldLine))
            UiKit.BorderRounded(g, r, 8, pen);
        using (var rail = new Pen(UiKit.FieldLine))
            g.DrawLine(rail, Width - 36, 6, Width - 36, Height - 7);

        using var gf = Glyphs.Font(8);
        var tf = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter;
        // Each glyph rectangle covers one half of the height, matching the Height / 2 split that
        // OnMouseDown tests.
        TextRenderer.DrawText(g, DarkUi.GlyphUp, gf, new Rectangle(Width - 34, 2, 30, Height / 2 - 2), UiKit.AccentSoft, tf);
        TextRenderer.DrawText(g, DarkUi.GlyphDown, gf, new Rectangle(Width - 34, Height / 2, 30, Height / 2 - 2), UiKit.AccentSoft, tf);
    }
}

// Web-design rounded progress bar (custom-drawn like the other controls — native ProgressBar
// has sharp corners that clash with the system).
sealed class DarkProgress : DarkControl
{
    int _maximum = 100;
    int _value;
    /// <summary>
    /// At least 1 so the fill fraction never divides by zero. Lowering it below Value lowers Value too.
    /// </summary>
    public int Maximum { get => _maximum; set { _maximum = Math.Max(1, value); _value = Math.Min(_value, _maximum); Invalidate(); } }
    public int Value { get => _value; set { _value = Math.Clamp(value, 0, _maximum); Invalidate(); } }

    public DarkProgress() => Height = 12;

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        var track = new Rectangle(0, 0, Width - 1, Height - 1);
        // A radius of half the height makes both ends semicircular.
        int rad = Math.Max(1, Height / 2);
        using (var fill = new SolidBrush(UiKit.Field))
            UiKit.FillRounded(g, track, rad, fill);
        using (var pen = new Pen(UiKit.FieldLine))
            UiKit.BorderRounded(g, track, rad, pen);

        // Width 201, Value 25 and Maximum 100 give 200 × 0.25 = 50 px.
        int fw = (int)((Width - 1) * (_value / (double)_maximum));
        // Below the bar's height the fill is skipped and only the track shows. With Height 12 and
        // Width 201, Value 5 gives 10 px (not drawn) and Value 6 gives 12 px (drawn).
        if (fw >= Height)
        {
            var bar = new Rectangle(0, 0, fw, Height - 1);
            // The gradient spans only the filled width, so the full blue-to-cyan range shows at
            // any progress.
            using var grad = new System.Drawing.Drawing2D.LinearGradientBrush(
                new Rectangle(0, 0, Math.Max(1, fw), Height), Color.FromArgb(37, 99, 235), UiKit.AccentCyan,
                System.Drawing.Drawing2D.LinearGradientMode.Horizontal);
            UiKit.FillRounded(g, bar, rad, grad);
        }
    }
}
