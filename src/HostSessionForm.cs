/*
 * Runs the always-on-top host window for one viewer session. It holds a banner saying whether the
 * viewer can control input, a hang-up button, a privacy-curtain toggle, and a chat panel that also
 * sends and receives files. Typed text and chosen files go out through the HostService, and the
 * service's chat, info, viewer-info and file-transfer events are routed into the panel. On close,
 * those handlers are detached, queued outgoing files are cancelled, the curtain is lowered unless
 * KeepCurtainOnClose is set, and the viewer is disconnected.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Welmetia;

/// <summary>
/// Shown on the helpee's PC while a remote viewer is connected. They can always see that someone
/// is watching and cut the connection. Closing this window disconnects the viewer.
/// </summary>
public sealed class HostSessionForm : Form
{
    private readonly HostService _host;
    private readonly int _sessionId;
    private readonly ChatPanel _chat;
    private readonly ChatFileSender _sender;
    /// <summary>
    /// The event handlers are kept in fields so that FormClosed can unsubscribe the very same
    /// delegate instances; a new lambda written there would not match and would stay attached.
    /// </summary>
    private readonly Action<string> _onChat;
    private readonly Action<string> _onInfo;
    private readonly Action<string, long, long, bool> _onReceive;
    private readonly Action<string> _onPeerCancel;
    private readonly Action _onCurtain;
    private readonly Label _banner;
    private readonly Button _curtainBtn;

    public int SessionId => _sessionId;

    /// <summary>
    /// When set, closing the window leaves the privacy curtain up. The viewer is still disconnected.
    /// </summary>
    public bool KeepCurtainOnClose { get; set; }

    public HostSessionForm(HostService host, int sessionId)
    {
        // With scaling off, the pixel sizes below are used exactly as written.
        AutoScaleMode = AutoScaleMode.None;
        _host = host;
        _sessionId = sessionId;

        Text = "Welmetia: uzaktan bağlantı aktif";
        Icon = AppIcon.Get();
        TopMost = true;
        ClientSize = new Size(340, 454);
        StartPosition = FormStartPosition.Manual;
        // Pins the window 16 px from the top and right edges of the primary screen's working area;
        // Width already reflects the ClientSize set above.
        Location = new Point(Screen.PrimaryScreen!.WorkingArea.Right - Width - 16, 16);

        _banner = new Label
        {
            Text = host.InputAllowed
                ? "Biri şu an bilgisayarınızı görüyor ve kontrol edebiliyor."
                : "Biri şu an bilgisayarınızı yalnızca izliyor (fare ve klavye uygulanmıyor).",
            Dock = DockStyle.Fill,
            ForeColor = Color.White,
            BackColor = Color.Firebrick,
            TextAlign = ContentAlignment.MiddleCenter
        };

        var hangUp = new Button { Text = "Bağlantıyı kes", Dock = DockStyle.Fill };
        _curtainBtn = new Button { Text = "🙈 Ekranımı karart", Dock = DockStyle.Fill };

        _chat = new ChatPanel { Dock = DockStyle.Fill };
        // Rows are a 48 px banner, two 34 px buttons and the chat, which takes the rest, roughly
        // 338 of the 454 client pixels.
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4 };
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        panel.Controls.Add(_banner, 0, 0);
        panel.Controls.Add(hangUp, 0, 1);
        panel.Controls.Add(_curtainBtn, 0, 2);
        panel.Controls.Add(_chat, 0, 3);
        Controls.Add(panel);

        // Hanging up disconnects the session but leaves this window open.
        hangUp.Click += async (_, _) => await host.DisconnectViewerAsync(sessionId);
        _curtainBtn.Click += (_, _) =>
        {
            // The one button toggles the curtain: it lowers it if it is up, and raises it
            // otherwise.
            if (PrivacyCurtain.IsUp)
            {
                PrivacyCurtain.Hide();
                return;
            }

            if (!PrivacyCurtain.Show(this, out var message))
            {
                _chat.Append("Sistem", "Ekran karartılamadı.");
                // An empty message from PrivacyCurtain.Show falls back to the fixed explanation.
                MessageBox.Show(this, message.Length > 0 ? message
                    : "Ekran karartma bu bilgisayarda kullanılamıyor: perdeyi yalnızca bu bilgisayarın ekranında gösterip uzaktaki kişiden gizlemek Windows 10 sürüm 2004 veya daha yeni bir Windows gerektirir.",
                    "Welmetia", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            Activate();
        };
        _onCurtain = UpdateCurtainButton;
        PrivacyCurtain.Changed += _onCurtain;
        // Called once here so the label is already correct if the curtain was up before this form
        // opened.
        UpdateCurtainButton();

        _chat.TextSubmitted += async text =>
        {
            // The echo waits for the send to finish, and it is appended even on failure, with a
            // note that nothing was delivered.
            var ok = await host.SendChatAsync(text);
            _chat.Append("Ben", ok ? text : text + "  (gönderilemedi, bağlantı yok)");
        };
        // The sender queues files and forwards each one, with its progress and cancellation token,
        // to host.SendFileAsync.
        _sender = new ChatFileSender(_chat, (path, progress, ct) => host.SendFileAsync(path, progress, ct));
        // Seeded from the current grant, then kept in step by RefreshPermissions.
        _chat.FileEnabled = host.AllowFiles;
        _chat.FileRequested += () =>
        {
            if (!host.AllowFiles) return;   // defensive: the file button is already disabled
            using var dialog = new OpenFileDialog { Title = "Gönderilecek dosya", Multiselect = true };
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }
            // All selected files are queued in a single call.
            _sender.Enqueue(dialog.FileNames);
        };
        _chat.ReceiveStrip.CancelRequested += () => host.CancelIncomingFile();

        _onChat = s => _chat.Append("Karşı taraf", s);
        _onInfo = s => _chat.Append("Sistem", s);
        _onReceive = (name, got, total, done) => _chat.ReceiveStrip.ShowReceive(name, got, total, done);
        // The peer cancels by file name, and the sender matches that name against its queue.
        _onPeerCancel = name => _sender.OnRemoteCancel(name);
        host.ChatReceived += _onChat;
        host.Info += _onInfo;
        host.ViewerInfoReceived += OnViewerInfo;
        host.FileReceiveProgress += _onReceive;
        host.FileSendCancelledByPeer += _onPeerCancel;

        FormClosed += async (_, _) =>
        {
            // Detach first so no handler outlives the form.
            host.ChatReceived -= _onChat;
            host.Info -= _onInfo;
            host.ViewerInfoReceived -= OnViewerInfo;
            host.FileReceiveProgress -= _onReceive;
            host.FileSendCancelledByPeer -= _onPeerCancel;
            PrivacyCurtain.Changed -= _onCurtain;
            // Outgoing transfers are cancelled before the disconnect so that none keeps sending
            // into a closing session.
            _sender.CancelAll();
            if (!KeepCurtainOnClose)
            {
                // Unless asked to keep it, the curtain comes down with the window.
                PrivacyCurtain.Hide();
            }
            // This also runs after a hang-up, so the session id is disconnected a second time in
            // that case.
            await host.DisconnectViewerAsync(sessionId);
        };
    }

    private void UpdateCurtainButton()
    {
        // PrivacyCurtain.Changed can still fire while the form is being torn down, so label
        // updates stop once it is disposed.
        if (IsDisposed) return;
        _curtainBtn.Text = PrivacyCurtain.IsUp ? "👁 Perdeyi kaldır" : "🙈 Ekranımı karart";
    }

    /// <summary>
    /// Keeps the file button and the banner wording in step with the current grant; logs nothing.
    /// </summary>
    public void RefreshPermissions()
    {
        // Re-reads the grant from the service each time it is called, so the file button follows
        // the current permission.
        _chat.FileEnabled = _host.AllowFiles;
        // A null, empty or whitespace name is shown as the generic peer label.
        var name = string.IsNullOrWhiteSpace(_host.ViewerName) ? "Karşı taraf" : _host.ViewerName;
        _banner.Text = _host.InputAllowed
            ? name + " şu an bilgisayarınızı görüyor ve kontrol edebiliyor."
            : name + " şu an bilgisayarınızı yalnızca izliyor (kontrol etmiyor).";
    }

    /// <summary>
    /// Shows the viewer's name and mode in the banner and notes the connection in the chat.
    /// </summary>
    private void OnViewerInfo(string name, bool viewOnly)
    {
        var who = string.IsNullOrWhiteSpace(name) ? "Karşı taraf" : name;
        _banner.Text = viewOnly
            ? who + " şu an bilgisayarınızı yalnızca izliyor (kontrol etmiyor)."
            : who + " şu an bilgisayarınızı görüyor ve kontrol edebiliyor.";
        // The chat line records which mode the viewer connected in, unlike the banner, which is
        // overwritten later.
        _chat.Append("Sistem", viewOnly ? who + " yalnızca izleme modunda bağlandı." : who + " kontrol modunda bağlandı.");
    }
}
