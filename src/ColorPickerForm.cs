namespace Welmetia;

/// <summary>
/// Renk seçici ve cetvel: ekranı dondurup büyüteçle bir pikselin rengini alır (HEX, RGB, HSL),
/// aynı ekranda sürükleyerek uzaklık ölçer. Son alınan renkler geçmişte durur.
/// </summary>
internal sealed class ColorPickerForm : Form
{
    public static readonly Color AccentRose = Color.FromArgb(244, 63, 94);

    private readonly RoundedPanel _swatch;
    private readonly TextBox[] _values = new TextBox[3];
    private readonly Panel _historyHost;
    private readonly List<Color> _history = new();
    private readonly Label _status;

    public ColorPickerForm()
    {
        DarkUi.PrepareForm(this, "Welmetia: Renk Seçici ve Cetvel", new Size(520, 440));
        int y = DarkUi.AddHeader(this, "\uE790", AccentRose, "Welmetia: Renk Seçici ve Cetvel");

        _swatch = new RoundedPanel { Fill = UiKit.Field, BorderColor = UiKit.FieldLine, Radius = 12, Bounds = new Rectangle(20, y, 120, 132) };
        Controls.Add(_swatch);
        string[] names = { "HEX", "RGB", "HSL" };
        for (int i = 0; i < 3; i++)
        {
            int row = y + i * 46;
            var box = _values[i] = new TextBox { ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = UiKit.Field, ForeColor = UiKit.Ink, Font = new Font("Segoe UI", 10.5f) };
            var copy = new PillButton { Text = "Kopyala", Glyph = DarkUi.GlyphCopy, Bounds = new Rectangle(400, row, 100, 40) };
            copy.Click += (_, _) => Copy(box.Text);
            Controls.Add(DarkUi.MakeText(names[i], new Rectangle(156, row, 50, 40)));
            Controls.Add(new FieldBox(box) { Bounds = new Rectangle(206, row, 184, 40) });
            Controls.Add(copy);
        }

        var pick = new PillButton { Text = "Ekrandan renk al", Glyph = "\uE790", Primary = true, Bounds = new Rectangle(20, y + 148, 220, 46) };
        pick.Click += (_, _) => PickFromScreen(false);
        Controls.Add(pick);
        Controls.Add(DarkUi.MakeText("Tıklayın: renk alınır · Sürükleyin: ölçülür\nOk tuşları: 1 piksel · Esc: vazgeç",
            new Rectangle(252, y + 148, 248, 46), 8.75f, UiKit.InkSoft));
        Controls.Add(DarkUi.MakeText("Geçmiş", new Rectangle(20, y + 206, 200, 24)));
        _historyHost = new Panel { Bounds = new Rectangle(20, y + 234, 480, 40), BackColor = Color.Transparent };
        Controls.Add(_historyHost);
        _status = DarkUi.MakeText("", new Rectangle(20, y + 288, 480, 30), 9.75f, UiKit.InkSoft);
        Controls.Add(_status);
    }

    internal static string Hex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";
    internal static string Rgb(Color c) => $"rgb({c.R}, {c.G}, {c.B})";
    internal static string Hsl(Color c) =>
        $"hsl({(int)Math.Round(c.GetHue()) % 360}, {(int)Math.Round(c.GetSaturation() * 100)}%, {(int)Math.Round(c.GetBrightness() * 100)}%)";

    /// <summary>
    /// Ekranı dondurup bir piksel seçtirir. copy=true ise HEX panoya gider. Vazgeçilirse renk
    /// değişmez; pencere seçimden önce açık değilse yeniden açılmaz.
    /// </summary>
    public async void PickFromScreen(bool copy)
    {
        if (!CaptureGate.TryEnter()) return;
        bool wasShown = Visible && WindowState != FormWindowState.Minimized;
        Color? picked = null;
        try
        {
            // The window is hidden first so it does not appear in the frozen screen.
            if (wasShown) { Hide(); await Task.Delay(200); }
            using var shot = ScreenPick.CaptureVirtualScreen();
            using var overlay = new ColorPickOverlay(shot);
            if (overlay.ShowDialog() == DialogResult.OK) picked = overlay.Picked;
        }
        finally { CaptureGate.Exit(); }
        if (IsDisposed || (picked is null && !wasShown)) return;
        if (picked is Color c)
        {
            ShowColor(c);
            _history.Remove(c);
            _history.Insert(0, c);
            if (_history.Count > 10) _history.RemoveAt(10);
            _historyHost.Controls.Clear();
            for (int i = 0; i < _history.Count; i++)
            {
                var h = _history[i];
                var chip = new RoundedPanel { Fill = h, BorderColor = UiKit.FieldLine, Radius = 8, Bounds = new Rectangle(i * 48, 0, 40, 40), Cursor = Cursors.Hand };
                chip.Click += (_, _) => ShowColor(h);
                _historyHost.Controls.Add(chip);
            }
            _status.Text = "Seçilen renk: " + Hex(c);
            if (copy) Copy(Hex(c));
        }
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    private void ShowColor(Color c)
    {
        _swatch.Fill = c;
        _values[0].Text = Hex(c);
        _values[1].Text = Rgb(c);
        _values[2].Text = Hsl(c);
    }

    private void Copy(string text)
    {
        if (text.Length == 0) return;
        _status.Text = ClipboardSafe.TrySetText(text, out var err) ? "Panoya kopyalandı: " + text : "Kopyalanamadı: " + err;
    }
}

/// <summary>
/// Donmuş ekran görüntüsü üzerinde tam ekran katman: imleç çevresini büyüteçle gösterir, tıklama
/// pikselin rengini alır, sürükleme uzaklığı ölçer. Koordinatlar görüntü koordinatlarıdır.
/// </summary>
internal sealed class ColorPickOverlay : Form
{
    private readonly Bitmap _image;
    private Point _pos, _start, _end;
    private bool _down;

