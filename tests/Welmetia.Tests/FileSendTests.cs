/*
 * Runs file transfers end to end through a local relay process. RelayFixture starts the relay once
 * for the collection on a free port and points the saved settings at it. Pair joins a receiving
 * host and a sending viewer under a fresh id and password. The host's data handler routes start,
 * chunk, end and sender-cancel messages into a FileReceiver, whose log, Progress and Aborted
 * callbacks the tests poll with SpinWait. Each test then checks the downloads folder: an exact
 * copy after success, and no partial file after a denial or a cancel by the sender.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Welmetia.Tests;

/// <summary>The relay stand-in (stubs/Relay, built with the tests) on a free loopback port; stopped after the collection.</summary>
public sealed class RelayFixture : IDisposable
{
    private readonly Process _relay;
    public string Url { get; }

    public RelayFixture()
    {
        // Walks up from the test output directory one parent at a time until it reaches a
        // directory that contains stubs/Relay.
        string root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs", "Relay"))) root = Path.GetDirectoryName(root)!;
        // Several Relay.dll files may sit in different subfolders of bin, so the one written most
        // recently is run.
        string dll = Directory.GetFiles(Path.Combine(root, "stubs", "Relay", "bin"), "Relay.dll", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();
        // Binding to port 0 lets the OS pick a free loopback port. The listener is stopped at once
        // so that the relay can bind the same number.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // With --parent the relay also ends by itself should this test process die before Dispose.
        _relay = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {port} --parent {Process.GetCurrentProcess().Id}")
            { UseShellExecute = false, RedirectStandardOutput = true })!;
        // Blocking on this first line keeps the constructor from returning, and so keeps any test
        // from connecting, before the relay accepts connections.
        _relay.StandardOutput.ReadLine();   // printed once it listens
        Url = $"ws://127.0.0.1:{port}/ws";
        // The URL goes into the persisted settings as well as into Url.
        var s = Settings.Load();
        s.RelayUrl = Url;
        s.Save();
    }

    public void Dispose()
    {
        // Any exception from Kill is swallowed so that the Process object is always disposed.
        try { _relay.Kill(); } catch { }
        _relay.Dispose();
    }
}

/// <summary>
/// Every class marked with the Relay collection shares one RelayFixture, so the relay starts once
/// and xUnit runs those tests one at a time.
/// </summary>
[CollectionDefinition("Relay")]
public sealed class RelayCollection : ICollectionFixture<RelayFixture> { }

[Collection("Relay")]
public class FileSendTests(RelayFixture relay)
{
    /// <summary>
    /// Calls the callback on the reporting thread, unlike Progress&lt;T&gt;, which posts it. This
    /// makes the cancel at the fifth chunk happen while the send loop is still running.
    /// </summary>
    private sealed class SyncProgress(Action<long> report) : IProgress<long>
    {
        public void Report(long value) => report(value);
    }

    /// <summary>A receiver registered as host and a sender joined as viewer, wired as FileSendForm and ViewerForm wire them.</summary>
    private (Connection Host, Connection Sender) Pair(FileReceiver receiver, string? pw = null)
    {
        // A fresh id and password on every call keep pairs from different tests from meeting on
        // the relay.
        string id = FileSendForm.NewId(), pass = FileSendForm.NewPassword();
        var host = new Connection();
        // Only a control message with T "filecancel" and W equal to CancelBySender reaches
        // CancelCurrent(true). Other control messages are ignored here.
        host.OnData = (type, payload) =>
        {
            if (type == MsgType.FileStart) receiver.Start(payload);
            else if (type == MsgType.FileChunk) receiver.Chunk(payload);
            else if (type == MsgType.FileEnd) receiver.End();
            else if (type == MsgType.Control && Json.From<ControlMsg>(payload) is { T: "filecancel", W: ControlCodes.CancelBySender }) receiver.CancelCurrent(true);
        };
        host.ConnectAsync(relay.Url, "host", id, pass).Wait();
        // The pause lets the host's registration settle on the relay before the viewer asks to
        // join that id.
        Thread.Sleep(300);
        var sender = new Connection();
        var first = new TaskCompletionSource<RelayMsg>();
        // Only the first relay message counts, because TrySetResult ignores every later one.
        sender.OnRelay = json => first.TrySetResult(Json.From<RelayMsg>(json)!);
        sender.ConnectAsync(relay.Url, "viewer", id, pw ?? pass).Wait();
        Assert.True(first.Task.Wait(5000));
        // With a wrong password, the first relay message must equal an error RelayMsg carrying the
        // relay's reason text.
        if (pw == null) Assert.Equal("joined", first.Task.Result.T);
        else Assert.Equal(new RelayMsg("error", "Parola yanlış."), first.Task.Result);
        return (host, sender);
    }

    private static string MakeFile(string name, int size)
    {
        var path = Path.Combine(Path.GetTempPath(), name);
        var data = new byte[size];
        // Seeding Random with the size gives the same bytes for a given size on every run.
        new Random(size).NextBytes(data);
        File.WriteAllBytes(path, data);
        return path;
    }

    /// <summary>
    /// The pattern is the name followed by anything, so a partial file saved under the name plus a
    /// suffix also counts.
    /// </summary>
    private static bool Leftovers(string name) =>
        Directory.Exists(FileSendForm.DownloadsDir()) && Directory.GetFiles(FileSendForm.DownloadsDir(), name + "*").Length > 0;

    [Fact]
    public void FileArrivesByteForByte()
    {
        var src = MakeFile("rapor.bin", 300_000);
        var logs = new List<string>();
        bool done = false;
        // The accept callback always answers yes. The fourth Progress argument is ORed into done,
        // so done stays true once any report marks completion.
        using var receiver = new FileReceiver((_, _) => true, l => { lock (logs) logs.Add(l); }) { Progress = (_, _, _, d) => done |= d };
        var (host, sender) = Pair(receiver);
        using (host) using (sender)
        {
            Transfer.SendFileAsync(sender, src).Wait();
            Assert.True(SpinWait.SpinUntil(() => done, 5000));
            // The saved path is read from the receiver's log line by taking everything after the
            // prefix. Single fails if that line appears zero times or more than once.
            string saved = logs.Single(l => l.StartsWith("Dosya alındı: "))["Dosya alındı: ".Length..];
            Assert.StartsWith(FileSendForm.DownloadsDir(), saved);
            Assert.Equal(File.ReadAllBytes(src), File.ReadAllBytes(saved));
        }
    }

    [Fact]
    public void DeniedFileLeavesNoPartialFile()
    {
        var src = MakeFile("reddedilen.bin", 200_000);
        var answer = new TaskCompletionSource<bool>();
        string? aborted = null;
        // The accept callback returns an unfinished task, so the receiver keeps writing chunks to
        // disk while it waits for the answer.
        using var receiver = new FileReceiver((_, _) => answer.Task, _ => { }) { Aborted = n => aborted = n };
        var (host, sender) = Pair(receiver);
        using (host) using (sender)
        {
            Transfer.SendFileAsync(sender, src).Wait();
            // The answer is still open: the chunks have gone to a partial file.
            Assert.True(SpinWait.SpinUntil(() => Leftovers("reddedilen.bin"), 5000));
            // A refusal that comes after all chunks have arrived must still delete the partial
            // file and report the file name through Aborted.
            answer.SetResult(false);
            Assert.True(SpinWait.SpinUntil(() => aborted != null, 5000));
            Assert.Equal("reddedilen.bin", aborted);
            Assert.False(Leftovers("reddedilen.bin"));
        }
    }

    [Fact]
    public void WrongPasswordGetsTheRelaysReason()
    {
        using var receiver = new FileReceiver((_, _) => true, _ => { });
        var (host, sender) = Pair(receiver, "yanlis123");
        using (host) using (sender)
        {
            Assert.True(SpinWait.SpinUntil(() => !sender.IsOpen, 5000));
            Assert.True(sender.ClosedByRemote);
            // Once the relay has closed the connection, SendAsync reports failure by returning
            // false.
            Assert.False(sender.SendAsync(MsgType.Chat).Result);
        }
    }

    [Fact]
    public void CancelledFileLeavesNoPartialFile()
    {
        var src = MakeFile("iptal.bin", 3_000_000);
        var logs = new List<string>();
        using var receiver = new FileReceiver((_, _) => true, l => { lock (logs) logs.Add(l); });
        var (host, sender) = Pair(receiver);
        using (host) using (sender)
        {
            using var cts = new CancellationTokenSource();
            // Cancels once at least five chunks are reported sent. For example, with a
            // 3,000,000-byte file this is before the end whenever ChunkSize is below 600,000
            // bytes.
            var send = Transfer.SendFileAsync(sender, src, new SyncProgress(sent => { if (sent >= 5 * Transfer.ChunkSize) cts.Cancel(); }), cts.Token);
            // Wait wraps the failure in an AggregateException. Rethrowing the inner exception lets
            // ThrowsAny see the cancellation exception itself.
            Assert.ThrowsAny<OperationCanceledException>(() => { try { send.Wait(); } catch (AggregateException e) { throw e.InnerException!; } });
            // The receiver learns of the cancel from the sender's filecancel control message,
            // which Pair routes into CancelCurrent(true).
            Assert.True(SpinWait.SpinUntil(() => { lock (logs) return logs.Contains("Karşı taraf dosya gönderimini iptal etti: iptal.bin"); }, 5000));
            Assert.False(Leftovers("iptal.bin"));
        }
    }
}
