/*
 * Opens a remote-desktop viewer window that shows the host's screen, sends local mouse, keyboard
 * and clipboard input to it, and carries chat, file transfers, audio and monitor selection over
 * one Connection. Incoming messages go through OnData: image messages are queued for a background
 * decode thread, and UI work is marshalled to the form through Post. A large clipboard send blocks
 * input through _inputGate and _heldInput until it finishes, so input order is kept. When the link
 * drops and relay credentials were given, ReconnectAsync builds a fresh Connection, rewires its
 * callbacks with AttachConnection and swaps it into _conn. Every handler checks _conn to ignore
 * traffic from a connection that has been replaced.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Text;

namespace Welmetia;

public sealed class ViewerForm : Form
{
    /// <summary>
    /// Replaced by ReconnectAsync on a successful reconnect; decode-thread code reads it with
    /// Volatile.Read and compares it to the sending connection before acking or requesting key
    /// frames.
    /// </summary>
    Connection _conn;
    /// <summary>
    /// Recreated on every reconnect, so a partial incoming file from the dropped connection is
    /// discarded.
    /// </summary>
    FileReceiver _files;
    readonly ChatFileSender _sender;

    readonly RemoteView _view = new() { Dock = DockStyle.Fill };
    readonly TableLayoutPanel _layout;
    readonly ScrollHost _viewHost = new ScrollHost { Dock = DockStyle.Fill, BackColor = Color.Black, Margin = new Padding(0) };
    readonly ChatPanel _chat = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Minimum gap between two move messages; a move arriving sooner is parked in _pendingMove and
    /// sent by _moveTimer instead.
    /// </summary>
    const int MoveIntervalMs = 8;
    readonly ClipboardSync _clipboard = new();
    readonly Stopwatch _moveClock = Stopwatch.StartNew();
    readonly System.Windows.Forms.Timer _moveTimer = new() { Interval = 10 };
    (double x, double y)? _pendingMove;
    readonly bool _viewOnly;
    /// <summary>
    /// Counts decoded frames on the decode thread; UpdateStats swaps it to zero each second to
    /// compute frames per second.
    /// </summary>
    int _framesApplied;
    int _hostPerms = -1;            // Host'un okunan izinleri (0..15); -1 = henüz bilinmiyor
    /// <summary>
    /// Host-reported quality from the last pong, clamped to 0..100; written off the UI thread,
    /// hence volatile.
    /// </summary>
    volatile int _hostQuality;
    /// <summary>
    /// Tick of the last accepted pong; latency and quality are shown only while this is under 5
    /// seconds old.
    /// </summary>
    long _lastPong;
    bool _actualSize;          // gerçek boyut (1:1) modu
    readonly PillButton _actualSizeBtn = new() { Text = "Gerçek boyut (1:1)", Bounds = new Rectangle(0, 5, 160, 34) };
    readonly Label _monitorLabel = new()
    {
        Text = "Ekran:", ForeColor = UiKit.InkSoft, BackColor = Color.Transparent,
        Font = new Font("Segoe UI", 9.75f), TextAlign = ContentAlignment.MiddleLeft,
        Bounds = new Rectangle(12, 6, 52, 32), Visible = false
    };
    readonly DarkCombo _monitors = new() { Bounds = new Rectangle(66, 5, 200, 34), Visible = false };
    readonly DarkCheck _audioCheck = new()
    {
        Text = "Uzak bilgisayarın sesini çal",
        Bounds = new Rectangle(12, 11, 230, 22)
    };
    readonly ViewerAudioPlayer _audio = new();
    readonly PillButton _keysBtn = new() { Text = "Özel tuşlar", Bounds = new Rectangle(0, 5, 150, 34) };
    readonly Panel _toolbar = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = UiKit.Navy1 };
    /// <summary>
    /// Set while ShowMonitors refills the combo so the SelectedIndexChanged handler does not send a
    /// monitor switch to the host.
    /// </summary>
    bool _fillingMonitors;
    readonly Label _stats = new()
    {
        ForeColor = UiKit.InkSoft, BackColor = Color.Transparent,
        Font = new Font("Segoe UI", 9f), TextAlign = ContentAlignment.MiddleRight,
        AutoEllipsis = true, UseMnemonic = false
    };
    readonly System.Windows.Forms.Timer _statsTimer = new() { Interval = 1000 };
    readonly Stopwatch _statsClock = Stopwatch.StartNew();
    /// <summary>
    /// Round-trip time in milliseconds from the last pong, or -1 when unknown; also sets the
    /// key-frame request cooldown.
    /// </summary>
    volatile int _rttMs = -1;
    readonly ContextMenuStrip _keysMenu = new();
    readonly Label _reconnectBar = new()
    {
        Dock = DockStyle.Top, Height = 30, Visible = false,
        BackColor = Color.FromArgb(146, 64, 14), ForeColor = Color.White,
        Font = new Font("Segoe UI", 9.75f), TextAlign = ContentAlignment.MiddleCenter,
        UseMnemonic = false
    };
    /// <summary>
    /// Relay address and credentials; all three must be non-null for automatic reconnect to be
    /// attempted.
    /// </summary>
    readonly string? _relayUrl, _id, _pass;
    bool _reconnecting;
    /// <summary>
    /// Cancelled on form close so a reconnect loop waiting in Task.Delay or in TryConnectOnceAsync
    /// stops.
    /// </summary>
    CancellationTokenSource? _reconnectCts;
    bool _closing;
    readonly Thread _decodeThread;
    readonly object _decodeLock = new();
    /// <summary>
    /// Shared with DecodeLoop under _decodeLock; holds at most one Frame item, while Tiles items
    /// queue in arrival order.
    /// </summary>
    readonly List<DecodeItem> _decodeQueue = new();
    readonly AutoResetEvent _decodeSignal = new(false);
    volatile bool _decodeStop;
    /// <summary>
    /// Tick of the last "key" request sent, used for throttling in RequestKey.
    /// </summary>
    long _lastKeyRequest;
    bool _fullScreen;
    const int UrgentClipboardMax = 64 * 1024;   // küçük pano öğesi: kuyruktaki görüntü karesinin arkasına bırakılmaz
    const int MaxInputHoldMs = 3000;            // büyük pano aktarımı sürerken girdi en fazla bu kadar bekletilir
    /// <summary>
    /// Send task of the large clipboard item currently blocking input, or null when input flows
    /// directly.
    /// </summary>
    Task? _inputGate;
    readonly Queue<InputMsg> _heldInput = new();   // pano aktarımı sürerken gelen girdi olayları
    bool _clipDirty;                               // gönderilemeyen pano verisi yeniden bağlanınca tekrar gönderilir
    FormWindowState _prevState = FormWindowState.Normal;
    FormBorderStyle _prevBorder = FormBorderStyle.Sizable;

    /// <summary>
    /// Builds the UI, wires every input and connection handler, starts the decode thread and
    /// announces this viewer to the host. viewOnly suppresses all outgoing input, clipboard and
    /// file sending.
    /// </summary>
    public ViewerForm(Connection conn, string remoteName, bool viewOnly = false,
                      string? relayUrl = null, string? id = null, string? pass = null)
    {
        AutoScaleMode = AutoScaleMode.None;
        _conn = conn;
        _viewOnly = viewOnly;
        _relayUrl = relayUrl;
        _id = id;
        _pass = pass;
        Text = "Welmetia: " + remoteName + (viewOnly ? "  (yalnızca izleme)" : "") + "  (F11: tam ekran)";
        Icon = AppIcon.Get();
        ClientSize = new Size(1100, 680);
        StartPosition = FormStartPosition.CenterScreen;
        KeyPreview = true;

        // The view takes all remaining width, and the chat gets a fixed 280-pixel column that
        // ToggleFullScreen collapses to zero.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 280f));
        _viewHost.Controls.Add(_view);
        _viewHost.Resize += (_, _) => SyncViewSize();
        layout.Controls.Add(_viewHost, 0, 0);
        layout.Controls.Add(_chat, 1, 0);
        Controls.Add(layout);
        _layout = layout;

        // Üst şerit: ekran seçimi, ses, istatistik ve düğmeler.
        _toolbar.Controls.Add(_monitorLabel);
        _toolbar.Controls.Add(_monitors);
        _toolbar.Controls.Add(_audioCheck);
        _toolbar.Controls.Add(_stats);
        _toolbar.Controls.Add(_actualSizeBtn);
        _toolbar.Controls.Add(_keysBtn);
        _toolbar.Resize += (_, _) => LayoutToolbar();   // genişlik değişince düğmeler yeniden yerleşsin
        _keysBtn.Visible = !_viewOnly;
        _actualSizeBtn.Click += (_, _) => SetActualSize(!_actualSize);
        new ToolTip().SetToolTip(_actualSizeBtn, "Uzak ekranı ölçeklemeden, gerçek boyutunda gösterir (sığmazsa kaydırma çubuklarıyla).");
        LayoutToolbar();
        BuildKeysMenu();
        // Görüntü alanı en öne alınır ki üst şeritler Dock alanını önce tutsun.
        Controls.Add(_toolbar);
        Controls.Add(_reconnectBar);
        layout.BringToFront();
        BackColor = UiKit.Navy1;

        _monitors.SelectedIndexChanged += (_, _) =>
        {
            // A negative index means the list is being cleared or is empty, so nothing is sent.
            if (_fillingMonitors || _monitors.SelectedIndex < 0) return;
            _ = _conn.SendJsonAsync(MsgType.Control, new ControlMsg("monitor", _monitors.SelectedIndex));
            _view.Focus();
        };
        _audioCheck.CheckedChanged += (_, _) =>
        {
            // Unchecking drops any buffered audio at once instead of letting it drain.
            if (!_audioCheck.Checked) _audio.Reset();
            _ = _conn.SendJsonAsync(MsgType.Control, new ControlMsg("audio", _audioCheck.Checked ? 1 : 0));
            _view.Focus();
        };

        // Created before the connection is attached, because OnData forwards file messages to
        // _files.
        _files = CreateFileReceiver();

        // Fare ve klavye olayları uzak koordinatlara çevrilip gönderilir.
        _view.MouseMove += (_, e) =>
        {
            // The move is throttled: it is sent at once if at least 8 ms have passed since the
            // last one, otherwise the 10 ms timer sends the newest position later.
            if (_viewOnly || _reconnecting) return;
            if (!_view.TryMap(e.Location, out var x, out var y)) return;
            _pendingMove = (x, y);
            if (_moveClock.ElapsedMilliseconds >= MoveIntervalMs)
                FlushMove();
            else if (!_moveTimer.Enabled)
                _moveTimer.Start();
        };
        _moveTimer.Tick += (_, _) => FlushMove();

        _view.MouseDown += (_, e) =>
        {
            // Side buttons are sent as key events with a key code, not as mouse buttons, and need
            // no position mapping.
            var xb = XButtonKey(e.Button);
            if (xb != 0) { Send(new InputMsg("key", 0, 0, "", 0, xb)); return; }
            if (e.Button is not (MouseButtons.Left or MouseButtons.Right or MouseButtons.Middle)) return;
            if (_view.TryMap(e.Location, out var x, out var y))
                Send(new InputMsg("down", x, y, ButtonCode(e.Button)));
        };
        _view.MouseUp += (_, e) =>
        {
            var xb = XButtonKey(e.Button);
            if (xb != 0) { Send(new InputMsg("key", 0, 0, "", 0, xb, true)); return; }
            if (e.Button is not (MouseButtons.Left or MouseButtons.Right or MouseButtons.Middle)) return;
            if (_view.TryMap(e.Location, out var x, out var y))
                Send(new InputMsg("up", x, y, ButtonCode(e.Button)));
        };
        // Wheel events carry only the delta; the position is sent as zero.
        _view.MouseWheel += (_, e) => Send(new InputMsg("wheel", 0, 0, "", e.Delta));

        _view.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.F11) { ToggleFullScreen(); e.Handled = true; e.SuppressKeyPress = true; return; }
            // Ctrl+V or Shift+Insert asks the clipboard watcher to poll right away, before the
            // paste key itself is sent.
            if (e.KeyCode == Keys.V && e.Control || e.KeyCode == Keys.Insert && e.Shift)
                _clipboard.PollNow();
            Send(new InputMsg("key", 0, 0, "", 0, (int)e.KeyCode));
            e.Handled = true;
            e.SuppressKeyPress = true;
        };
        _view.KeyUp += (_, e) =>
        {
            Send(new InputMsg("key", 0, 0, "", 0, (int)e.KeyCode, true));
            e.Handled = true;
        };
        // Odak kaybında karşı tarafta basılı kalmış değiştirici tuş olmasın diye
        // her biri için keyup gönderilir.
        _view.LostFocus += (_, _) => ReleaseModifiers();
        KeyDown += (_, e) =>
        {
            // _view odakta değilken F11 kaçmasın diye ana pencerede de yakalanır.
            if (e.KeyCode == Keys.F11) { ToggleFullScreen(); e.Handled = true; }
        };

        // Both clipboard events go through SendClipboard, which checks permissions and the
        // view-only mode before anything is sent.
        _clipboard.TextChanged += (text) => SendClipboard(ClipboardWire.PackText(text));
        _clipboard.ImageChanged += (png) => SendClipboard(ClipboardWire.PackImage(png));
        _chat.TextSubmitted += async (text) =>
        {
            // Yeniden bağlanırken ileti gönderilmez; gönderilemediği kullanıcıya gösterilir.
            bool ok = !_reconnecting &&
                await _conn.SendAsync(MsgType.Chat, Encoding.UTF8.GetBytes(text));
            _chat.Append("Ben", ok ? text : text + "  (gönderilemedi, bağlantı yeniden kuruluyor)");
        };
        // The send function throws ConnectionLostException while reconnecting, so queued files are
        // not pushed into a dead tunnel; it always uses the current _conn.
        _sender = new ChatFileSender(_chat, (path, progress, ct) =>
        {
            if (_reconnecting) throw new ConnectionLostException();
            return Transfer.SendFileAsync(_conn, path, progress, ct);
        });
        _chat.FileRequested += () =>
        {
            if (!CheckCanSendFiles()) return;
            using var dlg = new OpenFileDialog { Title = "Gönderilecek dosya", Multiselect = true };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            _sender.Enqueue(dlg.FileNames);
        };
        // The false argument marks the cancel as local; a sender-side cancel from the host calls
        // CancelCurrent(true).
        _chat.ReceiveStrip.CancelRequested += () => _files.CancelCurrent(false);
        UpdateFileEnabled();
        // The recursion covers only controls that exist at this point, which is why it runs after
        // the whole layout is built.
        EnableFileDrop(this);

        _statsTimer.Tick += (_, _) => UpdateStats();
        _statsTimer.Start();

        // The close handler is attached before the Shown check below, so a close after the form
        // appears is reported through OnClosed and a close before it is caught by the check.
        AttachConnection(_conn);
        // Form gösterilmeden bağlantı kapandıysa kapanış olayı kaçmış olabilir.
        Shown += (_, _) => { if (!_conn.IsOpen) OnConnectionClosed(_conn); };
        // A background thread, so it cannot keep the process alive; FormClosed stops it through
        // _decodeStop and _decodeSignal.
        _decodeThread = new Thread(DecodeLoop) { IsBackground = true, Name = "Welmetia görüntü çözme" };
        _decodeThread.Start();

        FormClosed += (_, _) =>
        {
            _closing = true;
            _moveTimer.Stop(); _moveTimer.Dispose();   // kapanıştan sonra tetiklenip kapalı bağlantıya göndermesin
            _statsTimer.Stop(); _statsTimer.Dispose();
            _sender.CancelAll();
            _decodeStop = true;
            try { _decodeSignal.Set(); } catch { }
            try { _reconnectCts?.Cancel(); } catch { }
            _files.Dispose();
            _clipboard.Dispose();
            _audio.Dispose();
            _keysMenu.Dispose();
            _conn.Dispose();
        };
        // Sent last, once the handlers are attached, so any reply from the host is handled.
        SendInfo();
    }
    /// <summary>
    /// Tells the host the machine name and view-only flag, then sends the supported tile stream
    /// version; it is sent again after each reconnect.
    /// </summary>
    void SendInfo()
    {
        _ = _conn.SendJsonAsync(MsgType.Control,
            new ControlMsg("info", 0, 0, Environment.MachineName,
                _viewOnly));
        _ = _conn.SendJsonAsync(MsgType.Control, new ControlMsg("caps", TilesWire.StreamVersion));
    }

    // ---------- bağlantı ----------
    void AttachConnection(Connection conn)
    {
        // Each callback captures its own conn, so later traffic from a replaced connection can be
        // told apart from _conn.
        conn.OnData = (type, payload) => OnData(conn, type, payload);
        // Bağlantı kurulduktan sonra relay iletileri yok sayılır.
        conn.OnRelay = _ => { };
        // The close callback may fire off the UI thread; Post moves it onto the form thread.
        conn.OnClosed = () => Post(() => OnConnectionClosed(conn));
    }

    /// <summary>
    /// The accept callback shows a Yes/No dialog on the UI thread with "No" as the default; the
    /// size appears in whole kilobytes, e.g. 2,560,000 bytes shows as 2,500 KB.
    /// </summary>
    FileReceiver CreateFileReceiver() => new(
        async (name, size) =>
        {
            return await AskAsync(() =>
                MessageBox.Show(this,
                    $"Karşı taraf size bir dosya göndermek istiyor:\n\n{name} ({size / 1024d:N0} KB)\n\nKabul ediyor musunuz?",
                    "Dosya aktarımı", MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes);
        },
        msg => Post(() => _chat.Append("Sistem", msg)))   // ana iş parçacığında yaz
        {
            Progress = (name, got, total, done) =>
                Post(() => _chat.ReceiveStrip.ShowReceive(name, got, total, done)),
            Aborted = name =>
            {
                // The host is told the receiver aborted, but not during a reconnect, when _conn is
                // a disposed connection.
                if (!_reconnecting)
                    _ = _conn.SendJsonAsync(MsgType.Control,
                        new ControlMsg("filecancel", ControlCodes.CancelByReceiver, 0, name, false));
            },
        };

    // -1: izinler henüz bilinmiyor; gönderim engellenmez.
    bool HostAllowsFiles => _hostPerms < 0 || (_hostPerms & ControlCodes.PermFiles) != 0;

    /// <summary>
    /// Until the host reports permissions (_hostPerms is -1), file sending stays enabled.
    /// </summary>
    void UpdateFileEnabled()
    {
        _chat.FileEnabled = !_viewOnly && HostAllowsFiles;
    }

    bool CheckCanSendFiles()
    {
        if (_viewOnly)
        {
            _chat.Append("Sistem", "Yalnızca izleme modunda dosya gönderilemez.");
            return false;
        }
        if (!HostAllowsFiles)
        {
            _chat.Append("Sistem", "Karşı taraf dosya aktarımına izin vermiyor.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Drag events accept only file-drop data, shown as a copy effect.
    /// </summary>
    void EnableFileDrop(Control c)
    {
        c.AllowDrop = true;
        c.DragEnter += OnDragFiles;
        c.DragOver += OnDragFiles;
        c.DragDrop += OnDropFiles;
        foreach (Control child in c.Controls) EnableFileDrop(child);   // alt denetimler de bırakmayı kabul etsin
    }
    void OnDragFiles(object? sender, DragEventArgs e)
        => e.Effect = e.Data?.GetDataPresent(DataFormats.FileDrop) == true
            ? DragDropEffects.Copy : DragDropEffects.None;
    void OnDropFiles(object? sender, DragEventArgs e)
    {
        if (e.Data?.GetData(DataFormats.FileDrop) is not string[] dropped || dropped.Length == 0) return;
        if (!CheckCanSendFiles()) return;
        // File.Exists is false for directories, so dropped folders are filtered out and the user
        // is told.
        var files = dropped.Where(File.Exists).ToArray();
        if (files.Length < dropped.Length)
            _chat.Append("Sistem", "Klasörler gönderilemez; yalnızca dosyalar gönderilir.");
        if (files.Length == 0) return;
        _sender.Enqueue(files);
    }

    /// <summary>
    /// Runs ask on the UI thread and returns its answer as a task; it answers false if the form has
    /// no handle, is disposed or closing, or if ask throws. Continuations run asynchronously, so
    /// awaiting code does not run inline inside the UI callback.
    /// </summary>
    Task<bool> AskAsync(Func<bool> ask)
    {
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            if (!IsHandleCreated || IsDisposed || _closing) { tcs.TrySetResult(false); return tcs.Task; }
            BeginInvoke(() => { try { tcs.TrySetResult(!_closing && ask()); } catch { tcs.TrySetResult(false); } });
        }
        catch { tcs.TrySetResult(false); }
        return tcs.Task;
    }

    // ---------- bağlantı kopması ----------
    void OnConnectionClosed(Connection conn)
    {
        // Events from an old connection, or a second close while a reconnect is already running,
        // are ignored.
        if (_closing || conn != _conn || _reconnecting) return;
        // Karşı taraf oturumu kapattıysa yeniden bağlanılmaz; bağlantı kaybında
        // (ağ/relay kesildi) otomatik yeniden bağlanma denenir.
        if (!_conn.ClosedByRemote && _relayUrl != null && _id != null && _pass != null)
        { ReconnectAsync(); return; }
        // Set before the message box so a later close event cannot show a second box.
        _closing = true;
        MessageBox.Show(this, "Bağlantı sona erdi.", "Welmetia");
        Close();
    }

    void ShowReconnect(string text)
    {
        _reconnectBar.Text = text;
        _reconnectBar.Visible = true;
    }

    /// <summary>
    /// Tears down per-connection state, then retries with countdowns of 2, 4, 8, 15 and 30 seconds.
    /// A "busy" reply does not use up an attempt: it waits 5 seconds and retries until 120 seconds
    /// have passed since the first busy. A definite failure reason or five failed retries end the
    /// session with a message.
    /// </summary>
    async Task ReconnectAsync()
    {
        _reconnecting = true;
        var cts = new CancellationTokenSource();
        _reconnectCts = cts;
        var ct = cts.Token;
        // The old connection is disposed first; OnConnectionClosed ignores its close because
        // _reconnecting is already set.
        try { _conn.Dispose(); } catch { }
        _files.Dispose();
        _files = CreateFileReceiver();
        _audio.Reset();
        _inputGate = null;
        _heldInput.Clear();
        _pendingMove = null;
        _rttMs = -1; UpdateStats();
        _chat.Append("Sistem", "Bağlantı koptu, yeniden bağlanılıyor…");
        // Indexed by attempt, which runs from 0 to 4, so there are at most five ordinary tries.
        int[] delays = { 2, 4, 8, 15, 30 };
        // "busy": önceki bağlantı henüz kapanmamış olabilir; toplam süre dolana dek
        // beklenip yeniden denenir.
        long busySince = -1;
        int attempt = 0;
        string? fatal = null;
        try
        {
            while (true)
            {
                bool busy = busySince >= 0;
                // While busy, no attempt counter is shown, because busy retries do not count.
                string stage = busy ? "" : $"({attempt + 1}/5)";
                string label = busy ? "Önceki bağlantının kapanması bekleniyor, yeniden denenecek"
                    : "Bağlantı koptu, yeniden bağlanılıyor… " + stage;
                int wait = busy ? 5 : delays[attempt];
                for (int sec = wait; sec > 0; sec--)
                {
                    ShowReconnect($"{label}  —  {sec} sn");
                    await Task.Delay(1000, ct);
                }
                ShowReconnect(busy ? "Önceki bağlantının kapanması bekleniyor, yeniden deneniyor…" : label);
                var (conn, result) = await TryConnectOnceAsync(stage, ct);
                // When the form closes during an attempt, a new connection is dropped instead of
                // being installed.
                if (_closing || ct.IsCancellationRequested) { conn?.Dispose(); return; }
                // On success, the new connection's callbacks replace the temporary handshake ones,
                // and the viewer's state (info, audio, pending clipboard) is replayed to the host.
                if (conn != null && result == "ok")
                {
                    _conn = conn;
                    AttachConnection(conn);
                    _reconnecting = false;
                    _reconnectBar.Visible = false;
                    _chat.Append("Sistem", "Yeniden bağlanıldı.");
                    SendInfo();
                    if (_audioCheck.Checked)
                        _ = _conn.SendJsonAsync(MsgType.Control, new ControlMsg("audio", 1));
                    if (_clipDirty)
                    {
                        _clipDirty = false;
                        _clipboard.ResetLast();   // pano hâlâ aynıysa (son gönderim düşmüş olabilir) tekrar gönder
                    }
                    if (!conn.IsOpen) OnConnectionClosed(conn);   // olaylar kurulum sırasında kaçmış olabilir
                    return;
                }
                conn?.Dispose();
                // Example: a first busy at tick T sets busySince to T; retries continue every 5
                // seconds until now minus T reaches 120000 ms.
                if (result == "busy")
                {
                    long now = Environment.TickCount64;
                    if (busySince < 0) busySince = now;
                    if (now - busySince < 120000) continue;
                    fatal = "Karşı bilgisayar hâlâ başka bir bağlantıyla meşgul görünüyor.";
                    break;
                }
                busySince = -1;
                // Any result other than busy, ok or retry, such as a deny or a timeout, is a final
                // reason shown to the user.
                if (result != "retry") { fatal = result; break; }
                // After the fifth failed retry, the loop ends with fatal left null, which selects
                // the five-attempt message.
                if (++attempt < delays.Length) continue;
                break;
            }
        }
        catch (OperationCanceledException) { return; }   // form kapanırken iptal edildi
        _reconnecting = false;
        _reconnectBar.Visible = false;
        if (_closing) return;
        _closing = true;
        MessageBox.Show(this, fatal != null ? "Bağlantı sona erdi: " + fatal
            : "Bağlantı koptu ve 5 denemede yeniden kurulamadı.", "Welmetia");
        Close();
    }

    // result: "ok" | "busy" (karşı taraf başka bağlantıda) | "retry" | sebep (kesin; denenmez)
    async Task<(Connection? conn, string result)> TryConnectOnceAsync(string stage, CancellationToken ct)
    {
        // One handshake attempt with temporary callbacks; the first of a relay error, a host
        // accept or deny, a close, or a 90-second timeout decides the result. On "ok", the caller
        // keeps the returned connection; in other cases it disposes it.
        var conn = new Connection();
        var result = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // A relay error containing the already-connected phrase maps to "busy"; an empty error
        // text becomes a generic server error.
        conn.OnRelay = json =>
        {
            var msg = Json.From<RelayMsg>(json);
            if (msg?.T == "error")
            {
                var m = msg.M ?? "";
                result.TrySetResult(m.Contains("başka biriyle bağlı") ? "busy" :
                                    m.Length > 0 ? m : "Sunucu hatası");
            }
            else if (msg?.T == "joined")
                Post(() => { if (_reconnecting) ShowReconnect("Bağlantı koptu, yeniden bağlanılıyor… " + stage + "  —  karşı tarafın onayı bekleniyor"); });
        };
        conn.OnData = (type, payload) =>
        {   // karşı tarafın onayı ya da reddi
            if (type != MsgType.Control) return;
            var m = Json.From<ControlMsg>(payload);
            if (m?.T == "accept") result.TrySetResult("ok");
            else if (m?.T == "deny") result.TrySetResult("Karşı taraf bağlantıyı reddetti");
        };
        // TrySetResult keeps the first outcome, so a close after an accept or deny does not change
        // the result.
        conn.OnClosed = () => result.TrySetResult("retry");
        // A failure to connect at all counts as a retry, not as a final error.
        try { await conn.ConnectAsync(_relayUrl!, "viewer", _id!, _pass!); }
        catch { conn.Dispose(); return (null, "retry"); }
        // Karşı tarafın onayı için 90 sn beklenir.
        var timeout = Task.Delay(TimeSpan.FromSeconds(90), ct);
        var any = await Task.WhenAny(result.Task, timeout);
        // Form kapanırken iptal edildiyse bağlantı bırakılır.
        if (ct.IsCancellationRequested) { conn.Dispose(); throw new OperationCanceledException(ct); }
        // A timeout returns a reason string, so the caller ends the session instead of retrying.
        if (any != result.Task) return (conn, "Zaman aşımı, karşı taraf yanıt vermedi");
        return (conn, result.Task.Result);
    }

    // ---------- tam ekran ----------
    void ToggleFullScreen()
    {
        // Keeps the window state and border from before full screen so leaving it restores them;
        // the chat column and toolbar are hidden while in full screen.
        _fullScreen = !_fullScreen;
        if (_fullScreen)
        {
            _prevState = WindowState;
            _prevBorder = FormBorderStyle;
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Maximized;
            _layout.ColumnStyles[1].Width = 0;
            _toolbar.Visible = false;
        }
        else
        {
            FormBorderStyle = _prevBorder;
            WindowState = _prevState;
            _layout.ColumnStyles[1].Width = 280;
            _toolbar.Visible = true;
        }
    }

    // ---------- girdi gönderimi ----------
    static string ButtonCode(MouseButtons b) => b == MouseButtons.Right ? "r"
        : b == MouseButtons.Middle ? "m" : "l";

    /// <summary>
    /// Drops everything in view-only mode or while reconnecting. While a large clipboard send holds
    /// the gate, events are queued in order up to 5000, and further events are dropped.
    /// </summary>
    void Send(InputMsg m)
    {
        if (_viewOnly || _reconnecting) return;
        // Bekleyen son hareket önce gönderilir ki tıklama imlecin eski konumunda gitmesin.
        if (m.K != "move" && _pendingMove != null) FlushMove();
        // Büyük pano aktarımı sürerken girdi, sırası korunarak bekletilir.
        if (_inputGate != null)
        { if (_heldInput.Count < 5000) _heldInput.Enqueue(m); }
        else
            _ = _conn.SendJsonAsync(MsgType.Input, m);
    }

    /// <summary>
    /// Items up to 64 KiB go out marked urgent, so they are not queued behind image data. Larger
    /// items are sent normally and hold input until the send finishes or 3 seconds pass, so a paste
    /// key cannot overtake its data.
    /// </summary>
    void SendClipboard(byte[] packed)
    {
        if (_viewOnly) return;
        // İzinler biliniyorsa pano her iki yönde de açık olmalı.
        if (_hostPerms >= 0 && ((_hostPerms & ControlCodes.PermClipboard) == 0 || (_hostPerms & ControlCodes.PermControl) == 0))
            return;
        if (_reconnecting) { _clipDirty = true; return; }   // yeni tünelde tekrar gönderilsin
        // Example: a 10,000-byte text item goes urgent at once, while a 200,000-byte image sets
        // _inputGate.
        if (packed.Length <= UrgentClipboardMax)
        { _ = _conn.SendAsync(MsgType.Clipboard, packed, urgent: true); return; }
        var t = _conn.SendAsync(MsgType.Clipboard, packed);
        _inputGate = t;
        _ = ReleaseInputAsync(t);
    }

    /// <summary>
    /// Waits for the send or for the 3-second cap, whichever comes first, then releases the queued
    /// input in order unless a newer gate has taken over.
    /// </summary>
    async Task ReleaseInputAsync(Task gate)
    {
        try { await Task.WhenAny(gate, Task.Delay(MaxInputHoldMs)); }
        catch { }
        if (_inputGate != gate) return;   // bu arada yeni bir büyük gönderim başladı; bırakmayı o üstlenir
        _inputGate = null;
        // Form kapandıysa ya da bağlantı yenileniyorsa bekleyen girdi yeni bağlantıya gitmesin.
        if (_closing || _reconnecting) { _heldInput.Clear(); return; }
        // Draining stops if a new gate appears, leaving the rest queued for that gate's release.
        while (_inputGate == null && _heldInput.Count > 0)
            _ = _conn.SendJsonAsync(MsgType.Input, _heldInput.Dequeue());
    }

    void FlushMove()
    {
        _moveTimer.Stop();
        // Called by both the timer and Send; a null pending move means it was already flushed.
        if (_pendingMove is not (var x, var y)) return;
        _pendingMove = null;
        // The throttle clock restarts only when a move is actually sent.
        _moveClock.Restart();
        Send(new InputMsg("move", x, y));
    }

    /// <summary>
    /// Sends key-up for each modifier key, so none stays held on the host after the view loses
    /// focus.
    /// </summary>
    void ReleaseModifiers()
    {
        foreach (int vk in new[] { 0x10, 0x11, 0x12, 0x5B, 0x5C })
            Send(new InputMsg("key", 0, 0, "", 0, vk, true));
    }

    // ---------- gelen veri ----------
    void Post(Action a)
    {
        // Calls after the handle is gone, or a BeginInvoke failure during shutdown, are silently
        // dropped.
        if (IsHandleCreated && !IsDisposed)
            try { BeginInvoke(a); } catch { }
    }

    /// <summary>
    /// Routes one incoming message by type. Images go to the decode queue, UI changes go through
    /// Post, and audio and file messages are handed straight to their handlers.
    /// </summary>
    void OnData(Connection conn, MsgType type, byte[] payload)
    {
        switch (type)
        {
            case MsgType.Frame:
            case MsgType.Tiles:
                EnqueueDecode(new DecodeItem(conn, type, payload));
                break;

            case MsgType.Chat:
                var text = Encoding.UTF8.GetString(payload);
                Post(() => _chat.Append("Karşı taraf", text));
                break;

            case MsgType.Clipboard:
                // Incoming clipboard data is ignored in view-only mode or if it cannot be
                // unpacked; any kind other than image is treated as UTF-8 text.
                if (!_viewOnly &&
                    ClipboardWire.Unpack(payload) is (var ctype, var data))
                {
                    if (ctype == ClipboardWire.KindImage) Post(() =>
                    {
                        _clipboard.ApplyRemoteImage(data);
                        _chat.Append("Sistem", "Karşı taraf panoya bir resim kopyaladı");
                    });
                    else
                    {
                        string clipText = Encoding.UTF8.GetString(data);
                        Post(() => { _clipboard.ApplyRemoteText(clipText); _chat.Append("Sistem", "Karşı taraf panoya bir metin kopyaladı"); });
                    }
                }
                break;

            case MsgType.Audio:
                // Audio is dropped, not buffered, while playback is unchecked.
                if (!_audioCheck.Checked) break;
                _audio.Add(payload);
                break;

            case MsgType.Control:
                var ctrl = Json.From<ControlMsg>(payload);
                if (ctrl?.T == "monitors")
                {
                    Post(() => ShowMonitors(ctrl.W, ctrl.H));
                }
                else if (ctrl?.T == "notice" && !string.IsNullOrWhiteSpace(ctrl.Name))
                {
                    // Notices are cut to 300 characters before being shown in chat.
                    string notice = ctrl.Name.Length > 300 ? ctrl.Name[..300] : ctrl.Name;
                    Post(() => _chat.Append("Sistem", notice));
                }
                else if (ctrl?.T == "pong")
                {
                    // W is treated as the ping's masked timestamp, and the 31-bit mask makes the
                    // difference wrap correctly. Example: masked now 5 and W 2147483646 give 5 -
                    // 2147483646 = -2147483641, which masked is 7 ms.
                    long elapsed = (Environment.TickCount64 & 0x7FFFFFFF) - ctrl.W & 0x7FFFFFFF;
                    // Pongs 60 seconds or older, or pongs from a replaced connection, are
                    // discarded.
                    if (elapsed >= 60000 || conn != Volatile.Read(ref _conn)) break;
                    _rttMs = (int)elapsed;
                    _hostQuality = Math.Clamp(ctrl.H, 0, 100);
                    Interlocked.Exchange(ref _lastPong, Environment.TickCount64);
                }
                else if (ctrl?.T == "perms")
                {
                    // The bits are captured here and applied on the UI thread, where the file and
                    // clipboard checks read them.
                    var bits = ctrl.W; Post(() => { _hostPerms = bits; UpdateFileEnabled(); });
                }
                else if (ctrl?.T == "filecancel")
                {
                    // A sender cancel aborts the incoming file; a receiver cancel means the host
                    // stopped a file this viewer is sending.
                    if (ctrl.W == ControlCodes.CancelBySender) _files.CancelCurrent(true);
                    else if (ctrl.W == ControlCodes.CancelByReceiver)
                    {
                        var fn = ctrl.Name ?? "";
                        Post(() => _sender.OnRemoteCancel(fn));
                    }
                }
                break;

            case MsgType.FileStart:
                _files.Start(payload); break;
            case MsgType.FileChunk:
                _files.Chunk(payload); break;
            case MsgType.FileEnd:
                _files.End(); break;
        }
    }

    void ShowMonitors(int count, int current)
    {
        // The monitor picker appears only for more than one screen and never in view-only mode.
        // The audio checkbox moves right to make room for it.
        // Read from a local: Visible reads false while the toolbar is hidden in full screen.
        bool show = !_viewOnly && count > 1;
        _monitorLabel.Visible = _monitors.Visible = show;
        _audioCheck.Left = show ? 290 : 12;
        LayoutToolbar();
        if (!show) return;
        // The flag must wrap both the clear and the selection, since each raises
        // SelectedIndexChanged.
        _fillingMonitors = true;
        _monitors.Items.Clear();
        for (int i = 0; i < count; i++) _monitors.Items.Add("Ekran " + (i + 1));
        // A current index out of range is clamped, e.g. 5 with three monitors selects the third.
        _monitors.SelectedIndex = Math.Clamp(current, 0, count - 1);
        _monitors.Invalidate();
        _fillingMonitors = false;
    }

    // ---------- görüntü çözme ----------
    // Çözme ayrı bir iş parçacığında yapılır. Kuyrukta yalnız en yeni Frame tutulur;
    // Tiles iletileri sırayla işlenir.
    void EnqueueDecode(DecodeItem item)
    {
        // A new Frame replaces any queued Frame, because a full image makes older ones pointless;
        // Tiles items are never dropped, since each patches the previous picture.
        lock (_decodeLock)
        {
            if (item.Type == MsgType.Frame) _decodeQueue.RemoveAll(d => d.Type == MsgType.Frame);
            _decodeQueue.Add(item);
        }
        try { _decodeSignal.Set(); } catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Runs until _decodeStop; waiting at most 250 ms lets it see the stop flag even if no signal
    /// comes.
    /// </summary>
    void DecodeLoop()
    {
        try
        {
            while (!_decodeStop)
            {
                DecodeItem? item = null;
                lock (_decodeLock)
                {
                    // Items are taken from the front, so Tiles are applied in arrival order.
                    if (_decodeQueue.Count > 0) { item = _decodeQueue[0]; _decodeQueue.RemoveAt(0); }
                }
                if (item == null)
                { _decodeSignal.WaitOne(250); continue; }
                try
                {
                    if (item.Type == MsgType.Frame) ApplyFrame(item.Data);
                    else ApplyTiles(item.Conn, item.Data);
                }
                catch { /* bozuk kare: sonraki Frame hatayı onarır */ }
            }
        }
        catch (ObjectDisposedException) { }   // kapanış yarışı: sessiz çık
    }

    /// <summary>
    /// Draws a complete image on the decode thread, then asks the UI thread to resize the 1:1 view
    /// and repaint.
    /// </summary>
    void ApplyFrame(byte[] bytes)
    {
        try
        {
            using var ms = new MemoryStream(bytes, false);
            using var bmp = new Bitmap(ms);
            _view.DrawFull(bmp);
        }
        catch { return; }           // bozuk kare: sonraki Frame hatayı onarır, sayılmaz
        // Only frames that decoded successfully count toward the frames-per-second figure.
        Interlocked.Increment(ref _framesApplied);
        Post(() =>
        {
            SyncViewSize();
            _view.Invalidate();
        });
    }

    /// <summary>
    /// Applies one tile update: reads the header, draws each PNG patch inside the frame bounds,
    /// repaints only the changed areas, acks the frame sequence to the current connection, and asks
    /// for a key frame if anything was wrong.
    /// </summary>
    void ApplyTiles(Connection conn, byte[] data)
    {
        if (!TilesWire.TryReadHeader(data, out var frameSeq, out var w, out var h, out var count))
        {
            // With at least 4 bytes, the first four are read as a little-endian sequence so the
            // bad frame can still be acked; with fewer, -1 is acked.
            int seqOfBad = data.Length >= 4 ? (int)BinaryPrimitives.ReadUInt32LittleEndian(data) : -1;
            // Başlık okunamadı: karenin sırası yine onaylanır ve anahtar kare istenir.
            if (conn == Volatile.Read(ref _conn))   // eski bağlantıya ack gönderilmez
                conn.SendJsonAsync(MsgType.Control, new ControlMsg("ack", seqOfBad, 0, ""));
            RequestKey(conn, true);     // anahtar kare (zorlanarak)
            return;
        }

        // wireOk turns false on any malformed rectangle, undecodable patch or size mismatch;
        // hasFull records whether a patch covered the whole canvas.
        bool wireOk = true, hasFull = false;

        // True when the canvas size changed; then only a full-canvas patch makes the frame valid.
        bool resized = _view.EnsureFrameSize(w, h);
        var dirty = new List<Rectangle>(count);
        var bounds = new Rectangle(0, 0, w, h);
        int p = TilesWire.HeaderSize;
        for (int i = 0; i < count; i++)
        {
            if (!TilesWire.TryReadRect(data, ref p,
                    out var rect, out int pngOff, out int pngLen)) { wireOk = false; break; }
            // Zero-sized or out-of-bounds rectangles are skipped, but they still mark the frame as
            // broken.
            if (rect.Width <= 0 || rect.Height <= 0 || !bounds.Contains(rect)) { wireOk = false; continue; }
            if (rect == bounds) hasFull = true;
            try
            {
                using var ms = new MemoryStream(data, pngOff, pngLen, false);
                using var bmp = new Bitmap(ms);
                // Boyutu uyuşmayan yama yine çizilir, ama kare bozuk sayılır.
                if (bmp.Width != rect.Width || bmp.Height != rect.Height) wireOk = false;
                _view.DrawTile(bmp, rect);
                dirty.Add(rect);
            }
            catch { wireOk = false; }   // yamayı çizemedik: akış sessizce bozulmasın
        }
        // Boyut değiştiyse kare ancak tüm tuvali kaplayan bir yama içeriyorsa geçerlidir.
        if (resized && !dirty.Contains(bounds)) wireOk = false;

        if (dirty.Count > 0) Interlocked.Increment(ref _framesApplied);
        // A resize needs a full relayout and repaint; otherwise only the dirty rectangles are
        // invalidated.
        if (resized)
            Post(() => { SyncViewSize(); _view.Invalidate(); });
        else if (dirty.Count > 0)
            Post(() => _view.InvalidateSource(dirty));

        if (conn == Volatile.Read(ref _conn))   // eski bağlantıya ack gönderilmez
            conn.SendJsonAsync(MsgType.Control, new ControlMsg("ack", (int)frameSeq, 0, ""));
        // A frame that had a full-canvas patch asks for its key frame with force, bypassing the
        // cooldown.
        if (!wireOk) RequestKey(conn, hasFull);
    }

    /// <summary>
    /// Asks the host for a key frame at most once per cooldown unless forced. The cooldown is the
    /// RTT clamped to 100..500 ms, or 500 ms when the RTT is unknown; e.g. an RTT of 40 gives 100
    /// ms and an RTT of 300 gives 300 ms.
    /// </summary>
    void RequestKey(Connection conn, bool force = false)   // çözme iş parçacığından çağrılır
    {
        if (conn != Volatile.Read(ref _conn)) return;
        long now = Environment.TickCount64, rtt = _rttMs;
        long cooldown = rtt > 0
            ? Math.Clamp(rtt, 100, 500)
            : 500;   // gecikme bilinmiyorsa üst sınır
        if (!force && now - Interlocked.Read(ref _lastKeyRequest) < cooldown) return;
        Interlocked.Exchange(ref _lastKeyRequest, now);
        _ = conn.SendJsonAsync(MsgType.Control, new ControlMsg("key"));
    }

    void LayoutToolbar()
    {
        // Düğmeler sağa dayanır; istatistik etiketi aradaki boşluğu alır.
        int right = _toolbar.ClientSize.Width - 12;
        // Buttons are placed from the right edge. Example: width 1100 gives right 1088, the keys
        // button at 938, the 1:1 button at 770, and stats from x 254 (audio check right 242 + 12)
        // with width 504.
        if (!_viewOnly) { _keysBtn.Left = right - _keysBtn.Width; right = _keysBtn.Left - 8; }
        _actualSizeBtn.Left = right - _actualSizeBtn.Width;
        right = _actualSizeBtn.Left - 12;
        int x = _audioCheck.Right + 12;
        _stats.SetBounds(x, 6, Math.Max(0, right - x), 32);
    }

    // 1:1 modunda görüntü ölçeklenmez; sığmazsa kaydırma çubuklarıyla gezilir.
    void SetActualSize(bool on)
    {
        // Off means the view docks to fill the host and scales; on means SyncViewSize sizes it to
        // the frame inside a scrolling host.
        _actualSize = on;
        _actualSizeBtn.Checked = on;
        if (on)
        {
            _view.Dock = DockStyle.None;            // boyutu ve konumu SyncViewSize belirler
            _viewHost.AutoScroll = true;
            SyncViewSize();
        }
        else
        {
            _viewHost.AutoScroll = false;
            _view.Dock = DockStyle.Fill;
        }
        _view.Invalidate();
        _view.Focus();
    }

    void SyncViewSize()
    {
        // Only acts in 1:1 mode; with no frame yet, the view takes the host size.
        if (!_actualSize || _view.IsDisposed) return;
        var frame = _view.FrameSize;   // en son alınan karenin gerçek boyutu; hiç kare yoksa alanı doldurur
        var host = _viewHost.ClientSize;
        if (frame.Width <= 0 || frame.Height <= 0) frame = host;
        if (_view.Size != frame) _view.Size = frame;
        var scroll = _viewHost.AutoScrollPosition;
        // A frame smaller than the host is centred, e.g. 800 in 1000 gives 100; a larger one keeps
        // the current scroll offset.
        int x = frame.Width < host.Width ? (host.Width - frame.Width) / 2 : scroll.X;
        int y = frame.Height < host.Height ? (host.Height - frame.Height) / 2 : scroll.Y;
        // Konum değişmediyse yeniden yerleştirilmez.
        if (_view.Left != x || _view.Top != y) _view.Location = new Point(x, y);
    }

    /// <summary>
    /// Runs each second: computes frames per second over the real elapsed time, shows latency and
    /// quality only if a pong came in the last 5 seconds, then sends a new ping stamped with the
    /// masked tick count.
    /// </summary>
    void UpdateStats()
    {
        // A floor of 0.2 seconds keeps a very short interval from inflating the rate; e.g. 30
        // frames over 1.0 s shows 30.
        double seconds = Math.Max(0.2, _statsClock.Elapsed.TotalSeconds);
        _statsClock.Restart();
        // The counter is reset even while reconnecting, so old frames do not inflate the next
        // reading.
        var frames = Interlocked.Exchange(ref _framesApplied, 0);
        if (_reconnecting || _closing) { _stats.Text = ""; return; }
        var parts = new List<string>(3);
        bool fresh = Environment.TickCount64 - Interlocked.Read(ref _lastPong) < 5000;
        int rtt = _rttMs;
        if (fresh && rtt >= 0) parts.Add($"Gecikme {rtt} ms");

        parts.Add($"{(int)Math.Round(frames / seconds)} kare/sn");
        int q = _hostQuality;
        if (fresh && q > 0) parts.Add($"Kalite {q}");
        _stats.Text = string.Join(" · ", parts);

        _ = _conn.SendJsonAsync(MsgType.Control, new ControlMsg("ping", (int)(Environment.TickCount64 & 0x7FFFFFFF)));
    }

    // ---------- üst şerit: tuş kombinasyonları ----------
    void BuildKeysMenu()
    {
        // Each item sends a key combination through SendCombo; the Ctrl+Alt+Del item only shows an
        // explanation and sends nothing.
        _keysMenu.Renderer = new DarkMenuRenderer();
        AddKeyItem("Ctrl+Shift+Esc (Görev Yöneticisi)",
            () => SendCombo(0x11, 0x10, 0x1B));   // Ctrl + Shift + Esc
        AddKeyItem("Win (Başlat menüsü)",
            () => SendCombo(0x5B));
        AddKeyItem("Alt+Tab (pencere değiştir)",
            () => SendCombo(0x12, 0x09));   // Alt + Tab
        AddKeyItem("Win+L (kilitle)",
            () =>
            {
                SendCombo(0x5B, 0x4C);
                _chat.Append("Sistem", "Win+L gönderildi. Windows uzaktan gönderilen bu kısayolu engelleyebilir; ekran kilitlenmezse karşı taraftan kilitlemesini isteyin.");
            });
        AddKeyItem("Win+R (Çalıştır)",
            () => SendCombo(0x5B, 0x52));
        AddKeyItem("Win+D (masaüstünü göster)",
            () => SendCombo(0x5B, 0x44));
        _keysMenu.Items.Add(new ToolStripSeparator());
        AddKeyItem("Ctrl+Alt+Del…",
            () => MessageBox.Show(this,
                "Ctrl+Alt+Del, Windows'un güvenlik tuş birleşimidir; yalnızca sistem düzeyinde çalışan bir Windows hizmeti tarafından gönderilebilir. Welmetia normal bir kullanıcı programı olarak çalıştığı için bu tuşları karşı bilgisayara gönderemez.\n\nGörev Yöneticisini açmak için \"Ctrl+Shift+Esc\" seçeneğini kullanabilirsiniz.",
                "Ctrl+Alt+Del gönderilemez",
                MessageBoxButtons.OK, MessageBoxIcon.Information));
        // The menu opens directly under the button.
        _keysBtn.Click += (_, _) => _keysMenu.Show(_keysBtn, new Point(0, _keysBtn.Height));
    }

    void AddKeyItem(string text, Action action)
    {
        var item = new ToolStripMenuItem(text) { ForeColor = UiKit.Ink };
        item.Click += (_, _) => action();
        _keysMenu.Items.Add(item);
    }

    // Kombinasyonu host'un klavyesine gönderir: modifier'lar basılı, ana tuş basılıp
    // bırakılır, sonra modifier'lar ters sırada bırakılır. vks ilk basılandan son basılana doğru verilir.
    void SendCombo(params int[] vks)
    {
        // All keys are pressed in the given order, then released in reverse, e.g. (Ctrl, Shift,
        // Esc) is pressed as Ctrl, Shift, Esc and released as Esc, Shift, Ctrl. Each event goes
        // through Send, so view-only and reconnect drops apply.
        foreach (int vk in vks)
            Send(new InputMsg("key", 0, 0, "", 0, vk));
        for (int i = vks.Length - 1; i >= 0; i--)
            Send(new InputMsg("key", 0, 0, "", 0, vks[i], true));
        _view.Focus();    // menüden sonra odak uzak görünüme dönsün
    }

    /// <summary>
    /// Returns 0 for buttons other than the two side buttons, which the mouse handlers treat as not
    /// a key.
    /// </summary>
    static int XButtonKey(MouseButtons b) => b == MouseButtons.XButton1 ? 0xA6
        : b == MouseButtons.XButton2 ? 0xA7 : 0;
    /// <summary>
    /// One queued image message, with the connection it came from so acks and key requests can skip
    /// replaced connections.
    /// </summary>
    sealed record DecodeItem(Connection Conn, MsgType Type, byte[] Data);

    // Odaklanan denetime otomatik kaydırmayı engeller; 1:1 modunda kaydırma konumu korunur.
    sealed class ScrollHost : Panel
    {
        public ScrollHost() { DoubleBuffered = true; }
        /// <summary>
        /// Returns the current display origin, so focusing the view does not scroll the host.
        /// </summary>
        protected override Point ScrollToControl(Control? activeControl) => DisplayRectangle.Location;
    }
}
