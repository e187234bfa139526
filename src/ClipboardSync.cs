namespace Welmetia;

// PLACEHOLDER (issue 19).
internal sealed class ClipboardSync : IDisposable
{
    public event Action<string>? TextChanged;
    public event Action<byte[]>? ImageChanged;
    public void PollNow() { }
    public void ResetLast() { }
    public void ApplyRemoteText(string text) { }
    public void ApplyRemoteImage(byte[] png) { }
    public void Dispose() { }
}
