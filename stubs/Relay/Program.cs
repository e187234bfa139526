// Stand-in for the relay server that remote desktop and file send reach through Settings.RelayUrl.
// Usage: dotnet run --project stubs/Relay -- 5081   → ws://127.0.0.1:5081/ws
// (tests add "--parent <pid>": the relay then ends when that process does)
// A client connects to /ws?role=host|viewer&id=..&pw=.. . A host registers its ID and password; a
// viewer with the right ID and password is paired with it, and binary messages then pass through
// unchanged and in order both ways. Relay → client text frames are RelayMsg JSON ({"t":..,"m":..}).
using System.Net;
using System.Net.WebSockets;
using System.Text.Json;

int port = args.Length > 0 ? int.Parse(args[0]) : 5081;
var hosts = new Dictionary<string, Peer>();
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Relay stand-in: ws://127.0.0.1:{port}/ws");
if (args.Length > 2 && args[1] == "--parent")
{
    var parent = System.Diagnostics.Process.GetProcessById(int.Parse(args[2]));
    _ = Task.Run(async () => { await parent.WaitForExitAsync(); Environment.Exit(0); });
}
while (true)
{
    var ctx = await listener.GetContextAsync();
    _ = Task.Run(() => Serve(ctx));
}

async Task Serve(HttpListenerContext ctx)
{
    if (ctx.Request.Url?.AbsolutePath != "/ws" || !ctx.Request.IsWebSocketRequest)
    {
        ctx.Response.StatusCode = 400; ctx.Response.Close(); return;
    }
    var q = ctx.Request.QueryString;
    string role = q["role"] ?? "", id = q["id"] ?? "", pw = q["pw"] ?? "";
    WebSocket ws;
    try { ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket; } catch { return; }
    var me = new Peer(ws, pw);
    Peer? other = null;
    string? error = null;
    lock (hosts)
    {
        if (id.Length == 0 || role is not ("host" or "viewer")) error = "Geçersiz bağlantı isteği.";
        else if (role == "host")
        {
            if (hosts.ContainsKey(id)) error = "Bu kimlik zaten kullanımda.";
            else hosts[id] = me;
        }
        else if (!hosts.TryGetValue(id, out other)) error = "Bu kimlikle bağlı bir cihaz yok.";
        else if (other.Password != pw) error = "Parola yanlış.";
        else if (other.Partner is not null) error = "Bu cihaz şu anda başka biriyle bağlı.";
        else { other.Partner = me; me.Partner = other; }
    }
    try
    {
        if (error is not null)
        {
            await me.SendText("error", error);
            using var cts = new CancellationTokenSource(5000);
            await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", cts.Token);
            return;
        }
        if (other is not null)
        {
            await me.SendText("joined");
            await other.SendText("peer", "joined");
        }
        await Pump(me);
    }
    catch { }
    finally
    {
        if (error is null) await Leave(role, id, me);
        ws.Dispose();
    }
}

// Reads whole messages (fragments joined) and passes binary ones to the current partner.
async Task Pump(Peer me)
{
    var buf = new byte[65536];
    var msg = new MemoryStream();
    while (true)
    {
        var r = await me.Ws.ReceiveAsync(buf, CancellationToken.None);
        if (r.MessageType == WebSocketMessageType.Close)
        {
            if (me.Ws.State == WebSocketState.CloseReceived) await me.Close();
            return;
        }
        msg.Write(buf, 0, r.Count);
        if (!r.EndOfMessage) continue;
        var data = msg.ToArray();
        msg.SetLength(0);
        Peer? to;
        lock (hosts) to = me.Partner;
        if (r.MessageType == WebSocketMessageType.Binary && to is not null)
            try { await to.Send(data, WebSocketMessageType.Binary); } catch { }
    }
}

// A viewer leaving frees its host; a host leaving unregisters and ends its viewer's link.
async Task Leave(string role, string id, Peer me)
{
    Peer? partner;
    lock (hosts)
    {
        partner = me.Partner;
        me.Partner = null;
        if (partner is not null) partner.Partner = null;
        if (role == "host" && hosts.TryGetValue(id, out var h) && h == me) hosts.Remove(id);
    }
    if (partner is null) return;
    try
    {
        await partner.SendText("peer", "left");
        if (role == "host") await partner.Close();
    }
    catch { }
}

sealed class Peer(WebSocket ws, string password)
{
    static readonly JsonSerializerOptions Opts = new(JsonSerializerDefaults.Web);
    readonly SemaphoreSlim _send = new(1, 1);
    public WebSocket Ws { get; } = ws;
    public string Password { get; } = password;
    public Peer? Partner { get; set; }

    public Task SendText(string t, string m = "") =>
        Send(JsonSerializer.SerializeToUtf8Bytes(new { t, m }, Opts), WebSocketMessageType.Text);

    // One send at a time per socket keeps messages whole and in order.
    public async Task Send(byte[] data, WebSocketMessageType type)
    {
        await _send.WaitAsync();
        try { await Ws.SendAsync(data, type, true, CancellationToken.None); }
        finally { _send.Release(); }
    }

    public async Task Close()
    {
        await _send.WaitAsync();
        try { await Ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); }
        finally { _send.Release(); }
    }
}
