using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace Welmetia;

/// <summary>
/// "Dosya Gönder" penceresi: bir kimlik ve parolayla dosya gönderme (Gönderen) ve
/// almaya başlayıp bekleyerek dosya alma (Alan), aynı penceredeki iki sekme olarak.
/// İki taraf da ayarlarda kayıtlı aynı aktarım sunucusuna (ws:// ya da wss://) bağlanır.
/// </summary>
public sealed class FileSendForm : Form
{
    /// <summary>
    /// Teal accent shared by the header icon, the drop list highlight and the border of the offer
    /// card.
    /// </summary>
    public static readonly Color AccentTeal = Color.FromArgb(6, 182, 212);

    private const string GlyphSend = "\uE724";
    private const string GlyphDownload = "\uE896";

    /// <summary>
    /// The constructor adds the send page first and the receive page second, so Select(0) opens the
    /// send tab.
    /// </summary>
    private readonly DarkTabs _tabs = new();

    // ---------- GÖNDEREN SEKMESİ ----------
    private readonly TextBox _toId = NewText(12f, true);
    /// <summary>
    /// The third argument masks the typed password with the system password character.
    /// </summary>
    private readonly TextBox _toPass = NewText(12f, true, true);
    /// <summary>
    /// Assigned in BuildSendTab, which the constructor runs before any handler can read it.
    /// </summary>
    private FileDropList _sendFiles = null!;
    private readonly Label _sendSummary = DarkUi.MakeText("", Rectangle.Empty, 9.75f, UiKit.InkSoft, ContentAlignment.MiddleRight);
    private readonly DarkProgress _sendProgress = new();
    private readonly Label _sendStatus = DarkUi.MakeText("", Rectangle.Empty, 9.75f, UiKit.InkSoft);
    /// <summary>
    /// SetSending switches this button between "Gönder" and a red cancel state while a send runs.
    /// </summary>
    private readonly PillButton _sendBtn = new() { Text = "Gönder", Glyph = GlyphSend, Primary = true };

    // ---------- ALAN SEKMESİ ----------
    private readonly Label _myId = DarkUi.MakeText("— — —", Rectangle.Empty, 22f, Color.White);
    /// <summary>
    /// Placeholder text; StopReceiving puts the same dashes back when listening ends.
    /// </summary>
    private readonly Label _myPass = DarkUi.MakeText("—", Rectangle.Empty, 22f, Color.White);
    private readonly Label _recvState = DarkUi.MakeText("Kapalı", Rectangle.Empty, 9.75f, UiKit.InkSoft);
    private readonly PillButton _recvToggle = new() { Text = "Almaya başla", Glyph = GlyphDownload, Primary = true };
    private readonly PillButton _copyCreds = new() { Text = "Bilgileri kopyala", Glyph = "\uE8C8", Enabled = false };
    /// <summary>
    /// Stays hidden until ShowOffer fills it; answering, the sender leaving and StopReceiving all
    /// hide it again.
    /// </summary>
    private readonly RoundedPanel _offerCard = new() { Fill = UiKit.Field, BorderColor = AccentTeal, Radius = 12, Visible = false };
    private readonly Label _offerTitle = DarkUi.MakeText("", Rectangle.Empty, 11f, Color.White);
    /// <summary>
    /// Items are FsFile objects, drawn through the PrimaryText formatter that BuildReceiveTab sets.
    /// </summary>
    private readonly DarkListBox _offerList = new(UiKit.Field, 34) { ItemGlyph = "\uE8A5" };
    private readonly DarkProgress _recvProgress = new();
    private readonly Label _recvStatus = DarkUi.MakeText("", Rectangle.Empty, 9.75f, UiKit.InkSoft);

    /// <summary>
    /// Builds a borderless text box on the field colour, using the semibold font when bold is set.
    /// </summary>
    private static TextBox NewText(float size, bool bold = false, bool password = false)
    {
        return new TextBox
        {
            BorderStyle = BorderStyle.None, BackColor = UiKit.Field, ForeColor = UiKit.Ink,
            Font = new Font(bold ? "Segoe UI Semibold" : "Segoe UI", size),
            UseSystemPasswordChar = password,
        };
    }

    /// <summary>
    /// Settings are loaded on every call, so a changed relay address applies to the next send or
    /// the next start of receiving.
    /// </summary>
    private static string RelayUrl() => Settings.Load().RelayUrl.Trim();

