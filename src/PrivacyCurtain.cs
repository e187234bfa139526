namespace Welmetia;

// PLACEHOLDER: declared with the members its callers use; its issue gives it its behaviour. (issue 19)
internal static class PrivacyCurtain
{
    public static bool IsUp { get; private set; }
    public static event Action? Changed;
    public static bool Show(Form owner, out string message) { message = ""; return false; }
    public static void Hide() { }
}
