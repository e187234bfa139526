/*
 * Drives every tab of PdfToolsForm end to end on one UI thread, with Modal answering the file,
 * folder, message and password windows that each button opens. Modal installs its own
 * synchronization context and a 200 ms timer. Each tick finds the newest new modal window and, on
 * the second tick that sees it, hands it to the next queued answer. Until pumps Windows messages
 * and posted continuations until every answer is spent and the condition holds. Each test PDF page
 * gets its own width, so reading the widths back identifies the pages after a merge, split or
 * edit.
 */
using System.Diagnostics;
using System.Reflection;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Welmetia.Tests;

/// <summary>
/// Answers, in order, the modal windows a form opens on this thread (Mono's file and folder
/// dialogs, MessageBox, DarkPrompt) and pumps messages until a condition holds.
/// </summary>
internal sealed class Modal : IDisposable
{
    /// <summary>
    /// Answers are used in the order they were queued, one per modal window.
    /// </summary>
    private readonly Queue<Action<Form>> _answers = new();
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 200 };
    private readonly SynchronizationContext? _oldContext = SynchronizationContext.Current;
    /// <summary>
    /// The window found on the previous tick. While it is non-null an answer is pending, which
    /// keeps Until waiting.
    /// </summary>
    private Form? _seen;
    // A window left open by an earlier test is never taken for this test's dialog.
    private readonly HashSet<Form> _before = [.. Application.OpenForms.Cast<Form>()];
    /// <summary>
    /// The error from an answer that threw or from an unexpected window. It is stored on the timer
    /// tick and rethrown by Until in the test's own flow.
    /// </summary>
    private string? _fault;
    /// <summary>
    /// The texts of MessageBoxes and DarkPrompts seen so far, oldest first. They also go into
    /// timeout and fault messages.
    /// </summary>
    public readonly List<string> Messages = [];

    // Mono's WindowsFormsSynchronizationContext posts to the thread that first used it, so the
    // awaits of the forms under test come back through this queue, which Until runs here.
    private sealed class Pump : SynchronizationContext
    {
        public readonly System.Collections.Concurrent.ConcurrentQueue<(SendOrPostCallback, object?)> Queue = new();
        /// <summary>
        /// Only Post is overridden. Send keeps the base behaviour, which runs the callback at once.
        /// </summary>
        public override void Post(SendOrPostCallback d, object? state) => Queue.Enqueue((d, state));
    }

    private readonly Pump _pump = new();

    public Modal()
    {
        // Set in the constructor, so a Modal must exist before clicking any button whose handler
        // awaits. Dispose restores the previous context.
        SynchronizationContext.SetSynchronizationContext(_pump);
        _timer.Tick += (_, _) =>
        {
            // Takes the last-opened modal window on this thread that was not already open when
            // this Modal was made.
            var m = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible && !f.InvokeRequired && !_before.Contains(f));
            // Answered on the second look, once Mono's file dialog has filled its view.
            if (m == null || m != _seen) { _seen = m; return; }
            _seen = null;
            // Mono's MessageBox form keeps its text in a private field, which is read by
            // reflection so that tests can check it.
            if (m.GetType().Name == "MessageBoxForm") Messages.Add((string)Field(m, "msgbox_text"));
            try
            {
                // An unexpected window is cancelled so that it closes, and the stored fault then
                // stops Until.
                if (_answers.Count == 0) throw new InvalidOperationException("unexpected window: " + m.Text);
                _answers.Dequeue()(m);
            }
            catch (Exception ex) { _fault = ex.Message + " " + string.Join(" | ", Messages); m.DialogResult = DialogResult.Cancel; }
        };
        _timer.Start();
    }

    public Modal File(string path) => Then(m =>
    {
        // Types the path into the editable combo box of Mono's file dialog, then presses the
        // dialog's accept button.
        All<ComboBox>(m).First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
        m.AcceptButton.PerformClick();
    });

    public Modal Folder(string path) => Then(m =>
    {
        ((FolderBrowserDialog)Field(m, "owner")).SelectedPath = path;
        // After setting the owning FolderBrowserDialog's selected path, the dialog is closed as
        // OK.
        m.DialogResult = DialogResult.OK;
    });

    /// <summary>A MessageBox (OK, Yes, No) or DarkPrompt button.</summary>
    public Modal Press(string text) => Then(m => All<Control>(m).OfType<IButtonControl>().First(b => ((Control)b).Text == text).PerformClick());

    /// <summary>A DarkPrompt; its message goes to Messages.</summary>
    public Modal Prompt(string text) => Then(m =>
    {
        // The prompt's first label is recorded as its message before the answer is typed.
        Messages.Add(All<Label>(m).First().Text);
        All<TextBox>(m).First().Text = text;
        All<PillButton>(m).First(b => b.Text == "Tamam").PerformClick();
    });

    /// <summary>
    /// Returns this so that answers chain. For example, File(src).Folder(outDir).Press("OK") queues
    /// three windows in that order.
    /// </summary>
    private Modal Then(Action<Form> answer) { _answers.Enqueue(answer); return this; }

    /// <summary>Pumps until every answer is used and done() holds.</summary>
    public void Until(Func<bool> done, int seconds = 60)
    {
        var sw = Stopwatch.StartNew();
        // Keeps looping while answers remain or a window sits between its first and second
        // sighting, so Until(() => true) still waits for the whole dialog sequence.
        while (_answers.Count > 0 || _seen != null || !done())
        {
            if (_fault != null) throw new InvalidOperationException(_fault);
            if (sw.Elapsed.TotalSeconds > seconds) throw new TimeoutException(string.Join(" | ", Messages));
            // DoEvents runs timer ticks and modal loops. Draining the queue afterwards runs
            // continuations posted to Pump, which completes the form's awaits on this thread.
            Application.DoEvents();
            while (_pump.Queue.TryDequeue(out var work)) work.Item1(work.Item2);
            Thread.Sleep(10);
        }
    }

    public void Dispose()
    {
        _timer.Stop();
        _timer.Dispose();
        // Restores the context this thread had when the Modal was created.
        SynchronizationContext.SetSynchronizationContext(_oldContext);
    }

    /// <summary>
    /// Walks all descendants depth-first, yielding each parent before its children.
    /// </summary>
    public static IEnumerable<T> All<T>(Control root) where T : Control
    {
        foreach (Control c in root.Controls)
        {
            if (c is T t) yield return t;
            foreach (var inner in All<T>(c)) yield return inner;
        }
    }

    public static PillButton Button(Control root, string text) => All<PillButton>(root).First(c => c.Text == text);

    /// <summary>
    /// Reads a private instance field by name, and throws if no such field exists.
    /// </summary>
    public static object Field(object o, string name)
        => o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(o)!;

    /// <summary>
    /// Creates a new empty directory under the temp path, unique for each call because of the GUID.
    /// </summary>
    public static string Dir()
    {
        var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}

