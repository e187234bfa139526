namespace Welmetia;

// PLACEHOLDER: declared with the members its callers use; its issue gives it its behaviour. (issue 5)
internal static class ScreenAnnotate
{
    public static bool IsActive { get; private set; }
    public static event Action? Ended;
    public static bool StartDraw() => false;
    public static bool StartZoom() => false;
    public static void ToggleDraw() { }
    public static void ToggleZoom() { }
}
