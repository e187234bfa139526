/*
 * Registers system-wide hotkeys against a hidden window and sends each WM_HOTKEY message to a
 * caller-supplied action, and switches the registry value that makes Print Screen open the
 * Snipping Tool. The static All table pairs each Id with its default keys, its display text and
 * the AppPrefs flag that enables it. Effective uses a user override from AppPrefs.HotkeyOverrides
 * when it parses, and otherwise the default. Apply reloads the preferences, unregisters
 * everything, then registers each enabled hotkey that has an action and collects the ones the
 * system refuses. The Print Screen helpers keep the prior registry value in
 * AppPrefs.PrevSnippingKeySetting so it can be restored, and save without raising
 * AppPrefs.Changed.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Welmetia;

/// <summary>
/// Küresel sıcak tuşlar (RegisterHotKey) ve Print Screen tuşunun Snipping Tool bağlantısı.
/// </summary>
public sealed class GlobalHotkeys : NativeWindow, IDisposable
{
    /// <summary>
    /// Set by the constructor; Dispose clears it only while it still points at this object.
    /// </summary>
    public static GlobalHotkeys? Instance { get; private set; }

    public const uint MOD_ALT = 0x1;
    public const uint MOD_CONTROL = 0x2;
    public const uint MOD_SHIFT = 0x4;
    public const uint MOD_WIN = 0x8;
    /// <summary>
    /// OR-ed into every registration so that keyboard auto-repeat does not produce repeated hotkey
    /// messages while the keys are held.
    /// </summary>
    const uint MOD_NOREPEAT = 0x4000;

    /// <summary>
    /// The numeric values are the RegisterHotKey ids that come back in WParam, and Id.ToString() is
    /// the key into HotkeyOverrides, so renaming a member loses that member's saved override.
    /// </summary>
    public enum Id { Clipboard = 1, Screenshot = 2, Ocr = 3, Color = 4, PrintScreen = 5, Recorder = 6, RecorderPause = 7, Launcher = 8, Draw = 9, Zoom = 10, MicMute = 11 }
    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);
    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint MapVirtualKey(uint uCode, uint uMapType);

    /// <summary>
    /// KeysText is shown only for the default combination; when Customizable is false, any override
    /// is ignored.
    /// </summary>
    public sealed record Def(Id Id, string KeysText, string Title, string Short, Keys Key,
        Func<AppPrefs, bool> IsOn, Action<AppPrefs, bool> SetOn, uint Mods = MOD_ALT | MOD_WIN, bool Customizable = true);

    /// <summary>
    /// Apply registers in this order and fills Failed in this order; the PrintScreen entry has no
    /// modifiers and cannot be customized.
    /// </summary>
    public static readonly Def[] All = new[]
    {
        new Def(Id.Clipboard,  "Win + Alt + V", "Pano hızlı menüsü (imlecin yanında)",            "pano",       Keys.V, p => p.HotkeyClipboard,   (p, v) => p.HotkeyClipboard = v),
        new Def(Id.Screenshot, "Win + Alt + S", "Ekran görüntüsü (bölge seç)", "ekran görüntüsü",      Keys.S, p => p.HotkeyScreenshot,  (p, v) => p.HotkeyScreenshot = v),
        new Def(Id.Ocr,        "Win + Alt + O", "Ekrandan metin oku (OCR)", "metin okuma",      Keys.O, p => p.HotkeyOcr,         (p, v) => p.HotkeyOcr = v),
        new Def(Id.Color,      "Win + Alt + C", "Ekrandan renk seç", "renk seçici",   Keys.C, p => p.HotkeyColor,       (p, v) => p.HotkeyColor = v),
        new Def(Id.Recorder,   "Win + Alt + E", "Ekran kaydını başlat / durdur", "ekran kaydı",   Keys.E, p => p.HotkeyRecorder,    (p, v) => p.HotkeyRecorder = v),
        new Def(Id.RecorderPause,"Win + Alt + P","Ekran kaydını duraklat / sürdür","kaydı duraklat", Keys.P, p => p.HotkeyRecorderPause,(p,v)=>p.HotkeyRecorderPause=v),
        new Def(Id.Launcher,   "Win + Alt + Boşluk", "Hızlı başlatıcı (program, ayar, hesap)", "hızlı başlatıcı", Keys.Space, p => p.HotkeyLauncher, (p, v) => p.HotkeyLauncher = v),
        new Def(Id.Draw,       "Win + Alt + A", "Ekrana çizim (sunum kalemi)", "ekrana çizim",   Keys.A, p => p.HotkeyDraw,        (p, v) => p.HotkeyDraw = v),
        new Def(Id.Zoom,       "Win + Alt + Z", "Ekran büyüteci (yakınlaştır)", "büyüteç",        Keys.Z, p => p.HotkeyZoom,        (p, v) => p.HotkeyZoom = v),
        new Def(Id.MicMute,    "Win + Alt + N", "Mikrofonu sessize al / aç", "mikrofon",      Keys.N, p => p.HotkeyMicMute,     (p, v) => p.HotkeyMicMute = v),
        new Def(Id.PrintScreen,"Print Screen", "Print Screen tuşu ekran görüntüsünü açsın", "ekran görüntüsü", Keys.PrintScreen, p => p.HotkeyPrintScreen, (p, v) => p.HotkeyPrintScreen = v, Mods: 0, Customizable: false),
    };

    /// <summary>
    /// Produces the stored override format, with modifiers always ordered Win, Ctrl, Alt, Shift:
    /// MOD_WIN|MOD_ALT with Keys.V gives "Win+Alt+V", which TryParse reads back.
    /// </summary>
    public static string Serialize(uint mods, Keys key)
    {
        var p = new List<string>();
        if ((mods & MOD_WIN) != 0) p.Add("Win");
        if ((mods & MOD_CONTROL) != 0) p.Add("Ctrl");
        if ((mods & MOD_ALT) != 0) p.Add("Alt");
        if ((mods & MOD_SHIFT) != 0) p.Add("Shift");
        p.Add(key.ToString());
        return string.Join("+", p);
    }

    /// <summary>
    /// The last part is the key and all earlier parts are modifiers: "ctrl + shift + F5" gives
    /// MOD_CONTROL|MOD_SHIFT and Keys.F5, and any unknown modifier word returns false.
    /// </summary>
    public static bool TryParse(string? text, out uint mods, out Keys key)
    {
        mods = 0; key = Keys.None;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var parts = text.Split('+').Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();
        // A bare key such as "V" is rejected because at least one modifier part is required.
        if (parts.Length < 2) return false;
        for (int i = 0; i < parts.Length - 1; i++)
        {
            switch (parts[i].ToLowerInvariant())
            {
                case "win": mods |= MOD_WIN; break;
                case "ctrl": mods |= MOD_CONTROL; break;
                case "alt": mods |= MOD_ALT; break;
                case "shift": mods |= MOD_SHIFT; break;
                default: return false;
            }
        }
        // Enum.TryParse without ignoreCase matches the Keys member names case-sensitively, so "F5"
        // parses but "f5" does not.
        if (!Enum.TryParse(parts[^1], out key) || key == Keys.None) return false;
        // Keys stores modifier flags above the low 16 bits (Keys.Control is 0x20000), so such
        // values are refused as the key.
        if (((int)key & ~0xFFFF) != 0) return false; // Keys.Control gibi değiştirici bayraklarını engelle
        // "Shift+A" fails here while "Ctrl+A" passes.
        return (mods & (MOD_ALT | MOD_CONTROL | MOD_WIN)) != 0; // yalnızca Shift ile düz tuş olamaz
    }

    /// <summary>
    /// Builds display text rather than stored text: friendly key names and spaces around "+", so
    /// Keys.Space with Win+Alt gives "Win + Alt + Boşluk", which TryParse cannot read back.
    /// </summary>
    public static string Format(uint mods, Keys key)
    {
        var list = new List<string>();
        if ((mods & MOD_WIN) != 0) list.Add("Win");
        if ((mods & MOD_CONTROL) != 0) list.Add("Ctrl");
        if ((mods & MOD_ALT) != 0) list.Add("Alt");
        if ((mods & MOD_SHIFT) != 0) list.Add("Shift");
        list.Add(KeyName(key));
        return string.Join(" + ", list);
    }

    public static string KeyName(Keys key)
    {
        // Keys.D7 gives '0' + 7, which is "7"; Keys.NumPad7 gives "Num 7".
        if (key >= Keys.D0 && key <= Keys.D9) return ((char)('0' + (key - Keys.D0))).ToString();
        if (key >= Keys.NumPad0 && key <= Keys.NumPad9) return "Num " + (key - Keys.NumPad0);
        if (key >= Keys.A && key <= Keys.Z) return key.ToString();
        if (key >= Keys.F1 && key <= Keys.F24) return key.ToString();
        switch (key)
        {
            case Keys.PrintScreen: return "Print Screen";
            case Keys.Space: return "Boşluk";
            case Keys.Insert: return "Insert";
            case Keys.Delete: return "Delete";
            case Keys.Home: return "Home";
            case Keys.End: return "End";
            case Keys.PageUp: return "Page Up";
            case Keys.PageDown: return "Page Down";
            case Keys.Pause: return "Pause";
            case Keys.Up: return "Yukarı";
            case Keys.Down: return "Aşağı";
            case Keys.Left: return "Sol";
            case Keys.Right: return "Sağ";
        }
        // MapVirtualKey tuşun etkin klavye düzenindeki üretilen karakteri döndürür (TR/DE/US fark etmez)
        try
        {
            // The mask removes the high bits of the result, where MAPVK_VK_TO_CHAR marks dead
            // keys; results up to 32, meaning no character, control characters or space, fall
            // through to the enum name.
            var c = MapVirtualKey((uint)key, 2 /*MAPVK_VK_TO_CHAR*/) & 0x7FFF;
            if (c > 32) return char.ToUpper((char)c).ToString();
        }
        catch { }
        return key.ToString();
    }

    /// <summary>Geçerli (mod+tuş) değer: geçerli bir kullanıcı ataması varsa o, yoksa varsayılan.</summary>
    public static (uint mods, Keys key) Effective(Def d, AppPrefs p)
    {
        // The lookup key is the Id name, for example "Clipboard"; an override text that does not
        // parse falls back to the default without any notice.
        if (d.Customizable && p.HotkeyOverrides.TryGetValue(d.Id.ToString(), out var overrideText) && TryParse(overrideText, out var m, out var k))
            return (m, k);
        return (d.Mods, d.Key);
    }

    public static string TextFor(Def d, AppPrefs p)
    {
        var (m, k) = Effective(d, p);
        // An override equal to the default combination still shows the hand-written KeysText, such
        // as "Win + Alt + V".
        return (m == d.Mods && k == d.Key) ? d.KeysText : Format(m, k);
    }

    /// <summary>
    /// Ids missing from this map are never registered, and their messages go to base.WndProc.
    /// </summary>
    readonly Dictionary<Id, Action> _actions;
    /// <summary>
    /// Holds exactly the ids that UnregisterAll must release.
    /// </summary>
    readonly HashSet<Id> _registered = new();
    /// <summary>Sistemin (başka bir uygulama zaten kaydetmiş olduğu için) kaydetmediği kısayollar.</summary>
    public List<Def> Failed { get; } = new();

    public GlobalHotkeys(Dictionary<Id, Action> actions)
    {
        _actions = actions;
        // RegisterHotKey needs this handle, so the window must exist before Apply is called.
        CreateHandle(new CreateParams { Caption = "" });
        Instance = this;
    }

    /// <summary>Açık ve eylemi tanımlı tüm kısayolları yeniden kaydeder; kaydedilemeyenleri döndürür.</summary>
    public List<Def> Apply()
    {
        // Clears the old combinations first, so a changed override does not leave the previous
        // keys active next to the new ones.
        UnregisterAll();
        Failed.Clear();
        // Reading from disk each time picks up changes that other code has saved.
        var p = AppPrefs.Load();
        foreach (var d in All)
        {
            if (!d.IsOn(p)) continue;
            if (!_actions.ContainsKey(d.Id)) continue;
            var (m, k) = Effective(d, p);
            bool ok;
            // Where user32 is missing the call throws; the hotkey then counts as failed.
            try { ok = RegisterHotKey(Handle, (int)d.Id, m | MOD_NOREPEAT, (uint)k); } catch { ok = false; }
            if (ok)
                _registered.Add(d.Id);
            else
                Failed.Add(d);
        }
        // This is the same list object as Failed, and the next Apply clears it.
        return Failed;
    }

    public bool IsRegistered(Id id) => _registered.Contains(id);

    /// <summary>Tüm kısayolların kaydını geçici olarak kaldırır (Apply() ile geri gelir).</summary>
    public void Suspend() => UnregisterAll();

    // Print Screen'in Snipping Tool'u açmaması için bu anahtardaki değer 0'a çekilir.
    const string KeyboardKey = @"Control Panel\Keyboard";
    const string SnippingValue = "PrintScreenKeyForSnippingEnabled";

    /// <summary>useWelmetia ise önceki değeri saklayıp 0 yazar; değilse saklanan değeri geri yükler.</summary>
    public static void ApplyPrintScreenSetting(AppPrefs p, bool useWelmetia)
    {
        try
        {
            // CreateSubKey opens the key, creating it if absent, with write access.
            using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(KeyboardKey, true);
            if (k == null) return;
            if (useWelmetia)
            {
                // Yalnızca henüz saklanmış bir değer yoksa önceki değeri sakla
                if (p.PrevSnippingKeySetting < 0) p.PrevSnippingKeySetting = k.GetValue(SnippingValue) is int v ? v : 2; // değer yoksa 2
                k.SetValue(SnippingValue, 0, Microsoft.Win32.RegistryValueKind.DWord);
            }
            else if (p.PrevSnippingKeySetting >= 0)
            {
                // 2: başlangıçta değer yoktu, silinerek geri alınır
                if (p.PrevSnippingKeySetting == 2) k.DeleteValue(SnippingValue, false);
                else k.SetValue(SnippingValue, p.PrevSnippingKeySetting, Microsoft.Win32.RegistryValueKind.DWord);
                // Resetting to -1 lets the next enable capture a fresh value; callers must Save p
                // for this to persist.
                p.PrevSnippingKeySetting = -1;
            }
        }
        catch
        {
        }
    }

    /// <summary>Açılışta, Print Screen seçeneği açıksa kayıt defteri ayarını uygular.</summary>
    public static void ApplyPrintScreenOnStartup()
    {
        // Runs only when the option is on, so a disabled option leaves the registry as it is.
        var p = AppPrefs.Load();
        if (!p.HotkeyPrintScreen) return;
        ApplyPrintScreenSetting(p, true);
        // Saves the captured previous value without raising AppPrefs.Changed.
        p.Save(notify: false);
    }

    /// <summary>Saklanmış bir değer varsa Print Screen ayarını eski haline getirir.</summary>
    public static void RestorePrintScreenSetting()
    {
        var p = AppPrefs.Load();
        // With nothing captured, the registry is left untouched and nothing is saved.
        if (p.PrevSnippingKeySetting < 0) return;
        ApplyPrintScreenSetting(p, false);
        p.Save(notify: false);
    }

    void UnregisterAll()
    {
        // Return values are ignored; the set is emptied whether or not each call succeeded.
        foreach (var id in _registered) UnregisterHotKey(Handle, (int)id);
        _registered.Clear();
    }

    const int WM_HOTKEY = 0x0312;

    protected override void WndProc(ref Message m)
    {
        // WParam carries the id given to RegisterHotKey, which is cast back to Id to find the
        // action.
        if (m.Msg == WM_HOTKEY && _actions.TryGetValue((Id)(int)m.WParam, out var act))
        {
            // An exception from an action is shown in a message box so that it does not escape the
            // window procedure.
            try { act(); }
            catch (Exception ex) { MessageBox.Show("Kısayol çalıştırılamadı: " + ex.Message, "Welmetia"); }
            return;
        }
        base.WndProc(ref m);
    }

    public void Dispose()
    {
        // After DestroyHandle the handle is zero, so a repeated Dispose skips unregistering.
        // Mono's X11 driver takes every window it destroys for a control and throws for this one.
        if (Handle != IntPtr.Zero) { UnregisterAll(); try { DestroyHandle(); } catch (InvalidCastException) { } }
        // Checking the identity keeps a newer instance registered as Instance when an older one is
        // disposed.
        if (Instance == this) Instance = null;
    }
}
