using System.Security.Cryptography;

namespace Welmetia;

/// <summary>
/// Hash ve Parola: bir dosyanın SHA-256, SHA-1, MD5 ve SHA-512 özetlerini hesaplar ve beklenen
/// değerle karşılaştırır; güçlü parola ve Türkçe kelimelerden parola cümlesi üretir.
/// </summary>
internal sealed class HashPassForm : Form
{
    public static readonly Color AccentCyan = Color.FromArgb(6, 182, 212);

    internal static readonly string[] Names = { "SHA-256", "SHA-1", "MD5", "SHA-512" };
    internal const string Upper = "ABCDEFGHIJKLMNOPQRSTUVWXYZ", Lower = "abcdefghijklmnopqrstuvwxyz",
        Digits = "0123456789", Symbols = "!@#$%^&*()-_=+[]{};:,.?/";

    // Parola cümlesi için sık kullanılan Türkçe kelimeler.
    internal static readonly string[] Words = (
        "ada ağaç ahşap akşam altın anahtar arı armut aslan ateş avuç ayna ayva bahçe bakır balık balkon " +
        "bardak bayrak bebek beyaz bilgi bisiklet bulut buz cadde cam ceviz ceket çanta çay çiçek çilek " +
        "çorba dağ dalga damla defter deniz derin dere dost duvar ekmek elma erik eski fener fidan fincan " +
        "fırın gemi gece gölge göl gök gümüş güneş gül halı hamur harita hava hediye hırka ırmak ışık incir " +
        "inci iplik kalem kapı kar kartal kayık kaya kedi kelebek kemer kestane kiraz kitap koyun köprü köy " +
        "kum kule kuş küpe lale leylek liman limon maden masa mavi mektup meyve mısır mum müzik nane nehir " +
        "nar orman otobüs oyun ördek örnek pamuk pencere peynir pınar portakal radyo rüzgar saat sabah salı " +
        "saksı sandal sarı sepet sevgi sincap sokak su sürü şapka şehir şeker şemsiye şimşek tarla taş " +
        "tavşan tepe toprak tren tuz uçak umut uzun üzüm vadi vapur yaprak yastık yaz yıldız yol yumurta yün " +
        "zeytin zil bahar kış güz ilkbahar sonbahar kırmızı yeşil turuncu mor pembe kahve lacivert gri siyah " +
        "kuzey güney doğu batı kale saray çarşı pazar okul sınıf tahta sıra silgi cetvel makas düğme iğne " +
        "kumaş perde yorgan minder sehpa dolap raf tencere tabak kaşık çatal bıçak kepçe tava sürahi testi " +
        "küp fıçı çuval sandık kutu zarf pul para kuruş cüzdan bilet durak istasyon harman değirmen kuyu " +
        "çeşme havuz bent baraj kanal koy burun körfez yarımada ova yayla çayır çimen saman buğday arpa " +
        "yulaf çavdar pirinç mercimek nohut fasulye bezelye patates soğan sarımsak havuç turp lahana ıspanak " +
        "marul biber domates patlıcan kabak karpuz kavun şeftali kayısı vişne dut ayran yoğurt süt tereyağı " +
        "bal reçel helva lokum simit poğaça börek pide kebap köfte pilav bulgur erişte tarhana zebra zürafa " +
        "fil ayı kurt tilki geyik ceylan kirpi kaplumbağa yunus balina martı serçe güvercin baykuş şahin " +
        "doğan karga kumru bülbül horoz tavuk civciv inek öküz manda keçi kuzu oğlak tay at eşek deve kaplan " +
        "pars vaşak").Split(' ');

    private readonly DarkTabs _tabs = new();
    private readonly TextBox _path, _expected, _password, _separator, _phrase;
    private readonly TextBox[] _hashes = new TextBox[4];
    private readonly Label _match, _status, _passStatus;
    private readonly DarkProgress _progress = new() { Maximum = 100 };
    private readonly PillButton _cancel;
    private readonly DarkNumber _length = new(4, 128, 20), _wordCount = new(3, 12, 5);
    private readonly DarkCheck _upper, _lower, _digits, _symbols;
    private CancellationTokenSource? _cts;

