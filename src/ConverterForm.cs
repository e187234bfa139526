using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Welmetia;

/// <summary>
/// Medya dönüştürücü: seçilen video/ses dosyalarını ffmpeg ile başka bir biçime çevirir. Sonuç
/// girdinin yanına yeni uzantıyla yazılır (ad doluysa "ad (1).uzantı").
/// </summary>
internal sealed class ConverterForm : Form
{
    public static readonly Color AccentIndigo = Color.FromArgb(99, 102, 241);

    // Hedef biçimler: görünen ad, uzantı, ffmpeg çıktı seçenekleri. GIF, kaydedicinin GIF dönüşümüyle aynı.
    internal static readonly (string Name, string Ext, string Args)[] Targets =
    {
        ("MP4 (video)", ".mp4", "-c:v libx264 -pix_fmt yuv420p -c:a aac"),
        ("WebM (video)", ".webm", "-c:v libvpx-vp9 -b:v 0 -crf 33 -deadline realtime -cpu-used 8 -c:a libopus"),
        ("MKV (video)", ".mkv", "-c:v libx264 -pix_fmt yuv420p -c:a aac"),
        ("MP3 (ses)", ".mp3", "-vn -c:a libmp3lame -q:a 2"),
        ("WAV (ses)", ".wav", "-vn -c:a pcm_s16le"),
        ("M4A (ses)", ".m4a", "-vn -c:a aac -b:a 192k"),
        ("OGG (ses)", ".ogg", "-vn -c:a libvorbis -q:a 5"),
        ("GIF (animasyon)", ".gif", "-an -vf \"fps=12,scale='min(960,iw)':-1:flags=lanczos,split[a][b];[a]palettegen=stats_mode=diff[p];[b][p]paletteuse=dither=bayer:bayer_scale=4\" -loop 0"),
    };

    private static readonly string[] MediaExtensions =
        { ".mp4", ".mkv", ".mov", ".avi", ".webm", ".wmv", ".flv", ".m4v", ".mpg", ".mpeg", ".3gp",
          ".mp3", ".wav", ".m4a", ".aac", ".ogg", ".opus", ".flac", ".wma", ".gif" };

    // ffmpeg'in "Duration: 00:01:02.50" ve "time=00:00:12.34" satırları.
    private static readonly Regex TimeRx = new(@"(Duration: |time=)(\d+):(\d\d):(\d\d(?:\.\d+)?)");

    private readonly FileDropList _drop;
    private readonly DarkCombo _target;
    private readonly PillButton _convert, _stop;
    private readonly DarkProgress _progress;
    private readonly Label _status;
    private CancellationTokenSource? _cts;
    private string? _ffmpegPath;

    public ConverterForm()
    {
        DarkUi.PrepareForm(this, "Welmetia: Medya Dönüştürücü", new Size(680, 560));
        int y = DarkUi.AddHeader(this, DarkUi.GlyphFilm, AccentIndigo, "Welmetia: Medya Dönüştürücü");

        var add = new PillButton { Text = "Dosya ekle…", Glyph = DarkUi.GlyphAdd, Primary = true, Bounds = new Rectangle(20, y, 170, 42) };
        var rem = new PillButton { Text = "Kaldır", Glyph = DarkUi.GlyphDelete, Bounds = new Rectangle(200, y, 120, 42) };
        var clr = new PillButton { Text = "Listeyi temizle", Glyph = DarkUi.GlyphBroom, Bounds = new Rectangle(330, y, 170, 42) };
        _drop = new FileDropList(MediaExtensions, DarkUi.GlyphFilm, AccentIndigo,
            "Video ya da ses dosyalarını buraya bırakın", "MP4, MKV, MOV, AVI, WebM, MP3, WAV, M4A, OGG, FLAC …")
        { Bounds = new Rectangle(20, y + 52, 640, 220) };

        _target = new DarkCombo { Bounds = new Rectangle(150, y + 286, 250, 40) };
        foreach (var t in Targets) _target.Items.Add(t.Name);
        _target.SelectedIndex = 3;
        _convert = new PillButton { Text = "Dönüştür", Glyph = DarkUi.GlyphRefresh, Primary = true, Bounds = new Rectangle(20, y + 340, 315, 48) };
        _stop = new PillButton { Text = "Durdur", Glyph = "\uE71A", Danger = true, Enabled = false, Bounds = new Rectangle(345, y + 340, 315, 48) };
        _progress = new DarkProgress { Maximum = 1000, Bounds = new Rectangle(20, y + 402, 640, 10) };
        _status = DarkUi.MakeText("Dosya ekleyin, hedef biçimi seçin.", new Rectangle(20, y + 418, 640, 48), 9.75f, UiKit.InkSoft, ContentAlignment.TopLeft);
        _status.AutoEllipsis = true;
        foreach (Control c in new Control[] { add, rem, clr, _drop, DarkUi.MakeText("Hedef biçim:", new Rectangle(20, y + 286, 120, 40)),
                     _target, _convert, _stop, _progress, _status })
            Controls.Add(c);

        add.Click += (_, _) =>
        {
            using var d = new OpenFileDialog { Title = "Medya dosyası seçin", Multiselect = true,
                Filter = "Medya dosyaları|" + string.Join(";", MediaExtensions.Select(e => "*" + e)) + "|Tüm dosyalar|*.*" };
            if (d.ShowDialog(this) == DialogResult.OK) _drop.AddFiles(d.FileNames);
        };
        rem.Click += (_, _) => _drop.RemoveSelected();
        clr.Click += (_, _) => { _drop.List.Items.Clear(); _drop.UpdateEmpty(); };
        _convert.Click += async (_, _) =>
        {
            // Aranan yoldan ffmpeg bulunamazsa, kaydedici gibi konumu kullanıcıya sorulur.
            if (_ffmpegPath == null || !File.Exists(_ffmpegPath)) _ffmpegPath = ScreenRecorder.FindFfmpeg();
            if (_ffmpegPath == null)
            {
                MessageBox.Show(this,
                    "Dönüştürme için ffmpeg gerekiyor. Yüklü değilse https://ffmpeg.org adresinden indirin, ardından aşağıdaki pencerede ffmpeg.exe dosyasını seçin.",
                    "Welmetia: ffmpeg gerekli");
                using var dlg = new OpenFileDialog { Title = "ffmpeg.exe seçin", Filter = "ffmpeg.exe|ffmpeg.exe|Tüm dosyalar|*.*" };
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                _ffmpegPath = dlg.FileName;
            }
            await ConvertAllAsync(_ffmpegPath);
        };
        _stop.Click += (_, _) => { _cts?.Cancel(); _stop.Enabled = false; _status.Text = "Durduruluyor…"; };
        FormClosing += (_, e) =>
        {
            if (_cts != null) { e.Cancel = true; _status.Text = "Dönüştürme sürüyor; bitmesini bekleyin ya da Durdur'a basın."; }
        };
    }

