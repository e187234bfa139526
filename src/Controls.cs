/*
 * Owner-drawn dark WinForms controls and the helpers they share. Glyphs picks an icon font once
 * from the installed families and caches its name. DarkTheme darkens a form's title bar through
 * DWM, finds the colour under a control and blends colours to fake opacity. DarkControl switches
 * on double-buffered user painting and repaints on enabled, text and focus changes; DarkCombo,
 * DarkCheck, PillButton and TabButton derive from it and keep hover, pressed or selection flags
 * that their OnPaint reads. FieldBox wraps another control in a rounded frame whose border follows
 * that control's focus, and all of them take colours and rounded shapes from UiKit.
 */
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace Welmetia;

// =====================================================================
// TOKEN MDL2 / FLUENT — Segoe Fluent Icons (Win11), Segoe MDL2 Assets (Win10)
// =====================================================================
internal static class Glyphs
{
    public const string Link = "\uE71B";
    public const string Person = "\uE77B";
    public const string Lock = "\uE72E";
    public const string Monitor = "\uE7F4"; // PC
    public const string Settings = "\uE713"; // gear
    public const string Clock = "\uE823";
    public const string Shield = "\uEA18";
    public const string Qr = "\uED14";
    public const string Play = "\uE768";
    public const string Stop = "\uE71A";
    public const string History = "\uE81C";
    public const string ChevronDown = "\uE70D";
    public const string Check = "\uE73E";
    public const string Eye = "\uE7B3";
    public const string File = DarkUi.GlyphDocument;
    public const string Search = DarkUi.GlyphSearch;
    public const string Folder = DarkUi.GlyphFolder;
    public const string Delete = DarkUi.GlyphDelete;
    public const string Refresh = DarkUi.GlyphRefresh;
    public const string Eraser = DarkUi.GlyphBroom;
    public const string Copy = DarkUi.GlyphCopy;
    /// <summary>
    /// Cog is an alias of Settings, so both names draw the same glyph.
    /// </summary>
    public const string Cog = Settings;
    /// <summary>
    /// Stays null until the first Font call, then holds the chosen family name for the rest of the
    /// process.
    /// </summary>
    private static string _family;

    /// <summary>
    /// On the first call, puts the installed family names in a set and takes the first of the two
    /// preferred icon fonts that is present. If neither is present it uses Segoe UI Symbol without
    /// checking that one. Each call returns a new Font that the caller owns; the paint methods
    /// below wrap it in using.
    /// </summary>
    public static Font Font(float size)
    {
        if (_family == null)
        {
            var set = FontFamily.Families.Select(f => f.Name).ToHashSet();
            _family = set.Contains("Segoe Fluent Icons") ? "Segoe Fluent Icons"
                : set.Contains("Segoe MDL2 Assets") ? "Segoe MDL2 Assets" : "Segoe UI Symbol";
        }
        return new Font(_family, size);
    }

    /// <summary>
    /// Builds a transparent, centred label showing the glyph, using AccentSoft when no colour is
    /// given. UseMnemonic is off so an ampersand in the text is drawn and not read as an access-key
    /// marker.
    /// </summary>
    public static Label MakeLabel(string glyph, Rectangle bounds, float size = 14, Color? color = null) => new()
    {
        Text = glyph, Font = Font(size), ForeColor = color ?? UiKit.AccentSoft, Bounds = bounds,
        TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.Transparent, UseMnemonic = false
    };
}

