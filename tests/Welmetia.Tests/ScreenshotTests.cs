using System.Reflection;

namespace Welmetia.Tests;

[Collection("Forms 3-12")]
public class ScreenshotTests
{
    /// <summary>Runs act on the region selector once its modal loop shows it.</summary>
    private static void OnSelector(Action<RegionSelector> act)
    {
        var t = new System.Windows.Forms.Timer { Interval = 100 };
        t.Tick += (_, _) =>
        {
            if (Application.OpenForms.OfType<RegionSelector>().FirstOrDefault(f => f.Visible && !f.InvokeRequired) is not { } s) return;
            t.Dispose();
            act(s);
        };
        t.Start();
    }

    private static AnnotateForm Editor(int w, int h)
    {
        var img = new Bitmap(w, h);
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
        var off = new Point((canvas.Width - ed.Composite.Width) / 2, (canvas.Height - ed.Composite.Height) / 2);
        FormDriver.Call(canvas, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, a.X + off.X, a.Y + off.Y, 0));
        FormDriver.Call(canvas, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, b.X + off.X, b.Y + off.Y, 0));
        FormDriver.Call(canvas, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, b.X + off.X, b.Y + off.Y, 0));
    }

    private static void Key(Form f, Keys k) => FormDriver.Call(f, "OnKeyDown", new KeyEventArgs(k));

    [Fact]
    public void PickRegionCropsTheDragInScreenCoordinates()
    {
        using var red = new Form { FormBorderStyle = FormBorderStyle.None, BackColor = Color.Red, StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(100, 100, 200, 150) };
        red.Show();
        FormDriver.Until(() => false, 500);
        var origin = SystemInformation.VirtualScreen.Location;
        OnSelector(s =>
        {
            FormDriver.Call(s, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 120 - origin.X, 110 - origin.Y, 0));
            FormDriver.Call(s, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 170 - origin.X, 150 - origin.Y, 0));
            FormDriver.Call(s, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 170 - origin.X, 150 - origin.Y, 0));
        });
        var pick = ScreenPick.PickRegion();
        Assert.NotNull(pick);
        using var shot = pick.Value.Shot;
        Assert.Equal(new Rectangle(120, 110, 50, 40), pick.Value.Rectangle);
        Assert.Equal(new Size(50, 40), shot.Size);
        Assert.Equal(Color.Red.ToArgb(), shot.GetPixel(25, 20).ToArgb());
    }

    [Fact]
    public void EditorBoxAsksBeforeClosingAndSavesAChangedPng()
    {
        var ed = Editor(300, 200);
        Pill(ed, "\uE739");   // Kutu
        Drag(ed, new Point(50, 50), new Point(150, 110));
        using (FormDriver.Answer(DialogResult.No)) ed.Close();
        Assert.False(ed.IsDisposed);   // declined: the unsaved box stays

        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Welmetia Ekran Görüntüleri");
        var before = Directory.Exists(folder) ? Directory.GetFiles(folder) : Array.Empty<string>();
        Pill(ed, "\uE74E");   // Kaydet
        string saved = Directory.GetFiles(folder).Except(before).Single();
        Assert.Matches(@"ekran-\d{8}-\d{6}\.png$", saved);
        using (var png = new Bitmap(saved))
        {
            Assert.NotEqual(Color.White.ToArgb(), png.GetPixel(50, 80).ToArgb());
            Assert.Equal(Color.White.ToArgb(), png.GetPixel(200, 150).ToArgb());
        }
        ed.Close();   // saved: closes without asking
        Assert.True(ed.IsDisposed);
    }

    [Fact]
    public void CropUndoRedoAndCtrlCThroughTheKeyboard()
    {
        var ed = Editor(300, 200);
        Pill(ed, "\uE7A8");   // Kırp
        Drag(ed, new Point(10, 10), new Point(109, 59));
        Assert.Equal(new Size(100, 50), ed.Composite.Size);
        Key(ed, Keys.Control | Keys.Z);
        Assert.Equal(new Size(300, 200), ed.Composite.Size);
        Key(ed, Keys.Control | Keys.Y);
        Assert.Equal(new Size(100, 50), ed.Composite.Size);
        Assert.Contains("100 × 50", ed.Text);

        Assert.True(ClipboardSafe.TrySetText("metin", out _));
        Key(ed, Keys.Control | Keys.C);
        Assert.True(Clipboard.ContainsImage());
        ed.Close();   // copied counts as delivered
        Assert.True(ed.IsDisposed);
    }

    [Fact]
    public void EscInTheSelectorOpensNothingAndBringsTheEditorBack()
    {
        var ed = Editor(120, 80);
        bool hidden = false;
        OnSelector(s => { hidden = !ed.Visible; FormDriver.Call(s, "OnKeyDown", new KeyEventArgs(Keys.Escape)); });
        ScreenshotForm.QuickRegion();
        Assert.True(hidden);
        Assert.True(ed.Visible);
        Assert.Same(ed, Application.OpenForms.OfType<AnnotateForm>().Single());
        Assert.Equal(new Size(120, 80), ed.Composite.Size);
        Assert.False(CaptureGate.Busy);
        ed.Close();
    }

    [Fact]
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
        Assert.True(CaptureGate.TryEnter());
        CaptureGate.Exit();
    }

    [Fact]
    public void CardFullScreenOpensTheEditorAndWindowTakesItsFailurePath()
    {
        using var card = new ScreenshotForm();
        card.Show();
        var buttons = card.Controls.OfType<PillButton>().ToDictionary(b => b.Text);
        var status = FormDriver.Get<Label>(card, "_status");
        FormDriver.Click(buttons["Pencere"]);
        Assert.True(FormDriver.Until(() => status.Text.StartsWith("Pencere seçilemedi") && card.Visible));

        FormDriver.Click(buttons["Tam ekran"]);
        Assert.True(FormDriver.Until(() => Application.OpenForms.OfType<AnnotateForm>().Any()));
        var ed = Application.OpenForms.OfType<AnnotateForm>().Single();
        Assert.Equal(SystemInformation.VirtualScreen.Size, ed.Composite.Size);
        Assert.False(card.Visible);   // the editor took the card's place
        ed.Close();
    }
}

