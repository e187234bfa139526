// Stand-in for the Windows Runtime types Windows.Graphics.Imaging.BitmapDecoder, SoftwareBitmap,
// BitmapPixelFormat and BitmapAlphaMode; decoding is done by System.Drawing.
using System.Drawing;
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging;

public enum BitmapPixelFormat { Bgra8 = 87 }

public enum BitmapAlphaMode { Premultiplied = 0 }

public sealed class BitmapDecoder
{
    private readonly Bitmap _bitmap;
    private BitmapDecoder(Bitmap bitmap) => _bitmap = bitmap;

    public static Task<BitmapDecoder> CreateAsync(IRandomAccessStream stream)
    {
        using var image = Image.FromStream(stream.AsStream());
        return Task.FromResult(new BitmapDecoder(new Bitmap(image)));
    }

    // The image is always held as 32-bit ARGB; the requested format and alpha mode are not applied.
    public Task<SoftwareBitmap> GetSoftwareBitmapAsync(BitmapPixelFormat format, BitmapAlphaMode alpha)
        => Task.FromResult(new SoftwareBitmap(new Bitmap(_bitmap)));
}

public sealed class SoftwareBitmap : IDisposable
{
    internal readonly Bitmap Bitmap;
    internal SoftwareBitmap(Bitmap bitmap) => Bitmap = bitmap;
    public void Dispose() => Bitmap.Dispose();
}
