using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Welmetia;

/// <summary>Bir güncellemenin sunucudan gelen bilgisi (imzası/hash'i doğrulanmış halde).</summary>
public sealed record UpdateInfo(Version Version, string Url, string Sha256, string Notes, string Published);

/// <summary>
/// Güncelleme: denetim + akış hâlinde indirme.
/// Tüm güvenlik kararları imza, SHA-256 ve hedef alana dayanır.
/// </summary>
public static class Updater
{
    /// <summary>Güncelleme adresi — sabittir; ayar dosyasından veya registry'den okunmaz.</summary>
    public const string DefaultManifestUrl = "https://updates.example/indir/latest.json";

    /// <summary>İzin verilen TEK indirme sunucusu — imza/hash/HTTPS ile korunsa da
    /// indirme ve yönlendirme yüzeyi bu alanla sınırlı kalır: başka bir host'tan
    /// kurulum dosyası indirilemez.</summary>
    private const string ReleaseHost = "updates.example";

    private static string ManifestUrl => DefaultManifestUrl;

    /// <summary>Çalışan sürümün ekranda gösterilen hâli ("1.0.0").</summary>
    public static string CurrentVersionText =>
        $"{CurrentVersion.Major}.{CurrentVersion.Minor}.{CurrentVersion.Build}";

    /// <summary>Bu sürüm bilgisayarı yormamalı, ama iş yarıda kalırsa da sonsuz beklememeli:
    /// bağlantı kurma ayrı süreyle, indirme sırasında İKİ veri paketi arası da ayrı süreyle denetlenir.</summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(30);