    public HashPassForm()
    {
        DarkUi.PrepareForm(this, "Welmetia: Hash ve Parola", new Size(680, 560));
        int y = DarkUi.AddHeader(this, "\uE72E", AccentCyan, "Welmetia: Hash ve Parola");
        var pageBounds = new Rectangle(20, y + 44, 640, 412);
        var hash = _tabs.Add(this, "Hash", "\uE8A5", new Rectangle(20, y, 120, 44), pageBounds);
        var pass = _tabs.Add(this, "Parola", "\uE8D7", new Rectangle(146, y, 130, 44), pageBounds);
        _tabs.Select(0);

        // ----- Hash -----
        _path = Box(readOnly: true, "Bir dosya seçin ya da pencereye sürükleyip bırakın…");
        var pick = new PillButton { Text = "Dosya seç…", Glyph = DarkUi.GlyphFolder, Primary = true, Bounds = new Rectangle(476, 16, 148, 40) };
        pick.Click += (_, _) =>
        {
            using var d = new OpenFileDialog { Title = "Özeti hesaplanacak dosya" };
            if (d.ShowDialog(this) == DialogResult.OK) HashFile(d.FileName);
        };
        hash.Controls.Add(new FieldBox(_path) { Bounds = new Rectangle(16, 16, 450, 40) });
        hash.Controls.Add(pick);
        for (int i = 0; i < 4; i++)
        {
            int row = 70 + i * 46;
            var box = _hashes[i] = Box(readOnly: true, "");
            box.Font = new Font("Consolas", 9.5f);
            hash.Controls.Add(DarkUi.MakeText(Names[i], new Rectangle(16, row, 80, 40)));
            hash.Controls.Add(new FieldBox(box) { Bounds = new Rectangle(96, row, 418, 40) });
            hash.Controls.Add(CopyButton(box, new Rectangle(524, row, 100, 40), () => _status));
        }
        _expected = Box(readOnly: false, "Beklenen değeri buraya yapıştırın (ör. indirme sayfasındaki SHA-256)");
        _expected.TextChanged += (_, _) => UpdateMatch();
        hash.Controls.Add(DarkUi.MakeText("Beklenen", new Rectangle(16, 256, 80, 40)));
        hash.Controls.Add(new FieldBox(_expected) { Bounds = new Rectangle(96, 256, 528, 40) });
        _match = DarkUi.MakeText("", new Rectangle(96, 300, 528, 26), 10f);
        _progress.Bounds = new Rectangle(16, 344, 498, 10);
        _status = DarkUi.MakeText("", new Rectangle(16, 360, 498, 36), 9.75f, UiKit.InkSoft);
        _status.AutoEllipsis = true;
        _cancel = new PillButton { Text = "İptal", Glyph = "\uE711", Danger = true, Enabled = false, Bounds = new Rectangle(524, 338, 100, 38) };
        _cancel.Click += (_, _) => _cts?.Cancel();
        foreach (Control c in new Control[] { _match, _progress, _status, _cancel }) hash.Controls.Add(c);
        foreach (Control c in new Control[] { this, hash })
        {
            c.AllowDrop = true;
            c.DragEnter += (_, e) => e.Effect = e.Data?.GetData(DataFormats.FileDrop) is string[] f && f.Any(File.Exists) ? DragDropEffects.Copy : DragDropEffects.None;
            c.DragDrop += (_, e) =>
            {
                if (e.Data?.GetData(DataFormats.FileDrop) is string[] f && f.FirstOrDefault(File.Exists) is string file) HashFile(file);
            };
        }

        // ----- Parola -----
        _upper = new DarkCheck { Text = "Büyük harf", Checked = true, Bounds = new Rectangle(16, 68, 130, 24) };
        _lower = new DarkCheck { Text = "Küçük harf", Checked = true, Bounds = new Rectangle(156, 68, 130, 24) };
        _digits = new DarkCheck { Text = "Rakam", Checked = true, Bounds = new Rectangle(296, 68, 100, 24) };
        _symbols = new DarkCheck { Text = "Simge", Checked = true, Bounds = new Rectangle(406, 68, 100, 24) };
        _password = Box(readOnly: true, "");
        _password.Font = new Font("Consolas", 11f);
        _separator = Box(readOnly: false, "");
        _separator.Text = "-";
        _phrase = Box(readOnly: true, "");
        _passStatus = DarkUi.MakeText("", new Rectangle(16, 330, 608, 30), 9.75f, UiKit.InkSoft);
        _length.Bounds = new Rectangle(106, 16, 120, 40);
        _wordCount.Bounds = new Rectangle(106, 232, 120, 40);
        var makePass = new PillButton { Text = "Üret", Glyph = DarkUi.GlyphRefresh, Primary = true, Bounds = new Rectangle(414, 106, 100, 42) };
        var makePhrase = new PillButton { Text = "Üret", Glyph = DarkUi.GlyphRefresh, Primary = true, Bounds = new Rectangle(414, 284, 100, 42) };
        makePass.Click += (_, _) =>
        {
            _password.Text = MakePassword(_length.Value, _upper.Checked, _lower.Checked, _digits.Checked, _symbols.Checked);
            _passStatus.Text = _password.TextLength == 0 ? "En az bir karakter türü seçin." : "";
        };
        makePhrase.Click += (_, _) => _phrase.Text = MakePassphrase(_wordCount.Value, _separator.Text);
        foreach (Control c in new Control[]
                 {
                     DarkUi.MakeText("Uzunluk", new Rectangle(16, 16, 90, 40)), _length, _upper, _lower, _digits, _symbols,
                     new FieldBox(_password) { Bounds = new Rectangle(16, 106, 388, 42) }, makePass,
                     CopyButton(_password, new Rectangle(524, 106, 100, 42), () => _passStatus),
                     new Panel { Bounds = new Rectangle(16, 170, 608, 1), BackColor = UiKit.SurfaceLine },
                     DarkUi.MakeText("Parola cümlesi (Türkçe kelimeler)", new Rectangle(16, 184, 400, 36), 11f),
                     DarkUi.MakeText("Kelime", new Rectangle(16, 232, 90, 40)), _wordCount,
                     DarkUi.MakeText("Ayraç", new Rectangle(246, 232, 70, 40)), new FieldBox(_separator) { Bounds = new Rectangle(316, 232, 80, 40) },
                     new FieldBox(_phrase) { Bounds = new Rectangle(16, 284, 388, 42) }, makePhrase,
                     CopyButton(_phrase, new Rectangle(524, 284, 100, 42), () => _passStatus), _passStatus,
                 })
            pass.Controls.Add(c);

        FormClosing += (_, _) => _cts?.Cancel();
    }

