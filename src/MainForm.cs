namespace Welmetia;

// PLACEHOLDER: declared with the members its callers use; its issue gives it its behaviour. (issue 19)
internal sealed class MainForm : Form
{
    public MainForm(bool openHidden, bool fromTray) { }
    public void ShowFromTray() => Show();
    public void PrepareExit() { }
    public void ShutdownForUpdate() { }
    public static List<(string Id, string Name)> SavedDevices() => new();
    public Task QuickConnectAsync(string id) => Task.CompletedTask;
}