    public FileSendForm()
    {
        DarkUi.PrepareForm(this, "Welmetia: Dosya Gönder", new Size(760, 700));
        int headerBottom = DarkUi.AddHeader(this, GlyphSend, AccentTeal, "Welmetia: Dosya Gönder");

        // Both tab pages share one rectangle that starts just below the 44-pixel-high tab headers.
        var pageBounds = new Rectangle(20, headerBottom + 44, 720, 556);
        RoundedPanel sendPage = _tabs.Add(this, "Dosya gönder", GlyphSend, new Rectangle(20, headerBottom, 220, 44), pageBounds);
        BuildSendTab(sendPage);
        RoundedPanel recvPage = _tabs.Add(this, "Dosya al", GlyphDownload, new Rectangle(246, headerBottom, 190, 44), pageBounds);
        BuildReceiveTab(recvPage);
        _tabs.Select(0);

        // Closing the window cancels a running send, drops its connection and tears down the
        // receiving session.
        FormClosing += (_, _) =>
        {
            _sendCts?.Cancel();
            _sendConn?.Dispose();
            StopReceiving();
        };
    }

    /// <summary>
    /// Posts the action to the UI thread with BeginInvoke; once the form is disposed the action is
    /// dropped, and exceptions from posting are swallowed.
    /// </summary>
    private void Ui(Action a) { if (!IsDisposed) try { BeginInvoke(a); } catch { } }

    // ====================== GÖNDEREN ======================

    private void BuildSendTab(RoundedPanel page)
    {
        page.Controls.Add(DarkUi.IconBadge("\uE77B", new Rectangle(16, 16, 44, 44)));
        page.Controls.Add(DarkUi.MakeText("Alıcı kimliği:", new Rectangle(72, 16, 118, 44), 10.5f));
        page.Controls.Add(new FieldBox(_toId, 12) { Bounds = new Rectangle(192, 18, 270, 40) });

        page.Controls.Add(DarkUi.IconBadge("\uE72E", new Rectangle(16, 70, 44, 44)));
        page.Controls.Add(DarkUi.MakeText("Parola:", new Rectangle(72, 70, 118, 44), 10.5f));
        page.Controls.Add(new FieldBox(_toPass, 12) { Bounds = new Rectangle(192, 72, 270, 40) });

        // Explains where the recipient finds the id and password to type into the two fields on
        // the left.
        page.Controls.Add(DarkUi.InfoCard(new Rectangle(474, 16, 230, 98),
            "Alıcı, Welmetia'te Dosya Gönder →\n\"Dosya al\" sekmesini açar ve\nsize kimlik ile parolasını söyler.", 8.75f));

        var addBtn = new PillButton { Text = "Dosya ekle…", Glyph = "\uE710", Bounds = new Rectangle(16, 128, 170, 40) };
        var removeBtn = new PillButton { Text = "Kaldır", Glyph = "\uE74D", Bounds = new Rectangle(196, 128, 130, 40) };
        _sendSummary.Bounds = new Rectangle(336, 128, 368, 40);
        page.Controls.Add(addBtn);
        page.Controls.Add(removeBtn);
        page.Controls.Add(_sendSummary);

        // Starts empty; files arrive through the add button, by drag and drop, or are removed with
        // the Kaldır button or the Delete key.
        _sendFiles = new FileDropList(Array.Empty<string>(), "\uE8A5", AccentTeal,
            "Göndermek istediğiniz dosyaları buraya sürükleyin",
            "veya \"Dosya ekle…\" düğmesini kullanın. Birden çok dosya seçebilirsiniz.")
        {
            Bounds = new Rectangle(16, 178, 688, 252),
        };
        page.Controls.Add(_sendFiles);

        _sendProgress.Bounds = new Rectangle(16, 444, 688, 10);
        _sendStatus.Bounds = new Rectangle(16, 458, 688, 24);
        page.Controls.Add(_sendProgress);
        page.Controls.Add(_sendStatus);

        _sendBtn.Bounds = new Rectangle(16, 490, 688, 50);
        page.Controls.Add(_sendBtn);

        // Appends every file chosen in a multi-select dialog and refreshes the count and size
        // summary.
        addBtn.Click += (_, _) =>
        {
            using var dlg = new OpenFileDialog { Title = "Gönderilecek dosyaları seçin", Multiselect = true };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            _sendFiles.AddFiles(dlg.FileNames);
            UpdateSendSummary();
        };
        removeBtn.Click += (_, _) => { _sendFiles.RemoveSelected(); UpdateSendSummary(); };

        _sendFiles.List.KeyDown += (_, e) => { if (e.KeyCode == Keys.Delete) { _sendFiles.RemoveSelected(); UpdateSendSummary(); } };
        // Drops can land on the control or on its inner list, so both update the summary.
        _sendFiles.DragDrop += (_, _) => UpdateSendSummary();
        _sendFiles.List.DragDrop += (_, _) => UpdateSendSummary();

        // The same button starts a send or, while _sendCts is set, cancels the running one.
        _sendBtn.Click += async (_, _) => { if (_sendCts is not null) _sendCts.Cancel(); else await SendAsync(); };
        UpdateSendSummary();
    }

    /// <summary>
    /// The list items are the full paths added by the dialog or by drops.
    /// </summary>
    private List<string> SendPaths() => _sendFiles.List.Items.Cast<string>().ToList();

