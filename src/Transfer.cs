namespace Welmetia;

/// <summary>
/// Dosyayı akıtır (bellekte tutmaz, boyut sınırı yok). Sürekli bağlantıda: başlık → byte parçaları → bitiş.
/// İptal edilirse karşı tarafa iptal bildirilir ve aktarım kapatılır.
/// </summary>
public static class Transfer
{
    /// <summary>
    /// Each FileChunk message carries at most 64 KiB, and the last one may be shorter.
    /// </summary>
    public const int ChunkSize = 65536;

    public static async Task SendFileAsync(Connection conn, string path,
        IProgress<long>? progress = null, CancellationToken ct = default)
    {
        var info = new FileInfo(path);
        // Opening the file before the header means a missing or locked file fails before anything
        // is sent.
        using var fs = File.OpenRead(path);
        if (!await conn.SendJsonAsync(MsgType.FileStart, new FileHeader(info.Name, info.Length)))
            throw new ConnectionLostException();
        var buf = new byte[ChunkSize];
        long sent = 0;
        int n;
        try
        {
            while ((n = await fs.ReadAsync(buf, ct)) > 0)
            {
                // Cancellation is also checked between a read and its send.
                ct.ThrowIfCancellationRequested();
                if (!await conn.SendAsync(MsgType.FileChunk, buf.AsMemory(0, n)))
                    throw new ConnectionLostException();
                sent += n;
                // Progress is cumulative: 65536, then 131072, and so on up to the file length.
                progress?.Report(sent);
            }
        }
        catch (OperationCanceledException)
        {
            // The cancel notice and FileEnd are not awaited, and their results are ignored. A
            // ConnectionLostException skips this path entirely.
            _ = conn.SendJsonAsync(MsgType.Control, new ControlMsg("filecancel", ControlCodes.CancelBySender, 0, info.Name, false));
            _ = conn.SendAsync(MsgType.FileEnd);
            throw;
        }
        // An empty file sends only the header and FileEnd.
        if (!await conn.SendAsync(MsgType.FileEnd)) throw new ConnectionLostException();
    }
}
