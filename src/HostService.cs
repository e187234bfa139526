using System.ComponentModel;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Welmetia;

/// <summary>
/// Bu bilgisayarın paylaşımı: röleye "host" olarak kimlik ve parolayla kayıt olur, bağlanan
/// izleyiciye onay sorar, seçili ekranı parçalı kareler (Tiles) hâlinde yollar; girdi, pano, ses,
/// sohbet ve dosyaları ayarlardaki izinlere göre işler. Olaylar arayüz iş parçacığında tetiklenir.
/// </summary>
public sealed class HostService : IDisposable
{
    private static readonly ImageCodecInfo JpegCodec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
    private readonly SynchronizationContext _ui = new WindowsFormsSynchronizationContext();
    private readonly Func<CancellationToken, Task<bool>> _askConsent;
    private readonly System.Windows.Forms.Timer _idleTimer = new() { Interval = 5000 };
    private volatile Connection? _conn;
    private bool _on;
    private int _gen;   // Start/Stop increments it, so a stale registration loop ends

    // ---- oturum ----
    private volatile int _session, _captureSession, _monitor, _perms, _quality = 65, _frameMs = 100;
    private volatile bool _live, _viewerViewOnly, _tiles, _inputFailed, _blockedNoticeSent;
    private int _keyRequest, _sentFrame, _ackedFrame, _idleMinutes;
    private long _lastActivity;
    private bool _lockOnEnd;
    private readonly AutoResetEvent _ackSignal = new(false);
    private CancellationTokenSource? _consentCts;
    private HostSessionForm? _form;
    private volatile FileReceiver? _files;
    private HostAudioStreamer? _audio;
    private ClipboardSync? _clipboard;

    /// <summary>askConsent asks the local user whether a viewer may connect; the token ends the question.</summary>
    public HostService(Func<CancellationToken, Task<bool>> askConsent)
    {
        _askConsent = askConsent;
        _idleTimer.Tick += (_, _) => CheckIdle();
        _idleTimer.Start();
    }

    public string Id { get; private set; } = "";
    public string Password { get; private set; } = "";
    public bool IsSharing => _on;
    public string Status { get; private set; } = "Paylaşım kapalı.";
    /// <summary>Sharing started or stopped, or the status text changed.</summary>
    public event Action? StateChanged;

    public bool InputAllowed => _live && (_perms & ControlCodes.PermControl) != 0 && !_viewerViewOnly;
    public bool AllowFiles => _live && (_perms & ControlCodes.PermFiles) != 0;
    private bool ClipboardOn => _live && (_perms & (ControlCodes.PermControl | ControlCodes.PermClipboard)) == (ControlCodes.PermControl | ControlCodes.PermClipboard) && !_viewerViewOnly;
    public string? ViewerName { get; private set; }

    public event Action<string>? ChatReceived;
    public event Action<string>? Info;
    public event Action<string, bool>? ViewerInfoReceived;
    public event Action<string, long, long, bool>? FileReceiveProgress;
    public event Action<string>? FileSendCancelledByPeer;

    private void Post(Action a) => _ui.Post(_ =>
    {
        try { a(); } catch (Exception ex) { ErrorLog.Write(ex, "uzak bağlantı"); }
    }, null);

    private void SetStatus(string text)
    {
        Status = text;
        StateChanged?.Invoke();
    }

    // ---------- kayıt ----------

    /// <summary>
    /// Registers with the custom ID and password, or the last generated ID and a new password.
    /// Returns the reason when it fails, null on success.
    /// </summary>
    public async Task<string?> StartAsync()
    {
        Stop();
        var s = Settings.Load();
        bool custom = s.UseCustomCredentials && s.CustomId.Trim().Length > 0 && s.GetCustomPassword().Length > 0;
        Id = custom ? s.CustomId.Trim() : s.LastId.Length == 9 && s.LastId.All(char.IsDigit) ? s.LastId : FileSendForm.NewId();
        Password = custom ? s.GetCustomPassword() : FileSendForm.NewPassword();
        _on = true;
        int gen = ++_gen;
        SetStatus("Sunucuya bağlanılıyor…");
        string? error;
        try
        {
            error = await RegisterAsync(gen);
            // A generated ID that another computer holds is replaced; a custom one is the user's to change.
            for (int i = 0; i < 2 && error != null && !custom && gen == _gen; i++)
            {
                Id = FileSendForm.NewId();
                error = await RegisterAsync(gen);
            }
        }
        catch (Exception ex) { error = ex.Message; }
        if (gen != _gen) return "Paylaşım durduruldu.";
        if (error != null)
        {
            _on = false;
            SetStatus("Paylaşım başlatılamadı: " + error);
            return error;
        }
        if (!custom && s.LastId != Id) { var fresh = Settings.Load(); fresh.LastId = Id; fresh.Save(); }
        SetStatus("Paylaşım açık — bağlantı bekleniyor.");
        return null;
    }