// =====================================================================
// DARK THEME — тёмный заголовок окна, фон под контролом, приглушение цвета
// =====================================================================
internal static class DarkTheme
{
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    /// <summary>
    /// DWM attributes need a window handle. If the handle does not exist yet, the work waits for
    /// HandleCreated; that handler stays subscribed, so a recreated handle gets the attributes
    /// again.
    /// </summary>
    public static void ApplyTitleBar(Form form)
    {
        void Apply()
        {
            // Any exception, such as dwmapi not loading, is swallowed. The return codes of the
            // colour calls are ignored, so a system that rejects them just keeps its default
            // caption colours.
            try
            {
                int useDark = 1;
                // Attribute 19 is tried only when the call with attribute 20 returns a non-zero
                // HRESULT.
                if (DwmSetWindowAttribute(form.Handle, 20, ref useDark, 4) != 0)
                {
                    DwmSetWindowAttribute(form.Handle, 19, ref useDark, 4); // Win10 older build
                }
                // ToWin32 packs the colour as a COLORREF (0x00BBGGRR), which is the layout DWM
                // expects for caption and text colours.
                int color = System.Drawing.ColorTranslator.ToWin32(UiKit.Navy1);
                DwmSetWindowAttribute(form.Handle, 35, ref color, 4); // DWMWA_CAPTION_COLOR
                int text = System.Drawing.ColorTranslator.ToWin32(UiKit.Ink);
                DwmSetWindowAttribute(form.Handle, 36, ref text, 4); // DWMWA_TEXT_COLOR
            }
            catch { }
        }

        if (form.IsHandleCreated)
        {
            Apply();
        }
        else
        {
            form.HandleCreated += (_, __) => Apply();
        }
    }

    // Фоновая поверхность под конкретным контролем: для вложенных карточек это
    // их заливка, иначе — фон родителя.
    public static Color BackUnder(Control c) =>
        c.Parent is RoundedPanel panel ? panel.Fill : (c.Parent?.BackColor ?? UiKit.Navy1);

    // Приглушает цвет под фон (имитация opacity).
    public static Color Dim(Color c, Color over, int alpha) => Color.FromArgb(
        (c.R * (255 - alpha) + over.R * alpha) / 255,
        (c.G * (255 - alpha) + over.G * alpha) / 255,
        (c.B * (255 - alpha) + over.B * alpha) / 255);
}

// =====================================================================
// DARK CONTROLS — кастомные элементы вместо системных контролов WinForms, чтобы
// никакие нативные визуалы не просачивались в UI.
// =====================================================================
internal abstract class DarkControl : Control
{
    /// <summary>
    /// UserPaint and AllPaintingInWmPaint send all drawing through OnPaintBackground and OnPaint.
    /// ResizeRedraw repaints the whole control after a size change, and double buffering keeps
    /// those repaints from flickering.
    /// </summary>
    protected DarkControl()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        Font = new Font("Segoe UI", 10f);
        ForeColor = UiKit.Ink;
    }

    /// <summary>
    /// Fills the rectangle with the surface behind the control (a RoundedPanel's fill or the
    /// parent's BackColor). That way the corners outside the rounded shapes that subclasses draw
    /// match their surroundings.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e)
    {
        using var b = new SolidBrush(DarkTheme.BackUnder(this));
        e.Graphics.FillRectangle(b, ClientRectangle);
    }

    /// <summary>
    /// Each of these overrides invalidates before the base method raises its event, because
    /// enabled, text and focus all change what OnPaint draws.
    /// </summary>
    protected override void OnEnabledChanged(EventArgs e)
    {
        Invalidate();
        base.OnEnabledChanged(e);
    }

    protected override void OnTextChanged(EventArgs e)
    {
        Invalidate();
        base.OnTextChanged(e);
    }

    protected override void OnGotFocus(EventArgs e)
    {
        Invalidate();
        base.OnGotFocus(e);
    }

    protected override void OnLostFocus(EventArgs e)
    {
        Invalidate();
        base.OnLostFocus(e);
    }
}

// =====================================================================
// FIELD BOX — тёмно-синий закруглённый бокс с тонкой обводкой вокруг вложенного контрола
// =====================================================================
internal sealed class FieldBox : Panel
{
    /// <summary>
    /// The hosted control, which this box owns as its only child and positions in OnLayout.
    /// </summary>
    private readonly Control _inner;
    private readonly int _innerX;
    /// <summary>
    /// Mirrors whether the hosted control has focus; OnPaint reads it to choose the border colour.
    /// </summary>
    private bool _focused;

