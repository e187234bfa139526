/*
 * Builds a tabbed dark-themed window that merges PDFs, splits them by page or by range, turns
 * images into PDF pages, reorders, rotates and deletes pages on a thumbnail grid, adds or removes
 * an open password, and exports embedded images. Every long job goes through RunBusyAsync. It runs
 * the work on the thread pool, locks the window's controls and exposes one shared cancellation
 * token, so only one job runs at a time. Jobs that write one output file save it to a temporary
 * file beside the target and move it over the target only after a complete save. OpenPdf is the
 * single entry for reading source PDFs with PdfSharp; it asks for a password on the UI thread and
 * remembers it in _openedPassword, so the page editor's Windows-rendered thumbnails can reuse it.
 * The page editor keeps only a list of (original page index, added rotation) items and applies
 * them to a fresh document when saving.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Welmetia;

// PDF Araç Kutusu — birleştir / böl / resimden PDF / sayfa düzenle / parola ve resim çıkarma
public sealed class PdfToolsForm : Form
{
    /// <summary>
    /// True from the start of RunBusyAsync until its finally block. Every action handler returns
    /// early while it is set, and closing the form is refused.
    /// </summary>
    private bool _busy;
    private readonly DarkTabs _tabs = new();
    /// <summary>
    /// Lives directly on the form rather than on a tab page, so RunBusyAsync can leave it enabled
    /// while it disables every other top-level control.
    /// </summary>
    private readonly PillButton _cancelBtn = new() { Text = "İptal", Glyph = "\uE711", Danger = true, Visible = false };
    private CancellationTokenSource? _cts;   // etkin işlemin iptal belirteci (UI thread'den erişilir)
    /// <summary>
    /// Copied from the token in RunBusyAsync's finally block, which runs before the caller's catch
    /// block, so ShowFailure can tell a user cancellation from a real error.
    /// </summary>
    private bool _lastRunCancelled;
    private const string GlyphPages = "\uE8A9"; // "Sayfa düzenle" sekmesi
    private const string GlyphRotateLeft = "\uE7AD";
    private const string GlyphRotateRight = "\uE7AD";

    // OpenPdf'te kullanıcının girdiği son parola (dosya, parola); sayfa düzenleme önizlemesi
    // aynı belgeyi parolayı yeniden sormadan açmak için kullanır.
    private (string file, string password)? _openedPassword;

    /// <summary>
    /// All tabs share one content rectangle below the header. Their header buttons sit side by
    /// side, each starting 6 pixels after the previous one ends (20 + 128 + 6 = 154, 154 + 96 + 6 =
    /// 256, and so on up to 584 + 156 = 740, the right edge of the content).
    /// </summary>
    public PdfToolsForm()
    {
        DarkUi.PrepareForm(this, "Welmetia: PDF Araç Kutusu", new Size(760, 640));
        int headerBottom = DarkUi.AddHeader(this, "\uE8A5", DarkUi.Red, "Welmetia: PDF Araç Kutusu");

        var contentBounds = new Rectangle(20, headerBottom + 44, 720, 496);

        BuildMergeTab(_tabs.Add(this, "Birleştir", "\uE8A5", new Rectangle(20, headerBottom, 128, 44), contentBounds));
        BuildSplitTab(_tabs.Add(this, "Böl", "\uE8C6", new Rectangle(154, headerBottom, 96, 44), contentBounds));
        BuildImagesToPdfTab(_tabs.Add(this, "Resimden PDF", "\uE91B", new Rectangle(256, headerBottom, 158, 44), contentBounds));
        BuildPagesTab(_tabs.Add(this, "Sayfa düzenle", GlyphPages, new Rectangle(420, headerBottom, 158, 44), contentBounds));
        BuildSecurityTab(_tabs.Add(this, "Parola / resim", "\uE72E", new Rectangle(584, headerBottom, 156, 44), contentBounds));
        _tabs.Select(0);

        // Right-aligned in the content area: x = 20 + 16 + 688 − 170 = 554, so its right edge is
        // 10 pixels inside the panels' 704-pixel edge. It overlaps the tabs' bottom action-button
        // row, which is why RunBusyAsync brings it to the front.
        _cancelBtn.Bounds = new Rectangle(contentBounds.X + 16 + 688 - 170, contentBounds.Y + 428, 160, 44);
        // Cancellation is cooperative: work delegates stop only at their
        // ThrowIfCancellationRequested or IsCancellationRequested checks. The button therefore
        // stays disabled and relabelled until the run ends and RunBusyAsync hides it.
        _cancelBtn.Click += (_, _) => { _cts?.Cancel(); _cancelBtn.Enabled = false; _cancelBtn.Text = "İptal ediliyor…"; };
        Controls.Add(_cancelBtn);

        FormClosing += (_, e) =>
        {
            // The title set here is overwritten by the title that RunBusyAsync restores once the
            // job ends.
            if (_busy) { e.Cancel = true; Text = "Welmetia: PDF Araç Kutusu — işlem sürüyor, bitmesini bekleyin…"; }
        };
    }

    /// <summary>
    /// Only the page editor's open step uses this form; it just reads page sizes and cannot be
    /// cancelled.
    /// </summary>
    private Task<T> RunBusyAsync<T>(string status, Func<IProgress<string>, T> work)
        => RunBusyAsync(status, (progress, _) => work(progress), cancellable: false);

    // Uzun işlemi arka planda çalıştırır; pencere ve tüm denetimler kilitlenir, iptal düğmesi gösterilir.
    /// <summary>
    /// Runs work on the thread pool while the UI thread stays responsive. If another job is running
    /// it throws rather than queueing. The cancellable=false overload keeps the cancel button
    /// hidden and never observes the token.
    /// </summary>
    private async Task<T> RunBusyAsync<T>(string status, Func<IProgress<string>, CancellationToken, T> work, bool cancellable = true)
    {
        // Handlers already return while _busy is set, so this throw is a last guard against two
        // runs sharing _cts and the saved control states.
        if (_busy) throw new InvalidOperationException("Başka bir işlem sürüyor.");
        _busy = true;
        _lastRunCancelled = false;
        // Clearing here means a password stored by OpenPdf during this run is the only one left
        // when the run ends. The page editor reads it right after its open run.
        _openedPassword = null;
        using var cts = new CancellationTokenSource();
        _cts = cts;
        var title = Text;
        // Each top-level control's Enabled state is saved before it is disabled, so controls that
        // were already disabled stay disabled afterwards.
        var states = new List<(Control Ctrl, bool Enabled)>();
        foreach (Control c in Controls)
            if (c != _cancelBtn) { states.Add((c, c.Enabled)); c.Enabled = false; }
        Text = title + " — " + status;
        UseWaitCursor = true;
        if (cancellable)
        {
            _cancelBtn.Text = "İptal";
            _cancelBtn.Enabled = true;
            _cancelBtn.Visible = true;
            _cancelBtn.BringToFront();
        }
        // Progress<T> is created on the UI thread, so its callback is posted back there. The _busy
        // and IsDisposed checks drop reports that arrive after the run has finished or after the
        // form is gone.
        var progress = new Progress<string>(s => { if (!IsDisposed && _busy) Text = title + " — " + s; });
        try
        {
            // The delegate runs on the thread pool and must not touch controls. Every caller
            // therefore copies list contents and text box values into locals before this call.
            return await Task.Run(() => work(progress, cts.Token));
        }
        finally
        {
            _busy = false;
            // Read before the using declaration disposes the token source, and before the caller's
            // catch block sees any exception.
            _lastRunCancelled = cts.IsCancellationRequested;
            _cts = null;
            // If the form was disposed meanwhile, its controls are left untouched.
            if (!IsDisposed)
            {
                _cancelBtn.Visible = false;
                foreach (var (c, enabled) in states)
                    if (!c.IsDisposed) c.Enabled = enabled;
                Text = title;
                UseWaitCursor = false;
            }
        }
    }

    /// <summary>
    /// A run cancelled with the cancel button gets a fixed message. Any other exception, including
    /// an OperationCanceledException not caused by that button, shows the prefix plus the exception
    /// message.
    /// </summary>
    private void ShowFailure(string prefix, Exception ex)
    {
        if (ex is OperationCanceledException && _lastRunCancelled)
            MessageBox.Show(this, "İşlem iptal edildi; yarım kalan çıktı dosyaları silindi.", "Welmetia");
        else
            MessageBox.Show(this, prefix + ex.Message, "Welmetia");
    }

    // Kaydetme işlemleri önce geçici dosyaya yazar, yalnız başarıyla bitince gerçek ada taşır —
    // iptal veya hata durumunda yarım bir PDF hedef dosyanın yerine geçmez.
    private static string TempBeside(string target)
    {
        // The temporary name starts with a dot, keeps the target's base name and adds a
        // 32-hex-digit Guid, so leftover files do not collide. For "C:\out\report.pdf" it becomes
        // "C:\out\.report.<guid>.tmp", in the target's own folder.
        var full = Path.GetFullPath(target);
        return Path.Combine(Path.GetDirectoryName(full)!, $".{Path.GetFileNameWithoutExtension(full)}.{Guid.NewGuid():N}.tmp");
    }

    /// <summary>
    /// A new target is a plain move. An existing target is swapped in with File.Replace; if that
    /// throws an IOException or is unsupported, the temp file is moved over the target with
    /// overwrite on. After success tmp no longer exists, so the callers' TryDelete in finally has
    /// nothing to do.
    /// </summary>
    private static void CommitTemp(string tmp, string target)
    {
        if (!File.Exists(target)) { File.Move(tmp, target); return; }
        // No backup file is kept, and metadata errors are ignored.
        try { File.Replace(tmp, target, null, true); }
        catch (Exception ex) when (ex is IOException or PlatformNotSupportedException)
        { File.Move(tmp, target, true); }
    }

    /// <summary>
    /// Errors are swallowed because this only cleans up after the outcome has already been decided
    /// and reported.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    /// <summary>
    /// Returns the first free name, checking both files and folders. With "a.pdf" taken it tries "a
    /// (2).pdf", then "a (3).pdf", and so on.
    /// </summary>
    private static string UniqueFile(string folder, string fileName)
    {
        var path = Path.Combine(folder, fileName);
        if (!File.Exists(path) && !Directory.Exists(path)) return path;
        var baseName = Path.GetFileNameWithoutExtension(fileName);
        var ext = Path.GetExtension(fileName);
        var index = 2;
        while (true)
        {
            path = Path.Combine(folder, $"{baseName} ({index}){ext}");
            if (!File.Exists(path) && !Directory.Exists(path)) return path;
            index++;
        }
    }

    // --- Ortak "dosya ekle / sıralama / kaldır" blok ---------------------

    // addText/addTitle: birleştirmede "PDF ekle…", resimlerde "Resim ekle…".
    private FileDropList BuildFileArea(RoundedPanel page, string addText, string addTitle, string filter,
        string[] extensions, string glyph, Color glyphColor, string emptyTitle, string emptySub)
    {
        // Four toolbar buttons sit above a 688×340 drop list. The images tab later shrinks that
        // list to make room for its page-size row.
        var addBtn = new PillButton { Text = addText, Glyph = "\uE710", Primary = true, Bounds = new Rectangle(16, 16, 180, 42) };
        var upBtn = new PillButton { Text = "Yukarı", Glyph = "\uE70E", Bounds = new Rectangle(206, 16, 140, 42) };
        var downBtn = new PillButton { Text = "Aşağı", Glyph = "\uE70D", Bounds = new Rectangle(356, 16, 140, 42) };
        var removeBtn = new PillButton { Text = "Kaldır", Glyph = "\uE74D", Bounds = new Rectangle(506, 16, 140, 42) };
        var drop = new FileDropList(extensions, glyph, glyphColor, emptyTitle, emptySub)
        { Bounds = new Rectangle(16, 70, 688, 340) };
        page.Controls.Add(addBtn);
        page.Controls.Add(upBtn);
        page.Controls.Add(downBtn);
        page.Controls.Add(removeBtn);
        page.Controls.Add(drop);

        addBtn.Click += (_, _) =>
        {
            using var dlg = new OpenFileDialog
            {
                Title = addTitle,
                Filter = filter,
                Multiselect = true,
            };
            // Several files can be picked at once; they go through the drop list's AddFiles like
            // dropped files.
            if (dlg.ShowDialog(this) == DialogResult.OK) drop.AddFiles(dlg.FileNames);
        };

        removeBtn.Click += (_, _) => drop.RemoveSelected();

        // Moving swaps neighbouring entries. The list order is the order later used for merging or
        // for laying out image pages.
        upBtn.Click += (_, _) => MoveSelected(drop.List, -1);
        downBtn.Click += (_, _) => MoveSelected(drop.List, 1);

        drop.List.KeyDown += (_, e) => { if (e.KeyCode == Keys.Delete) drop.RemoveSelected(); };

        return drop;
    }

    // --- Sayfa 1: PDF'leri Birleştir ------------------------------------

    private void BuildMergeTab(RoundedPanel page)
    {
        var drop = BuildFileArea(page, "PDF ekle…", "PDF dosyaları seçin", "PDF dosyaları|*.pdf", [".pdf"],
            "\uE8A5", DarkUi.Red, "PDF dosyalarını buraya sürükleyip bırakın",
            "veya yukarıdaki \"PDF ekle…\" düğmesini kullanın.");
        var list = drop.List;

        var mergeBtn = new PillButton
        {
            Text = "Birleştir ve kaydet…", Glyph = "\uE74E", Primary = true,
            Bounds = new Rectangle(16, 422, 688, 56),
        };
        page.Controls.Add(mergeBtn);

        mergeBtn.Click += async (_, _) =>
        {
            // A click while another job runs is ignored rather than queued; every action button
            // checks this first.
            if (_busy) return;
            // Merging needs at least two files, and this is checked before the save dialog opens.
            if (list.Items.Count < 2)
            {
                MessageBox.Show(this, "Birleştirmek için en az 2 PDF ekleyin.", "Welmetia");
                return;
            }
            using var save = new SaveFileDialog
            {
                Filter = "PDF dosyası|*.pdf",
                FileName = "birlesik.pdf",
            };
            if (save.ShowDialog(this) != DialogResult.OK) return;

            // The file list and target are copied on the UI thread because the background delegate
            // must not read the ListBox.
            var files = list.Items.Cast<string>().ToList();
            var target = save.FileName;
            // The temp path is fixed before the run so the finally block can delete it whether the
            // run succeeds, fails or is cancelled.
            var tmp = TempBeside(target);
            try
            {
                await RunBusyAsync("birleştiriliyor…", (progress, ct) =>
                {
                    // The document's scope ends before CommitTemp, so the move happens only after
                    // a complete save.
                    using (var merged = new PdfDocument())
                    {
                        for (var i = 0; i < files.Count; i++)
                        {
                            ct.ThrowIfCancellationRequested();
                            progress.Report($"birleştiriliyor ({i + 1}/{files.Count})…");
                            // Import mode lets pages be copied into another document. Each source
                            // is disposed once its pages have been added.
                            using var src = OpenPdf(files[i], PdfDocumentOpenMode.Import);
                            foreach (var p in src.Pages)
                                merged.AddPage(p);
                        }
                        // A final check before saving, so a cancel pressed during the last file's
                        // import still skips writing the output.
                        ct.ThrowIfCancellationRequested();
                        progress.Report("kaydediliyor…");
                        merged.Save(tmp);
                    }
                    CommitTemp(tmp, target);
                    return true;
                });
                MessageBox.Show(this, "Birleştirildi:\n" + target, "Welmetia");
            }
            catch (Exception ex) { ShowFailure("Birleştirilemedi: ", ex); }
            finally { TryDelete(tmp); }
        };
    }

    /// <summary>
    /// Swaps the selected item with its neighbour and keeps it selected. For index 2 and delta −1,
    /// items 1 and 2 trade places and the selection moves to 1. Nothing happens with no selection
    /// or at either end of the list.
    /// </summary>
    private static void MoveSelected(ListBox list, int delta)
    {
        var index = list.SelectedIndex;
        var target = index + delta;
        if (index < 0 || target < 0 || target >= list.Items.Count) return;

        var item = list.Items[index]!;
        list.Items[index] = list.Items[target]!;
        list.Items[target] = item;
        list.SelectedIndex = target;
    }

    // --- Sayfa 2: PDF'i Böl ----------------------------------------------

    private void BuildSplitTab(RoundedPanel page)
    {
        // Read-only; it is filled only from the file dialog.
        var fileBox = new TextBox
        {
            BorderStyle = BorderStyle.None, BackColor = UiKit.Field, ForeColor = UiKit.Ink,
            Font = new Font("Segoe UI", 10f), ReadOnly = true,
            PlaceholderText = "Bölünecek PDF dosyasını seçin…",
        };
        var mode = new DarkCombo();
        mode.Items.AddRange(["Her sayfayı ayrı dosya yap", "Sayfa aralığı çıkar (örn. 2-5)"]);
        mode.SelectedIndex = 0;
        // Starts read-only and greyed, because the default mode splits every page.
        var rangeBox = new TextBox
        {
            BorderStyle = BorderStyle.None, BackColor = UiKit.Field, ForeColor = UiKit.InkSoft,
            Font = new Font("Segoe UI", 11f), Text = "1-1", ReadOnly = true,
        };
        var info = DarkUi.MakeText("", new Rectangle(196, 190, 508, 24), 10f, UiKit.AccentSoft);

        page.Controls.Add(DarkUi.IconBadge("\uE8A5", new Rectangle(18, 20, 44, 44)));
        page.Controls.Add(DarkUi.MakeText("Dosya:", new Rectangle(74, 20, 120, 44), 10.5f));
        page.Controls.Add(new FieldBox(fileBox) { Bounds = new Rectangle(196, 22, 360, 40) });
        var fileBtn = new PillButton { Text = "PDF seç…", Glyph = "\uE8B7", Bounds = new Rectangle(566, 22, 138, 40) };
        page.Controls.Add(fileBtn);

        page.Controls.Add(DarkUi.IconBadge("\uE8C6", new Rectangle(18, 76, 44, 44)));
        page.Controls.Add(DarkUi.MakeText("Mod:", new Rectangle(74, 76, 120, 44), 10.5f));
        mode.Bounds = new Rectangle(196, 78, 508, 40);
        page.Controls.Add(mode);

        page.Controls.Add(DarkUi.IconBadge("\uE8CB", new Rectangle(18, 132, 44, 44)));
        page.Controls.Add(DarkUi.MakeText("Aralık (sayfa no):", new Rectangle(74, 132, 122, 44), 10f));
        page.Controls.Add(new FieldBox(rangeBox) { Bounds = new Rectangle(196, 134, 200, 40) });
        page.Controls.Add(DarkUi.InfoCard(new Rectangle(408, 130, 296, 48),
            "Yalnızca \"Sayfa aralığı\" modunda kullanılır.\nÖrnek: 2-5 (2. ile 5. sayfa dahil).", 8.75f));

        page.Controls.Add(info);

        page.Controls.Add(DarkUi.InfoCard(new Rectangle(16, 236, 688, 58),
            "\"Her sayfayı ayrı dosya yap\" seçiliyse her sayfa <dosya adı>_sayfaN.pdf olarak kaydedilir.\n" +
            "Sonuçların kaydedileceği klasörü \"Böl…\" düğmesine bastıktan sonra seçersiniz.", 9.25f));

        var splitBtn = new PillButton { Text = "Böl…", Glyph = "\uE8C6", Primary = true, Bounds = new Rectangle(16, 422, 688, 56) };
        page.Controls.Add(splitBtn);

        // Switching to range mode (index 1) makes the range box editable and restores its normal
        // ink colour.
        mode.SelectedIndexChanged += (_, _) =>
        {
            var range = mode.SelectedIndex == 1;
            rangeBox.ReadOnly = !range;
            rangeBox.ForeColor = range ? UiKit.Ink : UiKit.InkSoft;
        };

        fileBtn.Click += (_, _) =>
        {
            using var dlg = new OpenFileDialog { Title = "PDF seçin", Filter = "PDF dosyaları|*.pdf" };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            fileBox.Text = dlg.FileName;
            try
            {
                // Opened in information-only mode just to show the page count. Any failure clears
                // the label instead of showing an error.
                using var doc = PdfReader.Open(dlg.FileName, PdfDocumentOpenMode.InformationOnly);
                info.Text = $"{doc.PageCount} sayfa.";
            }
            catch { info.Text = ""; }
        };

        splitBtn.Click += async (_, _) =>
        {
            if (_busy) return;
            // The chosen file must still exist when the button is pressed.
            if (string.IsNullOrWhiteSpace(fileBox.Text) || !File.Exists(fileBox.Text))
            {
                MessageBox.Show(this, "Önce bir PDF seçin.", "Welmetia");
                return;
            }

            using var folderDlg = new FolderBrowserDialog { Description = "Sonuçların kaydedileceği klasörü seçin" };
            if (folderDlg.ShowDialog(this) != DialogResult.OK) return;

            // Inputs are copied to locals on the UI thread before the background run.
            var src = fileBox.Text;
            var outFolder = folderDlg.SelectedPath;
            var eachPage = mode.SelectedIndex == 0;
            var rangeText = rangeBox.Text;

            try
            {
                var result = await RunBusyAsync("bölünüyor…", (progress, ct) =>
                {
                    using var doc = OpenPdf(src, PdfDocumentOpenMode.Import);
                    var baseName = Path.GetFileNameWithoutExtension(src);

                    if (eachPage)
                    {
                        var written = new List<string>();
                        try
                        {
                            // Each page becomes its own document named <base>_sayfaN.pdf, with N
                            // one-based. UniqueFile adds " (2)" and so on instead of overwriting
                            // existing files.
                            for (var i = 0; i < doc.PageCount; i++)
                            {
                                ct.ThrowIfCancellationRequested();
                                progress.Report($"bölünüyor ({i + 1}/{doc.PageCount})…");
                                using var one = new PdfDocument();
                                one.AddPage(doc.Pages[i]);
                                var outPath = UniqueFile(outFolder, $"{baseName}_sayfa{i + 1}.pdf");
                                // Recorded before Save so the cancel handler below can delete
                                // every page file written so far.
                                written.Add(outPath);
                                one.Save(outPath);
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            foreach (var made in written) TryDelete(made);
                            throw;
                        }
                        return $"{doc.PageCount} ayrı dosya oluşturuldu.";
                    }
                    else
                    {
                        // An invalid range comes back as a message rather than an exception, so
                        // the user sees it in the normal result box. For example, "2-5" in a
                        // 3-page file yields first = −1.
                        var (first, last) = ParseRange(rangeText, doc.PageCount);
                        if (first < 0) return $"Aralık geçersiz (belge {doc.PageCount} sayfa). Örnek: 2-5";
                        using var part = new PdfDocument();
                        // ParseRange returns one-based numbers, hence the −1 when indexing Pages:
                        // "2-5" copies indices 1 through 4.
                        for (var i = first; i <= last; i++) part.AddPage(doc.Pages[i - 1]);
                        // Named like <base>_sayfa2-5.pdf. No temp file is used here; UniqueFile
                        // avoids overwriting.
                        var outPath = UniqueFile(outFolder, $"{baseName}_sayfa{first}-{last}.pdf");
                        part.Save(outPath);
                        return "Oluşturuldu:\n" + outPath;
                    }
                });
                MessageBox.Show(this, result, "Welmetia");
            }
            catch (Exception ex) { ShowFailure("Bölünemedi: ", ex); }
        };
    }

    /// <summary>
    /// Accepts "a-b" with optional spaces around each number and 1 ≤ a ≤ b ≤ pageCount; anything
    /// else returns (−1, −1). Split with a limit of 2 turns "2-5-7" into "2" and "5-7", which fails
    /// to parse. "3" alone has no dash and fails. "4-4" is a valid single page.
    /// </summary>
    private static (int First, int Last) ParseRange(string text, int pageCount)
    {
        var parts = text.Split('-', 2);
        if (parts.Length != 2) return (-1, -1);
        if (!int.TryParse(parts[0].Trim(), out var a) || !int.TryParse(parts[1].Trim(), out var b)) return (-1, -1);
        if (a < 1 || b < a || b > pageCount) return (-1, -1);
        return (a, b);
    }

    // --- Sayfa 3: Resimden PDF --------------------------------------------

    // Seçilen JPG/PNG/BMP/GIF/TIFF resimleri listedeki sırayla PDF sayfası olarak gömer (GDI+ + PdfSharp).
    private void BuildImagesToPdfTab(RoundedPanel page)
    {
        var drop = BuildFileArea(page, "Resim ekle…", "Resim seçin",
            "Resimler|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tif;*.tiff",
            [".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff"],
            "\uE91B", UiKit.AccentCyan, "Resimleri buraya sürükleyip bırakın",
            "veya yukarıdaki \"Resim ekle…\" düğmesini kullanın. Sıra, PDF'teki sayfa sırasıdır.");
        var list = drop.List;
        // The shared file area is made 44 pixels shorter to leave room for the page-size row at y
        // = 376.
        drop.Bounds = new Rectangle(16, 70, 688, 296);

        // Altta sayfa boyutu seçeneği + "PDF olarak kaydet" düğmesi.
        page.Controls.Add(DarkUi.MakeText("Sayfa boyutu:", new Rectangle(16, 376, 120, 36), 10.5f));
        var sizeMode = new DarkCombo { Bounds = new Rectangle(140, 376, 220, 36) };
        sizeMode.Items.AddRange(["A4'e sığdır", "Resim boyutunda"]);
        sizeMode.SelectedIndex = 0;
        page.Controls.Add(sizeMode);
        page.Controls.Add(DarkUi.MakeText("A4: yatay/dikey resme göre seçilir, 10 mm kenar boşluğu, ortalanır.",
            new Rectangle(370, 376, 334, 36), 9f, UiKit.InkSoft));

        var makeBtn = new PillButton
        {
            Text = "PDF olarak kaydet…", Glyph = "\uE74E", Primary = true,
            Bounds = new Rectangle(16, 422, 688, 56),
        };
        page.Controls.Add(makeBtn);

        makeBtn.Click += async (_, _) =>
        {
            if (_busy) return;
            if (list.Items.Count == 0)
            {
                MessageBox.Show(this, "Önce en az bir resim ekleyin.", "Welmetia");
                return;
            }
            using var save = new SaveFileDialog { Filter = "PDF dosyası|*.pdf", FileName = "resimler.pdf" };
            if (save.ShowDialog(this) != DialogResult.OK) return;

            var files = list.Items.Cast<string>().ToList();
            var target = save.FileName;
            // Index 0 fits each image on an A4 page; index 1 makes each page exactly the size of
            // its image.
            var fitA4 = sizeMode.SelectedIndex == 0;
            var tmp = TempBeside(target);
            try
            {
                await RunBusyAsync("PDF oluşturuluyor…", (progress, ct) =>
                {
                    using (var doc = new PdfDocument())
                    {
                        for (var i = 0; i < files.Count; i++)
                        {
                            ct.ThrowIfCancellationRequested();
                            progress.Report($"PDF oluşturuluyor ({i + 1}/{files.Count})…");
                            // OpenOrientedImage returns null only for JPEGs that need no rotation,
                            // and those are loaded straight from the file. Every other image comes
                            // from the re-encoded stream.
                            using var ms = OpenOrientedImage(files[i]);
                            using var img = ms == null ? XImage.FromFile(files[i]) : XImage.FromStream(ms);
                            var pdfPage = doc.AddPage();
                            if (!fitA4)
                            {
                                // The page size in points equals the image's point size, which
                                // follows from its pixel size and resolution. The image fills the
                                // whole page.
                                pdfPage.Width = XUnit.FromPoint(img.PointWidth);
                                pdfPage.Height = XUnit.FromPoint(img.PointHeight);
                                using var gfx = XGraphics.FromPdfPage(pdfPage);
                                gfx.DrawImage(img, 0, 0, pdfPage.Width.Point, pdfPage.Height.Point);
                            }
                            else
                            {
                                // Clamped to at least 1 point so the scale divisions below cannot
                                // divide by zero.
                                var iw = Math.Max(1, img.PointWidth);
                                var ih = Math.Max(1, img.PointHeight);
                                // Landscape images get a landscape A4 page of 841.89 × 595.28
                                // points; square and portrait images get a portrait page.
                                var landscape = iw > ih;
                                const double margin = 28.35;   // 10 mm
                                var pw = landscape ? 841.89 : 595.28;
                                var ph = landscape ? 595.28 : 841.89;
                                pdfPage.Width = XUnit.FromPoint(pw);
                                pdfPage.Height = XUnit.FromPoint(ph);
                                // Worked example: an 800×600-point image gets a landscape page
                                // with scale = min(785.19/800, 538.58/600) ≈ 0.8976. It is drawn
                                // at 718.1×538.6 from (61.9, 28.35), touching the top and bottom
                                // margins and centred horizontally.
                                var scale = Math.Min((pw - 2 * margin) / iw, (ph - 2 * margin) / ih);
                                var drawW = iw * scale;
                                var drawH = ih * scale;
                                using var gfx = XGraphics.FromPdfPage(pdfPage);
                                gfx.DrawImage(img, (pw - drawW) / 2, (ph - drawH) / 2, drawW, drawH);
                            }
                        }
                        ct.ThrowIfCancellationRequested();
                        progress.Report("kaydediliyor…");
                        doc.Save(tmp);
                    }
                    CommitTemp(tmp, target);
                    return true;
                });
                MessageBox.Show(this, "PDF oluşturuldu:\n" + target, "Welmetia");
            }
            catch (Exception ex) { ShowFailure("Oluşturulamadı: ", ex); }
            finally { TryDelete(tmp); }
        };
    }

    // EXIF Orientation'a göre pikselleri döndürülmüş bir kopya üretir (telefon fotoğrafları çoğunlukla
    // "yan" gelir). Döndürme gerekmeyen JPEG'lerde null döner; dosya olduğu gibi kullanılır.
    private static MemoryStream? OpenOrientedImage(string path)
    {
        // Only the file extension decides whether the file is treated as JPEG.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        bool jpeg = ext is ".jpg" or ".jpeg";
        // The file is always decoded once through GDI+ to read its orientation tag, even when null
        // is returned.
        using var image = Image.FromFile(path);
        var flip = RotateFlipType.RotateNoneFlipNone;
        // 0x0112 is the EXIF Orientation tag. When it is absent, the image is left unrotated.
        if (Array.IndexOf(image.PropertyIdList, 0x0112) >= 0)
        {
            var value = image.GetPropertyItem(0x0112)?.Value;
            // The first two bytes are read as an unsigned 16-bit value in the machine's byte
            // order. A missing or short value counts as 1, which means no change.
            var orientation = value == null || value.Length < 2 ? 1 : BitConverter.ToUInt16(value, 0);
            // Values 2 to 8 map to the GDI+ rotate/flip that brings the pixels upright; for
            // example, 6 becomes a 90° clockwise turn. Unknown values leave the image as is.
            flip = orientation switch
            {
                2 => RotateFlipType.RotateNoneFlipX,
                3 => RotateFlipType.Rotate180FlipNone,
                4 => RotateFlipType.Rotate180FlipX,
                5 => RotateFlipType.Rotate90FlipX,
                6 => RotateFlipType.Rotate90FlipNone,
                7 => RotateFlipType.Rotate270FlipX,
                8 => RotateFlipType.Rotate270FlipNone,
                _ => RotateFlipType.RotateNoneFlipNone,
            };
        }
        // Non-JPEG files are always redrawn and re-encoded as PNG, even when they need no
        // rotation.
        if (jpeg && flip == RotateFlipType.RotateNoneFlipNone) return null;   // dokunma
        // Drawing into a fresh 32-bit bitmap normalises the pixel format. The resolution is
        // copied, with 96 dpi when unset, so the embedded image keeps the same point size.
        using var bmp = new Bitmap(image.Width, image.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        bmp.SetResolution(image.HorizontalResolution > 0 ? image.HorizontalResolution : 96f,
            image.VerticalResolution > 0 ? image.VerticalResolution : 96f);
        using (var g = Graphics.FromImage(bmp))
        {
            if (jpeg) g.Clear(Color.White);   // JPEG saydamlık taşımaz; arka plan beyaz
            g.DrawImage(image, new Rectangle(0, 0, image.Width, image.Height));
        }
        // Rotating after drawing swaps width and height in the 90° and 270° cases.
        if (flip != RotateFlipType.RotateNoneFlipNone) bmp.RotateFlip(flip);
        var ms = new MemoryStream();
        if (jpeg)
        {
            // Rotated JPEGs are re-encoded with the JPEG encoder at quality 92 rather than as PNG.
            var codec = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders()
                .First(c => c.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
            using var parms = new System.Drawing.Imaging.EncoderParameters(1);
            parms.Param[0] = new System.Drawing.Imaging.EncoderParameter(
                System.Drawing.Imaging.Encoder.Quality, 92L);
            bmp.Save(ms, codec, parms);
        }
        else
        {
            bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        }
        // Rewound so XImage.FromStream reads from the start. The caller owns and disposes the
        // stream.
        ms.Position = 0;
        return ms;
    }

    // PDF'i açar; parola korumalıysa parola kullanıcıya sorulur ve girilen parola _openedPassword'da
    // tutulur. Vazgeçilirse OperationCanceledException (RunBusyAsync altında "iptal" sayılır).
    private PdfDocument OpenPdf(string path, PdfDocumentOpenMode mode)
        => PdfReader.Open(path, mode, new PdfPasswordProvider(args =>
        {
            // The provider is called on RunBusyAsync's background thread, so the prompt runs on
            // the UI thread through Invoke, which blocks until the user answers.
            var openedPassword = (string?)Invoke(new Func<string?>(() => DarkPrompt.Ask(this, "Parola gerekli",
                "\"" + Path.GetFileName(path) + "\" parola korumalı. Parolayı girin:", "", true)));
            // A dismissed prompt sets Abort. If PdfReader.Open then returns null, the ?? below
            // turns that into an OperationCanceledException.
            if (openedPassword == null) { args.Abort = true; return; }
            args.Password = openedPassword;
            // Stored together with the path so the page editor can check that the password belongs
            // to the file it opened.
            _openedPassword = (path, openedPassword);
        })) ?? throw new OperationCanceledException("Parola girilmedi.");

    // --- Sayfa 4: Sayfaları düzenle (döndür / sırala / sil — görsel ızgara) ---

    private sealed class PageItem
    {
        /// <summary>
        /// Zero-based index of this page in the opened file. It does not change when the page is
        /// moved in the grid.
        /// </summary>
        public int Source;
        /// <summary>
        /// Degrees added on top of the page's own /Rotate, kept at 0, 90, 180 or 270 by Rotate.
        /// </summary>
        public int Rotation;
        /// <summary>
        /// Null until LoadThumbnailsAsync renders it; until then the grid draws a lined
        /// placeholder.
        /// </summary>
        public Bitmap? Thumb;
        public float Aspect = 0.707f;   // genişlik/yükseklik; önizleme üretilemezse varsayılan (A4 dikey)
    }

    // Sayfaların en-boy oranlarını okur; /Rotate 90/270 olan sayfalarda oran ters çevrilir.
    private List<float> ReadPageAspects(string path)
    {
        // Runs inside RunBusyAsync, so a password prompt may appear. A 595×842 page gives 0.707,
        // and the same page with /Rotate 90 gives 842/595 ≈ 1.415. A zero-sized page falls back to
        // 0.707.
        var aspects = new List<float>();
        using var doc = OpenPdf(path, PdfDocumentOpenMode.Import);
        foreach (var p in doc.Pages)
        {
            var w = (float)p.Width.Point; var h = (float)p.Height.Point;
            // /Rotate values of 90, 270 or −90 all leave a non-zero remainder.
            var rotated = p.Rotate % 180 != 0;
            aspects.Add(h > 0 && w > 0 ? (rotated ? h / w : w / h) : 0.707f);
        }
        return aspects;
    }

    /// <summary>
    /// Custom-drawn, scrollable grid of page cards with mouse and keyboard multi-selection. The
    /// owner edits Items directly and then calls UpdateLayout or Invalidate.
    /// </summary>
    private sealed class PageGrid : Panel
    {
        /// <summary>
        /// Each cell slot is 150×206 pixels. The drawn card is 10 pixels smaller in each direction,
        /// which leaves a gap between cards.
        /// </summary>
        private const int CellW = 150, CellH = 206, Pad = 10;

        public List<PageItem> Items { get; } = [];
        /// <summary>
        /// Indexes into Items, kept sorted so Max gives the last selected page and enumeration runs
        /// in page order.
        /// </summary>
        public SortedSet<int> Selected { get; } = [];
        public event Action? SelectionChanged;
        /// <summary>
        /// Anchor for Shift+click ranges; −1 means there is none.
        /// </summary>
        private int _anchor = -1;

        public PageGrid()
        {
            DoubleBuffered = true;
            AutoScroll = true;
            BackColor = UiKit.Field;
            TabStop = true;
            // Selectable lets the panel take focus, so arrow and Delete keys reach it.
            SetStyle(ControlStyles.Selectable | ControlStyles.UserMouse, true);
            HandleCreated += (_, _) => DarkUi.DarkScrollbars(this);   // kaydırma çubukları koyu temada
        }

        /// <summary>
        /// Whole columns that fit after the padding, never fewer than one. At a client width of 670
        /// that is (670 − 10) / 150 = 4.
        /// </summary>
        private int Columns => Math.Max(1, (ClientSize.Width - Pad) / CellW);

        public void ClearSelection()
        {
            Selected.Clear();
            _anchor = -1;
        }

        public void SelectSingle(int i)
        {
            Selected.Clear();
            if (i < 0 || i >= Items.Count) { _anchor = -1; return; }
            Selected.Add(i);
            _anchor = i;
        }

        // Sayfa silindikten sonra geçersiz kalan seçim endekslerini temizler.
        public void PruneSelection()
        {
            // Needed after the owner removes items, because the grid does not track changes to
            // Items itself.
            Selected.RemoveWhere(i => i < 0 || i >= Items.Count);
            if (_anchor >= Items.Count) _anchor = -1;
        }

        /// <summary>
        /// Returns the whole rows that overlap the viewport, plus one extra row below; an empty
        /// grid gives (0, −1). With 4 columns, scroll offset 412 and a 340-pixel view: first =
        /// ((412 − 10) / 206) · 4 = 4, and last = ((412 + 340) / 206 + 1) · 4 − 1 = 15, capped at
        /// the last item.
        /// </summary>
        public (int first, int last) VisibleRange()
        {
            if (Items.Count == 0) return (0, -1);
            var scrollY = -AutoScrollPosition.Y;
            var first = Math.Max(0, (scrollY - Pad) / CellH) * Columns;
            var last = Math.Min(Items.Count - 1, ((scrollY + ClientSize.Height) / CellH + 1) * Columns - 1);
            return (Math.Min(first, Items.Count - 1), last);
        }

        public void UpdateLayout()
        {
            // Ceiling division: 9 items in 4 columns make 3 rows, so the scrollable height is 3 ·
            // 206 + 10 = 628 pixels. A width of 0 turns off horizontal scrolling.
            var rows = (Items.Count + Columns - 1) / Columns;
            AutoScrollMinSize = new Size(0, rows * CellH + Pad);
            Invalidate();
        }

        private Rectangle CellRect(int i)
        {
            var col = i % Columns;
            var row = i / Columns;
            // Centres the block of columns horizontally and adds the scroll position, which is
            // zero or negative, so the rectangle is in client coordinates.
            var x = (ClientSize.Width - Pad - Columns * CellW) / 2 + Pad / 2 + col * CellW + AutoScrollPosition.X;
            var y = Pad + row * CellH + AutoScrollPosition.Y;
            return new Rectangle(x, y, CellW - 10, CellH - 10);
        }

        public void EnsureVisible(int i)
        {
            var r = CellRect(i);
            // r.Top − AutoScrollPosition.Y converts back to content coordinates.
            // AutoScrollPosition is set with a positive value, scrolling the cell to just below
            // the top padding.
            if (r.Top < 0 || r.Bottom > ClientSize.Height)
                AutoScrollPosition = new Point(0, Math.Max(0, r.Top - AutoScrollPosition.Y - Pad));
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // The column count depends on width, so rows and scroll height are recomputed on every
            // resize.
            UpdateLayout();
        }

        /// <summary>
        /// Arrow keys are claimed as input so they reach OnKeyDown instead of moving focus to
        /// another control.
        /// </summary>
        protected override bool IsInputKey(Keys keyData)
            => keyData is Keys.Left or Keys.Right or Keys.Up or Keys.Down || base.IsInputKey(keyData);

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Takes focus so later arrow and Delete presses go to the grid.
            Focus();
            var hit = -1;
            // Hit-testing uses the same CellRect as painting, so the gaps between cards count as
            // empty space.
            for (var i = 0; i < Items.Count; i++)
                if (CellRect(i).Contains(e.Location)) { hit = i; break; }
            if (_anchor >= Items.Count) _anchor = -1;   // silinen sayfalardan kalan geçersiz bağlantı noktası

            // A click on empty space clears the selection unless Ctrl or Shift is held.
            if (hit < 0)
            {
                if ((ModifierKeys & (Keys.Control | Keys.Shift)) == 0) Selected.Clear();
            }
            else if ((ModifierKeys & Keys.Shift) != 0 && _anchor >= 0)
            {
                // Shift with an anchor replaces the selection with the whole range between the
                // anchor and the clicked cell. The anchor itself stays, so further Shift+clicks
                // pivot around it.
                Selected.Clear();
                for (var i = Math.Min(_anchor, hit); i <= Math.Max(_anchor, hit); i++) Selected.Add(i);
            }
            else if ((ModifierKeys & Keys.Control) != 0)
            {
                // Ctrl toggles the clicked page and makes it the new anchor.
                if (!Selected.Remove(hit)) Selected.Add(hit);
                _anchor = hit;
            }
            else
            {
                Selected.Clear();
                Selected.Add(hit);
                _anchor = hit;
            }
            Invalidate();
            SelectionChanged?.Invoke();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (Items.Count == 0) return;
            PruneSelection();

            // Arrow moves start from the highest selected index. With nothing selected the pivot
            // is −1, so Right lands on page 0 and Down on Columns − 1 after clamping.
            var pivot = Selected.Count > 0 ? Selected.Max : -1;

            // Sağ/sol bir sayfa, aşağı/yukarı bir satır ilerler; uçlarda ilk/son sayfaya sabitlenir.
            int target = e.KeyCode switch
            {
                Keys.Right => pivot + 1,
                Keys.Left => pivot - 1,
                Keys.Down => pivot + Columns,
                Keys.Up => pivot - Columns,
                _ => int.MinValue
            };
            // Non-arrow keys end here. Delete is handled by the owner's KeyDown subscription,
            // which base.OnKeyDown above has already raised.
            if (target == int.MinValue) return;

            // Clamping pins movement at the first and last pages; Up from the first row goes to
            // page 0.
            target = Math.Clamp(target, 0, Items.Count - 1);
            Selected.Clear();
            Selected.Add(target);
            _anchor = target;
            EnsureVisible(target);
            Invalidate();
            SelectionChanged?.Invoke();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(BackColor);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            if (Items.Count == 0)
            {
                using (var f = new Font("Segoe UI", 11f))
                    TextRenderer.DrawText(g, "Sayfalar burada görünecek", f, ClientRectangle, UiKit.InkSoft,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                return;
            }

            using var small = new Font("Segoe UI", 9f);
            for (var i = 0; i < Items.Count; i++)
            {
                var cell = CellRect(i);
                // Cells entirely above or below the view are skipped.
                if (cell.Bottom < 0 || cell.Top > ClientSize.Height) continue;
                var it = Items[i];
                var selected = Selected.Contains(i);

                using (var bg = new SolidBrush(selected ? Color.FromArgb(29, 58, 120) : Color.FromArgb(18, 28, 52)))
                    UiKit.FillRounded(g, cell, 8, bg);
                if (selected)
                    using (var pen = new Pen(UiKit.Accent, 2f))
                        UiKit.BorderRounded(g, cell, 8, pen);

                // Önizleme alanı — döndürmeyi de yansıtarak
                var area = new Rectangle(cell.X + 10, cell.Y + 10, cell.Width - 20, cell.Height - 40);
                // At 90° or 270° the displayed aspect is inverted. The box is fitted to the area's
                // width first, then shrunk to its height if needed.
                var odd = it.Rotation % 180 != 0;
                var ar = odd ? 1f / it.Aspect : it.Aspect;
                var w = (float)area.Width;
                // Example: Aspect 0.707 rotated 90° in the 120×156 preview area gives ar ≈ 1.414,
                // so w = 120 and h ≈ 84.9.
                var h = w / ar;
                if (h > area.Height) { h = area.Height; w = h * ar; }
                var box = new RectangleF(area.X + (area.Width - w) / 2f, area.Y + (area.Height - h) / 2f, w, h);

                var save = g.Save();
                g.TranslateTransform(box.X + box.Width / 2f, box.Y + box.Height / 2f);
                g.RotateTransform(it.Rotation);
                // Before rotation the face uses swapped dimensions, so after turning around the
                // box centre it covers the box exactly: 84.9×120 turned 90° fills 120×84.9.
                var iw = odd ? box.Height : box.Width;
                var ih = odd ? box.Width : box.Height;
                var face = new RectangleF(-iw / 2f, -ih / 2f, iw, ih);
                // Without a thumbnail, a white page with grey lines is drawn in the same
                // orientation.
                if (it.Thumb != null) g.DrawImage(it.Thumb, face);
                else
                {
                    g.FillRectangle(Brushes.White, face);
                    using var p = new Pen(Color.FromArgb(210, 214, 222), 2f);
                    for (var yy = face.Top + ih * 0.15f; yy < face.Bottom - ih * 0.10f; yy += ih * 0.08f)
                        g.DrawLine(p, face.Left + iw * 0.15f, yy, face.Right - iw * 0.15f, yy);
                }
                // Restores the untransformed state so the frame and label are drawn unrotated.
                g.Restore(save);
                using (var p = new Pen(Color.FromArgb(70, 84, 120)))
                    g.DrawRectangle(p, box.X, box.Y, box.Width, box.Height);

                // The label shows the current position, the original page number once it differs,
                // and any added rotation.
                var label = $"Sayfa {i + 1}" +
                    (it.Source != i ? $"  (asıl {it.Source + 1})" : "") +
                    (it.Rotation != 0 ? $"  ↻{it.Rotation}°" : "");
                TextRenderer.DrawText(g, label, small,
                    new Rectangle(cell.X + 4, cell.Bottom - 28, cell.Width - 8, 24),
                    selected ? Color.White : UiKit.InkSoft,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            }
        }
    }

    /// <summary>
    /// path holds the file currently shown in the grid and is captured by all the local functions
    /// and handlers below. It stays null until a file opens successfully.
    /// </summary>
    private void BuildPagesTab(RoundedPanel page)
    {
        string? path = null;

        var grid = new PageGrid { Bounds = new Rectangle(16, 70, 688, 340) };

        var openBtn = new PillButton { Text = "PDF aç…", Glyph = "\uE8B7", Primary = true, Bounds = new Rectangle(16, 16, 128, 42) };
        var rotLeft = new PillButton { Text = "Sola", Glyph = GlyphRotateLeft, Bounds = new Rectangle(152, 16, 100, 42) };
        var rotRight = new PillButton { Text = "Sağa", Glyph = GlyphRotateRight, Bounds = new Rectangle(258, 16, 100, 42) };
        var up = new PillButton { Text = "Öne", Glyph = "\uE76B", Bounds = new Rectangle(364, 16, 100, 42) };
        var down = new PillButton { Text = "Geri", Glyph = "\uE76C", Bounds = new Rectangle(470, 16, 100, 42) };
        var delBtn = new PillButton { Text = "Sil", Glyph = "\uE74D", Bounds = new Rectangle(576, 16, 128, 42) };
        var info = DarkUi.MakeText("Bir PDF açın. Ctrl ya da Shift ile birden çok sayfa seçebilirsiniz.",
            new Rectangle(16, 414, 688, 24), 9.5f, UiKit.InkSoft);
        var saveBtn = new PillButton
        {
            Text = "Yeni PDF olarak kaydet…", Glyph = "\uE74E", Primary = true,
            Bounds = new Rectangle(16, 440, 688, 44)
        };

        foreach (Control c in new Control[] { openBtn, rotLeft, rotRight, up, down, delBtn, grid, info, saveBtn })
            page.Controls.Add(c);

        var tips = new ToolTip();
        tips.SetToolTip(rotLeft, "Seçili sayfaları 90° sola döndür");
        tips.SetToolTip(rotRight, "Seçili sayfaları 90° sağa döndür");
        tips.SetToolTip(up, "Seçili sayfayı bir öne taşı");
        tips.SetToolTip(down, "Seçili sayfayı bir geriye taşı");

        // Önizleme üretimini durdurmak için (yeni belge açılınca ya da form kapanınca).
        CancellationTokenSource? thumbCts = null;
        // Thumbnail loading runs outside RunBusyAsync, so closing the form stops it through this
        // token.
        FormClosed += (_, _) => thumbCts?.Cancel();

        // Updates the status line and the grid's scroll size. It is called after anything that may
        // change the item count or the selection.
        void RefreshInfo()
        {
            info.Text = path == null
                ? "Bir PDF açın. Ctrl ya da Shift ile birden çok sayfa seçebilirsiniz."
                : $"{Path.GetFileName(path)}  ·  {grid.Items.Count} sayfa  ·  {grid.Selected.Count} seçili";
            grid.UpdateLayout();
        }

        grid.SelectionChanged += RefreshInfo;

        openBtn.Click += async (_, _) =>
        {
            if (_busy) return;
            using var dlg = new OpenFileDialog { Title = "Düzenlenecek PDF", Filter = "PDF dosyaları|*.pdf" };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            _openedPassword = null;

            List<float> aspects;
            try
            {
                // Page sizes are read in the background first. The previous document is discarded
                // only after this succeeds, so a failed open keeps the old pages.
                aspects = await RunBusyAsync("PDF açılıyor…", _ => ReadPageAspects(dlg.FileName));
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "PDF açılamadı: " + ex.Message, "Welmetia");
                return;
            }

            // Önceki belgenin önizleme üretimini durdur.
            thumbCts?.Cancel();
            // Old thumbnails are disposed before their items are dropped.
            foreach (var it in grid.Items) it.Thumb?.Dispose();
            grid.Items.Clear();
            grid.ClearSelection();
            for (var i = 0; i < aspects.Count; i++)
                grid.Items.Add(new PageItem { Source = i, Aspect = aspects[i] });
            path = dlg.FileName;
            RefreshInfo();

            // Sayfa önizlemeleri Windows'un yerleşik PDF render hizmetiyle üretilir.
            var cts = new CancellationTokenSource();
            thumbCts = cts;
            // Açarken girilen parola önizlemeye aktarılır; parola yeniden sorulmaz.
            var pass = _openedPassword is { } op && op.file == dlg.FileName ? op.password : null;
            _openedPassword = null;
            // Awaited from the UI thread, so the thumbnail loop resumes here between renders while
            // the user can still work with the grid.
            var thumbError = await LoadThumbnailsAsync(path, grid, cts.Token, pass);
            // The error is shown only if no other file was opened meanwhile; in that case path
            // would differ and the token would be cancelled.
            if (thumbError != null && path == dlg.FileName && !cts.IsCancellationRequested)
                info.Text += "  ·  önizleme gösterilemedi: " + thumbError;
        };

        // Adds delta to every selected page and normalises the result to 0–359. For example, 0 −
        // 90 gives −90 % 360 = −90, then +360 = 270.
        void Rotate(int delta)
        {
            grid.PruneSelection();
            foreach (var i in grid.Selected)
                grid.Items[i].Rotation = ((grid.Items[i].Rotation + delta) % 360 + 360) % 360;
            grid.Invalidate();
        }
        rotLeft.Click += (_, _) => Rotate(-90);
        rotRight.Click += (_, _) => Rotate(90);

        void MoveSelectedPage(int delta)
        {
            grid.PruneSelection();
            // Moving works on exactly one page. With several pages selected, the info line
            // explains this instead.
            if (grid.Selected.Count != 1)
            {
                info.Text = "Taşımak için tek bir sayfa seçin.";
                return;
            }
            var i = grid.Selected.First();
            var j = i + delta;
            if (i < 0 || i >= grid.Items.Count || j < 0 || j >= grid.Items.Count) return;
            (grid.Items[i], grid.Items[j]) = (grid.Items[j], grid.Items[i]);
            // The selection follows the moved page.
            grid.SelectSingle(j);
            grid.EnsureVisible(j);
            RefreshInfo();
        }
        up.Click += (_, _) => MoveSelectedPage(-1);
        down.Click += (_, _) => MoveSelectedPage(1);

        void DeleteSelected()
        {
            grid.PruneSelection();
            if (grid.Selected.Count == 0) return;
            // At least one page must remain, so selecting every page blocks deletion.
            if (grid.Selected.Count >= grid.Items.Count)
            {
                info.Text = "Tüm sayfalar silinemez; en az bir sayfa kalmalı.";
                return;
            }
            // Removing from the highest index down keeps the lower indices valid while the list
            // shrinks.
            foreach (var i in grid.Selected.OrderByDescending(x => x))
            {
                grid.Items[i].Thumb?.Dispose();
                grid.Items[i].Thumb = null;
                grid.Items.RemoveAt(i);
            }
            grid.ClearSelection();
            RefreshInfo();
        }
        delBtn.Click += (_, _) => DeleteSelected();
        grid.KeyDown += (_, e) => { if (e.KeyCode == Keys.Delete) DeleteSelected(); };

        saveBtn.Click += async (_, _) =>
        {
            if (_busy) return;
            if (path == null || grid.Items.Count == 0)
            {
                MessageBox.Show(this, "Önce bir PDF açın.", "Welmetia");
                return;
            }
            using var save = new SaveFileDialog
            {
                Filter = "PDF dosyası|*.pdf",
                FileName = Path.GetFileNameWithoutExtension(path) + "_duzenlenmis.pdf",
            };
            if (save.ShowDialog(this) != DialogResult.OK) return;
            // The source is reopened and read during the save, so writing over it is refused. The
            // comparison ignores case, as Windows paths do.
            if (string.Equals(Path.GetFullPath(save.FileName), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(this, "Kaynak dosyanın üzerine yazılamaz; farklı bir ad seçin.", "Welmetia");
                return;
            }
            var src = path;
            // Only (original index, added rotation) pairs are handed to the background work.
            var items = grid.Items.Select(it => (it.Source, it.Rotation)).ToList();
            var target = save.FileName;
            var tmp = TempBeside(target);
            try
            {
                await RunBusyAsync("kaydediliyor…", (progress, ct) =>
                {
                    using (var srcDoc = OpenPdf(src, PdfDocumentOpenMode.Import))
                    using (var outDoc = new PdfDocument())
                    {
                        foreach (var (source, rotation) in items)
                        {
                            ct.ThrowIfCancellationRequested();
                            // The file is reopened from disk, so an index past its current page
                            // count means the file changed after it was opened.
                            if (source < 0 || source >= srcDoc.PageCount)
                                throw new InvalidDataException("PDF dosyası açıldıktan sonra değişmiş.");
                            // The final /Rotate is the page's own rotation plus the added one,
                            // normalised. For example, 90 + 270 = 360 becomes 0.
                            outDoc.AddPage(srcDoc.Pages[source]).Rotate = ((srcDoc.Pages[source].Rotate + rotation) % 360 + 360) % 360;
                        }
                        outDoc.Save(tmp);
                    }
                    CommitTemp(tmp, target);
                    return true;
                });
                MessageBox.Show(this, $"Kaydedildi ({items.Count} sayfa):\n{target}", "Welmetia");
            }
            catch (Exception ex) { ShowFailure("Kaydedilemedi: ", ex); }
            finally { TryDelete(tmp); }
        };
    }

    // Izgaradaki sayfaların miniatürlerini Windows.Data.Pdf ile tek tek üretir; görünür sayfalar önce.
    // Belge açılamazsa hata iletisini, aksi halde null döner.
    private async Task<string?> LoadThumbnailsAsync(string path, PageGrid grid, CancellationToken ct, string? password)
    {
        // The Windows PDF renderer loads the file separately from PdfSharp, with the password
        // passed in when one was entered.
        Windows.Data.Pdf.PdfDocument doc;
        try
        {
            var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
            doc = password == null
                ? await Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(file)
                : await Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(file, password);
        }
        catch (Exception ex) { return ex.Message; }

        try
        {
            // Maps each original page index to its grid item. Moving only swaps items and deleting
            // removes them, so each source has at most one item.
            var itemsBySource = new Dictionary<int, PageItem>();
            foreach (var item in grid.Items) itemsBySource[item.Source] = item;
            // PageCount is unsigned here, so it is clamped into int range for the array and the
            // indexes.
            var pageCount = (int)Math.Min(doc.PageCount, int.MaxValue);
            // Marks sources already picked, so each page is rendered at most once even as the
            // visible range changes.
            var done = new bool[pageCount];
            var nextFallback = 0;

            // Renders one page at ThumbWidth pixels wide into memory and converts it to a compact
            // GDI+ bitmap. The bitmap is stored only if the load is still current and the item is
            // still in the grid; otherwise it is disposed.
            async Task Render(int source, PageItem item)
            {
                using var p = doc.GetPage((uint)source);
                using var ms = new Windows.Storage.Streams.InMemoryRandomAccessStream();
                var opts = new Windows.Data.Pdf.PdfPageRenderOptions { DestinationWidth = ThumbWidth };
                await p.RenderToStreamAsync(ms, opts);
                ms.Seek(0);
                Bitmap compact;
                using (var raw = ms.AsStream())
                using (var rendered = new Bitmap(raw))
                    compact = CompactCopy(rendered);
                // Checked after the render's await, because another file may have been opened, the
                // page deleted or the form closed meanwhile.
                if (ct.IsCancellationRequested || grid.IsDisposed) { compact.Dispose(); return; }
                if (grid.Items.Contains(item))
                {
                    item.Thumb?.Dispose();
                    item.Thumb = compact;
                    // The aspect of the rendered image replaces the one read earlier through
                    // PdfSharp.
                    item.Aspect = compact.Height > 0 ? (float)compact.Width / compact.Height : item.Aspect;
                    grid.Invalidate();
                }
                else compact.Dispose();
            }

            // Each pass picks the first visible item still lacking a thumbnail, so scrolling moves
            // rendering to what is on screen. When none is left, it falls back to the lowest page
            // index not yet done.
            while (!ct.IsCancellationRequested && !grid.IsDisposed)
            {
                int next = -1;
                var (first, last) = grid.VisibleRange();
                for (var i = first; i <= last && i < grid.Items.Count; i++)
                {
                    var s = grid.Items[i].Source;
                    // Sources outside the renderer's page count, sources already picked and items
                    // that already have a thumbnail are skipped.
                    if (s < 0 || s >= pageCount || done[s] || grid.Items[i].Thumb != null) continue;
                    next = s;
                    break;
                }
                if (next < 0)
                {
                    while (nextFallback < pageCount && done[nextFallback]) nextFallback++;
                    // Every page has been picked, so the loop ends.
                    if (nextFallback >= pageCount) break;
                    next = nextFallback;
                }
                // Marked before rendering, so the same source is never picked twice.
                done[next] = true;
                // Deleted pages have no item left in the grid; their source is marked done and
                // skipped.
                if (!itemsBySource.TryGetValue(next, out var item) || !grid.Items.Contains(item)) continue;
                await Render(next, item);
            }
        }
        catch { }   // önizleme bir bonus; işlemin geri kalanını durdurmasın
        // Also null after a cancelled or interrupted render, since errors after loading are
        // swallowed above.
        return null;
    }

    // Miniatür bellekte küçük biçimde tutulur: önce 16-bit, olmazsa 24-bit kopya; ikisi de
    // olmazsa düz kopya.
    private static Bitmap CompactCopy(Bitmap src)
    {
        // 16-bit RGB565 uses 2 bytes per pixel and 24-bit uses 3. Neither has alpha, so the
        // background is cleared to white before drawing. If creating or drawing a format throws,
        // that bitmap is disposed and the next format is tried.
        foreach (var pf in new[] { System.Drawing.Imaging.PixelFormat.Format16bppRgb565,
                                   System.Drawing.Imaging.PixelFormat.Format24bppRgb })
        {
            Bitmap? bmp = null;
            try
            {
                bmp = new Bitmap(src.Width, src.Height, pf);
                using (var g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.White);
                    g.DrawImage(src, 0, 0, src.Width, src.Height);
                }
                return bmp;
            }
            catch { bmp?.Dispose(); /* o PixelFormat desteklenmiyor — sıradaki */ }
        }
        // Last resort: a plain copy in whatever format GDI+ picks.
        return new Bitmap(src);
    }

    // Miniatürlerin render genişliği (piksel).
    private const uint ThumbWidth = 120;

    /// <summary>
    /// Two cards: one writes a password-protected or password-free copy of a chosen PDF, the other
    /// saves its embedded images to a folder.
    /// </summary>
    private void BuildSecurityTab(RoundedPanel page)
    {
        // --- Parola koy / kaldır ---
        var passCard = new RoundedPanel
        {
            Fill = UiKit.Surface, BorderColor = UiKit.SurfaceLine, Radius = 12,
            Bounds = new Rectangle(16, 16, 688, 238),
        };
        page.Controls.Add(passCard);

        passCard.Controls.Add(DarkUi.IconBadge("\uE72E", new Rectangle(16, 16, 44, 44)));
        passCard.Controls.Add(DarkUi.MakeText("PDF parolası", new Rectangle(72, 14, 300, 26), 12f));
        passCard.Controls.Add(DarkUi.MakeText("Açmak için parola isteyen bir kopya oluşturur ya da parolayı kaldırır.",
            new Rectangle(72, 38, 600, 22), 9.25f, UiKit.InkSoft));

        var fileBox = new TextBox
        {
            BorderStyle = BorderStyle.None, BackColor = UiKit.Field, ForeColor = UiKit.Ink,
            Font = new Font("Segoe UI", 10f), ReadOnly = true,
            PlaceholderText = "PDF dosyası seçin…",
        };
        var pw1 = new TextBox
        {
            BorderStyle = BorderStyle.None, BackColor = UiKit.Field, ForeColor = UiKit.Ink,
            Font = new Font("Segoe UI", 11f), UseSystemPasswordChar = true,
            PlaceholderText = "Yeni parola",
        };
        var pw2 = new TextBox
        {
            BorderStyle = BorderStyle.None, BackColor = UiKit.Field, ForeColor = UiKit.Ink,
            Font = new Font("Segoe UI", 11f), UseSystemPasswordChar = true,
            PlaceholderText = "Parola (tekrar)",
        };
        passCard.Controls.Add(new FieldBox(fileBox) { Bounds = new Rectangle(16, 76, 512, 40) });
        var fileBtn = new PillButton { Text = "PDF seç…", Glyph = "\uE8B7", Bounds = new Rectangle(538, 76, 134, 40) };
        passCard.Controls.Add(fileBtn);
        passCard.Controls.Add(new FieldBox(pw1) { Bounds = new Rectangle(16, 128, 323, 40) });
        passCard.Controls.Add(new FieldBox(pw2) { Bounds = new Rectangle(349, 128, 323, 40) });
        var setBtn = new PillButton { Text = "Parola koy ve kaydet…", Glyph = "\uE72E", Primary = true, Bounds = new Rectangle(16, 180, 323, 42) };
        var clearBtn = new PillButton { Text = "Parolayı kaldır…", Glyph = "\uE785", Bounds = new Rectangle(349, 180, 323, 42) };
        passCard.Controls.Add(setBtn);
        passCard.Controls.Add(clearBtn);

        fileBtn.Click += (_, _) =>
        {
            using var dlg = new OpenFileDialog { Title = "PDF seçin", Filter = "PDF dosyaları|*.pdf" };
            if (dlg.ShowDialog(this) == DialogResult.OK) fileBox.Text = dlg.FileName;
        };

        setBtn.Click += async (_, _) =>
        {
            if (_busy) return;
            if (!File.Exists(fileBox.Text))
            {
                MessageBox.Show(this, "Önce bir PDF seçin.", "Welmetia");
                return;
            }
            // Checks run in order: the file exists, the password has at least 4 characters, and
            // the repeat matches. Each failure shows a message and stops before any dialog opens.
            if (pw1.Text.Length < 4)
            {
                MessageBox.Show(this, "Parola en az 4 karakter olmalı.", "Welmetia");
                return;
            }
            if (pw1.Text != pw2.Text)
            {
                MessageBox.Show(this, "Parolalar aynı değil.", "Welmetia");
                return;
            }
            using var save = new SaveFileDialog { Filter = "PDF dosyası|*.pdf", FileName = Path.GetFileNameWithoutExtension(fileBox.Text) + "_parolali.pdf" };
            if (save.ShowDialog(this) != DialogResult.OK) return;

            var src = fileBox.Text;
            var target = save.FileName;
            var password = pw1.Text;
            var tmp = TempBeside(target);
            try
            {
                var aes = await RunBusyAsync("parola konuyor…",
                    (_, ct) =>
                    {
                        bool usedAes;
                        // Pages are copied into a new document, and the security settings are
                        // applied to that copy only.
                        using (var doc = OpenPdf(src, PdfDocumentOpenMode.Import))
                        using (var outDoc = new PdfDocument())
                        {
                            foreach (var p in doc.Pages)
                            {
                                ct.ThrowIfCancellationRequested();
                                outDoc.AddPage(p);
                            }
                            // The same text is used as both the user and the owner password.
                            outDoc.SecuritySettings.UserPassword = password;
                            outDoc.SecuritySettings.OwnerPassword = password;
                            // Tries AES-256. If that call throws, the document keeps the
                            // encryption from the settings above and the message leaves out the
                            // AES note.
                            usedAes = TryUseAes256(outDoc);
                            ct.ThrowIfCancellationRequested();
                            outDoc.Save(tmp);
                        }
                        CommitTemp(tmp, target);
                        return usedAes;
                    });
                // The password fields are cleared only after a successful save; on failure they
                // keep their text.
                pw1.Clear(); pw2.Clear();
                MessageBox.Show(this, $"Parolalı PDF kaydedildi{(aes ? " (AES-256)" : "")}:\n{target}\n\n" +
                    "Parolayı unutursanız dosya açılamaz; Welmetia parolayı hiçbir yerde saklamaz.", "Welmetia");
            }
            catch (Exception ex) { ShowFailure("Kaydedilemedi: ", ex); }
            finally { TryDelete(tmp); }
        };

        clearBtn.Click += async (_, _) =>
        {
            if (_busy) return;
            if (!File.Exists(fileBox.Text))
            {
                MessageBox.Show(this, "Önce bir PDF seçin.", "Welmetia");
                return;
            }
            using var save = new SaveFileDialog { Filter = "PDF dosyası|*.pdf", FileName = Path.GetFileNameWithoutExtension(fileBox.Text) + "_parolasiz.pdf" };
            if (save.ShowDialog(this) != DialogResult.OK) return;

            var src = fileBox.Text;
            var target = save.FileName;
            var tmp = TempBeside(target);
            try
            {
                await RunBusyAsync("parola kaldırılıyor…",
                    (_, ct) =>
                    {
                        // OpenPdf asks for the password if the file needs one. The copy gets no
                        // security settings, so it is written without a password.
                        using (var doc = OpenPdf(src, PdfDocumentOpenMode.Import))
                        using (var outDoc = new PdfDocument())
                        {
                            foreach (var p in doc.Pages)
                            {
                                ct.ThrowIfCancellationRequested();
                                outDoc.AddPage(p);
                            }
                            ct.ThrowIfCancellationRequested();
                            outDoc.Save(tmp);
                        }
                        CommitTemp(tmp, target);
                        return true;
                    });
                MessageBox.Show(this, "Parolasız kopya kaydedildi:\n" + target, "Welmetia");
            }
            catch (OperationCanceledException ex) when (_lastRunCancelled) { ShowFailure("", ex); }
            catch (Exception ex)
            {
                // Any error other than a user cancellation gets an extra hint about owner
                // passwords.
                MessageBox.Show(this, "Parola kaldırılamadı: " + ex.Message +
                    "\n\n(Kısıtlamalı dosyalarda ayrıca \"sahip parolası\" gerekebilir.)", "Welmetia");
            }
            finally { TryDelete(tmp); }
        };

        // --- PDF'ten resim çıkar ---
        var imgCard = new RoundedPanel
        {
            Fill = UiKit.Surface, BorderColor = UiKit.SurfaceLine, Radius = 12,
            Bounds = new Rectangle(16, 266, 688, 214),
        };
        page.Controls.Add(imgCard);

        imgCard.Controls.Add(DarkUi.IconBadge("\uE91B", new Rectangle(16, 16, 44, 44), UiKit.AccentCyan));
        imgCard.Controls.Add(DarkUi.MakeText("Resimleri çıkar", new Rectangle(72, 14, 300, 26), 12f));
        imgCard.Controls.Add(DarkUi.MakeText("PDF'e gömülü fotoğraf ve resimleri bir klasöre kaydeder.",
            new Rectangle(72, 38, 600, 22), 9.25f, UiKit.InkSoft));
        imgCard.Controls.Add(DarkUi.InfoCard(new Rectangle(16, 74, 656, 62),
            "JPEG resimler olduğu gibi (kalite kaybı olmadan), diğerleri PNG olarak kaydedilir.\n" +
            "Bazı özel renk biçimlerindeki resimler atlanabilir; atlananların sayısı sonunda bildirilir.\n" +
            "Vektörel çizimler ve metin resim olmadığından çıkarılmaz.", 9f));

        var exportBtn = new PillButton
        {
            Text = "PDF seç ve resimleri çıkar…", Glyph = "\uE91B", Primary = true,
            Bounds = new Rectangle(16, 150, 656, 46),
        };
        imgCard.Controls.Add(exportBtn);

        exportBtn.Click += async (_, _) =>
        {
            if (_busy) return;
            using var dlg = new OpenFileDialog { Title = "Resimleri çıkarılacak PDF", Filter = "PDF dosyaları|*.pdf" };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;

            using var folder = new FolderBrowserDialog { Description = "Resimlerin kaydedileceği klasör" };
            if (folder.ShowDialog(this) != DialogResult.OK) return;

            var src = dlg.FileName;
            var outFolder = folder.SelectedPath;
            try
            {
                // Images are written straight into the chosen folder, with no temp file;
                // ExtractImages deletes its own files on cancellation.
                var (extracted, skipped) = await RunBusyAsync("resimler çıkarılıyor…", (progress, ct) =>
                {
                    using var doc = OpenPdf(src, PdfDocumentOpenMode.Import);
                    return ExtractImages(doc, outFolder, Path.GetFileNameWithoutExtension(src), progress, ct);
                });
                // Three outcomes: nothing found, some images saved (with an optional skipped
                // count), or only skipped images.
                var msg = extracted == 0 && skipped == 0
                    ? "Bu PDF'te çıkarılabilecek resim bulunamadı."
                    : $"{extracted} resim kaydedildi." + (skipped > 0 ? $"\n{skipped} resim desteklenmeyen biçimde olduğu için atlandı." : "");
                // With at least one image saved, the user may open the folder in Explorer; the
                // path is quoted so spaces survive. With none saved, the message is shown on its
                // own.
                if (extracted > 0 && MessageBox.Show(this, msg + "\n\nKlasörü açmak ister misiniz?", "Welmetia", MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    // A failure to start Explorer is ignored, since the export already succeeded.
                    try { System.Diagnostics.Process.Start("explorer.exe", "\"" + outFolder + "\""); } catch { }
                }
                else if (extracted == 0)
                {
                    MessageBox.Show(this, msg, "Welmetia");
                }
            }
            catch (Exception ex) { ShowFailure("Resimler çıkarılamadı: ", ex); }
        };
    }

    /// <summary>
    /// Returns whether switching the security handler to version 5 encryption worked. Any exception
    /// gives false and leaves the earlier settings in place.
    /// </summary>
    private static bool TryUseAes256(PdfDocument doc)
    {
        try
        {
            doc.SecurityHandler.SetEncryptionToV5(true);
            return true;
        }
        catch
        {
            return false;
        }
    }

    // Tüm sayfaların /XObject kaynaklarındaki gömülü resimleri klasöre yazar; aynı nesne ya da aynı
    // içerik bir kez kaydedilir. İptalde o ana kadar yazılan dosyalar silinir.
    private static (int Extracted, int Skipped) ExtractImages(PdfDocument doc, string folder, string baseName,
        IProgress<string>? progress = null, CancellationToken ct = default)
    {
        var extracted = 0;
        var skipped = 0;
        // Reference equality catches one image object that is used on several pages.
        var seenImages = new HashSet<PdfDictionary>(ReferenceComparer.Instance);
        // The SHA-1 hex of the final bytes catches separate objects with identical data. Such
        // duplicates are neither written nor counted.
        var seenContent = new HashSet<string>();
        var writtenFiles = new List<string>();
        for (var p = 0; p < doc.PageCount; p++)
        {
            // Cancellation is checked once per page, and all files written so far are deleted
            // before throwing.
            if (ct.IsCancellationRequested)
            {
                foreach (var partial in writtenFiles) TryDelete(partial);
                ct.ThrowIfCancellationRequested();
            }
            // Progress is reported on every tenth page: pages 1, 11, 21, and so on.
            if (p % 10 == 0) progress?.Report($"resimler çıkarılıyor (sayfa {p + 1}/{doc.PageCount})…");
            // Pages without a resource dictionary or without an /XObject dictionary are skipped;
            // Resolve follows indirect references.
            if (Resolve(doc.Pages[p].Elements["/Resources"]) is not PdfDictionary resources) continue;
            if (Resolve(resources.Elements["/XObject"]) is not PdfDictionary xObjects) continue;
            // The keys are copied with ToList before iterating over them.
            foreach (var name in xObjects.Elements.Keys.ToList())
            {
                if (Resolve(xObjects.Elements[name]) is not PdfDictionary obj) continue;
                // Only image XObjects that carry a stream are considered.
                if (obj.Elements.GetName("/Subtype") != "/Image" || obj.Stream == null) continue;
                if (!seenImages.Add(obj)) continue;   // birden çok sayfada paylaşılan aynı resim nesnesi
                try
                {
                    var (ext, bytes) = ImageBytes(obj);
                    if (bytes == null)
                    {
                        skipped++;
                        continue;
                    }
                    var hash = Convert.ToHexString(SHA1.HashData(bytes));
                    if (!seenContent.Add(hash)) continue;
                    // Named <base>_s<page>_<n><ext>, with n counting saved images from 1. For
                    // example, the third image saved, found on page 4, becomes report_s4_3.jpg.
                    var outPath = UniqueFile(folder, $"{baseName}_s{p + 1}_{extracted + 1}{ext}");
                    // Recorded before writing so a cancellation on a later page also removes this
                    // file.
                    writtenFiles.Add(outPath);
                    File.WriteAllBytes(outPath, bytes);
                    extracted++;
                }
                catch { skipped++; }   // desteklenmeyen/bozuk resim verisi diğer resimleri durdurmasın
            }
        }
        return (extracted, skipped);
    }

    // Dolaylı nesne başvurularını çözer.
    private static PdfItem? Resolve(PdfItem? item) => item is PdfSharp.Pdf.Advanced.PdfReference r ? r.Value : item;

    // Resmin dosya uzantısını ve baytlarını döndürür; desteklenmeyen biçimde ("", null).
    private static (string Ext, byte[]? Bytes) ImageBytes(PdfDictionary img)
    {
        // The filter is read as one name, as the single entry of a one-element array, or as
        // "multi" for chained filters, which then falls into the unsupported branch.
        var filter = Resolve(img.Elements["/Filter"]) switch
        {
            PdfName n => n.Value,
            PdfArray { Elements.Count: 1 } a => (Resolve(a.Elements[0]) as PdfName)?.Value,
            PdfArray => "multi",
            _ => null
        };
        // DCT (JPEG) and JPX (JPEG 2000) streams are written unchanged, with a matching extension.
        if (filter == "/DCTDecode") return (".jpg", img.Stream!.Value);
        if (filter == "/JPXDecode") return (".jp2", img.Stream!.Value);
        // Any filter other than none or Flate is unsupported.
        if (filter is not (null or "/FlateDecode")) return ("", null);   // CCITTFax/JBIG2 desteklenmiyor

        var width = img.Elements.GetInteger("/Width");
        var height = img.Elements.GetInteger("/Height");
        var bpc = img.Elements.GetInteger("/BitsPerComponent");
        var comps = Components(Resolve(img.Elements["/ColorSpace"]));
        // Raw pixels are decoded only for 8 bits per component with gray or RGB colour. For
        // example, an ICC profile with /N 4 fails here.
        if (width <= 0 || height <= 0 || bpc != 8 || comps is not (1 or 3)) return ("", null);
        if (img.Elements["/DecodeParms"] != null) return ("", null);   // /DecodeParms (ör. öngörücüler) işlenmiyor
        // Unfiltered streams use the stored bytes, while Flate streams use PdfSharp's decompressed
        // bytes.
        var raw = filter == null ? img.Stream!.Value : img.Stream!.UnfilteredValue;
        // Needs at least width · height · components bytes, computed in 64-bit; a 4×2 RGB image
        // needs 24.
        if (raw == null || raw.Length < (long)width * height * comps) return ("", null);

        using var bmp = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        var data = bmp.LockBits(new Rectangle(0, 0, width, height),
            System.Drawing.Imaging.ImageLockMode.WriteOnly,
            System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        // One row buffer is reused. Each row is copied to Scan0 + y · Stride because GDI+ pads
        // rows to a multiple of 4 bytes; a 5-pixel row of 15 bytes has a stride of 16.
        var row = new byte[width * 3];
        for (var y = 0; y < height; y++)
        {
            // Source rows are packed with no padding between them.
            var rowStart = y * width * comps;
            for (var x = 0; x < width; x++)
            {
                byte r, g, b;
                if (comps == 3)
                {
                    r = raw[rowStart + x * 3];
                    g = raw[rowStart + x * 3 + 1];
                    b = raw[rowStart + x * 3 + 2];
                }
                else
                {
                    // A gray value is copied to all three channels.
                    r = g = b = raw[rowStart + x];
                }
                // GDI+ 24bppRgb BGR dizilimi: 0=mavi kanal, 1=yeşil, 2=kırmızı
                row[x * 3] = b;
                row[x * 3 + 1] = g;
                row[x * 3 + 2] = r;
            }
            Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
        }
        bmp.UnlockBits(data);
        using var ms = new MemoryStream();
        bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        // Decoded pixels are always saved as PNG.
        return (".png", ms.ToArray());
    }

    // /ColorSpace'in bileşen sayısı: 3 = RGB, 1 = gri, ICCBased'de /N,
    // 0 = desteklenmeyen (desenli, adlandırılmış renk uzayı vb.)
    private static int Components(PdfItem? cs) => cs switch
    {
        PdfName n when n.Value is "/DeviceRGB" or "/CalRGB" => 3,
        PdfName n when n.Value is "/DeviceGray" or "/CalGray" => 1,
        PdfArray { Elements.Count: >= 2 } a when (Resolve(a.Elements[0]) as PdfName)?.Value == "/ICCBased"
            => (Resolve(a.Elements[1]) as PdfDictionary)?.Elements.GetInteger("/N") ?? 0,
        PdfArray { Elements.Count: >= 1 } a => (Resolve(a.Elements[0]) as PdfName)?.Value switch
        {
            "/CalRGB" => 3,
            "/CalGray" => 1,
            _ => 0
        },
        _ => 0
    };
}