    private void UpdateSendSummary()
    {
        var paths = SendPaths();
        long total = 0;
        // Files that can no longer be read are left out of the total instead of breaking the
        // summary.
        foreach (var f in paths) { try { total += new FileInfo(f).Length; } catch { } }
        _sendSummary.Text = paths.Count == 0 ? "" : $"{paths.Count} dosya · {DarkUi.FormatBytes(total)}";
    }

    /// <summary>
    /// Locks the id and password fields while sending so the shown recipient matches the one in
    /// use.
    /// </summary>
    private void SetSending(bool on)
    {
        _sendBtn.Text = on ? "İptal" : "Gönder";
        _sendBtn.Glyph = on ? "\uE71A" : GlyphSend;
        _sendBtn.Primary = !on;
        _sendBtn.Danger = on;
        _toId.ReadOnly = on;
        _toPass.ReadOnly = on;
    }

    private void SendStatus(string text, Color? color = null)
    {
        _sendStatus.Text = text;
        _sendStatus.ForeColor = color ?? UiKit.InkSoft;
    }

    private async Task SendAsync()
    {
        // Removes whitespace anywhere in the id, so a formatted id such as "123 456 789" becomes
        // "123456789".
        var id = new string(_toId.Text.Where(c => !char.IsWhiteSpace(c)).ToArray());
        var pass = _toPass.Text.Trim();
        // Files deleted since they were added are dropped silently; the check below fails only if
        // none remain.
        var paths = SendPaths().Where(File.Exists).ToList();
        if (id.Length == 0 || pass.Length == 0) { SendStatus("Alıcının kimliğini ve parolasını girin.", DarkUi.Red); return; }
        if (paths.Count == 0) { SendStatus("Önce gönderilecek dosyaları ekleyin.", DarkUi.Red); return; }

        string url = RelayUrl();
        // Only absolute ws or wss URLs are accepted; an http address or a bare host name stops
        // here with an error.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("ws" or "wss"))
        {
            SendStatus("Sunucu adresi geçersiz. Uzaktan Bağlantı penceresinden sunucu adresini kontrol edin.", DarkUi.Red);
            return;
        }

        // Sizes are captured once here; the offer, the progress total and the final message all
        // use these values.
        var files = paths.Select(p => new FileInfo(p)).ToList();
        long total = files.Sum(f => f.Length);

        // A non-null _sendCts marks a send in progress for the button handler and is cleared in
        // finally.
        _sendCts = new CancellationTokenSource();
        var token = _sendCts.Token;
        SetSending(true);
        _sendProgress.Value = 0;
        _sendProgress.Maximum = 1000;
        SendStatus("Sunucuya bağlanılıyor…");
        var conn = new Connection();
        _sendConn = conn;
        // Asynchronous continuations keep the awaiting code from running inline inside the
        // connection callback that completes these sources.
        var joined = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var answer = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // A relay error completes both waits, so it ends the send whether it arrives before the
        // join or while the offer is pending.
        conn.OnRelay = json =>
        {
            var m = Json.From<RelayMsg>(json);
            if (m?.T == "joined") joined.TrySetResult("ok");
            else if (m?.T == "error") { joined.TrySetResult("error:" + m.M); answer.TrySetResult("error:" + m.M); }
        };
        // Only control messages matter to the sender: "fs-accept" or "fs-deny" from the receiver,
        // with an optional reason appended.
        conn.OnData = (type, payload) =>
        {
            FsMsg m;
            switch (type)
            {
                case MsgType.Control:
                    m = Json.From<FsMsg>(payload);
                    if (m?.T == "fs-accept") answer.TrySetResult("ok");
                    else if (m?.T == "fs-deny") answer.TrySetResult("error:Alıcı dosyaları reddetti." + (m.Reason.Length > 0 ? " (" + m.Reason + ")" : ""));
                    break;
            }
        };
        // A dropped connection ends whichever wait is pending; a source that is already complete
        // ignores the second TrySetResult.
        conn.OnClosed = () => { joined.TrySetResult("error:Bağlantı koptu."); answer.TrySetResult("error:Bağlantı koptu."); };
        try
        {
            // The sender joins as "viewer" under the receiver's id and password, and the relay
            // answers with "joined" or "error".
            await conn.ConnectAsync(url, "viewer", id, pass);
            var joinResult = await WaitAsync(joined.Task, TimeSpan.FromSeconds(20), token, "error:Sunucu yanıt vermedi.");
            // Results carry a six-character "error:" prefix, so "error:Bağlantı koptu." is shown
            // as "Bağlantı koptu.".
            if (joinResult != "ok") { SendStatus(joinResult[6..], DarkUi.Red); return; }

            string fromName = Environment.UserName + " (" + Environment.MachineName + ")";
            // The offer names the sender as user name plus machine name and lists each file's name
            // and byte length.
            await conn.SendJsonAsync(MsgType.Control, new FsMsg("fs-offer", fromName, files.Select(f => new FsFile(f.Name, f.Length)).ToList(), ""));
            SendStatus("Alıcının onayı bekleniyor…");
            // The receiver has two minutes to accept or deny before the send is abandoned.
            var answerResult = await WaitAsync(answer.Task, TimeSpan.FromMinutes(2), token, "error:Alıcı 2 dakika içinde yanıt vermedi.");
            if (answerResult != "ok") { SendStatus(answerResult[6..], DarkUi.Red); return; }

            long sent = 0;
            // One buffer of Transfer.ChunkSize bytes is reused for every read of every file.
            byte[] buf = new byte[Transfer.ChunkSize];
            for (int fi = 0; fi < files.Count; fi++)
            {
                var f = files[fi];
                SendStatus($"Gönderiliyor ({fi + 1}/{files.Count}): {f.Name}");
                // Each file is framed as a FileStart header carrying name and length, its chunks,
                // then an empty FileEnd; a false return from any send is turned into an
                // IOException.
                if (!await conn.SendJsonAsync(MsgType.FileStart, new FileHeader(f.Name, f.Length))) throw new IOException("Bağlantı koptu.");
                using (var fs = File.OpenRead(f.FullName))
                {
                    int n;
                    while ((n = await fs.ReadAsync(buf, token)) > 0)
                    {
                        if (!await conn.SendAsync(MsgType.FileChunk, buf.AsMemory(0, n))) throw new IOException("Bağlantı koptu.");
                        sent += n;
                        // Progress is in thousandths of all bytes, e.g. 2,500,000 sent of
                        // 10,000,000 gives 250; an all-empty selection jumps straight to 1000.
                        _sendProgress.Value = total == 0 ? 1000 : (int)(sent * 1000 / total);
                    }
                }
                if (!await conn.SendAsync(MsgType.FileEnd, ReadOnlyMemory<byte>.Empty)) throw new IOException("Bağlantı koptu.");
            }
            // "fs-done" tells the receiver that every file has been sent, which triggers its
            // completion summary.
            if (!await conn.SendJsonAsync(MsgType.Control, new FsMsg("fs-done", "", null, ""))) throw new IOException("Bağlantı koptu.");

            _sendProgress.Value = 1000;
            SendStatus($"Gönderildi: {files.Count} dosya ({DarkUi.FormatBytes(total)}).", UiKit.AccentCyan);
            // Waits 800 ms after "fs-done" before the finally block disposes the connection.
            await Task.Delay(800, default);
        }
        catch (OperationCanceledException) { SendStatus("Gönderim iptal edildi.", DarkUi.Red); }
        catch (Exception ex) { SendStatus("Gönderilemedi: " + ex.Message, DarkUi.Red); }
        finally
        {
            // Runs on success, cancellation and failure alike, releasing the connection and token
            // source and restoring the button if the form is still open.
            conn.Dispose();
            _sendConn = null;
            _sendCts?.Dispose();
            _sendCts = null;
            if (!IsDisposed) SetSending(false);
        }
    }

