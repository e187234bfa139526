using System.Text.Json;

namespace Welmetia;

/// <summary>
/// Ortak JSON yardımcıları. Web profili sabittir (camel case, büyük/küçük
/// harf duyarsız okuma).
/// </summary>
public static class Json
{
    public static readonly JsonSerializerOptions Opts = new(JsonSerializerDefaults.Web);

    public static byte[] ToBytes<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value, Opts);

    /// <summary>
    /// Any parse or type error gives default, which looks the same as a JSON null.
    /// </summary>
    public static T? From<T>(byte[] data)
    {
        try { return JsonSerializer.Deserialize<T>(data, Opts); }
        catch { return default; }
    }

    public static T? From<T>(string text)
    {
        try { return JsonSerializer.Deserialize<T>(text, Opts); }
        catch { return default; }
    }
}
