namespace Welmetia;

// PLACEHOLDER (issue 19).
internal sealed class RemoteView : Control
{
    public Size FrameSize { get; private set; }
    public bool TryMap(Point p, out double x, out double y) { x = y = 0; return false; }
    public void DrawFull(Bitmap bmp) { }
    public bool EnsureFrameSize(int w, int h) => false;
    public void DrawTile(Bitmap bmp, Rectangle rect) { }
    public void InvalidateSource(IEnumerable<Rectangle> rects) { }
}
