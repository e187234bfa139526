namespace Welmetia;

// PLACEHOLDER: declared with the members its callers use; its issue gives it its behaviour. (issue 17)
internal sealed class LauncherForm : Form
{
    public static readonly Color AccentAmber = Color.FromArgb(245, 158, 11);
    public static Action<string>? OpenTool;

    public static void Toggle() { }
}