/// <summary>
/// PdfToolsTests and OcrTests share this collection, so their forms never run on two threads at
/// once.
/// </summary>
[CollectionDefinition("WinForms")]
public class WinFormsCollection;

// Forms of one thread at a time: Mono's WinForms is unsteady with several UI threads.
[Collection("WinForms")]
public class PdfToolsTests
{
    // Each page's width tells the pages apart after merging, splitting and editing.
    private static string MakePdf(string path, params int[] widths)
    {
        using var doc = new PdfDocument();
        foreach (var w in widths)
        {
            var page = doc.AddPage();
            // The height is fixed at 500 points, so only the width varies from page to page.
            page.Width = XUnit.FromPoint(w);
            page.Height = XUnit.FromPoint(500);
        }
        doc.Save(path);
        return path;
    }

    private static int[] Widths(string path, string? password = null)
    {
        // Import mode opens the file for copying pages. The password overload opens an encrypted
        // file.
        using var doc = password == null ? PdfReader.Open(path, PdfDocumentOpenMode.Import) : PdfReader.Open(path, password, PdfDocumentOpenMode.Import);
        // Widths are rounded to whole points so that they compare equal to the ints passed to
        // MakePdf.
        return doc.Pages.Cast<PdfPage>().Select(p => (int)Math.Round(p.Width.Point)).ToArray();
    }

