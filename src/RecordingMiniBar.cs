/*
 * Shows a small borderless, always-on-top bar while recording, with a clock, pause/resume and
 * stop. Clicks are only forwarded as PauseClicked and StopClicked; the owner pushes the elapsed
 * time and paused state back through UpdateState. Dragging the empty area or the clock moves the
 * window.
 */
namespace Welmetia;

/// <summary>Kayıt sırasında küçük kontrol çubuğu: geçen süre, Duraklat/Devam ve Durdur. Sürüklenebilir,
/// her zaman üstte, görev çubuğunda yok, gösterilince odağı almaz.</summary>
internal sealed class RecordingMiniBar : Form
{
    private readonly Label _time = DarkUi.MakeText("● 00:00", new Rectangle(10, 0, 88, 48), 11f, DarkUi.Red);
    private readonly PillButton _pause = new() { Text = "Duraklat", Glyph = "\uE769", Bounds = new Rectangle(98, 7, 100, 34) };
    private readonly PillButton _stop = new() { Text = "Durdur", Glyph = Glyphs.Stop, Danger = true, Bounds = new Rectangle(204, 7, 88, 34) };
    /// <summary>
    /// Null when not dragging, so MouseMove moves the bar only between a left-button down and the
    /// mouse up.
    /// </summary>
    private Point? _grab; // sürüklemede imlecin çubuk içindeki yeri

    public event Action? PauseClicked;
    public event Action? StopClicked;

    public RecordingMiniBar()
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        Text = "Welmetia kayıt";
        BackColor = UiKit.Navy1;
        ClientSize = new Size(300, 48);
        Controls.AddRange(new Control[] { _time, _pause, _stop });
        _pause.Click += (_, _) => PauseClicked?.Invoke();
        _stop.Click += (_, _) => StopClicked?.Invoke();
        // Boş yerden ya da süreden tutup sürüklenir.
        foreach (var c in new Control[] { this, _time })
        {
            c.MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) _grab = PointToClient(Cursor.Position); };
            // Keeps the grab point under the cursor. The bar has no border, so client and window
            // origins coincide. A grab at (20,10) with the cursor at (500,300) puts the bar at
            // (480,290).
            c.MouseMove += (_, _) => { if (_grab is { } g) Location = Cursor.Position - (Size)g; };
            c.MouseUp += (_, _) => _grab = null;
        }
    }

    /// <summary>
    /// Returning true lets the bar appear without taking focus from the active window.
    /// </summary>
    protected override bool ShowWithoutActivation => true;

    public void UpdateState(TimeSpan elapsed, bool paused)
    {
        // The paused state drives the prefix symbol, colour, button text and glyph together, so
        // they never disagree.
        _time.Text = (paused ? "⏸ " : "● ") + ScreenRecorderForm.ClockText(elapsed);
        _time.ForeColor = paused ? DarkUi.Orange : DarkUi.Red;
        _pause.Text = paused ? "Devam" : "Duraklat";
        _pause.Glyph = paused ? Glyphs.Play : "\uE769";
        _pause.Primary = paused;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var pen = new Pen(UiKit.SurfaceLine);
        // Width-1 and Height-1 keep the one-pixel border's right and bottom edges inside the
        // drawable area.
        e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
    }
}
