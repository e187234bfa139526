// Stand-in for the Windows Runtime type Windows.Globalization.Language; it carries the tesseract
// language code (tur, eng, …) that the OCR stand-in hands to tesseract.
namespace Windows.Globalization;

public sealed class Language
{
    internal readonly string Code;

    // Accepts a BCP-47 tag (tr-TR, tr, en-US, en) or a tesseract code.
    public Language(string languageTag)
    {
        var primary = languageTag.Split('-')[0].ToLowerInvariant();
        Code = primary == "tr" ? "tur" : primary == "en" ? "eng" : languageTag;
    }

    public string LanguageTag => Code switch { "tur" => "tr-TR", "eng" => "en-US", _ => Code };
    public string NativeName => Code switch { "tur" => "Türkçe", "eng" => "English", _ => Code };
}