    /// <summary>Listedeki dosyaları sırayla seçili hedefe çevirir; durum satırı her sonucu bildirir.</summary>
    private async Task ConvertAllAsync(string ffmpeg)
    {
        if (_cts != null) return;
        var files = _drop.List.Items.Cast<string>().ToList();
        if (files.Count == 0) { _status.Text = "Önce dosya ekleyin."; return; }
        var target = Targets[Math.Max(0, _target.SelectedIndex)];
        var cts = _cts = new CancellationTokenSource();
        _convert.Enabled = false;
        _stop.Enabled = true;
        _progress.Value = 0;
        var results = new List<string>();
        try
        {
            for (int i = 0; i < files.Count; i++)
            {
                var output = FreePath(Path.ChangeExtension(files[i], target.Ext));
                int index = i;
                _status.Text = $"Dönüştürülüyor ({i + 1}/{files.Count}): {Path.GetFileName(files[i])}";
                var progress = new Progress<double>(f => _progress.Value = (int)((index + f) * 1000 / files.Count));
                var err = await ConvertAsync(ffmpeg, files[i], output, target.Args, progress, cts.Token);
                results.Add(err == null ? Path.GetFileName(output) + " hazır" : Path.GetFileName(files[i]) + ": " + err);
                _status.Text = string.Join("  ·  ", results);
            }
            _progress.Value = _progress.Maximum;
        }
        catch (OperationCanceledException)
        {
            results.Add("Durduruldu; yarım kalan dosya silindi");
            _status.Text = string.Join("  ·  ", results);
        }
        finally
        {
            _cts = null;
            cts.Dispose();
            _convert.Enabled = true;
            _stop.Enabled = false;
        }
    }

    /// <summary>
    /// Tek dosyayı çevirir: başarıda null, hatada ffmpeg'in son hata satırı. İptalde ffmpeg
    /// sonlandırılır, yarım dosya silinir ve OperationCanceledException fırlatılır.
    /// </summary>
    internal static async Task<string?> ConvertAsync(string ffmpeg, string input, string output, string args,
        IProgress<double>? progress, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(ffmpeg, $"-y -hide_banner -nostdin -i \"{input}\" {args} \"{output}\"")
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true,
            StandardErrorEncoding = Encoding.UTF8,
        };
        string last = "";
        int exit;
        try
        {
            using var p = Process.Start(psi)!;
            using (ct.Register(() => { try { p.Kill(); } catch { } }))
            {
                double duration = 0;
                string? line;
                // ReadLine splits at '\r' too, so each progress update arrives as its own line.
                while ((line = await p.StandardError.ReadLineAsync()) != null)
                {
                    var m = TimeRx.Match(line);
                    if (m.Success)
                    {
                        double t = int.Parse(m.Groups[2].Value) * 3600 + int.Parse(m.Groups[3].Value) * 60
                                   + double.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture);
                        if (m.Groups[1].Value == "time=") { if (duration > 0) progress?.Report(Math.Min(1, t / duration)); }
                        else if (duration == 0) duration = t;
                    }
                    else if (line.Trim().Length > 0 && line.Trim() != "Conversion failed!") last = line.Trim();
                }
                p.WaitForExit();
                exit = p.ExitCode;
            }
        }
        catch (Exception ex) { exit = -1; last = ex.Message; }
        if (exit == 0 && !ct.IsCancellationRequested && File.Exists(output)) return null;
        try { File.Delete(output); } catch { }
        ct.ThrowIfCancellationRequested();
        return last.Length > 0 ? last : "ffmpeg hata verdi.";
    }

    /// <summary>Yol boşsa kendisi; doluysa "ad (1).uzantı", "ad (2).uzantı" … ilk boş olanı.</summary>
    private static string FreePath(string path)
    {
        var dir = Path.GetDirectoryName(path) ?? "";
        var stem = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        for (int i = 1; File.Exists(path); i++) path = Path.Combine(dir, $"{stem} ({i}){ext}");
        return path;
    }
}
