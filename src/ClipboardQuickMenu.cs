namespace Welmetia;

// PLACEHOLDER: declared with the members its callers use; its issue gives it its behaviour. (issue 6)
internal static class ClipboardQuickMenu
{
    public static void ShowAtCursor() { }
    public static void RememberForeground() { }
}
