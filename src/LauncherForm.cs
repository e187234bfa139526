/*
 * Shows a single borderless, always-on-top search box that rebuilds its list of runnable results
 * on every keystroke and resizes itself to fit them. Toggle creates or reuses the one static
 * instance, clears the query and the cached Start-menu shortcut list, and positions the box on the
 * cursor's screen. Search gathers hits in a fixed order: a calculator result from the
 * recursive-descent chain Calculate, Sum, Product, Signed; a unit conversion; then matching tools,
 * settings pages and .lnk shortcuts. Each Hit carries its own action, which RunSelected executes
 * before hiding the form; a failure instead leaves the exception text in the hint line.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Welmetia;

/// <summary>
/// Hızlı başlatıcı: ekranın üst ortasında kenarlıksız bir arama kutusu. Welmetia araçları,
/// Başlat menüsü programları, Windows ayar sayfaları, hesap makinesi ve birim çevirme.
/// Tek pencere; Close yalnız gizler.
/// </summary>
internal sealed class LauncherForm : Form
{
    public static readonly Color AccentAmber = Color.FromArgb(245, 158, 11);
    /// <summary>Hub'ın verdiği araç açıcı (anahtarla, arayüz iş parçacığında açar).</summary>
    public static Action<string>? OpenTool;

    /// <summary>Bir sonuç satırı; Run null ise Enter bir şey yapmaz (ör. hesap hatası).</summary>
    internal sealed record Hit(string Title, string Sub, Action? Run);

    /// <summary>
    /// _instance holds the one launcher; _shortcuts caches the Start-menu .lnk list between
    /// keystrokes and is cleared each time the launcher is shown.
    /// </summary>
    private static LauncherForm? _instance;
    private static List<string>? _shortcuts;
    private static readonly CultureInfo Tr = new("tr-TR");
    /// <summary>
    /// RowH drives both the list height and the window height in FitHeight; MaxRows caps the shown
    /// results at eight, so the window never grows past eight rows.
    /// </summary>
    private const int RowH = 46, MaxRows = 8;
    private const string Hint = "↑ ↓ seç  ·  Enter çalıştır  ·  Esc kapat";

    /// <summary>
    /// Only keys found here can appear as tool hits; a key in HubForm.ToolKeys without a title is
    /// skipped by Search.
    /// </summary>
    private static readonly Dictionary<string, string> ToolTitles = new()
    {
        ["remote"] = "Uzaktan Bağlantı", ["clipboard"] = "Pano Geçmişi", ["recorder"] = "Ekran Kaydedici",
        ["screenshot"] = "Ekran Görüntüsü", ["ocr"] = "Metin Okuma (OCR)", ["qr"] = "QR Kod",
        ["color"] = "Renk Seçici ve Cetvel", ["batch"] = "Toplu Dosya/Resim İşlemci", ["pdf"] = "PDF Araç Kutusu",
        ["filesend"] = "Dosya Gönder", ["vault"] = "Dosya Kasası", ["disk"] = "Disk Analizi ve Temizlik",
        ["startup"] = "Başlangıç Programları", ["converter"] = "Medya Dönüştürücü", ["snippets"] = "Metin Kısayolları",
        ["hashpass"] = "Hash ve Parola", ["compress"] = "Resim Küçültme", ["draw"] = "Ekrana Çizim",
        ["zoom"] = "Ekran Büyüteci", ["micmute"] = "Mikrofon",
    };

    /// <summary>Araç anahtarı → GlobalHotkeys.Def.Short (ActiveHotkeys'teki Fn).</summary>
    private static readonly Dictionary<string, string> ToolHotkeys = new()
    {
        ["clipboard"] = "pano", ["screenshot"] = "ekran görüntüsü", ["ocr"] = "metin okuma", ["color"] = "renk seçici",
        ["recorder"] = "ekran kaydı", ["draw"] = "ekrana çizim", ["zoom"] = "büyüteç", ["micmute"] = "mikrofon",
    };

    private static readonly (string Name, string Uri)[] SettingsPages =
    {
        ("Ekran (çözünürlük, ölçek, parlaklık)", "ms-settings:display"), ("Ses", "ms-settings:sound"),
        ("Bluetooth ve cihazlar", "ms-settings:bluetooth"), ("Wi-Fi ve ağ", "ms-settings:network"),
        ("Windows Update", "ms-settings:windowsupdate"), ("Yüklü uygulamalar", "ms-settings:appsfeatures"),
        ("Güç ve pil", "ms-settings:powersleep"), ("Arka plan ve kişiselleştirme", "ms-settings:personalization"),
        ("Tarih ve saat", "ms-settings:dateandtime"), ("Bildirimler", "ms-settings:notifications"),
        ("Depolama", "ms-settings:storagesense"), ("Fare", "ms-settings:mousetouchpad"),
    };

    /// <summary>Birim → (tür, gösterim, temel birime çarpan). Sıcaklık çarpanla değil formülle çevrilir.</summary>
    private static readonly Dictionary<string, (string Family, string Show, double Factor)> Units = new()
    {
        ["mm"] = ("uzunluk", "mm", 0.001), ["cm"] = ("uzunluk", "cm", 0.01), ["m"] = ("uzunluk", "m", 1),
        ["km"] = ("uzunluk", "km", 1000), ["in"] = ("uzunluk", "inç", 0.0254), ["inç"] = ("uzunluk", "inç", 0.0254),
        ["ft"] = ("uzunluk", "ft", 0.3048), ["yd"] = ("uzunluk", "yd", 0.9144), ["mi"] = ("uzunluk", "mil", 1609.344),
        ["mil"] = ("uzunluk", "mil", 1609.344),
        ["mg"] = ("kütle", "mg", 1e-6), ["g"] = ("kütle", "g", 0.001), ["kg"] = ("kütle", "kg", 1),
        ["t"] = ("kütle", "ton", 1000), ["ton"] = ("kütle", "ton", 1000), ["oz"] = ("kütle", "oz", 0.028349523125),
        ["lb"] = ("kütle", "lb", 0.45359237),
        ["ml"] = ("hacim", "ml", 0.001), ["cl"] = ("hacim", "cl", 0.01), ["l"] = ("hacim", "l", 1),
        ["m3"] = ("hacim", "m³", 1000), ["gal"] = ("hacim", "gal", 3.785411784),
        ["b"] = ("veri", "B", 1), ["kb"] = ("veri", "KB", 1024), ["mb"] = ("veri", "MB", 1048576),
        ["gb"] = ("veri", "GB", 1073741824), ["tb"] = ("veri", "TB", 1099511627776),
        ["c"] = ("sıcaklık", "°C", 0), ["°c"] = ("sıcaklık", "°C", 0), ["f"] = ("sıcaklık", "°F", 0),
        ["°f"] = ("sıcaklık", "°F", 0), ["k"] = ("sıcaklık", "K", 0),
    };

    private readonly TextBox _search = new()
    {
        BorderStyle = BorderStyle.None, BackColor = UiKit.Field, ForeColor = UiKit.Ink, Font = new Font("Segoe UI", 13f),
        PlaceholderText = "Araç, program, ayar; 12*(3+4) ya da 5 km m…",
    };
    private readonly DarkListBox _list = new(UiKit.Navy1, RowH) { ItemGlyph = DarkUi.GlyphSearch, ItemGlyphColor = AccentAmber };
    private readonly Label _hint = DarkUi.MakeText(Hint, Rectangle.Empty, 9f, UiKit.InkSoft);

    private LauncherForm()
    {
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        BackColor = UiKit.Navy1;
        Text = "Welmetia: Hızlı Başlatıcı";
        ClientSize = new Size(640, 100);
        Controls.Add(new FieldBox(_search, 14) { Bounds = new Rectangle(12, 12, 616, 48) });
        _list.Bounds = new Rectangle(12, 66, 616, 0);
        _list.PrimaryText = o => ((Hit)o).Title;
        _list.SecondaryText = o => ((Hit)o).Sub;
        Controls.Add(_list);
        Controls.Add(_hint);
        FitHeight();

        _search.TextChanged += (_, _) => ShowResults();
        _search.KeyDown += (_, e) =>
        {
            // Arrow keys move the selection in the list while focus stays in the search box;
            // Math.Clamp stops Up at the first row and Down at the last.
            if (e.KeyCode is Keys.Up or Keys.Down && _list.Items.Count > 0)
                _list.SelectedIndex = Math.Clamp(_list.SelectedIndex + (e.KeyCode == Keys.Down ? 1 : -1), 0, _list.Items.Count - 1);
            else if (e.KeyCode == Keys.Enter) RunSelected();
            else if (e.KeyCode == Keys.Escape) Hide();
            else return;
            // Any other key returned above, so ordinary typing still reaches the box; marking
            // these four as handled stops the text box from also processing them.
            e.SuppressKeyPress = e.Handled = true;
        };
        _list.Click += (_, _) => RunSelected();
        Deactivate += (_, _) => Hide();
        // Tek pencere: kapatma yalnız gizler (uygulama çıkışı ve güncellemedeki Dispose hariç).
        FormClosing += (_, e) => { if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); } };
    }

    /// <summary>Başlatıcıyı imlecin ekranında gösterir; açıksa gizler.</summary>
    public static void Toggle()
    {
        if (_instance == null || _instance.IsDisposed) _instance = new LauncherForm();
        var f = _instance;
        if (f.Visible) { f.Hide(); return; }
        _shortcuts = null; // Başlat menüsü her açılışta yeniden okunur.
        f._search.Text = "";
        f.ShowResults();
        var wa = Screen.FromPoint(Cursor.Position).WorkingArea;
        // Centred horizontally and one sixth down the working area: on a 1920×1040 area at the
        // origin, the 640-wide form goes to (640, 173).
        f.Location = new Point(wa.Left + (wa.Width - f.Width) / 2, wa.Top + wa.Height / 6);
        f.Show();
        f.Activate();
        f._search.Focus();
    }

    private void ShowResults()
    {
        _list.BeginUpdate();
        _list.Items.Clear();
        // Search may return more than eight hits; only the first MaxRows, in Search's priority
        // order, are shown.
        foreach (var hit in Search(_search.Text).Take(MaxRows)) _list.Items.Add(hit);
        _list.EndUpdate();
        _hint.ForeColor = UiKit.InkSoft;
        _hint.Text = Hint;
        FitHeight();
        // Preselecting the first row lets Enter run the top result without using the arrows.
        if (_list.Items.Count > 0) _list.SelectedIndex = 0;
    }

    private void FitHeight()
    {
        // Three results give a 138-pixel list starting at 66, the hint from 208 to 232 and a
        // client height of 238. With no results, the window shrinks back to 100, just the box and
        // the hint.
        _list.Height = _list.Items.Count * RowH;
        _hint.Bounds = new Rectangle(16, _list.Bottom + 4, 608, 24);
        ClientSize = new Size(640, _hint.Bottom + 6);
    }

    private void RunSelected()
    {
        if (_list.SelectedItem is not Hit { Run: { } run }) return;
        try
        {
            run();
            // Hide runs only after success, so a failure leaves the launcher open with the message
            // in red; ShowResults resets that colour on the next keystroke.
            Hide();
        }
        catch (Exception ex)
        {
            _hint.ForeColor = DarkUi.Red;
            _hint.Text = "Açılamadı: " + ex.Message;
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var pen = new Pen(UiKit.SurfaceLine);
        e.Graphics.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
    }

    /// <summary>Yazılana uyan sonuçlar: hesap, birim, araçlar, Windows ayarları, programlar.</summary>
    internal static List<Hit> Search(string query)
    {
        var hits = new List<Hit>();
        query = query.Trim();
        if (query.Length == 0) return hits;

        var value = Calculate(query, out var error);
        // Calculate returns a value, an error or neither. The error case adds a row whose Run is
        // null, so Enter does nothing. Values are formatted with tr-TR, so 2.5 shows as 2,5.
        if (value != null) hits.Add(CopyHit(Format(value.Value, "0.##########"), "Hesap makinesi"));
        else if (error != null) hits.Add(new Hit(query + "  →  " + error, "Hesap makinesi", null));
        // Conversion results are rounded to four decimals and get the target unit appended, e.g. 5
        // km m shows 5000 m.
        if (ConvertUnits(query) is { } conv) hits.Add(CopyHit(Format(conv.Value, "0.####"), "Birim çevirme", " " + conv.Unit));

        // A candidate matches only if every word of the query occurs somewhere in it after both
        // sides pass through HubForm.Norm; word order does not matter.
        var words = HubForm.Norm(query).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        bool Match(string text) { var hay = HubForm.Norm(text); return words.All(w => hay.Contains(w)); }

        var hotkeys = HubForm.ActiveHotkeys();
        foreach (var key in HubForm.ToolKeys)
        {
            // Matching on title plus key lets a tool be found by its key as well, e.g. typing pdf.
            if (!ToolTitles.TryGetValue(key, out var title) || !Match(title + " " + key)) continue;
            // For tools with an entry in ToolHotkeys, the first active hotkey whose Fn equals the
            // mapped short name supplies the key text shown in the subtitle.
            string? keys = ToolHotkeys.TryGetValue(key, out var fn) ? hotkeys.FirstOrDefault(h => h.Fn == fn).Keys : null;
            hits.Add(new Hit(title, "Welmetia aracı" + (keys != null ? "  ·  " + keys : ""), () => OpenTool?.Invoke(key)));
        }
        // Appending ayar to each name means that typing ayar alone lists every settings page.
        foreach (var (name, uri) in SettingsPages)
            if (Match(name + " ayar"))
                hits.Add(new Hit(name, "Windows ayarı  ·  " + uri, () => Start(uri)));
        // The shortcut list is read from disk only on first use after each Toggle, then reused for
        // every keystroke.
        foreach (var lnk in _shortcuts ??= FindShortcuts())
            if (Match(Path.GetFileNameWithoutExtension(lnk)))
                hits.Add(new Hit(Path.GetFileNameWithoutExtension(lnk), "Program  ·  " + lnk, () => Start(lnk)));
        return hits;
    }

    /// <summary>
    /// The clipboard gets the bare number without the unit. A clipboard failure is thrown so that
    /// RunSelected shows it and keeps the window open.
    /// </summary>
    private static Hit CopyHit(string number, string what, string unit = "") =>
        new(number + unit, what + "  ·  Enter panoya kopyalar", () =>
        {
            if (!ClipboardSafe.TrySetText(number, out var err)) throw new InvalidOperationException(err);
        });

    private static string Format(double v, string format) => v.ToString(format, Tr);

    /// <summary>Kabuk üzerinden açar (program kısayolu ya da ms-settings: adresi).</summary>
    private static void Start(string target) => Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose();

    /// <summary>Kullanıcının ve ortak Başlat menüsündeki "Programs" kısayolları.</summary>
    private static List<string> FindShortcuts()
    {
        var list = new List<string>();
        // Both the per-user and the all-users Programs folders are scanned recursively; a failure
        // in one is logged and the other is still read.
        foreach (var folder in new[] { Environment.SpecialFolder.Programs, Environment.SpecialFolder.CommonPrograms })
        {
            try
            {
                var dir = Environment.GetFolderPath(folder);
                if (dir.Length > 0 && Directory.Exists(dir))
                    list.AddRange(Directory.GetFiles(dir, "*.lnk", SearchOption.AllDirectories));
            }
            catch (Exception ex) { ErrorLog.Write(ex, "hızlı başlatıcı: Başlat menüsü"); }
        }
        return list;
    }

    /// <summary>
    /// + − × ÷ * / ^ % ve parantezli ifadeyi hesaplar (ondalık virgül ya da nokta). İfade değilse
    /// null ve hata null; hatalı ifadede null ve hata metni.
    /// </summary>
    internal static double? Calculate(string text, out string? error)
    {
        error = null;
        // Spaces are removed, and typographic operators and the decimal comma are mapped to ASCII,
        // so 2,5 × 2 becomes 2.5*2.
        var s = text.Replace(" ", "").Replace('×', '*').Replace('÷', '/').Replace('−', '-').Replace(',', '.');
        // Text with no digit, with no operator or opening parenthesis, or with any other character
        // is not treated as an expression. For example, 42 alone, pdf or 5 km m give null with no
        // error, so no calculator row appears.
        if (!s.Any(char.IsDigit) || s.IndexOfAny("+-*/^%(".ToCharArray()) < 0 ||
            s.Any(c => !char.IsDigit(c) && "+-*/^%().".IndexOf(c) < 0)) return null;
        int i = 0;
        try
        {
            double v = Sum(s, ref i);
            // Leftover characters mean the parser stopped early, e.g. at the extra ) in (1+2)),
            // which is reported as a malformed expression.
            if (i != s.Length) throw new FormatException();
            // NaN or infinity, e.g. from (0-1)^0.5, is reported as undefined instead of being
            // shown.
            if (!double.IsNaN(v) && !double.IsInfinity(v)) return v;
            error = "Sonuç tanımsız.";
        }
        catch (DivideByZeroException) { error = "Sıfıra bölünemez."; }
        catch (Exception) { error = "İfade eksik ya da hatalı."; }
        return null;
    }

    private static double Sum(string s, ref int i)
    {
        double v = Product(s, ref i);
        // + and - bind loosest and fold left to right over Product results, so 10-3-2 is 5.
        while (i < s.Length && s[i] is '+' or '-')
            v = s[i++] == '+' ? v + Product(s, ref i) : v - Product(s, ref i);
        return v;
    }

    private static double Product(string s, ref int i)
    {
        double v = Signed(s, ref i);
        while (i < s.Length && s[i] is '*' or '/' or '%')
        {
            char op = s[i++];
            double r = Signed(s, ref i);
            // Division and remainder by zero throw, and Calculate reports this as division by
            // zero; both 5/0 and 5%0 end here.
            if (op != '*' && r == 0) throw new DivideByZeroException();
            v = op == '*' ? v * r : op == '/' ? v / r : v % r;
        }
        return v;
    }

    /// <summary>Üs işaretten önce bağlanır (-2^2 = -4) ve sağdan birleşir (2^3^2 = 512).</summary>
    private static double Signed(string s, ref int i)
    {
        // A leading sign applies to everything Signed returns, including a power, which is why
        // -2^2 gives -4; repeated signs such as --3 recurse to 3.
        if (i < s.Length && s[i] is '+' or '-') return s[i++] == '-' ? -Signed(s, ref i) : Signed(s, ref i);
        double b;
        if (i < s.Length && s[i] == '(')
        {
            i++;
            b = Sum(s, ref i);
            if (i >= s.Length || s[i] != ')') throw new FormatException();
            i++;
        }
        else
        {
            int start = i;
            while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
            // An empty run of digits, as after the trailing operator in 5+, fails to parse and is
            // reported as malformed.
            b = double.Parse(s.Substring(start, i - start), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
        }
        // The exponent is parsed by Signed itself, which makes ^ right-associative and allows a
        // signed exponent: 2^-1 gives 0.5.
        if (i < s.Length && s[i] == '^') { i++; return Math.Pow(b, Signed(s, ref i)); }
        return b;
    }

    /// <summary>"5 km m", "100 c f", "10 kg lb", "2 gb mb": aynı türden iki birim arasında çevirir.</summary>
    internal static (double Value, string Unit)? ConvertUnits(string text)
    {
        // Input is lower-cased, so 5 KM M works. The number may use a comma or a point, and the
        // two unit tokens must be separated by whitespace.
        var m = Regex.Match(text.Trim().ToLowerInvariant(), @"^(-?\d+(?:[.,]\d+)?)\s*(\S+)\s+(\S+)$");
        if (!m.Success || !Units.TryGetValue(m.Groups[2].Value, out var from) ||
            !Units.TryGetValue(m.Groups[3].Value, out var to) || from.Family != to.Family) return null;
        double x = double.Parse(m.Groups[1].Value.Replace(',', '.'), CultureInfo.InvariantCulture);
        // Linear units go through the base unit: 2 gb mb is 2 × 1073741824 / 1048576 = 2048.
        if (from.Family != "sıcaklık") return (x * from.Factor / to.Factor, to.Show);
        // Temperatures pass through Celsius instead of factors. For 100 c f, c = 100 and then 100
        // × 9/5 + 32 = 212; 300 k c gives 26.85.
        double c = from.Show == "°F" ? (x - 32) * 5 / 9 : from.Show == "K" ? x - 273.15 : x;
        return (to.Show == "°F" ? c * 9 / 5 + 32 : to.Show == "K" ? c + 273.15 : c, to.Show);
    }
}