    /// <summary>
    /// Returns the task's result if it finishes first and timeoutResult if the delay wins;
    /// cancelling ct ends the delay early and the check throws OperationCanceledException, which
    /// SendAsync reports as cancelled.
    /// </summary>
    private static async Task<string> WaitAsync(Task<string> t, TimeSpan timeout, CancellationToken ct, string timeoutResult)
    {
        var w = await Task.WhenAny(t, Task.Delay(timeout, ct));
        ct.ThrowIfCancellationRequested();
        return w == t ? t.Result : timeoutResult;
    }

    /// <summary>
    /// Set only while SendAsync runs, so FormClosing can abort the send.
    /// </summary>
    private Connection? _sendConn;
    private CancellationTokenSource? _sendCts;

    // ====================== ALAN ======================

    private Connection? _recvConn;
    private List<FsFile>? _pendingOffer;     // bekleyen teklif (kabul/ret'ten önce dosya açılmaz)
    private List<FsFile>? _acceptedFiles;    // kabul edilmiş, henüz gönderilmekte olan
    /// <summary>
    /// Created anew for each accepted offer and released when the sender leaves or receiving stops.
    /// </summary>
    private FileReceiver? _receiver;
    /// <summary>
    /// Byte totals for the receive progress bar; _recvGot is added to with Interlocked in the data
    /// handler and read with Interlocked in UpdateRecvProgress.
    /// </summary>
    private long _recvTotal, _recvGot;
    /// <summary>
    /// Number of files reported as saved during the current accepted offer.
    /// </summary>
    private int _recvDone;
    private string? _lastReceivedPath;
    /// <summary>
    /// Credentials of the current listening session; they stay empty until a connection succeeds,
    /// and the copy button does nothing while they are.
    /// </summary>
    private string _recvId = "", _recvPass = "";