    private static (PdfToolsForm Form, RoundedPanel Page) Open(int tab)
    {
        var form = new PdfToolsForm();
        form.Show();
        var tabs = (DarkTabs)Modal.Field(form, "_tabs");
        tabs.Select(tab);
        // The visible RoundedPanel placed directly on the form, last in control order, is taken as
        // the selected tab's page.
        return (form, Modal.All<RoundedPanel>(form).Where(p => p.Visible && p.Parent == form).Last());
    }

    [UiFact]
    public void MergeKeepsListOrderAfterMovingUp()
    {
        var dir = Modal.Dir();
        var (form, page) = Open(0);
        // Queued before the click: the save dialog gets the output path, then the confirmation
        // MessageBox is answered with OK.
        using var modal = new Modal().File(Path.Combine(dir, "birlesik.pdf")).Press("OK");
        var drop = Modal.All<FileDropList>(page).Single();
        drop.AddFiles([MakePdf(Path.Combine(dir, "a.pdf"), 301, 302, 303), MakePdf(Path.Combine(dir, "b.pdf"), 401, 402)]);
        // Selecting b.pdf and moving it up puts its pages, 401 and 402, ahead of a.pdf's three.
        drop.List.SelectedIndex = 1;
        Modal.Button(page, "Yukarı").PerformClick();
        Modal.Button(page, "Birleştir ve kaydet…").PerformClick();
        modal.Until(() => true);
        Assert.Equal([401, 402, 301, 302, 303], Widths(Path.Combine(dir, "birlesik.pdf")));
        form.Close();
    }

    [UiFact]
    public void SplitNamesEachPageAndRange()
    {
        var dir = Modal.Dir();
        var src = MakePdf(Path.Combine(dir, "bes.pdf"), 301, 302, 303, 304, 305);
        var outDir = Directory.CreateDirectory(Path.Combine(dir, "cikti")).FullName;
        var (form, page) = Open(1);
        // Answers the open-PDF dialog, the folder choice and the OK message, in that order, for
        // the first split.
        using var modal = new Modal().File(src).Folder(outDir).Press("OK");
        Modal.Button(page, "PDF seç…").PerformClick();
        Modal.Button(page, "Böl…").PerformClick();
        modal.Until(() => true);
        // The default mode writes one file per page, named after the source with _sayfa and the
        // page number.
        for (var i = 1; i <= 5; i++)
            Assert.Equal([300 + i], Widths(Path.Combine(outDir, $"bes_sayfa{i}.pdf")));

        // The second mode splits by range. The box still holding 1-1 is the range field, set here
        // to pages 2 to 3.
        Modal.All<DarkCombo>(page).Single().SelectedIndex = 1;
        Modal.All<TextBox>(page).Single(t => t.Text == "1-1").Text = "2-3";
        // The same Modal is reused, with new answers queued for the second split's folder and
        // message. The source PDF stays selected.
        modal.Folder(outDir).Press("OK");
        Modal.Button(page, "Böl…").PerformClick();
        modal.Until(() => true);
        Assert.Equal([302, 303], Widths(Path.Combine(outDir, "bes_sayfa2-3.pdf")));
        form.Close();
    }