    public void Stop()
    {
        _gen++;
        _on = false;
        var c = _conn;
        _conn = null;
        EndSession();
        c?.Dispose();
        SetStatus("Paylaşım kapalı.");
    }

    /// <summary>
    /// One registration. As in file send, no relay error within 1.2 s counts as registered; returns
    /// the relay's reason otherwise. A failed connect throws.
    /// </summary>
    private async Task<string?> RegisterAsync(int gen)
    {
        var conn = new Connection();
        var early = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        conn.OnRelay = json =>
        {
            var m = Json.From<RelayMsg>(json);
            if (m?.T == "error") early.TrySetResult(m.M.Length > 0 ? m.M : "Sunucu hatası");
            else if (m?.T == "peer")
                Post(() => { if (conn != _conn) return; if (m.M == "joined") _ = BeginSessionAsync(conn); else EndSession(); });
        };
        conn.OnData = (type, payload) => { if (conn == _conn) OnData(conn, type, payload); };
        conn.OnClosed = () => { early.TrySetResult("Sunucu bağlantıyı kapattı."); Post(() => OnLost(conn)); };
        try { await conn.ConnectAsync(Settings.Load().RelayUrl.Trim(), "host", Id, Password); }
        catch { conn.Dispose(); throw; }
        if (gen != _gen) { conn.Dispose(); return "Paylaşım durduruldu."; }
        // Set at once, so a viewer that joins in the first moments is not missed.
        _conn = conn;
        if (await Task.WhenAny(early.Task, Task.Delay(1200)) != early.Task) return null;
        if (_conn == conn) _conn = null;
        conn.Dispose();
        return early.Task.Result;
    }

    private void OnLost(Connection conn)
    {
        if (conn != _conn) return;
        _conn = null;
        EndSession();
        if (!_on) return;
        SetStatus("Sunucu bağlantısı koptu, yeniden bağlanılıyor…");
        _ = KeepRegisteredAsync(_gen);
    }

    /// <summary>Registers again with the same ID and password until it works or sharing stops.</summary>
    private async Task KeepRegisteredAsync(int gen)
    {
        for (int attempt = 0; ; attempt++)
        {
            // The relay may hold the old registration for a moment; later tries wait longer.
            await Task.Delay(attempt < 4 ? 500 : 3000);
            if (!_on || gen != _gen || _conn != null) return;
            try { if (await RegisterAsync(gen) == null) { SetStatus("Paylaşım açık — bağlantı bekleniyor."); return; } }
            catch { }
        }
    }

    // ---------- oturum ----------

    private async Task BeginSessionAsync(Connection conn)
    {
        EndSession();
        int sid = ++_session;
        var s = Settings.Load();
        var cts = new CancellationTokenSource(TimeSpan.FromSeconds(85));
        _consentCts = cts;
        bool ok;
        try { ok = s.AutoAccept || await _askConsent(cts.Token); }
        catch { ok = false; }
        // The viewer left, or sharing stopped, while the question was open.
        if (_consentCts != cts || conn != _conn || sid != _session) return;
        _consentCts = null;
        if (!ok)
        {
            _ = conn.SendJsonAsync(MsgType.Control, new ControlMsg("deny"));
            SetStatus("Bağlantı isteği reddedildi.");
            return;
        }
        ApplySettings(s);
        _monitor = s.MonitorIndex;
        ViewerName = null;
        _viewerViewOnly = _tiles = _inputFailed = _blockedNoticeSent = false;
        _keyRequest = 1;
        _sentFrame = _ackedFrame = 0;
        Touch();
        _files = new FileReceiver((_, _) => AllowFiles, log => Post(() => Info?.Invoke(log)))
        {
            Progress = (name, got, total, done) => Post(() => FileReceiveProgress?.Invoke(name, got, total, done)),
            Aborted = name => _ = conn.SendJsonAsync(MsgType.Control, new ControlMsg("filecancel", ControlCodes.CancelByReceiver, 0, name)),
        };
        _live = true;
        await conn.SendJsonAsync(MsgType.Control, new ControlMsg("accept"));
        SetStatus("Bir bağlantı etkin.");
        _form = new HostSessionForm(this, sid);
        _form.Show();
    }

