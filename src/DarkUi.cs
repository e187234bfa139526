using System.Runtime.InteropServices;

namespace Welmetia;

// Shared helpers for the dark desktop design:
// deep Navy field, logo-blue accent, Segoe MDL2 icons, rounded cards/badges and a branded header.
static class DarkUi
{
    public static readonly Color Red = Color.FromArgb(239, 68, 68);
    public static readonly Color Purple = Color.FromArgb(139, 92, 246);
    public static readonly Color Green = Color.FromArgb(16, 185, 129);
    public static readonly Color Orange = Color.FromArgb(249, 115, 22);

    /// <summary>
    /// A null idList applies the "DarkMode_Explorer" class theme to the whole window.
    /// </summary>
    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    static extern int SetWindowTheme(nint hwnd, string appName, string? idList);

    // Dark native scrollbars so list/log boxes don't flash white scrollbar chrome.
    public static void DarkScrollbars(Control c)
    {
        // SetWindowTheme needs a real window handle, so before one exists this waits for
        // HandleCreated. That handler stays attached, so a recreated handle is themed again.
        // Errors are ignored so the control just keeps light scrollbars.
        if (c.IsHandleCreated) { try { SetWindowTheme(c.Handle, "DarkMode_Explorer", null); } catch { } return; }
        c.HandleCreated += (_, _) => { try { SetWindowTheme(c.Handle, "DarkMode_Explorer", null); } catch { } };
    }

    // ---- Code points (Segoe MDL2 Assets / Segoe Fluent) ----
    public const string GlyphClipboard = "\uE77F";
    public const string GlyphVideo = "\uE714";
    public const string GlyphPhoto = "\uE91B";
    public const string GlyphDocument = "\uE8A5";
    public const string GlyphSearch = "\uE721";
    public const string GlyphSort = "\uE8CB";
    public const string GlyphCopy = "\uE8C8";
    public const string GlyphDelete = "\uE74D";
    public const string GlyphBroom = "\uEA99";
    public const string GlyphFolder = "\uE8B7";
    public const string GlyphInfo = "\uE946";
    public const string GlyphFilm = "\uE8B2";
    public const string GlyphResize = "\uE740";
    public const string GlyphRename = "\uE8AC";
    public const string GlyphUp = "\uE70E";
    public const string GlyphDown = "\uE70D";
    public const string GlyphAdd = "\uE710";
    public const string GlyphSave = "\uE74E";
    public const string GlyphCut = "\uE8C6";
    public const string GlyphRecord = "\uE7C8";
    public const string GlyphRefresh = "\uE72C";

    // Configure a standalone tool window in the new design: fixed single border, Navy field,
    // app icon, centered on screen. The brand strip + thin rule are added by AddHeader.
    public static void PrepareForm(Form f, string title, Size clientSize)
    {
        f.AutoScaleMode = AutoScaleMode.None;        // DPI never rescales our pixel layout
        f.Text = title;
        f.Icon = AppIcon.Get();
        f.ClientSize = clientSize;
        f.StartPosition = FormStartPosition.CenterScreen;
        f.FormBorderStyle = FormBorderStyle.FixedSingle;
        f.MaximizeBox = false;
        f.BackColor = UiKit.Navy1;
        f.ForeColor = UiKit.Ink;
        // Each form gets its own Font instance.
        f.Font = new Font("Segoe UI", 9.75f);
        DarkTheme.ApplyTitleBar(f);    // dark caption with light text
    }

