/*
 * Static tables for the bar: the six palette colours with their display names, and each tool with
 * its label, icon glyph and tooltip.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Welmetia;

public sealed partial class AnnotateForm : Form
{
    private static readonly Color[] Palette =
    [
        Color.FromArgb(239, 68, 68),
        Color.FromArgb(250, 204, 21),
        Color.FromArgb(34, 197, 94),
        Color.FromArgb(59, 130, 246),
        Color.White,
        Color.Black
    ];

    /// <summary>
    /// Matched to Palette by index, so both arrays must keep the same length and order.
    /// </summary>
    private static readonly string[] PaletteNames = ["Kırmızı", "Sarı", "Yeşil", "Mavi", "Beyaz", "Siyah"];

    /// <summary>
    /// The order here is the left-to-right order of the tool buttons in the bar; Label is shown
    /// only at the widest layout level and dropped as the bar compacts.
    /// </summary>
    private static readonly (AnnotTool Tool, string Label, string Glyph, string Tip)[] ToolOrder =
    [
        (AnnotTool.Select, "Seç", "\uE7C9", "Seç (V): işarete tıklayıp sürükleyerek taşıyın, köşelerden boyutlandırın, Delete ile silin"),
        (AnnotTool.Arrow, "Ok", "\uE72A", "Ok"),
        (AnnotTool.Box, "Kutu", "\uE739", "Kutu"),
        (AnnotTool.Ellipse, "Elips", "\uEA3A", "Elips"),
        (AnnotTool.Pen, "Kalem", "\uE70F", "Kalem: serbest çizim"),
        (AnnotTool.Highlight, "Vurgula", "\uE7E6", "Vurgula: yarı saydam işaretleyici"),
        (AnnotTool.Number, "Numara", "\uE8FD", "Numara: her tıklamada sıradaki sayı (1, 2, 3…) yerleştirilir"),
        (AnnotTool.Text, "Yazı", "\uE8D2", "Yazı"),
        (AnnotTool.Blur, "Bulanıklaştır", "\uE727", "Bulanıklaştır: hassas alanı pikselleştir"),
        (AnnotTool.Crop, "Kırp", "\uE7A8", "Kırp: tutulacak alanı sürükleyin (geri alınabilir)")
    ];
}