    private void EndSession()
    {
        _consentCts?.Cancel();
        _consentCts = null;
        if (!_live) return;
        _live = false;
        _ackSignal.Set();
        _files?.Dispose();
        _files = null;
        _audio?.Dispose();
        _audio = null;
        _clipboard?.Dispose();
        _clipboard = null;
        var f = _form;
        _form = null;
        if (f is { IsDisposed: false }) f.Close();
        ViewerName = null;
        if (_on) SetStatus("Bağlantı sona erdi — paylaşım açık.");
        if (_lockOnEnd)
            try { LockWorkStation(); } catch { /* yalnız Windows'ta */ }
    }

    /// <summary>Ends the session (stale or repeated ids are ignored) and registers again with the same ID.</summary>
    public async Task DisconnectViewerAsync(int sessionId)
    {
        if (sessionId != _session || !_live) return;
        var c = _conn;
        _conn = null;
        EndSession();
        // Leaving the relay is how a host ends its viewer's link.
        c?.Dispose();
        if (_on) await KeepRegisteredAsync(_gen);
    }

    /// <summary>Reads the permission settings again and tells the viewer (called when they change).</summary>
    public void RefreshPermissions()
    {
        ApplySettings(Settings.Load());
        if (!_live || _conn is not { } conn) return;
        _ = conn.SendJsonAsync(MsgType.Control, new ControlMsg("perms", _perms));
        if (!ClipboardOn) { _clipboard?.Dispose(); _clipboard = null; }
        else if (_clipboard == null)
        {
            _clipboard = new ClipboardSync();
            _clipboard.TextChanged += text => SendClipboard(ClipboardWire.PackText(text));
            _clipboard.ImageChanged += png => SendClipboard(ClipboardWire.PackImage(png));
        }
        if ((_perms & ControlCodes.PermAudio) == 0) _audio?.Stop();
        _form?.RefreshPermissions();
    }

    private void ApplySettings(Settings s)
    {
        _perms = (s.AllowControl && !s.ViewOnly ? ControlCodes.PermControl : 0) | (s.AllowClipboard ? ControlCodes.PermClipboard : 0)
            | (s.AllowFiles ? ControlCodes.PermFiles : 0) | (s.AllowAudio ? ControlCodes.PermAudio : 0);
        // Hız: more frames at lower quality; En iyi kalite: fewer, sharper frames.
        (_quality, _frameMs) = s.QualityPreset switch { 0 => (45, 66), 2 => (85, 150), _ => (65, 100) };
        _idleMinutes = s.InactivityTimeoutMinutes;
        _lockOnEnd = s.LockOnSessionEnd;
    }

    private void SendClipboard(byte[] packed)
    {
        if (ClipboardOn && _conn is { } c) _ = c.SendAsync(MsgType.Clipboard, packed, urgent: packed.Length <= 64 * 1024);
    }

    private void Touch() => Interlocked.Exchange(ref _lastActivity, Environment.TickCount64);

    private void CheckIdle()
    {
        if (!_live || _idleMinutes <= 0 || _conn is not { } c) return;
        if (Environment.TickCount64 - Interlocked.Read(ref _lastActivity) < _idleMinutes * 60000L) return;
        int sid = _session;
        Touch();
        _ = IdleDisconnectAsync(c, sid);
    }

    private async Task IdleDisconnectAsync(Connection c, int sid)
    {
        await Notice(c, $"{_idleMinutes} dakika işlem yapılmadığı için bağlantı kesildi.");
        await DisconnectViewerAsync(sid);
    }

    private static Task<bool> Notice(Connection c, string text) => c.SendJsonAsync(MsgType.Control, new ControlMsg("notice", 0, 0, text));

    public Task<bool> SendChatAsync(string text) =>
        _live && _conn is { } c ? c.SendAsync(MsgType.Chat, Encoding.UTF8.GetBytes(text)) : Task.FromResult(false);