    /// <summary>
    /// innerX is the horizontal inset on both sides of the hosted control. Clicking the frame
    /// outside that control passes focus into it, which is why the whole box shows an I-beam
    /// cursor.
    /// </summary>
    public FieldBox(Control inner, int innerX = 12)
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        _inner = inner;
        _innerX = innerX;
        Controls.Add(inner);
        inner.GotFocus += (_, _) => { _focused = true; Invalidate(); };
        inner.LostFocus += (_, _) => { _focused = false; Invalidate(); };
        Click += (_, _) => inner.Focus();
        Cursor = Cursors.IBeam;
    }

    /// <summary>
    /// Centres the hosted control vertically at its own height and stretches it between the insets.
    /// Example: Width 200, Height 36, inner height 22, innerX 12 gives bounds (12, 7, 176, 22).
    /// </summary>
    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        _inner.SetBounds(_innerX, (Height - _inner.Height) / 2, Width - _innerX * 2, _inner.Height);
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        using var b = new SolidBrush(DarkTheme.BackUnder(this));
        e.Graphics.FillRectangle(b, ClientRectangle);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // The rectangle is one pixel smaller than the client area so the right and bottom strokes
        // of the one-pixel border are not clipped.
        var rect = new Rectangle(0, 0, Width - 1, Height - 1);
        using (var fill = new SolidBrush(UiKit.Field))
        {
            UiKit.FillRounded(e.Graphics, rect, 8, fill);
        }
        using var pen = new Pen(_focused ? UiKit.Accent : UiKit.FieldLine);
        UiKit.BorderRounded(e.Graphics, rect, 8, pen);
    }
}

/// <summary>
/// A drop-down selector drawn entirely by hand. Its list is a ContextMenuStrip built fresh on each
/// open, and its selection is an index into Items where -1 means nothing is selected.
/// </summary>
internal sealed class DarkCombo : DarkControl
{
    private bool _hover;
    /// <summary>
    /// True while the drop-down menu is showing; OnPaint then draws the accent border.
    /// </summary>
    private bool _open;

    public DarkCombo()
    {
        Cursor = Cursors.Hand;
        TabStop = true;
        Height = 34;
    }

    /// <summary>
    /// Adding or removing items does not repaint or change SelectedIndex. SelectedItem checks the
    /// range again, so an index that is now out of range reads as null.
    /// </summary>
    public List<object> Items { get; } = [];
    public event EventHandler SelectedIndexChanged;

    /// <summary>
    /// -1 means no selection, and in that state OnPaint draws Placeholder in the soft ink colour.
    /// </summary>
    private int _selected = -1;
    public string Placeholder { get; set; } = "";

