// Stand-in for the Windows Runtime types Windows.Data.Pdf.PdfDocument, PdfPage and
// PdfPageRenderOptions; pdfinfo checks the file and counts its pages, pdftoppm renders them
// (poppler-utils).
using System.Text;
using System.Text.RegularExpressions;
using Windows.Storage;
using Windows.Storage.Streams;
using WinRT;

namespace Windows.Data.Pdf;

public sealed class PdfDocument
{
    private readonly string _path;
    // pdfinfo/pdftoppm arguments for the password, tried as owner and as user password.
    private readonly string[] _passwordArgs;

    private PdfDocument(string path, string[] passwordArgs, uint pageCount)
    {
        _path = path; _passwordArgs = passwordArgs; PageCount = pageCount;
    }

    public uint PageCount { get; }

    public static Task<PdfDocument> LoadFromFileAsync(IStorageFile file) => LoadFromFileAsync(file, "");

    // A wrong password or a file that is not a PDF throws with pdfinfo's message.
    public static async Task<PdfDocument> LoadFromFileAsync(IStorageFile file, string password)
    {
        var path = ((StorageFile)file).Path;
        string[] pw = password.Length > 0 ? ["-opw", password, "-upw", password] : [];
        var info = Encoding.UTF8.GetString(await Tool.RunAsync("pdfinfo", null, [.. pw, path]));
        var pages = Regex.Match(info, @"^Pages:\s*(\d+)", RegexOptions.Multiline);
        return new PdfDocument(path, pw, pages.Success ? uint.Parse(pages.Groups[1].Value) : 0);
    }

    public PdfPage GetPage(uint pageIndex)
        => pageIndex < PageCount ? new PdfPage(_path, _passwordArgs, pageIndex + 1) : throw new ArgumentOutOfRangeException(nameof(pageIndex));
}

public sealed class PdfPageRenderOptions
{
    public uint DestinationWidth { get; set; }
}

public sealed class PdfPage : IDisposable
{
    private readonly string _path;
    private readonly string[] _passwordArgs;
    private readonly string _number;

    internal PdfPage(string path, string[] passwordArgs, uint number)
    {
        _path = path; _passwordArgs = passwordArgs; _number = number.ToString();
    }

    // Writes the page as PNG at the stream's position; the height follows the page's proportions.
    public async Task RenderToStreamAsync(IRandomAccessStream outputStream, PdfPageRenderOptions options)
    {
        var png = await Tool.RunAsync("pdftoppm", null, ["-png", "-f", _number, "-l", _number,
            "-scale-to-x", options.DestinationWidth.ToString(), "-scale-to-y", "-1", "-singlefile", .. _passwordArgs, _path]);
        await outputStream.AsStream().WriteAsync(png, 0, png.Length);
    }

    public void Dispose() { }
}