    public Task SendFileAsync(string path, IProgress<long>? progress, CancellationToken ct)
    {
        if (!_live || _conn is not { } c) throw new ConnectionLostException();
        if (!AllowFiles) throw new InvalidOperationException("Dosya aktarımına izin verilmiyor.");
        return Transfer.SendFileAsync(c, path, progress, ct);
    }

    public void CancelIncomingFile() => _files?.CancelCurrent(false);

    // ---------- gelen veri (alma iş parçacığı) ----------

    private void OnData(Connection conn, MsgType type, byte[] payload)
    {
        if (!_live) return;
        switch (type)
        {
            case MsgType.Control:
                if (Json.From<ControlMsg>(payload) is { } c) OnControl(conn, c);
                break;
            case MsgType.Input:
                Touch();
                if (Json.From<InputMsg>(payload) is { } m) ApplyInput(conn, m);
                break;
            case MsgType.Chat:
                Touch();
                var text = Encoding.UTF8.GetString(payload);
                Post(() => ChatReceived?.Invoke(text));
                break;
            case MsgType.Clipboard:
                if (ClipboardWire.Unpack(payload) is (var kind, var data))
                    Post(() =>
                    {
                        if (!ClipboardOn || _clipboard == null) return;
                        if (kind == ClipboardWire.KindImage) _clipboard.ApplyRemoteImage(data);
                        else _clipboard.ApplyRemoteText(Encoding.UTF8.GetString(data));
                    });
                break;
            case MsgType.FileStart:
                Touch();
                _files?.Start(payload);
                break;
            case MsgType.FileChunk:
                _files?.Chunk(payload);
                break;
            case MsgType.FileEnd:
                _files?.End();
                break;
        }
    }

    private void OnControl(Connection conn, ControlMsg c)
    {
        switch (c.T)
        {
            case "info":
                // The viewer window is listening once it sends info: permissions and screens go now.
                ViewerName = c.Name;
                _viewerViewOnly = c.Flag;
                Post(() =>
                {
                    ViewerInfoReceived?.Invoke(c.Name, c.Flag);
                    RefreshPermissions();
                });
                SendMonitors(conn);
                StartCapture(conn);
                break;
            case "caps":
                _tiles = c.W >= TilesWire.StreamVersion;
                Interlocked.Exchange(ref _keyRequest, 1);
                StartCapture(conn);
                break;
            case "key":
                Interlocked.Exchange(ref _keyRequest, 1);
                break;
            case "ack":
                int acked = c.W == ControlCodes.AckAll ? Volatile.Read(ref _sentFrame) : Math.Max(c.W, Volatile.Read(ref _ackedFrame));
                Interlocked.Exchange(ref _ackedFrame, acked);
                _ackSignal.Set();
                break;
            case "ping":
                _ = conn.SendAsync(MsgType.Control, Json.ToBytes(new ControlMsg("pong", c.W, _quality)), urgent: true);
                break;
            case "monitor":
                _monitor = Math.Clamp(c.W, 0, Screen.AllScreens.Length - 1);
                Interlocked.Exchange(ref _keyRequest, 1);
                SendMonitors(conn);
                break;
            case "audio":
                bool on = c.W == 1;
                Post(() => SetAudio(conn, on));
                break;
            case "filecancel":
                if (c.W == ControlCodes.CancelBySender) _files?.CancelCurrent(true);
                else if (c.W == ControlCodes.CancelByReceiver) Post(() => FileSendCancelledByPeer?.Invoke(c.Name));
                break;
        }
    }

    private void SendMonitors(Connection conn) =>
        _ = conn.SendJsonAsync(MsgType.Control, new ControlMsg("monitors", Screen.AllScreens.Length, _monitor));

    private void SetAudio(Connection conn, bool on)
    {
        if (!on || !_live) { _audio?.Stop(); return; }
        if ((_perms & ControlCodes.PermAudio) == 0) { _ = Notice(conn, "Bu bilgisayar ses paylaşımına izin vermiyor."); return; }
        try { (_audio ??= new HostAudioStreamer(chunk => conn.SendAsync(MsgType.Audio, chunk))).Start(); }
        catch (Exception ex) { _ = Notice(conn, "Ses paylaşılamadı: " + ex.Message); }
    }