/// <summary>Reaches the forms' own members the way the program's events do.</summary>
internal static class FormDriver
{
    private const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    public static T Get<T>(object o, string name)
    {
        for (var t = o.GetType(); t != null; t = t.BaseType)
        {
            if (t.GetField(name, All) is { } f) return (T)f.GetValue(o)!;
            if (t.GetProperty(name, All) is { } p) return (T)p.GetValue(o)!;
        }
        throw new MissingMemberException(o.GetType().Name, name);
    }

    public static object? Call(object target, string name, params object?[] args)
    {
        var type = target as Type ?? target.GetType();
        for (var t = type; t != null; t = t.BaseType)
            if (t.GetMethods(All).FirstOrDefault(m => m.Name == name && m.GetParameters().Length == args.Length) is { } m)
            {
                try { return m.Invoke(m.IsStatic ? null : target, args); }
                catch (TargetInvocationException e) { throw e.InnerException!; }
            }
        throw new MissingMethodException(type.Name, name);
    }

    /// <summary>Runs the awaits of async click handlers on the test thread (Mono's
    /// WindowsFormsSynchronizationContext posts to the first thread that used it).</summary>
    private sealed class PumpContext : SynchronizationContext
    {
        public readonly System.Collections.Concurrent.ConcurrentQueue<(SendOrPostCallback, object?)> Posted = new();
        public override void Post(SendOrPostCallback d, object? state) => Posted.Enqueue((d, state));
    }

    [ThreadStatic] private static PumpContext? _pump;

    /// <summary>Clicks b so that what its handler awaits comes back through Until.</summary>
    public static void Click(PillButton b)
    {
        var old = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(_pump ??= new PumpContext());
        try { b.PerformClick(); }
        finally { SynchronizationContext.SetSynchronizationContext(old); }
    }

    /// <summary>Pumps the message loop and the awaited work until cond holds or ms pass.</summary>
    public static bool Until(Func<bool> cond, int ms = 10000)
    {
        var end = DateTime.Now.AddMilliseconds(ms);
        while (DateTime.Now < end)
        {
            Application.DoEvents();
            while (_pump?.Posted.TryDequeue(out var p) == true) p.Item1(p.Item2);
            if (cond()) return true;
            Thread.Sleep(20);
        }
        return cond();
    }

    /// <summary>Answers every message box with r while the returned timer lives.</summary>
    public static IDisposable Answer(DialogResult r)
    {
        var t = new System.Windows.Forms.Timer { Interval = 100 };
        t.Tick += (_, _) =>
        {
            foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm" && !f.InvokeRequired).ToList())
                f.DialogResult = r;
        };
        t.Start();
        return t;
    }

    public static string TempDir() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "welmetia-test-" + Guid.NewGuid().ToString("N"))).FullName;
}