    public HashPassForm(string file) : this() => HashFile(file);

    private static TextBox Box(bool readOnly, string placeholder) => new()
    {
        BorderStyle = BorderStyle.None, BackColor = UiKit.Field, ForeColor = UiKit.Ink,
        Font = new Font("Segoe UI", 10.5f), ReadOnly = readOnly, PlaceholderText = placeholder,
    };

    private static PillButton CopyButton(TextBox source, Rectangle bounds, Func<Label> status)
    {
        var b = new PillButton { Text = "Kopyala", Glyph = DarkUi.GlyphCopy, Bounds = bounds };
        b.Click += (_, _) =>
        {
            if (source.TextLength == 0) return;
            status().Text = ClipboardSafe.TrySetText(source.Text, out var err) ? "Panoya kopyalandı." : "Kopyalanamadı: " + err;
        };
        return b;
    }

    /// <summary>Dosyanın dört özetini arka planda hesaplar; süren bir hesaplama varsa iptal edilir.</summary>
    public async void HashFile(string path)
    {
        _cts?.Cancel();
        var cts = _cts = new CancellationTokenSource();
        _tabs.Select(0);
        _path.Text = path;
        foreach (var b in _hashes) b.Text = "";
        UpdateMatch();
        _progress.Value = 0;
        _cancel.Enabled = true;
        _status.Text = "Hesaplanıyor: " + Path.GetFileName(path);
        try
        {
            var progress = new Progress<int>(p => { if (_cts == cts) _progress.Value = p; });
            var values = await Task.Run(() => ComputeHashes(path, progress, cts.Token));
            if (IsDisposed || _cts != cts) return;
            for (int i = 0; i < 4; i++) _hashes[i].Text = values[i];
            _progress.Value = 100;
            _status.Text = $"Tamamlandı: {Path.GetFileName(path)} ({DarkUi.FormatBytes(new FileInfo(path).Length)})";
            UpdateMatch();
        }
        catch (Exception ex)
        {
            if (!IsDisposed && _cts == cts) _status.Text = ex is OperationCanceledException ? "İptal edildi." : "Dosya okunamadı: " + ex.Message;
        }
        finally
        {
            if (_cts == cts) { _cts = null; if (!IsDisposed) _cancel.Enabled = false; }
            cts.Dispose();
        }
    }

