namespace Welmetia;

// PLACEHOLDER (issue 19).
internal sealed class ChatFileSender
{
    public ChatFileSender(ChatPanel chat, Func<string, IProgress<long>?, CancellationToken, Task> send) { }
    public void Enqueue(IEnumerable<string> paths) { }
    public void CancelAll() { }
    public void OnRemoteCancel(string fileName) { }
    public static string FormatSize(long bytes) => DarkUi.FormatBytes(bytes);
}
