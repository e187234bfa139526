/*
 * Builds the remote-access window. The connect tab shows this machine's sharing ID and password
 * and lets the user reach another machine by ID and password. The settings tab writes relay,
 * permission and credential settings, each through Change, which loads Settings, applies one edit,
 * saves and has the HostService refresh permissions. HostService raises StateChanged to redraw the
 * sharing card, and it calls AskConsentAsync when a viewer wants in. Connecting waits for one
 * settled result from relay and control messages, then records the device and hands the Connection
 * to a ViewerForm.
 */
namespace Welmetia;

/// <summary>
/// "Uzaktan Bağlantı" penceresi: bu bilgisayarın kimliği, parolası ve paylaşımı; kimlik ve parolayla
/// başka bir bilgisayara bağlanma; paylaşım izinleri ve sunucu adresi. Paylaşım sürerken kapatmak
/// pencereyi gizler. Hub'ın tepsisi ve kartı açar (fromTray); uygulamanın ömrünü hub yönetir.
/// </summary>
internal sealed class MainForm : Form
{
    /// <summary>
    /// Assigned in the constructor after both tabs are built; the tab handlers only read it when
    /// clicked, by which time it is set.
    /// </summary>
    private readonly HostService _host;
    private readonly DarkTabs _tabs = new();
    /// <summary>
    /// _swallowShow is true only until the first show request of a hidden start; _exiting lets
    /// FormClosing stop turning a close into a hide.
    /// </summary>
    private bool _swallowShow, _exiting;

    /// <summary>
    /// These dash placeholders stand while not sharing; UpdateShareUi swaps the real ID and
    /// password in and out.
    /// </summary>
    private readonly Label _myId = DarkUi.MakeText("— — —", Rectangle.Empty, 22f, Color.White);
    private readonly Label _myPass = DarkUi.MakeText("—", Rectangle.Empty, 22f, Color.White);
    private readonly Label _shareState = DarkUi.MakeText("", Rectangle.Empty, 9.75f, UiKit.InkSoft);
    private readonly PillButton _shareBtn = new() { Text = "Paylaşımı başlat", Glyph = Glyphs.Play, Primary = true };
    private readonly PillButton _copyBtn = new() { Text = "Kopyala", Glyph = Glyphs.Copy, Enabled = false };
    private readonly PillButton _phoneBtn = new() { Text = "Telefonla bağlan", Glyph = Glyphs.Qr, Enabled = false };

    /// <summary>
    /// Only _toPass masks its input; all three are the fields read when connecting to another
    /// machine.
    /// </summary>
    private readonly TextBox _toId = NewText(), _toPass = NewText(true), _toName = NewText();
    private readonly DarkCheck _viewOnly = new() { Text = "Yalnızca izle" };
    private readonly DarkCheck _remember = new() { Text = "Parolayı hatırla" };
    private readonly PillButton _connectBtn = new() { Text = "Bağlan", Glyph = Glyphs.Link, Primary = true };
    private readonly Label _connectState = DarkUi.MakeText("", Rectangle.Empty, 9.75f, UiKit.InkSoft);
    private readonly DarkCombo _recent = new();
    /// <summary>
    /// Kept in the same order as the _recent items so a selected index maps straight to an ID;
    /// FillRecent rebuilds both together.
    /// </summary>
    private List<string> _recentIds = new();

