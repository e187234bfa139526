/*
 * Plants a Run entry under a unique name that points at a file which does not exist. It then
 * checks that the startup manager flags the entry as missing, toggles it through its
 * StartupApproved value and removes it along with other missing entries.
 */
using Microsoft.Win32;

namespace Welmetia.Tests;

[Collection("Tool forms")]
public class StartupManagerTests
{
    private const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Approved = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";

    [UiFact]
    public void MissingRunEntryIsFlaggedTogglesAndIsRemoved()
    {
        string name = "WelmetiaTest" + Guid.NewGuid().ToString("N");
        using (var run = Registry.CurrentUser.CreateSubKey(Run)) run.SetValue(name, "\"" + Path.Combine(Path.GetTempPath(), "yok", "eski.exe") + "\" --tray");
        using var f = new StartupManagerForm();
        f.Show();
        FormDriver.Call(f, "Reload");
        var list = FormDriver.Get<ListBox>(f, "_list");
        var entry = list.Items.Cast<StartupManagerForm.Entry>().Single(e => e.Name == name);
        Assert.True(entry.Missing);
        Assert.Contains("(dosya yok)", entry.Display);

        FormDriver.Call(f, "Toggle", entry);
        // After disabling, the test expects the first byte of the StartupApproved value to be 3;
        // enabling again writes 2.
        using (var k = Registry.CurrentUser.OpenSubKey(Approved)) Assert.Equal(3, ((byte[])k!.GetValue(name)!)[0]);
        Assert.False(entry.Enabled);
        FormDriver.Call(f, "Toggle", entry);
        using (var k = Registry.CurrentUser.OpenSubKey(Approved)) Assert.Equal(2, ((byte[])k!.GetValue(name)!)[0]);

        // The removal runs with FormDriver.Answer set to Yes for this scope.
        using (FormDriver.Answer(DialogResult.Yes)) FormDriver.Get<PillButton>(f, "_removeMissing").PerformClick();
        using (var run = Registry.CurrentUser.OpenSubKey(Run)) Assert.Null(run?.GetValue(name));
        Assert.DoesNotContain(list.Items.Cast<StartupManagerForm.Entry>(), e => e.Name == name);
    }
}
