namespace Welmetia;

// PLACEHOLDER: declared with the members its callers use; its issue gives it its behaviour. (issue 15)
internal sealed class HashPassForm : Form
{
    public static readonly Color AccentCyan = Color.FromArgb(6, 182, 212);

    public HashPassForm() { }
    public HashPassForm(string file) : this() => HashFile(file);
    public void HashFile(string path) { }
}