    private void ApplyInput(Connection conn, InputMsg m)
    {
        if (!InputAllowed)
        {
            // A view-only viewer sends no input; anyone else is told once why nothing happens.
            if (!_viewerViewOnly && !_blockedNoticeSent)
            {
                _blockedNoticeSent = true;
                _ = Notice(conn, "Bu bilgisayar yalnızca izlemeye izin veriyor; fare ve klavye uygulanmıyor.");
            }
            return;
        }
        if (_inputFailed) return;
        try
        {
            var screens = Screen.AllScreens;
            NativeInput.Send(m, screens[Math.Clamp(_monitor, 0, screens.Length - 1)].Bounds);
        }
        catch (Exception ex)
        {
            // SendInput yoksa ya da reddedildiyse girdi uygulanmaz; oturumun geri kalanı sürer.
            _inputFailed = true;
            ErrorLog.Write(ex, "uzaktan girdi");
            _ = Notice(conn, "Fare ve klavye bu bilgisayarda uygulanamıyor.");
            Post(() => Info?.Invoke("Uzaktan fare ve klavye bu bilgisayarda uygulanamadı."));
        }
    }

    // ---------- ekran yayını ----------

    private void StartCapture(Connection conn)
    {
        int sid = _session;
        if (_captureSession == sid) return;
        _captureSession = sid;
        new Thread(() =>
        {
            try { CaptureLoop(conn, sid); }
            catch (Exception ex) { ErrorLog.Write(ex, "ekran paylaşımı"); }
        }) { IsBackground = true, Name = "Welmetia ekran paylaşımı" }.Start();
    }

    /// <summary>
    /// Captures the chosen screen and sends what changed: 64-pixel tiles compared with the last frame,
    /// joined into runs per row; the whole screen on start, on "key", on a resize or a screen switch.
    /// A viewer without caps gets whole JPEG frames.
    /// </summary>
    private void CaptureLoop(Connection conn, int sid)
    {
        int[]? prev = null;
        Size prevSize = Size.Empty;
        bool wasTiles = false;
        while (_live && sid == _session && conn.IsOpen)
        {
            long start = Environment.TickCount64;
            // At most three tile frames wait for their ack; after a second without one the stream goes on.
            while (_tiles && _live && Volatile.Read(ref _sentFrame) - Volatile.Read(ref _ackedFrame) >= 3
                   && Environment.TickCount64 - start < 1000)
                _ackSignal.WaitOne(50);
            var screens = Screen.AllScreens;
            var b = screens[Math.Clamp(_monitor, 0, screens.Length - 1)].Bounds;
            using var bmp = new Bitmap(b.Width, b.Height, PixelFormat.Format32bppRgb);
            using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(b.Location, Point.Empty, b.Size);
            var pixels = Pixels(bmp);
            bool tiles = _tiles;
            bool key = Interlocked.Exchange(ref _keyRequest, 0) == 1 || prev == null || prevSize != b.Size || tiles != wasTiles;
            var full = new Rectangle(Point.Empty, b.Size);
            var dirty = key ? new List<Rectangle> { full } : Diff(prev!, pixels, b.Width, b.Height);
            prev = pixels;
            prevSize = b.Size;
            wasTiles = tiles;
            if (dirty.Count > 0)
            {
                bool sent = tiles
                    ? conn.SendAsync(MsgType.Tiles, TilesMessage(bmp, dirty, Interlocked.Increment(ref _sentFrame))).Result
                    : conn.SendAsync(MsgType.Frame, Jpeg(bmp, full)).Result;
                if (!sent) break;
            }
            int wait = (int)(_frameMs - (Environment.TickCount64 - start));
            if (wait > 0) Thread.Sleep(wait);
        }
    }

