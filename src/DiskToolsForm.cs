/*
 * Builds a three-tab disk window. The first tab shows a folder-size tree with the largest files,
 * the second cleans old temp files and the Recycle Bin, and the third finds byte-identical files.
 * The tree scan, temp measuring and cleaning, and duplicate hashing run on worker threads through
 * Task.Run, and Recycle Bin queries run on a separate STA thread through RunSta; results reach the
 * UI thread after each await. Workers report progress only through Interlocked counters and a
 * phase string, which 250 ms timers read on the UI thread. Deletions picked in the analysis and
 * duplicate tabs go through SHFileOperation. Afterwards the in-memory tree or duplicate groups are
 * patched rather than rebuilt by a new scan.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Welmetia;

public sealed class DiskToolsForm : Form
{
    /// <summary>
    /// Colours the header icon in the constructor and the "gereksiz" (wasted bytes) text of
    /// duplicate group headers in DupList.
    /// </summary>
    public static readonly Color AccentAmber = Color.FromArgb(245, 158, 11);  // turuncu (amber)

    private const string GlyphDrive = "\uEDA2";
    /// <summary>
    /// 1024 * 1024 = 1,048,576 bytes. A file at or above this size is tracked on its own in its
    /// folder's BigFiles and in the global top list. A smaller file is folded into that folder's
    /// single aggregate row. The duplicate tab's third minimum-size option reuses this value.
    /// </summary>
    private const long BigFileThreshold = 1024 * 1024;
    /// <summary>The platform's path separator ("\\" on Windows).</summary>
    private static readonly string Sep = Path.DirectorySeparatorChar.ToString();

    private readonly DarkTabs _tabs = new();
    private readonly DarkCombo _drives = new();
    /// <summary>
    /// Shows the path of the node being viewed followed by its total size; AutoEllipsis is set in
    /// BuildAnalyzeTab so long paths are cut visually.
    /// </summary>
    private readonly Label _path = DarkUi.MakeText("", Rectangle.Empty, 10f, UiKit.Ink, ContentAlignment.MiddleLeft);
    /// <summary>
    /// Holds SizeItem rows for the current node: one per subfolder, one per large file, plus at
    /// most one row that sums all files under 1 MB. Rows are ordered largest first.
    /// </summary>
    private readonly SizeList _items = new();
    /// <summary>
    /// Lists up to 50 entries from _topFiles whose path lies under the folder being viewed, so it
    /// narrows as the user drills down.
    /// </summary>
    private readonly DarkListBox _bigFiles = new(UiKit.Field, 42) { ItemGlyph = Glyphs.File };
    /// <summary>
    /// The same button starts and stops a scan: ScanAsync switches it to "Durdur" with danger
    /// styling and its finally block restores it.
    /// </summary>
    private readonly PillButton _scanBtn = new() { Text = "Tara", Glyph = Glyphs.Search, Primary = true };
    /// <summary>
    /// Enabled only while the viewed node has a parent; ShowNode sets it on every navigation.
    /// </summary>
    private readonly PillButton _upBtn = new() { Text = "Yukarı", Glyph = "\uE70E", Enabled = false };
    private readonly PillButton _showBtn = new() { Text = "Klasörde göster", Glyph = Glyphs.Folder, Enabled = false };
    private readonly PillButton _recycleBtn = new() { Text = "Geri Dönüşüm Kutusu'na gönder", Glyph = Glyphs.Delete, Danger = true, Enabled = false };
    private readonly Label _scanStatus = DarkUi.MakeText("Bir sürücü veya klasör seçip \"Tara\"ya basın.", Rectangle.Empty, 9.75f, UiKit.InkSoft, ContentAlignment.MiddleLeft);
    /// <summary>
    /// Runs only while a scan is in progress and rewrites _scanStatus from the Interlocked counters
    /// every 250 ms.
    /// </summary>
    private readonly System.Windows.Forms.Timer _progressTimer = new() { Interval = 250 };

    /// <summary>
    /// The root of the last completed scan; RecycleSelected edits this tree in place after a
    /// deletion instead of rescanning.
    /// </summary>
    private DirNode? _root;
    /// <summary>
    /// The node currently listed in _items; Up, Backspace, Enter and double-click all move it
    /// through ShowNode.
    /// </summary>
    private DirNode? _current;
    /// <summary>
    /// The up-to-100 largest files of the last scan, largest first; RecycleSelected removes deleted
    /// files and everything under a deleted folder from it.
    /// </summary>
    private List<BigFile> _topFiles = new();
    /// <summary>
    /// Non-null exactly while a scan runs, which is how the scan button's click handler tells
    /// "start" from "cancel".
    /// </summary>
    private CancellationTokenSource? _scanCts;
    /// <summary>
    /// Last folder picked with "Klasör seç…"; the combo holds it as a "Klasör: " string that
    /// SelectedRoot strips again.
    /// </summary>
    private string? _customFolder;
    /// <summary>
    /// Set by UpdateActions from whichever list has a selection; null disables both action buttons.
    /// </summary>
    private string? _selectedPath;
    /// <summary>
    /// Chooses Directory.Exists or File.Exists when RecycleSelected checks whether the item is
    /// gone.
    /// </summary>
    private bool _selectedIsDir;
    /// <summary>
    /// Written by the scan worker with Interlocked and read by the progress timer on the UI thread;
    /// ScanAsync zeroes both before each scan.
    /// </summary>
    private long _scanFiles, _scanBytes;

    // clean tab
    private readonly DarkCheck _cleanTemp = new() { Text = "Geçici dosyalar (%TEMP%)" };
    private readonly DarkCheck _cleanBin = new() { Text = "Geri Dönüşüm Kutusu" };
    /// <summary>
    /// The "—" text doubles as a "never measured" marker: the tab handler in the constructor starts
    /// MeasureAsync only while it is still shown.
    /// </summary>
    private readonly Label _tempSize = DarkUi.MakeText("—", Rectangle.Empty, 10.5f, UiKit.AccentSoft, ContentAlignment.MiddleRight);
    private readonly Label _binSize = DarkUi.MakeText("—", Rectangle.Empty, 10.5f, UiKit.AccentSoft, ContentAlignment.MiddleRight);
    private readonly Label _cleanStatus = DarkUi.MakeText("", Rectangle.Empty, 9.75f, UiKit.InkSoft, ContentAlignment.MiddleLeft);
    private readonly PillButton _measureBtn = new() { Text = "Boyutları hesapla", Glyph = Glyphs.Refresh };
    private readonly PillButton _cleanBtn = new() { Text = "Seçilenleri temizle", Glyph = Glyphs.Eraser, Danger = true };

    // duplicates tab
    private const ushort FOF_ALLOWUNDO = 0x40;
    /// <summary>
    /// FOF_ALLOWUNDO makes SHFileOperation move deleted items to the Recycle Bin where the drive
    /// has one, and FOF_WANTNUKEWARNING makes the shell warn when an item would be deleted
    /// permanently instead.
    /// </summary>
    private const ushort FOF_WANTNUKEWARNING = 0x4000;

    /// <summary>
    /// Draws group headers and their files in one list; its Groups list is also the data that the
    /// select, clear and delete buttons act on.
    /// </summary>
    private readonly DupList _dupList = new();
    /// <summary>
    /// Minimum file size filter; FindDuplicatesAsync maps its index to a byte count, and any index
    /// other than 0, 2 or 3 means 100 KB.
    /// </summary>
    private readonly DarkCombo _dupMin = new();
    private readonly Label _dupPath = DarkUi.MakeText("Taranacak klasörü seçin.", Rectangle.Empty, 10f, UiKit.InkSoft, ContentAlignment.MiddleLeft);
    private readonly PillButton _dupScanBtn = new() { Text = "Kopyaları bul", Glyph = Glyphs.Search, Primary = true };
    private readonly PillButton _dupAutoBtn = new() { Text = "Her grupta biri hariç seç", Glyph = "\uE73A", Enabled = false };
    private readonly PillButton _dupClearBtn = new() { Text = "Seçimi temizle", Glyph = "\uE894", Enabled = false };
    private readonly PillButton _dupRecycleBtn = new() { Text = "Seçilenleri Geri Dönüşüm Kutusu'na gönder", Glyph = Glyphs.Delete, Danger = true, Enabled = false };
    private readonly Label _dupStatus = DarkUi.MakeText("", Rectangle.Empty, 9.75f, UiKit.InkSoft, ContentAlignment.MiddleLeft);
    /// <summary>
    /// Refreshes _dupStatus every 250 ms while FindDuplicatesAsync runs.
    /// </summary>
    private readonly System.Windows.Forms.Timer _dupTimer = new() { Interval = 250 };
    /// <summary>
    /// Non-null only during a duplicate search; the search button cancels through it instead of
    /// starting a second search.
    /// </summary>
    private CancellationTokenSource? _dupCts;
    private string? _dupFolder;
    /// <summary>
    /// Files enumerated and hash attempts made, updated by the worker with Interlocked; a file
    /// hashed partially and then fully counts twice in the second counter.
    /// </summary>
    private long _dupProgFiles, _dupProgHashed;
    /// <summary>
    /// Prefix for the progress text; the worker switches it from "Taranıyor:" to
    /// "Karşılaştırılıyor:" once enumeration ends.
    /// </summary>
    private string _dupPhase = "";

    /// <summary>
    /// All three pages share pageBounds directly below the 44-pixel tab strip. Tabs are added in
    /// the order 0, 1, 2, and the Changed handler relies on that: index 1 is the cleanup tab.
    /// </summary>
    public DiskToolsForm()
    {
        DarkUi.PrepareForm(this, "Welmetia: Disk Analizi ve Temizlik", new Size(900, 700));
        int top = DarkUi.AddHeader(this, GlyphDrive, AccentAmber, "Welmetia: Disk Analizi ve Temizlik");
        var pageBounds = new Rectangle(20, top + 44, 860, 556);

        BuildAnalyzeTab(_tabs.Add(this, "Disk analizi", GlyphDrive, new Rectangle(20, top, 200, 44), pageBounds));
        BuildCleanTab(_tabs.Add(this, "Temizlik", Glyphs.Eraser, new Rectangle(226, top, 170, 44), pageBounds));
        BuildDuplicatesTab(_tabs.Add(this, "Kopya dosyalar", Glyphs.Copy, new Rectangle(402, top, 200, 44), pageBounds));
        _tabs.Select(0);
        // Sizes are measured lazily on the first visit to the cleanup tab; after the first result
        // the labels no longer show "—", so later visits do not measure again.
        _tabs.Changed += i => { if (i == 1 && _tempSize.Text == "—") MeasureAsync(); };
        // Cancelling both tokens lets running workers stop with OperationCanceledException; the
        // async methods check IsDisposed before touching controls afterwards.
        FormClosing += (_, _) => { _scanCts?.Cancel(); _dupCts?.Cancel(); _progressTimer.Stop(); _dupTimer.Stop(); };
    }

    // region ------------------------------------------------------- Disk analizi tab

    private void BuildAnalyzeTab(RoundedPanel page)
    {
        // Fills the drive combo and preselects the first drive before the combo is placed on the
        // page.
        FillDrives();
        _drives.Bounds = new Rectangle(16, 16, 420, 40);
        page.Controls.Add(_drives);

        var pickFolder = new PillButton { Text = "Klasör seç…", Glyph = Glyphs.Folder, Bounds = new Rectangle(446, 16, 160, 40) };
        page.Controls.Add(pickFolder);
        _scanBtn.Bounds = new Rectangle(616, 16, 228, 40);
        page.Controls.Add(_scanBtn);

        _upBtn.Bounds = new Rectangle(16, 66, 120, 36);
        page.Controls.Add(_upBtn);
        _path.Bounds = new Rectangle(146, 66, 698, 36);
        _path.AutoEllipsis = true;
        page.Controls.Add(_path);

        var left = new RoundedPanel { Fill = UiKit.Field, BorderColor = UiKit.FieldLine, Radius = 10, Bounds = new Rectangle(16, 110, 520, 376) };
        _items.Bounds = new Rectangle(6, 6, 508, 364);
        left.Controls.Add(_items);
        page.Controls.Add(left);

        var right = new RoundedPanel { Fill = UiKit.Field, BorderColor = UiKit.FieldLine, Radius = 10, Bounds = new Rectangle(546, 110, 298, 376) };
        right.Controls.Add(DarkUi.MakeText("En büyük dosyalar", new Rectangle(12, 6, 274, 30), 10.5f));
        _bigFiles.Bounds = new Rectangle(6, 40, 286, 330);
        // Each big-file row shows the file name as its main text and "size · folder" as its second
        // line; non-BigFile items fall back to ToString.
        _bigFiles.PrimaryText = o => o is BigFile f ? Path.GetFileName(f.Path) ?? "" : o?.ToString() ?? "";
        _bigFiles.SecondaryText = o => o is BigFile f ? DarkUi.FormatBytes(f.Size) + "  ·  " + Path.GetDirectoryName(f.Path) : null;
        right.Controls.Add(_bigFiles);
        page.Controls.Add(right);

        _showBtn.Bounds = new Rectangle(16, 496, 180, 40);
        _recycleBtn.Bounds = new Rectangle(206, 496, 270, 40);
        _scanStatus.Bounds = new Rectangle(486, 496, 358, 40);
        _scanStatus.AutoEllipsis = true;
        page.Controls.Add(_showBtn);
        page.Controls.Add(_recycleBtn);
        page.Controls.Add(_scanStatus);

        pickFolder.Click += (_, _) =>
        {
            using var dlg = new FolderBrowserDialog { Description = "Taranacak klasörü seçin" };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            _customFolder = dlg.SelectedPath;
            // Only the last combo item can be a custom folder. A previous "Klasör: " entry is
            // replaced, so at most one custom folder sits after the drives.
            if (_drives.Items.Count > 0 && _drives.Items[^1] is string s && s.StartsWith("Klasör: "))
                _drives.Items.RemoveAt(_drives.Items.Count - 1);
            _drives.Items.Add("Klasör: " + _customFolder);
            _drives.SelectedIndex = _drives.Items.Count - 1;
            _drives.Invalidate();
        };
        _scanBtn.Click += async (_, _) =>
        {
            // While a scan runs _scanCts is set, so this click only requests cancellation;
            // ScanAsync's finally block resets the button.
            if (_scanCts is not null) { _scanCts.Cancel(); return; }
            await ScanAsync();
        };
        // Moves to the parent node; the button is disabled at the root, and the null check covers
        // the time before any scan.
        _upBtn.Click += (_, _) => { if (_current?.Parent is not null) ShowNode(_current.Parent); };
        // Only directory rows carry a Dir, so double-click and Enter do nothing on file rows or
        // the small-files aggregate row.
        _items.DoubleClick += (_, _) => { if (_items.SelectedItem is SizeItem { Dir: { } d }) ShowNode(d); };
        _items.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter && _items.SelectedItem is SizeItem { Dir: { } d }) ShowNode(d);
            else if (e.KeyCode == Keys.Back && _current?.Parent is not null) ShowNode(_current.Parent);
        };
        // Both lists feed one selection; the fromBigList flag tells UpdateActions which list
        // raised the event.
        _items.SelectedIndexChanged += (_, _) => UpdateActions(fromBigList: false);
        _bigFiles.SelectedIndexChanged += (_, _) => UpdateActions(fromBigList: true);
        _showBtn.Click += (_, _) => ShowInExplorer();
        _recycleBtn.Click += (_, _) => RecycleSelected();
        // Reads the counters with Interlocked.Read because the scan thread keeps writing them
        // while this runs on the UI thread.
        _progressTimer.Tick += (_, _) =>
            _scanStatus.Text = $"Taranıyor… {Interlocked.Read(ref _scanFiles):N0} dosya, {DarkUi.FormatBytes(Interlocked.Read(ref _scanBytes))}";
    }

    /// <summary>
    /// Lists only ready fixed and removable drives. A drive whose properties throw is skipped by
    /// the empty catch instead of aborting the list. A blank volume label falls back to "Yerel
    /// Disk" or "Çıkarılabilir".
    /// </summary>
    private void FillDrives()
    {
        _drives.Items.Clear();
        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                if (!drive.IsReady || drive.DriveType is not (DriveType.Fixed or DriveType.Removable)) continue;
                string label = string.IsNullOrWhiteSpace(drive.VolumeLabel)
                    ? drive.DriveType == DriveType.Fixed ? "Yerel Disk" : "Çıkarılabilir"
                    : drive.VolumeLabel;
                // The display text shows drive letter, label, free space and total size, while
                // Root keeps the real path; DriveChoice.ToString returns the text for the combo.
                _drives.Items.Add(new DriveChoice(drive.RootDirectory.FullName,
                    $"{drive.Name.TrimEnd('\\')} ({label}) — {DarkUi.FormatBytes(drive.AvailableFreeSpace)} boş / {DarkUi.FormatBytes(drive.TotalSize)}"));
            }
            catch { }
        }
        // With no usable drive the combo stays empty and SelectedRoot returns null, so ScanAsync
        // only shows a hint.
        if (_drives.Items.Count > 0) _drives.SelectedIndex = 0;
    }

    /// <summary>
    /// Returns a drive root, or a custom folder with its "Klasör: " prefix removed; for example
    /// "Klasör: D:\Photos" yields "D:\Photos". Any other item gives null.
    /// </summary>
    private string? SelectedRoot() =>
        _drives.SelectedItem is DriveChoice choice ? choice.Root
        : _drives.SelectedItem is string s && s.StartsWith("Klasör: ") ? s["Klasör: ".Length..]
        : null;

    /// <summary>
    /// Runs Scan on a worker, then shows the new tree from its root. Cancellation and other errors
    /// only change the status text, and _root and _topFiles keep their previous values in those
    /// cases.
    /// </summary>
    private async Task ScanAsync()
    {
        string? root = SelectedRoot();
        if (root is null || !Directory.Exists(root))
        {
            _scanStatus.Text = "Taranacak bir sürücü veya klasör seçin.";
            return;
        }

        // Setting _scanCts here is what switches the scan button to cancel mode for the rest of
        // the scan.
        _scanCts = new CancellationTokenSource();
        var ct = _scanCts.Token;
        _scanBtn.Text = "Durdur";
        _scanBtn.Glyph = Glyphs.Stop;
        _scanBtn.Primary = false;
        _scanBtn.Danger = true;
        // Both lists are cleared at once so old rows are not shown during the new scan.
        _items.Items.Clear();
        _bigFiles.Items.Clear();
        _scanFiles = 0;
        _scanBytes = 0;
        _progressTimer.Start();
        // Used only to print the elapsed whole seconds in the final status.
        var started = DateTime.Now;

        try
        {
            // Passing ct to Task.Run too makes a cancel that arrives before the worker starts
            // surface as OperationCanceledException.
            var (scannedRoot, top) = await Task.Run(() => Scan(root, ct), ct);
            _root = scannedRoot;
            _topFiles = top;
            // ShowNode fills both lists from the new tree and the new top list, so _topFiles must
            // be assigned before this call.
            ShowNode(_root);
            _scanStatus.Text = $"Bitti: {_root.FileCount:N0} dosya, {DarkUi.FormatBytes(_root.Size)} ({(DateTime.Now - started).TotalSeconds:0} sn). Erişilemeyen klasörler atlandı.";
        }
        catch (OperationCanceledException)
        {
            _scanStatus.Text = "Tarama durduruldu.";
        }
        catch (Exception ex)
        {
            _scanStatus.Text = "Taranamadı: " + ex.Message;
        }
        finally
        {
            _progressTimer.Stop();
            _scanCts?.Dispose();
            // Clearing the field returns the scan button to start mode; the next click creates a
            // fresh source.
            _scanCts = null;
            // The form may have closed during the await, in which case its controls must not be
            // touched.
            if (!IsDisposed)
            {
                _scanBtn.Text = "Tara";
                _scanBtn.Glyph = Glyphs.Search;
                _scanBtn.Danger = false;
                _scanBtn.Primary = true;
            }
        }
    }

    /// <summary>Yönetici değilken erişilemeyen klasörler (ör. System Volume Information) sessizce atlanır.
    /// Bağlantı noktaları (reparse point) izlenmez; böylece aynı dosya iki kez sayılmaz.</summary>
    private (DirNode root, List<BigFile> top) Scan(string rootPath, CancellationToken ct)
    {
        var allBigFiles = new List<BigFile>();      // en büyük 100, sonda seçilir
        // Recursion is off because Scan walks folders itself, so each folder becomes its own
        // DirNode. Skipping reparse points means junctions and symbolic links are never followed.
        var options = new EnumerationOptions
        {
            IgnoreInaccessible = true,
            RecurseSubdirectories = false,
            AttributesToSkip = FileAttributes.ReparsePoint,
            ReturnSpecialDirectories = false,
        };

        // Keeps a trailing backslash only for drive roots: "C:\" trims to "C:" and gets "\" back,
        // while "D:\Data\" becomes "D:\Data".
        var root = new DirNode(rootPath.TrimEnd('\\') + (rootPath.EndsWith(@":\") ? @"\" : ""), null);
        // An explicit stack walks the tree without recursion, so a very deep folder tree cannot
        // overflow the call stack.
        var stack = new Stack<DirNode>();
        stack.Push(root);
        var all = new List<DirNode>();          // boyutları aşağıdan yukarı toplamak için düzleştirilmiş liste

        while (stack.Count > 0)
        {
            // Cancellation is checked once per folder; a single huge folder is enumerated to the
            // end before the next check.
            ct.ThrowIfCancellationRequested();
            var node = stack.Pop();
            // A node enters 'all' before any of its children, because children are pushed only
            // while their parent is being processed; the size pass below relies on this order.
            all.Add(node);

            IEnumerable<FileSystemInfo> infos;
            // A folder that cannot be opened keeps zero size and no children, but it still sits in
            // the tree.
            try { infos = new DirectoryInfo(node.Path).EnumerateFileSystemInfos("*", options); }
            catch { continue; }

            try
            {
                // Enumeration is lazy, so errors can surface mid-loop. The outer catch keeps
                // whatever was counted for this folder before the error.
                foreach (var info in infos)
                {
                    if (info is FileInfo f)
                    {
                        long len;
                        // A file whose length cannot be read is left out of every count.
                        try { len = f.Length; } catch { continue; }
                        node.OwnSize += len;
                        node.OwnFiles++;
                        Interlocked.Increment(ref _scanFiles);
                        Interlocked.Add(ref _scanBytes, len);

                        if (len >= BigFileThreshold)
                        {
                            // The same file goes into two lists: the folder's own list for the
                            // tree view and the flat list from which the global top 100 is chosen.
                            node.BigFiles.Add(new BigFile(f.FullName, len));
                            allBigFiles.Add(new BigFile(f.FullName, len));
                        }
                        else
                        {
                            // Files under the threshold are only summed, which later produces one
                            // aggregate row per folder instead of thousands of tiny rows.
                            node.SmallSize += len;
                            node.SmallCount++;
                        }
                    }
                    else if (info is DirectoryInfo d)
                    {
                        var child = new DirNode(d.FullName, node);
                        node.Dirs.Add(child);
                        stack.Push(child);
                    }
                }
            }
            catch { }
        }

        // En derinden köke doğru boyut/sayı eklemesi.
        for (int i = all.Count - 1; i >= 0; i--)
        {
            // Walking 'all' backwards handles every child before its parent. If folder A has 5 MB
            // of its own files and children B = 3 MB and C = 2 MB, then A.Size = 5 + 3 + 2 = 10
            // MB, and B and C were summed first.
            var n = all[i];
            n.Size = n.OwnSize + n.Dirs.Sum(c => c.Size);
            n.FileCount = n.OwnFiles + n.Dirs.Sum(c => c.FileCount);
        }

        // The 100 largest files, the largest first.
        var top = allBigFiles.OrderByDescending(b => b.Size).Take(100).ToList();
        return (root, top);
    }

    /// <summary>
    /// Rebuilds both lists for one node and resets the action buttons. Navigation, the end of a
    /// scan and every deletion go through here.
    /// </summary>
    private void ShowNode(DirNode node)
    {
        _current = node;
        _path.Text = node.Path + "   ·   " + DarkUi.FormatBytes(node.Size);
        _upBtn.Enabled = node.Parent is not null;

        var list = new List<SizeItem>();
        foreach (var d in node.Dirs)
            list.Add(new SizeItem(Path.GetFileName(d.Path.TrimEnd('\\')), d.Size, d, null, d.FileCount));
        foreach (var f in node.BigFiles)
            list.Add(new SizeItem(Path.GetFileName(f.Path), f.Size, null, f.Path, 0));
        if (node.SmallCount > 0)
            list.Add(new SizeItem($"(1 MB altı {node.SmallCount:N0} dosya)", node.SmallSize, null, null, node.SmallCount));
        // Largest first; directories, big files and the aggregate row are mixed together by size
        // alone.
        list.Sort((a, b) => b.Size.CompareTo(a.Size));

        // Kept at least 1 so the total handed to the list is never zero, even for an empty folder.
        _items.Total = Math.Max(1, node.Size);
        _items.BeginUpdate();
        _items.Items.Clear();
        // At most 500 rows are shown; smaller entries beyond that are left out of the view but
        // remain in the tree totals.
        foreach (var item in list.Take(500)) _items.Items.Add(item);
        _items.EndUpdate();

        // The trailing separator keeps sibling folders apart: with prefix "C:\Foo\", a file in
        // "C:\FooBar\x.bin" does not match.
        string prefix = node.Path.EndsWith(Sep) ? node.Path : node.Path + Sep;
        _bigFiles.BeginUpdate();
        _bigFiles.Items.Clear();
        foreach (var f in _topFiles.Where(f => f.Path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).Take(50))
            _bigFiles.Items.Add(f);
        _bigFiles.EndUpdate();
        // New list contents mean no selection, so the action buttons are reset for the new view.
        UpdateActions(fromBigList: false);
    }

    /// <summary>
    /// Keeps one selection across the two lists. Selecting in one list clears the other, and
    /// _selectedPath and _selectedIsDir then drive the Explorer and delete buttons.
    /// </summary>
    private void UpdateActions(bool fromBigList)
    {
        _selectedPath = null;
        if (fromBigList && _bigFiles.SelectedItem is BigFile bf)
        {
            // ClearSelected raises _items' own SelectedIndexChanged, and that nested
            // UpdateActions(false) call runs to the end first; the assignments below run after it
            // and win.
            _items.ClearSelected();
            _selectedPath = bf.Path;
            _selectedIsDir = false;
        }
        else if (!fromBigList && _items.SelectedItem is SizeItem si)
        {
            // Clearing only when something is selected avoids a needless nested selection event.
            if (_bigFiles.SelectedIndex >= 0) _bigFiles.ClearSelected();
            if (si.Dir is not null) { _selectedPath = si.Dir.Path; _selectedIsDir = true; }
            else if (si.FilePath is not null) { _selectedPath = si.FilePath; _selectedIsDir = false; }
        }

        _showBtn.Enabled = _selectedPath is not null;
        // Taramanın kökü silinemez
        _recycleBtn.Enabled = _selectedPath is not null && !(_selectedIsDir && (_current?.Parent is null && _selectedPath == _root?.Path));
        // On a drive without a Recycle Bin, as judged by HasRecycleBin, the button warns that
        // deletion is permanent.
        _recycleBtn.Text = _selectedPath is null || HasRecycleBin(_selectedPath)
            ? "Geri Dönüşüm Kutusu'na gönder"
            : "Kalıcı olarak sil";
    }

    private void ShowInExplorer()
    {
        if (_selectedPath is null) return;
        // The /select switch opens Explorer on the parent folder with the item highlighted;
        // failures to start Explorer are ignored.
        try { Process.Start("explorer.exe", $"/select,\"{_selectedPath}\""); } catch { }
    }

    /// <summary>
    /// Deletes the selected item through the shell and then patches the tree. Success is judged by
    /// whether the path still exists, not only by the shell's return code.
    /// </summary>
    private void RecycleSelected()
    {
        if (_selectedPath is null) return;
        var path = _selectedPath;
        bool isDir = _selectedIsDir;

        // Blocks deleting a whole drive: for "C:\" the root trimmed is "C:", and so is the path
        // trimmed.
        if (isDir && Path.GetPathRoot(path)?.TrimEnd('\\') == path.TrimEnd('\\'))
        {
            _scanStatus.Text = "Bir sürücünün tamamı silinemez.";
            return;
        }

        // Without a Recycle Bin the shell would delete permanently, so the user must confirm
        // first; the default button is No.
        bool permanent = !HasRecycleBin(path);
        if (permanent && MessageBox.Show(this,
            "Bu sürücüde Geri Dönüşüm Kutusu yok; dosyalar kalıcı olarak silinecek.\n\n" + path + "\n\nDevam edilsin mi?",
            "Welmetia", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;

        // The form's handle is passed as the owner window for any dialog the shell shows.
        int result = ShellRecycle(path, Handle);
        bool gone = isDir ? !Directory.Exists(path) : !File.Exists(path);
        // Even with a nonzero result, the tree is updated when the item is in fact gone.
        if (result != 0 || !gone)
        {
            _scanStatus.Text = gone ? "Silindi." : "Silinmedi (iptal edildi veya erişim reddedildi).";
            if (!gone) return;
        }

        // Ağacı yeniden tarama; sadece etkilenen düğümleri güncelle.
        if (_current is not null)
        {
            // The removed size and count are subtracted from the current node and each ancestor in
            // the loop further down.
            long removedSize = 0;
            long removedCount = 0;
            // The item may be a subfolder of the current node; its totals cover its whole subtree.
            var dir = _current.Dirs.FirstOrDefault(d => string.Equals(d.Path, path, StringComparison.OrdinalIgnoreCase));
            if (dir is not null)
            {
                removedSize = dir.Size;
                removedCount = dir.FileCount;
                _current.Dirs.Remove(dir);
            }
            // Or it may be a large file directly in the current node.
            var file = _current.BigFiles.FirstOrDefault(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase));
            if (file is not null)
            {
                removedSize = file.Size;
                removedCount = 1;
                _current.BigFiles.Remove(file);
                // A file counts toward its folder's own size, while a removed subfolder never did,
                // so OwnSize changes only in this branch.
                _current.OwnSize -= file.Size;
            }

            // Dosya daha derindeki bir klasörde olabilir (En büyük dosyalar listesi); sahibi olan düğüm bulunup güncellenir.
            if (dir is null && file is null)
            {
                // A file picked from the "largest files" list can sit several levels below the
                // current node, so its owner node is found from the root.
                var owner = FindNodeOf(_root, Path.GetDirectoryName(path) ?? "");
                var ownFile = owner?.BigFiles.FirstOrDefault(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase));
                if (owner is not null && ownFile is not null)
                {
                    owner.BigFiles.Remove(ownFile);
                    owner.OwnSize -= ownFile.Size;
                    // Walks from the owner up to the root, taking the file's size and one file off
                    // every level.
                    for (var n = owner; n is not null; n = n.Parent) { n.Size -= ownFile.Size; n.FileCount -= 1; }
                }
            }
            else
            {
                for (var n = _current; n is not null; n = n.Parent)
                {
                    n.Size -= removedSize;
                    n.FileCount -= removedCount;
                }
            }

            // Removes the item itself and, for a folder, every top-list entry inside it; the
            // trailing separator keeps "C:\A" from matching "C:\AB".
            _topFiles.RemoveAll(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase) ||
                                     f.Path.StartsWith(path.TrimEnd(Sep[0]) + Sep, StringComparison.OrdinalIgnoreCase));
            // Redraws the same node so the removed row disappears and the sizes show the new
            // totals.
            ShowNode(_current);
        }
        // Overwrites any earlier status with the final message that names the file or folder.
        _scanStatus.Text = (permanent ? "Kalıcı olarak silindi: " : "Geri Dönüşüm Kutusu'na gönderildi: ") + Path.GetFileName(path.TrimEnd(Sep[0]));
    }

    /// <summary>
    /// Finds the tree node for a folder path by going down only into the child whose path is that
    /// folder or a parent of it. For "C:\A\B" from root "C:\" it goes to "C:\A", then to "C:\A\B".
    /// It returns null when no node matches.
    /// </summary>
    private static DirNode? FindNodeOf(DirNode? node, string dirPath)
    {
        if (node is null) return null;
        // Separators are trimmed on both sides so "C:\" (root) and "C:" compare equal.
        if (string.Equals(node.Path.TrimEnd(Sep[0]), dirPath.TrimEnd(Sep[0]), StringComparison.OrdinalIgnoreCase)) return node;
        foreach (var d in node.Dirs)
            if (dirPath.StartsWith(d.Path.TrimEnd(Sep[0]) + Sep, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(d.Path.TrimEnd(Sep[0]), dirPath.TrimEnd(Sep[0]), StringComparison.OrdinalIgnoreCase))
                return FindNodeOf(d, dirPath);
        return null;
    }

    // region ------------------------------------------------------- Temizlik tab

    private void BuildCleanTab(RoundedPanel page)
    {
        var panel = new RoundedPanel { Fill = UiKit.Field, BorderColor = UiKit.FieldLine, Radius = 12, Bounds = new Rectangle(16, 16, 828, 210) };

        panel.Controls.Add(DarkUi.IconBadge(Glyphs.File, new Rectangle(16, 18, 44, 44)));
        _cleanTemp.Bounds = new Rectangle(74, 18, 500, 24);
        _cleanTemp.Checked = true;   // varsayılan açık
        panel.Controls.Add(_cleanTemp);
        panel.Controls.Add(DarkUi.MakeText("Programların bıraktığı geçici dosyalar. 1 günden eski olanlar silinir; o an kullanımda olanlar atlanır.", new Rectangle(102, 42, 560, 22), 8.75f, UiKit.InkSoft));
        _tempSize.Bounds = new Rectangle(660, 18, 150, 44);
        panel.Controls.Add(_tempSize);

        panel.Controls.Add(new Panel { Bounds = new Rectangle(16, 80, 796, 1), BackColor = UiKit.FieldLine });

        panel.Controls.Add(DarkUi.IconBadge(Glyphs.Delete, new Rectangle(16, 96, 44, 44)));
        _cleanBin.Bounds = new Rectangle(74, 96, 500, 24);
        panel.Controls.Add(_cleanBin);
        panel.Controls.Add(DarkUi.MakeText("Silinmiş dosyalar kalıcı olarak kaldırılır; geri getirilemez.", new Rectangle(102, 120, 560, 22), 8.75f, UiKit.InkSoft));
        _binSize.Bounds = new Rectangle(660, 96, 150, 44);
        panel.Controls.Add(_binSize);

        _measureBtn.Bounds = new Rectangle(16, 156, 200, 40);
        panel.Controls.Add(_measureBtn);
        _cleanStatus.Bounds = new Rectangle(228, 156, 584, 40);
        panel.Controls.Add(_cleanStatus);
        page.Controls.Add(panel);

        _cleanBtn.Bounds = new Rectangle(16, 240, 828, 50);
        page.Controls.Add(_cleanBtn);

        page.Controls.Add(DarkUi.InfoCard(new Rectangle(16, 306, 828, 64),
            "Daha fazla yer için Windows'un kendi Disk Temizleme aracı, sistem güncellemesi artıklarını ve sistem önbelleklerini de\n" +
            "temizleyebilir (yönetici izni ister). Büyük dosyaları bulmak için \"Disk analizi\" sekmesini kullanın.", 9f));

        var cleanMgr = new PillButton { Text = "Windows Disk Temizleme'yi aç", Glyph = Glyphs.Cog, Bounds = new Rectangle(16, 382, 300, 42) };
        page.Controls.Add(cleanMgr);

        // Recalculates both sizes on request; the tab-change handler calls the same method on the
        // first visit.
        _measureBtn.Click += async (_, _) => await MeasureAsync();
        _cleanBtn.Click += async (_, _) => await CleanAsync();
        // UseShellExecute lets the shell find Windows' own disk cleanup program by name; errors
        // are ignored.
        cleanMgr.Click += (_, _) => { try { Process.Start(new ProcessStartInfo("cleanmgr.exe") { UseShellExecute = true }); } catch { } };
    }

    // Bundan yeni geçici dosyalar temizlikte atlanır
    private static readonly TimeSpan TempMinAge = TimeSpan.FromDays(1);

    /// <summary>En son ne zaman oluşturulmuş, değiştirilmiş <strong>ya da okunmuş</strong> — hangisi en yeniyse.
    /// Sadece LastWriteTime'a bakmak yetmiyor: bazı geçici dosyalar bir kez oluşturulup yeniden yazılmadan uzun süre
    /// kullanılıyor; onlar silinmemeli.</summary>
    private static DateTime FileAge(FileSystemInfo f)
    {
        // Takes the newest of write, creation and access time. A file written 3 days ago but read
        // 2 hours ago has an age of 2 hours, so it counts as too recent to clean.
        var age = f.LastWriteTime;
        if (f.CreationTime > age) age = f.CreationTime;
        var access = f.LastAccessTime;
        if (access > age && access <= DateTime.Now.AddMinutes(5)) age = access;   // +5 dk tolerans: gelecekteki sahte erişim zamanlarını yoksay
        return age;
    }

    /// <summary>
    /// Counts the files in the temp folder and all its subfolders, along with their total bytes.
    /// With onlyOld set, it leaves out files newer than a day by FileAge, matching what CleanTemp
    /// would delete. Unreadable files and folders are passed over.
    /// </summary>
    private static (long bytes, int files) MeasureTemp(bool onlyOld)
    {
        long bytes = 0;
        int files = 0;
        var threshold = DateTime.Now - TempMinAge;
        // Reparse points are skipped, so links inside the temp folder never pull in files from
        // elsewhere.
        var options = new EnumerationOptions { IgnoreInaccessible = true, RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint };
        try
        {
            foreach (var f in new DirectoryInfo(Path.GetTempPath()).EnumerateFiles("*", options))
            {
                try
                {
                    if (onlyOld && FileAge(f) > threshold) continue;
                    bytes += f.Length;
                    files++;
                }
                catch { }
            }
        }
        catch { }
        return (bytes, files);
    }

    /// <summary>
    /// Measures temp bytes on a worker and the Recycle Bin on an STA thread, then shows both
    /// totals.
    /// </summary>
    private async Task MeasureAsync()
    {
        _measureBtn.Enabled = false;
        _cleanStatus.Text = "Hesaplanıyor…";
        try
        {
            var (tempBytes, tempFiles) = await Task.Run(() => MeasureTemp(true));
            // The Recycle Bin query goes through RunSta because the shell calls need an STA
            // thread, which the thread pool does not give.
            var (binBytes, binItems) = await RunSta(QueryRecycleBin);
            if (IsDisposed) return;
            _tempSize.Text = DarkUi.FormatBytes(tempBytes);
            // QueryRecycleBin reports failure with a negative item count, shown here as "?" and
            // "okunamadı".
            _binSize.Text = binItems < 0 ? "?" : DarkUi.FormatBytes(binBytes);
            _cleanStatus.Text = $"Geçici: {tempFiles:N0} dosya temizlenebilir.  Geri Dönüşüm Kutusu: {(binItems < 0 ? "okunamadı" : $"{binItems:N0} öğe")}.";
        }
        finally
        {
            // The measure button takes the clean button's state, so it stays disabled when a
            // measure starts while a cleanup is still running.
            if (!IsDisposed) _measureBtn.Enabled = _cleanBtn.Enabled;
        }
    }

    /// <summary>
    /// Asks for confirmation and then cleans the checked targets in order: temp files first, then
    /// the Recycle Bin. It reports the freed bytes and measures both again.
    /// </summary>
    private async Task CleanAsync()
    {
        if (!_cleanTemp.Checked && !_cleanBin.Checked)
        {
            _cleanStatus.Text = "Temizlenecek bir şey seçin.";
            return;
        }
        var parts = new List<string>();
        if (_cleanTemp.Checked) parts.Add("1 günden eski geçici dosyalar");
        if (_cleanBin.Checked) parts.Add("Geri Dönüşüm Kutusu (kalıcı)");
        // The default button is No, so pressing Enter does not start a permanent deletion.
        if (MessageBox.Show(this, "Şunlar silinecek:\n\n• " + string.Join("\n• ", parts) + "\n\nDevam edilsin mi?",
            "Welmetia", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;

        // The checkbox states are captured before the first await, so toggling them during the
        // cleanup has no effect on it.
        bool cleanTemp = _cleanTemp.Checked;
        bool cleanBin = _cleanBin.Checked;
        _cleanBtn.Enabled = false;
        _measureBtn.Enabled = false;
        long freed = 0;
        int skipped = 0;
        bool binFailed = false;
        try
        {
            if (cleanTemp)
            {
                _cleanStatus.Text = "Geçici dosyalar temizleniyor…";
                // CleanTemp returns bytes deleted and files skipped; only deleted files add to the
                // freed total.
                var (bytes, tempSkipped) = await Task.Run(CleanTemp);
                freed += bytes;
                skipped += tempSkipped;
            }

            if (cleanBin)
            {
                if (!IsDisposed) _cleanStatus.Text = "Geri Dönüşüm Kutusu boşaltılıyor…";
                // Query and empty run on the same STA thread, one after the other, so the size is
                // read just before the bin is emptied.
                var (size, ok) = await RunSta(() =>
                {
                    long s = QueryRecycleBin().bytes;   // boşaltmadan önceki boyut
                    return (s, EmptyRecycleBin());
                });
                // The bin's size counts as freed only when emptying reported success.
                if (ok) freed += Math.Max(0, size);
                else binFailed = true;
            }

            if (IsDisposed) return;
            _cleanStatus.Text = "Tamamlandı: yaklaşık " + DarkUi.FormatBytes(freed) + " boşaltıldı." +
                                (skipped > 0 ? $" Kullanımda olan ya da silinemeyen {skipped:N0} dosya atlandı." : "") +
                                (binFailed ? " Geri Dönüşüm Kutusu boşaltılamadı." : "");
            // Measures both targets again so the labels show what is left after cleaning.
            var (tempBytes, _) = await Task.Run(() => MeasureTemp(true));
            var (binBytes, binItems) = await RunSta(QueryRecycleBin);
            if (IsDisposed) return;
            _tempSize.Text = DarkUi.FormatBytes(tempBytes);
            _binSize.Text = binItems < 0 ? "?" : DarkUi.FormatBytes(binBytes);
        }
        catch (Exception ex)
        {
            if (!IsDisposed) _cleanStatus.Text = "Temizlik tamamlanamadı: " + ex.Message;
        }
        finally
        {
            if (!IsDisposed)
            {
                _cleanBtn.Enabled = true;
                _measureBtn.Enabled = true;
            }
        }
    }

    /// <summary>Shell API'leri STA iş parçacığı ister; iş ayrı bir arka plan STA iş parçacığında çalıştırılır.</summary>
    private static Task<T> RunSta<T>(Func<T> work)
    {
        // RunContinuationsAsynchronously keeps the awaiting code from resuming inline on this
        // short-lived shell thread. Exceptions from the work reach the awaiting caller.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try { tcs.SetResult(work()); }
            catch (Exception ex) { tcs.SetException(ex); }
        }) { IsBackground = true, Name = "Welmetia shell" };
        // The apartment state must be set before Start; the background flag keeps this thread from
        // holding the process open.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return tcs.Task;
    }

    /// <summary>1 günden eski geçici dosyalar kalıcı olarak silinir; o an kullanımda olanlar (FileShare.None ile
    /// açılamayanlar) atlanır. Ardından boş kalan eski alt klasörler en derinden başlayarak kaldırılır.</summary>
    private static (long bytes, int skipped) CleanTemp()
    {
        // The bytes total only counts files that were in fact deleted, while skipped counts every
        // old file that failed to open or delete.
        long bytes = 0;
        int skipped = 0;
        var threshold = DateTime.Now - TempMinAge;
        var root = new DirectoryInfo(Path.GetTempPath());
        var options = new EnumerationOptions { IgnoreInaccessible = true, RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint };

        // Folders are listed, each marked old enough or not, before any file is deleted, because
        // deleting files updates the folders' LastWriteTime.
        var dirs = new List<(DirectoryInfo d, bool oldEnough)>();
        try
        {
            foreach (var d in root.EnumerateDirectories("*", options))
            {
                // A folder counts as old enough only when both its creation and last-write times
                // are a day or more in the past.
                try { dirs.Add((d, d.CreationTime <= threshold && d.LastWriteTime <= threshold)); } catch { }
            }
        }
        catch { }

        List<FileInfo> files;
        // The file list is built fully with ToList before anything is deleted, so deleting does
        // not change a listing still in progress.
        try { files = root.EnumerateFiles("*", options).ToList(); }
        catch { files = new List<FileInfo>(); }

        foreach (var f in files)
        {
            try
            {
                // Files younger than a day by FileAge are left alone and are not counted as
                // skipped.
                if (FileAge(f) > threshold) continue;
                long size = f.Length;
                // The stream is opened and closed at once; it only proves that no other process
                // has the file open, and if one does, the open throws and the file is counted as
                // skipped.
                using (new FileStream(f.FullName, FileMode.Open, FileAccess.Read, FileShare.None)) { }
                if (f.IsReadOnly) f.IsReadOnly = false;
                f.Delete();
                // The length is read before deletion, because the FileInfo can no longer report it
                // once the file is gone.
                bytes += size;
            }
            catch { skipped++; }
        }

        // Longer paths go first, so "T\a\b" is tried before "T\a" and a parent can become empty
        // once its children are removed.
        foreach (var (d, oldEnough) in dirs.Where(x => x.oldEnough).OrderByDescending(x => x.d.FullName.Length))
        {
            // Only folders with nothing left are removed; a folder still holding skipped or recent
            // files stays.
            try { if (!d.EnumerateFileSystemInfos().Any()) d.Delete(); } catch { }
        }
        return (bytes, skipped);
    }

    /// <summary>Yol yerel sabit bir diskteyse Geri Dönüşüm Kutusu olduğu varsayılır; ağ yolları ve çıkarılabilir
    /// sürücüler için false döner.</summary>
    internal static bool HasRecycleBin(string path)
    {
        try
        {
            // GetFullPath turns a relative path into an absolute one so a root can be taken; a
            // path starting with "\\" is a network share.
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            if (string.IsNullOrEmpty(root) || root.StartsWith(@"\\")) return false;   // ağ sürücüsü: güvenmeyiz
            return new DriveInfo(root).DriveType == DriveType.Fixed;                  // USB flash/kart: çoğu sistem çöp kutusu tutmaz
        }
        catch { return false; }
    }

    /// <summary>
    /// Deletes one or more paths through SHFileOperation with undo allowed. It returns the shell's
    /// result, where 0 means success, or -1 when the call itself throws.
    /// </summary>
    internal static int ShellRecycle(string path, nint owner)
    {
        // pFrom is a list of paths split by single null characters and ending in two;
        // RecycleDuplicates passes several paths joined with "\0".
        var op = new SHFILEOPSTRUCT
        {
            hwnd = owner,
            wFunc = FO_DELETE,
            pFrom = path + "\0\0",
            fFlags = (ushort)(FOF_ALLOWUNDO | FOF_WANTNUKEWARNING),
        };
        try { return SHFileOperation(ref op); }
        catch { return -1; }
    }

    /// <summary>
    /// The SHFileOperation code for a delete operation.
    /// </summary>
    private const uint FO_DELETE = 0x3;

    /// <summary>
    /// Returns the Recycle Bin's total size and item count across drives, or (0, -1) when the query
    /// fails or throws.
    /// </summary>
    private static (long bytes, long items) QueryRecycleBin()
    {
        try
        {
            // cbSize must hold the struct's marshalled size before the call.
            var info = new SHQUERYRBINFO { cbSize = Marshal.SizeOf<SHQUERYRBINFO>() };
            return SHQueryRecycleBin(null, ref info) == 0 ? (info.i64Size, info.i64NumItems) : (0, -1);
        }
        catch { return (0, -1); }
    }

    /// <summary>
    /// Empties the Recycle Bin on every drive without showing UI. It returns true for success and
    /// for the result code the existing comment treats as "already empty".
    /// </summary>
    private static bool EmptyRecycleBin()
    {
        try
        {
            int hr = SHEmptyRecycleBin(0, null, 0x1 | 0x2 | 0x4);
            return hr == 0 || hr == unchecked((int)0x8000FFFF);   // S_OK / zaten boş
        }
        catch { return false; }
    }

    /// <summary>
    /// Field order and types follow the native shell structure and are marshalled in sequence with
    /// Unicode strings, so fields must not be reordered.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        public nint hwnd;
        public uint wFunc;
        public string pFrom;
        public string? pTo;
        public ushort fFlags;
        [MarshalAs(UnmanagedType.Bool)] public bool fAnyOperationsAborted;
        public nint hNameMappings;
        public string? lpszProgressTitle;
    }

    private struct SHQUERYRBINFO
    {
        public int cbSize;
        public long i64Size;
        public long i64NumItems;
    }

    /// <summary>
    /// Each of these imports returns an int that the callers compare with 0 for success.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref SHFILEOPSTRUCT op);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBin(string? pszRootPath, ref SHQUERYRBINFO pSHQueryRBInfo);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBin(nint hwnd, string? pszRootPath, uint dwFlags);

    // region ------------------------------------------------------- Kopya dosyalar tab

    private const int PartSize = 64 * 1024;

    /// <summary>
    /// One file in a duplicate group; Checked means marked for deletion, and Group lets
    /// RecycleDuplicates remove the file from its own group.
    /// </summary>
    private sealed class DupFile
    {
        public required string Path;
        public required long Size;
        public required DateTime Modified;
        public required DupGroup Group;
        public bool Checked;
    }

    /// <summary>
    /// Wasted is the space freed by keeping one copy: three 10 MB copies give 10 * (3 - 1) = 20 MB.
    /// </summary>
    private sealed class DupGroup
    {
        public long Size;
        public long Wasted => Size * (Files.Count - 1);
        public List<DupFile> Files = new();
    }

    /// <summary>Kopya gruplarını ve dosyalarını işaret kutucuklarıyla çizen liste; bir dosyaya tıklamak işaretini değiştirir.</summary>
    private sealed class DupList : ListBox
    {
        /// <summary>
        /// SetGroups stores the same list object that callers pass in, so edits made by
        /// RecycleDuplicates and the button handlers act on what is drawn.
        /// </summary>
        public List<DupGroup> Groups { get; private set; } = new();
        /// <summary>
        /// Raised after any change to a check mark, so the form can update the delete button.
        /// </summary>
        public event Action? CheckToggled;
        /// <summary>
        /// Raised on double-click of a file row; the form opens Explorer on that file.
        /// </summary>
        public event Action<DupFile>? FileActivated;

        public DupList()
        {
            // Owner-drawn rows of fixed height: group headers and file rows all use 34 pixels.
            DrawMode = DrawMode.OwnerDrawFixed;
            ItemHeight = 34;
            BorderStyle = BorderStyle.None;
            BackColor = UiKit.Field;
            ForeColor = UiKit.Ink;
            Font = new Font("Segoe UI", 9.75f);
            IntegralHeight = false;
            // The scrollbars are restyled when the window handle is created, since the styling
            // applies to a real window.
            HandleCreated += (_, _) => DarkUi.DarkScrollbars(this);
        }

        /// <summary>
        /// Lays out each group as a header item followed by its files, oldest first. An empty
        /// result shows one placeholder string.
        /// </summary>
        public void SetGroups(List<DupGroup> groups)
        {
            Groups = groups;
            BeginUpdate();
            Items.Clear();
            foreach (var g in groups)
            {
                Items.Add(g);
                foreach (var f in g.Files.OrderBy(f => f.Modified)) Items.Add(f);
            }
            // The placeholder is a plain string, so clicks and drawing treat it as neither a group
            // nor a file.
            if (groups.Count == 0) Items.Add("Sonuçlar burada listelenecek.");
            EndUpdate();
        }

        /// <summary>
        /// A single left click on a file row flips its mark and repaints only that row; clicks on
        /// headers or empty space do nothing.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            int i = IndexFromPoint(e.Location);
            // IndexFromPoint returns -1 below the last item, and the bounds check covers that
            // case.
            if (e.Button != MouseButtons.Left || i < 0 || i >= Items.Count) return;
            if (Items[i] is DupFile f && e.Clicks == 1)
            {
                f.Checked = !f.Checked;
                Invalidate(GetItemRectangle(i));
                CheckToggled?.Invoke();
            }
        }

        /// <summary>Çift tık dosyayı açmaz; işareti değiştirir ve dosyayı Dosya Gezgini'nde gösterir.</summary>
        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            // The first click of a double-click already flipped the mark in OnMouseDown; the
            // second MouseDown has Clicks set to 2 and is ignored there, so only this handler acts
            // on it.
            base.OnMouseDoubleClick(e);
            int i = IndexFromPoint(e.Location);
            if (i < 0 || i >= Items.Count) return;
            if (Items[i] is DupFile f)
            {
                f.Checked = !f.Checked;
                Invalidate();
                CheckToggled?.Invoke();
                FileActivated?.Invoke(f);
            }
        }

        /// <summary>Seçili dosya klavyeden de (SPACE) işaretlenebilsin diye.</summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Space flips the mark of the focused file row; headers and the placeholder are not
            // affected.
            if (e.KeyCode == Keys.Space && SelectedItem is DupFile f)
            {
                f.Checked = !f.Checked;
                Invalidate();
                CheckToggled?.Invoke();
                // Marking the key handled stops it from being processed any further.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Paints every row by hand. The background is filled first so that out-of-range indexes
        /// still get a cleared rectangle.
        /// </summary>
        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            var g = e.Graphics;
            var rect = e.Bounds;
            using (var b = new SolidBrush(BackColor)) g.FillRectangle(b, rect);
            if (e.Index < 0 || e.Index >= Items.Count) return;

            var item = Items[e.Index];
            // The header row shows file count and size on the left and the wasted bytes on the
            // right, drawn on a band that leaves a 3-pixel gap above it.
            if (item is DupGroup grp)
            {
                using (var sep = new SolidBrush(Color.FromArgb(24, 36, 66)))
                    g.FillRectangle(sep, rect.X, rect.Y + 3, rect.Width, rect.Height - 3);
                using var titleFont = new Font("Segoe UI Semibold", 9.75f);
                TextRenderer.DrawText(g, $"{grp.Files.Count} aynı dosya  ·  her biri {DarkUi.FormatBytes(grp.Size)}",
                    titleFont, new Rectangle(rect.X + 12, rect.Y + 3, rect.Width - 220, rect.Height - 3),
                    UiKit.Ink, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                TextRenderer.DrawText(g, "gereksiz: " + DarkUi.FormatBytes(grp.Wasted),
                    Font, new Rectangle(rect.Right - 210, rect.Y + 3, 198, rect.Height - 3), AccentAmber,
                    TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
                return;
            }

            // A file row draws, from left to right: a check box, the file name, the folder path
            // with path-style ellipsis, and the modification time on the right.
            if (item is DupFile f)
            {
                if ((e.State & DrawItemState.Selected) != 0)
                    using (var selBrush = new SolidBrush(Color.FromArgb(29, 50, 96))) g.FillRectangle(selBrush, rect);

                // The 18-pixel box is centred vertically: in a 34-pixel row it starts (34 - 18) /
                // 2 = 8 pixels down.
                var box = new Rectangle(rect.X + 14, rect.Y + (rect.Height - 18) / 2, 18, 18);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                if (f.Checked)
                {
                    using var fill = new SolidBrush(DarkUi.Red);
                    UiKit.FillRounded(g, box, 4, fill);
                    using var glyphFont = Glyphs.Font(9f);
                    TextRenderer.DrawText(g, Glyphs.Check, glyphFont, box, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
                else
                {
                    using var pen = new Pen(UiKit.FieldLine, 1.5f);
                    UiKit.BorderRounded(g, box, 4, pen);
                }

                string name = Path.GetFileName(f.Path);
                string dir = Path.GetDirectoryName(f.Path) ?? "";
                TextRenderer.DrawText(g, name, Font, new Rectangle(box.Right + 10, rect.Y, 260, rect.Height),
                    f.Checked ? Color.FromArgb(252, 165, 165) : UiKit.Ink,   // kırmızımsı (silinecek olarak işaretli)
                    TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                // The folder column fills the space between the 260-pixel name column and the
                // 140-pixel time column.
                TextRenderer.DrawText(g, dir, Font, new Rectangle(box.Right + 280, rect.Y, rect.Width - box.Right - 420, rect.Height),
                    UiKit.InkSoft,
                    TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.PathEllipsis | TextFormatFlags.NoPrefix);
                // DateTime.MinValue comes from SafeModified when the time could not be read; it is
                // drawn as an empty string.
                TextRenderer.DrawText(g, f.Modified == DateTime.MinValue ? "" : f.Modified.ToString("dd.MM.yyyy HH:mm"),
                    Font, new Rectangle(rect.Right - 140, rect.Y, 128, rect.Height),
                    UiKit.InkSoft, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
                return;
            }
            // Any other item, in practice the placeholder string, is drawn centred in grey.
            TextRenderer.DrawText(g, item.ToString(), Font, rect, UiKit.InkSoft, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }

    /// <summary>
    /// The combo draws items by ToString, so this returns the display text while Root keeps the
    /// path for scanning.
    /// </summary>
    private sealed record DriveChoice(string Root, string Text)
    {
        public override string ToString() => Text;
    }

    /// <summary>
    /// Builds the duplicate tab and wires its buttons. The check state lives in each DupFile, and
    /// every change goes through DupSelectionChanged.
    /// </summary>
    private void BuildDuplicatesTab(RoundedPanel page)
    {
        var pickFolder = new PillButton { Text = "Klasör seç…", Glyph = Glyphs.Folder, Bounds = new Rectangle(16, 16, 160, 40) };
        _dupPath.Bounds = new Rectangle(186, 16, 330, 40);
        _dupPath.AutoEllipsis = true;

        _dupMin.Items.AddRange(new object[] { "En az 1 KB", "En az 100 KB", "En az 1 MB", "En az 10 MB" });
        // Index 1 is "En az 100 KB", which is also the fallback size in FindDuplicatesAsync.
        _dupMin.SelectedIndex = 1;
        _dupMin.Bounds = new Rectangle(526, 16, 150, 40);
        _dupScanBtn.Bounds = new Rectangle(686, 16, 158, 40);
        foreach (var c in new Control[] { pickFolder, _dupPath, _dupMin, _dupScanBtn }) page.Controls.Add(c);

        var listPanel = new RoundedPanel { Fill = UiKit.Field, BorderColor = UiKit.FieldLine, Radius = 10, Bounds = new Rectangle(16, 66, 828, 370) };
        _dupList.Bounds = new Rectangle(6, 6, 816, 358);
        listPanel.Controls.Add(_dupList);
        page.Controls.Add(listPanel);

        _dupAutoBtn.Bounds = new Rectangle(16, 446, 240, 40);
        _dupClearBtn.Bounds = new Rectangle(266, 446, 170, 40);
        _dupRecycleBtn.Bounds = new Rectangle(446, 446, 398, 40);
        _dupStatus.Bounds = new Rectangle(16, 494, 828, 46);
        _dupStatus.AutoEllipsis = true;
        foreach (var c in new Control[] { _dupAutoBtn, _dupClearBtn, _dupRecycleBtn, _dupStatus }) page.Controls.Add(c);

        _dupStatus.Text = "Yalnızca içeriği birebir aynı dosyalar listelenir. Bir dosyayı işaretlemek için üzerine tıklayın; çift tıklayınca klasörü açılır.";

        pickFolder.Click += (_, _) =>
        {
            using var dlg = new FolderBrowserDialog { Description = "Kopyaları aranacak klasör (ör. Belgeler, Resimler, İndirilenler)" };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            _dupFolder = dlg.SelectedPath;
            _dupPath.Text = _dupFolder;
            _dupPath.ForeColor = UiKit.Ink;
        };
        _dupScanBtn.Click += async (_, _) =>
        {
            if (_dupCts is not null) { _dupCts.Cancel(); return; }
            await FindDuplicatesAsync();
        };
        // Marks every file except the oldest in each group by Modified time; files whose time
        // could not be read carry DateTime.MinValue and are therefore the ones kept.
        _dupAutoBtn.Click += (_, _) =>
        {
            foreach (var g in _dupList.Groups)
            {
                // En eski dosyayı sakla, gerisini işaretle
                var keep = g.Files.OrderBy(f => f.Modified).First();
                // Comparison is by reference, so exactly one DupFile per group stays unmarked even
                // if two have equal times.
                foreach (var f in g.Files) f.Checked = f != keep;
            }
            DupSelectionChanged();
        };
        _dupClearBtn.Click += (_, _) =>
        {
            foreach (var g in _dupList.Groups) foreach (var f in g.Files) f.Checked = false;
            DupSelectionChanged();
        };
        // Each click, double-click or Space on a file updates the delete button text and count.
        _dupList.CheckToggled += DupSelectionChanged;
        _dupList.FileActivated += f =>
        {
            try { Process.Start("explorer.exe", $"/select,\"{f.Path}\""); } catch { }
        };

        _dupRecycleBtn.Click += (_, _) => RecycleDuplicates();
        _dupTimer.Tick += (_, _) =>
            _dupStatus.Text = $"{_dupPhase} {Interlocked.Read(ref _dupProgFiles):N0} dosya tarandı, {Interlocked.Read(ref _dupProgHashed):N0} dosya karşılaştırıldı…";
    }

    /// <summary>
    /// Recounts all marked files to set the delete button's state and text. It also repaints the
    /// list so check boxes match their data.
    /// </summary>
    private void DupSelectionChanged()
    {
        var checkedFiles = _dupList.Groups.SelectMany(g => g.Files).Where(f => f.Checked).ToList();
        _dupRecycleBtn.Enabled = checkedFiles.Count > 0;

        // Geri Dönüşüm Kutusu'nun olmadığı bir sürücüdeki dosya (ör. USB bellek) seçilirse açıkça belirt; bu dosya kalıcı silinecek
        bool anyPermanent = checkedFiles.Select(f => Path.GetPathRoot(f.Path) ?? "").Distinct(StringComparer.OrdinalIgnoreCase)
            .Any(r => !HasRecycleBin(r));
        // The text names the count and total size and switches to a warning form if any marked
        // file's drive, judged by its root alone, has no Recycle Bin.
        _dupRecycleBtn.Text = checkedFiles.Count == 0
            ? "Seçilenleri Geri Dönüşüm Kutusu'na gönder"
            : anyPermanent
                ? $"{checkedFiles.Count} dosyayı sil — Geri Dönüşüm Kutusu yok ({DarkUi.FormatBytes(checkedFiles.Sum(f => f.Size))})"
                : $"{checkedFiles.Count} dosyayı Geri Dönüşüm Kutusu'na gönder ({DarkUi.FormatBytes(checkedFiles.Sum(f => f.Size))})";
        _dupList.Invalidate();
    }

    /// <summary>
    /// Runs FindDuplicates on a worker and shows the groups with wasted space summed. The search
    /// button becomes a stop button until the search ends.
    /// </summary>
    private async Task FindDuplicatesAsync()
    {
        if (_dupFolder is null || !Directory.Exists(_dupFolder))
        {
            _dupStatus.Text = "Önce bir klasör seçin.";
            return;
        }

        // Maps the combo index to bytes: 0 = 1,024, 2 = 1,048,576, 3 = 10,485,760, any other =
        // 102,400.
        long min = _dupMin.SelectedIndex switch
        {
            0 => 1024, 2 => BigFileThreshold, 3 => 10 * 1024 * 1024, _ => 100 * 1024,
        };

        // A local copy of the source is kept so the finally block disposes the same instance even
        // after _dupCts is cleared.
        var cts = new CancellationTokenSource();
        _dupCts = cts;
        _dupScanBtn.Text = "Durdur";
        _dupScanBtn.Glyph = Glyphs.Stop;
        _dupScanBtn.Primary = false;
        // The action buttons stay off during a search because the old groups are cleared on the
        // next line.
        _dupAutoBtn.Enabled = _dupClearBtn.Enabled = _dupRecycleBtn.Enabled = false;
        _dupList.SetGroups(new List<DupGroup>());
        Interlocked.Exchange(ref _dupProgFiles, 0);
        Interlocked.Exchange(ref _dupProgHashed, 0);
        _dupPhase = "Taranıyor:";
        _dupTimer.Start();

        // The worker gets a copy of the folder, so a new pick during the search cannot change what
        // is scanned.
        string folder = _dupFolder;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // The token is checked inside FindDuplicates, so a cancel stops enumeration or hashing
            // at the next check.
            var groups = await Task.Run(() => FindDuplicates(folder, min, cts.Token), cts.Token);
            _dupList.SetGroups(groups);
            long wasted = groups.Sum(g => g.Wasted);
            _dupStatus.Text = groups.Count == 0
                ? $"Kopya dosya bulunamadı ({Interlocked.Read(ref _dupProgFiles):N0} dosya tarandı, {sw.Elapsed.TotalSeconds:N0} sn)."
                : $"{groups.Count} grupta {groups.Sum(g => g.Files.Count):N0} kopya dosya bulundu. " +
                  $"Gereksiz yer: {DarkUi.FormatBytes(wasted)}. Silmek istediklerinizi işaretleyin.";
            // The delete button is left to DupSelectionChanged, since no file is marked yet.
            _dupAutoBtn.Enabled = _dupClearBtn.Enabled = groups.Count > 0;
        }
        catch (OperationCanceledException)
        {
            _dupStatus.Text = "Arama durduruldu.";
        }
        catch (Exception ex)
        {
            _dupStatus.Text = "Arama başarısız: " + ex.Message;
        }
        finally
        {
            _dupTimer.Stop();
            // Clearing the field returns the button to start mode before the text and glyph are
            // restored below.
            _dupCts = null;
            cts.Dispose();
            _dupScanBtn.Text = "Kopyaları bul";
            _dupScanBtn.Glyph = Glyphs.Search;
            _dupScanBtn.Primary = true;
        }
    }

    /// <summary>Dosyalar önce boyuta göre gruplanır; aynı boyuttakiler baş/son parçalarının, büyük dosyalarda ayrıca
    /// tüm içeriğin SHA-256 karmasıyla karşılaştırılır. Açılamayan dosyalar atlanır.</summary>
    private List<DupGroup> FindDuplicates(string folder, long minSize, CancellationToken ct)
    {
        // Besides links, system and offline files are skipped, so files not stored locally are not
        // fetched just to be hashed.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint | FileAttributes.System | FileAttributes.Offline,
        };

        // Files are first bucketed by exact byte length; only lengths shared by two or more files
        // go on to hashing.
        var bySize = new Dictionary<long, List<FileInfo>>();
        foreach (var path in Directory.EnumerateFiles(folder, "*", options))
        {
            ct.ThrowIfCancellationRequested();
            Interlocked.Increment(ref _dupProgFiles);
            FileInfo fi;
            // Files under the minimum size, or whose length cannot be read, are dropped at this
            // stage.
            try { fi = new FileInfo(path); if (fi.Length < minSize) continue; }
            catch { continue; }
            if (!bySize.TryGetValue(fi.Length, out var list)) bySize[fi.Length] = list = new List<FileInfo>();
            list.Add(fi);
        }

        // From here on the progress text reports the comparing phase.
        _dupPhase = "Karşılaştırılıyor:";

        var groups = new List<DupGroup>();
        foreach (var (size, candidates) in bySize)
        {
            if (candidates.Count < 2) continue;   // aynı boyutta tek dosya → kopya olamaz
            ct.ThrowIfCancellationRequested();

            // Each size bucket is split by a hash of the first and last 64 KB; only sub-groups
            // with two or more files remain.
            foreach (var partialGroup in GroupByHash(candidates, f => PartialHash(f.FullName, size), ct))
            {
                // Küçük dosyalar (≤ 128 KB) kısmi karmada zaten tamamen okunuyor —
                // ikinci bir tam okuma aynı veriyi gereksiz diskten tekrar çekecekti.
                var fullGroups = size > PartSize * 2
                    ? GroupByHash(partialGroup, f => FullHash(f.FullName, ct), ct)
                    : new List<List<FileInfo>> { partialGroup };
                // For files over 128 KB each partial group is split again by a full SHA-256 hash;
                // smaller files keep their partial group as final.
                foreach (var fullGroup in fullGroups)
                {
                    // Each final group has at least two files with the same length and hash.
                    var g = new DupGroup { Size = size };
                    foreach (var f in fullGroup)
                        g.Files.Add(new DupFile { Path = f.FullName, Size = size, Modified = SafeModified(f), Group = g });
                    groups.Add(g);
                }
            }
        }
        // Groups that waste the most space are listed first.
        return groups.OrderByDescending(g => g.Wasted).ToList();
    }

    /// <summary>
    /// Buckets files by the string that hash returns and keeps only buckets with two or more files.
    /// Files whose hash is null (unreadable) are dropped.
    /// </summary>
    private List<List<FileInfo>> GroupByHash(List<FileInfo> files, Func<FileInfo, string?> hash, CancellationToken ct)
    {
        var dict = new Dictionary<string, List<FileInfo>>();
        foreach (var f in files)
        {
            ct.ThrowIfCancellationRequested();
            string? h = hash(f);
            Interlocked.Increment(ref _dupProgHashed);
            // The attempt is counted in the progress value even when the file could not be read.
            if (h is null) continue;
            if (!dict.TryGetValue(h, out var list)) dict[h] = list = new List<FileInfo>();
            list.Add(f);
        }
        return dict.Values.Where(l => l.Count > 1).ToList();
    }

    /// <summary>Dosyanın ilk ve son PartSize baytının tek SHA-256 karması; ortası okunmadığından büyük dosyalarda
    /// kesin karar tam karmayla verilir.</summary>
    private static string? PartialHash(string path, long size)
    {
        try
        {
            // FileShare.ReadWrite and Delete allow reading files that other programs still hold
            // open for writing or deletion.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1, FileOptions.SequentialScan);
            // A 100 KB file gives a 100 KB buffer: 64 KB head plus a 36 KB tail read from offset
            // 64 KB, which covers the whole file. A 200 KB file gives 128 KB: the head, then the
            // last 64 KB from offset 136 KB, leaving the middle 72 KB unread.
            var buf = new byte[(int)Math.Min(size, PartSize * 2L)];
            int head = (int)Math.Min(size, PartSize);
            stream.ReadExactly(buf, 0, head);
            if (size > head)
            {
                int tail = buf.Length - head;
                // The tail is taken from the end of the file, so for files up to 128 KB the two
                // reads meet without overlap.
                stream.Seek(size - tail, SeekOrigin.Begin);
                stream.ReadExactly(buf, head, tail);
            }
            return Convert.ToHexString(SHA256.HashData(buf));
        }
        catch { return null; }
    }

    /// <summary>
    /// Hashes the whole file in 1 MB chunks and checks for cancellation after each read.
    /// Cancellation is rethrown so the search stops, while any other failure returns null and drops
    /// the file.
    /// </summary>
    private static string? FullHash(string path, CancellationToken ct)
    {
        try
        {
            // The 1 MB FileStream buffer matches the read size used below.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1024 * 1024, FileOptions.SequentialScan);
            using var inc = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buf = new byte[1024 * 1024];
            int read;
            while ((read = stream.Read(buf, 0, buf.Length)) > 0)
            {
                ct.ThrowIfCancellationRequested();
                inc.AppendData(buf, 0, read);
            }
            return Convert.ToHexString(inc.GetHashAndReset());
        }
        catch (OperationCanceledException) { throw; }
        catch { return null; }
    }

    /// <summary>
    /// Returns DateTime.MinValue when the time cannot be read; the list draws that as a blank date
    /// and auto-select sorts it first.
    /// </summary>
    private static DateTime SafeModified(FileInfo f)
    {
        try { return f.LastWriteTime; }
        catch { return DateTime.MinValue; }
    }

    /// <summary>İşaretli dosyalar tek <c>SHFileOperation</c> çağrısıyla Geri Dönüşüm Kutusu'na gönderilir; kutusu olmayan
    /// sürücülerdeki dosyalar için önce onay istenir. Ardından hangi dosyaların gerçekten silindiği kontrol edilip raporlanır.</summary>
    private void RecycleDuplicates()
    {
        // This is the same list that _dupList shows, so removals below change the displayed data
        // directly.
        var groups = _dupList.Groups;

        // Her grupta en az bir dosya KALMALI — tüm kopyaları silmek dosyanın hiç kopyası kalmaması demek
        var wiped = groups.Where(g => g.Files.All(f => f.Checked)).ToList();
        // Deleting every copy in a group would leave no copy of the content, so the whole
        // operation stops until each such group has an unmarked file.
        if (wiped.Count > 0)
        {
            MessageBox.Show(this, $"{wiped.Count} grupta tüm kopyalar işaretli. Her gruptan en az bir dosya kalmalı; " +
                                "aksi halde dosyanın hiçbir kopyası kalmaz.\n\nLütfen bu gruplarda en az bir dosyanın işaretini kaldırın.",
                "Welmetia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Nothing happens when no file is marked.
        var selected = groups.SelectMany(g => g.Files).Where(f => f.Checked).ToList();
        if (selected.Count == 0) return;

        // Geri Dönüşüm Kutusu olmayan sürücülerdeki (USB bellek, ağ sürücüsü) dosyalar kalıcı silinir; önce onay iste.
        var offBin = new HashSet<string>(selected.Where(f => !HasRecycleBin(f.Path)).Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
        // The warning text says whether all or only some marked files would be deleted
        // permanently; the default button is No.
        if (offBin.Count > 0)
        {
            string line = offBin.Count == selected.Count
                ? "Bu sürücüde Geri Dönüşüm Kutusu yok; dosyalar kalıcı olarak silinecek."
                : $"Seçilen dosyalardan {offBin.Count} tanesi Geri Dönüşüm Kutusu olmayan bir sürücüde " +
                  $"(USB bellek, ağ sürücüsü vb.); bunlar kalıcı olarak silinecek.";
            if (MessageBox.Show(this, line + "\n\nDevam edilsin mi?", "Welmetia",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;
        }

        // One shell call handles all marked files. Its result is not used; instead each file is
        // checked afterwards with File.Exists.
        ShellRecycle(string.Join("\0", selected.Select(f => f.Path)), Handle);
        int deleted = 0, permanent = 0;
        long removedBytes = 0;
        // A file counts as deleted only if it no longer exists; files still present stay in their
        // groups with their marks.
        foreach (var f in selected)
        {
            if (!File.Exists(f.Path))
            {
                f.Group.Files.Remove(f);
                deleted++;
                if (offBin.Contains(f.Path)) permanent++;
                removedBytes += f.Size;
            }
        }
        // A group left with fewer than two files no longer holds duplicates and is removed.
        groups.RemoveAll(g => g.Files.Count < 2);
        _dupList.SetGroups(groups);
        DupSelectionChanged();
        string outcome;
        if (deleted == 0)
            outcome = "Hiçbir dosya silinmedi (iptal edildi veya dosyalar kullanımda).";
        else if (permanent == deleted)
            outcome = $"{deleted} dosya kalıcı olarak silindi ({DarkUi.FormatBytes(removedBytes)}).";
        else if (permanent > 0)
            outcome = $"{deleted} dosya silindi ({DarkUi.FormatBytes(removedBytes)}): {deleted - permanent} tanesi Geri Dönüşüm Kutusu'nda, {permanent} tanesi kalıcı olarak silindi.";
        else
            outcome = $"{deleted} dosya Geri Dönüşüm Kutusu'na gönderildi ({DarkUi.FormatBytes(removedBytes)}). Kutudan geri yükleyebilirsiniz.";
        // When only part of the marked files were removed, the number that could not be deleted is
        // appended.
        _dupStatus.Text = outcome + (deleted > 0 && deleted < selected.Count ? $" {selected.Count - deleted} dosya silinemedi." : "");
    }
}
