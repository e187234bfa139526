/*
 * Holds clipboard history entries (text, or PNG bytes with an optional thumbnail and pixel size),
 * the history options, an owner-drawn list that paints each entry as a card, and a dialog that
 * edits the options. ClipList classifies and measures each entry with KindOf and SizeOf and draws
 * a tile, a size pill, a copy button, a pin mark, the title and the time. It keeps the index of
 * the copy button under the mouse in _hoverCopy for the highlight, and raises CopyRequested when
 * that button is clicked. The dialog reads ClipboardHistoryStore.Options when it is built and
 * writes a new ClipboardOptions through SaveOptions on save.
 */
namespace Welmetia;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;

/// <summary>
/// An entry is an image exactly when ImagePng is non-null; Text stays required in both cases.
/// </summary>
public sealed record ClipboardHistoryEntry(DateTime When, string Text, byte[]? ImagePng)
{
    public bool IsImage => ImagePng != null;

    public Bitmap? Thumb { get; init; }

    public int ImageWidth { get; init; }

    public int ImageHeight { get; init; }

    public string? ImageHash { get; init; }

    /// <summary>
    /// Text longer than 80 characters is cut to its first 80 plus an ellipsis. Image size uses
    /// integer division, so 5000 bytes shows 4 KB and anything under 1024 bytes shows 0 KB. An
    /// ImageWidth of 0 drops the dimensions from the label.
    /// </summary>
    public string Preview
    {
        get
        {
            if (!IsImage)
            {
                return Text.Length <= 80 ? Text : Text[..80] + "…";
            }

            return ImageWidth > 0
                ? $"[Resim, {ImageWidth}×{ImageHeight}, {ImagePng!.Length / 1024} KB]"
                : $"[Resim, {ImagePng!.Length / 1024} KB]";
        }
    }
}

public sealed class ClipboardOptions
{
    public List<string> IgnoredApps { get; set; } = new()
    {
        "KeePass.exe",
        "KeePassXC.exe",
        "1Password.exe",
        "Bitwarden.exe"
    };

    /// <summary>
    /// Defaults to 0. The options dialog can only show 0, 5, 15 and 60.
    /// </summary>
    public int AutoClearMinutes { get; set; }
}

internal sealed class ClipList : ListBox
{
    /// <summary>
    /// GlyphPin is drawn in the title row of pinned entries.
    /// </summary>
    public const string GlyphPin = "\uE718";
    public const string GlyphUnpin = "\uE77A";

    public event Action<ClipboardHistoryEntry>? CopyRequested;

    /// <summary>
    /// Index of the row whose copy button is under the pointer, or -1 when there is none.
    /// </summary>
    private int _hoverCopy = -1;

    public ClipList()
    {
        // OnDrawItem paints every row, and its card layout assumes the fixed 74 px ItemHeight set
        // below.
        DrawMode = DrawMode.OwnerDrawFixed;
        BorderStyle = BorderStyle.None;
        // Lets the list take any height and show a partly visible last row.
        IntegralHeight = false;
        ItemHeight = 74;
        BackColor = UiKit.Navy1;
        ForeColor = UiKit.Ink;
        Font = new Font("Segoe UI", 11F);
        DarkUi.DarkScrollbars(this);
    }

    public static ClipKind KindOf(ClipboardHistoryEntry entry)
    {
        if (entry.IsImage)
        {
            return ClipKind.Image;
        }

        var text = entry.Text.Trim();
        // A link needs trimmed text with no newline or space that parses as an absolute http or
        // https URI. A bare address counts as a Link; the same address inside a sentence is Text.
        if (!text.Contains('\n') && !text.Contains(' ') && Uri.TryCreate(text, UriKind.Absolute, out var uri)
            && (uri.Scheme == "http" || uri.Scheme == "https"))
        {
            return ClipKind.Link;
        }

        return ClipKind.Text;
    }

    /// <summary>
    /// Text is measured in UTF-8 bytes, so a character such as ç counts as 2.
    /// </summary>
    public static long SizeOf(ClipboardHistoryEntry entry) =>
        entry.IsImage ? entry.ImagePng!.Length : Encoding.UTF8.GetByteCount(entry.Text);

