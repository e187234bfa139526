using System.Runtime.InteropServices;

namespace Welmetia;

/// <summary>
/// Pano erişimi: başka bir süreç panoyu tutarken oluşan hatayı kısa aralıklarla yeniden dener ve
/// hata metnine çevirir. Hiçbiri hata fırlatmaz.
/// </summary>
internal static class ClipboardSafe
{
    public static bool TrySetText(string text, out string? error) =>
        Try(() => Clipboard.SetText(text), out error);

    /// <summary>Eşzamanlı kopyalar: çağıran bitmap'i hemen sonra atabilir.</summary>
    public static bool TrySetImage(Bitmap img, out string? error)
    {
        var copy = new Bitmap(img);
        var ok = Try(() => Clipboard.SetImage(copy), out error);
        // Pano Geçmişi programın kendi kopyaladığı resmi de alır (Mono panodan resim okuyamaz).
        if (ok) ClipboardHistoryStore.NoteImage(copy);
        return ok;
    }

    /// <summary>Panodaki metin; metin yoksa boş, okunamazsa null.</summary>
    public static string? TryGetText(out string? error)
    {
        string? result = null;
        Try(() => result = Clipboard.GetText(), out error);
        return result;
    }

    public static bool TryClear(out string? error) => Try(Clipboard.Clear, out error);

    /// <summary>Yeni bir bitmap (çağıran sahiplenir); resim yoksa null ve hata null.</summary>
    public static Bitmap? TryGetImage(out string? error)
    {
        Bitmap? result = null;
        Try(() =>
        {
            using var img = Clipboard.GetImage();
            result = img == null ? null : new Bitmap(img);
        }, out error);
        return result;
    }

    private static bool Try(Action action, out string? error)
    {
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                action();
                error = null;
                return true;
            }
            catch (ExternalException) when (attempt < 4)
            {
                Thread.Sleep(50);
            }
            catch (Exception ex)
            {
                error = ex is ExternalException ? "Pano başka bir program tarafından kullanılıyor." : ex.Message;
                return false;
            }
        }
    }
}
