/*
 * Runs the main hub window of a desktop tool collection. It builds a sidebar list, a searchable
 * two-column grid of tool cards with a "recent tools" row, a tray icon with its menu, global
 * hotkeys, and a periodic update check. Cards, sidebar items, recent pills, tray items,
 * second-instance requests and launcher keys mostly end in an Open* method, which reuses one
 * window per tool through the nullable fields below. Usage is recorded in AppPrefs by NoteUse and
 * read back by RefreshRecents. A normal close only hides the hub to the tray. Real exit goes
 * through ExitApp or the installer path in RunUpdateAsync, and Cleanup releases shared resources
 * once.
 */
using System.Drawing.Drawing2D;

namespace Welmetia;

/// <summary>
/// The hub is the form that owns the tray icon, the hotkeys and the update timer, so it stays alive
/// while hidden. Most of its state lives in the fields below and is used across sidebar, content,
/// tray and update code.
/// </summary>
public sealed class HubForm : Form
{
    /// <summary>
    /// The remote-connection window. Unlike the other tool windows it is left out of
    /// OpenToolsForUpdate, and it is told directly about exit through PrepareExit and about updates
    /// through ShutdownForUpdate.
    /// </summary>
    private MainForm? _remote;
    /// <summary>
    /// Each of these fields holds the single reused window of one tool. A null or disposed value
    /// means the next Open* call builds a fresh one, either through GetOrCreate or through an
    /// explicit null/IsDisposed check.
    /// </summary>
    private ClipboardHistoryForm? _clipboard;
    private ScreenRecorderForm? _recorder;
    private BatchProcessorForm? _batch;
    private PdfToolsForm? _pdf;
    private ScreenshotForm? _screenshot;
    private FileSendForm? _fileSend;
    private DiskToolsForm? _disk;
    private ConverterForm? _converter;
    private OcrForm? _ocr;
    private QrToolsForm? _qr;
    private VaultForm? _vault;
    private ColorPickerForm? _color;
    private StartupManagerForm? _startup;
    private SnippetsForm? _snippets;
    private HashPassForm? _hashPass;
    private ImageCompressForm? _compress;
    private ScreenAnnotateForm? _annotate;
    private MicMuteForm? _micMute;
    /// <summary>
    /// Every sidebar list item created by AddNav is appended here. The footer items Ayarlar and
    /// Hakkında are not added.
    /// </summary>
    private readonly List<NavItem> _navItems = new();
    /// <summary>
    /// Pairs each card with its normalized search text, built in MakeCard. List order is creation
    /// order, which PlaceCards uses as layout order and the Enter key uses to pick the first
    /// visible card.
    /// </summary>
    private readonly List<(ModuleCard Card, string SearchText)> _cards = new();
    /// <summary>
    /// Maps a card title to its open action. It also acts as the set of known tool titles: NoteUse
    /// ignores titles missing here, and RefreshRecents filters them out.
    /// </summary>
    private readonly Dictionary<string, Action> _openByTitle = new();
    /// <summary>OpenTool'un tanıdığı araç anahtarları.</summary>
    public static readonly string[] ToolKeys =
    {
        "remote", "clipboard", "recorder", "screenshot", "ocr", "qr", "color", "batch", "pdf",
        "filesend", "vault", "disk", "startup", "converter", "launcher", "snippets", "hashpass",
        "compress", "draw", "zoom", "micmute",
    };
    /// <summary>
    /// Search box text. Any change re-runs ApplySearch, Enter opens the first visible card, and
    /// Escape clears the text, which also triggers a re-layout.
    /// </summary>
    private readonly TextBox _search = new()
    {
        BorderStyle = BorderStyle.None,
        BackColor = UiKit.Field,
        ForeColor = UiKit.Ink,
        Font = new Font("Segoe UI", 11.0F),
        PlaceholderText = "Araç ara…  (ör. pdf, kayıt, qr)",
    };
    /// <summary>
    /// Added to the content panel only the first time a search matches nothing. After that,
    /// PlaceCards just toggles its visibility.
    /// </summary>
    private readonly Label _noResult = DarkUi.MakeText(
        "Bu aramayla eşleşen araç yok.", Rectangle.Empty, 11F, UiKit.InkSoft);
    /// <summary>
    /// WrapContents is off, so pills that do not fit the row width stay on one line instead of
    /// wrapping into a second row. RefreshRecents replaces all of its children.
    /// </summary>
    private readonly FlowLayoutPanel _recentRow = new()
    {
        BackColor = Color.Transparent,
        WrapContents = false,
        AutoSize = false,
    };
    /// <summary>
    /// Set at the end of BuildContent setup. LayoutContent, PlaceCards and ApplySearch return early
    /// while it is still null.
    /// </summary>
    private Panel? _content;
    private FieldBox? _searchBox;
    /// <summary>
    /// A 1x1 panel placed 14 px below the last visible card, so the scrollable area always reaches
    /// a little past the grid.
    /// </summary>
    private readonly Panel _bottomSpacer = new() { Size = new Size(1, 1), BackColor = UiKit.Navy1 };
    /// <summary>
    /// Y of the first card row in unscrolled coordinates. It is set once in BuildContent as 26 + 86
    /// + 54 = 166.
    /// </summary>
    private int _gridTop;
    /// <summary>
    /// Panel width at the last layout. It starts at -1 so the first width comparison can never
    /// match.
    /// </summary>
    private int _laidOutWidth = -1;

    /// <summary>
    /// PadX is the left and right margin of the content area, CardGap is the space between cards in
    /// both directions, and CardH is the fixed card height.
    /// </summary>
    private const int PadX = 36;
    private const int CardGap = 16;
    private const int CardH = 232;

    /// <summary>
    /// Footer items kept apart from the list so PlaceSidebarFooter can move them on every sidebar
    /// resize.
    /// </summary>
    private NavItem? _navSettings;
    private NavItem? _navAbout;
    /// <summary>
    /// Y just below the last list item. With 21 items starting at 132 and stepping 33, this is 132
    /// + 21 × 33 = 825.
    /// </summary>
    private int _navBottom;
    private readonly NotifyIcon _tray = new();
    private readonly ContextMenuStrip _trayMenu = new() { Renderer = new DarkMenuRenderer() };
    /// <summary>
    /// Filled by Hot, so RefreshTrayMenu can write the current shortcut text next to each hotkey
    /// action in the tray menu.
    /// </summary>
    private readonly Dictionary<GlobalHotkeys.Id, ToolStripMenuItem> _trayHotkeyItems = new();
    private ToolStripMenuItem? _trayUpdateItem;
    private GlobalHotkeys? _hotkeys;
    /// <summary>
    /// While true, FormClosing lets the close go through instead of hiding to the tray, and
    /// AutoCheckForUpdateAsync does nothing.
    /// </summary>
    private bool _exiting;
    /// <summary>
    /// Both FormClosed and Disposed call Cleanup; this flag makes the second call a no-op.
    /// </summary>
    private bool _cleanedUp;
    /// <summary>
    /// _trayStart keeps the original startHidden request, while _startHidden is consumed by the
    /// first SetVisibleCore call and then cleared.
    /// </summary>
    private readonly bool _trayStart;
    private bool _startHidden;
    private readonly bool _afterUpdate;
    private readonly string? _initialTool;
    /// <summary>
    /// The first tick comes 15 seconds after start. The Tick handler then raises the interval to
    /// six hours.
    /// </summary>
    private readonly System.Windows.Forms.Timer _updateTimer = new() { Interval = 15000 };
    /// <summary>
    /// _updateBusy stops overlapping checks. _updateDialogOpen stops a second update dialog.
    /// _balloonIsUpdate tells the shared balloon-click handler whether the last balloon was an
    /// update notice.
    /// </summary>
    private bool _updateBusy;
    private bool _updateDialogOpen;
    private bool _balloonIsUpdate;
    /// <summary>
    /// _pendingUpdate drives the tray "Güncelleme hazır" item. _notifiedVersion and _notifiedAt
    /// limit repeated notices for the same version to one per 24 hours.
    /// </summary>
    private UpdateInfo? _pendingUpdate;
    private string? _notifiedVersion;
    private DateTime _notifiedAt;

