using System;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Welmetia;

/// <summary>
/// Dosyayı önce temp'e yazar, flush eder, sonra hedefle aynı dizinde
/// File.Replace(temp,hedef,yedek) ile değiştirir; böylece kısmi yazım kaynaklı
/// yarım/bozuk dosyayla baş başa kalınmaz.
/// </summary>
public static class AtomicFile
{
    /// <summary>Temp dosyaya yazar; hedef varsa yedeğini (path + ".bak") alarak atomik
    /// değiştirme yapar, yoksa Move ile taşır.</summary>
    public static void WriteAllText(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
        using (var sw = new StreamWriter(fs, new UTF8Encoding(false)))
        {
            sw.Write(text);
            sw.Flush();
            // Flush(true) pushes the bytes to disk before the swap, so the file that replaces the
            // target is complete.
            fs.Flush(true);
        }
        // File.Replace needs an existing destination, so the first write is a plain move.
        if (!File.Exists(path)) { File.Move(tmp, path); return; }
        try
        {
            File.Replace(tmp, path, path + ".bak", ignoreMetadataErrors: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            // File.Replace başarısız olursa (izin/AV vb) eski dosya bozulmadan kalır;
            // bu durumda yedek alıp tam temp dosyayı düz taşımayı deneriz.
            try { File.Copy(path, path + ".bak", overwrite: true); } catch { }
            // If this move throws, the exception reaches the caller and the .tmp file stays
            // behind.
            File.Move(tmp, path, overwrite: true);
        }
    }

    /// <summary>Ana dosya okunamazsa/bozuksa path + ".bak" dosyasını dener.</summary>
    public static T? LoadJson<T>(string path) where T : class
    {
        // The main file is tried first, then the backup. Any read or parse error moves on to the
        // next candidate.
        foreach (var candidate in new[] { path, path + ".bak" })
        {
            try
            {
                if (File.Exists(candidate))
                {
                    var t = JsonSerializer.Deserialize<T>(File.ReadAllText(candidate));
                    if (t != null) return t;
                }
            }
            catch { }
        }
        // Null when neither file exists or both fail to load.
        return null;
    }
}
