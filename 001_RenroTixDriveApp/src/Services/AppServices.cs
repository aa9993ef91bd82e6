/*
 * Builds and holds the services every window shares: settings, the secret store, PIN lock, API
 * client, log, sync, upload queue and notifier, all rooted in one data directory. The constructor
 * wires them in dependency order and restores a saved device token into the API client. Sign-in,
 * sign-out and server changes update settings, secrets and the client together. Space lists and
 * app state fetched from the server are cached here and announced through SpacesChanged, while
 * static helpers open URLs, folders and files through the shell and swallow launch errors.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using RenroTix.Drive.Core;
using RenroTix.Drive.Core.Api;
using RenroTix.Drive.Core.Security;

namespace RenroTix.Drive.App.Services;

/// <summary>الخدمات المشتركة بين كل نوافذ التطبيق: الإعدادات والـAPI والمزامنة والطابور.</summary>
public sealed class AppServices : IDisposable
{
    public const string Version = "1.1.3";
    public DriveSettings Settings { get; }
    public ProtectedSecretStore Secrets { get; }
    public PinLock Pin { get; }
    public DriveApiClient Api { get; private set; }
    public DriveLog Log { get; }
    public SyncService Sync { get; }
    public UploadManager Uploads { get; }
    public string DataDirectory { get; }
    public Notifier Notifier { get; }

    /// <summary>حالة التطبيق من السيرفر — أولويتها على قائمة الفضاءات.</summary>
    public AppState? AppState { get; private set; }

    /// <summary>الروابط: تأتي من /app-state، وإلا من قائمة الفضاءات.</summary>
    public SiteLinks Links => AppState?.Links ?? _spaces?.Links ?? new SiteLinks();
    private const string TokenKey = "device_token";

    public SpacesResult? Spaces => _spaces;
    private SpacesResult? _spaces;
    public event Action? SpacesChanged;

    /// <summary>الفضاءات الجماعية الجديدة التي ظهرت بعد التسجيل ولم تُعرض بعد.</summary>
    public List<SpaceInfo> NewTeamSpaces { get; private set; } = new();

    public const string StoreProductUrl = "ms-windows-store://pdp/?productid=YOUR_STORE_PRODUCT_ID";

    public AppServices(DriveSettings? settings = null, string? dataDirectory = null, HttpMessageHandler? handler = null)
    {
        DataDirectory = dataDirectory ?? DriveSettings.AppDataDir;
        Settings = settings ?? DriveSettings.Load();
        // The settings file is moved into the data directory only when both a settings object and
        // a directory are supplied. With defaults, the loaded settings keep their own path.
        if (settings != null && dataDirectory != null)
            Settings.StorageFile = Path.Combine(DataDirectory, "settings.json");
        Log = new DriveLog(Path.Combine(DataDirectory, "logs", "drive.log"));
        Secrets = new ProtectedSecretStore(Path.Combine(DataDirectory, "secrets.bin"));
        Pin = new PinLock(Secrets);
        // An injected HttpMessageHandler builds the client directly without setting Language, so
        // the Language assignment below covers both branches.
        Api = handler == null
            ? NewClient(Settings.Server)
            : new DriveApiClient(Settings.Server, Environment.MachineName, "windows", handler);
        var token = Secrets.Get(TokenKey);
        if (!string.IsNullOrEmpty(token)) Api.SetToken(token);
        Api.Language = Settings.Language;
        // Sync, Uploads and Notifier receive this instance, so they are created only after
        // Settings, Log, Secrets and Api are assigned.
        Sync = new SyncService(this);
        Uploads = new UploadManager(this);
        Notifier = new Notifier(this);
        L.Set(Settings.Language);
    }

    private DriveApiClient NewClient(string server) =>
        new DriveApiClient(server, Environment.MachineName, "windows") { Language = Settings.Language };

    public bool IsSignedIn => Api.HasToken;

    public void SetServer(string server)
    {
        // The old client is disposed before it is replaced, and the server is saved to settings
        // only after the new client exists.
        Api.Dispose();
        Api = NewClient(server);
        Settings.Server = server;
        Settings.Save();
    }

    /// <summary>
    /// With remember false, the token lives only in the API client for this session and any stored
    /// token is deleted, so the next start begins signed out.
    /// </summary>
    public void StoreToken(string token, LoginResult r, bool remember = true)
    {
        if (remember) Secrets.Set(TokenKey, token);
        else Secrets.Remove(TokenKey);
        Api.SetToken(token);
        Settings.DeviceId = r.DeviceId;
        Settings.UserName = r.User?.FullName ?? "";
        Settings.UserEmail = r.User?.Email ?? "";
        Settings.Save();
    }

    public async Task SignOutAsync(bool keepFiles = true)
    {
        // Syncing stops first, and a failed logout call is ignored so that the token, PIN, setup
        // flag, space choices and on-disk index cache are still cleared.
        Sync.StopAll();
        try { await Api.LogoutAsync(); } catch { /* لا نعيق الخروج */ }
        Secrets.Remove(TokenKey);
        Api.SetToken(null);
        Pin.Clear();
        Settings.SetupDone = false;
        Settings.SelectedSpaces.Clear();
        Settings.SpaceFolders.Clear();
        Settings.KnownSpaces = null;
        Settings.Save();
        try
        {
            var cache = Path.Combine(DriveSettings.AppDataDir, "index");
            if (Directory.Exists(cache)) Directory.Delete(cache, true);
        }
        catch { }
    }

    /// <summary>جلب حالة التطبيق — غير مانع: عند الفشل تُستخدم حالة مخزنة.</summary>
    public async Task<AppState?> RefreshAppStateAsync(CancellationToken ct = default)
    {
        // On an ApiException the last cached AppState is returned. Any other failure, such as no
        // network, returns null while the AppState property keeps its value.
        try { return AppState = await Api.GetAppStateAsync(ct); }
        catch (ApiException ex) { Log.Write("app-state: " + ex.Code); return AppState; }
        catch (Exception ex) { Log.Write("app-state offline: " + ex.Message); return null; }
    }

    public async Task<SpacesResult?> RefreshSpacesAsync(CancellationToken ct = default)
    {
        if (!IsSignedIn) return null;
        _spaces = await Api.GetSpacesAsync(ct);
        if (_spaces.App != null) AppState = _spaces.App;   // حالة أحدث من تحميل الفضاءات
        SpacesChanged?.Invoke();
        return _spaces;
    }
    /// <summary>الفضاءات الشخصية الجديدة تُؤخذ تلقائيًا (فضاءاتي يجب أن تطابق الموقع). الفضاءات الجماعية تُترك لاختيار المستخدم.</summary>
    public List<SpaceInfo> AdoptNewSpaces(SpacesResult spaces)
    {
        // Nothing is adopted until setup is done. Example: known {1,2}, selected {3}, server
        // spaces 1, 2, 3, 4 (team) and 5 (personal). Fresh is then {4,5}: space 5 is selected and
        // returned, space 4 goes to NewTeamSpaces, and known becomes {1,2,3,4,5}.
        if (!Settings.SetupDone) return new List<SpaceInfo>();
        var known = Settings.KnownSpaces ?? new List<int>();
        var fresh = spaces.Spaces.Where(sp => !known.Contains(sp.Id) && !Settings.SelectedSpaces.Contains(sp.Id)).ToList();
        var personalNew = fresh.Where(sp => !sp.Team).ToList();
        // When KnownSpaces is null, no team spaces are offered, but every space is recorded as
        // known, personal ones are still selected, and settings are saved.
        NewTeamSpaces = Settings.KnownSpaces == null ? new List<SpaceInfo>()
            : fresh.Where(sp => sp.Team).ToList();
        var changed = Settings.KnownSpaces == null || spaces.Spaces.Any(sp => !known.Contains(sp.Id));
        Settings.KnownSpaces = known.Union(spaces.Spaces.Select(sp => sp.Id)).ToList();
        foreach (var sp in personalNew)
            Settings.SelectedSpaces.Add(sp.Id);
        if (changed) Settings.Save();
        return personalNew;
    }

    public static void OpenUrl(string url)
    {
        // Only absolute http, https and ms-windows-store URLs are launched; anything else is
        // ignored.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)
            || (u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp && u.Scheme != "ms-windows-store"))
            return;
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }

    /// <summary>رابط التحديث: داخل الحزمة MSIX يذهب إلى Microsoft Store.</summary>
    public string UpdateUrl =>
        !PackageInfo.IsPackaged ? Links.DownloadUrl :
        !string.IsNullOrWhiteSpace(Links.StoreUrl) ? Links.StoreUrl! : StoreProductUrl;

    public static string UpdateUrlFor(SiteLinks links) =>
        !PackageInfo.IsPackaged ? links.DownloadUrl :
        !string.IsNullOrWhiteSpace(links.StoreUrl) ? links.StoreUrl! : StoreProductUrl;

    public static void OpenStartupSettings()
    {
        try { Process.Start(new ProcessStartInfo("ms-settings:startupapps") { UseShellExecute = true }); }
        catch { }
    }

    public static void OpenFolder(string path)
    {
        try
        {
            // A file opens its folder in Explorer with the file selected, a directory opens
            // directly, and a missing path does nothing.
            if (Directory.Exists(path) || File.Exists(path))
                Process.Start(new ProcessStartInfo("explorer.exe", File.Exists(path) ? $"/select,\"{path}\"" : $"\"{path}\"")
                    { UseShellExecute = true });
        }
        catch { }
    }

    public static void OpenFile(string path)
    {
        try { if (File.Exists(path)) Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); } catch { }
    }

    public void Dispose()
    {
        Uploads.Dispose();
        Sync.Dispose();
        Notifier.Dispose();
        // The API client is disposed last, after the services built from this instance.
        Api.Dispose();
    }
}