    /// <summary>
    /// Flattens line breaks and tabs to spaces so the title fits one row. A CRLF pair becomes two
    /// spaces.
    /// </summary>
    private static string TitleOf(ClipboardHistoryEntry entry) =>
        entry.IsImage ? entry.Preview : entry.Preview.Replace("\r", " ").Replace("\n", " ").Replace("\t", " ");

    /// <summary>
    /// Hit testing and drawing both use this square, so the clickable area matches the painted
    /// button. It is 36 px square with its right edge 20 px inside the row. In a 74 px row its top
    /// sits at Y+19.
    /// </summary>
    private Rectangle CopyRect(int index)
    {
        var bounds = GetItemRectangle(index);
        return new Rectangle(bounds.Right - 56, bounds.Y + (bounds.Height - 36) / 2, 36, 36);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var index = IndexFromPoint(e.Location);
        // The pointer counts only when it lies inside that row's copy square. Anywhere else on the
        // row gives -1.
        var over = index >= 0 && index < Items.Count && CopyRect(index).Contains(e.Location) ? index : -1;
        // Repaints only on a change. The old row is invalidated to clear its highlight and the new
        // row to draw it.
        if (over != _hoverCopy)
        {
            // The stored index may now be past the end if items were removed since it was set.
            if (_hoverCopy >= 0 && _hoverCopy < Items.Count)
            {
                Invalidate(GetItemRectangle(_hoverCopy));
            }

            _hoverCopy = over;
            if (over >= 0)
            {
                Invalidate(GetItemRectangle(over));
            }

            Cursor = over >= 0 ? Cursors.Hand : Cursors.Default;
        }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (_hoverCopy >= 0 && _hoverCopy < Items.Count)
        {
            Invalidate(GetItemRectangle(_hoverCopy));
        }

        // Leaving the control clears the hover so no row keeps a stale highlight or hand cursor.
        _hoverCopy = -1;
        Cursor = Cursors.Default;
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        // The base call still runs, so normal selection happens. The copy request fires only for
        // clicks inside the copy square.
        base.OnMouseClick(e);
        var index = IndexFromPoint(e.Location);
        if (index >= 0 && index < Items.Count && CopyRect(index).Contains(e.Location)
            && Items[index] is ClipboardHistoryEntry entry)
        {
            CopyRequested?.Invoke(entry);
        }
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        var graphics = e.Graphics;
        // The background is painted before the index check, so rows with no valid entry are still
        // cleared.
        using (var backdrop = new SolidBrush(BackColor))
        {
            graphics.FillRectangle(backdrop, e.Bounds);
        }

        if (e.Index < 0 || e.Index >= Items.Count || Items[e.Index] is not ClipboardHistoryEntry entry)
        {
            return;
        }

        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

        var selected = (e.State & DrawItemState.Selected) != 0;
        // Insets the card 4 px on the left and top and 6 px on the right. A 74 px row gives a card
        // 66 px high.
        var card = new Rectangle(e.Bounds.X + 4, e.Bounds.Y + 4, e.Bounds.Width - 10, e.Bounds.Height - 8);
        if (selected)
        {
            using (var fill = new System.Drawing.Drawing2D.LinearGradientBrush(card, Color.FromArgb(37, 110, 240), Color.FromArgb(29, 78, 216),
                       System.Drawing.Drawing2D.LinearGradientMode.Vertical))
            {
                UiKit.FillRounded(graphics, card, 10, fill);
                using var ring = new Pen(Color.FromArgb(120, 190, 255));
                UiKit.BorderRounded(graphics, card, 10, ring);
            }
        }
        else
        {
            using var fill = new SolidBrush(UiKit.PanelFill);
            UiKit.FillRounded(graphics, card, 10, fill);
            using var ring = new Pen(Color.FromArgb(30, 44, 78));
            UiKit.BorderRounded(graphics, card, 10, ring);
        }

        var kind = KindOf(entry);
        // A 46 px tile centred vertically: (66 - 46) / 2 puts it 10 px below the card top.
        var tile = new Rectangle(card.X + 12, card.Y + (card.Height - 46) / 2, 46, 46);
        using (var tileBrush = new SolidBrush(selected ? Color.FromArgb(70, 140, 250) : Color.FromArgb(22, 36, 70)))
        {
            UiKit.FillRounded(graphics, tile, 10, tileBrush);
        }

        var thumb = entry.Thumb;
        if (thumb != null)
        {
            // If drawing the thumbnail throws, the error is swallowed and the tile keeps only its
            // background.
            try
            {
                var inner = Rectangle.Inflate(tile, -3, -3);
                // Scales by the smaller ratio to keep the aspect. With a 40 px inner square, a
                // 200×100 thumb gets fit 0.2, is drawn at 40×20 and is centred 10 px down.
                // Math.Max stops a side from reaching 0.
                var fit = Math.Min((double)inner.Width / thumb.Width, (double)inner.Height / thumb.Height);
                var width = Math.Max(1, (int)(thumb.Width * fit));
                var height = Math.Max(1, (int)(thumb.Height * fit));
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.DrawImage(thumb, new Rectangle(inner.X + (inner.Width - width) / 2, inner.Y + (inner.Height - height) / 2, width, height));
            }
            catch
            {
            }
        }
        else
        {
            // With no thumbnail, the tile shows a glyph chosen by kind.
            var glyph = kind switch
            {
                ClipKind.Image => "\uE91B",
                ClipKind.Link => "\uE71B",
                _ => "\uE8A5"
            };
            var color = selected ? Color.White : kind == ClipKind.Image ? UiKit.AccentCyan : kind == ClipKind.Link ? UiKit.AccentSoft : UiKit.Ink;
            using var iconFont = Glyphs.Font(16F);
            TextRenderer.DrawText(graphics, glyph, iconFont, tile, color,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        var copy = CopyRect(e.Index);

        var sizeText = DarkUi.FormatBytes(SizeOf(entry));
        using var sizeFont = new Font("Segoe UI", 9.5F);
        var sizeWidth = System.Windows.Forms.TextRenderer.MeasureText(graphics, sizeText, sizeFont).Width;
        // The pill ends 14 px left of the copy button and is 18 px wider than its text. Text 40 px
        // wide gives a 58 px pill.
        var pill = new Rectangle(copy.X - 14 - (sizeWidth + 18), card.Y + (card.Height - 28) / 2, sizeWidth + 18, 28);
        using (var pillBrush = new SolidBrush(selected ? Color.FromArgb(25, 70, 170) : UiKit.Field))
        {
            UiKit.FillRounded(graphics, pill, 14, pillBrush);
        }

        using (var pillRing = new Pen(selected ? Color.FromArgb(110, 170, 250) : UiKit.FieldLine))
        {
            UiKit.BorderRounded(graphics, pill, 14, pillRing);
        }

        TextRenderer.DrawText(graphics, sizeText, sizeFont, pill, selected ? Color.White : UiKit.Ink,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

        // The hover highlight is translucent white, with higher alpha on a selected row so it
        // shows against the blue fill.
        if (_hoverCopy == e.Index)
        {
            using var hoverFill = new SolidBrush(Color.FromArgb(selected ? 60 : 36, 255, 255, 255));
            UiKit.FillRounded(graphics, copy, 8, hoverFill);
        }

        using (var glyphFont = Glyphs.Font(15F))
        {
            TextRenderer.DrawText(graphics, "\uE8C8", glyphFont, copy,
                selected ? Color.White : UiKit.AccentSoft,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        // Pinned indicator lives in the title row only — the time stays on its own second line.
        var left = tile.Right + 16;
        // The span from left to 12 px short of the pill. A pin moves left by 22, so the width
        // shrinks by 22 to keep the right edge put.
        var textWidth = pill.X - left - 12;
        if (ClipboardHistoryStore.IsPinned(entry))
        {
            using var pinFont = Glyphs.Font(11F);
            TextRenderer.DrawText(graphics, GlyphPin, pinFont, new Rectangle(left, card.Y + 10, 20, 26),
                selected ? Color.White : DarkUi.Orange, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            left += 22;
            textWidth -= 22;
        }

        // NoPrefix keeps '&' in clipboard text literal instead of a mnemonic underline.
        // EndEllipsis cuts long titles at the width computed above.
        const TextFormatFlags oneLine = TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis;
        TextRenderer.DrawText(graphics, TitleOf(entry), Font, new Rectangle(left, card.Y + 10, textWidth, 26), Color.White, oneLine | TextFormatFlags.VerticalCenter);
        using var timeFont = new Font("Segoe UI", 9.5F);
        // Only the time of day is shown; entries from different days look alike.
        TextRenderer.DrawText(graphics, entry.When.ToString("HH:mm:ss"), timeFont, new Rectangle(left, card.Y + 36, textWidth, 20),
            selected ? Color.FromArgb(200, 220, 255) : UiKit.InkSoft, oneLine | TextFormatFlags.VerticalCenter);
    }
}

internal sealed class ClipboardOptionsDialog : Form
{
    private readonly TextBox _apps;
    private readonly DarkCombo _clear;

    /// <summary>
    /// Index-aligned with the combo labels added below, so SelectedIndex maps straight to minutes.
    /// </summary>
    private static readonly int[] ClearChoices = [0, 5, 15, 60];

    public ClipboardOptionsDialog()
    {
        _apps = new TextBox
        {
            Multiline = true,
            AcceptsReturn = true,
            ScrollBars = ScrollBars.Vertical,
            BorderStyle = BorderStyle.None,
            BackColor = UiKit.Field,
            ForeColor = UiKit.Ink,
            Font = new Font("Segoe UI", 10.5F),
            Height = 150
        };
        _clear = new DarkCombo();

        DarkUi.PrepareForm(this, "Pano geçmişi ayarları", new Size(480, 420));
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;

        var options = ClipboardHistoryStore.Options;

        Controls.Add(DarkUi.MakeText("Yok sayılacak uygulamalar (her satıra bir program adı, ör. KeePass.exe). Bu programlar öndeyken ya da panoya onlar yazdığında kopyalananlar geçmişe alınmaz.",
            new Rectangle(20, 14, 440, 58), 10F, null, ContentAlignment.MiddleLeft));

        _apps.Text = string.Join(Environment.NewLine, options.IgnoredApps);
        Controls.Add(new FieldBox(_apps, 12) { Bounds = new Rectangle(20, 76, 440, 166) });
        DarkUi.DarkScrollbars(_apps);

        Controls.Add(DarkUi.MakeText("Sabitlenmemiş öğeleri otomatik sil:", new Rectangle(20, 256, 250, 38), 10F, null, ContentAlignment.MiddleLeft));
        _clear.Items.AddRange(["Kapalı", "5 dakika sonra", "15 dakika sonra", "60 dakika sonra"]);
        // A stored value not in the table, such as 30, selects index 0 (off). Saving without
        // changing it writes 0.
        var choice = Array.IndexOf(ClearChoices, options.AutoClearMinutes);
        _clear.SelectedIndex = choice < 0 ? 0 : choice;
        _clear.Bounds = new Rectangle(270, 258, 190, 36);
        Controls.Add(_clear);

        Controls.Add(DarkUi.MakeText("Sabitlenen öğeler hiçbir zaman otomatik silinmez.", new Rectangle(20, 298, 440, 26), 8.5F, UiKit.InkSoft, ContentAlignment.MiddleLeft));

        var save = new PillButton { Text = "Kaydet", Primary = true, Bounds = new Rectangle(310, 356, 150, 42) };
        var cancel = new PillButton { Text = "Vazgeç", Bounds = new Rectangle(150, 356, 150, 42) };
        save.Click += (_, _) =>
        {
            // Splits on line breaks, commas and semicolons, trims each piece and drops empty ones.
            // "a.exe; b.exe" gives two entries. Duplicates are kept.
            var apps = _apps.Text.Split(['\r', '\n', ',', ';']).Select(a => a.Trim()).Where(a => a.Length > 0).ToList();
            // Math.Max maps a SelectedIndex of -1 to the first choice, which is 0 minutes.
            ClipboardHistoryStore.SaveOptions(new ClipboardOptions { IgnoredApps = apps, AutoClearMinutes = ClearChoices[Math.Max(0, _clear.SelectedIndex)] });
            // When the dialog is shown modally, setting DialogResult closes it, and the caller
            // sees OK only after the options were saved.
            DialogResult = DialogResult.OK;
        };
        cancel.Click += (_, _) => DialogResult = DialogResult.Cancel;
        Controls.Add(save);
        Controls.Add(cancel);
    }
}
