using System.Drawing;

namespace Welmetia {
    /// <summary>
    /// Record equality compares the Points array by reference, not contents.
    /// </summary>
    sealed internal record PenAnnot(Point[] Points, Color Color) : Annot(Color);
    sealed internal record NumberAnnot(Point Center, int Number, Color Color) : Annot(Color);
    sealed internal record CropAnnot(Rectangle Rect) : Annot(Color.Transparent);
}