    // Web-design brand strip (logo mark + wordmark + tool title) with a same-tone divider under it.
    // Strip stays the same Navy as the window (one flat surface — nothing to "contain") and
    // returns the y where the page content begins (below the divider).
    public static int AddHeader(Form f, string glyph, Color accent, string title)
    {
        // The border is the accent lifted 60 per channel and clamped at 255; Red (239,68,68) gives
        // (255,128,128).
        var logo = new RoundedPanel
        {
            Fill = accent, BorderColor = Lighten(accent, 60), Radius = 10,
            Bounds = new Rectangle(20, 14, 40, 40),
        };
        // The glyph label fills the whole 40x40 tile, so the icon centers in it.
        logo.Controls.Add(Glyphs.MakeLabel(glyph, new Rectangle(0, 0, 40, 40), 15, Color.White));
        f.Controls.Add(logo);

        int x = 74;
        // Each call loads a fresh image, which the PictureBox then holds.
        var wordmark = LoadAsset("logo-text.png");
        if (wordmark is not null)
        {
            const int textH = 24;
            // Width keeps the asset's aspect ratio at 24 px high; a 300x60 image gives 120 px, and
            // x moves past it.
            int textW = (int)(textH * (wordmark.Width / (double)wordmark.Height));
            f.Controls.Add(new PictureBox
            {
                Image = wordmark, SizeMode = PictureBoxSizeMode.Zoom,
                Bounds = new Rectangle(x, 22, textW, textH), BackColor = Color.Transparent,
            });
            x += textW;
        }
        else  // source/dev fallback if the asset is missing
        {
            // The fixed 110 px slot keeps the separator and title positions stable without the
            // asset.
            var word = MakeText("WELMETIA", new Rectangle(x, 14, 110, 40), 16, Color.White);
            word.Font = new Font("Segoe UI", 16, FontStyle.Bold);
            f.Controls.Add(word);
            x += 110;
        }
        // Vertical separator, then tool name.
        f.Controls.Add(new Panel { Bounds = new Rectangle(x + 16, 22, 1, 24), BackColor = UiKit.SurfaceLine });
        // The title takes the remaining width less a 20 px right margin; a 600 px client with x =
        // 194 gives 354 px.
        f.Controls.Add(MakeText(title, new Rectangle(x + 32, 14, f.ClientSize.Width - x - 32 - 20, 40), 12));
        // hairline divider (same tone as the cards — purely a separation cue, never a "container")
        f.Controls.Add(new Panel { Bounds = new Rectangle(0, 67, f.ClientSize.Width, 1), BackColor = UiKit.SurfaceLine });
        // Content starts 16 px under the 1 px divider at y 67 (67 + 1 + 16 = 84).
        return 84;
    }

    // Web-design label: Segoe UI. Never displays mnemonics as underlines.
    public static Label MakeText(string text, Rectangle bounds, float size = 10.5f, Color? color = null, ContentAlignment align = ContentAlignment.MiddleLeft)
        => new()
        {
            Text = text, Bounds = bounds, ForeColor = color ?? UiKit.Ink,
            Font = new Font("Segoe UI", size), TextAlign = align, BackColor = Color.Transparent,
            UseMnemonic = false,
        };

    // Rounded icon badge (40px nav-icon tone): dark tile, thin border, colored Fluent glyph.
    public static RoundedPanel IconBadge(string glyph, Rectangle bounds, Color? color = null)
    {
        var b = new RoundedPanel
        {
            Fill = Color.FromArgb(16, 30, 62), BorderColor = Color.FromArgb(34, 54, 96), Radius = 9,
            Bounds = bounds,
        };
        b.Controls.Add(Glyphs.MakeLabel(glyph, new Rectangle(0, 0, bounds.Width, bounds.Height), 14, color ?? UiKit.AccentSoft));
        return b;
    }

    // "Info card": info glyph + wrapping hint text (repeat tips, suggestion line, etc.).
    public static RoundedPanel InfoCard(Rectangle bounds, string text, float size = 8.75f)
        => new()
        {
            Fill = UiKit.Field, BorderColor = UiKit.FieldLine, Radius = 9, Bounds = bounds,
            Controls =
            {
                Glyphs.MakeLabel(GlyphInfo, new Rectangle(10, 0, 32, bounds.Height), 15),
                MakeText(text, new Rectangle(48, 2, bounds.Width - 58, bounds.Height - 4), size, UiKit.InkSoft),
            },
        };

    // Shared app assets (logo + brand mark). Release ships the PNGs in Assets\; returns null if missing.
    public static Image? LoadAsset(string file)
    {
        // Unreadable or corrupt files throw from Image.FromFile and are treated like a missing
        // file.
        try
        {
            // Resolved next to the executable, not the working directory, so shortcuts started
            // elsewhere still find the assets.
            var p = Path.Combine(AppContext.BaseDirectory, "Assets", file);
            return File.Exists(p) ? Image.FromFile(p) : null;
        }
        catch { return null; }
    }

    // Lighter color: each channel of c + amount, clamped at 255.
    public static Color Lighten(Color c, int amount)
        => Color.FromArgb(Math.Min(255, c.R + amount), Math.Min(255, c.G + amount), Math.Min(255, c.B + amount));

    /// <summary>
    /// Binary steps of 1024: 1023 gives "1023 B", 1536 gives "1.5 KB". KB and MB show at most one
    /// decimal, GB two. Negative sizes land in the byte branch ("-5 B"), and the current culture
    /// picks the decimal separator.
    /// </summary>
    public static string FormatBytes(long bytes)
        => bytes < 1024 ? $"{bytes} B"
         : bytes < 1024 * 1024 ? $"{bytes / 1024.0:0.#} KB"
         : bytes < 1024L * 1024 * 1024 ? $"{bytes / (1024.0 * 1024):0.#} MB"
         : $"{bytes / (1024.0 * 1024 * 1024):0.##} GB";
}