    public Color Picked { get; private set; }
    /// <summary>Ekranda gösterilen son ölçüm; ölçüm yoksa null.</summary>
    public string? Measurement { get; private set; }

    public ColorPickOverlay(Bitmap image)
    {
        _image = image;
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        Bounds = SystemInformation.VirtualScreen;
        TopMost = true;
        ShowInTaskbar = false;
        Cursor = Cursors.Cross;
        KeyPreview = true;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) DialogResult = DialogResult.Cancel; };
    }

    internal static string Measure(Point a, Point b)
    {
        int w = Math.Abs(b.X - a.X), h = Math.Abs(b.Y - a.Y);
        return $"{Math.Sqrt((double)w * w + (double)h * h):0.#} px  ({w} × {h})";
    }

    // Arrow keys move the picking point by one pixel (the cursor follows).
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        var d = keyData switch
        {
            Keys.Left => new Size(-1, 0), Keys.Right => new Size(1, 0),
            Keys.Up => new Size(0, -1), Keys.Down => new Size(0, 1), _ => Size.Empty,
        };
        if (d.IsEmpty) return base.ProcessCmdKey(ref msg, keyData);
        MoveTo(_pos + d);
        if (Visible) Cursor.Position = PointToScreen(_pos);
        return true;
    }

    private void MoveTo(Point p)
    {
        _pos = new Point(Math.Clamp(p.X, 0, _image.Width - 1), Math.Clamp(p.Y, 0, _image.Height - 1));
        // A press that moves 3 px or more becomes a ruler drag instead of a pick.
        if (_down && (Measurement != null || Math.Abs(_pos.X - _start.X) + Math.Abs(_pos.Y - _start.Y) >= 3))
        {
            _end = _pos;
            Measurement = Measure(_start, _end);
        }
        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e) => MoveTo(e.Location);

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Right) { DialogResult = DialogResult.Cancel; return; }
        if (e.Button != MouseButtons.Left) return;
        _down = true;
        _start = _pos;
        Measurement = null;
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        if (!_down || e.Button != MouseButtons.Left) return;
        _down = false;
        if (Measurement != null) return;   // the measurement stays on screen
        Picked = _image.GetPixel(_pos.X, _pos.Y);
        DialogResult = DialogResult.OK;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.DrawImage(_image, e.ClipRectangle, e.ClipRectangle, GraphicsUnit.Pixel);
        using var font = new Font("Segoe UI Semibold", 10f);
        if (Measurement != null)
        {
            using (var shadow = new Pen(Color.Black, 3f)) g.DrawLine(shadow, _start, _end);
            using (var pen = new Pen(Color.White, 1f)) g.DrawLine(pen, _start, _end);
            Pill(g, Measurement, font, new Point((_start.X + _end.X) / 2, Math.Max(0, Math.Min(_start.Y, _end.Y) - 32)));
        }
        else
        {
            Pill(g, "Tıklayın: renk al  ·  Sürükleyin: ölç  ·  Ok tuşları: 1 piksel  ·  Esc: vazgeç", font, new Point(20, 20));
        }

        // Magnifier: 11×11 pixels around the point, 10× enlarged, beside the cursor (flipped at edges).
        const int n = 11, z = 10;
        var box = new Rectangle(_pos.X + 24, _pos.Y + 24, n * z, n * z);
        if (box.Right > ClientSize.Width) box.X = _pos.X - 24 - box.Width;
        if (box.Bottom + 30 > ClientSize.Height) box.Y = _pos.Y - 54 - box.Height;
        g.FillRectangle(Brushes.Black, box);
        for (int dy = 0; dy < n; dy++)
            for (int dx = 0; dx < n; dx++)
            {
                int px = _pos.X - n / 2 + dx, py = _pos.Y - n / 2 + dy;
                if (px < 0 || py < 0 || px >= _image.Width || py >= _image.Height) continue;
                using var cell = new SolidBrush(_image.GetPixel(px, py));
                g.FillRectangle(cell, box.X + dx * z, box.Y + dy * z, z, z);
            }
        g.DrawRectangle(Pens.White, box.X + n / 2 * z, box.Y + n / 2 * z, z, z);
        using (var border = new Pen(ColorPickerForm.AccentRose, 2f)) g.DrawRectangle(border, box);
        var c = _image.GetPixel(_pos.X, _pos.Y);
        Pill(g, $"{ColorPickerForm.Hex(c)}  {_pos.X}, {_pos.Y}", font, new Point(box.X, box.Bottom + 4));
    }

    private static void Pill(Graphics g, string text, Font font, Point at)
    {
        var sz = TextRenderer.MeasureText(text, font);
        var r = new Rectangle(at.X, at.Y, sz.Width + 12, sz.Height + 4);
        using (var br = new SolidBrush(Color.FromArgb(220, 10, 16, 32))) g.FillRectangle(br, r);
        TextRenderer.DrawText(g, text, font, r, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}
