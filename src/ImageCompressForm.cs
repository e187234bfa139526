namespace Welmetia;

// PLACEHOLDER: declared with the members its callers use; its issue gives it its behaviour. (issue 16)
internal sealed class ImageCompressForm : Form
{
    public static readonly Color AccentOrange = Color.FromArgb(249, 115, 22);
}
