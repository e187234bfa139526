using System.Diagnostics;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace Welmetia;

/// <summary>
/// Pano geçmişi: sistem panosunu UI iş parçacığında yoklar (Windows'ta sıra numarası değişince okur),
/// metin ve resimleri en yeni başta tutar. Sabitlemeler burada tutulur; "Pano geçmişini sakla"
/// açıksa metinler kullanıcıya bağlı şifreli olarak %AppData%\Welmetia'da saklanır.
/// </summary>
internal static class ClipboardHistoryStore
{
    private const int MaxEntries = 60;
    private static readonly List<ClipboardHistoryEntry> _entries = new();
    private static readonly HashSet<ClipboardHistoryEntry> _pinned = new(ReferenceComparer.Instance);
    private static System.Threading.Timer? _timer;
    private static bool _persist, _polling, _noSequence;
    private static uint? _lastSeq;
    /// <summary>Son görülen pano içeriği (metin ya da resim özeti); aynısı yeniden alınmaz.</summary>
    private static string? _lastKey;

    private static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Welmetia");
    private static string HistoryPath => Path.Combine(Dir, "clipboard-history.dat");
    private static string OptionsPath => Path.Combine(Dir, "clipboard-options.json");

    /// <summary>En yeni başta; çağıran bir kopya alır.</summary>
    public static IReadOnlyList<ClipboardHistoryEntry> Entries => _entries.ToArray();
    public static ClipboardOptions Options { get; private set; } = new();
    public static event Action? Changed;

