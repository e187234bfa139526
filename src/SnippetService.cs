namespace Welmetia;

// PLACEHOLDER: declared with the members its callers use; its issue gives it its behaviour. (issue 7)
internal static class SnippetService
{
    public static bool Enabled { get; private set; }
    public static bool HookActive { get; private set; }
    public static string? LastSaveError { get; private set; }
    public static IEnumerable<Snippet> Items { get; private set; } = new List<Snippet>();
    public static event Action? Changed;
    public static void Start() { }
    public static void Stop() { }
    public static void SetEnabled(bool enabled) => Enabled = enabled;
    public static void Save(List<Snippet> items) => Items = items;
    public static bool IsValidTrigger(string trigger) => false;
}
