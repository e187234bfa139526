namespace Welmetia;

// PLACEHOLDER: declared with the members its callers use; its issue gives it its behaviour. (issue 6)
internal static class ClipboardHistoryStore
{
    public static IReadOnlyList<ClipboardHistoryEntry> Entries { get; } = new List<ClipboardHistoryEntry>();
    public static ClipboardOptions Options { get; private set; } = new();
    public static event Action? Changed;
    public static void EnsureStarted() { }
    public static void Remove(ClipboardHistoryEntry entry) { }
    public static void TogglePin(ClipboardHistoryEntry entry) { }
    public static bool IsPinned(ClipboardHistoryEntry entry) => false;
    public static void Clear() { }
    public static bool ApplyToClipboard(ClipboardHistoryEntry entry) => false;
    public static void SaveOptions(ClipboardOptions options) => Options = options;
    public static void PersistenceChanged() { }
}
