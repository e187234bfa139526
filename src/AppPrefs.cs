using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Welmetia;

/// <summary>
/// Uygulama tercihleri (%AppData%\Welmetia\app.json'da).
/// </summary>
public sealed class AppPrefs
{
    /// <summary>Kapat(X) düğmesi çıkmak yerine sistem çekmecesine gönderir.</summary>
    public bool CloseToTray { get; set; } = true;
    public bool HotkeyClipboard { get; set; } = true;
    public bool HotkeyScreenshot { get; set; } = true;
    public bool HotkeyOcr { get; set; } = true;
    public bool HotkeyColor { get; set; } = true;
    public bool HotkeyRecorder { get; set; } = true;
    /// <summary>Kayıt duraklat/sürdür (varsayılan Win+Alt+P).</summary>
    public bool HotkeyRecorderPause { get; set; } = true;
    public bool HotkeyLauncher { get; set; } = true;
    public bool HotkeyDraw { get; set; } = true;
    public bool HotkeyZoom { get; set; } = true;
    public bool HotkeyMicMute { get; set; } = true;
    /// <summary>Kısayol adı → kullanıcının seçtiği tuş birleşimi (ör. "Win+Alt+V").</summary>
    public Dictionary<string, string> HotkeyOverrides { get; set; } = new();
    /// <summary>Print Screen'i de Welmetia ekran görüntüsüne bağla (varsayılan KAPALI). Açılınca
    /// HKCU\Control Panel\Keyboard'daki PrintScreenKeyForSnippingEnabled=0 yapılır; önceki değer
    /// saklanıp sonra geri yüklenir.</summary>
    public bool HotkeyPrintScreen { get; set; } = false;
    public bool TrayHintShown { get; set; } = false;
    public bool PersistClipboard { get; set; }
    /// <summary>Print Screen ayarı uygulanmadan önceki PrintScreenKeyForSnippingEnabled değeri
    /// (-1 = saklanmış değer yok).</summary>
    public int PrevSnippingKeySetting { get; set; } = -1;

    /// <summary>Araç adı → kullanma sayısı.</summary>
    public Dictionary<string, int> ToolUses { get; set; } = new();
    /// <summary>Son kullanılan araçların adları.</summary>
    public List<string> RecentTools { get; set; } = new();

    static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Welmetia", "app.json");

    public static AppPrefs Load()
    {
        // Falls back to defaults when neither app.json nor its .bak file can be read and
        // deserialised.
        var p = AtomicFile.LoadJson<AppPrefs>(FilePath) ?? new AppPrefs();
        // A file holding an explicit null for these collections leaves them null after
        // deserialising, and Effective reads HotkeyOverrides without a null check.
        p.HotkeyOverrides ??= new Dictionary<string, string>();
        p.ToolUses ??= new Dictionary<string, int>();
        p.RecentTools ??= new List<string>();
        return p;
    }

    public void Save(bool notify = true)
    {
        // Write failures are swallowed, so the in-memory prefs keep the change while the previous
        // file stays on disk. Changed still fires.
        try { AtomicFile.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true })); } catch { }
        // The Print Screen startup and restore paths pass notify: false, so they save without
        // raising Changed.
        if (notify) Changed?.Invoke();
    }

    /// <summary>Save(notify: true) sonrasında tetiklenir.</summary>
    public static event Action? Changed;
}