    private void BuildReceiveTab(RoundedPanel page)
    {
        var creds = new RoundedPanel { Fill = UiKit.Field, BorderColor = UiKit.FieldLine, Radius = 12, Bounds = new Rectangle(16, 16, 688, 168) };
        creds.Controls.Add(DarkUi.MakeText("Kimliğiniz", new Rectangle(20, 14, 300, 24), 9.75f, UiKit.InkSoft));
        _myId.Bounds = new Rectangle(18, 38, 320, 46); _myId.Font = new Font("Segoe UI Semibold", 22f);
        creds.Controls.Add(_myId);
        creds.Controls.Add(DarkUi.MakeText("Parola", new Rectangle(360, 14, 300, 24), 9.75f, UiKit.InkSoft));
        _myPass.Bounds = new Rectangle(358, 38, 320, 46); _myPass.Font = new Font("Segoe UI Semibold", 22f);
        creds.Controls.Add(_myPass);
        creds.Controls.Add(new System.Windows.Forms.Panel { Bounds = new Rectangle(20, 96, 648, 1), BackColor = UiKit.FieldLine });
        _recvState.Bounds = new Rectangle(20, 108, 440, 48);
        creds.Controls.Add(_recvState);
        _copyCreds.Bounds = new Rectangle(488, 112, 180, 40);
        creds.Controls.Add(_copyCreds);
        page.Controls.Add(creds);

        // Placed 12 pixels below the 168-pixel credentials panel that starts at y = 16, i.e. at y
        // = 196.
        _recvToggle.Bounds = new Rectangle(16, 16 + 168 + 12, 688, 48);
        page.Controls.Add(_recvToggle);

        // Sits 12 pixels below the 48-pixel toggle button, at y = 256.
        _offerCard.Bounds = new Rectangle(16, 16 + 168 + 12 + 48 + 12, 688, 196);
        _offerTitle.Bounds = new Rectangle(16, 10, 656, 30);
        _offerTitle.Font = new Font("Segoe UI Semibold", 11f);
        _offerCard.Controls.Add(_offerTitle);
        _offerList.Bounds = new Rectangle(16, 44, 656, 92);
        _offerList.BackColor = UiKit.Field;
        // Shows each offered file as name and formatted size; any other item falls back to its
        // ToString.
        _offerList.PrimaryText = o => o is FsFile f ? $"{f.Name}   ·   {DarkUi.FormatBytes(f.Size)}" : o?.ToString() ?? "";
        _offerCard.Controls.Add(_offerList);
        var accept = new PillButton { Text = "Kabul et", Glyph = GlyphDownload, Primary = true, Bounds = new Rectangle(16, 144, 200, 40) };
        var deny = new PillButton { Text = "Reddet", Glyph = "\uE74D", Danger = true, Bounds = new Rectangle(226, 144, 150, 40) };
        _offerCard.Controls.Add(accept);
        _offerCard.Controls.Add(deny);
        page.Controls.Add(_offerCard);

        _recvProgress.Bounds = new Rectangle(16, 462, 688, 10);
        _recvStatus.Bounds = new Rectangle(16, 476, 688, 24);
        // The hand cursor marks the status line as clickable; a click reveals the last received
        // file in Explorer.
        _recvStatus.Cursor = Cursors.Hand;
        page.Controls.Add(_recvProgress);
        page.Controls.Add(_recvStatus);

        var openFolder = new PillButton { Text = "Klasörü aç", Glyph = "\uE8B7", Bounds = new Rectangle(16, 506, 170, 40) };
        page.Controls.Add(openFolder);
        page.Controls.Add(DarkUi.MakeText("Gelen dosyalar İndirilenler\\Welmetia klasörüne kaydedilir.", new Rectangle(198, 506, 506, 40), 9.25f, UiKit.InkSoft));

        // Stops the session when a connection exists and starts one otherwise.
        _recvToggle.Click += async (_, _) => { if (_recvConn is not null) StopReceiving(); else await StartReceivingAsync(); };
        _copyCreds.Click += (_, _) =>
        {
            if (_recvId.Length == 0) return;
            // Copies the id in its grouped 3-3-3 form together with the password; a failure shows
            // the error text from ClipboardSafe or a default message.
            if (ClipboardSafe.TrySetText("Welmetia Dosya Gönder\nKimlik: " + FormatId(_recvId) + "\nParola: " + _recvPass, out var err))
                RecvStatus("Kimlik ve parola panoya kopyalandı.", UiKit.AccentCyan);
            else RecvStatus(err ?? "Panoya kopyalanamadı.", DarkUi.Red);
        };
        accept.Click += async (_, _) => await AnswerOfferAsync(true);
        deny.Click += async (_, _) => await AnswerOfferAsync(false);
        openFolder.Click += (_, _) => OpenDownloads();
        // Selects the last saved file in Explorer only if it still exists on disk.
        _recvStatus.Click += (_, _) =>
        {
            if (_lastReceivedPath is not null && File.Exists(_lastReceivedPath))
                try { Process.Start("explorer.exe", "/select,\"" + _lastReceivedPath + "\""); } catch { }
        };
    }

