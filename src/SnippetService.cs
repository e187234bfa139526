using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Welmetia;

/// <summary>
/// Metin kısayolları servisi: düşük seviyeli klavye kancası son yazılan karakterleri (en çok 30,
/// yalnızca bellekte) tutar; bunlar etkin bir kısayolla bitince kısayol Backspace ile silinir ve
/// yerine metin Unicode olarak yazılır. Eşleştirme ve yazılacakların kurulması Typed'dadır; yalnızca
/// kanca ve SendInput Windows çağrısıdır.
/// </summary>
internal static class SnippetService
{
    private const int WH_KEYBOARD_LL = 13, WM_KEYDOWN = 0x100, WM_SYSKEYDOWN = 0x104, LLKHF_INJECTED = 0x10;
    private const ushort VK_BACK = 0x08, VK_RETURN = 0x0D, VK_LEFT = 0x25;
    private const uint KEYEVENTF_KEYUP = 2, KEYEVENTF_UNICODE = 4;
    private const int MaxTyped = 30;
    private static readonly CultureInfo Tr = new("tr-TR");
    private static readonly Regex Placeholder = new(@"\{(tarih|saat|gün|pano|imleç)\}");
    private static readonly StringBuilder _typed = new();
    private static List<Snippet> _items = new();
    private static IntPtr _hook;
    /// <summary>Kanca bu temsilciyi çağırır; çöp toplayıcı toplamasın diye alanda tutulur.</summary>
    private static HookProc? _proc;

    private static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Welmetia", "snippets.json");

    public static bool Enabled { get; private set; } = true;
    public static bool HookActive => _hook != IntPtr.Zero;
    public static string? LastSaveError { get; private set; }
    public static IEnumerable<Snippet> Items => _items;
    public static event Action? Changed;

