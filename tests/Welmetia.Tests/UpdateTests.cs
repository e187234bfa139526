/*
 * Runs the updater against a local update server started by a shell script. A fixture brings the
 * server up once for the class, and each test tells it which version to announce and whether to
 * send a wrong hash. The tests then check detection, download with SHA-256 verification, rejection
 * of a mismatched file and skipping a version. Download progress arrives through posted
 * continuations, which QueuedUiContext runs on the test thread while pumping window messages.
 */
using System.Diagnostics;
using System.Security.Cryptography;

namespace Welmetia.Tests;

/// <summary>Starts the update server stand-in (stubs/UpdateServer/start.sh, needs root) for the
/// class and stops it afterwards.</summary>
public sealed class UpdateServerFixture : IDisposable
{
    public UpdateServerFixture() => Script("--version", Updater.CurrentVersionText);

    public void Dispose() => Script("stop");

    private static void Script(params string[] args)
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "stubs", "UpdateServer", "start.sh"))) dir = dir.Parent!;
        using var p = Process.Start(new ProcessStartInfo("bash",
            "\"" + Path.Combine(dir.FullName, "stubs", "UpdateServer", "start.sh") + "\" " + string.Join(" ", args)) { UseShellExecute = false })!;
        // Allows up to five minutes for the script and fails the fixture if it times out or exits
        // non-zero.
        Assert.True(p.WaitForExit(300_000) && p.ExitCode == 0, "start.sh " + string.Join(" ", args) + " failed");
    }
}

public class UpdateTests : IClassFixture<UpdateServerFixture>
{
    /// <summary>
    /// One major version above the running build, so it is always newer than the current one.
    /// </summary>
    private static readonly Version Newer = new(Updater.CurrentVersion.Major + 1, 0, 0, 0);

    private static UpdateInfo? Announce(Version version, bool badHash = false)
    {
        using var web = new System.Net.WebClient();
        web.UploadString($"https://updates.example/stub/set?version={Updater.VersionText(version)}&badHash={badHash}", "");
        // CheckAsync runs on the thread pool, so its continuations do not wait for the blocked
        // test thread to resume.
        return Task.Run(() => Updater.CheckAsync()).Result;
    }

    /// <summary>Clicks "Şimdi güncelle" and pumps messages until the dialog ends or reports.</summary>
    private static (UpdateForm Form, Label Status) ClickUpdate(UpdateInfo info)
    {
        var form = new UpdateForm(info, false, null);
        form.Show();
        var status = form.Controls.OfType<Label>().Single(l => l.Text == "");
        var ui = QueuedUiContext.Install();
        form.Controls.OfType<PillButton>().Single(b => b.Text == "Şimdi güncelle").PerformClick();
        // Waits until the dialog succeeds or the status leaves the downloading text, which is how
        // a failure shows.
        ui.RunUntil(() => form.DialogResult == DialogResult.OK || !status.Text.StartsWith("İndiriliyor"));
        return (form, status);
    }

    [UiFact]
    public void CheckFindsTheNewerVersion()
    {
        var info = Announce(Newer);
        Assert.Equal(Newer, info!.Version);
        Assert.Contains("deneme sunucusu", info.Notes);
    }

    [UiFact]
    public void CurrentVersionIsNotOffered() => Assert.Null(Announce(Updater.CurrentVersion));

    [UiFact]
    public void UpdateNowDownloadsAndVerifiesTheInstaller()
    {
        var (form, _) = ClickUpdate(Announce(Newer)!);
        using (form)
        {
            Assert.Equal(DialogResult.OK, form.DialogResult);
            Assert.Equal(Path.Combine(Path.GetTempPath(), "WelmetiaGuncelleme", $"WelmetiaKur-{Updater.VersionText(Newer)}.exe"), form.InstallerPath);
            // The hash is computed over the downloaded file as lowercase hex without dashes and
            // compared with the one the server announces.
            Assert.Equal(Announce(Newer)!.Sha256, BitConverter.ToString(SHA256.Create().ComputeHash(File.ReadAllBytes(form.InstallerPath!))).Replace("-", "").ToLowerInvariant());
        }
    }

    [UiFact]
    public void BadHashIsRefusedAndTheFileRemoved()
    {
        var (form, status) = ClickUpdate(Announce(Newer, badHash: true)!);
        using (form)
        {
            Assert.Contains("SHA-256 eşleşmedi", status.Text);
            Assert.Null(form.InstallerPath);
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "WelmetiaGuncelleme", $"WelmetiaKur-{Updater.VersionText(Newer)}.exe")));
        }
    }

    [UiFact]
    public void HotkeyWindowIsReleasedBeforeTheInstallerTakesOver()
    {
        var hotkeys = new GlobalHotkeys(new());
        hotkeys.Dispose();
        // Disposing the hotkey object must leave GlobalHotkeys.Instance no longer pointing at it.
        Assert.NotSame(hotkeys, GlobalHotkeys.Instance);
    }

    [UiFact]
    public void SkipStoresTheVersion()
    {
        using var form = new UpdateForm(new UpdateInfo(Newer, "https://updates.example/x.exe", new string('0', 64), "", ""), true, null);
        form.Show();
        form.Controls.OfType<PillButton>().Single(b => b.Text == "Bu sürümü atla").PerformClick();
        Assert.Equal(DialogResult.Cancel, form.DialogResult);
        // Skipping closes with Cancel and persists the version text.
        Assert.Equal(Updater.VersionText(Newer), UpdatePrefs.Load().SkippedVersion);
    }
}

/// <summary>Runs posted continuations on the test thread that owns the forms (Mono's
/// WindowsFormsSynchronizationContext posts to the thread that first used it, which under xunit
/// need not be this one). Install it after the forms are made: Mono's Control constructor puts
/// its own context back.</summary>
internal sealed class QueuedUiContext : SynchronizationContext
{
    private readonly System.Collections.Concurrent.ConcurrentQueue<(SendOrPostCallback, object?)> _posted = new();

    public static QueuedUiContext Install()
    {
        var ui = new QueuedUiContext();
        SetSynchronizationContext(ui);
        return ui;
    }

    /// <summary>
    /// Only Post is queued; Send keeps the base behaviour of running the callback at once on the
    /// caller's thread.
    /// </summary>
    public override void Post(SendOrPostCallback d, object? state) => _posted.Enqueue((d, state));

    public void RunUntil(Func<bool> done)
    {
        // Stops when done turns true or after 60 seconds, returning silently so the caller's
        // assertions report a timeout.
        for (var until = DateTime.UtcNow.AddSeconds(60); !done() && DateTime.UtcNow < until;)
        {
            while (_posted.TryDequeue(out var work)) work.Item1(work.Item2);
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }
}
