namespace Welmetia;

// PLACEHOLDER: declared with the members its callers use; its issue gives it its behaviour. (issue 13)
internal sealed class ConverterForm : Form
{
    public static readonly Color AccentIndigo = Color.FromArgb(99, 102, 241);
    private CancellationTokenSource? _cts;
}
