namespace Welmetia;

// PLACEHOLDER: declared with the members its callers use; its issue gives it its behaviour. (issue 4)
internal sealed class RecordingFrame : Form
{
    public RecordingFrame(Rectangle area) { }
    public void SetArea(Rectangle area) { }
}
