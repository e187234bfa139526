/*
 * Drives the screenshot flow end to end: RegionSelector drags, the AnnotateForm editor's tools,
 * keys and save prompt, CaptureGate, and the ScreenshotForm card. PickRegion and QuickRegion run
 * modal loops that block the test, so OnSelector queues its action on a WinForms timer that fires
 * inside that loop. Mouse and key events go straight to the forms' handlers through FormDriver.
 * Saved files are found by listing the pictures folder before and after a save.
 */
using System.Reflection;

namespace Welmetia.Tests;

[Collection("Tool forms")]
public class ScreenshotTests
{
    /// <summary>Runs act on the region selector once its modal loop shows it.</summary>
    private static void OnSelector(Action<RegionSelector> act)
    {
        // The timer polls every 100 ms until a visible selector exists, then stops and disposes
        // itself before acting, so act runs only once.
        var t = new System.Windows.Forms.Timer { Interval = 100 };
        t.Tick += (_, _) =>
        {
            if (Application.OpenForms.OfType<RegionSelector>().FirstOrDefault(f => f.Visible && !f.InvokeRequired) is not { } s) return;
            t.Stop();
            t.Dispose();
            act(s);
        };
        t.Start();
    }

    private static AnnotateForm Editor(int w, int h)
    {
        var img = new Bitmap(w, h);
        // A plain white image makes any drawn mark show up as a non-white pixel.
        using (var g = Graphics.FromImage(img)) g.Clear(Color.White);
        AnnotateForm.Present(img);
        return Application.OpenForms.OfType<AnnotateForm>().Single();
    }

