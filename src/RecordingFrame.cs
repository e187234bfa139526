namespace Welmetia;

/// <summary>Kaydedilen alanın hemen dışına çizilen ince kırmızı çerçeve: bu pencere üst kenar, sahip
/// olduğu üç pencere öbür kenarlar. Alanın içini hiçbir pencere kapatmaz (kayıttan gizlenemese de
/// kayda girmez, tıklamalar alana geçer).</summary>
internal sealed class RecordingFrame : Form
{
    private const int Thickness = 3;
    private readonly Edge[] _edges = { new(), new(), new() }; // sağ, alt, sol

    public RecordingFrame(Rectangle area)
    {
        Edge.Prepare(this);
        Text = "Welmetia kayıt alanı";
        foreach (var e in _edges) AddOwnedForm(e);
        SetArea(area);
    }

    protected override bool ShowWithoutActivation => true;

    public void SetArea(Rectangle area)
    {
        var outer = Rectangle.Inflate(area, Thickness, Thickness);
        Bounds = new Rectangle(outer.X, outer.Y, outer.Width, Thickness);
        _edges[0].Bounds = new Rectangle(area.Right, area.Y, Thickness, area.Height);
        _edges[1].Bounds = new Rectangle(outer.X, area.Bottom, outer.Width, Thickness);
        _edges[2].Bounds = new Rectangle(outer.X, area.Y, Thickness, area.Height);
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        foreach (var edge in _edges) edge.Visible = Visible;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) foreach (var edge in _edges) edge.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>Kenarlardan biri: kenarlıksız, her zaman üstte, odak almayan kırmızı şerit.</summary>
    private sealed class Edge : Form
    {
        public Edge() => Prepare(this);

        public static void Prepare(Form f)
        {
            f.FormBorderStyle = FormBorderStyle.None;
            f.StartPosition = FormStartPosition.Manual;
            f.ShowInTaskbar = false;
            f.TopMost = true;
            f.BackColor = DarkUi.Red;
        }

        protected override bool ShowWithoutActivation => true;
    }
}