    /// <summary>SHA-256, SHA-1, MD5, SHA-512 (küçük harf onaltılık), dosya bir kez okunarak.</summary>
    internal static string[] ComputeHashes(string path, IProgress<int>? progress, CancellationToken ct)
    {
        HashAlgorithm[] algs = { SHA256.Create(), SHA1.Create(), MD5.Create(), SHA512.Create() };
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var buf = new byte[1 << 20];
            long done = 0;
            int n;
            while ((n = fs.Read(buf, 0, buf.Length)) > 0)
            {
                ct.ThrowIfCancellationRequested();
                foreach (var a in algs) a.TransformBlock(buf, 0, n, null, 0);
                done += n;
                progress?.Report((int)(done * 100 / Math.Max(1, fs.Length)));
            }
            foreach (var a in algs) a.TransformFinalBlock(buf, 0, 0);
            return algs.Select(a => Convert.ToHexStringLower(a.Hash!)).ToArray();
        }
        finally { foreach (var a in algs) a.Dispose(); }
    }

    /// <summary>Beklenen değerle eşleşen özetin adı (büyük/küçük harf ve boşluklar yok sayılır); yoksa null.</summary>
    internal static string? MatchName(string expected, string[] values)
    {
        var normalized = new string(expected.Where(ch => !char.IsWhiteSpace(ch)).ToArray()).ToLowerInvariant();
        int i = Array.FindIndex(values, v => v.Length > 0 && v == normalized);
        return i < 0 ? null : Names[i];
    }

    private void UpdateMatch()
    {
        if (_expected.Text.Trim().Length == 0 || _hashes[0].TextLength == 0) { _match.Text = ""; return; }
        var name = MatchName(_expected.Text, _hashes.Select(b => b.Text).ToArray());
        _match.Text = name != null ? "✓ Eşleşiyor: " + name : "✗ Eşleşmiyor: hiçbir özetle aynı değil.";
        _match.ForeColor = name != null ? DarkUi.Green : DarkUi.Red;
    }

    internal static string MakePassword(int length, bool upper, bool lower, bool digits, bool symbols)
    {
        var set = (upper ? Upper : "") + (lower ? Lower : "") + (digits ? Digits : "") + (symbols ? Symbols : "");
        return set.Length == 0 ? "" : new string(Enumerable.Range(0, length).Select(_ => set[RandomNumberGenerator.GetInt32(set.Length)]).ToArray());
    }

    internal static string MakePassphrase(int words, string separator) =>
        string.Join(separator, Enumerable.Range(0, words).Select(_ => Words[RandomNumberGenerator.GetInt32(Words.Length)]));
}