    /// <summary>
    /// Construction order matters. The sidebar and content are built before RefreshRecents, which
    /// needs _openByTitle filled by MakeCard. The tray is set up before the hotkeys, and the close
    /// and dispose handlers are attached last.
    /// </summary>
    public HubForm(bool startHidden = false, string? initialTool = null,
                   bool afterUpdate = false)
    {
        _trayStart = startHidden;
        _afterUpdate = afterUpdate;
        _initialTool = initialTool;
        // A tool passed on the command line also starts the hub hidden, so only the requested tool
        // appears.
        _startHidden = startHidden || initialTool != null;
        // Uyarı: buradaki sabit 1180x740 istemci boyutu küçük ekranlarda
        // pencereyi taşırıyordu — ardından MinimumSize ihtiyaçtan büyük kalıyordu
        // ve çalışma alanının altındaki uygulamaları kapatıyordu. Artık çalışma
        // alanına sığar, minimum da buna göre düşük tutulur.
        AutoScaleMode = AutoScaleMode.None;

        ClipboardHistoryStore.EnsureStarted();
        Text = "Welmetia";
        Icon = AppIcon.Get();
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;
        // The window is first shrunk to fit the current screen, then the minimum is capped by that
        // result. For example, a fitted client size of 800x500 gives a minimum client size of
        // 800x500. A size of 1180x740 gives a minimum of 900x560.
        ClientSize = FitToWorkingArea(new Size(1180, 740));
        MinimumSize = SizeFromClientSize(new Size(
            Math.Min(900, ClientSize.Width), Math.Min(560, ClientSize.Height)));
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = UiKit.Navy1;
        DarkTheme.ApplyTitleBar(this);

        // The 266 px sidebar width must match the x offset and width subtraction used for the
        // content panel below.
        var sidebar = new GradientPanel { Dock = DockStyle.Left, Width = 266, AutoScroll = true };
        DarkUi.DarkScrollbars(sidebar);
        Controls.Add(sidebar);
        BuildSidebar(sidebar);
        // Resizing the sidebar re-runs the footer placement, so Ayarlar and Hakkında follow the
        // window height.
        sidebar.Resize += (_, _) => PlaceSidebarFooter(sidebar);
        PlaceSidebarFooter(sidebar);

        // The content panel is not docked. It is placed right of the sidebar and anchored on all
        // four sides, so it grows with the window. Its Resize handler below relays the cards only
        // when the width changes.
        var content = new Panel { Location = new Point(266, 0), Size = new Size(ClientSize.Width - 266, ClientSize.Height), BackColor = UiKit.Navy1, AutoScroll = true, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom };
        DarkUi.DarkScrollbars(content);
        Controls.Add(content);
        BuildContent(content);
        // Must come after BuildContent, because the recent row only shows titles that MakeCard
        // registered in _openByTitle.
        RefreshRecents();
        content.Resize += (_, _) => LayoutContent();

        // Puts the docked sidebar above the content panel in z-order, so the sidebar is drawn on
        // top wherever the two overlap.
        sidebar.BringToFront();

        SetupTray();
        SetupHotkeys();
        StartBackgroundTools();
        // Old installer cleanup runs on a thread-pool task so it does not delay showing the
        // window. Its result is discarded.
        _ = Task.Run(() => Updater.CleanupOldInstallers());
        _updateTimer.Tick += async (_, _) =>
        {
            // The six-hour interval is set before awaiting the check, so every later tick uses it
            // whatever the first check returns.
            _updateTimer.Interval = (int)TimeSpan.FromHours(6).TotalMilliseconds;
            await AutoCheckForUpdateAsync();
        };
        _updateTimer.Start();

        FormClosing += (_, e) =>
        {
            // Real exits and OS-driven closes are allowed to go through. Only the remote window is
            // told to prepare, because Cleanup runs afterwards through FormClosed.
            if (_exiting || e.CloseReason is CloseReason.WindowsShutDown or CloseReason.TaskManagerClosing)
            {
                _remote?.PrepareExit();
                return;
            }
            // Preferences are reloaded on every close, so a CloseToTray change made in settings
            // applies at once.
            var prefs = AppPrefs.Load();
            if (!prefs.CloseToTray)
            {
                // With close-to-tray off, this close is cancelled and replaced by ExitApp, so
                // exiting always goes through the same _exiting path.
                e.Cancel = true;
                ExitApp();
                return;
            }
            e.Cancel = true;
            Hide();
            if (!prefs.TrayHintShown)
            {
                prefs.TrayHintShown = true;
                prefs.Save(notify: false);
                // Cleared so that clicking this hint balloon does not open the update dialog
                // through the BalloonTipClicked handler.
                _balloonIsUpdate = false;
                _tray.ShowBalloonTip(4000, "Welmetia arka planda çalışıyor",
                    "Araçlara tepsi simgesinden ve kısayol tuşlarından (ör. Win + Alt + S) ulaşabilirsiniz. Tamamen kapatmak için simgeye sağ tıklayıp Çıkış'ı seçin.",
                    ToolTipIcon.Info);
            }
        };
        FormClosed += (_, _) => Cleanup();
        // Mono's Application.Exit can dispose the hidden hub without FormClosed: clean up then too.
        Disposed += (_, _) => Cleanup();
        // Unsubscribed in Cleanup, so a request arriving after disposal does not reach a dead
        // form.
        SingleInstance.ShowRequested += OnShowRequested;
    }

