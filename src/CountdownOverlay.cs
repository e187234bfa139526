namespace Welmetia;

// PLACEHOLDER: declared with the members its callers use; its issue gives it its behaviour. (issue 4)
internal sealed class CountdownOverlay : Form
{
    public CountdownOverlay(Rectangle area) { }
    public int Number { set { } }
}