    /// <summary>
    /// Received files go to a Welmetia folder under Downloads in the user's profile.
    /// </summary>
    internal static string DownloadsDir()
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return Path.Combine(profile, "Downloads", "Welmetia");
    }

    private static void OpenDownloads()
    {
        // Creates the folder first so Explorer can open it before anything has been received.
        try { var d = DownloadsDir(); Directory.CreateDirectory(d); Process.Start("explorer.exe", "\"" + d + "\""); } catch { }
    }

    internal static string NewId()
    {
        var sb = new StringBuilder();
        // Nine cryptographically random digits, the first drawn from 1 to 9, so the id never
        // starts with zero.
        for (int j = 0; j < 9; j++) sb.Append(RandomNumberGenerator.GetInt32(j == 0 ? 1 : 0, 10));
        return sb.ToString();
    }

    internal static string NewPassword()
    {
        // Eight characters drawn from this 31-character set, which excludes i, l, o, 0 and 1.
        const string set = "abcdefghjkmnpqrstuvwxyz23456789";
        var sb = new StringBuilder();
        for (int i = 0; i < 8; i++) sb.Append(set[RandomNumberGenerator.GetInt32(set.Length)]);
        return sb.ToString();
    }

    /// <summary>
    /// Groups a nine-character id as "123 456 789"; ids of any other length are returned unchanged.
    /// </summary>
    internal static string FormatId(string id) => id.Length == 9 ? $"{id[..3]} {id[3..6]} {id[6..]}" : id;

    private void RecvStatus(string text, Color? color = null)
    {
        _recvStatus.Text = text;
        _recvStatus.ForeColor = color ?? UiKit.InkSoft;
    }

    private async Task StartReceivingAsync()
    {
        string url = RelayUrl();
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("ws" or "wss"))
        {
            RecvStatus("Sunucu adresi geçersiz. Uzaktan Bağlantı penceresinden sunucu adresini kontrol edin.", DarkUi.Red);
            return;
        }

        // Disabling the toggle during the connect attempts blocks a second concurrent start.
        _recvToggle.Enabled = false;
        _recvState.Text = "Sunucuya bağlanılıyor…";
        RecvStatus("");

        // Up to three attempts, each with new credentials; a relay error within the short window
        // triggers a retry, while an exception from ConnectAsync ends the loop at once.
        Connection? conn = null; string? lastError = null;
        for (int attempt = 0; attempt < 3 && conn is null; attempt++)
        {
            // A retry never reuses the id and password the relay has just rejected.
            string id = NewId(), pass = NewPassword();
            var c = new Connection();
            var early = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

            // Handlers compare against c so messages from a discarded or stopped connection change
            // nothing on screen.
            c.OnRelay = json =>
            {
                var m = Json.From<RelayMsg>(json);
                if (m is null) return;
                if (m.T == "error")
                {
                    // During the startup window the error ends the attempt; afterwards the source
                    // is already cancelled, TrySetResult fails, and the error is shown instead.
                    if (!early.TrySetResult(m.M)) Ui(() => { if (_recvConn == c) RecvStatus("Hata: " + m.M, DarkUi.Red); });
                }
                else if (m.T == "peer" && m.M == "joined") Ui(() => { if (_recvConn == c) _recvState.Text = "Bir gönderen bağlandı…"; });
                else if (m.T == "peer" && m.M == "left") Ui(() => { if (_recvConn == c) OnSenderLeft(); });
            };
            // Data is handled only while c is the active listening connection.
            c.OnData = (type, payload) => { if (_recvConn == c) OnReceiveData(type, payload); };
            // Also ends the startup wait; after a successful start it resets the tab and asks the
            // user to start again.
            c.OnClosed = () =>
            {
                early.TrySetResult("Sunucu bağlantıyı kapattı.");
                Ui(() => { if (_recvConn != c) return; StopReceiving(); RecvStatus("Sunucu bağlantısı kesildi. Tekrar \"Almaya başla\"ya basın.", DarkUi.Red); });
            };

            try
            {
                // The receiver registers as "host" with the id and password it just generated.
                await c.ConnectAsync(url, "host", id, pass);
                // A relay error arriving within 1200 ms rejects this attempt; otherwise the
                // registration is taken as accepted.
                var w = await Task.WhenAny(early.Task, Task.Delay(1200));
                // The attempt's connection is disposed and the loop retries with new credentials
                // while attempts remain.
                if (w == early.Task) { lastError = early.Task.Result; c.Dispose(); continue; }
                // The window is over: set the source, so a later relay error is shown.
                early.TrySetCanceled();
                conn = c; _recvId = id; _recvPass = pass;
            }
            catch (Exception ex) { c.Dispose(); lastError = ex.Message; break; }
            break;
        }

        // The window may have closed during the awaits, in which case the new connection is
        // released and nothing is updated.
        if (IsDisposed) { conn?.Dispose(); return; }
        if (conn is null)
        {
            _recvToggle.Enabled = true;
            _recvState.Text = "Kapalı";
            RecvStatus("Sunucuya bağlanılamadı: " + lastError, DarkUi.Red);
            return;
        }

        // _recvConn is set only now, so peer and data messages that arrive before this point fail
        // the _recvConn == c checks and are ignored.
        _recvConn = conn;
        _myId.Text = FormatId(_recvId);
        _myPass.Text = _recvPass;
        _recvState.Text = "Hazır — gönderenin bağlanması bekleniyor.\nBu bilgileri dosyayı gönderecek kişiye iletin.";
        _recvToggle.Text = "Almayı durdur"; _recvToggle.Glyph = "\uE71A"; _recvToggle.Primary = false; _recvToggle.Danger = true;
        _recvToggle.Enabled = true;
        _copyCreds.Enabled = true;
    }

    private void StopReceiving()
    {
        // Releases the connection, the file receiver and any offer state, then resets the tab
        // unless the form is already disposed, as during closing.
        var c = _recvConn;
        _recvConn = null;                   // önce boşalt: Dispose()'un tetiklediği OnClosed artık eşleşmez
        c?.Dispose();
        _receiver?.Dispose();
        _receiver = null;
        _pendingOffer = null;
        _acceptedFiles = null;
        if (IsDisposed) return;
        _offerCard.Visible = false;
        _myId.Text = "— — —";
        _myPass.Text = "—";
        _recvState.Text = "Kapalı";
        _recvToggle.Text = "Almaya başla"; _recvToggle.Glyph = GlyphDownload; _recvToggle.Danger = false; _recvToggle.Primary = true;
        _recvToggle.Enabled = true;
        _copyCreds.Enabled = false;
        _recvProgress.Value = 0;
    }

    /// <summary>Gönderen ayrıldı: bekleyen teklif ya da yarım aktarım iptal edilir; sunucu bağlantısı açık kalır,
    /// böylece gönderen yeniden bağlanıp tekrar gönderebilir.</summary>
    private void OnSenderLeft()
    {
        // Keeps the relay connection open and only clears the offer and any running transfer.
        _offerCard.Visible = false;
        _pendingOffer = null;
        // Reports a broken transfer only when files had been accepted, counting those already
        // saved.
        if (_acceptedFiles is not null && _acceptedFiles.Count > 0)
        {
            _receiver?.Dispose();
            _receiver = null;
            RecvStatus($"Gönderen ayrıldı; {_recvDone} dosya alındı, kalanlar gelmedi.", DarkUi.Red);
        }
        _acceptedFiles = null;
        if (_recvConn is not null) _recvState.Text = "Hazır — gönderenin bağlanması bekleniyor.\nBu bilgileri dosyayı gönderecek kişiye iletin.";
    }

    private void OnReceiveData(MsgType type, byte[] payload)
    {
        switch (type)
        {
            case MsgType.Control:
                {
                    var m = Json.From<FsMsg>(payload);
                    // An offer with no files is ignored; the card is shown on the UI thread.
                    if (m?.T == "fs-offer" && m.Files is { Count: > 0 } files) Ui(() => ShowOffer(m.From, files));
                    else if (m?.T == "fs-done") Ui(OnTransferDone);
                    break;
                }
            case MsgType.FileStart:
                {
                    // File frames before an accepted offer are dropped, so nothing is written
                    // without the user's approval.
                    if (_acceptedFiles is not null && _receiver is not null) _receiver.Start(payload);
                    break;
                }
            case MsgType.FileChunk:
                // Each chunk is passed to the receiver and its length counted for progress, with
                // the bar redrawn on the UI thread.
                if (_receiver is not null) { _receiver.Chunk(payload); Interlocked.Add(ref _recvGot, payload.Length); Ui(UpdateRecvProgress); }
                break;
            case MsgType.FileEnd:
                _receiver?.End();
                break;
        }
    }

    private void ShowOffer(string from, List<FsFile> files)
    {
        if (_recvConn is null) return;              // dinleyici bu sırada durdurduysa teklifi artık gösterme
        _pendingOffer = files;
        // Negative sizes count as zero in the shown total.
        long total = files.Sum(f => Math.Max(0, f.Size));
        // Long sender names are cut to 60 characters; an empty one becomes "Bir gönderen".
        string shortFrom = string.IsNullOrWhiteSpace(from) ? "Bir gönderen" : (from.Length > 60 ? from[..60] : from);
        _offerTitle.Text = $"{shortFrom}: {files.Count} dosya göndermek istiyor ({DarkUi.FormatBytes(total)})";
        _offerList.Items.Clear();
        foreach (var f in files) _offerList.Items.Add(f);
        _offerCard.Visible = true;
        _recvState.Text = "Dosya isteği geldi — kabul edin ya da reddedin.";
        // Restores and activates the window so a waiting request is noticed.
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    private async Task AnswerOfferAsync(bool accept)
    {
        // Takes the connection and offer, then clears them before awaiting, so a second click on
        // either button finds no offer and returns.
        var conn = _recvConn; var offer = _pendingOffer;
        _offerCard.Visible = false;
        _pendingOffer = null;
        if (conn is null || offer is null) return;

        if (!accept)
        {
            // The sender's wait ends with the deny message; the connection stays open for another
            // offer.
            await conn.SendJsonAsync(MsgType.Control, new FsMsg("fs-deny", "", null, ""));
            RecvStatus("Dosya isteği reddedildi.");
            _recvState.Text = "Hazır — gönderenin bağlanması bekleniyor.";
            return;
        }

        // Files must arrive in offer order; the queue holds those not yet started.
        var expected = new Queue<FsFile>(offer);
        _acceptedFiles = offer;
        // Totals and counters reset for each accepted offer, so progress starts from zero.
        _recvTotal = offer.Sum(f => Math.Max(0, f.Size));
        _recvGot = 0;
        _recvDone = 0;
        _recvProgress.Maximum = 1000;
        _recvProgress.Value = 0;

        // A receiver left from an earlier offer is released before the new one replaces it.
        _receiver?.Dispose();
        _receiver = new FileReceiver(
            (name, size) =>
            {
                // A start is admitted only if the sanitised offered name and the exact size match
                // the head of the queue, e.g. an offer of "docs/a?.txt" with 10 bytes admits only
                // "a_.txt" with 10 bytes; a match removes that entry.
                if (expected.Count == 0) return false;
                var next = expected.Peek();
                if (SafeName(next.Name) != name || next.Size != size) return false;
                expected.Dequeue();
                return true;
            },
            log =>
            {
                // A log beginning "Dosya alındı: " carries the saved path after the prefix and
                // counts one finished file; any other log is shown as an error.
                if (log.StartsWith("Dosya alındı: "))
                {
                    string path = log["Dosya alındı: ".Length..];
                    Interlocked.Increment(ref _recvDone);
                    Ui(() => { _lastReceivedPath = path; RecvStatus("Alındı: " + Path.GetFileName(path) + "  (göstermek için tıklayın)", UiKit.AccentCyan); });
                }
                else Ui(() => RecvStatus(log, DarkUi.Red));
            });
        // "fs-accept" goes out only after the receiver exists, so the sender's first FileStart
        // finds it ready.
        await conn.SendJsonAsync(MsgType.Control, new FsMsg("fs-accept", "", null, ""));
        _recvState.Text = "Dosyalar alınıyor…";
        RecvStatus("Alınıyor…");
    }

    /// <summary>Karşı tarafın gönderdiği ad yalnız yolun son bileşenine indirgenir ve geçersiz
    /// karakterler '_' ile değiştirilir; boş kalırsa "dosya" kullanılır.</summary>
    internal static string SafeName(string raw)
    {
        // GetFileName drops any directory part, then each character invalid in a Windows file name
        // becomes '_', e.g. "docs/a?.txt" becomes "a_.txt".
        string name = Path.GetFileName(raw);
        foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return string.IsNullOrWhiteSpace(name) ? "dosya" : name;
    }

    private void UpdateRecvProgress()
    {
        long total = _recvTotal;
        // Thousandths of the accepted total, capped at 1000, e.g. 3,000 of 12,000 bytes gives 250;
        // a total of zero shows a full bar.
        _recvProgress.Value = total <= 0 ? 1000 : (int)Math.Min(1000, Interlocked.Read(ref _recvGot) * 1000 / total);
    }

    private void OnTransferDone()
    {
        // Compares files saved with files accepted, e.g. 2 of 3 gives the "2/3" warning.
        int doneCount = _recvDone;
        int offered = _acceptedFiles?.Count ?? 0;
        _acceptedFiles = null;
        // Clearing the receiver means later file frames are ignored until another offer is
        // accepted.
        _receiver = null;
        _recvProgress.Value = 1000;
        _recvState.Text = "Hazır — başka bir gönderim için bekleniyor.";
        // Success needs every accepted file saved and at least one file; anything else is reported
        // as incomplete.
        if (doneCount == offered && doneCount > 0)
            RecvStatus($"Tamamlandı: {doneCount} dosya İndirilenler\\Welmetia klasörüne kaydedildi.  (göstermek için tıklayın)", UiKit.AccentCyan);
        else
            RecvStatus($"{doneCount}/{offered} dosya alındı; bazıları eksik geldi ya da reddedildi.", DarkUi.Red);
    }
}
