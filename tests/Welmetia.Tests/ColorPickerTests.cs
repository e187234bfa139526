using System.Reflection;

namespace Welmetia.Tests;

public class ColorPickerTests
{
    private static void Call(Control c, string method, params object[] args) =>
        c.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(c, args);

    private static MouseEventArgs At(int x, int y, MouseButtons b = MouseButtons.Left) => new(b, 1, x, y, 0);

    [UiFact]
    public void TextsOfKnownColours()
    {
        Assert.Equal("#FF0000", ColorPickerForm.Hex(Color.FromArgb(255, 0, 0)));
        Assert.Equal("rgb(255, 0, 0)", ColorPickerForm.Rgb(Color.FromArgb(255, 0, 0)));
        Assert.Equal("hsl(0, 100%, 50%)", ColorPickerForm.Hsl(Color.FromArgb(255, 0, 0)));
        Assert.Equal("hsl(220, 60%, 50%)", ColorPickerForm.Hsl(Color.FromArgb(0x33, 0x66, 0xCC)));
    }

    [UiFact]
    public void ClickPicksThePixelAfterAnArrowNudge()
    {
        using var shot = new Bitmap(40, 40);
        using (var g = Graphics.FromImage(shot)) g.Clear(Color.Blue);
        shot.SetPixel(11, 10, Color.Red);
        using var overlay = new ColorPickOverlay(shot);
        Call(overlay, "OnMouseMove", At(10, 10, MouseButtons.None));
        var msg = new Message();
        Call(overlay, "ProcessCmdKey", msg, Keys.Right);
        Call(overlay, "OnMouseDown", At(10, 10));
        Call(overlay, "OnMouseUp", At(10, 10));
        Assert.Equal(DialogResult.OK, overlay.DialogResult);
        Assert.Equal("#FF0000", ColorPickerForm.Hex(overlay.Picked));
    }

    [UiFact]
    public void DragMeasuresTheDistance()
    {
        using var shot = new Bitmap(400, 300);
        using var overlay = new ColorPickOverlay(shot);
        Call(overlay, "OnMouseMove", At(100, 100, MouseButtons.None));
        Call(overlay, "OnMouseDown", At(100, 100));
        Call(overlay, "OnMouseMove", At(300, 100));
        Call(overlay, "OnMouseUp", At(300, 100));
        Assert.Equal("200 px  (200 × 0)", overlay.Measurement);
        Assert.NotEqual(DialogResult.OK, overlay.DialogResult);
    }
}
