namespace Welmetia;

public sealed partial class AnnotateForm
{
    /// <summary>
    /// Builds the editor around image, which it now owns: the canvas fills the window, the bar of
    /// tools, colours and actions sits at the bottom with the toast line above it.
    /// </summary>
    private AnnotateForm(Bitmap image)
    {
        _base = image;
        Composite = (Bitmap)image.Clone();
        SelectedIndex = -1;

        AutoScaleMode = AutoScaleMode.None;
        Icon = AppIcon.Get();
        BackColor = UiKit.Navy1;
        ForeColor = UiKit.Ink;
        Font = new Font("Segoe UI", 9.75f);
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(640, 420);
        // The window fits the capture plus the bar, but never more than 90% of the working area.
        Rectangle work = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 800);
        ClientSize = new Size(Math.Min(work.Width * 9 / 10, Math.Max(900, image.Width + 40)),
                              Math.Min(work.Height * 9 / 10, Math.Max(560, image.Height + 40 + 64 + 26)));
        KeyPreview = true;
        DarkTheme.ApplyTitleBar(this);

        _tips = new ToolTip();
        _canvas = new AnnotCanvas(this) { Dock = DockStyle.Fill };
        _canvas.ContextMenuStrip = new ContextMenuStrip { Renderer = new DarkMenuRenderer(), ShowImageMargin = false };
        _canvas.ContextMenuStrip.Items.Add("Panoya kopyala", null, CopyItem_Click);
        _bar = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = UiKit.Surface };
        _toast = new Label
        {
            Dock = DockStyle.Bottom, Height = 26, Padding = new Padding(16, 0, 16, 0), AutoEllipsis = true,
            ForeColor = UiKit.AccentSoft, BackColor = UiKit.Navy1, TextAlign = ContentAlignment.MiddleLeft,
            Cursor = Cursors.Hand, UseMnemonic = false,
        };
        _toast.Click += Toast_Click;
        _toastTimer = new System.Windows.Forms.Timer { Interval = 5000 };
        _toastTimer.Tick += ToastTimer_Tick;

        PillButton Pill(string glyph, string tip, EventHandler click, bool primary = false)
        {
            var b = new PillButton { Glyph = glyph, Primary = primary };
            _tips.SetToolTip(b, tip);
            b.Click += click;
            _bar.Controls.Add(b);
            return b;
        }
        _newShot = Pill("\uE722", "Yeni ekran görüntüsü (Ctrl+N)", NewShot_Click);
        foreach (var (tool, _, glyph, tip) in ToolOrder)
            _toolButtons[tool] = Pill(glyph, tip, (_, _) => SelectTool(tool));
        foreach (var (color, name) in Palette.Zip(PaletteNames, (c, n) => (c, n)))
        {
            var swatch = new Panel { BackColor = color, Cursor = Cursors.Hand };
            // The current colour gets a cyan ring, the others a thin frame.
            swatch.Paint += (_, e) =>
            {
                using var pen = new Pen(CurrentColor == color ? UiKit.AccentCyan : UiKit.FieldLine, CurrentColor == color ? 4f : 2f);
                e.Graphics.DrawRectangle(pen, 0, 0, swatch.Width, swatch.Height);
            };
            swatch.Click += (_, _) => SetColor(color);
            _tips.SetToolTip(swatch, name);
            _swatches.Add(swatch);
            _bar.Controls.Add(swatch);
        }
        _colorBtn = new Panel { Visible = false, Cursor = Cursors.Hand };
        _colorBtn.Paint += ColorButton_Paint;
        _colorBtn.Click += ColorButton_Click;
        _tips.SetToolTip(_colorBtn, "Renk");
        _bar.Controls.Add(_colorBtn);
        _colorMenu = new ContextMenuStrip { Renderer = new DarkMenuRenderer() };
        foreach (var (color, name) in Palette.Zip(PaletteNames, (c, n) => (c, n)))
        {
            var img = new Bitmap(16, 16);
            using (var g = Graphics.FromImage(img)) { g.Clear(color); g.DrawRectangle(Pens.Gray, 0, 0, 15, 15); }
            _menuImages.Add(img);
            _colorMenu.Items.Add(name, img, (_, _) => SetColor(color));
        }
        _undo = Pill("\uE7A7", "Geri al (Ctrl+Z)", Undo_Click);
        _redo = Pill("\uE7A6", "İleri al (Ctrl+Y)", Redo_Click);
        _saveAs = Pill("\uE792", "Farklı kaydet (PNG veya JPEG)", SaveAs_Click);
        _save = Pill("\uE74E", "Kaydet (Ctrl+S)", Save_Click);
        _copy = Pill("\uE8C8", "Panoya kopyala (Ctrl+C)", Copy_Click, primary: true);

        Controls.Add(_canvas);
        Controls.Add(_toast);
        Controls.Add(_bar);

        KeyDown += Form_KeyDown;
        FormClosing += Form_Closing;
        FormClosed += Form_Closed;

        SelectTool(AnnotTool.Arrow);
        SetColor(Palette[0]);
        UpdateTitleAndHistory();
        LayoutBar();
        _bar.Resize += Bar_Resize;
        // Like LoadImage: a fresh capture goes to the clipboard straight away.
        CopyToClipboard();
    }
}
