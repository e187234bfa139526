namespace Welmetia;

public sealed partial class AnnotateForm
{
    // PLACEHOLDER (issue 3): the constructor that builds the editor.
    private AnnotateForm(Bitmap image) { }
}
