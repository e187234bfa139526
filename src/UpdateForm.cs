namespace Welmetia;

// PLACEHOLDER: declared with the members its callers use; its issue gives it its behaviour. (issue 20)
internal sealed class UpdateForm : Form
{
    public UpdateForm(UpdateInfo info, bool autoShown, string? remoteWarning) { }
    public string? InstallerPath { get; private set; }
}
