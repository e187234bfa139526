namespace Welmetia;

// ================= Annotation snapshot (pure data, undo/redo) =================
/// <summary>
/// Records are immutable with value equality, so undo/redo snapshots can share instances.
/// </summary>
internal abstract record Annot(Color Color);
internal sealed record ArrowAnnot(Point A, Point B, Color Color) : Annot(Color);
internal sealed record BoxAnnot(Rectangle Rect, Color Color) : Annot(Color);
internal sealed record EllipseAnnot(Rectangle Rect, Color Color) : Annot(Color);
internal sealed record HighlightAnnot(Rectangle Rect, Color Color) : Annot(Color);
internal sealed record TextAnnot(Point At, string Text, Color Color) : Annot(Color);
/// <summary>
/// Blur uses no color; Transparent only fills the base field.
/// </summary>
internal sealed record BlurAnnot(Rectangle Rect) : Annot(Color.Transparent);
/// <summary>
/// Record equality compares the Points array by reference, not contents.
/// </summary>
internal sealed record PenAnnot(Point[] Points, Color Color) : Annot(Color);
internal sealed record NumberAnnot(Point Center, int Number, Color Color) : Annot(Color);
internal sealed record CropAnnot(Rectangle Rect) : Annot(Color.Transparent);