    /// <summary>Kayıtlı kısayolları okur ve klavye kancasını kurar; kurulamazsa hata kaydına yazar, HookActive false kalır.</summary>
    public static void Start()
    {
        var file = AtomicFile.LoadJson<SnippetFile>(FilePath) ?? new SnippetFile();
        _items = file.Items ?? new();
        Enabled = file.Enabled;
        if (_hook == IntPtr.Zero)
        {
            try
            {
                _proc = HookCallback;
                _hook = SetWindowsHookEx(WH_KEYBOARD_LL, _proc, GetModuleHandle(null), 0);
                if (_hook == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            catch (Exception ex) { ErrorLog.Write(ex, "metin kısayolları: klavye izleme başlatılamadı"); }
        }
        Changed?.Invoke();
    }

    public static void Stop()
    {
        if (_hook == IntPtr.Zero) return;
        try { UnhookWindowsHookEx(_hook); } catch { }
        _hook = IntPtr.Zero;
        _typed.Clear();
    }

    public static void SetEnabled(bool enabled)
    {
        Enabled = enabled;
        _typed.Clear();
        Write();
        Changed?.Invoke();
    }

    /// <summary>Liste dosyaya yazılamasa da bellekte değişir; hata LastSaveError'da.</summary>
    public static void Save(List<Snippet> items)
    {
        _items = new List<Snippet>(items);
        Write();
        Changed?.Invoke();
    }

    public static bool IsValidTrigger(string trigger)
    {
        var t = (trigger ?? "").Trim();
        return t.Length is >= 2 and <= 30 && !t.Any(char.IsWhiteSpace);
    }

    private static void Write()
    {
        try
        {
            AtomicFile.WriteAllText(FilePath, JsonSerializer.Serialize(new SnippetFile { Enabled = Enabled, Items = _items }, new JsonSerializerOptions { WriteIndented = true }));
            LastSaveError = null;
        }
        catch (Exception ex)
        {
            LastSaveError = ex.Message;
            ErrorLog.Write(ex, "metin kısayolları kaydedilemedi");
        }
    }

    /// <summary>
    /// Kancanın yazdığı her karakter: tampona eklenir; tampon etkin bir kısayolla bitiyorsa
    /// gönderilecek tuşlar döner (Keys: '\b' Backspace, '\n' Enter, gerisi karakter; Left: sonra
    /// basılacak Sol ok sayısı). Aynı anda iki kısayol uyarsa uzun olanı seçilir; kısa olan, uzunu
    /// yazılırken zaten önce açılır.
    /// </summary>
    internal static (string Keys, int Left)? Typed(char c)
    {
        if (!Enabled || FocusIsExcluded())
        {
            _typed.Clear();
            return null;
        }
        _typed.Append(c);
        if (_typed.Length > MaxTyped) _typed.Remove(0, _typed.Length - MaxTyped);
        var typed = _typed.ToString();
        // Türkçe büyük/küçük harf: İ/i ve I/ı (ToLower, Mono'nun karşılaştırmasından farklı olarak bunu her yerde doğru yapar).
        var match = _items.Where(s => s.Enabled && s.Text.Length > 0 && IsValidTrigger(s.Trigger) &&
                                      (s.CaseSensitive ? typed.EndsWith(s.Trigger, StringComparison.Ordinal)
                                                       : typed.ToLower(Tr).EndsWith(s.Trigger.ToLower(Tr), StringComparison.Ordinal)))
            .OrderByDescending(s => s.Trigger.Length).FirstOrDefault();
        if (match == null) return null;
        _typed.Clear();
        return Expand(match);
    }

    /// <summary>Welmetia'nın kendi düzenleme alanlarında (Tag "welmetia-no-snippet") hiçbir kısayol açılmaz.</summary>
    private static bool FocusIsExcluded()
    {
        // ContainsFocus: odak bu iş parçacığının bir penceresindeyse (Welmetia öndeyse).
        Control? c = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.ContainsFocus)?.ActiveControl;
        while (c is ContainerControl { ActiveControl: { } inner }) c = inner;
        return c?.Tag as string == "welmetia-no-snippet";
    }

    /// <summary>Kısayol uzunluğunca Backspace, sonra yer tutucuları doldurulmuş metin; {imleç}'ten sonrası kadar Sol ok.</summary>
    private static (string Keys, int Left) Expand(Snippet s)
    {
        var now = DateTime.Now;
        var text = s.Text.Replace("\r\n", "\n");
        var sb = new StringBuilder(new string('\b', s.Trigger.Length));
        int caret = -1, at = 0;
        foreach (Match m in Placeholder.Matches(text))
        {
            sb.Append(text, at, m.Index - at);
            at = m.Index + m.Length;
            switch (m.Groups[1].Value)
            {
                case "tarih": sb.Append(now.ToString("dd.MM.yyyy", Tr)); break;
                case "saat": sb.Append(now.ToString("HH:mm", Tr)); break;
                case "gün": sb.Append(Tr.DateTimeFormat.GetDayName(now.DayOfWeek)); break;
                case "pano": sb.Append((ClipboardSafe.TryGetText(out _) ?? "").Replace("\r\n", "\n")); break;
                default: if (caret < 0) caret = sb.Length; break;
            }
        }
        sb.Append(text, at, text.Length - at);
        return (sb.ToString(), caret < 0 ? 0 : sb.Length - caret);
    }

    // ----- Windows: klavye kancası ve SendInput ---------------------------------

    private static IntPtr HookCallback(int code, IntPtr wParam, IntPtr lParam)
    {
        try
        {
            if (code >= 0 && (wParam == (IntPtr)WM_KEYDOWN || wParam == (IntPtr)WM_SYSKEYDOWN))
            {
                var key = Marshal.PtrToStructure<KbdHook>(lParam);
                // Kendi gönderdiğimiz (enjekte) tuşlar izlenmez.
                if ((key.Flags & LLKHF_INJECTED) == 0) OnKey(key.Vk, key.Scan);
            }
        }
        catch (Exception ex) { ErrorLog.Write(ex, "metin kısayolları"); }
        return CallNextHookEx(_hook, code, wParam, lParam);
    }

    private static void OnKey(uint vk, uint scan)
    {
        if (vk == VK_BACK)
        {
            if (_typed.Length > 0) _typed.Length--;
            return;
        }
        // Shift, Ctrl, Alt ve Caps Lock tek başına tamponu bozmaz.
        if (vk is >= 0x10 and <= 0x14 or >= 0xA0 and <= 0xA5) return;
        var state = new byte[256];
        foreach (var m in new[] { 0x10, 0x11, 0x12 })
            if (GetAsyncKeyState(m) < 0) state[m] = 0x80;
        if ((GetKeyState(0x14) & 1) != 0) state[0x14] = 1;
        var buf = new StringBuilder(8);
        // 4: klavye durumunu (ölü tuşları) değiştirmeden çevirir.
        if (ToUnicode(vk, scan, state, buf, buf.Capacity, 4) != 1 || char.IsControl(buf[0]))
        {
            // Ok tuşları, Enter, kısayol birleşimleri: imleç yer değiştirmiş olabilir.
            _typed.Clear();
            return;
        }
        if (Typed(buf[0]) is not { } plan) return;
        // Tetikleyen tuş önce hedef programa ulaşsın; gönderim kancanın dışında yapılır.
        Task.Run(async () =>
        {
            await Task.Delay(30);
            Send(plan.Keys, plan.Left);
        });
    }

    private static void Send(string keys, int left)
    {
        try
        {
            var inputs = new List<Input>();
            foreach (var ch in keys) AddKey(inputs, ch == '\b' ? VK_BACK : ch == '\n' ? VK_RETURN : (ushort)0, ch);
            for (int i = 0; i < left; i++) AddKey(inputs, VK_LEFT, '\0');
            var array = inputs.ToArray();
            if (SendInput((uint)array.Length, array, Marshal.SizeOf<Input>()) != array.Length)
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        catch (Exception ex) { ErrorLog.Write(ex, "metin kısayolları: metin yazılamadı"); }
    }

    /// <summary>vk 0 ise karakter Unicode olarak (klavye düzeninden bağımsız) gönderilir.</summary>
    private static void AddKey(List<Input> inputs, ushort vk, char ch)
    {
        var flags = vk == 0 ? KEYEVENTF_UNICODE : 0;
        var scan = vk == 0 ? ch : '\0';
        inputs.Add(new Input { Type = 1, Key = new KeyInput { Vk = vk, Scan = scan, Flags = flags } });
        inputs.Add(new Input { Type = 1, Key = new KeyInput { Vk = vk, Scan = scan, Flags = flags | KEYEVENTF_KEYUP } });
    }

    private delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct KbdHook { public uint Vk, Scan, Flags, Time; public UIntPtr Extra; }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyInput { public ushort Vk, Scan; public uint Flags, Time; public IntPtr Extra; }

    /// <summary>INPUT: birleşim MOUSEINPUT boyutuna iki int ile tamamlanır (x86 28, x64 40 bayt).</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Input { public uint Type; public KeyInput Key; private int _pad1, _pad2; }

    [DllImport("user32.dll", SetLastError = true)] private static extern IntPtr SetWindowsHookEx(int idHook, HookProc fn, IntPtr hMod, uint threadId);
    [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(IntPtr hook);
    [DllImport("user32.dll")] private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr GetModuleHandle(string? name);
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vk);
    [DllImport("user32.dll")] private static extern short GetKeyState(int vk);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int ToUnicode(uint vk, uint scan, byte[] state, StringBuilder buf, int size, uint flags);
    [DllImport("user32.dll", SetLastError = true)] private static extern uint SendInput(uint count, Input[] inputs, int size);

    private sealed class SnippetFile
    {
        public bool Enabled { get; set; } = true;
        public List<Snippet>? Items { get; set; }
    }
}
