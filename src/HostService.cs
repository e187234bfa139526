namespace Welmetia;

// PLACEHOLDER (issue 19): declared with the members its callers use; behaviour arrives with its issue.
public sealed class HostService
{
    public bool InputAllowed { get; private set; }
    public bool AllowFiles { get; private set; }
    public string? ViewerName { get; private set; }
    public event Action<string>? ChatReceived;
    public event Action<string>? Info;
    public event Action<string, bool>? ViewerInfoReceived;
    public event Action<string, long, long, bool>? FileReceiveProgress;
    public event Action<string>? FileSendCancelledByPeer;
    public Task DisconnectViewerAsync(int sessionId) => Task.CompletedTask;
    public Task<bool> SendChatAsync(string text) => Task.FromResult(false);
    public Task SendFileAsync(string path, IProgress<long>? progress, CancellationToken ct) => Task.CompletedTask;
    public void CancelIncomingFile() { }
}
