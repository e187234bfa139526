using System.IO;

namespace Welmetia;

/// <summary>
/// FileStart yükü: dosya adı ve bayt cinsinden boyutu.
/// </summary>
public sealed record FileHeader(string Name, long Size);

/// <summary>
/// Gelen dosyaları (FileStart → FileChunk… → FileEnd) İndirilenler\Welmetia klasörüne akıtarak yazar.
/// Her dosya önce onaya sunulur; yazım geçici bir ".part" dosyasına yapılır, reddedilen ya da iptal
/// edilen dosyadan geriye bir şey kalmaz.
/// </summary>
public sealed class FileReceiver : IDisposable
{
    private sealed class Incoming
    {
        public string Name = "", Part = "";
        public long Size, Got;
        public FileStream? Stream;
        public bool Accepted, Ended;
    }

    private readonly Func<string, long, Task<bool>> _accept;
    private readonly Action<string> _log;
    private readonly object _gate = new();
    private Incoming? _cur;
    private bool _disposed;

    /// <summary>(name, got, total, done); done is true once, when the file is saved or dropped.</summary>
    public Action<string, long, long, bool>? Progress { get; set; }
    /// <summary>A file this side denied or cancelled (not one the peer cancelled).</summary>
    public Action<string>? Aborted { get; set; }

    public FileReceiver(Func<string, long, bool> accept, Action<string> log)
        : this((name, size) => Task.FromResult(accept(name, size)), log) { }

    public FileReceiver(Func<string, long, Task<bool>> accept, Action<string> log)
    {
        _accept = accept;
        _log = log;
    }

    public void Start(byte[] headerJson)
    {
        lock (_gate) { if (_cur is not null) Abort(_cur, null, false); }
        var h = Json.From<FileHeader>(headerJson);
        if (h?.Name is null || _disposed) return;
        var f = new Incoming { Name = FileSendForm.SafeName(h.Name), Size = h.Size };
        Task<bool> answer;
        // The question is asked outside the lock, so a caller that waits on the UI thread cannot
        // deadlock against CancelCurrent.
        try { answer = _accept(f.Name, f.Size); } catch { answer = Task.FromResult(false); }
        lock (_gate)
        {
            if (_disposed) return;
            _cur = f;
            // While the answer is pending, chunks keep arriving: they go to the partial file in
            // order, and a denial deletes it.
            if (!answer.IsCompleted && !Open(f)) return;
        }
        if (answer.IsCompleted) Decide(f, answer);
        else answer.ContinueWith(t => Decide(f, t), TaskScheduler.Default);
    }

    private void Decide(Incoming f, Task<bool> answer)
    {
        lock (_gate)
        {
            if (_cur != f) return;   // cancelled or replaced meanwhile
            if (answer.Status != TaskStatus.RanToCompletion || !answer.Result)
            {
                Abort(f, "Dosya reddedildi: " + f.Name, true);
                return;
            }
            if (f.Stream is null && !Open(f)) return;
            f.Accepted = true;
            Progress?.Invoke(f.Name, f.Got, f.Size, false);
            if (f.Ended) Finish(f);
        }
    }

    public void Chunk(byte[] data)
    {
        lock (_gate)
        {
            var f = _cur;
            if (f?.Stream is null || f.Ended) return;
            try { f.Stream.Write(data, 0, data.Length); }
            catch (Exception ex) { Abort(f, "Dosya kaydedilemedi: " + ex.Message, true); return; }
            f.Got += data.Length;
            if (f.Accepted) Progress?.Invoke(f.Name, f.Got, f.Size, false);
        }
    }

    public void End()
    {
        lock (_gate)
        {
            var f = _cur;
            if (f is null) return;
            f.Ended = true;
            if (f.Accepted) Finish(f);
        }
    }

    public void CancelCurrent(bool byPeer)
    {
        lock (_gate)
        {
            if (_cur is { } f)
                Abort(f, (byPeer ? "Karşı taraf dosya gönderimini iptal etti: " : "Dosya alımı iptal edildi: ") + f.Name, !byPeer);
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            if (_cur is not null) Abort(_cur, null, false);
        }
    }

    private bool Open(Incoming f)
    {
        try
        {
            string dir = FileSendForm.DownloadsDir();
            Directory.CreateDirectory(dir);
            f.Part = Path.Combine(dir, f.Name + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".part");
            f.Stream = new FileStream(f.Part, FileMode.CreateNew, FileAccess.Write);
            return true;
        }
        catch (Exception ex) { Abort(f, "Dosya kaydedilemedi: " + ex.Message, true); return false; }
    }

    private void Finish(Incoming f)
    {
        try
        {
            f.Stream!.Dispose();
            // A taken name becomes "ad (2).uzantı", "ad (3).uzantı" and so on.
            string dir = FileSendForm.DownloadsDir(), path = Path.Combine(dir, f.Name);
            string stem = Path.GetFileNameWithoutExtension(f.Name), ext = Path.GetExtension(f.Name);
            for (int i = 2; File.Exists(path); i++) path = Path.Combine(dir, $"{stem} ({i}){ext}");
            File.Move(f.Part, path);
            _cur = null;
            _log("Dosya alındı: " + path);
            Progress?.Invoke(f.Name, f.Got, f.Size, true);
        }
        catch (Exception ex) { Abort(f, "Dosya kaydedilemedi: " + ex.Message, true); }
    }

    /// <summary>
    /// Drops the file and its partial copy; notify calls Aborted so the caller can tell the peer.
    /// </summary>
    private void Abort(Incoming f, string? log, bool notify)
    {
        if (_cur == f) _cur = null;
        try { f.Stream?.Dispose(); } catch { }
        if (f.Part.Length > 0) try { File.Delete(f.Part); } catch { }
        if (log is not null) _log(log);
        if (f.Accepted) Progress?.Invoke(f.Name, f.Got, f.Size, true);
        if (notify) Aborted?.Invoke(f.Name);
    }
}