    /// <summary>
    /// Handles a launch request forwarded from another instance. An empty or null tool shows the
    /// hub; any other key goes to OpenTool. If the handle disappears between the check and
    /// BeginInvoke, the resulting InvalidOperationException is swallowed and the request is
    /// dropped.
    /// </summary>
    private void OnShowRequested(string? tool)
    {
        if (IsDisposed || Disposing || !IsHandleCreated) return;
        try
        {
            // İkinci başlatıcı thread'den gelir; arayüz iş parçacığında çalışır.
            BeginInvoke(new Action(() =>
            {
                if (string.IsNullOrEmpty(tool)) ShowHub();
                else OpenTool(tool);
            }));
        }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Intercepts only the first attempt to show the form when it was started hidden. The handle is
    /// still created so BeginInvoke and the tray keep working, but the form stays invisible. Later
    /// calls pass straight through to the base class.
    /// </summary>
    protected override void SetVisibleCore(bool value)
    {
        if (_startHidden)
        {
            _startHidden = false;
            if (!IsHandleCreated) CreateHandle();
            base.SetVisibleCore(false);
            // Gizli başlatılınca hub görünmez, tepside kalır; tepsiden başlatmada
            // uzak bağlantı penceresi de gizli açılır.
            if (_trayStart)
            {
                // A tray start also creates the remote window in hidden, from-tray mode and shows
                // it, so it is ready without the hub appearing.
                _remote = new MainForm(openHidden: true, fromTray: true);
                _remote.Show();
            }
            // BeginInvoke defers opening the requested tool until the message loop is running,
            // after this first visibility call has returned.
            if (_initialTool != null) BeginInvoke(new Action(() => OpenTool(_initialTool)));
            if (_afterUpdate)
            {
                // Cleared so a click on this "updated" balloon is not treated as an update notice.
                _balloonIsUpdate = false;
                _tray.ShowBalloonTip(4000, "Welmetia güncellendi", "Welmetia " + Updater.CurrentVersionText +
                                     " kuruldu ve tepside çalışıyor.", ToolTipIcon.Info);
            }
            return;
        }
        base.SetVisibleCore(value);
    }
    /// <summary>
    /// Builds the tray menu in a fixed order: open, hidden update item, hotkey actions, tool
    /// windows, then settings and exit. It then wires the icon's click and balloon events and makes
    /// the icon visible.
    /// </summary>
    private void SetupTray()
    {
        var openItem = Item("Welmetia'i aç", ShowHub);
        openItem.Font = new Font(openItem.Font, FontStyle.Bold);
        _trayMenu.Items.Add(openItem);
        // Hidden until RefreshTrayMenu finds a pending update. Clicking it does nothing if
        // _pendingUpdate was cleared in the meantime.
        _trayUpdateItem = Item("Güncelleme hazır", () =>
        {
            if (_pendingUpdate is { } info)
            {
                ShowHub();
                ShowUpdate(info);
            }
        });
        _trayUpdateItem.Visible = false;
        _trayMenu.Items.Add(_trayUpdateItem);
        _trayMenu.Items.Add(new ToolStripSeparator());
        // Each Hot call also records the item under its hotkey id, so RefreshTrayMenu can later
        // show or hide the key text.
        _trayMenu.Items.Add(Hot(GlobalHotkeys.Id.Clipboard, "Pano hızlı menüsü", ClipboardQuickMenu.ShowAtCursor));
        _trayMenu.Items.Add(Hot(GlobalHotkeys.Id.Screenshot, "Ekran görüntüsü (bölge)", ScreenshotForm.QuickRegion));
        _trayMenu.Items.Add(Hot(GlobalHotkeys.Id.Ocr, "Ekrandan metin oku", QuickOcr));
        _trayMenu.Items.Add(Hot(GlobalHotkeys.Id.Color, "Ekrandan renk seç", QuickColor));
        _trayMenu.Items.Add(Hot(GlobalHotkeys.Id.Recorder, "Ekran kaydını başlat / durdur", ScreenRecorderForm.HotkeyToggle));
        _trayMenu.Items.Add(Hot(GlobalHotkeys.Id.RecorderPause, "Ekran kaydını duraklat / sürdür", ScreenRecorderForm.HotkeyPause));
        _trayMenu.Items.Add(Hot(GlobalHotkeys.Id.Launcher, "Hızlı başlatıcı", () => SafeRun(LauncherForm.Toggle, "hızlı başlatıcı")));
        _trayMenu.Items.Add(Hot(GlobalHotkeys.Id.Draw, "Ekrana çizim", () => SafeRun(ScreenAnnotate.ToggleDraw, "ekrana çizim")));
        _trayMenu.Items.Add(Hot(GlobalHotkeys.Id.Zoom, "Ekran büyüteci", () => SafeRun(ScreenAnnotate.ToggleZoom, "büyüteç")));
        _trayMenu.Items.Add(Hot(GlobalHotkeys.Id.MicMute, "Mikrofonu sessize al / aç", ToggleMic));
        _trayMenu.Items.Add(new ToolStripSeparator());
        _trayMenu.Items.Add(Item("Uzaktan Bağlantı", OpenRemote));
        var devices = new ToolStripMenuItem("Cihazlarım");
        // The placeholder gives the submenu an arrow before its first opening. The real list is
        // rebuilt on every DropDownOpening.
        devices.DropDownItems.Add("(yükleniyor)");
        devices.DropDownOpening += (_, _) =>
        {
            devices.DropDownItems.Clear();
            var list = MainForm.SavedDevices();
            if (list.Count == 0)
            {
                devices.DropDownItems.Add(new ToolStripMenuItem("Kayıtlı cihaz yok — bağlanırken \"Parolayı hatırla\"yı işaretleyin") { Enabled = false });
                return;
            }
            foreach (var (id, name) in list)
            {
                var d = id;
                var item = new ToolStripMenuItem(name);
                // Opens or creates the remote window first so _remote exists, then asks it to
                // connect to the saved device id.
                item.Click += async (_, _) =>
                {
                    OpenRemote();
                    if (_remote != null) await _remote.QuickConnectAsync(d);
                };
                devices.DropDownItems.Add(item);
            }
        };
        _trayMenu.Items.Add(devices);
        _trayMenu.Items.Add(Item("Pano Geçmişi", OpenClipboardHistory));
        _trayMenu.Items.Add(Item("Ekran Kaydedici", OpenScreenRecorder));
        _trayMenu.Items.Add(Item("Ekran Görüntüsü", OpenScreenshot));
        _trayMenu.Items.Add(Item("Metin Okuma (OCR)", () => OpenOcr()));
        _trayMenu.Items.Add(Item("QR Kod", OpenQr));
        _trayMenu.Items.Add(Item("Renk Seçici ve Cetvel", () => OpenColor()));
        _trayMenu.Items.Add(Item("Toplu Dosya/Resim İşlemci", OpenBatchProcessor));
        _trayMenu.Items.Add(Item("PDF Araç Kutusu", OpenPdfTools));
        _trayMenu.Items.Add(Item("Dosya Gönder", OpenFileSend));
        _trayMenu.Items.Add(Item("Dosya Kasası", OpenVault));
        _trayMenu.Items.Add(Item("Disk Analizi ve Temizlik", OpenDiskTools));
        _trayMenu.Items.Add(Item("Başlangıç Programları", OpenStartup));
        _trayMenu.Items.Add(Item("Medya Dönüştürücü", OpenConverter));
        _trayMenu.Items.Add(Item("Metin Kısayolları", OpenSnippets));
        _trayMenu.Items.Add(Item("Hash ve Parola", () => OpenHashPass()));
        _trayMenu.Items.Add(Item("Resim Küçültme", OpenCompress));
        _trayMenu.Items.Add(Item("Ekrana Çizim ve Büyüteç", OpenAnnotate));
        _trayMenu.Items.Add(Item("Mikrofon", OpenMicMute));
        _trayMenu.Items.Add(new ToolStripSeparator());
        _trayMenu.Items.Add(Item("Ayarlar", () => { ShowHub(); OpenSettings(); }));
        _trayMenu.Items.Add(Item("Çıkış", ExitApp));
        // RememberForeground runs before the menu takes focus. After that, the shortcut labels and
        // the update item are refreshed from the current state.
        _trayMenu.Opening += (_, _) => { ClipboardQuickMenu.RememberForeground(); RefreshTrayMenu(); };

        _tray.Icon = AppIcon.GetSmall();
        _tray.Text = "Welmetia";
        _tray.ContextMenuStrip = _trayMenu;
        // Sağ tık işaretçinin konumunda açılır; önce menü açılırsa hedef pencere değişebiliyordu.
        _tray.MouseDown += (_, _) => ClipboardQuickMenu.RememberForeground();
        // Only a left click shows the hub; the right-click menu comes from ContextMenuStrip.
        _tray.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) ShowHub(); };
        // Balloon clicks act only for update balloons that still have a pending update. The flag
        // is set each time a balloon is shown.
        _tray.BalloonTipClicked += (_, _) => { if (_balloonIsUpdate && _pendingUpdate is { } info) { ShowHub(); ShowUpdate(info); } };
        _tray.Visible = true;
    }

    /// <summary>
    /// The optional keys value is only display text next to the item; no key handling is attached
    /// here.
    /// </summary>
    internal static ToolStripMenuItem Item(string text, Action a, string? keys = null)
    {
        var item = new ToolStripMenuItem(text);
        if (keys != null) item.ShortcutKeyDisplayString = keys;
        item.Click += (_, _) => a();
        return item;
    }

    /// <summary>
    /// Records the item under its id. If an id were used twice, the later item would replace the
    /// earlier one in the map.
    /// </summary>
    private ToolStripMenuItem Hot(GlobalHotkeys.Id id, string text, Action a)
    {
        var item = Item(text, a);
        _trayHotkeyItems[id] = item;
        return item;
    }

    /// <summary>Tepsi menüsü açılırken kısayolları ayarlardan ve kayıt sonucundan yeniden yazar.</summary>
    private void RefreshTrayMenu()
    {
        // Text is shown only when the hotkey definition exists, is switched on in preferences, and
        // is reported registered. For example, "Win + Alt + S" is shown as "Win+Alt+S".
        var prefs = AppPrefs.Load();
        foreach (var (id, item) in _trayHotkeyItems)
        {
            var def = GlobalHotkeys.All.FirstOrDefault(d => d.Id == id);
            var shown = def != null && def.IsOn(prefs) && _hotkeys?.IsRegistered(id) == true;
            item.ShortcutKeyDisplayString = shown
                ? GlobalHotkeys.TextFor(def!, prefs).Replace(" + ", "+")
                : null;
        }
        // The update item's label carries the pending version and is hidden again once
        // _pendingUpdate is cleared.
        if (_trayUpdateItem != null)
        {
            _trayUpdateItem.Visible = _pendingUpdate != null;
            if (_pendingUpdate is { } info)
                _trayUpdateItem.Text = "Güncelleme hazır: " + Updater.VersionText(info.Version);
        }
    }

    /// <summary>Açık olan küresel kısayollar (tuş gösterimi, çakışma listesi).</summary>
    public static List<(string Keys, string Fn)> ActiveHotkeys()
    {
        // The registration test is `!= false`. When GlobalHotkeys.Instance is null, the comparison
        // `null != false` is true, so every enabled hotkey is listed. Only a definite false from
        // IsRegistered drops one.
        var prefs = AppPrefs.Load();
        return GlobalHotkeys.All.Where(d => d.IsOn(prefs)
            && (GlobalHotkeys.Instance?.IsRegistered(d.Id) != false))
            .Select(d => (GlobalHotkeys.TextFor(d, prefs).Replace(" + ", "+"), d.Short))
            .ToList();
    }

    /// <summary>
    /// PrintScreen and the screenshot hotkey share QuickRegion. The PrintScreen setting is applied
    /// and the exit handler attached before Apply registers the keys. Later preference changes
    /// re-apply the keys through OnPrefsChanged.
    /// </summary>
    private void SetupHotkeys()
    {
        _hotkeys = new GlobalHotkeys(new Dictionary<GlobalHotkeys.Id, Action>
        {
            [GlobalHotkeys.Id.Clipboard] = ClipboardQuickMenu.ShowAtCursor,
            [GlobalHotkeys.Id.Screenshot] = ScreenshotForm.QuickRegion,
            [GlobalHotkeys.Id.Ocr] = QuickOcr,
            [GlobalHotkeys.Id.Color] = QuickColor,
            [GlobalHotkeys.Id.Recorder] = ScreenRecorderForm.HotkeyToggle,
            [GlobalHotkeys.Id.RecorderPause] = ScreenRecorderForm.HotkeyPause,
            [GlobalHotkeys.Id.PrintScreen] = ScreenshotForm.QuickRegion,
            [GlobalHotkeys.Id.Launcher] = () => SafeRun(LauncherForm.Toggle, "hızlı başlatıcı"),
            [GlobalHotkeys.Id.Draw] = () => SafeRun(ScreenAnnotate.ToggleDraw, "ekrana çizim"),
            [GlobalHotkeys.Id.Zoom] = () => SafeRun(ScreenAnnotate.ToggleZoom, "büyüteç"),
            [GlobalHotkeys.Id.MicMute] = ToggleMic,
        });
        GlobalHotkeys.ApplyPrintScreenOnStartup();
        Application.ApplicationExit += OnApplicationExit;
        _hotkeys.Apply();
        AppPrefs.Changed += OnPrefsChanged;
    }

    private void OnPrefsChanged()
    {
        // AppPrefs.Changed may be raised off the UI thread, so the handler re-posts itself to the
        // form's thread before touching hotkeys.
        if (InvokeRequired) { BeginInvoke(OnPrefsChanged); return; }
        _hotkeys?.Apply();
    }

    /// <summary>
    /// İstenen istemci boyutunu imlecin bulunduğu ekranın çalışma alanına sığdırır;
    /// en ve boy ayrı ayrı, gerektiği kadar küçültülür.
    /// </summary>
    private Size FitToWorkingArea(Size wanted)
    {
        var wa = Screen.FromPoint(Cursor.Position).WorkingArea;
        var frame = SizeFromClientSize(Size.Empty);
        int maxW = Math.Max(480, wa.Width - 24 - frame.Width);
        int maxH = Math.Max(360, wa.Height - 24 - frame.Height);
        return new Size(Math.Min(wanted.Width, maxW), Math.Min(wanted.Height, maxH));
    }

    /// <summary>
    /// Also restores a minimized hub before activating it.
    /// </summary>
    private void ShowHub()
    {
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    /// <summary>Çıkmadan önce sistemi eski haline getirir.</summary>
    private void OnApplicationExit(object? sender, EventArgs e)
    {
        // Each step has its own try, so a failure restoring PrintScreen does not stop the snippet
        // service from being stopped.
        try { GlobalHotkeys.RestorePrintScreenSetting(); } catch { }
        try { SnippetService.Stop(); } catch { }
    }

    /// <summary>Metin kısayolları, PrtSc ve mikrofon arka plan araçları. Uzak bağlantı sekmesi henüz yokken de çalışır.</summary>
    private void StartBackgroundTools()
    {
        // Launcher requests are posted to the UI thread, because the launcher may call from
        // elsewhere.
        LauncherForm.OpenTool = key => BeginInvoke(() => OpenTool(key));
        // Snippets and microphone start separately, each logging its own failure, so one failing
        // does not stop the other.
        try { SnippetService.Start(); } catch (Exception ex) { ErrorLog.Write(ex, "metin kısayolları"); }
        try { MicMute.Initialize(); } catch (Exception ex) { ErrorLog.Write(ex, "mikrofon"); }
    }

    /// <summary>Küresel kısayol işlerine; bir pencereyi açamazsa bütün programı düşürmez.</summary>
    private static void SafeRun(Action a, string what)
    {
        // Any exception from the action is logged under the given label instead of propagating
        // into the hotkey or menu caller.
        try { a(); }
        catch (Exception ex) { ErrorLog.Write(ex, what); }
    }

    /// <summary>
    /// The microphone toggle goes through SafeRun with the label "mikrofon".
    /// </summary>
    private static void ToggleMic() => SafeRun(() => MicMute.Toggle(), "mikrofon");

    /// <summary>
    /// As an async void method, QuickOcr has no caller to receive errors, so every failure is
    /// caught here, logged and reported in a message box.
    /// </summary>
    private async void QuickOcr()
    {
        try
        {
            await GetOrCreate(ref _ocr, () => new OcrForm()).CaptureRegionAsync(true);
        }
        catch (Exception ex)
        {
            ErrorLog.Write(ex, "hızlı OCR");
            MessageBox.Show("Ekrandan metin okunamadı: " + ex.Message, "Welmetia",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void QuickColor()
    {
        // Creates the color picker window if needed but does not show it through ShowTool;
        // PickFromScreen is called directly.
        GetOrCreate(ref _color, () => new ColorPickerForm()).PickFromScreen(true);
    }

    /// <summary>Uygulamayı tamamen kapatır; başka bir iş parçacığından da çağrılabilir.</summary>
    public void RequestExit()
    {
        // Calls from another thread are posted to the UI thread, because ExitApp touches forms.
        if (InvokeRequired) { BeginInvoke(ExitApp); return; }
        ExitApp();
    }

    private void ExitApp()
    {
        // Set before Application.Exit so FormClosing lets the hub close. If a form cancels the
        // exit and forms stay open, the flag is reset so a later normal close hides to the tray
        // again.
        _exiting = true;
        _remote?.PrepareExit();
        Application.Exit();
        if (!IsDisposed && Application.OpenForms.Count > 0) _exiting = false;
    }

    private void Cleanup()
    {
        // Idempotent. It detaches the static event subscriptions so their publishers stop calling
        // this form, stops and disposes the timer, releases hotkeys, restores the PrintScreen
        // setting, and removes the tray icon.
        if (_cleanedUp) return;
        _cleanedUp = true;
        AppPrefs.Changed -= OnPrefsChanged;
        SingleInstance.ShowRequested -= OnShowRequested;
        _updateTimer.Stop();
        _updateTimer.Dispose();
        _hotkeys?.Dispose();
        _hotkeys = null;
        try { GlobalHotkeys.RestorePrintScreenSetting(); } catch { }
        _remote?.PrepareExit();
        _tray.Visible = false;
        _tray.Dispose();
    }

    /// <summary>Başlatıldıktan sonra periyodik güncelleme denetimi (tray'de iken bile).</summary>
    private async Task AutoCheckForUpdateAsync()
    {
        // Skips when a check is already running, the update dialog is open, or the app is exiting
        // or disposed. AutoCheck is re-read each time, so switching it off takes effect at the
        // next tick.
        if (_updateBusy || _updateDialogOpen || _exiting || IsDisposed) return;
        if (!UpdatePrefs.Load().AutoCheck) return;
        _updateBusy = true;
        try
        {
            var info = await Updater.CheckAsync();
            if (info == null || IsDisposed || _exiting) return;
            var text = Updater.VersionText(info!.Version);
            // A version the user chose to skip clears the pending update and shows nothing.
            if (text == UpdatePrefs.Load().SkippedVersion) { _pendingUpdate = null; return; }
            _pendingUpdate = info;
            // The pending update is stored before this throttle. If the same version was announced
            // within the last 24 hours, for example on the previous six-hour tick, the tray item
            // still shows but no new notice appears.
            if (text == _notifiedVersion && DateTime.UtcNow - _notifiedAt < TimeSpan.FromHours(24)) return;
            _notifiedVersion = text;
            _notifiedAt = DateTime.UtcNow;
            // The dialog opens directly only when the hub is visible, not minimized and active.
            // Otherwise a clickable balloon is used.
            if (Visible && WindowState != FormWindowState.Minimized && Form.ActiveForm == this)
                ShowUpdate(info, true);
            else
            {
                _balloonIsUpdate = true;
                _tray.ShowBalloonTip(8000, "Güncelleme hazır", "Welmetia " + text +
                                     " hazır — yüklemek için tıklayın ya da tepsi menüsünden seçin.", ToolTipIcon.Info);
            }
        }
        catch { }
        finally { _updateBusy = false; }
    }

    /// <summary>Ayarlar penceresini açar; orada bulunan güncelleme aynı akışla sunulur.</summary>
    private void OpenSettings()
    {
        UpdateInfo? foundUpdate = null;
        using (var form = new SettingsForm())
        {
            if (form.ShowDialog(this) == DialogResult.OK)
                foundUpdate = form.FoundUpdate;
        }
        if (foundUpdate != null) ShowUpdate(foundUpdate);
    }


    /// <summary>
    /// Guarded by _updateDialogOpen, so calls from the tray, balloon, settings and auto check
    /// cannot open two update dialogs. As an async void method it catches and reports every error
    /// itself.
    /// </summary>
    private async void ShowUpdate(UpdateInfo info, bool autoShown = false)
    {
        if (_updateDialogOpen) return;
        _updateDialogOpen = true;
        try
        {
            await RunUpdateAsync(info, autoShown);
        }
        catch (Exception ex)
        {
            ErrorLog.Write(ex, "güncelleme");
            if (!IsDisposed) MessageBox.Show(this, "Güncelleme başlatılamadı: " + ex.Message, "Welmetia",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally { _updateDialogOpen = false; }
    }

    /// <summary>
    /// Runs the dialog. It then updates the pending state, closes the other windows, launches the
    /// installer and shuts the app down. Any step that cannot proceed returns and leaves the app
    /// running.
    /// </summary>
    private async Task RunUpdateAsync(UpdateInfo info, bool autoShown)
    {
        string? installer = null;
        using (var form = new UpdateForm(info, autoShown, RemoteSessionWarning()))
        {
            if (form.ShowDialog(this) == DialogResult.OK)
                installer = form.InstallerPath;
        }
        // Atlanan sürüm bekleyen güncelleme olarak kalmasın; beklemede başka bir
        // sürüm varsa onun üzerine yazılmaz.
        var decided = Updater.VersionText(info.Version);
        // Uses ??=, so an already-pending update is kept and only an empty slot takes this one.
        if (UpdatePrefs.Load().SkippedVersion == decided) _pendingUpdate = null;
        else _pendingUpdate ??= info;
        // A null installer means the dialog was not accepted with a downloaded installer, so
        // nothing more happens.
        if (installer == null || IsDisposed) return;

        // Returns a message naming the reason when some window cannot be closed yet; the update is
        // then abandoned.
        var blocked = await CloseOtherWindowsForUpdateAsync();
        if (blocked != null)
        {
            if (!IsDisposed) MessageBox.Show(this, blocked + "\n\nİşlem bitince güncellemeyi tepsi menüsündeki \"Güncelleme hazır\" ile yeniden başlatabilirsiniz.",
                "Welmetia", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // If the installer cannot be launched, the app keeps running with all its state intact.
        try { Updater.LaunchInstaller(installer); }
        catch (Exception ex) { MessageBox.Show(this, "Kurulum başlatılamadı: " + ex.Message, "Welmetia"); return; }
        // Repeats most of Cleanup by hand, but the remote window gets ShutdownForUpdate instead of
        // PrepareExit.
        _exiting = true;
        _updateTimer.Stop();
        _remote?.ShutdownForUpdate();
        _hotkeys?.Dispose();
        _hotkeys = null;
        try { GlobalHotkeys.RestorePrintScreenSetting(); } catch { }
        _tray.Visible = false;
        var cancel = new System.ComponentModel.CancelEventArgs();
        // The cancelable overload reports whether some form refused to close. Since the installer
        // is already running, the process is then ended with Environment.Exit(0).
        Application.Exit(cancel);
        if (cancel.Cancel)
        {
            Environment.Exit(0);
        }
    }

    /// <summary>Güncelleme açık uzak pencereyi/oturumu kapatır — kullanıcı önceden uyarılsın.</summary>
    private static string? RemoteSessionWarning()
    {
        var open = Application.OpenForms.Cast<Form>().Where(f => !f.IsDisposed).ToList();
        if (open.Any(f => f is HostSessionForm))
        {
            // Paylaşım otomatik başlıyor, sabit kimlik bilgileri kullanılıyor ve otomatik
            // başlatma açıksa oturum güncellemeden sonra kendiliğinden yeniden kurulur.
            var s = Settings.Load();
            // The message promising automatic reconnection is used only when auto-start sharing,
            // custom credentials and auto-start are all on.
            bool selfRepairs = s.AutoStartSharing && s.UseCustomCredentials && AutoStart.IsEnabled();
            return selfRepairs
                ? "Bağlı bir uzak oturum var; güncelleme sırasında bağlantı kesilir ve program kendiliğinden yeniden bağlanır."
                : "Bağlı bir uzak oturum var; güncelleme sırasında bağlantı kesilir.";
        }
        if (open.Any(f => f is ViewerForm)) return "Açık bir uzak bağlantınız var; güncelleme sırasında kapanır.";
        return null;
    }

    /// <summary>
    /// Works in three passes over a fresh window list each time. First, every non-recorder window
    /// is checked for busy work without closing anything. Next, recorders are closed and waited
    /// for. Finally, the rest are closed. Null means nothing remains open.
    /// </summary>
    private async Task<string?> CloseOtherWindowsForUpdateAsync()
    {
        foreach (Form f in OpenToolsForUpdate())
            if (f is not ScreenRecorderForm)
            {
                var reason = BusyReason(f);
                // The first busy window stops the whole update, before any window has been closed.
                if (reason != null) return reason;
            }
        // Kaydedici kapanırken kaydı tamamlar; bu en fazla bir dakika beklenir.
        foreach (var rec in OpenToolsForUpdate().OfType<ScreenRecorderForm>())
        {
            try { rec.Close(); } catch { }
            if (rec.IsDisposed) continue;
            // A recorder that is still open and recording aborts the update. One that is only
            // finishing gets up to 60 seconds, polled every 250 ms, so at most about 240 checks.
            if (RecorderIsRecording(rec))
                return "Ekran kaydı sürüyor. Kaydı bitirdikten sonra güncelleyin.";
            var until = DateTime.UtcNow.AddSeconds(60);
            while (!rec.IsDisposed && DateTime.UtcNow < until) await Task.Delay(250);
            if (!rec.IsDisposed)
                return "Ekran kaydı hâlâ tamamlanıyor. Bitince güncellemeyi yeniden başlatın.";
        }
        foreach (Form f in OpenToolsForUpdate())
        {
            if (f.IsDisposed) continue;
            // Launcher windows are disposed directly rather than closed; any exception is ignored.
            if (f is LauncherForm)
            {
                try { f.Dispose(); }
                catch { }
                continue;
            }
            try { f.Close(); } catch { }
        }
        // Windows that refused to close are reported by the title of the first one, or "Bir
        // pencere" when that title is blank.
        var remaining = OpenToolsForUpdate();
        return remaining.Count == 0 ? null
            : "\"" + (string.IsNullOrWhiteSpace(remaining[0].Text) ? "Bir pencere" : remaining[0].Text) +
              "\" kapatılamadı. Önce açık işlemi bitirin, sonra tekrar deneyin.";
    }

    /// <summary>Güncelleme açık bir işi yarıda kesmesin diye pencerede süren işlemi bildirir.</summary>
    private static string? BusyReason(Form f)
    {
        if (f is IBusyWindow busy) return busy.BusyReason;
        if (f is VaultForm && PrivateField(f, "_busy") is bool vaultBusy && vaultBusy)
            return "Dosya Kasası'nda bir işlem sürüyor. Bitmesini bekleyin, sonra tekrar deneyin.";
        if (f is PdfToolsForm && PrivateField(f, "_busy") is bool pdfBusy && pdfBusy)
            return "PDF Araç Kutusu'nda bir işlem sürüyor. Bitmesini bekleyin, sonra tekrar deneyin.";
        if (f is BatchProcessorForm && PrivateField(f, "_imgCts") != null)
            return "Toplu Dosya/Resim İşlemci'de resim işleme sürüyor. Bitmesini bekleyin ya da durdurun.";
        if (f is ConverterForm && PrivateField(f, "_cts") != null)
            return "Medya Dönüştürücü'de dönüştürme sürüyor. Bitmesini bekleyin ya da durdurun.";
        if (f is FileSendForm && PrivateField(f, "_sendCts") != null)
            return "Dosya Gönder'de aktarım sürüyor. Bitmesini bekleyin ya da durdurun.";
        if (f is AnnotateForm && PrivateField(f, "_dirty") is bool dirty && dirty && f.Visible)
            return "Ekran görüntüsünde kaydedilmemiş düzenlemeler var. Kaydedin ya da kopyalayın, sonra tekrar deneyin.";
        // Devre dışı ya da bekleme imleci gösteren görünür bir pencerede işlem sürüyor sayılır.
        if (f.Visible && (!f.Enabled || f.UseWaitCursor))
            return "\"" + f.Text + "\" penceresinde bir işlem sürüyor. Bitmesini bekleyin, sonra tekrar deneyin.";
        return null;
    }

    /// <summary>Kaydedicide kayıt hâlâ sürüyor mu (yansımayla okunur).</summary>
    private static bool RecorderIsRecording(ScreenRecorderForm f)
    {
        object? r = PrivateField(f, "_recorder");
        if (r == null) return false;
        try
        {
            var p = r.GetType().GetProperty("IsRecording");
            return p?.GetValue(r) is bool b && b;
        }
        catch { return false; }
    }

    /// <summary>
    /// Looks only for instance non-public fields on the object's runtime type. Private fields
    /// declared on base classes are not found. Any reflection error returns null.
    /// </summary>
    private static object? PrivateField(object o, string name)
    {
        try
        {
            return o.GetType().GetField(name, System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.NonPublic)?.GetValue(o);
        }
        catch { return null; }
    }

    /// <summary>
    /// A new snapshot on every call, so windows closed or disposed between passes drop out. The hub
    /// and the remote window are never included.
    /// </summary>
    private List<Form> OpenToolsForUpdate() =>
        Application.OpenForms.Cast<Form>().Where(f => f != this && f != _remote && !f.IsDisposed).ToList();

    #region Sidebar

    /// <summary>
    /// Builds the logo, title, subtitle, the nav list and the two footer items. List items are
    /// fixed 33 px apart.
    /// </summary>
    private void BuildSidebar(Panel sidebar)
    {
        // Logo dosyası yoksa vurgu renginde zemin üzerinde "U" harfi gösterilir.
        var mark = TryLoadLogo("logo-icon.png");
        if (mark != null)
        {
            var pb = new PictureBox
            {
                Image = mark,
                SizeMode = PictureBoxSizeMode.Zoom,
                Location = new Point(26, 28),
                Size = new Size(40, 40),
                BackColor = Color.Transparent,
            };
            sidebar.Controls.Add(pb);
        }
        else
        {
            var logo = new RoundedPanel { Fill = UiKit.Accent, BorderColor = null, Radius = 12, Location = new Point(26, 28), Size = new Size(40, 40) };
            var letter = new Label { Text = "U", Dock = DockStyle.Fill, ForeColor = Color.White, Font = new Font("Segoe UI", 15.0F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.Transparent };
            logo.Controls.Add(letter);
            sidebar.Controls.Add(logo);
        }
        sidebar.Controls.Add(new Label
        {
            Text = "WELMETIA",
            Location = new Point(76, 32),
            Size = new Size(170, 32),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 14.0F, FontStyle.Bold),
            BackColor = Color.Transparent,
        });
        sidebar.Controls.Add(new Label
        {
            Text = "Günlük işleri hızlandıran\nküçük araçlar",
            Location = new Point(26, 82),
            Size = new Size(214, 40),
            ForeColor = UiKit.InkSoft,
            Font = new Font("Segoe UI", 8.5F),
            BackColor = Color.Transparent,
        });

        int y = 132;
        // The home item is marked selected and has no click handler, so clicking it does nothing.
        AddNav(sidebar, "🏠", "Ana Sayfa", y, selected: true); y += 33;
        AddNav(sidebar, "🖥", "Uzaktan Bağlantı", y, onClick: OpenRemote); y += 33;
        AddNav(sidebar, "📋", "Pano Geçmişi", y, onClick: OpenClipboardHistory); y += 33;
        AddNav(sidebar, "🎥", "Ekran Kaydedici", y, onClick: OpenScreenRecorder); y += 33;
        AddNav(sidebar, "📸", "Ekran Görüntüsü", y, onClick: OpenScreenshot); y += 33;
        AddNav(sidebar, "🔤", "Metin Okuma (OCR)", y, onClick: () => OpenOcr()); y += 33;
        AddNav(sidebar, "🔳", "QR Kod", y, onClick: OpenQr); y += 33;
        AddNav(sidebar, "🎨", "Renk Seçici ve Cetvel", y, onClick: () => OpenColor()); y += 33;
        AddNav(sidebar, "🗂", "Toplu Dosya/Resim İşlemci", y, onClick: OpenBatchProcessor); y += 33;
        AddNav(sidebar, "📄", "PDF Araç Kutusu", y, onClick: OpenPdfTools); y += 33;
        AddNav(sidebar, "📤", "Dosya Gönder", y, onClick: OpenFileSend); y += 33;
        AddNav(sidebar, "🔐", "Dosya Kasası", y, onClick: OpenVault); y += 33;
        AddNav(sidebar, "💽", "Disk Analizi ve Temizlik", y, onClick: OpenDiskTools); y += 33;
        AddNav(sidebar, "🚀", "Başlangıç Programları", y, onClick: OpenStartup); y += 33;
        AddNav(sidebar, "🔄", "Medya Dönüştürücü", y, onClick: OpenConverter); y += 33;
        AddNav(sidebar, "🔎", "Hızlı Başlatıcı", y, onClick: OpenLauncher); y += 33;
        AddNav(sidebar, "⌨", "Metin Kısayolları", y, onClick: OpenSnippets); y += 33;
        AddNav(sidebar, "#", "Hash ve Parola", y, onClick: () => OpenHashPass()); y += 33;
        AddNav(sidebar, "🗜", "Resim Küçültme", y, onClick: OpenCompress); y += 33;
        AddNav(sidebar, "✏", "Ekrana Çizim ve Büyüteç", y, onClick: OpenAnnotate); y += 33;
        AddNav(sidebar, "🎙", "Mikrofon", y, onClick: OpenMicMute); y += 33;
        // Recorded for PlaceSidebarFooter so the footer never overlaps the list.
        _navBottom = y;

        // Ayarlar/Hakkında listeye eklenmez; PlaceSidebarFooter onları listenin altına yerleştirir.
        var settingsNav = new NavItem { Glyph = "⚙", Text = "Ayarlar", Location = new Point(14, 648), Size = new Size(234, 38) };
        var aboutNav = new NavItem { Glyph = "ℹ", Text = "Hakkında", Location = new Point(14, 690), Size = new Size(234, 38) };
        aboutNav.Click += (_, _) =>
        {
            using var form = new AboutForm();
            form.ShowDialog(this);
        };
        settingsNav.Click += (_, _) => OpenSettings();
        sidebar.Controls.Add(settingsNav);
        sidebar.Controls.Add(aboutNav);
        _navSettings = settingsNav;
        _navAbout = aboutNav;
    }

    /// <summary>Ayarlar/Hakkında her zaman son liste öğesinin en az bir satır altında; pencere yüksekse
    /// kaydırılmayan alt köşede kalır, kısaysa sidebar kaydırırken listeyle birlikte iner.</summary>
    private void PlaceSidebarFooter(Panel sidebar)
    {
        if (_navSettings == null || _navAbout == null) return;
        int y = Math.Max(_navBottom + 16, sidebar.ClientSize.Height - 92) + sidebar.AutoScrollPosition.Y;
        _navSettings.Location = new Point(14, y);
        _navAbout.Location = new Point(14, y + 42);
    }

    /// <summary>
    /// The clicked item's text goes to NoteUse before the action runs. Usage is counted only when
    /// that text matches a card title. Items without onClick get no handler.
    /// </summary>
    private void AddNav(Panel sidebar, string glyph, string text, int y, bool selected = false, Action? onClick = null)
    {
        var item = new NavItem { Glyph = glyph, Text = text, Selected = selected, Location = new Point(14, y), Size = new Size(234, 31) };
        if (onClick != null)
        {
            item.Click += (_, _) =>
            {
                NoteUse(text);
                onClick();
            };
        }
        sidebar.Controls.Add(item);
        _navItems.Add(item);
    }

    #endregion

    #region Content

    /// <summary>
    /// Builds the header, search box, recent row and all cards. Card positions here come from the
    /// width at construction, and LayoutContent(force: true) at the end recomputes them at once.
    /// </summary>
    private void BuildContent(Panel content)
    {
        int x = PadX;
        int y = 26;

        // Logo dosyası yoksa yerine büyük "WELMETIA" yazısı konur.
        var logo = TryLoadLogo("logo-full.png");
        if (logo != null)
        {
            const int logoH = 48;
            // Keeps the image's aspect ratio at 48 px height; for example, a 300x100 logo gets 48
            // × 3 = 144 px width.
            int logoW = (int)(logoH * (double)logo.Width / logo.Height);
            var pb = new PictureBox
            {
                Image = logo,
                SizeMode = PictureBoxSizeMode.Zoom,
                Location = new Point(x, y),
                Size = new Size(logoW, logoH),
                BackColor = Color.Transparent,
            };
            content.Controls.Add(pb);
        }
        else
        {
            content.Controls.Add(new Label
            {
                Text = "WELMETIA",
                Location = new Point(x, y),
                Size = new Size(420, 56),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 28.0F, FontStyle.Bold),
                BackColor = Color.Transparent,
            });
        }
        content.Controls.Add(new Label
        {
            Text = "Günlük işleri hızlandıran küçük araçlar",
            Location = new Point(x + 2, y + 50),
            Size = new Size(520, 22),
            ForeColor = UiKit.InkSoft,
            Font = new Font("Segoe UI", 11.0F),
            BackColor = Color.Transparent,
        });

        int usableW = content.Width - x * 2;
        int gap = CardGap;
        int cardW = (usableW - gap) / 2;

        // Right-aligned: its left edge is 330 px in from the right end of the usable width.
        var searchBox = new FieldBox(_search, 44) { Location = new Point(x + usableW - 330, y + 8), Size = new Size(330, 44) };
        searchBox.Controls.Add(Glyphs.MakeLabel("\uE721", new Rectangle(10, 0, 28, 44), 13.0F));
        content.Controls.Add(searchBox);
        _searchBox = searchBox;
        _search.TextChanged += (_, _) => ApplySearch();
        _search.KeyDown += (_, e) =>
        {
            // Enter opens the first visible card only while the box has text. The key press is
            // suppressed either way so the TextBox does not handle it further.
            if (e.KeyCode == Keys.Enter)
            {
                var firstVisible = _cards.FirstOrDefault(c => c.Card.Visible);
                if (firstVisible.Card != null && _search.TextLength > 0) OpenByTitle(firstVisible.Card.Title);
                e.SuppressKeyPress = true;
            }
            else if (e.KeyCode == Keys.Escape) { _search.Clear(); e.SuppressKeyPress = true; }
        };

        var icons = LoadIcons();

        content.Controls.Add(DarkUi.MakeText("Son kullanılanlar:", new Rectangle(x, y + 86, 140, 38), 10.0F, UiKit.InkSoft));
        _recentRow.Bounds = new Rectangle(x + 140, y + 86, usableW - 140, 40);
        content.Controls.Add(_recentRow);

        // Cards start 54 px below the recent row: 26 + 86 + 54 = 166.
        int gridY = y + 86 + 54;
        _gridTop = gridY;
        _content = content;
        int rowH = CardH;

        // The first eight cards fill four two-column rows in a fixed order. The rest come from the
        // array below, starting at row 5.
        var remote = MakeCard("Uzaktan Bağlantı", "Başka bir bilgisayara bağlanın veya ekranınızı paylaşın.",
            new[] { "Uzak masaüstü bağlantısı", "Dosya aktarımı", "Yazılı sohbet" },
            UiKit.Accent, "🖥", icons.GetValueOrDefault("remote"),
            OpenRemote,
            new Point(x, gridY), new Size(cardW, rowH));
        content.Controls.Add(remote);

        var clipboard = MakeCard("Pano Geçmişi", "Son kopyaladığınız metin ve resimlere geri dönün.",
            new[] { "Metin ve resim geçmişi", "Hızlı yapıştırma" },
            DarkUi.Purple, "📋", icons.GetValueOrDefault("clipboard"),
            OpenClipboardHistory,
            new Point(x + cardW + gap, gridY), new Size(cardW, rowH));
        content.Controls.Add(clipboard);

        var recorder = MakeCard("Ekran Kaydedici", "Ekranınızı MP4 video olarak kaydedin.",
            new[] { "Tam ekran veya alan seçimi", "ffmpeg ile video kaydı", "Win + Alt + E ile başlat / durdur" },
            DarkUi.Red, "🎥", icons.GetValueOrDefault("record"),
            OpenScreenRecorder,
            new Point(x, gridY + rowH + gap), new Size(cardW, rowH));
        content.Controls.Add(recorder);

        var batch = MakeCard("Toplu Dosya/Resim İşlemci", "Birden çok resmi/dosyayı tek seferde işleyin.",
            new[] { "Toplu yeniden adlandırma", "Toplu küçültme/dönüştürme" },
            DarkUi.Green, "🗂", icons.GetValueOrDefault("batch"),
            OpenBatchProcessor,
            new Point(x + cardW + gap, gridY + rowH + gap), new Size(cardW, rowH));
        content.Controls.Add(batch);

        int row3 = gridY + (rowH + gap) * 2;
        int row4 = gridY + (rowH + gap) * 3;
        content.Controls.Add(MakeCard("Ekran Görüntüsü", "Bölge seçin; ok, kutu, yazı ekleyin, bulandırın.",
            new[] { "Bölge, pencere veya tam ekran", "Ok, kutu ve yazı ekleme", "Bulanıklaştırma ve düzenleme" },
            ScreenshotForm.AccentPink, "📸", icons.GetValueOrDefault("screenshot"), OpenScreenshot,
            new Point(x, row3), new Size(cardW, rowH)));
        content.Controls.Add(MakeCard("Dosya Gönder", "Kimlik ve parolayla başka bir Welmetia'e dosya gönderin.",
            new[] { "Alıcı onayıyla dosya aktarımı", "Kimlik ve parola ile bağlantı", "Büyük dosyaları destekler" },
            FileSendForm.AccentTeal, "📤", icons.GetValueOrDefault("filesend"), OpenFileSend,
            new Point(x + cardW + gap, row3), new Size(cardW, rowH)));
        content.Controls.Add(MakeCard("Disk Analizi ve Temizlik", "Yer kaplayan klasör ve dosyaları bulun, temizleyin.",
            new[] { "Detaylı disk analizi", "Büyük dosyaları listeleme", "Geçici dosyaları temizleme" },
            DiskToolsForm.AccentAmber, "💽", icons.GetValueOrDefault("disk"), OpenDiskTools,
            new Point(x, row4), new Size(cardW, rowH)));
        content.Controls.Add(MakeCard("Medya Dönüştürücü", "Video ve sesleri MP4, MP3, GIF ve diğerlerine çevirin.",
            new[] { "Video format dönüştürme", "Ses format dönüştürme", "GIF oluşturma" },
            ConverterForm.AccentIndigo, "🔄", icons.GetValueOrDefault("convert"), OpenConverter,
            new Point(x + cardW + gap, row4), new Size(cardW, rowH)));
        int row5 = gridY + (rowH + gap) * 4;

        // Each tuple holds title, description, bullets, accent, glyph, icon key and open action.
        // The key indexes the icon map, and the index i picks the column with i % 2 and the row
        // with i / 2.
        var more = new[]
        {
            ("PDF Araç Kutusu", "Birleştir, böl, düzenle, parola koy.", new[] { "PDF birleştirme ve bölme", "Sayfa düzenleme, döndürme", "Parola ekleme ve kaldırma" },
                DarkUi.Orange, "📄", "pdf", (Action)OpenPdfTools),
            ("Metin Okuma (OCR)", "Ekrandaki yazıyı metne çevirin.", new[] { "Ekrandaki yazıyı tanıma", "Windows dilleriyle çalışır", "İnternetsiz, yerel çalışır" },
                OcrForm.AccentLime, "🔤", "ocr", (Action)(() => OpenOcr())),
            ("QR Kod", "QR kod oluşturun ve okuyun.", new[] { "Metin, link, Wi-Fi QR kodu", "Ekran, resim, panodan okuma", "İnternetsiz çalışır" },
                QrToolsForm.AccentSky, "🔳", "qr", (Action)OpenQr),
            ("Dosya Kasası", "Dosyaları parolayla şifreleyin.", new[] { "AES-256 ile şifreleme", "Parola hiçbir yerde tutulmaz", "Yalnızca parolanız açar" },
                VaultForm.AccentEmerald, "🔐", "vault", (Action)OpenVault),
            ("Renk Seçici ve Cetvel", "Renk alın, ekranda ölçün.", new[] { "Piksel rengi (HEX, RGB, HSL)", "Ekranda cetvel ile ölçüm", "Büyüteçle hassas seçim" },
                ColorPickerForm.AccentRose, "🎨", "color", (Action)(() => OpenColor())),
            ("Başlangıç Programları", "Açılışta başlayanları yönetin.", new[] { "Başlangıç listesini görme", "Açılışta çalışanları yönetme", "Gereksizleri devre dışı bırak" },
                StartupManagerForm.AccentViolet, "🚀", "startup", (Action)OpenStartup),
            ("Hızlı Başlatıcı", "Win + Alt + Boşluk ile her şeyi bulun.", new[] { "Program ve Windows ayarı açma", "Hesap makinesi, birim çevirme", "Welmetia araçlarına hızlı erişim" },
                LauncherForm.AccentAmber, "🔎", "launcher", (Action)OpenLauncher),
            ("Metin Kısayolları", "Kısa yazın, uzun metin gelsin.", new[] { "\";imza\" yazınca imzanız gelir", "Tarih, saat, pano yer tutucuları", "Her programda çalışır" },
                SnippetsForm.AccentTeal, "⌨", "snippets", (Action)OpenSnippets),
            ("Hash ve Parola", "Dosya doğrulayın, güçlü parola üretin.", new[] { "SHA-256, SHA-1, MD5, SHA-512", "İndirilen dosyayı doğrulama", "Güçlü parola ve parola cümlesi" },
                HashPassForm.AccentCyan, "#", "hashpass", (Action)(() => OpenHashPass())),
            ("Resim Küçültme", "Resimleri tek tıkla küçültün.", new[] { "E-posta ve WhatsApp için hazır ayar", "Orijinaller korunur", "Sağ tık › Gönder menüsünden" },
                ImageCompressForm.AccentOrange, "🗜", "compress", (Action)OpenCompress),
            ("Ekrana Çizim ve Büyüteç", "Sunumda ekrana çizin, yakınlaştırın.", new[] { "Win + Alt + A ile ekrana kalem", "Win + Alt + Z ile yakınlaştırma", "Ok, kutu, vurgulayıcı, yazı" },
                ScreenAnnotateForm.AccentPink, "✏", "draw", (Action)OpenAnnotate),
            ("Mikrofon", "Tek tuşla mikrofonu kapatın.", new[] { "Win + Alt + N ile aç / kapat", "Tüm programlarda geçerli", "Ekranda \"kapalı\" göstergesi" },
                MicMuteForm.AccentRed, "🎙", "micmute", (Action)OpenMicMute),
        };
        for (int i = 0; i < more.Length; i++)
        {
            var (title, desc, bullets, accent, glyph, key, handler) = more[i];
            int cx = x + (i % 2) * (cardW + gap);
            int cy = row5 + (i / 2) * (rowH + gap);
            content.Controls.Add(MakeCard(title, desc, bullets, accent, glyph,
                icons.GetValueOrDefault(key), handler, new Point(cx, cy), new Size(cardW, rowH)));
        }

        // Added last so PlaceCards can move it below whatever cards end up visible.
        content.Controls.Add(_bottomSpacer);
        LayoutContent(force: true);
    }

    /// <summary>
    /// Kart ızgarasını yalnız panel genişliği değiştiyse (ya da istenirse) yeniden dizer.
    /// </summary>
    private void LayoutContent(bool force = false)
    {
        if (_content == null) return;
        if (!force && _content.Width == _laidOutWidth) return;
        _laidOutWidth = _content.Width;
        PlaceCards();
    }

    /// <summary>
    /// Tüm kartların pozisyonunu panel genişliğine göre yeniden dizer ve arama sonucunu uygular
    /// (eşleşmeyen kartlar gizlenir, sıra tekrar toplanır).
    /// </summary>
    private void PlaceCards()
    {
        if (_content == null) return;
        int usableW = Math.Max(300, _content.Width - PadX * 2);
        int cols = usableW >= 700 ? 2 : 1;
        int cardW = cols == 2 ? (usableW - CardGap) / 2 : usableW;
        var words = Norm(_search.Text.Trim()).Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // Child Bounds are in scrolled client coordinates, so every computed position adds this
        // offset, which is zero or negative.
        var scroll = _content.AutoScrollPosition;

        _content.SuspendLayout();
        if (_searchBox != null)
            _searchBox.Location = new Point(PadX + usableW - _searchBox.Width + scroll.X, 34 + scroll.Y);
        _recentRow.Bounds = new Rectangle(176 + scroll.X, 112 + scroll.Y, Math.Max(100, usableW - 140), 40);
        int row = 0;
        // If no card is visible, usedTop stays at the grid top, so the spacer sits just below the
        // header.
        int usedTop = _gridTop; // En az bir kart olduğu sürece dolaşırken güncellenir
        foreach (var (card, searchText) in _cards)
        {
            bool visible = words.Length == 0 || words.All(w => searchText.Contains(w));
            card.Visible = visible;
            if (!visible) continue;
            int col = row % cols;
            int gridRow = row / cols;
            int cx = PadX + col * (cardW + CardGap);
            int cy = _gridTop + gridRow * (CardH + CardGap);
            card.Bounds = new Rectangle(cx + scroll.X, cy + scroll.Y, cardW, CardH);
            usedTop = cy + CardH;
            row++;
        }

        // The "no result" label appears only for a non-empty search with zero matches.
        if (words.Length > 0 && row == 0)
        {
            if (_noResult.Parent == null) _content.Controls.Add(_noResult);
            _noResult.Bounds = new Rectangle(PadX + scroll.X, _gridTop + 10 + scroll.Y, Math.Min(600, usableW), 40);
            _noResult.Visible = true;
        }
        else _noResult.Visible = false;

        _bottomSpacer.Location = new Point(PadX + scroll.X, usedTop + 14 + scroll.Y);
        _content.ResumeLayout();

        // kaydır çubuğunu güncelle
        var before = -_content.AutoScrollPosition.Y;
        _content.AutoScroll = false;
        _content.AutoScroll = true;
        var maxScroll = Math.Max(0, usedTop + 30 - _content.ClientSize.Height);
        _content.AutoScrollPosition = new Point(0, Math.Min(before, maxScroll));
    }

    /// <summary>
    /// The recorder and converter icons use the keys "record" and "convert", not their ToolKeys
    /// names. A missing file leaves its key absent, and GetValueOrDefault then yields null for that
    /// card.
    /// </summary>
    private Dictionary<string, Image> LoadIcons()
    {
        var map = new Dictionary<string, Image>();
        TryLoad(map, "remote", "icon-remote.png");
        TryLoad(map, "clipboard", "icon-clipboard.png");
        TryLoad(map, "record", "icon-record.png");
        TryLoad(map, "batch", "icon-batch.png");
        TryLoad(map, "screenshot", "icon-screenshot.png");
        TryLoad(map, "filesend", "icon-filesend.png");
        TryLoad(map, "disk", "icon-disk.png");
        TryLoad(map, "convert", "icon-convert.png");
        foreach (var key in new[] { "pdf", "ocr", "qr", "vault", "color", "startup", "launcher", "snippets", "hashpass", "compress", "draw", "micmute" })
            TryLoad(map, key, "icon-" + key + ".png");
        return map;
    }

    /// <summary>
    /// Any error while loading, including an unreadable image, is ignored and leaves the key
    /// absent.
    /// </summary>
    private static void TryLoad(Dictionary<string, Image> map, string key, string file)
    {
        try
        {
            string path = Path.Combine(AppContext.BaseDirectory, "Assets", file);
            if (File.Exists(path)) map[key] = Image.FromFile(path);
        }
        catch { }
    }

    /// <summary>
    /// Returns null for a missing file or a load error; both callers then fall back to drawn text.
    /// </summary>
    private static Image? TryLoadLogo(string file)
    {
        try
        {
            string path = Path.Combine(AppContext.BaseDirectory, "Assets", file);
            return File.Exists(path) ? Image.FromFile(path) : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// A card click goes through OpenByTitle, so it is counted in usage. A repeated title would
    /// replace the stored action but still add a second card.
    /// </summary>
    private ModuleCard MakeCard(string title, string desc, string[] bullets, Color accent,
                                string glyph, Image? illustration, Action onOpen, Point loc, Size size)
    {
        var card = new ModuleCard
        {
            Title = title,
            Desc = desc,
            Bullets = bullets,
            Accent = accent,
            IconGlyph = glyph,
            Illustration = illustration,
            Available = true,
            Location = loc,
            Size = size,
        };
        card.Clicked += () => OpenByTitle(title);
        _openByTitle[title] = onOpen;
        _cards.Add((card, Norm(title + " " + desc + " " + string.Join(" ", bullets) + " " + Keywords(title))));
        return card;
    }

    /// <summary>Aramada büyük/küçük harf ve aksan farkı engel olmasın: hepsi normalize edilir.</summary>
    internal static string Norm(string t) =>
        new string(t.ToLower(new System.Globalization.CultureInfo("tr-TR"))
                    .Normalize(System.Text.NormalizationForm.FormD)
                    .Where(ch => System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) !=
                                 System.Globalization.UnicodeCategory.NonSpacingMark).ToArray())
             .Replace('ı', 'i');

    /// <summary>Ek arama anahtarları: aranan terimleri ilgili araçlara bağlar.</summary>
    private static string Keywords(string title) => title switch
    {
        "Uzaktan Bağlantı" => "remote uzak masaüstü destek bağlan ekran paylaş teamviewer anydesk",
        "Pano Geçmişi" => "clipboard kopyala yapıştır kopya",
        "Ekran Kaydedici" => "video kayıt record mp4 ses mikrofon gif",
        "Ekran Görüntüsü" => "screenshot ss resim ekran alıntı print screen prtsc",
        "Dosya Gönder" => "transfer paylaş gönder",
        "Disk Analizi ve Temizlik" => "disk temizlik yer çöp kopya duplicate",
        "Medya Dönüştürücü" => "convert mp3 mp4 gif ses video format",
        "PDF Araç Kutusu" => "pdf birleştir böl parola şifre sayfa",
        "Metin Okuma (OCR)" => "ocr yazı metin tanıma oku",
        "QR Kod" => "qr karekod wifi",
        "Dosya Kasası" => "şifrele kasa güvenlik parola aes",
        "Renk Seçici ve Cetvel" => "renk hex rgb cetvel ölç piksel",
        "Başlangıç Programları" => "startup açılış başlangıç hızlandır",
        "Toplu Dosya/Resim İşlemci" => "toplu batch yeniden adlandır küçült resim",
        _ => "",
    };

    private void ApplySearch()
    {
        // Scrolling to the top first means filtered results always start at the top of the panel.
        if (_content == null) return;
        _content.AutoScrollPosition = Point.Empty;
        PlaceCards();
    }

    /// <summary>
    /// Unknown titles are ignored without counting usage.
    /// </summary>
    private void OpenByTitle(string title)
    {
        if (!_openByTitle.TryGetValue(title, out var action)) return;
        NoteUse(title);
        action();
    }

    /// <summary>Kullanım sayılır: en çok ve en son açılan araçlar "Son kullanılanlar" şeridinde görünür.</summary>
    private void NoteUse(string title)
    {
        if (!_openByTitle.ContainsKey(title)) return; // araç fiilen yoksa izleme
        var prefs = AppPrefs.Load();
        prefs.ToolUses[title] = prefs.ToolUses.TryGetValue(title, out int n) ? n + 1 : 1;
        prefs.RecentTools.Remove(title);
        prefs.RecentTools.Insert(0, title);
        if (prefs.RecentTools.Count > 10) prefs.RecentTools.RemoveRange(10, prefs.RecentTools.Count - 10);
        prefs.Save(notify: false);
        RefreshRecents();
    }

    /// <summary>
    /// Ranks by use count, then by recency. Given recents [QR, PDF, OCR] with counts 1, 5 and 5,
    /// the row shows PDF, OCR, QR, at most four pills. Old children are removed first and then
    /// disposed. Each pill is its measured text width plus 40 px.
    /// </summary>
    private void RefreshRecents()
    {
        var prefs = AppPrefs.Load();
        var candidates = prefs.RecentTools
            .Where(_openByTitle.ContainsKey)
            .OrderByDescending(t => prefs.ToolUses.TryGetValue(t, out int n) ? n : 0)
            .ThenBy(t => prefs.RecentTools.IndexOf(t))
            .Take(4).ToList();
        _recentRow.SuspendLayout();
        var toDispose = _recentRow.Controls.Cast<Control>().ToArray();
        _recentRow.Controls.Clear();
        foreach (var c in toDispose) c.Dispose();
        if (candidates.Count == 0)
            _recentRow.Controls.Add(DarkUi.MakeText("Açtığınız araçlar burada görünecek.",
                new Rectangle(0, 0, 400, 38), 10.0F, UiKit.InkSoft));
        using var measureFont = new Font("Segoe UI", 9.75F);
        foreach (var title in candidates)
        {
            var btn = new PillButton
            {
                Text = title,
                Size = new Size(TextRenderer.MeasureText(title, measureFont).Width + 40, 38),
                Margin = new Padding(0, 0, 10, 0),
            };
            btn.Click += (_, _) => OpenByTitle(title);
            _recentRow.Controls.Add(btn);
        }
        _recentRow.ResumeLayout();
    }

    #endregion

    #region Araç açıcılar

    /// <summary>
    /// Araç anahtarını (komut satırı, ikinci başlatıcı, hızlı başlatıcı) ilgili araca yönlendirir.
    /// Bilinmeyen anahtarda ana pencere gösterilir.
    /// </summary>
    private async void OpenTool(string key)
    {
        switch (key.ToLowerInvariant())
        {
            case "remote": NoteUse("Uzaktan Bağlantı"); OpenRemote(); break;
            case "clipboard": NoteUse("Pano Geçmişi"); OpenClipboardHistory(); break;
            case "recorder": NoteUse("Ekran Kaydedici"); OpenScreenRecorder(); break;
            case "screenshot":
                NoteUse("Ekran Görüntüsü");
                await Task.Delay(350);
                ScreenshotForm.QuickRegion();
                break;
            case "ocr": NoteUse("Metin Okuma (OCR)"); OpenOcr(); break;
            case "qr": NoteUse("QR Kod"); OpenQr(); break;
            case "color": NoteUse("Renk Seçici ve Cetvel"); OpenColor(); break;
            case "batch": NoteUse("Toplu Dosya/Resim İşlemci"); OpenBatchProcessor(); break;
            case "pdf": NoteUse("PDF Araç Kutusu"); OpenPdfTools(); break;
            case "filesend": NoteUse("Dosya Gönder"); OpenFileSend(); break;
            case "vault": NoteUse("Dosya Kasası"); OpenVault(); break;
            case "disk": NoteUse("Disk Analizi ve Temizlik"); OpenDiskTools(); break;
            case "startup": NoteUse("Başlangıç Programları"); OpenStartup(); break;
            case "converter": NoteUse("Medya Dönüştürücü"); OpenConverter(); break;
            case "launcher": NoteUse("Hızlı Başlatıcı"); SafeRun(LauncherForm.Toggle, "hızlı başlatıcı"); break;
            case "snippets": NoteUse("Metin Kısayolları"); OpenSnippets(); break;
            case "hashpass": NoteUse("Hash ve Parola"); OpenHashPass(); break;
            case "compress": NoteUse("Resim Küçültme"); OpenCompress(); break;
            case "draw":
                NoteUse("Ekrana Çizim ve Büyüteç");
                await Task.Delay(350);
                SafeRun(ScreenAnnotate.ToggleDraw, "ekrana çizim");
                break;
            case "zoom":
                NoteUse("Ekrana Çizim ve Büyüteç");
                await Task.Delay(350);
                SafeRun(ScreenAnnotate.ToggleZoom, "büyüteç");
                break;
            case "micmute": NoteUse("Mikrofon"); OpenMicMute(); break;
            default: ShowHub(); break;
        }
    }

    /// <summary>
    /// Takes the field by ref so the new window is stored back. It replaces only null or disposed
    /// values, and does not show the window.
    /// </summary>
    private static T GetOrCreate<T>(ref T? field, Func<T> make) where T : Form
    {
        if (field == null || field.IsDisposed) field = make();
        return field;
    }

    /// <summary>Pencereyi gösterir, simge durumundaysa geri getirir ve öne alır.</summary>
    private static void ShowTool(Form f)
    {
        f.Show();
        if (f.WindowState == FormWindowState.Minimized) f.WindowState = FormWindowState.Normal;
        f.Activate();
    }

    /// <summary>Uzak bağlantı penceresi tektir; açıkken yenisi yaratılmaz.</summary>
    private void OpenRemote()
    {
        if (_remote == null || _remote.IsDisposed) _remote = new MainForm(false, true);
        _remote.ShowFromTray();
    }

    private OcrForm OpenOcr()
    {
        var f = GetOrCreate(ref _ocr, () => new OcrForm());
        ShowTool(f);
        return f;
    }

    private void OpenQr() => ShowTool(GetOrCreate(ref _qr, () => new QrToolsForm()));

    private void OpenVault() => ShowTool(GetOrCreate(ref _vault, () => new VaultForm()));

    private ColorPickerForm OpenColor()
    {
        var f = GetOrCreate(ref _color, () => new ColorPickerForm());
        ShowTool(f);
        return f;
    }

    private void OpenStartup() => ShowTool(GetOrCreate(ref _startup, () => new StartupManagerForm()));

    private void OpenClipboardHistory()
    {
        if (_clipboard == null || _clipboard.IsDisposed)
            _clipboard = new ClipboardHistoryForm();
        _clipboard.Show();
        _clipboard.Activate();
    }

    private void OpenScreenRecorder()
    {
        // Alan boşsa ya da pencere kapanmışsa hâlâ açık bir kaydedici varsa o kullanılır.
        if (_recorder == null || _recorder.IsDisposed)
            _recorder = Application.OpenForms.OfType<ScreenRecorderForm>().FirstOrDefault(f => !f.IsDisposed)
                        ?? new ScreenRecorderForm();
        _recorder.Show();
        _recorder.Activate();
    }

    private void OpenBatchProcessor()
    {
        if (_batch == null || _batch.IsDisposed)
            _batch = new BatchProcessorForm();
        _batch.Show();
        _batch.Activate();
    }

    private void OpenPdfTools()
    {
        if (_pdf == null || _pdf.IsDisposed)
            _pdf = new PdfToolsForm();
        _pdf.Show();
        _pdf.Activate();
    }

    private void OpenScreenshot()
    {
        if (_screenshot == null || _screenshot.IsDisposed)
            _screenshot = new ScreenshotForm();
        _screenshot.Show();
        _screenshot.Activate();
    }

    private void OpenFileSend()
    {
        if (_fileSend == null || _fileSend.IsDisposed)
            _fileSend = new FileSendForm();
        _fileSend.Show();
        _fileSend.Activate();
    }

    private void OpenDiskTools()
    {
        if (_disk == null || _disk.IsDisposed)
            _disk = new DiskToolsForm();
        _disk.Show();
        _disk.Activate();
    }

    private void OpenConverter()
    {
        if (_converter == null || _converter.IsDisposed)
            _converter = new ConverterForm();
        _converter.Show();
        _converter.Activate();
    }

    private void OpenSnippets() => ShowTool(GetOrCreate(ref _snippets, () => new SnippetsForm()));

    /// <summary>Dosya verilirse araç açılır ve o dosyanın özeti hesaplanır.</summary>
    private void OpenHashPass(string? file = null)
    {
        if (file != null && (_hashPass == null || _hashPass.IsDisposed))
        {
            _hashPass = new HashPassForm(file);
            ShowTool(_hashPass);
            return;
        }
        var f = GetOrCreate(ref _hashPass, () => new HashPassForm());
        ShowTool(f);
        if (file != null) f.HashFile(file);
    }

    private void OpenCompress() => ShowTool(GetOrCreate(ref _compress, () => new ImageCompressForm()));

    private void OpenAnnotate() => ShowTool(GetOrCreate(ref _annotate, () => new ScreenAnnotateForm()));

    private void OpenMicMute() => ShowTool(GetOrCreate(ref _micMute, () => new MicMuteForm()));

    /// <summary>
    /// The launcher has no window field here; each call toggles it through SafeRun.
    /// </summary>
    private void OpenLauncher() => SafeRun(LauncherForm.Toggle, "hızlı başlatıcı");

    #endregion
}
