/*
 * Tests ScreenAnnotate's draw and zoom overlays by calling the form's non-public key and mouse
 * handlers through reflection. Ended is a static event, so each test subscribes a counter and
 * unsubscribes in finally, then closes any overlay left open. A capture held in CaptureGate makes
 * StartDraw refuse to start.
 */
using System.Reflection;

namespace Welmetia.Tests;

public class ScreenAnnotateTests
{
    private static void Raise(Form f, string handler, EventArgs e) =>
        f.GetType().GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(f, [e]);

    private static void Key(Form f, Keys k) => Raise(f, "OnKeyDown", new KeyEventArgs(k));

    private static void Mouse(Form f, string handler, int x, int y, int delta = 0) =>
        Raise(f, handler, new MouseEventArgs(MouseButtons.Left, 1, x, y, delta));

    /// <summary>Saves with Ctrl+S and returns the colour of the saved PNG at (x, y).</summary>
    private static Color SavedPixel(Form f, int x, int y)
    {
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Welmetia Ekran Görüntüleri");
        // Listing the folder before saving lets Assert.Single pick out exactly the one file Ctrl+S
        // wrote; a missing folder counts as empty.
        var before = Directory.Exists(folder) ? Directory.GetFiles(folder) : [];
        Key(f, Keys.Control | Keys.S);
        using var png = new Bitmap(Assert.Single(Directory.GetFiles(folder).Except(before)));
        return png.GetPixel(x, y);
    }

    [UiFact]
    public void DrawSessionSavesTheStrokeAndEscEndsIt()
    {
        int ended = 0;
        Action onEnded = () => ended++;
        ScreenAnnotate.Ended += onEnded;
        try
        {
            Assert.True(ScreenAnnotate.StartDraw());
            var f = ScreenAnnotate.Current!;
            Key(f, Keys.G);
            // The stroke runs from (100,100) through (200,100) to (300,100), so pixel (200,100)
            // lies on it.
            Mouse(f, "OnMouseDown", 100, 100);
            Mouse(f, "OnMouseMove", 200, 100);
            Mouse(f, "OnMouseUp", 300, 100);
            // Undo then redo must bring the stroke back, so the saved pixel still has the stroke
            // colour.
            Key(f, Keys.Control | Keys.Z);
            Key(f, Keys.Control | Keys.Y);
            Assert.Equal(Color.FromArgb(34, 197, 94).ToArgb(), SavedPixel(f, 200, 100).ToArgb());
            Key(f, Keys.E);
            Key(f, Keys.Control | Keys.W);
            Assert.Equal(Color.White.ToArgb(), SavedPixel(f, 200, 100).ToArgb());
            Key(f, Keys.Escape);
            Assert.False(ScreenAnnotate.IsActive);
            Assert.Equal(1, ended);
        }
        finally { ScreenAnnotate.Ended -= onEnded; ScreenAnnotate.Current?.Close(); }
    }

    [UiFact]
    public void ZoomStaysBetweenOneAndAQuarterAndEight()
    {
        Assert.True(ScreenAnnotate.StartZoom());
        var f = ScreenAnnotate.Current!;
        try
        {
            // Ten wheel notches up go past the ceiling, so Zoom stops at 8; ten Down presses go
            // past the floor, so it stops at 1.25.
            for (int i = 0; i < 10; i++) Mouse(f, "OnMouseWheel", 50, 50, 120);
            Assert.Equal(8f, f.Zoom);
            for (int i = 0; i < 10; i++) Key(f, Keys.Down);
            Assert.Equal(1.25f, f.Zoom);
        }
        finally { f.Close(); }
    }

    [UiFact]
    public void ToggleOpensThenClosesAndABusyCaptureRefusesTheStart()
    {
        int ended = 0;
        Action onEnded = () => ended++;
        ScreenAnnotate.Ended += onEnded;
        try
        {
            ScreenAnnotate.ToggleDraw();
            Assert.True(ScreenAnnotate.IsActive);
            ScreenAnnotate.ToggleDraw();
            Assert.False(ScreenAnnotate.IsActive);
            Assert.Equal(1, ended);

            // While the gate is held, StartDraw returns false and opens nothing. Exit runs in
            // finally, so a failed assert does not leave the gate taken for later tests.
            Assert.True(CaptureGate.TryEnter());
            try { Assert.False(ScreenAnnotate.StartDraw()); }
            finally { CaptureGate.Exit(); }
            Assert.False(ScreenAnnotate.IsActive);
        }
        finally { ScreenAnnotate.Ended -= onEnded; ScreenAnnotate.Current?.Close(); }
    }
}
