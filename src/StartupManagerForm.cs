/*
 * Lists the programs Windows starts at sign-in from six registry sources (Run and RunOnce under
 * the current user, plus the 64-bit and 32-bit views of the machine hive) and from the per-user
 * and all-users startup folders. Each source becomes an Entry. Reload builds the full set and
 * resolves each entry's executable, missing state and publisher. Whether an entry is enabled comes
 * from a separate StartupApproved value that Toggle rewrites without touching the original Run
 * value or file. Only RemoveMissing deletes anything, and only registry Run values whose
 * executable is gone. Machine-wide items are editable only when the process runs as administrator.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace Welmetia;

/// <summary>
/// Windows açılırken başlayan programları doğrudan kayıt defteri + başlangıç klasöründen
/// okuyup değiştirmemizi sağlar. Silmeyiz: başlangıçtan çıkarmak "Devre dışı bırak" olur,
/// böylece "Etkinleştir" ile geri alınabilir.
/// </summary>
public sealed class StartupManagerForm : Form
{
    /// <summary>
    /// Violet used for the header, for enabled entries' icons and for the track of an enabled,
    /// editable switch.
    /// </summary>
    public static readonly Color AccentViolet = Color.FromArgb(168, 85, 247);

    /// <summary>
    /// One startup item as read by Reload. Name is the registry value name or the file name, and it
    /// is also the value name used under StartupApproved.
    /// </summary>
    public sealed class Entry
    {
        public required string Name;
        public required string Command;
        public required bool Machine;
        public required Kind Kind;
        /// <summary>Başlangıç klasöründeki kısayol/dosyanın yolu (yalnızca Kind.Folder).</summary>
        public string? FilePath;
        /// <summary>Çalıştırılabilir, gerçek varlığı (dosya sistemiyle birlikte) kontrol edilebilmesi için.</summary>
        public string? ExePath;
        /// <summary>Dosyanın yayımcısı; yalnızca sürüm bilgisi olan çalıştırılabilirlerde dolu.</summary>
        public string? Publisher;
        public bool Enabled;
        /// <summary>Çalıştırılacak (komut satırı içindeki) dosya diskte yok: program zaten kaldırılmış, kayıt eski kalmış demektir.</summary>
        public bool Missing;
        /// <summary>
        /// For example, a folder item "App.lnk" shows as "App", and a RunOnce value "X" shows as "X
        /// (bir kez)". Either gets " (dosya yok)" appended when Missing is set.
        /// </summary>
        public string Display => (Kind == Kind.Folder ? Path.GetFileNameWithoutExtension(Name)
                                  : Kind == Kind.RunOnce ? Name + " (bir kez)" : Name) + (Missing ? " (dosya yok)" : "");
        public string Source => (Machine ? "Tüm kullanıcılar" : "Bu kullanıcı") +
                               (Kind == Kind.Folder ? " · Başlangıç klasörü" : " · Kayıt defteri");
    }

    /// <summary>
    /// Run32 is the machine Run key read through the 32-bit registry view. Kind selects the
    /// StartupApproved subkey and decides what can be edited or removed.
    /// </summary>
    public enum Kind { Run, Run32, Folder, RunOnce }

    private const string GlyphStartup = "\uE7E8";
    private const string RunPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunOncePath = @"Software\Microsoft\Windows\CurrentVersion\RunOnce";
    /// <summary>
    /// The trailing backslash is needed because ApprovedKey appends "Run", "Run32" or
    /// "StartupFolder" directly.
    /// </summary>
    private const string ApprovedBase = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";

    private readonly StartupList _list = new();
    private readonly PillButton _toggle = new() { Text = "Devre dışı bırak", Glyph = "\uE711", Enabled = false };
    private readonly PillButton _locate = new() { Text = "Dosya konumunu aç", Glyph = "\uE8B7", Enabled = false };
    private readonly PillButton _refresh = new() { Text = "Yenile", Glyph = "\uE72C" };
    private readonly PillButton _removeMissing = new() { Text = "Dosyası olmayan kayıtları kaldır", Glyph = "\uE74D", Danger = true, Enabled = false };
    private readonly PillButton _elevate = new() { Text = "Yönetici olarak yeniden başlat", Glyph = "\uE7EF" };
    private readonly Label _status = DarkUi.MakeText("", Rectangle.Empty, 9.75f, UiKit.InkSoft, ContentAlignment.MiddleLeft);
    /// <summary>
    /// Evaluated once at construction. Every rule that lets machine-wide items be edited reads this
    /// cached value.
    /// </summary>
    private readonly bool _isAdmin = IsAdmin();

    public StartupManagerForm()
    {
        DarkUi.PrepareForm(this, "Welmetia: Başlangıç Programları", new Size(820, 620));
        int top = DarkUi.AddHeader(this, GlyphStartup, AccentViolet, "Welmetia: Başlangıç Programları");

        Controls.Add(DarkUi.InfoCard(new Rectangle(20, top, 780, 52),
            "Windows açılırken başlayan programlar. Devre dışı bırakılan program silinmez, yalnızca kendiliğinden başlamaz;\n" +
            "istediğiniz zaman yeniden etkinleştirebilirsiniz. Tanımadığınız sistem/sürücü öğelerini kapatmadan önce araştırın.", 8.75f));

        var holder = new RoundedPanel { Fill = UiKit.Field, BorderColor = UiKit.FieldLine, Radius = 10, Bounds = new Rectangle(20, top + 64, 780, 336) };
        _list.Bounds = new Rectangle(6, 6, 768, 324);
        holder.Controls.Add(_list);
        Controls.Add(holder);

        _toggle.Bounds = new Rectangle(20, top + 412, 220, 44);
        _locate.Bounds = new Rectangle(250, top + 412, 220, 44);
        _refresh.Bounds = new Rectangle(480, top + 412, 130, 44);
        _removeMissing.Bounds = new Rectangle(20, top + 464, 330, 44);
        _elevate.Bounds = new Rectangle(360, top + 464, 300, 44);
        // An already elevated process has no reason to offer a restart.
        _elevate.Visible = !_isAdmin;
        _status.Bounds = new Rectangle(20, top + 514, 780, 26);
        _status.AutoEllipsis = true;

        foreach (Control c in new Control[] { _toggle, _locate, _refresh, _removeMissing, _elevate, _status }) Controls.Add(c);

        _list.SelectedIndexChanged += (_, _) => UpdateButtons();
        _list.ToggleRequested += Toggle;
        _toggle.Click += (_, _) => { if (_list.SelectedItem is Entry e) Toggle(e); };
        _locate.Click += (_, _) => Locate();
        _refresh.Click += (_, _) => Reload();
        _removeMissing.Click += (_, _) => RemoveMissing();
        _elevate.Click += (_, _) => RestartElevated();
        // Uses the same rule that UpdateButtons uses to enable _toggle. The switch is drawn dimmed
        // exactly when the button would be disabled.
        _list.CanEdit = e => e.Kind != Kind.RunOnce && (!e.Machine || _isAdmin);
        // Loading on Shown instead of in the constructor lets the window appear before the
        // registry and file system are scanned.
        Shown += (_, _) => Reload();
    }

    private static bool IsAdmin()
    {
        // Any failure to query the token is treated as not elevated, which keeps machine-wide
        // items read-only.
        try { return new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent()).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator); }
        catch { return false; }
    }

    private void RestartElevated()
    {
        string? self = Environment.ProcessPath;
        if (string.IsNullOrEmpty(self)) { _status.Text = "Welmetia'in yolu bulunamadı."; return; }
        try
        {
            // With UseShellExecute and the "runas" verb, Windows shows the elevation prompt. This
            // window closes only after the new process has started.
            Process.Start(new ProcessStartInfo(self, "--tool startup --elevated") { UseShellExecute = true, Verb = "runas" });
            Close();
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Declining the elevation prompt arrives as a Win32Exception, so this window stays
            // open without elevation.
            _status.Text = "Yönetici izni verilmedi; pencere yetkisiz olarak açık kalıyor.";
        }
        catch (Exception ex) { _status.Text = "Yönetici olarak başlatılamadı: " + ex.Message; }
    }

    /// <summary>
    /// Only Run and Run32 values qualify; folder files and RunOnce values are never deleted here.
    /// Machine entries also require admin. UpdateButtons uses the same list to enable and label the
    /// button.
    /// </summary>
    private List<Entry> RemovableMissing() => _list.Items.Cast<Entry>()
        .Where(e => e.Missing && (e.Kind == Kind.Run || e.Kind == Kind.Run32) && (!e.Machine || _isAdmin)).ToList();

    private void RemoveMissing()
    {
        var targets = RemovableMissing();
        if (targets.Count == 0) { _status.Text = "Kaldırılacak, dosyası olmayan kayıt yok."; return; }
        // The prompt lists at most 10 entries. For 13 targets it shows 10 lines followed by "… ve
        // 3 kayıt daha".
        string list = string.Join("\n", targets.Take(10).Select(e => $"  {e.Name}  —  {e.Command}"));
        if (targets.Count > 10) list += $"\n  … ve {targets.Count - 10} kayıt daha";
        // Button2 makes "No" the default, because the deletion cannot be undone.
        if (MessageBox.Show(this, $"Programı diskte bulunmayan {targets.Count} başlangıç kaydı kayıt defterinden silinecek:\n\n{list}\n\n" +
                "Bu işlem geri alınamaz (program yeniden kurulursa kaydını kendisi ekler). Devam edilsin mi?", "Welmetia",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;

        int ok = 0;
        var errors = new List<string>();
        foreach (var e in targets)
        {
            try
            {
                // The view must match where the value was read: Run32 entries live in the 32-bit
                // view of the machine hive. A Run key that cannot be opened for writing throws,
                // and the entry is counted as an error.
                using (var hive = e.Machine ? RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, e.Kind == Kind.Run32 ? RegistryView.Registry32 : RegistryView.Registry64)
                                            : RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default))
                using (var run = hive.OpenSubKey(RunPath, true) ?? throw new IOException("Run anahtarı açılamadı."))
                    run.DeleteValue(e.Name, false);
                // Cleaning up the StartupApproved value has its own try, so a failure there still
                // counts the removal as done.
                try
                {
                    using var hive = Hive(e);
                    using var approved = hive.OpenSubKey(ApprovedKey(e), true);
                    approved?.DeleteValue(e.Name, false);
                }
                catch { /* onay/devre dışı kaydı hiçbir etkide değil; asıl kayıt gitti */ }
                ok++;
            }
            catch (Exception ex) { errors.Add(e.Name + ": " + ex.Message); }
        }
        // Reload writes its own summary, so the removal result is set afterwards to replace it.
        Reload();
        _status.Text = $"{ok} kayıt kaldırıldı." + (errors.Count > 0 ? $" {errors.Count} kayıt kaldırılamadı." : "");
        if (errors.Count > 0)
            MessageBox.Show(this, string.Join("\n", errors.Take(10)), "Welmetia");
    }

    private void UpdateButtons()
    {
        int missingCount = RemovableMissing().Count;
        _removeMissing.Enabled = missingCount > 0;
        _removeMissing.Text = missingCount > 0 ? $"Dosyası olmayan {missingCount} kaydı kaldır" : "Dosyası olmayan kayıtları kaldır";

        var e = _list.SelectedItem as Entry;
        _locate.Enabled = e is not null && (e.ExePath is not null || e.FilePath is not null);
        _toggle.Enabled = e is not null && e.Kind != Kind.RunOnce && (!e.Machine || _isAdmin);
        // A null selection matches neither pattern, so the button keeps the "disable" label and
        // glyph while it is disabled.
        _toggle.Text = e is { Enabled: false } ? "Etkinleştir" : "Devre dışı bırak";
        _toggle.Glyph = e is { Enabled: false } ? "\uE768" : "\uE711";
        _toggle.Invalidate();
        // Order matters. RunOnce is explained before the admin restriction, and that comes before
        // the missing-file notice. With nothing selected, the current status text is kept.
        _status.Text = e switch
        {
            { Kind: Kind.RunOnce } => "Bir sonraki oturum açışta yalnızca bir kez çalışır; buradan değiştirilemez.  " + e.Command,
            { Machine: true } when !_isAdmin => "Bu öğe tüm kullanıcılar için; değiştirmek için Welmetia'i yönetici olarak çalıştırın.",
            { Missing: true } => "Program dosyası bulunamadı (kaldırılmış olabilir): " + e.Command,
            { } => e.Command,
            _ => _status.Text
        };
    }

    private void Reload()
    {
        var entries = new List<Entry>();
        // The machine Run key is read through both registry views. A 64-bit machine can therefore
        // yield one Run entry and one Run32 entry with the same name.
        ReadRun(entries, Registry.CurrentUser, RegistryView.Default, RunPath, machine: false, Kind.Run);
        ReadRun(entries, Registry.LocalMachine, RegistryView.Registry64, RunPath, machine: true, Kind.Run);
        ReadRun(entries, Registry.LocalMachine, RegistryView.Registry32, RunPath, machine: true, Kind.Run32);
        ReadRun(entries, Registry.CurrentUser, RegistryView.Default, RunOncePath, machine: false, Kind.RunOnce);
        ReadRun(entries, Registry.LocalMachine, RegistryView.Registry64, RunOncePath, machine: true, Kind.RunOnce);
        ReadRun(entries, Registry.LocalMachine, RegistryView.Registry32, RunOncePath, machine: true, Kind.RunOnce);
        ReadFolder(entries, Environment.GetFolderPath(Environment.SpecialFolder.Startup), machine: false);
        ReadFolder(entries, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), machine: true);

        foreach (var e in entries)
        {
            // Enabled state is read fresh from StartupApproved on every reload, not carried over
            // from earlier Entry objects.
            e.Enabled = IsApproved(e);
            // ??= keeps the path ReadFolder already set for .exe files. Shortcuts and registry
            // commands are resolved from the command line.
            e.ExePath ??= ExtractExe(e.Command);
            // Missing is set only when the path could not be resolved yet looks absolute. For
            // "rundll32 x" the candidate "rundll32" is not rooted, so the entry is not flagged.
            if (e.Kind != Kind.Folder && e.ExePath is null)
            {
                var candidate = ExeCandidate(e.Command);
                if (candidate is not null && Path.IsPathRooted(candidate) && !File.Exists(candidate))
                    e.Missing = true;
            }
            if (e.ExePath is not null)
            {
                try { e.Publisher = FileVersionInfo.GetVersionInfo(e.ExePath).CompanyName; }
                catch { /* sürüm bilgisi yoksa yayımcı da yok */ }
            }
        }
        // Ordering by !Enabled puts enabled items first, because false sorts before true. Each
        // group is then ordered by displayed name, ignoring case.
        _list.SetEntries(entries.OrderBy(e => !e.Enabled).ThenBy(e => e.Display, StringComparer.CurrentCultureIgnoreCase).ToList());
        int off = entries.Count(e => !e.Enabled), missing = entries.Count(e => e.Missing);
        _status.Text = $"{entries.Count} başlangıç öğesi, {off} tanesi devre dışı.{(missing > 0 ? $" {missing} öğenin dosyası yok." : "")}{(_isAdmin ? "" : " (Tüm kullanıcılar için olanlar salt okunur.)")}";
        UpdateButtons();
    }

    private static void ReadRun(List<Entry> list, RegistryKey hive, RegistryView view, string path, bool machine, Kind kind)
    {
        try
        {
            // Opening the base key with an explicit view lets the Registry32 call read the 32-bit
            // registry view even from a 64-bit process.
            using var root = RegistryKey.OpenBaseKey(hive == Registry.CurrentUser ? RegistryHive.CurrentUser : RegistryHive.LocalMachine, view);
            using var key = root.OpenSubKey(path);
            if (key is null) return;
            foreach (var name in key.GetValueNames())
            {
                // Skips the unnamed default value, then any value that is not a non-empty string.
                if (string.IsNullOrEmpty(name)) continue;
                string? cmd = key.GetValue(name) as string;
                if (cmd is { Length: > 0 })
                    list.Add(new Entry { Name = name, Command = cmd, Machine = machine, Kind = kind });
            }
        }
        catch { /* izin/anahtar yok */ }
    }

    private static void ReadFolder(List<Entry> list, string folder, bool machine)
    {
        try
        {
            if (!Directory.Exists(folder)) return;
            foreach (var file in Directory.EnumerateFiles(folder))
            {
                string name = Path.GetFileName(file);
                // desktop.ini is a folder settings file, not a startup item.
                if (name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                // Only .exe files get an ExePath. Shortcuts keep a null one, so Locate falls back
                // to FilePath and no publisher is read.
                list.Add(new Entry { Name = name, Command = file, Machine = machine, Kind = Kind.Folder,
                    FilePath = file, ExePath = file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? file : null });
            }
        }
        catch { }
    }
    /// <summary>
    /// RunOnce falls through to "Run", but IsApproved never looks it up and Toggle refuses RunOnce
    /// items.
    /// </summary>
    private static string ApprovedKey(Entry e) => ApprovedBase + (e.Kind == Kind.Run32 ? "Run32" :
        e.Kind == Kind.Folder ? "StartupFolder" : "Run");

    /// <summary>Çalıştırılabilir gibi görünen komut satırından yalnızca dosya yolunu çıkarır; switch/parametre ayıklanmaz.</summary>
    private static string? ExeCandidate(string command)
    {
        try
        {
            string cmd = Environment.ExpandEnvironmentVariables(command.Trim());
            // A quoted command yields the text between the quotes. For "\"C:\\a b\\x.exe\" /s" it
            // returns C:\a b\x.exe. An unterminated quote just has its quotes trimmed.
            if (cmd.StartsWith('"'))
            {
                int end = cmd.IndexOf('"', 1);
                return end > 1 ? cmd[1..end] : cmd.Trim('"');
            }
            // An unquoted command is cut after the first ".exe", so "C:\\Prog Files\\x.exe -a"
            // keeps its space. ".exe" at index 0 and commands without ".exe" fall back to the
            // first space-separated token.
            int ext = cmd.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            return ext > 0 ? cmd[..(ext + 4)] : cmd.Split(' ')[0];
        }
        catch { return null; }
    }

    /// <summary>Komut satırından çalıştırılabilir dosya yolunu çıkarır; bulunamazsa sistem klasöründe de arar.</summary>
    private static string? ExtractExe(string command)
    {
        try
        {
            string? candidate = ExeCandidate(command);
            if (string.IsNullOrEmpty(candidate)) return null;
            if (File.Exists(candidate)) return candidate;
            // Path.Combine returns a rooted candidate unchanged, so this second try only helps
            // bare names relative to the system directory.
            string sys = Path.Combine(Environment.SystemDirectory, candidate);
            return File.Exists(sys) ? sys : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Unlike the removal path, this always uses the 64-bit view for machine entries.
    /// </summary>
    private static RegistryKey Hive(Entry e) => e.Machine
        ? RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
        : RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default);

    private static bool IsApproved(Entry e)
    {
        // RunOnce items have no approval state here and always count as enabled.
        if (e.Kind == Kind.RunOnce) return true;
        try
        {
            using var hive = Hive(e);
            using var key = hive.OpenSubKey(ApprovedKey(e));
            // A missing key, a missing value, a non-binary value or an empty array all mean
            // enabled. Otherwise the low bit of the first byte decides: 2 & 1 = 0 is enabled, 3 &
            // 1 = 1 is disabled.
            return key?.GetValue(e.Name) is not byte[] b || b.Length == 0 || (b[0] & 1) == 0;
        }
        catch { return true; }
    }

    private void Toggle(Entry e)
    {
        // Repeats the checks from UpdateButtons, because a click on the list switch reaches this
        // method without the button being enabled.
        if (e.Kind == Kind.RunOnce) { _status.Text = "\"Bir kez\" çalışacak öğeler buradan değiştirilemez."; return; }
        if (e.Machine && !_isAdmin) { _status.Text = "Bu öğe tüm kullanıcılar için; değiştirmek için Welmetia'i yönetici olarak çalıştırın."; return; }
        bool enable = !e.Enabled;
        try
        {
            using var hive = Hive(e);
            // CreateSubKey creates the StartupApproved subkey if it is not there yet.
            using var key = hive.CreateSubKey(ApprovedKey(e), true);
            // StartupApproved ikilisi: ilk bayt 2 = etkin, 3 = devre dışı.
            var data = new byte[12];
            data[0] = (byte)(enable ? 2 : 3);
            // When disabling, the current UTC time as a file time fills the 8 bytes from offset 4
            // to 11. When enabling, those bytes stay zero.
            if (!enable) BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()).CopyTo(data, 4);
            key.SetValue(e.Name, data, RegistryValueKind.Binary);
            // The in-memory state changes only after SetValue succeeds. The list is repainted but
            // not re-sorted until the next Reload.
            e.Enabled = enable;
            _list.Invalidate();
            UpdateButtons();
            _status.Text = e.Display + " " + (enable ? "etkinleştirildi" : "devre dışı bırakıldı") + ". Bir sonraki oturum açışta geçerli olur.";
        }
        catch (Exception ex) { _status.Text = "Değiştirilemedi: " + ex.Message; }
    }

    private void Locate()
    {
        if (_list.SelectedItem is not Entry e) return;
        string? path = e.ExePath ?? e.FilePath;
        if (path is null || !File.Exists(path)) { _status.Text = "Dosya bulunamadı: " + e.Command; return; }
        // The /select switch opens Explorer with the file highlighted.
        try { Process.Start("explorer.exe", "/select,\"" + path + "\""); }
        catch { }
    }

    private sealed class StartupList : ListBox
    {
        public event Action<Entry>? ToggleRequested;

        /// <summary>Öğenin buradan değiştirilip değiştirilemeyeceği; anahtar buna göre soluk çizilir.</summary>
        public Func<Entry, bool> CanEdit { get; set; } = _ => true;

        public StartupList()
        {
            DrawMode = DrawMode.OwnerDrawFixed;
            ItemHeight = 52;
            BorderStyle = BorderStyle.None;
            BackColor = UiKit.Field;
            ForeColor = UiKit.Ink;
            Font = new Font("Segoe UI", 10.0f);
            IntegralHeight = false;
            // Dark scrollbars are applied once the native handle exists.
            HandleCreated += (_, _) => DarkUi.DarkScrollbars(this);
        }

        public void SetEntries(List<Entry> entries)
        {
            // Selection is restored by Name. When two sources share a name, the first match in the
            // new order is selected.
            string? selected = (SelectedItem as Entry)?.Name;
            BeginUpdate();
            Items.Clear();
            foreach (var e in entries) Items.Add(e);
            EndUpdate();
            if (selected is not null)
                for (int i = 0; i < Items.Count; i++)
                    if (((Entry)Items[i]!).Name == selected) { SelectedIndex = i; break; }
        }

        /// <summary>
        /// A 48×24 switch sitting 18 px in from the row's right edge. With a 52-px row its top is
        /// at Y + 14.
        /// </summary>
        private static Rectangle SwitchRect(Rectangle row) => new(row.Right - 66, row.Y + (row.Height - 24) / 2, 48, 24);

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // The base handler runs first so the clicked row is selected before the toggle request
            // fires.
            base.OnMouseDown(e);
            int i = IndexFromPoint(e.Location);
            if (i >= 0 && i < Items.Count && SwitchRect(GetItemRectangle(i)).Contains(e.Location) && Items[i] is Entry ent)
                ToggleRequested?.Invoke(ent);
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            var g = e.Graphics;
            var bounds = e.Bounds;
            // The background and separator are painted before the index check, so an invalid index
            // still gets a cleared row.
            using (var bg = new SolidBrush((e.State & DrawItemState.Selected) != 0 ? Color.FromArgb(29, 50, 96) : BackColor))
                g.FillRectangle(bg, bounds);
            using (var line = new Pen(Color.FromArgb(28, 40, 70)))
                g.DrawLine(line, bounds.Left + 12, bounds.Bottom - 1, bounds.Right - 12, bounds.Bottom - 1);
            if (e.Index < 0 || e.Index >= Items.Count || Items[e.Index] is not Entry item) return;

            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            var chip = new Rectangle(bounds.X + 12, bounds.Y + 10, 32, 32);
            using (var chipBack = new SolidBrush(Color.FromArgb(24, 36, 66)))
                UiKit.FillRounded(g, chip, 8, chipBack);
            using (var icon = Glyphs.Font(13f))
                TextRenderer.DrawText(g, item.Kind == Kind.Folder ? "\uE8B7" : "\uE7EF", icon, chip, item.Enabled ? AccentViolet : UiKit.InkSoft,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

            // Leaves 54 px on the left for the icon chip and 250 on the right for the source
            // column and switch. A 768-px row gives 462 px of text.
            int w = bounds.Width - 56 - 250;
            using var nameFont = new Font("Segoe UI Semibold", 10.0f);
            TextRenderer.DrawText(g, item.Display, nameFont, new Rectangle(bounds.X + 54, bounds.Y + 6, w, 22), item.Missing ? DarkUi.Orange : item.Enabled ? UiKit.Ink : UiKit.InkSoft,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            using var cmdFont = new Font("Segoe UI", 8.75f);
            string detail = string.IsNullOrWhiteSpace(item.Publisher) ? item.Command : item.Publisher + "  ·  " + item.Command;
            TextRenderer.DrawText(g, detail, cmdFont, new Rectangle(bounds.X + 54, bounds.Y + 28, w, 18), UiKit.InkSoft,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);

            // The source column runs from Right - 250 to Right - 80, which ends left of the switch
            // at Right - 66.
            TextRenderer.DrawText(g, item.Source, cmdFont, new Rectangle(bounds.Right - 250, bounds.Y, 170, bounds.Height), UiKit.InkSoft,
                TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);

            var sw = SwitchRect(bounds);
            bool editable = CanEdit(item), on = item.Enabled;
            // An off switch uses the dark track whether or not it is editable. Only an on switch
            // is dimmed when it is not editable.
            using (var track = new SolidBrush(!on ? Color.FromArgb(46, 58, 88) : editable ? AccentViolet : Color.FromArgb(110, 80, 150)))
                UiKit.FillRounded(g, sw, 12, track);
            // The 18-px knob keeps a 3-px margin: sw.X + 3 when off, sw.Right - 21 when on.
            var knob = new Rectangle(on ? sw.Right - 21 : sw.X + 3, sw.Y + 3, 18, 18);
            using (var knobBrush = new SolidBrush(editable ? Color.White : Color.FromArgb(170, 176, 190)))
                g.FillEllipse(knobBrush, knob);
        }
    }
}
