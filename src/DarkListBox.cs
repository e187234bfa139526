/*
 * A ListBox whose rows are owner-drawn as rounded cards. Each row is cleared to the list
 * background, then filled and bordered in highlight tones when selected. A glyph can come first,
 * followed by one or two text lines. PrimaryText and SecondaryText are caller-supplied functions
 * that map an item to its strings. When SecondaryText is null or returns empty for an item, that
 * row shows a single centred line.
 */
using System.Drawing.Drawing2D;

namespace Welmetia;

/// <summary>Custom-drawn list rows (Field cards, accent border when selected) instead of the
/// plain white ListBox. Rows use rounded corners like the dashboard's cards and chips.</summary>
sealed class DarkListBox : ListBox
{
    public Func<object, string>? SecondaryText { get; set; }
    /// <summary>
    /// A null item maps to an empty string.
    /// </summary>
    public Func<object, string> PrimaryText { get; set; } = o => o?.ToString() ?? "";
    /// <summary>
    /// Empty means no glyph column, and the text starts 12 px into the card.
    /// </summary>
    public string ItemGlyph { get; set; } = "";
    public Color ItemGlyphColor { get; set; } = UiKit.AccentSoft;

    public DarkListBox(Color background, int itemHeight = 44)
    {
        DrawMode = DrawMode.OwnerDrawFixed;
        BorderStyle = BorderStyle.None;
        IntegralHeight = false;
        ItemHeight = itemHeight;
        BackColor = background;
        ForeColor = UiKit.Ink;
        Font = new Font("Segoe UI", 9.75f);
        DarkUi.DarkScrollbars(this);
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        var g = e.Graphics;
        using (var back = new SolidBrush(BackColor))
            g.FillRectangle(back, e.Bounds);
        // The index is -1 when there is nothing to draw; the background is still cleared first.
        if (e.Index < 0 || e.Index >= Items.Count)
            return;

        g.SmoothingMode = SmoothingMode.AntiAlias;
        var obj = Items[e.Index];
        // The insets are 2 px left and 4 px right, plus 2 px top and bottom, leaving gaps between
        // stacked cards.
        var cell = new Rectangle(e.Bounds.X + 2, e.Bounds.Y + 2, e.Bounds.Width - 6, e.Bounds.Height - 4);
        bool selected = (e.State & DrawItemState.Selected) != 0;

        using (var fill = new SolidBrush(selected ? Color.FromArgb(29, 58, 120) : UiKit.Field))
            UiKit.FillRounded(g, cell, 8, fill);
        using (var border = new Pen(selected ? UiKit.Accent : Color.FromArgb(30, 44, 78)))
            UiKit.BorderRounded(g, cell, 8, border);

        int textLeft = cell.X + 12;
        if (ItemGlyph.Length > 0)
        {
            using (var gFont = Glyphs.Font(13))
            {
                TextRenderer.DrawText(g, ItemGlyph, gFont, new Rectangle(textLeft, cell.Y, 24, cell.Height),
                    ItemGlyphColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                // Text moves past the 24 px glyph box and a 10 px gap.
                textLeft += 34;
            }
        }

        var flags = TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix
            | TextFormatFlags.EndEllipsis;
        string? secondary = SecondaryText?.Invoke(obj);
        // Leaves 10 px padding before the cell's right edge.
        int textWidth = cell.Right - textLeft - 10;
        if (string.IsNullOrEmpty(secondary))
        {
            TextRenderer.DrawText(g, PrimaryText(obj), Font,
                new Rectangle(textLeft, cell.Y, textWidth, cell.Height), UiKit.Ink, flags | TextFormatFlags.VerticalCenter);
        }
        else
        {
            using var bold = new Font("Segoe UI Semibold", 9.75f);
            using var small = new Font("Segoe UI", 8.25f);
            // The lines split at the cell middle. With itemHeight 44 the cell is 40: primary sits
            // at y+4, height 20, bottom-aligned; secondary sits at y+20, height 16, top-aligned.
            TextRenderer.DrawText(g, PrimaryText(obj), bold,
                new Rectangle(textLeft, cell.Y + 4, textWidth, cell.Height / 2), UiKit.Ink, flags | TextFormatFlags.Bottom);
            TextRenderer.DrawText(g, secondary, small,
                new Rectangle(textLeft, cell.Y + cell.Height / 2, textWidth, cell.Height / 2 - 4), UiKit.InkSoft, flags | TextFormatFlags.Top);
        }
    }
}