    [UiFact]
    public void ImagesToPdfMakesOnePagePerImageInBothSizes()
    {
        var dir = Modal.Dir();
        var imgDir = Modal.Dir();
        var wide = Path.Combine(imgDir, "yatay.png");
        var tall = Path.Combine(imgDir, "dikey.jpg");
        // At 72 dpi one pixel is one point, so a page sized to the image is 400 or 150 points
        // wide.
        using (var b = new Bitmap(400, 200)) { b.SetResolution(72, 72); b.Save(wide, System.Drawing.Imaging.ImageFormat.Png); }
        using (var b = new Bitmap(150, 300)) { b.SetResolution(72, 72); b.Save(tall, System.Drawing.Imaging.ImageFormat.Jpeg); }
        var (form, page) = Open(2);
        using var modal = new Modal().File(Path.Combine(dir, "a4.pdf")).Press("OK");
        Modal.All<FileDropList>(page).Single().AddFiles([wide, tall]);
        var make = Modal.Button(page, "PDF olarak kaydet…");
        make.PerformClick();
        modal.Until(() => true);
        // Index 1 switches from A4 to image-sized pages before the second save.
        Modal.All<DarkCombo>(page).Single().SelectedIndex = 1;
        modal.File(Path.Combine(dir, "boyut.pdf")).Press("OK");
        make.PerformClick();
        modal.Until(() => true);
        // The A4 pages give the wide image a landscape page 842 points wide and the tall image a
        // portrait page 595 wide.
        Assert.Equal([842, 595], Widths(Path.Combine(dir, "a4.pdf")));
        Assert.Equal([400, 150], Widths(Path.Combine(dir, "boyut.pdf")));
        form.Close();
    }

    [UiFact]
    public void PageEditShowsThumbnailsAndSavesRotationMoveAndDeletion()
    {
        var dir = Modal.Dir();
        var src = MakePdf(Path.Combine(dir, "bes.pdf"), 301, 302, 303, 304, 305);
        var (form, page) = Open(3);
        using var modal = new Modal().File(src);
        Modal.Button(page, "PDF aç…").PerformClick();
        // PageGrid and its members are reached by reflection, because the test only sees the grid
        // as a Panel.
        var grid = Modal.All<Panel>(page).Single(c => c.GetType().Name == "PageGrid");
        var items = (System.Collections.IList)grid.GetType().GetProperty("Items")!.GetValue(grid)!;
        Bitmap? Thumb(int i) => (Bitmap?)items[i]!.GetType().GetField("Thumb")!.GetValue(items[i]);
        // Waits for all five items and for the first thumbnail, since thumbnails can arrive after
        // the items.
        modal.Until(() => items.Count == 5 && Thumb(0) != null);
        Assert.Equal(120, Thumb(0)!.Width);

        void Select(int i) => grid.GetType().GetMethod("SelectSingle")!.Invoke(grid, [i]);
        // Rotating page 2 right, moving page 4 one place forward and deleting page 5 gives 301,
        // 302, 304, 303, with only the second page turned 90 degrees.
        Select(1);
        Modal.Button(page, "Sağa").PerformClick();
        Select(3);
        Modal.Button(page, "Öne").PerformClick();
        Select(4);
        Modal.Button(page, "Sil").PerformClick();
        modal.File(Path.Combine(dir, "duzen.pdf")).Press("OK");
        Modal.Button(page, "Yeni PDF olarak kaydet…").PerformClick();
        modal.Until(() => true);
        using var doc = PdfReader.Open(Path.Combine(dir, "duzen.pdf"), PdfDocumentOpenMode.Import);
        Assert.Equal([301, 302, 304, 303], doc.Pages.Cast<PdfPage>().Select(p => (int)Math.Round(p.Width.Point)));
        Assert.Equal([0, 90, 0, 0], doc.Pages.Cast<PdfPage>().Select(p => p.Rotate));
        form.Close();
    }

