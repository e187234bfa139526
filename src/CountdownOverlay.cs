namespace Welmetia;

/// <summary>Kayıt başlamadan önce kaydedilecek alanın ortasında gösterilen 3-2-1 sayacı.</summary>
internal sealed class CountdownOverlay : Form
{
    private const int Diameter = 160;
    private int _number;

    public CountdownOverlay(Rectangle area)
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        Text = "Welmetia geri sayım";
        BackColor = UiKit.Navy1;
        Opacity = 0.9;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
        Bounds = new Rectangle(area.X + (area.Width - Diameter) / 2, area.Y + (area.Height - Diameter) / 2, Diameter, Diameter);
        using var circle = new System.Drawing.Drawing2D.GraphicsPath();
        circle.AddEllipse(0, 0, Diameter, Diameter);
        Region = new Region(circle);
    }

    protected override bool ShowWithoutActivation => true;

    public int Number
    {
        set { _number = value; Invalidate(); Update(); }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using (var pen = new Pen(DarkUi.Red, 4f)) g.DrawEllipse(pen, 3, 3, Diameter - 7, Diameter - 7);
        using var font = new Font("Segoe UI Semibold", 60f);
        TextRenderer.DrawText(g, _number.ToString(), font, ClientRectangle, Color.White,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
    }
}
