namespace Welmetia;

// PLACEHOLDER: declared with the members its callers use; its issue gives it its behaviour. (issue 14)
internal sealed class ColorPickerForm : Form
{
    public static readonly Color AccentRose = Color.FromArgb(244, 63, 94);

    public void PickFromScreen(bool copy) { }
}
