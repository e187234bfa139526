/*
 * Draws each SizeItem row of the list as a rounded card with an icon, the name, its size and share
 * of Total, and a bar whose length is that share. Rows that are not SizeItem objects get only the
 * background fill.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Welmetia;

/// <summary>Bar-chart list: icon + name + right-aligned size, with a proportional bar per row.</summary>
internal sealed class SizeList : ListBox
{
    /// <summary>
    /// Denominator for every row's percentage and bar; callers set it to the sum they compare
    /// against, and the default of 1 keeps division defined.
    /// </summary>
    public long Total { get; set; } = 1;

    public SizeList()
    {
        DrawMode = DrawMode.OwnerDrawFixed;
        BorderStyle = BorderStyle.None;
        IntegralHeight = false;
        ItemHeight = 46;
        BackColor = UiKit.Field;
        ForeColor = UiKit.Ink;
        Font = new Font("Segoe UI", 9.75f);
        DarkUi.DarkScrollbars(this);
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        var g = e.Graphics;
        using (var bg = new SolidBrush(BackColor))
            g.FillRectangle(bg, e.Bounds);

        // The background is painted before this check, so an invalid index or non-SizeItem entry
        // still clears its old pixels.
        if (e.Index < 0 || e.Index >= Items.Count || Items[e.Index] is not SizeItem it) return;

        g.SmoothingMode = SmoothingMode.AntiAlias;
        bool sel = (e.State & DrawItemState.Selected) != 0;
        var row = new Rectangle(e.Bounds.X + 2, e.Bounds.Y + 2, e.Bounds.Width - 6, e.Bounds.Height - 4);

        using (var cb = new SolidBrush(sel ? Color.FromArgb(29, 58, 120) : Color.FromArgb(13, 22, 46)))
            UiKit.FillRounded(g, row, 8, cb);
        if (sel)
            using (var p = new Pen(UiKit.Accent)) UiKit.BorderRounded(g, row, 8, p);

        // A non-null Dir picks one glyph and the amber colour; file and tally rows share the other
        // glyph.
        string icon = it.Dir != null ? "\uE8B7" : "\uE8A5";
        Color iconCol = it.Dir != null ? DiskToolsForm.AccentAmber : UiKit.AccentSoft;
        using (var f = Glyphs.Font(13f))
            TextRenderer.DrawText(g, icon, f, new Rectangle(row.X + 8, row.Y, 26, row.Height), iconCol, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

        // For Size 250 and Total 1000, frac is 0.25 and the text shows "25%"; a Size above Total
        // clamps to 100%.
        double frac = Math.Clamp(it.Size / (double)Math.Max(1L, Total), 0, 1);
        string right = $"{DarkUi.FormatBytes(it.Size)}   {frac * 100:0.#}%";
        using var rf = new Font("Segoe UI", 8.75f);
        // The size text keeps a fixed 150 px column, so the name gets the rest of the width and is
        // cut with an ellipsis.
        int rightW = 150;
        var nameFlags = TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix;
        TextRenderer.DrawText(g, it.Name, Font,
            new Rectangle(row.X + 40, row.Y + 4, row.Width - 40 - rightW - 10, 20), UiKit.Ink, nameFlags);
        TextRenderer.DrawText(g, right, rf, new Rectangle(row.Right - rightW - 8, row.Y + 4, rightW, 20),
            UiKit.InkSoft, TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);

        // proportional bar
        var bar = new Rectangle(row.X + 40, row.Bottom - 14, row.Width - 52, 6);
        using (var bb = new SolidBrush(Color.FromArgb(24, 36, 68)))
            UiKit.FillRounded(g, bar, 3, bb);
        int w = (int)(bar.Width * frac);
        // Fills under 6 px are skipped: with a 600 px bar and frac 0.005, w is 3 and only the
        // track shows.
        if (w >= 6)
            using (var bb = new LinearGradientBrush(bar, DiskToolsForm.AccentAmber, DarkUi.Orange, LinearGradientMode.Horizontal))
                UiKit.FillRounded(g, new Rectangle(bar.X, bar.Y, w, bar.Height), 3, bb);
    }
}
