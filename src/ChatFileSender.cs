using System.IO;

namespace Welmetia;

/// <summary>
/// Sohbetten gönderilen dosyaların sırası: arayüz iş parçacığında, birer birer, sohbetin gönderim
/// şeridinde ilerlemeyle gönderilir; her dosya için bir "Sistem" satırı yazılır.
/// </summary>
internal sealed class ChatFileSender
{
    private readonly ChatPanel _chat;
    private readonly Func<string, IProgress<long>?, CancellationToken, Task> _send;
    private readonly Queue<string> _queue = new();
    private CancellationTokenSource? _cts;
    private string? _current;
    private bool _running, _byPeer;

    public ChatFileSender(ChatPanel chat, Func<string, IProgress<long>?, CancellationToken, Task> send)
    {
        _chat = chat;
        _send = send;
        chat.SendStrip.CancelRequested += () => _cts?.Cancel();
    }

    public static string FormatSize(long bytes) => DarkUi.FormatBytes(bytes);

    public void Enqueue(IEnumerable<string> paths)
    {
        foreach (var p in paths) _queue.Enqueue(p);
        if (!_running) _ = RunAsync();
    }

    public void CancelAll()
    {
        _queue.Clear();
        _cts?.Cancel();
    }

    /// <summary>The receiver refused or cancelled the named file: its send stops.</summary>
    public void OnRemoteCancel(string fileName)
    {
        if (_current == null || !string.Equals(FileSendForm.SafeName(_current), fileName, StringComparison.Ordinal)) return;
        _byPeer = true;
        _cts?.Cancel();
    }

    private async Task RunAsync()
    {
        _running = true;
        while (_queue.Count > 0)
        {
            string path = _queue.Dequeue(), name = Path.GetFileName(path);
            long size = 0;
            try { size = new FileInfo(path).Length; } catch { }
            _current = name;
            _byPeer = false;
            _cts = new CancellationTokenSource();
            _chat.SendStrip.Begin("Gönderiliyor: " + name);
            var progress = new Progress<long>(sent => _chat.SendStrip.SetProgress(
                $"Gönderiliyor: {name}  ({FormatSize(sent)} / {FormatSize(size)})", size > 0 ? (double)sent / size : 1));
            try
            {
                await _send(path, progress, _cts.Token);
                _chat.Append("Sistem", $"Dosya gönderildi: {name} ({FormatSize(size)})");
            }
            catch (OperationCanceledException)
            {
                _chat.Append("Sistem", (_byPeer ? "Karşı taraf dosyayı almadı: " : "Dosya gönderimi iptal edildi: ") + name);
            }
            catch (Exception ex)
            {
                _chat.Append("Sistem", $"Dosya gönderilemedi: {name} ({ex.Message})");
            }
            finally
            {
                _cts.Dispose();
                _cts = null;
                _current = null;
                _chat.SendStrip.End();
            }
        }
        _running = false;
    }
}
