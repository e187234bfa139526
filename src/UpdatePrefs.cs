using System.IO;

namespace Welmetia;

/// <summary>Kullanıcının "Ayarlar → Güncellemeler" seçimleri. Bu dosya yalnız DAVRANIŞI değiştirir:
/// hiçbir zaman bir indirmeyi/kurulmayı atlatmaz veya zayıflatmaz (güvenlik imza+hash+HTTPS'tedir).</summary>
public sealed class UpdatePrefs
{
    /// <summary>
    /// Per-user roaming AppData, so each Windows user keeps separate choices.
    /// </summary>
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Welmetia", "update.json");

    /// <summary>Açılışta otomatik denetleme. Varsayılan AÇIK; kapalıysa
    /// yalnız "Güncellemeleri denetle" elle tıklaması denetler.</summary>
    public bool AutoCheck { get; set; } = true;

    /// <summary>Sessizce atlanan TEK sürüm ("4.2.1"). Boş = hiçbiri atlanmaz. Daha YENİ bir
    /// sürüm gelince o sürüm (Updater.CheckAsync daha büyük sürüm bulur) duyurulur.</summary>
    public string SkippedVersion { get; set; } = "";

    /// <summary>
    /// A null result falls back to defaults: automatic checks on, nothing skipped.
    /// </summary>
    public static UpdatePrefs Load() =>
        AtomicFile.LoadJson<UpdatePrefs>(FilePath) ?? new UpdatePrefs();

    public void Save()
    {
        try
        {
            // Writing goes through AtomicFile so a failed save does not touch the previous file.
            AtomicFile.WriteAllText(FilePath,
                System.Text.Json.JsonSerializer.Serialize(this, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }
        catch { /* tercih kaydedilemezse bir sonraki açılışta varsayılana döner — zararsız */ }
    }
}
