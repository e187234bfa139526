// Stand-in for the Windows Runtime types Windows.Media.Ocr.OcrEngine, OcrResult, OcrLine and OcrWord;
// recognition is handed to tesseract (tesseract-ocr, tesseract-ocr-tur).
using System.Drawing.Imaging;
using System.Globalization;
using System.Text;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using WinRT;

namespace Windows.Media.Ocr;

public sealed class OcrEngine
{
    private OcrEngine(Language language) => RecognizerLanguage = language;

    public Language RecognizerLanguage { get; }

    public static uint MaxImageDimension => 10000;

    // The languages tesseract has data for, without its orientation model osd; empty without tesseract.
    public static IReadOnlyList<Language> AvailableRecognizerLanguages
    {
        get
        {
            try
            {
                var text = Encoding.UTF8.GetString(Tool.RunAsync("tesseract", null, "--list-langs").GetAwaiter().GetResult());
                return text.Split('\n').Skip(1).Select(l => l.Trim()).Where(l => l.Length > 0 && l != "osd")
                    .Select(l => new Language(l)).ToList();
            }
            catch { return []; }
        }
    }

    public static OcrEngine? TryCreateFromLanguage(Language language)
        => AvailableRecognizerLanguages.Any(l => l.Code == language.Code) ? new OcrEngine(language) : null;

    public static OcrEngine? TryCreateFromUserProfileLanguages()
    {
        var langs = AvailableRecognizerLanguages;
        var own = new Language(CultureInfo.CurrentUICulture.Name);
        return langs.Any(l => l.Code == own.Code) ? new OcrEngine(own) : langs.Count > 0 ? new OcrEngine(langs[0]) : null;
    }

    // Feeds the bitmap to tesseract as PNG and reads its TSV: level-5 rows are words, grouped into
    // lines by block, paragraph and line number.
    public async Task<OcrResult> RecognizeAsync(SoftwareBitmap bitmap)
    {
        using var png = new MemoryStream();
        bitmap.Bitmap.Save(png, ImageFormat.Png);
        var tsv = await Tool.RunAsync("tesseract", png.ToArray(), "stdin", "stdout", "-l", RecognizerLanguage.Code, "tsv");
        var lines = new List<OcrLine>();
        List<OcrWord>? words = null;
        string? key = null;
        foreach (var row in Encoding.UTF8.GetString(tsv).Split('\n'))
        {
            var c = row.TrimEnd('\r').Split('\t');
            if (c.Length < 12 || c[0] != "5" || string.IsNullOrWhiteSpace(c[11])) continue;
            var lineKey = $"{c[2]}.{c[3]}.{c[4]}";
            if (lineKey != key) { key = lineKey; lines.Add(new OcrLine(words = [])); }
            words!.Add(new OcrWord(c[11], new Rect(int.Parse(c[6]), int.Parse(c[7]), int.Parse(c[8]), int.Parse(c[9]))));
        }
        return new OcrResult(lines);
    }
}

public sealed class OcrResult
{
    internal OcrResult(IReadOnlyList<OcrLine> lines) => Lines = lines;
    public IReadOnlyList<OcrLine> Lines { get; }
    // tesseract's TSV gives no skew angle.
    public double? TextAngle => null;
}

public sealed class OcrLine
{
    internal OcrLine(IReadOnlyList<OcrWord> words) => Words = words;
    public IReadOnlyList<OcrWord> Words { get; }
    public string Text => string.Join(" ", Words.Select(w => w.Text));
}

public sealed class OcrWord
{
    internal OcrWord(string text, Rect boundingRect) { Text = text; BoundingRect = boundingRect; }
    public string Text { get; }
    public Rect BoundingRect { get; }
}