    /// <summary>
    /// Out-of-range values are turned into -1 and clear the selection instead of throwing.
    /// SelectedIndexChanged fires only on a real change. Example: with 3 items, setting 5 stores
    /// -1, or does nothing if the index is already -1.
    /// </summary>
    public int SelectedIndex
    {
        get => _selected;
        set
        {
            if (value < -1 || value >= Items.Count)
            {
                value = -1;
            }
            if (_selected == value) return;
            _selected = value;
            Invalidate();
            SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public object SelectedItem => _selected >= 0 && _selected < Items.Count ? Items[_selected] : null;

    protected override void OnMouseEnter(EventArgs e)
    {
        _hover = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _hover = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Only a left press on an enabled control takes focus and opens the list.
        if (e.Button == MouseButtons.Left && Enabled)
        {
            Focus();
            OpenList();
        }
    }

    /// <summary>
    /// Claiming Up and Down stops the form from using them to move focus, so OnKeyDown receives
    /// them and can step the selection.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) =>
        keyData is Keys.Up or Keys.Down || base.IsInputKey(keyData);

    /// <summary>
    /// Down moves to the next item and stops at the last; Up moves back and stops at 0. From -1,
    /// Down selects 0 and Up gives Math.Max(0, -2) = 0. Alt+Down, Space and F4 open the list, and
    /// all keys are ignored while Items is empty.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (!Enabled || Items.Count == 0) return;
        if (e.KeyCode == Keys.Down && !e.Alt) { SelectedIndex = Math.Min(Items.Count - 1, _selected + 1); return; }
        if (e.KeyCode == Keys.Up) { SelectedIndex = Math.Max(0, _selected - 1); return; }
        if (e.KeyCode is Keys.Space or Keys.F4 || (e.Alt && e.KeyCode == Keys.Down)) OpenList();
    }

    /// <summary>
    /// Creates a menu at least as wide as the combo, with one item per entry and the current one in
    /// bold. The bold font lives only as long as the menu, because it is disposed in the menu's
    /// Disposed handler.
    /// </summary>
    private void OpenList()
    {
        if (Items.Count == 0) return;
        var menu = new ContextMenuStrip
        {
            Renderer = new DarkMenuRenderer(),
            ShowImageMargin = false,
            ShowCheckMargin = false,
            Font = Font,
            MinimumSize = new Size(Width, 0)
        };
        var bold = new Font(Font, FontStyle.Bold);
        menu.Disposed += (_, _) => bold.Dispose();
        for (var i = 0; i < Items.Count; i++)
        {
            // The for-loop variable is shared by every iteration, so each Click handler needs its
            // own copy of the index.
            var index = i;
            var item = new ToolStripMenuItem(Items[i]?.ToString() ?? "")
            {
                Padding = new Padding(4, 6, 4, 6),
                Font = i == _selected ? bold : Font
            };
            item.Click += (_, _) => SelectedIndex = index;
            menu.Items.Add(item);
        }
        // Closing clears the open state and repaints. The menu is disposed later through
        // BeginInvoke, after its own Closed handler has returned.
        menu.Closed += (_, _) =>
        {
            _open = false;
            Invalidate();
            BeginInvoke(new Action(menu.Dispose)); // не удалять объект из своего Closed
        };
        _open = true;
        Invalidate();
        // The menu opens just below the control with a two-pixel gap.
        menu.Show(this, new Point(0, Height + 2));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var rect = new Rectangle(0, 0, Width - 1, Height - 1);
        // When disabled, the field colour is blended 120/255 of the way toward the surface behind
        // the control.
        using (var fill = new SolidBrush(Enabled ? UiKit.Field : DarkTheme.Dim(UiKit.Field, DarkTheme.BackUnder(this), 120)))
        {
            UiKit.FillRounded(g, rect, 8, fill);
        }
        // Border priority: open or focused takes the accent colour, then hover while enabled,
        // otherwise the normal field line.
        var edge = _open || Focused ? UiKit.Accent
            : _hover && Enabled ? DarkTheme.Dim(UiKit.FieldLine, UiKit.AccentSoft, 90)
            : UiKit.FieldLine;
        using (var pen = new Pen(edge))
        {
            UiKit.BorderRounded(g, rect, 8, pen);
        }

        var text = SelectedItem?.ToString() ?? Placeholder;
        var color = !Enabled ? UiKit.InkSoft : SelectedItem == null ? UiKit.InkSoft : UiKit.Ink;
        // The text area leaves 14 px on the left and 36 px on the right, where the chevron is
        // centred in a 24 px box starting at Width - 34.
        var textRect = new Rectangle(14, 0, Width - 14 - 36, Height);
        TextRenderer.DrawText(g, text, Font, textRect, color,
            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        using var arrow = Glyphs.Font(9);
        TextRenderer.DrawText(g, Glyphs.ChevronDown, arrow, new Rectangle(Width - 34, 0, 24, Height),
            Enabled ? UiKit.AccentSoft : UiKit.InkSoft, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}

/// <summary>
/// A check box drawn by hand: a rounded 18 px box followed by the control's Text. It toggles on
/// click and on Space released.
/// </summary>
internal sealed class DarkCheck : DarkControl
{
    private bool _checked;
    private bool _hover;

    public DarkCheck()
    {
        Cursor = Cursors.Hand;
        TabStop = true;
        Height = 22;
        Font = new Font("Segoe UI", 9.75f);
    }

    /// <summary>
    /// CheckedChanged fires only when the value actually changes, so setting the current value
    /// again is silent.
    /// </summary>
    public bool Checked
    {
        get => _checked;
        set
        {
            if (_checked == value) return;
            _checked = value;
            Invalidate();
            CheckedChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public event EventHandler CheckedChanged;

    protected override void OnMouseEnter(EventArgs e)
    {
        _hover = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _hover = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    /// <summary>
    /// The state flips before base.OnClick raises Click, so Click handlers already see the new
    /// value. A disabled control neither takes focus nor toggles.
    /// </summary>
    protected override void OnClick(EventArgs e)
    {
        if (Enabled)
        {
            Focus();
            Checked = !Checked;
        }
        base.OnClick(e);
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        if (e.KeyCode == Keys.Space && Enabled) Checked = !Checked;
    }

    /// <summary>
    /// The box sits at x = 1 and is centred vertically; Height 22 gives (1, 2, 18, 18). The label
    /// starts 12 px after the box, at x = 30. A checked box is filled with the accent and a white
    /// check; an unchecked one gets a 1.4 px border that brightens on hover or focus.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        const int box = 18;
        var boxRect = new Rectangle(1, (Height - box) / 2, box, box);
        var under = DarkTheme.BackUnder(this);
        if (_checked)
        {
            using (var fill = new SolidBrush(Enabled ? UiKit.Accent : DarkTheme.Dim(UiKit.Accent, under, 150)))
            {
                UiKit.FillRounded(g, boxRect, 4, fill);
            }
            using var glyphFont = Glyphs.Font(9);
            TextRenderer.DrawText(g, Glyphs.Check, glyphFont, boxRect, Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
        else
        {
            using (var fill = new SolidBrush(UiKit.Field))
            {
                UiKit.FillRounded(g, boxRect, 4, fill);
            }
            using var pen = new Pen(!Enabled ? DarkTheme.Dim(UiKit.FieldLine, under, 120)
                : _hover || Focused ? UiKit.AccentSoft
                : DarkTheme.Dim(UiKit.FieldLine, UiKit.AccentSoft, 60), 1.4f);
            UiKit.BorderRounded(g, boxRect, 4, pen);
        }

        var color = Enabled ? UiKit.Ink : DarkTheme.Dim(UiKit.InkSoft, under, 90);
        TextRenderer.DrawText(g, Text, Font, new Rectangle(box + 12, 0, Width - box - 12, Height),
            color, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }
}

/// <summary>
/// A rounded button with three looks, Danger, Primary and plain, where plain can also show a
/// Checked state. Implementing IButtonControl lets a form treat it as an accept or cancel button
/// through PerformClick.
/// </summary>
internal sealed class PillButton : DarkControl, IButtonControl
{
    public PillButton()
    {
        Cursor = Cursors.Hand;
        TabStop = true;
    }

    /// <summary>
    /// Each of these setters repaints even when the value is unchanged.
    /// </summary>
    public bool Primary { get => _primary; set { _primary = value; Invalidate(); } }
    public bool Checked { get => _checked; set { _checked = value; Invalidate(); } }
    public bool Danger { get => _danger; set { _danger = value; Invalidate(); } }

    /// <summary>
    /// A null glyph is stored as empty, so OnPaint can test Length directly.
    /// </summary>
    public string Glyph { get => _glyph; set { _glyph = value ?? ""; Invalidate(); } }

    private bool _primary, _hover, _pressed, _checked, _danger;
    private string _glyph = "";

    public DialogResult DialogResult { get; set; }

    /// <summary>
    /// This control draws no separate default-button state, so the form's notification has no
    /// effect.
    /// </summary>
    public void NotifyDefault(bool value)
    {
    }

    /// <summary>
    /// Raises Click only while enabled, whether it is called by the form or by OnKeyUp.
    /// </summary>
    public void PerformClick()
    {
        if (Enabled) OnClick(EventArgs.Empty);
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        _hover = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _hover = false;
        // Leaving the control also drops the pressed look, so releasing the mouse outside does not
        // leave it drawn pressed.
        _pressed = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left)
        {
            _pressed = true;
            Invalidate();
        }
        base.OnMouseDown(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        _pressed = false;
        Invalidate();
        base.OnMouseUp(e);
    }

    /// <summary>
    /// Enter is claimed as this control's own key, so the form's default-button handling does not
    /// click it on key-down as well as OnKeyUp.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) => keyData == Keys.Enter || base.IsInputKey(keyData);

    /// <summary>
    /// The click runs on key release, for both Enter and Space.
    /// </summary>
    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        if (e.KeyCode is Keys.Enter or Keys.Space) PerformClick();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var rect = new Rectangle(0, 0, Width - 1, Height - 1);
        var under = DarkTheme.BackUnder(this);

        // Danger wins over Primary, and Primary over the plain style. Disabled gradients are
        // blended 140/255 toward the surface behind the control.
        if (_danger)
        {
            var topColor = _pressed ? Color.FromArgb(70, 14, 30) : _hover ? Color.FromArgb(128, 30, 52) : Color.FromArgb(108, 24, 44);
            var bottomColor = _pressed ? Color.FromArgb(60, 12, 26) : Color.FromArgb(78, 16, 34);
            if (!Enabled) { topColor = DarkTheme.Dim(topColor, under, 140); bottomColor = DarkTheme.Dim(bottomColor, under, 140); }
            using (var fill = new LinearGradientBrush(new Rectangle(0, 0, Width, Height + 1), topColor, bottomColor, LinearGradientMode.Vertical))
            {
                UiKit.FillRounded(g, rect, 9, fill);
            }
            using var pen = new Pen(Enabled ? DarkUi.Red : DarkTheme.Dim(UiKit.FieldLine, under, 60));
            UiKit.BorderRounded(g, rect, 9, pen);
        }
        else if (_primary)
        {
            var topColor = _pressed ? Color.FromArgb(37, 99, 235) : _hover ? Color.FromArgb(80, 160, 255) : Color.FromArgb(59, 145, 255);
            var bottomColor = _pressed ? Color.FromArgb(29, 78, 216) : Color.FromArgb(29, 99, 230);
            if (!Enabled) { topColor = DarkTheme.Dim(topColor, under, 140); bottomColor = DarkTheme.Dim(bottomColor, under, 140); }
            using (var fill = new LinearGradientBrush(new Rectangle(0, 0, Width, Height + 1), topColor, bottomColor, LinearGradientMode.Vertical))
            {
                UiKit.FillRounded(g, rect, 9, fill);
            }
            using var pen = new Pen(Enabled ? Color.FromArgb(120, 190, 255) : DarkTheme.Dim(UiKit.FieldLine, under, 60));
            UiKit.BorderRounded(g, rect, 9, pen);
        }
        else
        {
            using (var fill = new SolidBrush(_pressed ? Color.FromArgb(20, 36, 72)
                : _checked ? Color.FromArgb(22, 40, 82)
                : _hover && Enabled ? Color.FromArgb(16, 30, 62) : UiKit.Field))
            {
                UiKit.FillRounded(g, rect, 9, fill);
            }
            using var pen = new Pen(!Enabled ? DarkTheme.Dim(UiKit.FieldLine, under, 100)
                : _checked ? UiKit.AccentCyan
                : _hover ? UiKit.AccentSoft : Color.FromArgb(52, 92, 160), _checked ? 2f : 1f);
            // The 2 px checked outline is drawn one pixel inside the edge so the wider pen is not
            // clipped.
            UiKit.BorderRounded(g, _checked ? new Rectangle(1, 1, Width - 3, Height - 3) : rect, 9, pen);
        }

        var color = _primary || _danger ? Color.White : UiKit.Ink;
        var glyphColor = _danger ? Color.FromArgb(252, 165, 165) : _primary ? Color.White : _checked ? UiKit.AccentCyan : UiKit.AccentSoft;
        if (!Enabled) { color = DarkTheme.Dim(color, under, 130); glyphColor = DarkTheme.Dim(glyphColor, under, 130); }
        // Only a Primary button at least 40 px tall gets the bold 11 pt font; all others use 10.25
        // pt.
        using var font = new Font(
            _primary || _danger ? "Segoe UI Semibold" : "Segoe UI",
            _primary && Height >= 40 ? 11f : 10.25f,
            _primary && Height >= 40 ? FontStyle.Bold : FontStyle.Regular);
        using var glyphFont = Glyphs.Font(_primary ? 13f : 14f);
        const TextFormatFlags fmt = TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
        // Glyph, gap and text are measured and centred as one group. Example: Width 160, glyph 20
        // and text 60 give a gap of 12, a total of 92 and a start of 34, so the text begins at 66.
        var textSize = TextRenderer.MeasureText(g, Text, font, Size.Empty, fmt);
        var glyphSize = _glyph.Length > 0 ? TextRenderer.MeasureText(g, _glyph, glyphFont, Size.Empty, fmt) : Size.Empty;
        // Empty text counts as zero size, so a glyph-only button has no gap and its glyph is
        // centred.
        if (string.IsNullOrEmpty(Text)) textSize = Size.Empty;
        var gap = _glyph.Length > 0 && textSize.Width > 0 ? 12 : 0;
        var total = glyphSize.Width + gap + textSize.Width;
        var start = (Width - total) / 2;
        if (_glyph.Length > 0)
        {
            TextRenderer.DrawText(g, _glyph, glyphFont, new Rectangle(start, 0, glyphSize.Width, Height), glyphColor, fmt | TextFormatFlags.VerticalCenter);
        }
        // The text rectangle gets 2 px extra width beyond the measured size.
        TextRenderer.DrawText(g, Text, font, new Rectangle(start + glyphSize.Width + gap, 0, textSize.Width + 2, Height), color, fmt | TextFormatFlags.VerticalCenter);
    }
}

/// <summary>
/// A tab header drawn with only its top corners rounded. Selected gives it the blue gradient; Enter
/// or Space on release raise Click.
/// </summary>
internal sealed class TabButton : DarkControl
{
    public TabButton()
    {
        Cursor = Cursors.Hand;
        TabStop = true;
    }

    public string Glyph { get; set; } = "";

    /// <summary>
    /// Changing Selected repaints at once; Glyph is only read by the next paint.
    /// </summary>
    public bool Selected
    {
        get => _selected;
        set { _selected = value; Invalidate(); }
    }

    private bool _selected, _hover;

    protected override void OnMouseEnter(EventArgs e)
    {
        _hover = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _hover = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        if (e.KeyCode is Keys.Enter or Keys.Space) OnClick(EventArgs.Empty);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The path spans the full Height with a 10 px radius on the top corners only.
        using var path = UiKit.RoundedTopRect(new Rectangle(0, 0, Width - 1, Height), 10);
        if (_selected)
        {
            using var fill = new LinearGradientBrush(new Rectangle(0, 0, Width, Height + 1), Color.FromArgb(59, 145, 255), Color.FromArgb(29, 99, 230), LinearGradientMode.Vertical);
            g.FillPath(fill, path);
            using var pen = new Pen(Color.FromArgb(120, 190, 255));
            g.DrawPath(pen, path);
        }
        else
        {
            using var fill = new SolidBrush(_hover ? Color.FromArgb(18, 30, 60) : UiKit.PanelFill);
            g.FillPath(fill, path);
            using var pen = new Pen(UiKit.SurfaceLine);
            g.DrawPath(pen, path);
        }
        var color = _selected ? Color.White : _hover ? UiKit.Ink : UiKit.InkSoft;
        using var font = new Font("Segoe UI Semibold", 10.5f, _selected ? FontStyle.Bold : FontStyle.Regular);
        using var glyphFont = Glyphs.Font(14);
        const TextFormatFlags fmt = TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
        var textSize = TextRenderer.MeasureText(g, Text, font, Size.Empty, fmt);
        var glyphSize = TextRenderer.MeasureText(g, Glyph, glyphFont, Size.Empty, fmt);
        // The 12 px gap is always reserved between glyph and text. Example: Width 140, glyph 18
        // and text 50 give a start of (140 - 80) / 2 = 30.
        var start = (Width - (glyphSize.Width + 12 + textSize.Width)) / 2;
        TextRenderer.DrawText(g, Glyph, glyphFont, new Rectangle(start, 0, glyphSize.Width, Height), _selected ? Color.White : UiKit.AccentSoft, fmt | TextFormatFlags.VerticalCenter);
        TextRenderer.DrawText(g, Text, font, new Rectangle(start + glyphSize.Width + 12, 0, textSize.Width + 2, Height), color, fmt | TextFormatFlags.VerticalCenter);
    }
}
