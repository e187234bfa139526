namespace Welmetia;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Persisted preferences: the relay URL, last ID, permission toggles. Written to AppData,
/// with the previous version kept as a .bak file.
/// </summary>
public sealed class Settings
{
    /// <summary>
    /// Static, so Load and Save are serialized across all instances in this process, not across
    /// processes.
    /// </summary>
    private static readonly object _fileLock = new();

    public const string DefaultRelayUrl = "wss://relay.example/ws";
    public string RelayUrl { get; set; } = DefaultRelayUrl;
    /// <summary>Last LOCAL id.</summary>
    public string LastId { get; set; } = "";
    public string CustomId { get; set; } = "";
    public bool AllowControl { get; set; } = true;
    public bool AllowClipboard { get; set; } = true;
    public bool AllowFiles { get; set; } = true;
    public bool AllowAudio { get; set; } = true;
    /// "Accept sessions automatically" — skips the consent prompt.
    public bool AutoAccept { get; set; }
    /// Saved session passwords keyed by the remote's id, DPAPI-encrypted bytes as
    /// base64 (same protection as the custom host password).
    public Dictionary<string, string> SavedPasswords { get; set; } = new();

    /// Saves `password` for the remote `id` (encrypted at rest).
    public void SavePassword(string id, string password) => SavedPasswords[id] = Secret.Protect(password);

    /// The saved (decrypted) password for `id`, or null when none is stored.
    public string? GetPassword(string id) =>
        SavedPasswords.TryGetValue(id, out var p) ? Secret.Unprotect(p) : null;

    /// <summary>
    /// Checks presence only: a stored blob that no longer decrypts still counts, though GetPassword
    /// returns null for it.
    /// </summary>
    public bool HasPassword(string id) => SavedPasswords.ContainsKey(id);

    /// Monitor to share in multi-monitor mode (0 = the primary display).
    public int MonitorIndex { get; set; } = 0;
    /// "View only" — connected clients can watch but not use mouse/keyboard.
    public bool ViewOnly { get; set; }
    /// Minutes of inactivity before a host session auto-disconnects (0 = off).
    public int InactivityTimeoutMinutes { get; set; }
    /// Quality preset index: 0 = Speed, 1 = Balanced, 2 = Best quality.
    public int QualityPreset { get; set; } = 1;
    /// Ids of recently reached remotes.
    public List<string> RecentIds { get; set; } = new();
    /// Optional nicknames for devices: remote id → display name.
    public Dictionary<string, string> DeviceNames { get; set; } = new();
    /// Whether the custom id and password are used for incoming connections.
    public bool UseCustomCredentials { get; set; }
    /// <summary>
    /// A base64 DPAPI blob; empty means no custom password.
    /// </summary>
    public string CustomPasswordEnc { get; set; } = "";
    /// <summary>
    /// Legacy plaintext, read only for migration. It is nulled after Load and SetCustomPassword, so
    /// it is left out of the file.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CustomPassword { get; set; }

    public string GetCustomPassword()
    {
        if (string.IsNullOrEmpty(CustomPasswordEnc)) return "";
        // A blob that fails to decrypt reads as empty, the same as no password.
        return Secret.Unprotect(CustomPasswordEnc) ?? "";
    }

    public void SetCustomPassword(string password)
    {
        CustomPasswordEnc = string.IsNullOrEmpty(password) ? "" : Secret.Protect(password);
        // Drops any plaintext so the next save cannot write it.
        CustomPassword = null;
    }
    /// Lock the Windows workstation right when a remote session ends (best-effort, default off).
    public bool LockOnSessionEnd { get; set; }
    /// Whether screen sharing starts automatically.
    public bool AutoStartSharing { get; set; }

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Welmetia", "settings.json");
    private static string BackupPath => FilePath + ".bak";

    public static Settings Load()
    {
        lock (_fileLock)
        {
            // A missing or unparsable primary falls back to the backup, then to defaults.
            var s = TryRead(FilePath) ?? TryRead(BackupPath) ?? new Settings();
            // A blank URL or this loopback address is replaced with the default relay.
            if (string.IsNullOrWhiteSpace(s.RelayUrl) || s.RelayUrl.Trim() == "ws://127.0.0.1:5080/ws")
                s.RelayUrl = Settings.DefaultRelayUrl;
            // A JSON null overrides the property initializers, so the collections are restored
            // here.
            s.RecentIds ??= new();
            s.DeviceNames ??= new();
            s.SavedPasswords ??= new();
            // One-time migration: encrypt a plaintext password from an older settings file.
            if (!string.IsNullOrEmpty(s.CustomPassword))
            {
                // SaveCore rather than Save so a failure is caught here and the plaintext file is
                // migrated again on a later launch.
                try { s.SetCustomPassword(s.CustomPassword!); s.SaveCore(); } catch { /* retry next launch */ }
            }
            // Cleared in memory either way, so this instance never writes plaintext back.
            s.CustomPassword = null;
            return s;
        }
    }

    private static Settings? TryRead(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            // A file holding JSON null deserializes to null and falls through like a missing one.
            return JsonSerializer.Deserialize<Settings>(File.ReadAllText(path));
        }
        catch { return null; }
    }

    public void Save()
    {
        lock (_fileLock)
        {
            try
            {
                // Failures are swallowed; the settings then live only in memory.
                SaveCore();
            }
            catch { /* best-effort */ }
        }
    }

    /// Atomic write: full contents go to a temp file first, then replace the settings
    /// file and keep the previous version as settings.json.bak (Load falls back to it).
    private void SaveCore()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
        // A unique temp name plus CreateNew means concurrent writers never share or overwrite a
        // temp file.
        var tmp = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write))
            using (var sw = new StreamWriter(fs, new UTF8Encoding(false)))
            {
                sw.Write(json);
                sw.Flush();
                // Forces the bytes to disk before the replace, so the renamed file is never
                // partial.
                fs.Flush(true);
            }
            if (File.Exists(FilePath))
            {
                // Replace the primary and keep the previous version as .bak; fall back to a
                // backup copy + plain move where File.Replace fails.
                try { File.Replace(tmp, FilePath, BackupPath, true); }
                catch (IOException) { File.Copy(FilePath, BackupPath, true); File.Move(tmp, FilePath, true); }
                catch (PlatformNotSupportedException) { File.Copy(FilePath, BackupPath, true); File.Move(tmp, FilePath, true); }
            }
            else File.Move(tmp, FilePath);
        }
        finally
        {
            // The temp file still exists only when the replace or move failed.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
        }
    }
}

/// <summary>
/// Small DPAPI wrapper for saved passwords: blobs are encrypted under the current Windows user,
/// and the constant entropy scopes them to this app. Unprotect returns null when decryption fails.
/// </summary>
public static class Secret
{
    /// <summary>
    /// Must stay unchanged; blobs protected with other entropy fail to decrypt and read as null.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Welmetia.v1");

    /// <summary>
    /// CurrentUser scope: another Windows account cannot decrypt these blobs.
    /// </summary>
    public static string Protect(string text) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(text), Entropy, DataProtectionScope.CurrentUser));

    public static string? Unprotect(string base64)
    {
        try
        {
            // Malformed base64 throws as well and is caught, returning null.
            var raw = ProtectedData.Unprotect(Convert.FromBase64String(base64), Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(raw);
        }
        catch { return null; }
    }
}

/// <summary>A text-expansion rule: a trigger and the text it stands for.</summary>
public sealed class Snippet
{
    public string Trigger { get; set; } = "";
    public string Text { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public bool CaseSensitive { get; set; }
}