    public MainForm(bool openHidden, bool fromTray)
    {
        // Set before anything can show the form so SetVisibleCore can consume it on the first
        // show.
        _swallowShow = openHidden;
        DarkUi.PrepareForm(this, "Welmetia: Uzaktan Bağlantı", new Size(760, 668));
        int top = DarkUi.AddHeader(this, Glyphs.Monitor, UiKit.Accent, "Uzaktan Bağlantı");
        // Both tab pages share these bounds, starting just below the 44-pixel-high tab headers
        // placed at top.
        var pageBounds = new Rectangle(20, top + 44, 720, 520);
        BuildConnectTab(_tabs.Add(this, "Bağlantı", Glyphs.Link, new Rectangle(20, top, 180, 44), pageBounds));
        BuildSettingsTab(_tabs.Add(this, "Ayarlar", Glyphs.Settings, new Rectangle(206, top, 160, 44), pageBounds));
        _tabs.Select(0);

        // The consent callback is handed to the host, which decides when to ask it.
        _host = new HostService(AskConsentAsync);
        _host.StateChanged += UpdateShareUi;
        FillRecent();
        UpdateShareUi();
        // Only a user close while sharing is turned into a hide; closes from code, from Windows
        // shutdown, or after the exit flag is set go through.
        FormClosing += (_, e) =>
        {
            // Paylaşım sürerken pencere kapanmaz, gizlenir; bağlanılabilir kalınır.
            if (!_exiting && _host.IsSharing && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); }
        };
        // Disposal happens only on a real close, never on the hide above, so sharing keeps running
        // while hidden.
        FormClosed += (_, _) => _host.Dispose();
        // Fire-and-forget start; StartSharingAsync itself reports a bad relay address in the share
        // status label.
        if (Settings.Load().AutoStartSharing) _ = StartSharingAsync();
    }

    private static TextBox NewText(bool password = false) => new()
    {
        BorderStyle = BorderStyle.None, BackColor = UiKit.Field, ForeColor = UiKit.Ink,
        Font = new Font("Segoe UI Semibold", 12f), UseSystemPasswordChar = password,
    };

    /// <summary>
    /// When the form opens hidden, the first request to show it is turned into an invisible state,
    /// but the window handle is still created. Without a handle, Post would drop every update and
    /// the consent flow could not marshal to this window.
    /// </summary>
    protected override void SetVisibleCore(bool value)
    {
        // Gizli açılışta ilk gösterme yutulur; paylaşım arka planda sürer.
        if (_swallowShow && value)
        {
            _swallowShow = false;
            if (!IsHandleCreated) CreateHandle();
            base.SetVisibleCore(false);
            return;
        }
        base.SetVisibleCore(value);
    }

    public void ShowFromTray()
    {
        // Cleared so an explicit tray show is never swallowed, even if the hidden start's first
        // show never came.
        _swallowShow = false;
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    /// <summary>The next close goes through instead of hiding.</summary>
    public void PrepareExit() => _exiting = true;

    /// <summary>
    /// The flag is set before Close so FormClosing does not cancel; the host is stopped first, and
    /// FormClosed then disposes it.
    /// </summary>
    public void ShutdownForUpdate()
    {
        _exiting = true;
        _host.Stop();
        Close();
    }

    /// <summary>
    /// Marshals work onto the UI thread for callbacks that come from the connection. It silently
    /// does nothing when there is no handle yet or the form is disposed, and an exception from
    /// BeginInvoke racing with teardown is swallowed.
    /// </summary>
    private void Post(Action a)
    {
        if (IsHandleCreated && !IsDisposed) try { BeginInvoke(a); } catch { }
    }

    private static bool ValidRelay(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme is "ws" or "wss";

    /// <summary>
    /// Prefers a saved, non-blank device name (trimmed) and falls back to the formatted ID.
    /// </summary>
    private static string DisplayName(string id, Settings s) =>
        s.DeviceNames.TryGetValue(id, out var n) && !string.IsNullOrWhiteSpace(n) ? n.Trim() : FileSendForm.FormatId(id);

    /// <summary>Devices whose password was saved with "Parolayı hatırla".</summary>
    public static List<(string Id, string Name)> SavedDevices()
    {
        // Only IDs with a stored password are listed, sorted by display name, case-insensitive, in
        // the current culture.
        var s = Settings.Load();
        return s.SavedPasswords.Keys.Select(id => (Id: id, Name: DisplayName(id, s)))
            .OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Connects to a saved device with its saved password.</summary>
    public async Task QuickConnectAsync(string id)
    {
        // The form fields are filled first so the connect tab shows what is being connected,
        // including on failure.
        var s = Settings.Load();
        _tabs.Select(0);
        _toId.Text = id;
        _toName.Text = s.DeviceNames.TryGetValue(id, out var n) ? n : "";
        var pass = s.GetPassword(id);
        _toPass.Text = pass ?? "";
        // A stored entry whose password cannot be read stops here and leaves the ID and name
        // filled for manual entry.
        if (pass == null) { ConnectStatus("Bu cihazın kayıtlı parolası okunamadı; parolayı girin.", DarkUi.Red); return; }
        _remember.Checked = true;
        // remember is passed as true so the password is saved again after a successful connect;
        // the view-only choice comes from the checkbox's current state.
        await ConnectAsync(id, pass, _viewOnly.Checked, true, _toName.Text.Trim());
    }

    // ====================== BAĞLANTI ======================

    private void BuildConnectTab(RoundedPanel page)
    {
        var mine = new RoundedPanel { Fill = UiKit.Field, BorderColor = UiKit.FieldLine, Radius = 12, Bounds = new Rectangle(16, 16, 336, 488) };
        mine.Controls.Add(DarkUi.MakeText("Bu bilgisayar", new Rectangle(20, 12, 296, 28), 11.5f, Color.White));
        mine.Controls.Add(DarkUi.MakeText("Kimliğiniz", new Rectangle(20, 48, 296, 22), 9.75f, UiKit.InkSoft));
        _myId.Bounds = new Rectangle(18, 70, 300, 46);
        _myId.Font = new Font("Segoe UI Semibold", 22f);
        mine.Controls.Add(_myId);
        mine.Controls.Add(DarkUi.MakeText("Parola", new Rectangle(20, 122, 296, 22), 9.75f, UiKit.InkSoft));
        _myPass.Bounds = new Rectangle(18, 144, 300, 46);
        _myPass.Font = new Font("Segoe UI Semibold", 22f);
        mine.Controls.Add(_myPass);
        _copyBtn.Bounds = new Rectangle(20, 204, 130, 40);
        _phoneBtn.Bounds = new Rectangle(160, 204, 156, 40);
        _shareBtn.Bounds = new Rectangle(20, 258, 296, 46);
        _shareState.Bounds = new Rectangle(20, 310, 296, 60);
        mine.Controls.AddRange(new Control[] { _copyBtn, _phoneBtn, _shareBtn, _shareState });
        mine.Controls.Add(DarkUi.MakeText("Kimliği ve parolayı yalnızca size yardım edecek kişiye verin.",
            new Rectangle(20, 430, 296, 44), 8.75f, UiKit.InkSoft));
        page.Controls.Add(mine);

        var other = new RoundedPanel { Fill = UiKit.Field, BorderColor = UiKit.FieldLine, Radius = 12, Bounds = new Rectangle(368, 16, 336, 488) };
        other.Controls.Add(DarkUi.MakeText("Başka bir bilgisayara bağlan", new Rectangle(20, 12, 296, 28), 11.5f, Color.White));
        AddField(other, "Kimlik", _toId, 44);
        AddField(other, "Parola", _toPass, 112);
        AddField(other, "Cihaz adı (isteğe bağlı)", _toName, 180);
        _viewOnly.Bounds = new Rectangle(20, 244, 140, 22);
        _remember.Bounds = new Rectangle(160, 244, 156, 22);
        _connectBtn.Bounds = new Rectangle(20, 278, 296, 46);
        _connectState.Bounds = new Rectangle(20, 328, 296, 56);
        other.Controls.AddRange(new Control[] { _viewOnly, _remember, _connectBtn, _connectState });
        other.Controls.Add(DarkUi.MakeText("Son bağlantılar", new Rectangle(20, 394, 296, 22), 9.75f, UiKit.InkSoft));
        _recent.Bounds = new Rectangle(20, 418, 296, 34);
        other.Controls.Add(_recent);
        page.Controls.Add(other);

        // One button toggles sharing, using the host's current IsSharing state to choose between
        // stop and start.
        _shareBtn.Click += async (_, _) => { if (_host.IsSharing) _host.Stop(); else await StartSharingAsync(); };
        _copyBtn.Click += (_, _) =>
        {
            // The clipboard text carries the formatted ID and the plain password; on failure the
            // helper's error text is shown, or a default message if it gives none.
            if (ClipboardSafe.TrySetText("Welmetia Uzaktan Bağlantı\nKimlik: " + FileSendForm.FormatId(_host.Id) + "\nParola: " + _host.Password, out var err))
                _shareState.Text = "Kimlik ve parola panoya kopyalandı.";
            else _shareState.Text = err ?? "Panoya kopyalanamadı.";
        };
        _phoneBtn.Click += (_, _) =>
        {
            // A null URL from the helper is treated as an invalid relay address, so no QR window
            // opens.
            var url = QrHelper.BuildPhoneUrl(Settings.Load().RelayUrl.Trim(), _host.Id, _host.Password);
            if (url == null) { _shareState.Text = "Sunucu adresi geçersiz; Ayarlar sekmesinden düzeltin."; return; }
            using var qr = new QrForm(url, _host.Id, _host.Password);
            qr.ShowDialog(this);
        };
        _connectBtn.Click += async (_, _) =>
        {
            // All whitespace is removed from the ID, so an ID typed or pasted in spaced groups
            // reduces to the bare ID; the password is only trimmed at its ends.
            var id = new string(_toId.Text.Where(c => !char.IsWhiteSpace(c)).ToArray());
            var pass = _toPass.Text.Trim();
            if (id.Length == 0 || pass.Length == 0) { ConnectStatus("Karşı bilgisayarın kimliğini ve parolasını girin.", DarkUi.Red); return; }
            await ConnectAsync(id, pass, _viewOnly.Checked, _remember.Checked, _toName.Text.Trim());
        };
        // Enter in the password box acts as the Connect button; SuppressKeyPress keeps the key
        // from reaching the text box.
        _toPass.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; _connectBtn.PerformClick(); } };
        _recent.SelectedIndexChanged += (_, _) =>
        {
            // Index -1, which FillRecent sets after a refill, and any index beyond _recentIds are
            // ignored.
            if (_recent.SelectedIndex < 0 || _recent.SelectedIndex >= _recentIds.Count) return;
            var s = Settings.Load();
            string id = _recentIds[_recent.SelectedIndex];
            _toId.Text = id;
            _toName.Text = s.DeviceNames.TryGetValue(id, out var n) ? n : "";
            _toPass.Text = s.GetPassword(id) ?? "";
            // The checkbox mirrors whether a password is already stored, so reconnecting keeps or
            // drops it unless the user changes it.
            _remember.Checked = s.HasPassword(id);
        };
    }

    private static void AddField(Control parent, string label, TextBox box, int y)
    {
        parent.Controls.Add(DarkUi.MakeText(label, new Rectangle(20, y, 296, 22), 9.75f, UiKit.InkSoft));
        parent.Controls.Add(new FieldBox(box) { Bounds = new Rectangle(20, y + 22, 296, 40) });
    }

    /// <summary>
    /// Reloads the recent IDs from settings; runs at startup and after each successful connect
    /// reorders the list.
    /// </summary>
    private void FillRecent()
    {
        var s = Settings.Load();
        _recentIds = s.RecentIds.ToList();
        _recent.Items.Clear();
        foreach (var id in _recentIds)
            _recent.Items.Add(DisplayName(id, s) is var n && n != FileSendForm.FormatId(id) ? $"{n}  ({FileSendForm.FormatId(id)})" : n);
        _recent.SelectedIndex = -1;
        _recent.Placeholder = _recentIds.Count == 0 ? "Henüz bağlantı yok" : "Bir cihaz seçin";
        _recent.Invalidate();
    }

    private void ConnectStatus(string text, Color? color = null)
    {
        _connectState.Text = text;
        _connectState.ForeColor = color ?? UiKit.InkSoft;
    }

    /// <summary>
    /// Also called when sharing is already on, after a relay or credential change, so the host
    /// registers again with the new values.
    /// </summary>
    private async Task StartSharingAsync()
    {
        if (!ValidRelay(Settings.Load().RelayUrl.Trim()))
        {
            _shareState.Text = "Sunucu adresi geçersiz; Ayarlar sekmesinden düzeltin.";
            return;
        }
        // The button stays disabled while the start is awaited so a second click cannot begin a
        // parallel start.
        _shareBtn.Enabled = false;
        await _host.StartAsync();
        _shareBtn.Enabled = true;
    }

    private void UpdateShareUi()
    {
        // The host can raise StateChanged after the window is gone; the guard keeps it from
        // touching disposed controls.
        if (IsDisposed) return;
        bool on = _host.IsSharing;
        _myId.Text = on ? FileSendForm.FormatId(_host.Id) : "— — —";
        _myPass.Text = on ? _host.Password : "—";
        _shareBtn.Text = on ? "Paylaşımı durdur" : "Paylaşımı başlat";
        _shareBtn.Glyph = on ? Glyphs.Stop : Glyphs.Play;
        _shareBtn.Primary = !on;
        _shareBtn.Danger = on;
        // Copy and phone actions need a live ID and password, so they are enabled only while
        // sharing.
        _copyBtn.Enabled = _phoneBtn.Enabled = on;
        _shareState.Text = _host.Status;
    }

    /// <summary>Asks whether a viewer may connect; closes by itself (deny) when the token ends.</summary>
    private Task<bool> AskConsentAsync(CancellationToken ct)
    {
        // Settled once: by Allow with true, or by the window closing with false; the second
        // TrySetResult call is a no-op.
        var answer = new TaskCompletionSource<bool>();
        var s = Settings.Load();
        var f = new Form();
        DarkUi.PrepareForm(f, "Welmetia: bağlantı isteği", new Size(460, 190));
        f.TopMost = true;
        f.MinimizeBox = false;
        // The prompt mentions mouse and keyboard only when control is allowed and view-only is
        // off, matching the current settings.
        f.Controls.Add(DarkUi.MakeText("Biri kimliğiniz ve parolanızla bu bilgisayara bağlanmak istiyor.\n" +
            (s.AllowControl && !s.ViewOnly ? "İzin verirseniz ekranınızı görebilir, fare ve klavyeyi kullanabilir."
                : "İzin verirseniz ekranınızı görebilir."), new Rectangle(20, 16, 420, 90), 10.5f));
        var yes = new PillButton { Text = "İzin ver", Primary = true, Bounds = new Rectangle(300, 128, 140, 42) };
        var no = new PillButton { Text = "Reddet", Danger = true, Bounds = new Rectangle(150, 128, 140, 42) };
        // The result is set to true before Close, so the FormClosed handler's false cannot
        // override it.
        yes.Click += (_, _) => { answer.TrySetResult(true); f.Close(); };
        no.Click += (_, _) => f.Close();
        f.Controls.Add(yes);
        f.Controls.Add(no);
        f.FormClosed += (_, _) => answer.TrySetResult(false);
        // The token may fire on another thread, so the close is posted to the dialog; closing then
        // settles the answer as false through FormClosed.
        ct.Register(() => { try { if (!f.IsDisposed) f.BeginInvoke(new Action(f.Close)); } catch { } });
        // Shown modeless so the method returns the pending task at once instead of blocking the
        // caller.
        f.Show();
        f.Activate();
        return answer.Task;
    }

    /// <summary>
    /// Connects as viewer, waits for the host's answer and opens the viewer window; the ID goes to
    /// the recent list, the name and (when asked) the password are saved.
    /// </summary>
    internal async Task<ViewerForm?> ConnectAsync(string id, string pass, bool viewOnly, bool remember, string name)
    {
        // The relay address is checked before any connection object is made, so a bad address
        // costs nothing to clean up.
        string url = Settings.Load().RelayUrl.Trim();
        if (!ValidRelay(url)) { ConnectStatus("Sunucu adresi geçersiz; Ayarlar sekmesinden düzeltin.", DarkUi.Red); return null; }
        _connectBtn.Enabled = false;
        ConnectStatus("Bağlanılıyor…");
        var conn = new Connection();
        // The first TrySetResult wins. For example, a deny followed by the socket closing still
        // reports the denial. Continuations run asynchronously so the awaiting code below does not
        // run inline inside a connection callback.
        var result = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        conn.OnRelay = json =>
        {
            var m = Json.From<RelayMsg>(json);
            // Relay errors settle the result with the server's message, or a default when the
            // message is empty; "joined" only updates the status and is posted because it arrives
            // off the UI thread.
            if (m?.T == "error") result.TrySetResult(m.M.Length > 0 ? m.M : "Sunucu hatası");
            else if (m?.T == "joined") Post(() => ConnectStatus("Karşı tarafın onayı bekleniyor…"));
        };
        conn.OnData = (type, payload) =>
        {
            // Only Control-type payloads are parsed; any other data type yields null and leaves
            // the result pending.
            var m = type == MsgType.Control ? Json.From<ControlMsg>(payload) : null;
            // An empty string is the success marker; any non-empty string is shown as the error.
            if (m?.T == "accept") result.TrySetResult("");
            else if (m?.T == "deny") result.TrySetResult("Karşı taraf bağlantıyı reddetti.");
        };
        conn.OnClosed = () => result.TrySetResult("Bağlantı kapandı.");
        string error;
        try
        {
            await conn.ConnectAsync(url, "viewer", id, pass);
            // Waits at most 90 seconds for accept, deny, error or close; the result is read only
            // after its task has finished, otherwise the timeout message is used.
            error = await Task.WhenAny(result.Task, Task.Delay(TimeSpan.FromSeconds(90))) == result.Task
                ? result.Task.Result : "Zaman aşımı, karşı taraf yanıt vermedi.";
        }
        catch (Exception ex) { error = "Sunucuya bağlanılamadı: " + ex.Message; }
        // Re-enabled in every outcome, but only if the window still exists after the long await.
        if (!IsDisposed) _connectBtn.Enabled = true;
        // On failure the connection is disposed here; on success it is handed to the viewer
        // instead.
        if (error.Length > 0) { conn.Dispose(); ConnectStatus(error, DarkUi.Red); return null; }

        var s = Settings.Load();
        // Most-recent-first list capped at ten: with [A, B, C], connecting to C gives [C, A, B],
        // and an eleventh new ID pushes the oldest off the end.
        s.RecentIds.Remove(id);
        s.RecentIds.Insert(0, id);
        if (s.RecentIds.Count > 10) s.RecentIds.RemoveRange(10, s.RecentIds.Count - 10);
        // An empty name leaves any saved name in place rather than clearing it.
        if (name.Length > 0) s.DeviceNames[id] = name;
        if (remember) s.SavePassword(id, pass);
        s.Save();
        FillRecent();
        ConnectStatus("Bağlandı.", UiKit.AccentCyan);
        // The viewer takes over the open connection and also gets the URL, ID and password.
        var viewer = new ViewerForm(conn, DisplayName(id, s), viewOnly, url, id, pass);
        viewer.Show();
        return viewer;
    }

    // ====================== AYARLAR ======================

    private void BuildSettingsTab(RoundedPanel page)
    {
        // Read once to fill the initial control values; every later edit goes through Change,
        // which loads settings again.
        var s = Settings.Load();
        var relay = NewText();
        relay.Text = s.RelayUrl;
        page.Controls.Add(DarkUi.MakeText("Sunucu adresi (ws:// ya da wss://)", new Rectangle(16, 12, 560, 24), 9.75f, UiKit.InkSoft));
        page.Controls.Add(new FieldBox(relay) { Bounds = new Rectangle(16, 38, 560, 40) });
        var saveRelay = new PillButton { Text = "Kaydet", Glyph = DarkUi.GlyphSave, Bounds = new Rectangle(586, 38, 118, 40) };
        var relayState = DarkUi.MakeText("", new Rectangle(16, 80, 688, 22), 9f, UiKit.InkSoft);
        page.Controls.Add(saveRelay);
        page.Controls.Add(relayState);
        saveRelay.Click += async (_, _) =>
        {
            string url = relay.Text.Trim();
            if (!ValidRelay(url)) { relayState.Text = "Adres ws:// ya da wss:// ile başlamalı."; return; }
            // Saved only after validation, so an invalid address never reaches settings.
            Change(x => x.RelayUrl = url);
            relayState.Text = "Kaydedildi.";
            if (_host.IsSharing) await StartSharingAsync();   // yeni sunucuya kayıt olunur
        };

        page.Controls.Add(DarkUi.MakeText("Bu bilgisayara bağlananlar için", new Rectangle(16, 108, 688, 24), 10.5f, Color.White));
        // Each checkbox writes its own setting on every toggle, with no separate save step.
        AddCheck(page, "Fare ve klavye kontrolü", 16, 140, s.AllowControl, (x, v) => x.AllowControl = v);
        AddCheck(page, "Pano paylaşımı", 16, 168, s.AllowClipboard, (x, v) => x.AllowClipboard = v);
        AddCheck(page, "Dosya aktarımı", 16, 196, s.AllowFiles, (x, v) => x.AllowFiles = v);
        AddCheck(page, "Ses paylaşımı", 16, 224, s.AllowAudio, (x, v) => x.AllowAudio = v);
        AddCheck(page, "Yalnızca izlemeye izin ver", 360, 140, s.ViewOnly, (x, v) => x.ViewOnly = v);
        AddCheck(page, "Bağlantıları sormadan kabul et", 360, 168, s.AutoAccept, (x, v) => x.AutoAccept = v);
        AddCheck(page, "Oturum bitince bilgisayarı kilitle", 360, 196, s.LockOnSessionEnd, (x, v) => x.LockOnSessionEnd = v);
        AddCheck(page, "Welmetia açılınca paylaşımı başlat", 360, 224, s.AutoStartSharing, (x, v) => x.AutoStartSharing = v);

        page.Controls.Add(DarkUi.MakeText("Paylaşılan ekran", new Rectangle(16, 258, 220, 22), 9.75f, UiKit.InkSoft));
        var monitor = new DarkCombo { Bounds = new Rectangle(16, 282, 220, 34) };
        var screens = Screen.AllScreens;
        for (int i = 0; i < screens.Length; i++) monitor.Items.Add($"Ekran {i + 1} ({screens[i].Bounds.Width}x{screens[i].Bounds.Height})");
        // A saved monitor index outside the current screen list is clamped: index 2 with a single
        // screen selects screen 0.
        monitor.SelectedIndex = Math.Clamp(s.MonitorIndex, 0, screens.Length - 1);
        monitor.SelectedIndexChanged += (_, _) => { if (monitor.SelectedIndex >= 0) Change(x => x.MonitorIndex = monitor.SelectedIndex); };
        page.Controls.Add(DarkUi.MakeText("Görüntü kalitesi", new Rectangle(250, 258, 220, 22), 9.75f, UiKit.InkSoft));
        var quality = new DarkCombo { Bounds = new Rectangle(250, 282, 220, 34), Items = { "Hız", "Dengeli", "En iyi kalite" } };
        // Clamped to 0–2 to match the three quality entries.
        quality.SelectedIndex = Math.Clamp(s.QualityPreset, 0, 2);
        quality.SelectedIndexChanged += (_, _) => { if (quality.SelectedIndex >= 0) Change(x => x.QualityPreset = quality.SelectedIndex); };
        page.Controls.Add(DarkUi.MakeText("Hareketsizlikte kes (dakika)", new Rectangle(484, 258, 220, 22), 9.75f, UiKit.InkSoft));
        // Limited to 0–240 minutes; every value change is written at once.
        var idle = new DarkNumber(0, 240, s.InactivityTimeoutMinutes) { Bounds = new Rectangle(484, 282, 120, 34) };
        idle.ValueChanged += (_, _) => Change(x => x.InactivityTimeoutMinutes = idle.Value);
        page.Controls.AddRange(new Control[] { monitor, quality, idle });

        var useCustom = new DarkCheck { Text = "Sabit kimlik ve parola kullan", Bounds = new Rectangle(16, 340, 330, 22), Checked = s.UseCustomCredentials };
        var customId = NewText();
        var customPass = NewText(true);
        customId.Text = s.CustomId;
        customPass.Text = s.GetCustomPassword();
        page.Controls.Add(useCustom);
        page.Controls.Add(new FieldBox(customId) { Bounds = new Rectangle(16, 370, 220, 40) });
        page.Controls.Add(new FieldBox(customPass) { Bounds = new Rectangle(250, 370, 220, 40) });
        customId.PlaceholderText = "Kimlik";
        customPass.PlaceholderText = "Parola (en az 6 karakter)";
        var apply = new PillButton { Text = "Uygula", Bounds = new Rectangle(484, 370, 120, 40) };
        var customState = DarkUi.MakeText("", new Rectangle(16, 414, 688, 22), 9f, UiKit.InkSoft);
        page.Controls.Add(apply);
        page.Controls.Add(customState);
        apply.Click += async (_, _) =>
        {
            string id = customId.Text.Trim(), pw = customPass.Text;
            // The length rules apply only when custom credentials are on: the ID "abc" is rejected
            // because 3 < 4, while with the box unchecked any text is stored.
            if (useCustom.Checked && (id.Length < 4 || pw.Length < 6)) { customState.Text = "Kimlik en az 4, parola en az 6 karakter olmalı."; return; }
            // All three fields are written in one Change, so they are saved together with a single
            // permission refresh.
            Change(x => { x.UseCustomCredentials = useCustom.Checked; x.CustomId = id; x.SetCustomPassword(pw); });
            customState.Text = "Kaydedildi.";
            if (_host.IsSharing) await StartSharingAsync();   // yeni kimlikle kayıt olunur
        };
        page.Controls.Add(DarkUi.InfoCard(new Rectangle(16, 446, 688, 56),
            "İzinler bağlı oturuma hemen uygulanır; hareketsizlik süresi 0 ise kesilmez. Sunucu adresi ve kimlik değişince paylaşım yeniden başlar."));
    }

    /// <summary>
    /// Creates a checkbox bound to one Settings field through the given setter, which runs on each
    /// toggle.
    /// </summary>
    private void AddCheck(Control page, string text, int x, int y, bool value, Action<Settings, bool> set)
    {
        var c = new DarkCheck { Text = text, Bounds = new Rectangle(x, y, 330, 22), Checked = value };
        c.CheckedChanged += (_, _) => Change(s => set(s, c.Checked));
        page.Controls.Add(c);
    }

    private void Change(Action<Settings> set)
    {
        // Each edit starts from freshly loaded settings, so it applies only its one change on top
        // of what is stored.
        var s = Settings.Load();
        set(s);
        s.Save();
        // Permissions are refreshed after every save, which lets a connected session pick up the
        // change.
        _host.RefreshPermissions();
    }
}
