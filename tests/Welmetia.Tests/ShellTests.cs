/*
 * Drives the main shell through its private fields and handlers via FormDriver: the error log, hub
 * search and recent-tools row, close-to-tray, the autostart Run value, single-instance hand-off
 * and hotkey capture. Preferences saved by AppPrefs persist between tests. Counts are therefore
 * compared with the value read before acting, and windows or handlers a test opens are disposed or
 * detached before it ends.
 */
using Microsoft.Win32;

namespace Welmetia.Tests;

public class ShellTests
{
    [UiFact]
    public void ErrorLogWritesAndTails()
    {
        ErrorLog.Write(new InvalidOperationException("birinci"), "deneme");
        ErrorLog.Write(new InvalidOperationException("ikinci"), "deneme");
        // Tail(n) returns at most the last n lines, so after two writes a single line shows the
        // limit holds, while the wider Tail(500) must still reach the earlier entry.
        Assert.Single(ErrorLog.Tail(1));
        Assert.Contains(ErrorLog.Tail(500), l => l.Contains("birinci"));
        Assert.Contains("ikinci", File.ReadAllText(ErrorLog.FilePath));
    }

    [UiFact]
    public void HubSearchFiltersCardsAndEscClears()
    {
        using var hub = new HubForm();
        hub.Show();
        var search = FormDriver.Get<TextBox>(hub, "_search");
        var cards = FormDriver.Get<List<(ModuleCard Card, string SearchText)>>(hub, "_cards");
        Assert.Equal(20, cards.Count);

        search.Text = "pdf";
        Assert.Equal(["PDF Araç Kutusu"], cards.Where(c => c.Card.Visible).Select(c => c.Card.Title));

        search.Text = "zzqqxx";
        Assert.DoesNotContain(cards, c => c.Card.Visible);
        Assert.True(FormDriver.Get<Label>(hub, "_noResult").Visible);

        // Escape, raised through the box's OnKeyDown, empties the query, which makes every card
        // visible again.
        FormDriver.Raise(search, "OnKeyDown", new KeyEventArgs(Keys.Escape));
        Assert.Equal("", search.Text);
        Assert.All(cards, c => Assert.True(c.Card.Visible));
    }

    [UiFact]
    public void OpeningToolsFromCardsFillsTheRecentRowMostUsedFirst()
    {
        using var hub = new HubForm();
        hub.Show();
        var cards = FormDriver.Get<List<(ModuleCard Card, string SearchText)>>(hub, "_cards");
        void Open(string title) => FormDriver.Raise(cards.Single(c => c.Card.Title == title).Card, "OnClick", EventArgs.Empty);
        int Uses() => AppPrefs.Load().ToolUses.TryGetValue("Medya Dönüştürücü", out int n) ? n : 0;
        int before = Uses();
        Open("Hash ve Parola");
        Open("Medya Dönüştürücü");
        Open("Medya Dönüştürücü");
        Assert.Equal(before + 2, Uses());
        var row = FormDriver.Get<FlowLayoutPanel>(hub, "_recentRow").Controls.Cast<Control>().Select(c => c.Text).ToList();
        // Two opens outrank one, so the media converter leads the recent row even though the hash
        // tool was opened first.
        Assert.Equal(["Medya Dönüştürücü", "Hash ve Parola"], row.Take(2));
        // Closes the tool windows the card clicks opened, so they do not stay in
        // Application.OpenForms for later tests.
        foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f != hub).ToList()) f.Dispose();
    }

    [UiFact]
    public void ClosingHidesToTrayOnceHintedAndTrayExitCloses()
    {
        var hub = new HubForm();
        hub.Show();
        // The first Close becomes a hide: the hub stays undisposed and records that the tray hint
        // was shown.
        hub.Close();
        Assert.False(hub.IsDisposed);
        Assert.False(hub.Visible);
        Assert.True(AppPrefs.Load().TrayHintShown);
        var menu = FormDriver.Get<ContextMenuStrip>(hub, "_trayMenu");
        menu.Items.Cast<ToolStripItem>().Single(i => i.Text == "Çıkış").PerformClick();
        Assert.True(hub.IsDisposed);
        // Mono's Application.Exit posts a quit message to this thread's queue: taken off here, it
        // cannot end the modal loops of later tests.
        Application.DoEvents();
    }

    [UiFact]
    public void AutoStartWritesAndRemovesTheRunValueWithTheTrayFlag()
    {
        AutoStart.SetEnabled(true);
        Assert.True(AutoStart.IsEnabled());
        using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            Assert.EndsWith(Program.TrayFlag, (string)key!.GetValue("Welmetia")!);
        AutoStart.SetEnabled(false);
        Assert.False(AutoStart.IsEnabled());
    }

    [UiFact]
    public void SecondStartHandsItsToolToTheFirstInstance()
    {
        var got = new TaskCompletionSource<string?>();
        // TrySetResult lets repeated ShowRequested events pass without throwing; the handler is
        // detached in finally because the event is static.
        Action<string?> handler = t => got.TrySetResult(t);
        SingleInstance.ShowRequested += handler;
        try
        {
            Assert.True(SingleInstance.StartListening());
            Assert.True(SingleInstance.TryHandOff("vault"));
            Assert.True(got.Task.Wait(5000));
            Assert.Equal("vault", got.Task.Result);
        }
        finally { SingleInstance.ShowRequested -= handler; }
    }

    [UiFact]
    public void HotkeyCaptureRejectsShiftOnlyAndStoresAValidCombination()
    {
        using var form = new SettingsForm();
        form.Show();
        var def = GlobalHotkeys.All.First(d => d.Customizable);
        FormDriver.Call(form, "StartCapture", def);
        var status = FormDriver.Get<Label>(form, "_hotkeyStatus");
        var msg = new Message();
        // ProcessCmdKey takes the message by ref, so the arguments go in an object array that
        // reflection can write back into.
        object[] args = [msg, Keys.Shift | Keys.K];
        FormDriver.Call(form, "ProcessCmdKey", args);
        // Shift with a letter alone is refused with a status message, and nothing is stored.
        Assert.StartsWith("Birleşimde Win, Ctrl ya da Alt olmalı", status.Text);

        args = [msg, Keys.Control | Keys.Shift | Keys.K];
        FormDriver.Call(form, "ProcessCmdKey", args);
        Assert.Equal("Ctrl+Shift+K", AppPrefs.Load().HotkeyOverrides[def.Id.ToString()]);
    }
}