    private static int[] Pixels(Bitmap bmp)
    {
        var data = bmp.LockBits(new Rectangle(Point.Empty, bmp.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
        try
        {
            var px = new int[bmp.Width * bmp.Height];
            Marshal.Copy(data.Scan0, px, 0, px.Length);
            return px;
        }
        finally { bmp.UnlockBits(data); }
    }

    private static List<Rectangle> Diff(int[] a, int[] b, int w, int h)
    {
        const int Tile = 64;
        var dirty = new List<Rectangle>();
        for (int ty = 0; ty < h; ty += Tile)
        {
            int th = Math.Min(Tile, h - ty), run = -1;
            for (int tx = 0; ; tx += Tile)
            {
                bool end = tx >= w, changed = false;
                for (int y = ty; !end && !changed && y < ty + th; y++)
                    changed = !a.AsSpan(y * w + tx, Math.Min(Tile, w - tx)).SequenceEqual(b.AsSpan(y * w + tx, Math.Min(Tile, w - tx)));
                if (changed && run < 0) run = tx;
                else if (!changed && run >= 0) { dirty.Add(new Rectangle(run, ty, Math.Min(tx, w) - run, th)); run = -1; }
                if (end) break;
            }
        }
        return dirty;
    }

    private byte[] TilesMessage(Bitmap bmp, List<Rectangle> rects, int frameId)
    {
        using var ms = new MemoryStream();
        var head = new byte[TilesWire.RectHeaderSize];   // holds the frame header, then each rect header
        TilesWire.WriteHeader(head, (uint)frameId, bmp.Width, bmp.Height, rects.Count);
        ms.Write(head, 0, TilesWire.HeaderSize);
        foreach (var r in rects)
        {
            var jpeg = Jpeg(bmp, r);
            TilesWire.WriteRect(head, r, jpeg.Length);
            ms.Write(head, 0, TilesWire.RectHeaderSize);
            ms.Write(jpeg, 0, jpeg.Length);
        }
        return ms.ToArray();
    }

    private byte[] Jpeg(Bitmap bmp, Rectangle r)
    {
        using var part = r.Size == bmp.Size ? null : bmp.Clone(r, bmp.PixelFormat);
        using var ms = new MemoryStream();
        using var ps = new EncoderParameters(1);
        ps.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)_quality);
        (part ?? bmp).Save(ms, JpegCodec, ps);
        return ms.ToArray();
    }

    public void Dispose()
    {
        Stop();
        _idleTimer.Dispose();
    }

    [DllImport("user32.dll")]
    private static extern bool LockWorkStation();

    /// <summary>Viewer input through SendInput (Windows); throws where it cannot be applied.</summary>
    private static class NativeInput
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct MouseInput { public int Dx, Dy, Data; public uint Flags, Time; public IntPtr Extra; }
        [StructLayout(LayoutKind.Sequential)]
        private struct KeybdInput { public ushort Vk, Scan; public uint Flags, Time; public IntPtr Extra; }
        [StructLayout(LayoutKind.Explicit)]
        private struct Union { [FieldOffset(0)] public MouseInput Mi; [FieldOffset(0)] public KeybdInput Ki; }
        [StructLayout(LayoutKind.Sequential)]
        private struct Input { public uint Type; public Union U; }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint SendInput(uint count, Input[] inputs, int size);

        public static void Send(InputMsg m, Rectangle screen)
        {
            Input input;
            if (m.K == "key")
                input = new Input { Type = 1, U = new Union { Ki = new KeybdInput { Vk = (ushort)m.Vk, Flags = (m.Up ? 2u : 0) | (Extended(m.Vk) ? 1u : 0) } } };
            else if (m.K == "wheel")
                input = new Input { U = new Union { Mi = new MouseInput { Data = m.D, Flags = 0x0800 } } };
            else
            {
                // Normalised position on the shared screen → absolute 0..65535 on the virtual desktop.
                var vs = SystemInformation.VirtualScreen;
                double px = screen.X + Math.Clamp(m.X, 0, 1) * (screen.Width - 1) - vs.X;
                double py = screen.Y + Math.Clamp(m.Y, 0, 1) * (screen.Height - 1) - vs.Y;
                uint flags = 0x0001 | 0x8000 | 0x4000;   // MOVE | ABSOLUTE | VIRTUALDESK
                if (m.K is "down" or "up")
                    flags |= m.B switch { "r" => 0x0008u, "m" => 0x0020u, _ => 0x0002u } << (m.K == "up" ? 1 : 0);
                input = new Input { U = new Union { Mi = new MouseInput {
                    Dx = (int)Math.Round(px * 65535 / Math.Max(1, vs.Width - 1)),
                    Dy = (int)Math.Round(py * 65535 / Math.Max(1, vs.Height - 1)), Flags = flags } } };
            }
            if (SendInput(1, new[] { input }, Marshal.SizeOf<Input>()) != 1) throw new Win32Exception();
        }

        // Arrows, Page Up/Down, Home/End, Insert/Delete, the Windows and menu keys, right Ctrl/Alt, NumLock, divide.
        private static bool Extended(int vk) => vk is >= 0x21 and <= 0x2E or 0x5B or 0x5C or 0x5D or 0xA3 or 0xA5 or 0x90 or 0x6F;
    }
}
