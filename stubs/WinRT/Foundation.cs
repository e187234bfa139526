// Stand-in for the Windows Runtime type Windows.Foundation.Rect.
namespace Windows.Foundation;

public readonly struct Rect(double x, double y, double width, double height)
{
    public double X { get; } = x;
    public double Y { get; } = y;
    public double Width { get; } = width;
    public double Height { get; } = height;
}