    [UiFact]
    public void PasswordAddThenRemoveReportsWrongPassword()
    {
        var dir = Modal.Dir();
        var src = MakePdf(Path.Combine(dir, "belge.pdf"), 301, 302);
        var (form, page) = Open(4);
        // The first two answers serve the open and save dialogs for adding a password, followed by
        // the OK message.
        using var modal = new Modal().File(src).File(Path.Combine(dir, "belge_parolali.pdf")).Press("OK");
        var fileBtn = Modal.Button(page, "PDF seç…");
        fileBtn.PerformClick();
        var boxes = Modal.All<TextBox>(page).Where(t => t.UseSystemPasswordChar).ToList();
        // The password and its confirmation get the same text.
        boxes[0].Text = boxes[1].Text = "gizli1";
        Modal.Button(page, "Parola koy ve kaydet…").PerformClick();
        modal.Until(() => true);
        var locked = Path.Combine(dir, "belge_parolali.pdf");
        // Opening the file without the password must now fail.
        Assert.ThrowsAny<Exception>(() => PdfReader.Open(locked, PdfDocumentOpenMode.Import));
        Assert.Equal([301, 302], Widths(locked, "gizli1"));

        // To remove the password: open the locked file, choose the output, give a wrong password,
        // give the right one when asked again, then press OK.
        modal.File(locked).File(Path.Combine(dir, "belge_parolasiz.pdf")).Prompt("yanlis").Prompt("gizli1").Press("OK");
        fileBtn.PerformClick();
        Modal.Button(page, "Parolayı kaldır…").PerformClick();
        modal.Until(() => true);
        Assert.Equal([301, 302], Widths(Path.Combine(dir, "belge_parolasiz.pdf")));
        // The password prompt appeared twice, once for each attempt.
        Assert.Equal(2, modal.Messages.Count(m => m.EndsWith("\"belge_parolali.pdf\" parola korumalı. Parolayı girin:")));
        form.Close();
    }

    [UiFact]
    public void ExtractImagesWritesTheJpegAsIsAndThePngAsPng()
    {
        var dir = Modal.Dir();
        var imgDir = Modal.Dir();
        var outDir = Modal.Dir();
        var jpeg = Path.Combine(imgDir, "foto.jpg");
        var png = Path.Combine(imgDir, "cizim.png");
        using (var b = new Bitmap(64, 48)) { using (var g = Graphics.FromImage(b)) g.Clear(Color.Orange); b.Save(jpeg, System.Drawing.Imaging.ImageFormat.Jpeg); }
        using (var b = new Bitmap(40, 30)) { using (var g = Graphics.FromImage(b)) g.Clear(Color.SkyBlue); b.Save(png, System.Drawing.Imaging.ImageFormat.Png); }
        var pdf = Path.Combine(dir, "resimli.pdf");
        using (var doc = new PdfDocument())
        {
            foreach (var file in new[] { jpeg, png })
            {
                using var img = XImage.FromFile(file);
                using var gfx = XGraphics.FromPdfPage(doc.AddPage());
                gfx.DrawImage(img, 10, 10);
            }
            doc.Save(pdf);
        }
        var (form, page) = Open(4);
        // Opens the PDF, chooses the output folder, and answers No to the final question.
        using var modal = new Modal().File(pdf).Folder(outDir).Press("No");
        Modal.Button(page, "PDF seç ve resimleri çıkar…").PerformClick();
        modal.Until(() => true);
        // The JPEG comes out byte for byte. Names carry s, the page number, and a count running
        // across the document, so the second image on page 2 is _s2_2.
        Assert.Equal(File.ReadAllBytes(jpeg), File.ReadAllBytes(Path.Combine(outDir, "resimli_s1_1.jpg")));
        using var extracted = new Bitmap(Path.Combine(outDir, "resimli_s2_2.png"));
        Assert.Equal(new Size(40, 30), extracted.Size);
        // The last recorded message is the summary.
        Assert.StartsWith("2 resim kaydedildi.", modal.Messages.Last());
        form.Close();
    }
}
