namespace Welmetia;

// PLACEHOLDER: declared with the members its callers use; its issue gives it its behaviour. (issue 4)
internal sealed class RecordingMiniBar : Form
{
    public event Action? PauseClicked;
    public event Action? StopClicked;
    public void UpdateState(TimeSpan elapsed, bool paused) { }
}
