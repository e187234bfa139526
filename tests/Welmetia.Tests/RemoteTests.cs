/*
 * Runs real sessions between a HostService and a viewer through the shared relay fixture, with
 * both ends on this machine and one UI thread. Some tests connect through MainForm and ViewerForm.
 * Others use RawViewer, a bare Connection that records every incoming message in a locked list, so
 * the host's replies (accept, perms, notices, clipboard and file messages) can be checked
 * directly. Every wait pumps the UI thread through FormDriver.Until, because async continuations
 * come back to it.
 */
using System.Text;

namespace Welmetia.Tests;

[Collection("Relay")]
public class RemoteTests(RelayFixture relay)
{
    /// <summary>
    /// The default wait is 15 seconds; slow steps such as the first frame pass 30000.
    /// </summary>
    private static bool Until(Func<bool> done, int ms = 15000) => FormDriver.Until(done, ms);

    /// <summary>Waits while the UI thread goes on (continuations come back to it).</summary>
    private static T Run<T>(Task<T> task)
    {
        Assert.True(Until(() => task.IsCompleted));
        // GetResult rethrows the task's own exception rather than an AggregateException.
        return task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Yields root first, then every descendant depth-first, so controls nested in panels are found
    /// too.
    /// </summary>
    private static IEnumerable<Control> All(Control root) => new[] { root }.Concat(root.Controls.Cast<Control>().SelectMany(All));

    /// <summary>A sharing host whose user answers the consent question with accept.</summary>
    private static HostService Host(bool accept)
    {
        FormDriver.UiContext();
        // The consent callback answers every viewer's request with accept.
        var host = new HostService(_ => Task.FromResult(accept));
        // The test requires StartAsync to complete with null before the host's Id and Password are
        // used.
        Assert.Null(Run(host.StartAsync()));
        return host;
    }

    private static ViewerForm? Connect(MainForm main, HostService host)
    {
        return Run(main.ConnectAsync(host.Id, host.Password, false, false, ""));
    }

    /// <summary>A viewer link as ViewerForm makes it: accepted, then info (name, view-only) and caps.</summary>
    private Connection RawViewer(HostService host, List<(MsgType Type, byte[] Data)> got)
    {
        var conn = new Connection();
        // OnData can run off the test thread, so every access to got locks it, as Controls does.
        conn.OnData = (t, p) => { lock (got) got.Add((t, p)); };
        // ContinueWith turns the plain Task into a Task<bool> that Run can wait on, and it
        // completes even if the connect faults; the accept check below catches a failed link.
        Run(conn.ConnectAsync(relay.Url, "viewer", host.Id, host.Password).ContinueWith(_ => true));
        Assert.True(Until(() => Controls(got).Any(c => c.T == "accept")));
        // After accept, sends the info control message carrying the viewer name, as the summary
        // describes.
        Run(conn.SendJsonAsync(MsgType.Control, new ControlMsg("info", 0, 0, "izleyici")));
        return conn;
    }

    private static List<ControlMsg> Controls(List<(MsgType Type, byte[] Data)> got)
    {
        // Takes a snapshot under the lock and parses each Control payload as JSON, so callers can
        // query it while more messages keep arriving.
        lock (got) return got.Where(g => g.Type == MsgType.Control).Select(g => Json.From<ControlMsg>(g.Data)!).ToList();
    }

    private static void Say(ChatPanel chat, string text)
    {
        // The chat panel has exactly one editable text box (input) and one read-only box (the
        // log); Single fails if that changes.
        All(chat).OfType<TextBox>().Single(b => !b.ReadOnly).Text = text;
        All(chat).OfType<PillButton>().Single(b => b.Text == "Gönder").PerformClick();
    }

    private static string Log(ChatPanel chat) => All(chat).OfType<TextBox>().Single(b => b.ReadOnly).Text;

    [UiFact]
    public void AcceptedSessionShowsTheHostScreen()
    {
        using var marker = new Form { BackColor = Color.Magenta, StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(0, 0, 300, 200), TopMost = true };
        marker.Show();
        using var host = Host(true);
        using var main = new MainForm(false, true);
        using var viewer = Connect(main, host)!;
        var view = All(viewer).OfType<RemoteView>().Single();
        // The first frame can be slow, hence 30 seconds; the frame size must equal the host's
        // primary screen in pixels.
        Assert.True(Until(() => view.FrameSize == Screen.PrimaryScreen!.Bounds.Size, 30000));
        // Both ends run on this machine, so the viewer name the host sees is the machine name.
        Assert.True(Until(() => host.ViewerName == Environment.MachineName && Application.OpenForms.OfType<HostSessionForm>().Any()));
        // The centre of the view maps to about (0.5, 0.5), so TryMap yields coordinates as
        // fractions of the frame.
        Assert.True(view.TryMap(new Point(view.Width / 2, view.Height / 2), out var x, out var y) && Math.Abs(x - 0.5) < 0.01 && Math.Abs(y - 0.5) < 0.01);
        // The marker window in the top left corner of the host's screen shows in the viewer's picture.
        using var shot = new Bitmap(view.Width, view.Height);
        Assert.True(Until(() =>
        {
            view.DrawToBitmap(shot, new Rectangle(Point.Empty, view.Size));
            // Samples every 8th pixel of the left third only, where the magenta marker at (0,0)
            // lands; the colour bounds allow for JPEG loss.
            for (int py = 0; py < shot.Height; py += 8)
                for (int px = 0; px < shot.Width / 3; px += 8)
                    if (shot.GetPixel(px, py) is { R: > 200, G: < 60, B: > 200 }) return true;   // JPEG: near magenta
            return false;
        }, 30000));
    }

    [UiFact]
    public void DeniedViewerIsTold()
    {
        using var host = Host(false);
        using var main = new MainForm(false, true);
        // A refused session makes ConnectAsync yield null and leaves the refusal text in a
        // MainForm label.
        Assert.Null(Connect(main, host));
        Assert.Contains(All(main).OfType<Label>(), l => l.Text == "Karşı taraf bağlantıyı reddetti.");
        Assert.False(Application.OpenForms.OfType<HostSessionForm>().Any());
    }

    [UiFact]
    public void ChatGoesBothWays()
    {
        using var host = Host(true);
        using var main = new MainForm(false, true);
        using var viewer = Connect(main, host)!;
        Assert.True(Until(() => Application.OpenForms.OfType<HostSessionForm>().Any()));
        var hostChat = All(Application.OpenForms.OfType<HostSessionForm>().Single()).OfType<ChatPanel>().Single();
        var viewerChat = All(viewer).OfType<ChatPanel>().Single();
        Say(viewerChat, "merhaba");
        // Each side logs the other's message under the same prefix.
        Assert.True(Until(() => Log(hostChat).Contains("Karşı taraf: merhaba")));
        Say(hostChat, "selam");
        Assert.True(Until(() => Log(viewerChat).Contains("Karşı taraf: selam")));
    }

    [UiFact]
    public void FileGoesEachWay()
    {
        using var host = Host(true);
        var got = new List<(MsgType Type, byte[] Data)>();
        using var conn = RawViewer(host, got);
        var infos = new List<string>();
        host.Info += infos.Add;
        var toHost = Path.Combine(Path.GetTempPath(), "izleyiciden.bin");
        // 150,000 bytes of i * 7 with the (byte) cast keeping the low 8 bits give a repeating
        // pattern, so any lost or reordered part changes the content.
        File.WriteAllBytes(toHost, Enumerable.Range(0, 150_000).Select(i => (byte)(i * 7)).ToArray());
        // The send is not awaited. The host's Info message that starts with the received prefix
        // ends with the saved path, which the next line cuts out and compares byte for byte.
        _ = Transfer.SendFileAsync(conn, toHost);
        Assert.True(Until(() => infos.Any(i => i.StartsWith("Dosya alındı: "))));
        Assert.Equal(File.ReadAllBytes(toHost), File.ReadAllBytes(infos.First()["Dosya alındı: ".Length..]));

        var toViewer = Path.Combine(Path.GetTempPath(), "sahipten.txt");
        File.WriteAllText(toViewer, "sahibin dosyası");
        var logs = new List<string>();
        using var receiver = new FileReceiver((_, _) => true, logs.Add);
        // Clearing the log keeps only what the host sends from here on, so the replay below sees
        // just this transfer.
        lock (got) got.Clear();
        // The Status continuation lets Run wait for the send to finish whether or not it faults.
        Run(host.SendFileAsync(toViewer, null, default).ContinueWith(t => t.Status));
        Assert.True(Until(() => { lock (got) return got.Any(g => g.Type == MsgType.FileEnd); }));
        // Replays the recorded messages in arrival order into a FileReceiver whose accept callback
        // always says yes.
        lock (got)
            foreach (var (type, data) in got)
                if (type == MsgType.FileStart) receiver.Start(data);
                else if (type == MsgType.FileChunk) receiver.Chunk(data);
                else if (type == MsgType.FileEnd) receiver.End();
        Assert.Equal("sahibin dosyası", File.ReadAllText(logs.Single()["Dosya alındı: ".Length..]));
    }

    [UiFact]
    public void ClipboardTextGoesBothWays()
    {
        using var host = Host(true);
        var got = new List<(MsgType Type, byte[] Data)>();
        using var conn = RawViewer(host, got);
        // Without view-only, the host grants all four permission bits in one perms message.
        Assert.True(Until(() => Controls(got).Any(c => c.T == "perms" && c.W == (ControlCodes.PermControl | ControlCodes.PermClipboard | ControlCodes.PermFiles | ControlCodes.PermAudio))));
        Run(conn.SendAsync(MsgType.Clipboard, ClipboardWire.PackText("uzaktan kopyalandı")));
        Assert.True(Until(() => Clipboard.ContainsText() && Clipboard.GetText() == "uzaktan kopyalandı"));
        Clipboard.SetText("yerelde kopyalandı");
        // The test reads the clipboard payload as one leading byte followed by UTF-8 text.
        Assert.True(Until(() => { lock (got) return got.Any(g => g.Type == MsgType.Clipboard && Encoding.UTF8.GetString(g.Data, 1, g.Data.Length - 1) == "yerelde kopyalandı"); }));
    }

    [UiFact]
    public void ViewOnlyPermissionsBlockInput()
    {
        // View-only is saved before the host starts, so the first perms message leaves out
        // PermControl.
        var s = Settings.Load();
        s.ViewOnly = true;
        s.Save();
        using var host = Host(true);
        var infos = new List<string>();
        host.Info += infos.Add;
        var got = new List<(MsgType Type, byte[] Data)>();
        using var conn = RawViewer(host, got);
        Assert.True(Until(() => Controls(got).Any(c => c.T == "perms" && c.W == (ControlCodes.PermClipboard | ControlCodes.PermFiles | ControlCodes.PermAudio))));
        Run(conn.SendJsonAsync(MsgType.Input, new InputMsg("key", Vk: 0x41)));
        Assert.True(Until(() => Controls(got).Any(c => c.T == "notice" && c.Name.Contains("yalnızca izlemeye"))));
        Assert.False(host.InputAllowed);
        // The refused key never reaches the input path, so no Info message is raised.
        Assert.Empty(infos);
        // Once control is allowed, input reaches SendInput (which fails here and says so).
        s = Settings.Load();
        s.ViewOnly = false;
        s.Save();
        // RefreshPermissions makes the running host re-read the changed setting without a new
        // session.
        host.RefreshPermissions();
        Assert.True(host.InputAllowed);
        Run(conn.SendJsonAsync(MsgType.Input, new InputMsg("key", Vk: 0x41)));
        Assert.True(Until(() => infos.Contains("Uzaktan fare ve klavye bu bilgisayarda uygulanamadı.")));
    }

    [UiFact]
    public void SavedDeviceQuickConnects()
    {
        using var host = Host(true);
        var s = Settings.Load();
        // The saved password and device name let QuickConnectAsync connect with only the Id.
        s.SavePassword(host.Id, host.Password);
        s.DeviceNames[host.Id] = "Ofis";
        s.Save();
        Assert.Contains((host.Id, "Ofis"), MainForm.SavedDevices());
        using var main = new MainForm(false, true);
        Run(main.QuickConnectAsync(host.Id).ContinueWith(_ => true));
        using var viewer = Application.OpenForms.OfType<ViewerForm>().Single();
        Assert.Contains("Ofis", viewer.Text);
        // The Id just used goes first in RecentIds.
        Assert.Equal(host.Id, Settings.Load().RecentIds[0]);
    }
}