    [DllImport("user32.dll")] private static extern uint GetClipboardSequenceNumber();
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern IntPtr GetClipboardOwner();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);

    /// <summary>Hub açılırken (UI iş parçacığında) bir kez: kayıtları okur ve yoklamayı başlatır. Hata fırlatmaz.</summary>
    public static void EnsureStarted()
    {
        if (_timer != null) return;
        try
        {
            Load();
            // Pano UI iş parçacığında okunur; havuzdaki zamanlayıcı oraya gönderir (Mono, ana pencere gizli
            // başlayınca, --tray/--tool, Forms.Timer'ı hiç çalıştırmaz).
            var ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
            _timer = new System.Threading.Timer(_ => ui.Post(_ => Poll(), null), null, 700, 700);
        }
        catch (Exception ex) { ErrorLog.Write(ex, "pano geçmişi"); }
    }

    /// <summary>Başlangıçtaki yükleme: seçenekler ve (saklama açıksa) kayıtlı metinler.</summary>
    internal static void Load()
    {
        var options = AtomicFile.LoadJson<ClipboardOptions>(OptionsPath) ?? new ClipboardOptions();
        options.IgnoredApps ??= new();
        Options = options;
        _persist = AppPrefs.Load().PersistClipboard;
        _entries.Clear();
        _pinned.Clear();
        try
        {
            if (_persist && File.Exists(HistoryPath) && Secret.Unprotect(File.ReadAllText(HistoryPath)) is { } json)
                foreach (var saved in JsonSerializer.Deserialize<List<SavedClip>>(json) ?? new())
                {
                    var entry = new ClipboardHistoryEntry(saved.When, saved.Text, null);
                    _entries.Add(entry);
                    if (saved.Pinned) _pinned.Add(entry);
                }
        }
        catch (Exception ex) { ErrorLog.Write(ex, "pano geçmişi okunamadı"); }
        _lastKey = _entries.FirstOrDefault()?.Text;
    }

    /// <summary>Zamanlayıcının her turu: otomatik temizlik, sonra panoda yeni bir şey varsa kaydeder.</summary>
    internal static void Poll()
    {
        if (_polling) return;
        _polling = true;
        try
        {
            AutoClear();
            var seq = Sequence();
            // Windows'ta sıra numarası değişmediyse pano okunmaz; Mono'da (null) her turda okunur.
            if (seq != null && seq == _lastSeq) return;
            _lastSeq = seq;
            var text = ClipboardSafe.TryGetText(out _);
            if (text == null) return;
            using var img = text.Length == 0 ? ClipboardSafe.TryGetImage(out _) : null;
            if (text.Length == 0 && img == null) { _lastKey = null; return; }
            var entry = img != null ? MakeImageEntry(img) : new ClipboardHistoryEntry(DateTime.Now, text, null);
            var key = entry.ImageHash ?? entry.Text;
            if (key == _lastKey) return;
            // Yok sayılan bir uygulamanın kopyası görülmüş sayılır ama kaydedilmez.
            if (IgnoredAppActive()) _lastKey = key;
            else Record(entry);
        }
        catch (Exception ex) { ErrorLog.Write(ex, "pano geçmişi"); }
        finally { _polling = false; }
    }

    /// <summary>ClipboardSafe.TrySetImage'dan: programın panoya koyduğu resim.</summary>
    internal static void NoteImage(Bitmap img)
    {
        try
        {
            Record(MakeImageEntry(img));
            // Windows'ta aynı resim bir sonraki turda panodan yeniden okunmaz.
            _lastSeq = Sequence();
        }
        catch (Exception ex) { ErrorLog.Write(ex, "pano geçmişi"); }
    }

    private static void Record(ClipboardHistoryEntry entry)
    {
        var key = entry.ImageHash ?? entry.Text;
        if (key == _lastKey) return;
        _lastKey = key;
        // Aynı metin ya da resim yeniden kopyalanınca yeni öğe eklenmez: eskisi başa alınır, sabitlemesi korunur.
        var old = _entries.FirstOrDefault(e => (e.ImageHash ?? e.Text) == key);
        if (old != null)
        {
            _entries.Remove(old);
            if (_pinned.Remove(old)) _pinned.Add(entry);
        }
        _entries.Insert(0, entry);
        // Sınır: en eski sabitlenmemiş öğeler düşer.
        while (_entries.Count > MaxEntries && _entries.LastOrDefault(e => !_pinned.Contains(e)) is { } drop)
            _entries.Remove(drop);
        Commit();
    }

    private static ClipboardHistoryEntry MakeImageEntry(Bitmap img)
    {
        using var ms = new MemoryStream();
        img.Save(ms, ImageFormat.Png);
        var png = ms.ToArray();
        var scale = Math.Min(1.0, 96.0 / Math.Max(img.Width, img.Height));
        return new ClipboardHistoryEntry(DateTime.Now, "", png)
        {
            Thumb = new Bitmap(img, Math.Max(1, (int)(img.Width * scale)), Math.Max(1, (int)(img.Height * scale))),
            ImageWidth = img.Width,
            ImageHeight = img.Height,
            ImageHash = Convert.ToHexString(SHA256.HashData(png)),
        };
    }

    public static void Remove(ClipboardHistoryEntry entry)
    {
        _entries.Remove(entry);
        _pinned.Remove(entry);
        Commit();
    }

    public static void TogglePin(ClipboardHistoryEntry entry)
    {
        if (!_pinned.Remove(entry)) _pinned.Add(entry);
        Commit();
    }

    public static bool IsPinned(ClipboardHistoryEntry entry) => _pinned.Contains(entry);

    /// <summary>Sabitlenmemiş öğeleri siler ve panonun kendisini de boşaltır.</summary>
    public static void Clear()
    {
        _entries.RemoveAll(e => !_pinned.Contains(e));
        ClipboardSafe.TryClear(out _);
        Commit();
    }

    public static bool ApplyToClipboard(ClipboardHistoryEntry entry)
    {
        // Geri konan öğe yeni bir kopya sayılmaz: yeri ve zamanı değişmez.
        _lastKey = entry.ImageHash ?? entry.Text;
        if (!entry.IsImage) return ClipboardSafe.TrySetText(entry.Text, out _);
        try
        {
            using var ms = new MemoryStream(entry.ImagePng!);
            using var img = new Bitmap(ms);
            return ClipboardSafe.TrySetImage(img, out _);
        }
        catch (Exception ex)
        {
            ErrorLog.Write(ex, "pano geçmişi");
            return false;
        }
    }

    public static void SaveOptions(ClipboardOptions options)
    {
        Options = options;
        try { AtomicFile.WriteAllText(OptionsPath, JsonSerializer.Serialize(options)); }
        catch (Exception ex) { ErrorLog.Write(ex, "pano geçmişi ayarları kaydedilemedi"); }
    }

    /// <summary>Ayarlardaki "sakla" değişti: açıldıysa hemen yazılır, kapandıysa dosya silinir.</summary>
    public static void PersistenceChanged()
    {
        _persist = AppPrefs.Load().PersistClipboard;
        if (_persist)
        {
            Persist();
            return;
        }
        try
        {
            File.Delete(HistoryPath);
            File.Delete(HistoryPath + ".bak");
        }
        catch (Exception ex) { ErrorLog.Write(ex, "pano geçmişi silinemedi"); }
    }

    private static void AutoClear()
    {
        if (Options.AutoClearMinutes <= 0) return;
        var limit = DateTime.Now.AddMinutes(-Options.AutoClearMinutes);
        if (_entries.RemoveAll(e => e.When < limit && !_pinned.Contains(e)) > 0) Commit();
    }

    private static void Commit()
    {
        Persist();
        Changed?.Invoke();
    }

    /// <summary>Yalnızca metinler, Windows hesabına bağlı şifreli (Secret.Protect); resimler saklanmaz.</summary>
    private static void Persist()
    {
        if (!_persist) return;
        try
        {
            var texts = _entries.Where(e => !e.IsImage).Select(e => new SavedClip(e.When, e.Text, _pinned.Contains(e))).ToList();
            AtomicFile.WriteAllText(HistoryPath, Secret.Protect(JsonSerializer.Serialize(texts)));
        }
        catch (Exception ex) { ErrorLog.Write(ex, "pano geçmişi kaydedilemedi"); }
    }

    private static uint? Sequence()
    {
        if (_noSequence) return null;
        try { return GetClipboardSequenceNumber(); }
        catch
        {
            // Mono: user32 yok; pano her turda okunur.
            _noSequence = true;
            return null;
        }
    }

    /// <summary>Öndeki pencerenin ya da panonun sahibinin programı yok sayılanlardan mı (Windows).</summary>
    private static bool IgnoredAppActive()
    {
        try
        {
            foreach (var hwnd in new[] { GetForegroundWindow(), GetClipboardOwner() })
            {
                if (hwnd == IntPtr.Zero) continue;
                GetWindowThreadProcessId(hwnd, out var pid);
                using var process = Process.GetProcessById((int)pid);
                if (Options.IgnoredApps.Any(a => string.Equals(Path.GetFileNameWithoutExtension(a), process.ProcessName, StringComparison.OrdinalIgnoreCase)))
                    return true;
            }
        }
        catch
        {
            // Mono'da user32 yok: hiçbir kopya bu yüzden atlanmaz.
        }
        return false;
    }

    private sealed record SavedClip(DateTime When, string Text, bool Pinned);
}
