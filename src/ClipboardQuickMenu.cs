using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Welmetia;

/// <summary>
/// Pano hızlı menüsü (Win+Alt+V, tepsi): imlecin yanında son pano öğeleri, sabitlenenler önce.
/// Seçilen öğe panoya konur; hatırlanan pencere öne getirilip Ctrl+V ile oraya yapıştırılır.
/// </summary>
internal static class ClipboardQuickMenu
{
    private const int MaxItems = 15;
    private static IntPtr _target;
    private static ContextMenuStrip? _menu;

    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hwnd);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);

    /// <summary>Öndeki pencereyi yapıştırma hedefi olarak hatırlar; Welmetia'nın kendi pencereleri (tepsi menüsü) hedef olmaz.</summary>
    public static void RememberForeground()
    {
        try
        {
            var hwnd = GetForegroundWindow();
            GetWindowThreadProcessId(hwnd, out var pid);
            if (hwnd != IntPtr.Zero && pid != Process.GetCurrentProcess().Id) _target = hwnd;
        }
        catch
        {
            // Mono: user32 yok; yapıştırma adımı atlanır, seçilen öğe yine panoya konur.
        }
    }

    public static void ShowAtCursor()
    {
        try
        {
            RememberForeground();
            _menu?.Dispose();
            _menu = new ContextMenuStrip { Renderer = new DarkMenuRenderer() };
            var entries = ClipboardHistoryStore.Entries;
            foreach (var entry in entries.Where(ClipboardHistoryStore.IsPinned).Concat(entries.Where(e => !ClipboardHistoryStore.IsPinned(e))).Take(MaxItems))
            {
                var text = entry.Preview.Replace("\r", " ").Replace("\n", " ").Replace("\t", " ").Replace("&", "&&");
                var item = new ToolStripMenuItem(text.Length > 60 ? text[..60] + "…" : text, entry.Thumb);
                item.Click += (_, _) => Choose(entry);
                _menu.Items.Add(item);
            }
            if (_menu.Items.Count == 0) _menu.Items.Add(new ToolStripMenuItem("Pano geçmişi boş") { Enabled = false });
            _menu.Show(Cursor.Position);
        }
        catch (Exception ex) { ErrorLog.Write(ex, "pano hızlı menüsü"); }
    }

    private static async void Choose(ClipboardHistoryEntry entry)
    {
        if (!ClipboardHistoryStore.ApplyToClipboard(entry) || _target == IntPtr.Zero) return;
        try
        {
            if (!SetForegroundWindow(_target)) return;
            // Menü kapanıp hedef pencere odağı alsın; SendKeys Ctrl+V'yi SendInput ile gönderir.
            await Task.Delay(80);
            SendKeys.SendWait("^v");
        }
        catch (Exception ex) { ErrorLog.Write(ex, "pano hızlı menüsü: yapıştırma"); }
    }
}
