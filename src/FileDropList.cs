/*
 * Hosts a DarkListBox of file paths inside a rounded panel. Drops onto either the panel or the
 * list pass through MatchingFiles and are appended by AddFiles. Every change to the items ends in
 * UpdateEmpty, which hides the list when it is empty so that OnPaint's dashed placeholder shows
 * through, and then repaints.
 */
using System.IO;

namespace Welmetia;

// Reusable drop + list control: accepts dragged files (filtered to allowed extensions),
// shows them in a dark list, and lets the user add/remove.
internal sealed class FileDropList : Panel
{
    /// <summary>
    /// These are compared with the lower-cased result of Path.GetExtension, so entries need the
    /// leading dot in lower case, such as ".png"; an empty array accepts any existing file.
    /// </summary>
    private readonly string[] _extensions;
    private readonly string _glyph;
    private readonly Color _glyphColor;
    private readonly string _emptyTitle;
    private readonly string _emptySub;

    public DarkListBox List { get; }

    public FileDropList(string[] extensions, string glyph, Color glyphColor, string emptyTitle, string emptySub)
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        _extensions = extensions;
        _glyph = glyph;
        _glyphColor = glyphColor;
        _emptyTitle = emptyTitle;
        _emptySub = emptySub;

        List = new DarkListBox(UiKit.Field, 46)
        {
            ItemGlyph = glyph,
            ItemGlyphColor = glyphColor,
            PrimaryText = o => Path.GetFileName(o as string ?? ""),
            SecondaryText = o => Path.GetDirectoryName(o as string ?? ""),
            AllowDrop = true
        };
        Controls.Add(List);

        AllowDrop = true;
        // The list covers most of the panel, so both controls need the handlers for a drop to work
        // wherever the cursor is.
        foreach (Control c in new Control[] { this, List })
        {
            c.DragEnter += (_, e) =>
            {
                // With Effect set to None, the cursor shows no-drop and WinForms raises no
                // DragDrop.
                e.Effect = MatchingFiles(e.Data).Any() ? DragDropEffects.Copy : DragDropEffects.None;
            };
            c.DragDrop += (_, e) => AddFiles(MatchingFiles(e.Data));
        }

        UpdateEmpty();
    }

    private IEnumerable<string> MatchingFiles(IDataObject data)
    {
        // Drops that are not files, such as plain text, yield an empty sequence.
        if (data?.GetData(DataFormats.FileDrop) is not string[] files) return Array.Empty<string>();
        // File.Exists rejects folders and missing paths, so "C:\a\Photo.PNG" passes as ".png".
        return files.Where(f => File.Exists(f) &&
                                (_extensions.Length == 0 || _extensions.Contains(Path.GetExtension(f).ToLowerInvariant())));
    }

    public void AddFiles(IEnumerable<string> files)
    {
        // Paths are not checked for duplicates, so a file dropped twice is listed twice.
        foreach (string f in files) List.Items.Add(f);
        UpdateEmpty();
    }

    public void RemoveSelected()
    {
        // When nothing is selected the index is -1, so nothing is removed.
        if (List.SelectedIndex >= 0) List.Items.RemoveAt(List.SelectedIndex);
        UpdateEmpty();
    }

    public void UpdateEmpty()
    {
        List.Visible = List.Items.Count > 0;
        Invalidate();
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        // The 12-pixel inset keeps the painted rounded border visible around the list.
        List.SetBounds(12, 12, Width - 24, Height - 24);
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        using var b = new SolidBrush(DarkTheme.BackUnder(this));
        e.Graphics.FillRectangle(b, ClientRectangle);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        var box = new Rectangle(0, 0, Width - 1, Height - 1);
        using (var f = new SolidBrush(UiKit.Field)) UiKit.FillRounded(g, box, 10, f);
        using (var p = new Pen(UiKit.FieldLine)) UiKit.BorderRounded(g, box, 10, p);

        if (List.Items.Count > 0) return;   // list shows items; no empty state needed

        var dash = new Rectangle(16, 16, Width - 33, Height - 33);
        using (var p = new Pen(Color.FromArgb(52, 92, 160)) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
            UiKit.BorderRounded(g, dash, 8, p);
        // With a height of 300, mid is 150, so the glyph fills 60–130, the title 144–174 and the
        // subtitle 174–198.
        int mid = Height / 2;
        using (var font = Glyphs.Font(40))
            TextRenderer.DrawText(g, _glyph, font, new Rectangle(0, mid - 90, Width, 70), _glyphColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        using (var f = new Font("Segoe UI Semibold", 12.5f))
            TextRenderer.DrawText(g, _emptyTitle, f, new Rectangle(20, mid - 6, Width - 40, 30), UiKit.Ink,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        using (var f = new Font("Segoe UI", 9.75f))
            TextRenderer.DrawText(g, _emptySub, f, new Rectangle(20, mid + 24, Width - 40, 24), UiKit.InkSoft,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
    }
}
