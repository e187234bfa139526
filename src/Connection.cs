using System.IO;
using System.Net.WebSockets;
using System.Text;

namespace Welmetia;

/// <summary>
/// Aktarım sunucusuna (röle) tek WebSocket bağlantısı. Röle metin iletileri (RelayMsg JSON) OnRelay'e,
/// karşı tarafın ikili iletileri ([MsgType baytı][yük]) OnData'ya gelir. Gönderimler tek sırada akar.
/// </summary>
public sealed class Connection : IDisposable
{
    private readonly ClientWebSocket _ws = new();
    private readonly object _gate = new();
    // Urgent messages go ahead of the normal queue; each keeps its own FIFO order.
    private readonly Queue<(byte[] Data, TaskCompletionSource<bool> Done)> _urgent = new(), _normal = new();
    private bool _pumping, _dead;
    private int _closedFired;

    public Action<string>? OnRelay { get; set; }
    public Action<MsgType, byte[]>? OnData { get; set; }
    public Action? OnClosed { get; set; }

    public bool IsOpen => !_dead && _ws.State == WebSocketState.Open;

    /// <summary>
    /// True once the relay or the peer ended the link with a close frame; false after a network
    /// loss or a local Dispose.
    /// </summary>
    public bool ClosedByRemote { get; private set; }

    /// <summary>
    /// Role, ID and password travel in the query string (?role=host&amp;id=..&amp;pw=..). The relay
    /// answers problems with an "error" text message after the socket opens.
    /// </summary>
    public async Task ConnectAsync(string relayUrl, string role, string id, string password)
    {
        string url = relayUrl + (relayUrl.Contains("?") ? "&" : "?") + "role=" + Uri.EscapeDataString(role)
            + "&id=" + Uri.EscapeDataString(id) + "&pw=" + Uri.EscapeDataString(password);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        try { await _ws.ConnectAsync(new Uri(url), cts.Token); }
        catch (OperationCanceledException) { throw new TimeoutException("Sunucu yanıt vermedi."); }
        _ = Task.Run(ReceiveLoopAsync);
    }

    public Task<bool> SendJsonAsync<T>(MsgType type, T value) => SendAsync(type, Json.ToBytes(value));

    /// <summary>
    /// Completes with true once the message is handed to the socket, false if the link is dead.
    /// </summary>
    public Task<bool> SendAsync(MsgType type, ReadOnlyMemory<byte> payload = default, bool urgent = false)
    {
        var data = new byte[payload.Length + 1];
        data[0] = (byte)type;
        payload.Span.CopyTo(data.AsSpan(1));
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_gate)
        {
            if (_dead || _ws.State != WebSocketState.Open) return Task.FromResult(false);
            (urgent ? _urgent : _normal).Enqueue((data, done));
            if (!_pumping) { _pumping = true; _ = Task.Run(PumpAsync); }
        }
        return done.Task;
    }

    private async Task PumpAsync()
    {
        while (true)
        {
            (byte[] Data, TaskCompletionSource<bool> Done) item;
            lock (_gate)
            {
                if (_urgent.Count > 0) item = _urgent.Dequeue();
                else if (_normal.Count > 0) item = _normal.Dequeue();
                else { _pumping = false; return; }
            }
            try
            {
                await _ws.SendAsync(new ArraySegment<byte>(item.Data), WebSocketMessageType.Binary, true, CancellationToken.None);
                item.Done.TrySetResult(true);
            }
            catch
            {
                item.Done.TrySetResult(false);
                // A failed send means the link is gone: the receive loop ends and reports it.
                Fail();
                try { _ws.Abort(); } catch { }
            }
        }
    }

    /// <summary>
    /// Marks the link dead and fails every queued send.
    /// </summary>
    private void Fail()
    {
        lock (_gate)
        {
            _dead = true;
            foreach (var q in new[] { _urgent, _normal })
                while (q.Count > 0) q.Dequeue().Done.TrySetResult(false);
        }
    }

    private async Task ReceiveLoopAsync()
    {
        var buf = new byte[65536];
        var msg = new MemoryStream();
        try
        {
            while (true)
            {
                var r = await _ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close)
                {
                    // A close that answers our own Dispose does not count as the remote's.
                    ClosedByRemote = Volatile.Read(ref _closedFired) == 0;
                    try { await _ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); } catch { }
                    break;
                }
                // A message may come in several fragments; it is handled once complete.
                msg.Write(buf, 0, r.Count);
                if (!r.EndOfMessage) continue;
                byte[] data = msg.ToArray();
                msg.SetLength(0);
                try
                {
                    if (r.MessageType == WebSocketMessageType.Text) OnRelay?.Invoke(Encoding.UTF8.GetString(data));
                    else if (data.Length > 0) OnData?.Invoke((MsgType)data[0], data.AsSpan(1).ToArray());
                }
                catch { }
            }
        }
        catch { }
        Fail();
        FireClosed();
    }

    private void FireClosed()
    {
        if (Interlocked.Exchange(ref _closedFired, 1) != 0) return;
        try { OnClosed?.Invoke(); } catch { }
    }

    public void Dispose()
    {
        Fail();
        FireClosed();
        _ = CloseAsync();
    }

    /// <summary>
    /// Tells the relay the link is ending, so it can inform the peer, then frees the socket.
    /// </summary>
    private async Task CloseAsync()
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            if (_ws.State == WebSocketState.Open)
                await _ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", cts.Token);
        }
        catch { }
        _ws.Dispose();
    }
}
