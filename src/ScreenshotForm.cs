namespace Welmetia;

// PLACEHOLDER: declared with the members its callers use; its issue gives it its behaviour. (issue 3)
internal sealed class ScreenshotForm : Form
{
    public static readonly Color AccentPink = Color.FromArgb(236, 72, 153);

    public static void QuickRegion() { }
}
