using System;

namespace Welmetia;

/// <summary>
/// Röle kontrol zarfı: tür (T) ve metin yükü (M).
/// </summary>
public record RelayMsg(string T, string M = "");

/// <summary>
/// Pano taşıma düzeni: ilk bayt tür + yük.
/// Metin == UTF-8 bayt'ları. Görsel == PNG bayt'ları. Saf serileştirme.
/// </summary>
public static class ClipboardWire
{
    public const byte KindText = 0;
    public const byte KindImage = 1;

    /// <summary>
    /// An empty string packs to the single byte KindText.
    /// </summary>
    public static byte[] PackText(string text)
    {
        byte[] body = System.Text.Encoding.UTF8.GetBytes(text);
        var p = new byte[body.Length + 1];
        p[0] = KindText;
        body.CopyTo(p, 1);
        return p;
    }

    public static byte[] PackImage(byte[] png)
    {
        var p = new byte[png.Length + 1];
        p[0] = KindImage;
        png.CopyTo(p, 1);
        return p;
    }

    /// <summary>
    /// Only an empty payload gives null. The kind byte is not checked. The range copies the body,
    /// which is empty for a 1-byte payload.
    /// </summary>
    public static (byte kind, byte[] data)? Unpack(byte[] payload)
    {
        if (payload.Length == 0) return null;
        return (payload[0], payload.AsSpan(1).ToArray());
    }
}
