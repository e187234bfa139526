using System.IO;
using System.Security.Cryptography;

namespace Welmetia;

/// <summary>
/// Yerel panoyu arayüz iş parçacığında yoklar; yeni metin ya da resim olunca bildirir. Son gönderilen
/// ya da karşıdan uygulanan içerik geri gönderilmez.
/// </summary>
internal sealed class ClipboardSync : IDisposable
{
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 500 };
    private string? _lastText;
    private string? _lastImageHash;
    private bool _primed;

    public event Action<string>? TextChanged;
    public event Action<byte[]>? ImageChanged;

    public ClipboardSync()
    {
        PollNow();   // records what is there now; only later changes are sent
        _timer.Tick += (_, _) => PollNow();
        _timer.Start();
    }

    /// <summary>Reads the clipboard now and reports new content.</summary>
    public void PollNow()
    {
        try
        {
            if (Clipboard.ContainsText())
            {
                string text = Clipboard.GetText();
                if (text == _lastText) return;
                _lastText = text;
                _lastImageHash = null;
                if (_primed) TextChanged?.Invoke(text);
            }
            else if (Clipboard.ContainsImage() && ClipboardSafe.TryGetImage(out _) is { } img)
            {
                using (img)
                {
                    string hash = Hash(img);
                    if (hash == _lastImageHash) return;
                    _lastImageHash = hash;
                    _lastText = null;
                    if (!_primed) return;
                    using var ms = new MemoryStream();
                    img.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    ImageChanged?.Invoke(ms.ToArray());
                }
            }
        }
        catch { /* pano meşgul: sonraki yoklamada yeniden denenir */ }
        finally { _primed = true; }
    }

    /// <summary>Forgets what was last seen, so the next poll sends the clipboard even if unchanged.</summary>
    public void ResetLast()
    {
        _lastText = null;
        _lastImageHash = null;
    }

    public void ApplyRemoteText(string text)
    {
        _lastText = text;
        _lastImageHash = null;
        ClipboardSafe.TrySetText(text, out _);
    }

    public void ApplyRemoteImage(byte[] png)
    {
        try
        {
            using var ms = new MemoryStream(png);
            using var img = new Bitmap(ms);
            _lastImageHash = Hash(img);
            _lastText = null;
            ClipboardSafe.TrySetImage(img, out _);
        }
        catch { /* bozuk resim: yok sayılır */ }
    }

    /// <summary>Hash of the pixels, so an image that went through the clipboard still matches.</summary>
    private static string Hash(Bitmap img)
    {
        var rect = new Rectangle(Point.Empty, img.Size);
        var data = img.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            var bytes = new byte[data.Stride * data.Height];
            System.Runtime.InteropServices.Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
            return img.Width + "x" + img.Height + ":" + Convert.ToBase64String(SHA256.HashData(bytes));
        }
        finally { img.UnlockBits(data); }
    }

    public void Dispose()
    {
        _timer.Stop();
        _timer.Dispose();
    }
}