    private static void Pill(AnnotateForm ed, string glyph) =>
        ed.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<PillButton>()).First(b => b.Glyph == glyph).PerformClick();

    /// <summary>Drags on the canvas between two image points (the small test images show at zoom 1).</summary>
    private static void Drag(AnnotateForm ed, Point a, Point b)
    {
        var canvas = ed.Controls.OfType<AnnotCanvas>().Single();
        // The image sits centred in the canvas; for example, a 400-wide canvas with a 300-wide
        // image gives off.X = 50.
        var off = new Point((canvas.Width - ed.Composite.Width) / 2, (canvas.Height - ed.Composite.Height) / 2);
        FormDriver.Call(canvas, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, a.X + off.X, a.Y + off.Y, 0));
        FormDriver.Call(canvas, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, b.X + off.X, b.Y + off.Y, 0));
        FormDriver.Call(canvas, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, b.X + off.X, b.Y + off.Y, 0));
    }

    private static void Key(Form f, Keys k) => FormDriver.Call(f, "OnKeyDown", new KeyEventArgs(k));

    [UiFact]
    public void PickRegionCropsTheDragInScreenCoordinates()
    {
        using var red = new Form { FormBorderStyle = FormBorderStyle.None, BackColor = Color.Red, StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(100, 100, 200, 150) };
        red.Show();
        // Pumps for half a second so the red window is painted before the selector captures the
        // screen.
        FormDriver.Until(() => false, 500);
        var origin = SystemInformation.VirtualScreen.Location;
        OnSelector(s =>
        {
            // Selector points are relative to the virtual screen's origin, so that origin is
            // subtracted from each screen point.
            FormDriver.Call(s, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 120 - origin.X, 110 - origin.Y, 0));
            FormDriver.Call(s, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 170 - origin.X, 150 - origin.Y, 0));
            FormDriver.Call(s, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 170 - origin.X, 150 - origin.Y, 0));
        });
        var pick = ScreenPick.PickRegion();
        Assert.NotNull(pick);
        using var shot = pick.Value.Shot;
        // Dragging from (120,110) to (170,150) gives a 50×40 rectangle in screen coordinates,
        // wholly inside the red window; (25,20) is its middle.
        Assert.Equal(new Rectangle(120, 110, 50, 40), pick.Value.Rectangle);
        Assert.Equal(new Size(50, 40), shot.Size);
        Assert.Equal(Color.Red.ToArgb(), shot.GetPixel(25, 20).ToArgb());
    }

    [UiFact]
    public void EditorBoxAsksBeforeClosingAndSavesAChangedPng()
    {
        var ed = Editor(300, 200);
        Pill(ed, "\uE739");   // Kutu
        Drag(ed, new Point(50, 50), new Point(150, 110));
        // Answering No to the close prompt keeps the editor open.
        using (FormDriver.Answer(DialogResult.No)) ed.Close();
        Assert.False(ed.IsDisposed);   // declined: the unsaved box stays

        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Welmetia Ekran Görüntüleri");
        var before = Directory.Exists(folder) ? Directory.GetFiles(folder) : Array.Empty<string>();
        Pill(ed, "\uE74E");   // Kaydet
        string saved = Directory.GetFiles(folder).Except(before).Single();
        Assert.Matches(@"ekran-\d{8}-\d{6}(-\d+)?\.png$", saved);   // -1 when another save shared the second
        using (var png = new Bitmap(saved))
        {
            // (50,80) lies on the left edge of the box drawn from (50,50) to (150,110); (200,150)
            // lies outside it.
            Assert.NotEqual(Color.White.ToArgb(), png.GetPixel(50, 80).ToArgb());
            Assert.Equal(Color.White.ToArgb(), png.GetPixel(200, 150).ToArgb());
        }
        ed.Close();   // saved: closes without asking
        Assert.True(ed.IsDisposed);
    }

    [UiFact]
    public void CropUndoRedoAndCtrlCThroughTheKeyboard()
    {
        var ed = Editor(300, 200);
        Pill(ed, "\uE7A8");   // Kırp
        Drag(ed, new Point(10, 10), new Point(109, 59));
        // The crop includes both end points: 109 − 10 + 1 = 100 and 59 − 10 + 1 = 50.
        Assert.Equal(new Size(100, 50), ed.Composite.Size);
        Key(ed, Keys.Control | Keys.Z);
        Assert.Equal(new Size(300, 200), ed.Composite.Size);
        Key(ed, Keys.Control | Keys.Y);
        Assert.Equal(new Size(100, 50), ed.Composite.Size);
        Assert.Contains("100 × 50", ed.Text);

        // After a text box ends (Enter or Esc) the keys come back to the window.
        var canvas = ed.Controls.OfType<AnnotCanvas>().Single();
        Pill(ed, "\uE8D2");   // Yazı
        foreach (var key in new[] { Keys.Enter, Keys.Escape })
        {
            // A zero-length drag places a text box at (20,20).
            Drag(ed, new Point(20, 20), new Point(20, 20));
            var box = canvas.Controls.OfType<TextBox>().Single();
            box.Text = "Hi";
            FormDriver.Raise(box, "OnKeyDown", new KeyEventArgs(key));
            Assert.True(canvas.Focused);
        }

        // Text goes on the clipboard first, so finding an image afterwards shows that Ctrl+C
        // replaced it.
        Assert.True(ClipboardSafe.TrySetText("metin", out _));
        Key(ed, Keys.Control | Keys.C);
        Assert.True(Clipboard.ContainsImage());
        ed.Close();   // copied counts as delivered
        Assert.True(ed.IsDisposed);
    }

    [UiFact]
    public void EscInTheSelectorOpensNothingAndBringsTheEditorBack()
    {
        var ed = Editor(120, 80);
        bool hidden = false;
        // Records whether the editor was hidden while the selector showed, then cancels with Esc.
        OnSelector(s => { hidden = !ed.Visible; FormDriver.Call(s, "OnKeyDown", new KeyEventArgs(Keys.Escape)); });
        ScreenshotForm.QuickRegion();
        Assert.True(hidden);
        Assert.True(ed.Visible);
        Assert.Same(ed, Application.OpenForms.OfType<AnnotateForm>().Single());
        Assert.Equal(new Size(120, 80), ed.Composite.Size);
        // Cancelling must release the capture gate.
        Assert.False(CaptureGate.Busy);
        ed.Close();
    }

    [UiFact]
    public void GateRefusesASecondPick()
    {
        Assert.True(CaptureGate.TryEnter());
        try
        {
            Assert.False(CaptureGate.TryEnter());
            ScreenshotForm.QuickRegion();   // returns at once instead of opening a second selector
            Assert.Empty(Application.OpenForms.OfType<RegionSelector>());
        }
        finally { CaptureGate.Exit(); }
        // Once released, the gate can be taken again.
        Assert.True(CaptureGate.TryEnter());
        CaptureGate.Exit();
    }

    [UiFact]
    public void CardFullScreenOpensTheEditorAndWindowTakesItsFailurePath()
    {
        using var card = new ScreenshotForm();
        card.Show();
        var buttons = card.Controls.OfType<PillButton>().ToDictionary(b => b.Text);
        var status = FormDriver.Get<Label>(card, "_status");
        FormDriver.Click(buttons["Pencere"]);
        // Choosing a window fails here; the card shows the reason in _status and comes back into
        // view.
        Assert.True(FormDriver.Until(() => status.Text.StartsWith("Pencere seçilemedi") && card.Visible));

        FormDriver.Click(buttons["Tam ekran"]);
        Assert.True(FormDriver.Until(() => Application.OpenForms.OfType<AnnotateForm>().Any()));
        var ed = Application.OpenForms.OfType<AnnotateForm>().Single();
        // The full-screen shot covers the whole virtual screen across all monitors.
        Assert.Equal(SystemInformation.VirtualScreen.Size, ed.Composite.Size);
        Assert.False(card.Visible);   // the editor took the card's place
        ed.Close();
    }
}