    /// <summary>Çalışan sürüm — yalnız bu sürümden YÜKSEK bir sürüm teklif edilir.</summary>
    public static Version CurrentVersion { get; } = Normalize(
        Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0));

    // Tek istemci (HttpClient tekil).
    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        var h = new HttpClient(new HttpClientHandler());
        // The default 100-second whole-request limit would cut long downloads; each call sets its
        // own limits instead.
        h.Timeout = Timeout.InfiniteTimeSpan; // indirme kendi idle denetiminde
        h.DefaultRequestHeaders.UserAgent.ParseAdd("Welmetia/" + CurrentVersionText);
        return h;
    }

    private sealed class Manifest
    {
        [JsonPropertyName("version")] public string? Version { get; set; }
        [JsonPropertyName("url")] public string? Url { get; set; }
        [JsonPropertyName("sha256")] public string? Sha256 { get; set; }
        [JsonPropertyName("notes")] public string? Notes { get; set; }
        [JsonPropertyName("published")] public string? Published { get; set; }
    }

    /// <summary>"2.0" geçerli bir sürüm nesnesine çevrilir (Major.Minor.Build.Revision).</summary>
    private static Version Normalize(Version v) =>
        new(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));

    public static string VersionText(Version v) => $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}";

    /// <summary>
    /// Sunucudaki sürüm daha yeniyse bilgiyi döner; güncelse veya kendi sürümü daha
    /// yüksekse null. Şema, HTTPS, alan ve SHA-256 biçimi burada denetlenir.
    /// </summary>
    public static async Task<UpdateInfo?> CheckAsync(CancellationToken ct = default)
    {
        // Linked so both the caller's token and the 15-second cap stop the request. With
        // Http.Timeout infinite, this is the manifest's only overall limit.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Manifest kısa: "arka plan denetimi" sırasında donma olmasın.
        cts.CancelAfter(TimeSpan.FromSeconds(15));

        var manifestUri = new Uri(ManifestUrl);
        RequireSecure(manifestUri);

        using var resp = await Http.GetAsync(manifestUri, cts.Token);
        resp.EnsureSuccessStatusCode();
        var json = await resp.Content.ReadAsStringAsync(cts.Token);
        // A JSON body of "null" deserializes to null and is rejected here.
        var m = JsonSerializer.Deserialize<Manifest>(json) ?? throw new InvalidDataException("Sürüm dosyası okunamadı.");
        if (string.IsNullOrWhiteSpace(m.Version) || string.IsNullOrWhiteSpace(m.Url) ||
            string.IsNullOrWhiteSpace(m.Sha256))
            throw new InvalidDataException("Sürüm dosyasında eksik bilgi var.");

        if (!Version.TryParse(m.Version.Trim(), out var remoteVersion))
            throw new InvalidDataException("Sürüm numarası geçersiz: " + m.Version);

        var url = new Uri(manifestUri, m.Url.Trim()); // göreli yol da kabul; çözülmüş hâli denetlenir
        RequireSecure(url);
        if (!IsAllowedHost(url, manifestUri))
            throw new InvalidDataException("Güncelleme dosyası beklenmeyen bir sunucuda.");

        // Stored lowercase so the ordinal compare with the lowercased computed hash matches.
        var sha = m.Sha256.Trim().ToLowerInvariant();
        // 64 hex characters equal the 32 bytes of a SHA-256 digest.
        if (sha.Length != 64 || !sha.All(Uri.IsHexDigit))
            throw new InvalidDataException("Sürüm dosyasındaki SHA-256 değeri geçersiz.");

        remoteVersion = Normalize(remoteVersion);
        if (remoteVersion <= CurrentVersion) return null; // güncel veya daha yeni (dev)
        return new UpdateInfo(remoteVersion, url.ToString(), sha, m.Notes?.Trim() ?? "", m.Published?.Trim() ?? "");
    }

    /// <summary>
    /// Applied to the manifest URL, the resolved download URL and the final redirected URL.
    /// </summary>
    private static void RequireSecure(Uri uri)
    {
        bool debugLocal = false;
        if (uri.Scheme != Uri.UriSchemeHttps && !debugLocal)
            throw new InvalidDataException("Güncelleme adresi https:// ile başlamalı.");
    }

    /// <summary>İndirme hedefi yalnız ReleaseHost olabilir (manifest başka bir alana
    /// işaret edemez).</summary>
    private static bool IsAllowedHost(Uri uri, Uri manifestUri)
    {
        // Only the host is compared, case-insensitively; the scheme is checked separately by
        // RequireSecure.
        return string.Equals(uri.Host, ReleaseHost, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>İndirir + SHA-256 doğrular + imzayı denetler. Dönüş: doğrulanmış Setup yolu.
    /// progress: 0-100 yüzde (bilinmiyorsa hiç çağrılmaz). İndirme: akış + idle zaman aşımı.</summary>
    public static async Task<string> DownloadAsync(UpdateInfo info, IProgress<int>? progress, CancellationToken ct)
    {
        var dir = Path.Combine(Path.GetTempPath(), "WelmetiaGuncelleme");
        Directory.CreateDirectory(dir);
        // The version in the name is parsed back by CleanupOldInstallers.
        var path = Path.Combine(dir, "WelmetiaKur-" + VersionText(info.Version) + ".exe");

        // Dosya, hash ve imza doğrulanmadan indirilmiş kabul edilmez.
        var url = new Uri(info.Url); // manifest denetiminden: host zaten ReleaseHost'a uyuyor
        var expectedHost = url.Host;
        using var idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            // The first window covers connecting plus waiting for headers: 20 + 30 = 50
            // seconds.
            idle.CancelAfter(ConnectTimeout + IdleTimeout); // başlık bekleme + indirme sinyali, bağlı tek pencere
            using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, idle.Token);
            resp.EnsureSuccessStatusCode();

            // Son URL yalnız aynı güvenilen alanda kalırsa kabul edilir.
            var finalUri = resp.RequestMessage?.RequestUri;
            if (finalUri != null)
            {
                RequireSecure(finalUri);
                // HttpClient follows redirects and updates RequestMessage.RequestUri, so this
                // checks where the bytes actually came from.
                if (!string.Equals(finalUri.Host, expectedHost, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Güncelleme başka bir sunucuya yönlendirildi.");
            }

            long? total = resp.Content.Headers.ContentLength;
            idle.CancelAfter(IdleTimeout); // başlık geldi; bundan sonra yalnız indirme süresi sınırlanır
            using var src = await resp.Content.ReadAsStreamAsync(idle.Token);
            // Create truncates a leftover file of the same version. FileShare.None keeps other
            // openers out while writing, and throws if the file is still open elsewhere.
            using var dst = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
            var buffer = new byte[80 * 1024];
            long read = 0;
            int lastPercent = -1;
            while (true)
            {
                // CancelAfter restarts the timer, so each read gets a fresh 30 seconds. Only
                // silence is limited, not total download time.
                idle.CancelAfter(IdleTimeout);
                int n = await src.ReadAsync(buffer, idle.Token);
                if (n <= 0) break;
                await dst.WriteAsync(buffer.AsMemory(0, n), ct);
                read += n;
                if (total is > 0)
                {
                    // With 40,960 of 81,920 bytes read this gives 50. Math.Min caps it at 100
                    // if more bytes arrive than Content-Length said; the length check after
                    // the loop then throws.
                    int pct = (int)Math.Min(100, read * 100 / total.Value);
                    // Reporting only on change means at most 101 progress calls, whatever the
                    // file size.
                    if (pct != lastPercent) { lastPercent = pct; progress?.Report(pct); }
                }
            }
            // A stream that ends early without an error is caught here. With no
            // Content-Length, only the hash can catch truncation.
            if (total is > 0 && read != total.Value)
                throw new IOException("İndirme yarıda kesildi. Lütfen tekrar deneyin.");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            TryDelete(path);
            throw new TimeoutException("İndirme durdu: sunucudan bir süredir veri gelmiyor. İnternet bağlantınızı kontrol edip tekrar deneyin.");
        }
        catch
        {
            TryDelete(path);
            throw;
        }

        // Bütünlük: tam olarak manifestteki SHA-256 — bir bayt bile farklıysa ASLA çalıştırılmaz.
        string actual;
        try
        {
            // The hash is read back from the file on disk after writing, so it covers the same
            // bytes the installer will run from.
            using var rd = File.OpenRead(path);
            var hash = await SHA256.HashDataAsync(rd, ct);
            actual = Convert.ToHexString(hash).ToLowerInvariant();
        }
        catch { TryDelete(path); throw; }
        // Convert.ToHexString yields uppercase; both sides are lowercase here, so a plain ordinal
        // compare is exact.
        if (actual != info.Sha256)
        {
            TryDelete(path);
            throw new InvalidDataException("İndirilen dosya doğrulanamadı (SHA-256 eşleşmedi). Güncelleme iptal edildi.");
        }

        // Dijital imza: çalışan .exe'nin imzalayanı ile indirilen Setup'ın imzalayanı
        // AYNI olmalı (başka yayıncının dosyası reddedilir).
        try { VerifyPublisher(path); } catch { TryDelete(path); throw; }
        return path;
    }

    /// <summary>Setup'ı ayrı bir süreçle, sessiz açar; /CLOSEAPPLICATIONS açık çalışan
    /// Welmetia'i kapatır.</summary>
    public static void LaunchInstaller(string installerPath)
    {
        // UseShellExecute lets Windows raise the elevation prompt an installer may require;
        // CreateProcess would fail instead.
        var psi = new ProcessStartInfo(installerPath,
            "/SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS")
        { UseShellExecute = true };
        // Not awaited; the installer runs on after this process exits.
        Process.Start(psi);
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch { /* sonraki güncellemede CleanupOldInstallers toplar */ }
    }

    /// <summary>TEMP\WelmetiaGuncelleme altındaki eski kurucuları temizler.
    /// Yedi günden eski VEYA çalışan sürümden yeni olmayan sürümdeki dosyalar silinir;
    /// erişimde olan (açık/kurulan) dosya silinemez ve atlanır.</summary>
    public static void CleanupOldInstallers()
    {
        try
        {
            string dir = Path.Combine(Path.GetTempPath(), "WelmetiaGuncelleme");
            if (!Directory.Exists(dir)) return;
            var cutoff = DateTime.UtcNow.AddDays(-7);
            foreach (var f in Directory.EnumerateFiles(dir, "WelmetiaKur-*.exe"))
            {
                string name = Path.GetFileNameWithoutExtension(f); // WelmetiaKur-1.2.0
                bool old = File.GetLastWriteTimeUtc(f) < cutoff;
                // "WelmetiaKur-1.2.0" yields "1.2.0". Names that do not parse are removed only by
                // age.
                if (!old && Version.TryParse(name["WelmetiaKur-".Length..], out var v) && Normalize(v) <= CurrentVersion)
                    old = true; // çalışan sürümden yeni değil
                if (old) TryDelete(f);
            }
        }
        catch { }
    }

    /// <summary>İndirilen Setup, çalışan .exe ile AYNI sertifika konusuyla imzalanmış olmalı.
    /// Manifest ele geçirilmiş olsa bile başka yayıncının dosyası kurdurulmaz.</summary>
    private static void VerifyPublisher(string installerPath)
    {
        var running = Environment.ProcessPath;
        // The signer check runs only when the running file is named Welmetia.exe.
        if (running is null || !Path.GetFileName(running).Equals("Welmetia.exe", StringComparison.OrdinalIgnoreCase))
            return; // geliştirme/derleme çalıştırmasında karşılaştıracak resmî sertifika yok
        if (!TryGetTrustedSigner(running, out var runningSubject))
            return; // kendi .exe'miz imzasız (ör. resmî olmayan derleme) — denetlenecek otorite yok

        if (!TryGetTrustedSigner(installerPath, out var installerSubject))
            throw new InvalidDataException("Güncelleme dosyasının dijital imzası geçersiz. Güncelleme iptal edildi.");
        // Ordinal compare of the whole subject string, so attribute order and spelling must match
        // exactly.
        if (!string.Equals(installerSubject, runningSubject, StringComparison.Ordinal))
            throw new InvalidDataException("Güncelleme dosyası farklı bir yayıncı tarafından imzalanmış. Güncelleme iptal edildi.");
    }

    /// <summary>WinVerifyTrust (Authenticode) ile doğrular ve imzalayan sertifikanın konusunu
    /// kimlik olarak verir. Doğrulanamayan dosyada false döner.</summary>
    private static bool TryGetTrustedSigner(string path, out string subject)
    {
        subject = "";
        try
        {
            // WinVerifyTrust returns 0 only when the signature verifies; any other code counts as
            // unsigned.
            if (VerifyTrust(path) != 0) return false;
            using var fileCert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            subject = fileCert.Subject;
            // An empty subject is treated as no usable signer.
            return subject.Length > 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// Field order and types mirror the native structure. C# structs are sequential by default, so
    /// reordering fields breaks the call.
    /// </summary>
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public nint pPolicyCallbackData;
        public nint pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public nint pFile;
        public uint dwStateAction;
        public nint hWVTStateData;
        public nint pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public nint pSignatureSettings;
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential,
        CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]
        public string pcwszFilePath;
        public nint hFile;
        public nint pgKnownSubject;
    }

    [System.Runtime.InteropServices.DllImport("wintrust.dll", ExactSpelling = true,
        CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int WinVerifyTrust(nint hwnd, ref Guid pgActionID, ref WINTRUST_DATA pWVTData);

    private static int VerifyTrust(string path)
    {
        // cbStruct must hold the managed size, which the API uses to know the structure version.
        var fileInfo = new WINTRUST_FILE_INFO { cbStruct = (uint)System.Runtime.InteropServices.Marshal.SizeOf<WINTRUST_FILE_INFO>(), pcwszFilePath = path };
        // WINTRUST_DATA holds only a pointer, so the file info is copied to unmanaged memory that
        // outlives the call.
        nint fileInfoPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(fileInfo));
        try
        {
            System.Runtime.InteropServices.Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);
            var data = new WINTRUST_DATA {
                cbStruct = (uint)System.Runtime.InteropServices.Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = 2,             // WTD_UI_NONE
                fdwRevocationChecks = 0,    // WTD_REVOKE_NONE (çevrimdışı ortamlar için)
                dwUnionChoice = 1,           // WTD_CHOICE_FILE
                pFile = fileInfoPtr,
                dwStateAction = 0,           // WTD_STATEACTION_IGNORE
            };
            var guid = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
            // With the state action ignored, there is no state handle to close afterwards.
            return WinVerifyTrust(IntPtr.Zero, ref guid, ref data);
        }
        finally
        {
            // Frees the path string StructureToPtr allocated; it must run before the block itself
            // is freed.
            System.Runtime.InteropServices.Marshal.DestroyStructure<WINTRUST_FILE_INFO>(fileInfoPtr);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(fileInfoPtr);
        }
    }
}
