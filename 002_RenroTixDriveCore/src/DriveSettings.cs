/*
 * Holds the app's settings as a JSON-serialised object and gives static paths under the local app
 * data folder for the settings, secrets, log and per-space index files. Load reads a file and
 * records its path in StorageFile, so a later Save without an argument writes back to the same
 * place. Save writes the JSON to a temporary file and then moves it over the target.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenroTix.Drive.Core;

/// <summary>
/// App settings.
/// </summary>
public sealed class DriveSettings
{
    public const string DefaultServer = "https://renrotix.com";

    [JsonPropertyName("server")]  public string Server { get; set; } = DefaultServer;
    [JsonPropertyName("root")]    public string RootFolder { get; set; } = "";
    [JsonPropertyName("spaces")]  public List<int> SelectedSpaces { get; set; } = new();

    /// <summary>
    /// Unlike SelectedSpaces, this has no initialiser, so it stays null when the key is absent from
    /// the JSON rather than becoming an empty list.
    /// </summary>
    [JsonPropertyName("known_spaces")] public List<int>? KnownSpaces { get; set; }

    /// <summary>
    /// The keys are space ids; System.Text.Json writes int dictionary keys as JSON property-name
    /// strings and parses them back on load.
    /// </summary>
    [JsonPropertyName("excluded")] public Dictionary<int, List<string>> ExcludedFolders { get; set; } = new();
    [JsonPropertyName("space_folders")] public Dictionary<int, string> SpaceFolders { get; set; } = new();

    /// <summary>Notify when an item syncs from another device.</summary>
    [JsonPropertyName("notify_other_devices")] public bool NotifyOtherDevices { get; set; } = false;

    /// <summary>Send a notification when a shared link is opened.</summary>
    [JsonPropertyName("notify_link_opened")] public bool NotifyLinkOpened { get; set; }

    /// <summary>0 = unlimited.</summary>
    [JsonPropertyName("upload_kbps")]   public long UploadKbps { get; set; } = 0;
    [JsonPropertyName("download_kbps")] public long DownloadKbps { get; set; } = 0;

    [JsonPropertyName("launch_at_startup")] public bool LaunchAtStartup { get; set; } = true;
    [JsonPropertyName("notifications")]     public bool Notifications { get; set; } = true;
    [JsonPropertyName("language")]          public string Language { get; set; } = "en";
    [JsonPropertyName("theme")]             public string Theme { get; set; } = "system";
    [JsonPropertyName("parallel")]          public int ParallelTransfers { get; set; } = 4;
    [JsonPropertyName("pause_on_battery_saver")] public bool PauseOnBatterySaver { get; set; }
    [JsonPropertyName("pause_on_metered")]  public bool PauseOnMetered { get; set; } = true;
    [JsonPropertyName("paused_until")]      public DateTime? PausedUntil { get; set; }
    [JsonPropertyName("lock_on_start")]     public bool LockOnStart { get; set; } = true;
    [JsonPropertyName("lock_after_minutes")] public int LockAfterMinutes { get; set; } = 10;

    [JsonPropertyName("backup_folders")]    public List<string> BackupFolders { get; set; } = new();
    [JsonPropertyName("user_name")]         public string UserName { get; set; } = "";
    [JsonPropertyName("user_email")]        public string UserEmail { get; set; } = "";
    [JsonPropertyName("setup_done")]        public bool SetupDone { get; set; } = false;
    /// <summary>This device's id in the account.</summary>
    [JsonPropertyName("device_id")]         public long DeviceId { get; set; } = 0;

    /// <summary>
    /// Excluded from the JSON so the file does not record its own location; Load sets it after
    /// reading.
    /// </summary>
    [JsonIgnore] public string? StorageFile { get; set; }

    public static string AppDataDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenroTix Drive");
    public static string SettingsFile => Path.Combine(AppDataDir, "settings.json");
    public static string SecretsFile => Path.Combine(AppDataDir, "secrets.bin");
    public static string LogFile => Path.Combine(AppDataDir, "logs", "drive.log");
    /// <summary>
    /// For example, space 7 maps to AppDataDir\index\space-7.db, one file per space.
    /// </summary>
    public static string IndexFile(int space) => Path.Combine(AppDataDir, "index", $"space-{space}.db");
    public static string DefaultRootFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "RenroTix Drive");

    public static DriveSettings Load(string? file = null)
    {
        file ??= SettingsFile;
        try
        {
            if (File.Exists(file))
            {
                // Deserialize returns null for a JSON literal null, hence the fallback. Properties
                // missing from the JSON keep their initialiser defaults.
                var s = JsonSerializer.Deserialize<DriveSettings>(File.ReadAllText(file)) ?? new();
                s.StorageFile = file;
                return s;
            }
        }
        catch { }
        // Reached both when the file does not exist and when reading or parsing throws, so a
        // corrupt file yields default settings. A later Save then overwrites it.
        return new DriveSettings { StorageFile = file };
    }

    public void Save(string? file = null)
    {
        // Precedence is the explicit argument, then the path remembered by Load, then the default
        // settings path.
        file ??= StorageFile ?? SettingsFile;
        // Creates the folder on first save, when the app data directory may not exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // Writing to a sibling .tmp file and then moving it over the target with overwrite means a
        // failure during the write leaves the previous settings file in place.
        var tmp = file + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, file, true);
    }
}
