using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Hardcodet.Wpf.TaskbarNotification;
using Microsoft.Win32;
using RenroTix.Drive.App.Controls;
using RenroTix.Drive.App.Services;
using RenroTix.Drive.App.Windows;
using RenroTix.Drive.Core;
using RenroTix.Drive.Core.Api;
using RenroTix.Drive.Core.Sync;

namespace RenroTix.Drive.App;

/// <summary>
/// The program's start and the few things every window asks of it: the shared services, the main
/// window, the lock, the theme and the tray icon.
///
/// Start: installer switches → one running copy → app-state gate → sign-in → setup →
/// Explorer, tray and a restored pause → lock on start → main window → sync.
/// </summary>
public partial class App : Application
{
    /// <summary>Set once the start has made them; in the installer's copy there are none.</summary>
    public static AppServices S { get; private set; } = null!;

    public static App Instance => (App)Current;

    /// <summary>The Drive folder as settings hold it, or the default one before a choice is made.</summary>
    public static string RootFolder => string.IsNullOrEmpty(S.Settings.RootFolder)
        ? DriveSettings.DefaultRootFolder : S.Settings.RootFolder;

    private MainWindow? _main;
    private TrayPopupWindow? _popup;
    private TaskbarIcon? _tray;
    private LockWindow? _lockWindow;
    private bool _locked, _ready, _gating;
    /// <summary>Windows hidden by the lock, or asked for while it held; the unlock shows them.</summary>
    private readonly HashSet<Window> _hidden = new();
    private DateTime _lastInput = DateTime.UtcNow, _spacesAskedAt = DateTime.MinValue;
    private string? _lastBlocked;

    /// <summary>The right-click commands ExplorerIntegration puts on the files in the Drive folder.</summary>
    private static readonly string[] ExplorerSwitches = { "--copylink", "--web", "--versions" };

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var args = e.Args;
        BrandFonts.Register(Resources);
        // Every window, whatever its class, starts from the theme's background, text and font.
        FrameworkElement.StyleProperty.OverrideMetadata(typeof(Window),
            new FrameworkPropertyMetadata(Resources["WindowBase"]));

        // The disposable copy in %TEMP% that deletes the program once the uninstall has ended.
        if (Has(args, "--finish-uninstall")) { Installer.FinishUninstall(args); Shutdown(); return; }

        if (Installer.IsSetup(args))
        {
            // The installer has its own light look and runs before any settings exist; its language
            // is the one chosen before, else Windows' own.
            ApplyTheme("light");
            L.Set(File.Exists(DriveSettings.SettingsFile) ? DriveSettings.Load().Language
                : CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
            ShutdownMode = ShutdownMode.OnLastWindowClose;
            new InstallerWindow(L.Lang).Show();
            return;
        }

        // Only a running copy is asked to leave; with none, there is nothing to start either.
        if (Has(args, "--quit")) { SingleInstance.Send(args, 1500); Shutdown(); return; }

        if (Installer.IsUninstall(args)) { Uninstall(); return; }

        if (!SingleInstance.TryStart(a => Dispatcher.BeginInvoke(() => OnArgs(a))))
        {
            // Another copy runs: it shows itself or runs the Explorer command, and this one leaves.
            SingleInstance.Send(args, 3000);
            Shutdown();
            return;
        }

        Installer.CleanLeftovers();
        S = new AppServices();
        ApplyTheme(S.Settings.Theme);
        InputManager.Current.PreProcessInput += (_, _) => _lastInput = DateTime.UtcNow;

        if (!await GateAsync()) { QuitNow(); return; }
        if (!S.IsSignedIn && !await SignInWindow.RunAsync()) { QuitNow(); return; }
        if (!S.Settings.SetupDone && !await SetupWindow.RunAsync()) { QuitNow(); return; }

        // Setup has chosen the folder that Explorer shows; registering on every start keeps the
        // entry pointing at it.
        ExplorerIntegration.Register(RootFolder, Installer.DisplayName);
        S.Sync.Blocked += ex => Dispatcher.BeginInvoke(() => OnBlocked(ex));
        S.Sync.LayoutProblem += message => S.Notifier.Warn(Ui.T(
            "A cloud space's folder could not be moved, so it is not syncing: " + message,
            "تعذّر نقل مجلد مساحة سحابية، لذا لا تتم مزامنتها: " + message));
        CreateTray();
        // Before the engines exist, so they start held instead of syncing for a moment.
        S.Sync.RestorePause();
        StartIdleTimer();
        _ready = true;

        if (S.Pin.IsEnabled && S.Settings.LockOnStart) Lock();
        // An Explorer command is what the user came for; the main window would only be in the way.
        var command = ExplorerSwitches.Any(sw => Has(args, sw));
        // The main window's first activation asks for a refresh; the start's own sync is that one.
        _spacesAskedAt = DateTime.UtcNow;
        if (!Has(args, "--background") && !command) ShowMain();
        await StartSyncAsync();
        // The command needs the engines: SyncService.Locate finds the file's space through them.
        if (command) await ExplorerCommandAsync(args);
    }

    private static bool Has(string[] args, string name)
        => args.Any(a => a.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Arguments a second copy handed over through SingleInstance, on the UI thread: `--quit` ends
    /// this copy, an Explorer command runs, anything else brings the main window up.
    /// </summary>
    private async void OnArgs(string[] args)
    {
        if (Has(args, "--quit")) { QuitNow(); return; }
        // Until sign-in and setup are through, the window on screen is the one to use.
        if (!_ready) return;
        if (!await ExplorerCommandAsync(args)) ShowMain();
    }

    /// <summary>`--uninstall`: the PIN, when set, guards removal as it guards the app.</summary>
    private void Uninstall()
    {
        S = new AppServices();
        ApplyTheme(S.Settings.Theme);
        Installer.Log = S.Log.Write;
        if (!S.Pin.IsEnabled || PinDialog.VerifyCurrent(null!))
        {
            Installer.Uninstall();
            Installer.RemoveProgramFilesLater();
        }
        Shutdown();
    }

    // ---- the gate and sync ----------------------------------------------

    /// <summary>
    /// False when the service turns this copy away (access off, or a version it no longer takes)
    /// and the user quits BlockedWindow. Offline is no reason to stop: the gate closes only on the
    /// service's word.
    /// </summary>
    private async Task<bool> GateAsync()
    {
        _gating = true;
        try
        {
            var state = await S.RefreshAppStateAsync();
            return state is not { } st || (st.Enabled && !st.UpdateRequired)
                || await new BlockedWindow(st).ShowAndWaitAsync();
        }
        finally { _gating = false; }
    }

    /// <summary>
    /// The engines raise this again at every retry; the user hears each message once, and the
    /// gate is asked again in case the service has turned this copy away.
    /// </summary>
    private async void OnBlocked(ApiException ex)
    {
        if (ex.Message != _lastBlocked) S.Notifier.Warn(ex.Message);
        _lastBlocked = ex.Message;
        if (!_gating && !await GateAsync()) QuitNow();
    }

    /// <summary>Refreshes the spaces, takes in new personal ones and hands the selection to SyncService.</summary>
    public async Task StartSyncAsync()
    {
        // Before setup has chosen a folder and spaces there is nothing to sync.
        if (!S.Settings.SetupDone) return;
        try
        {
            if (await S.RefreshSpacesAsync() is not { } spaces) return;
            S.AdoptNewSpaces(spaces);
            // Team spaces are the user's to choose: they are announced, never taken.
            if (S.NewTeamSpaces.Count > 0)
            {
                var names = string.Join(", ", S.NewTeamSpaces.Select(sp => sp.DisplayName));
                S.Notifier.Info(Ui.T("New team space: " + names + ". Add it in Settings → Sync & folders.",
                    "مساحة فريق جديدة: " + names + ". أضفها من الإعدادات ← المزامنة والمجلدات."));
            }
            S.Sync.Apply(spaces);
        }
        // Callers start syncing from clicks and cannot act on a failure; offline, the idle timer
        // tries again, and what the service said is shown.
        catch (ApiException ex) { S.Log.Write("start sync: " + ex.Code); S.Notifier.Warn(ex.Message); }
        catch (Exception ex) { S.Log.Write("start sync: " + ex.Message); }
    }

    /// <summary>
    /// Window activations and the idle timer ask for this often; the server is asked at most once a
    /// minute, through StartSyncAsync, so new spaces and a start that failed are taken up too.
    /// </summary>
    public void RefreshSpacesSoon()
    {
        if (DateTime.UtcNow - _spacesAskedAt < TimeSpan.FromMinutes(1)) return;
        _spacesAskedAt = DateTime.UtcNow;
        _ = StartSyncAsync();
    }

    public static string StateText(SyncState state) => L.T(state switch
    {
        SyncState.Syncing => "state.syncing",
        SyncState.Paused => "state.paused",
        SyncState.Offline => "state.offline",
        SyncState.Error or SyncState.NeedsAttention
            => S.Sync.BlockedMessage != null ? "state.blocked" : "state.attention",
        // Idle with no engine means nothing was started, which is not "up to date".
        _ => S.Sync.IsRunning ? "state.idle" : "state.stopped",
    });

    // ---- windows ----------------------------------------------------------

    public void ShowMain()
    {
        if (_main is null)
        {
            _main = new MainWindow();
            // Sign-out closes it for good; the next ShowMain makes a new one.
            _main.Closed += (_, _) => _main = null;
        }
        if (Locked(_main)) return;
        if (_main.WindowState == WindowState.Minimized) _main.WindowState = WindowState.Normal;
        _main.Show();
        _main.Activate();
    }

    public void ShowSettings() { ShowMain(); _main?.Navigate("settings"); }

    public void ShowSettingsPage(string sub) { ShowMain(); _main?.Navigate("settings", sub); }

    public void ShowActivity() { ShowMain(); _main?.Navigate("activity"); }

    /// <summary>
    /// Runs `--copylink|--web|--versions "path"` as ExplorerIntegration's right-click commands pass
    /// it; false when the arguments hold no such command.
    /// </summary>
    private async Task<bool> ExplorerCommandAsync(string[] args)
    {
        var i = Array.FindIndex(args, a => ExplorerSwitches.Contains(a, StringComparer.OrdinalIgnoreCase));
        if (i < 0 || i + 1 >= args.Length) return false;
        if (Locked(null)) return true;
        var path = args[i + 1];
        if (S.Sync.Locate(path) is not { } hit)
        {
            ConfirmDialog.Ask(L.T("explorer.notsynced"), L.T("app"), L.T("ok"));
            return true;
        }
        var (space, rel) = hit;
        switch (args[i].ToLowerInvariant())
        {
            case "--copylink":
                await new ShareWindow(space, rel).CopyOnLoad().ShowDialogAsync();
                break;
            case "--web":
                // As the Files page opens it: a folder itself, a file in its folder.
                var folder = Directory.Exists(path) ? rel : rel.Contains('/') ? rel[..rel.LastIndexOf('/')] : "";
                AppServices.OpenUrl(S.Links.WebUrl + "/" + space.Id + "?path=" + Uri.EscapeDataString(folder));
                break;
            default:
                new VersionsWindow(space, rel).Show();
                break;
        }
        return true;
    }

    /// <summary>Closes every window for real and ends the program; OnExit stops the sync.</summary>
    public void QuitNow()
    {
        // MainWindow only hides when the user closes it.
        _main?.ForceClose();
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _tray?.Dispose();
        S?.Dispose();
        base.OnExit(e);
    }

    // ---- lock -------------------------------------------------------------

    /// <summary>
    /// Hides every window behind LockWindow until the PIN is right; syncing goes on. With nothing on
    /// screen nobody is looking, so the lock window waits until a window is asked for.
    /// </summary>
    public void Lock()
    {
        // Without a PIN there is nothing to unlock with.
        if (!S.Pin.IsEnabled) return;
        _locked = true;
        var visible = Windows.OfType<Window>().Where(w => w.IsVisible && w is not LockWindow).ToList();
        foreach (var w in visible)
        {
            // Closing a dialog closes the windows it owns, so one may be gone by its turn.
            if (!w.IsVisible) continue;
            // Hidden, a dialog would end and come back after the unlock as an ordinary window whose
            // buttons throw when they set DialogResult. So a dialog is ended here as a cancel; only
            // a window that was not shown as a dialog refuses DialogResult and is hidden.
            try { w.DialogResult = false; continue; } catch (InvalidOperationException) { }
            _hidden.Add(w);
            w.Hide();
        }
        if (visible.Count > 0) ShowLock();
    }

    /// <summary>While locked, a window asked for waits for the unlock and LockWindow comes instead.</summary>
    private bool Locked(Window? asked)
    {
        if (!_locked) return false;
        if (asked != null) _hidden.Add(asked);
        ShowLock();
        return true;
    }

    private void ShowLock()
    {
        if (_lockWindow is null)
        {
            _lockWindow = new LockWindow();
            _lockWindow.Unlocked += Unlock;
            // Closed without the PIN, the app stays locked: the next window asked for brings it back.
            _lockWindow.Closed += (_, _) => _lockWindow = null;
        }
        _lockWindow.Show();
        _lockWindow.Activate();
    }

    private void Unlock()
    {
        _locked = false;
        _lastInput = DateTime.UtcNow;
        // A window closed while locked (sign-out closes the main one) cannot be shown again.
        var open = Windows.OfType<Window>().ToHashSet();
        foreach (var w in _hidden.Where(open.Contains)) w.Show();
        _hidden.Clear();
    }

    /// <summary>
    /// Locks after LockAfterMinutes without input to this program, and retries a start that found
    /// no network (a start at Windows sign-in often comes before it).
    /// </summary>
    private void StartIdleTimer()
    {
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        timer.Tick += (_, _) =>
        {
            var minutes = S.Settings.LockAfterMinutes;
            if (!_locked && minutes > 0 && DateTime.UtcNow - _lastInput >= TimeSpan.FromMinutes(minutes)) Lock();
            if (!S.Sync.IsRunning) RefreshSpacesSoon();
        };
        timer.Start();
    }

    // ---- theme ------------------------------------------------------------

    /// <summary>Every brush key the XAML and the code look up, in the light and the dark set.</summary>
    private static readonly (string Key, string Light, string Dark)[] Palette =
    {
        ("Primary", "#1D6CF0", "#5B9BFF"), ("PrimarySoft", "#E8F0FE", "#1A2A44"),
        ("Success", "#16A36B", "#34D399"), ("SuccessSoft", "#E7F6EF", "#12322A"),
        ("Warning", "#D97706", "#FBBF24"), ("WarningSoft", "#FEF3E2", "#3A2E12"),
        ("Danger", "#DC2626", "#F87171"), ("DangerSoft", "#FDECEC", "#3B1A1A"),
        ("Text", "#0B1220", "#E6EDF7"), ("TextSecondary", "#475569", "#A9B4C4"),
        ("TextMuted", "#6B7A90", "#7D8899"), ("OnPrimary", "#FFFFFF", "#FFFFFF"),
        ("Surface", "#FFFFFF", "#151B26"), ("SurfaceAlt", "#F7FAFF", "#1C2431"),
        ("Subtle", "#EEF2F7", "#232C3A"), ("Border", "#E3EAF6", "#2C3646"),
        ("UsageGreen", "#16A36B", "#34D399"), ("UsageYellow", "#EAB308", "#FACC15"),
        ("UsageRed", "#DC2626", "#F87171"), ("SbOnline", "#22C55E", "#4ADE80"),
    };

    /// <summary>"light", "dark", or "system" for Windows' own app mode.</summary>
    public void ApplyTheme(string theme)
    {
        var dark = theme == "dark" || theme == "system" && Registry.GetValue(
            @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
            "AppsUseLightTheme", 1) is 0;
        foreach (var (key, light, darkHex) in Palette) Resources[key] = Hex.B(dark ? darkHex : light);
        // The pages set many brushes in code, looked up once; the main window draws them anew.
        foreach (var w in Windows.OfType<MainWindow>()) w.RefreshVisualTheme();
    }

    // ---- tray -------------------------------------------------------------

    private void CreateTray()
    {
        _tray = new TaskbarIcon { Icon = DrawTrayIcon(), ToolTipText = L.T("app") };
        _tray.TrayLeftMouseUp += (_, _) =>
        {
            if (Locked(null)) return;
            // A new popup each time, in the language and theme of the moment; the old one only hid.
            _popup?.Close();
            _popup = new TrayPopupWindow();
            _popup.ShowNearTray();
        };
        // Built at each opening: SyncControls.TrayItem acts on the state it was built in.
        _tray.PreviewTrayContextMenuOpen += (_, _) => _tray.ContextMenu = TrayMenu();
        S.Notifier.Tray = _tray;
    }

    private ContextMenu TrayMenu()
    {
        var menu = new ContextMenu { FlowDirection = L.Flow };
        void Add(string text, Action act)
        {
            var item = new MenuItem { Header = text };
            item.Click += (_, _) => act();
            menu.Items.Add(item);
        }
        Add(L.T("tray.open"), ShowMain);
        Add(L.T("tray.folder"), () => AppServices.OpenFolder(RootFolder));
        Add(L.T("tray.web"), () => AppServices.OpenUrl(S.Links.WebUrl));
        menu.Items.Add(new Separator());
        menu.Items.Add(SyncControls.TrayItem());
        Add(L.T("tray.settings"), ShowSettings);
        if (S.Pin.IsEnabled) Add(L.T("tray.lock"), Lock);
        menu.Items.Add(new Separator());
        Add(L.T("tray.quit"), () =>
        {
            if (ConfirmDialog.Ask(L.T("tray.quit.confirm"), L.T("tray.quit"), L.T("lock.quit"))) QuitNow();
        });
        return menu;
    }

    /// <summary>
    /// The tray needs an icon and the program ships no icon file: the cloud of the app's own line
    /// icons, white on the brand blue, drawn here and wrapped as a one-image .ico holding a PNG.
    /// </summary>
    private static System.Drawing.Icon DrawTrayIcon()
    {
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawEllipse(Hex.B("#1D6CF0"), null, new Point(16, 16), 16, 16);
            // The 24-unit path, centred in the 32-pixel icon.
            dc.PushTransform(new TranslateTransform(4, 4));
            dc.DrawGeometry(null, new Pen(Brushes.White, 2.2), Geometry.Parse(DesignIcon.Paths["cloud"]));
            dc.Pop();
        }
        var bitmap = new RenderTargetBitmap(32, 32, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var png = new MemoryStream();
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        encoder.Save(png);

        var ico = new MemoryStream();
        var w = new BinaryWriter(ico);
        // Header: reserved, type 1 (icon), one image; then its entry: 32×32, no palette, 1 plane,
        // 32 bits per pixel, the PNG's length and its offset (6 + 16 bytes in).
        w.Write((short)0); w.Write((short)1); w.Write((short)1);
        w.Write((byte)32); w.Write((byte)32); w.Write((byte)0); w.Write((byte)0);
        w.Write((short)1); w.Write((short)32); w.Write((int)png.Length); w.Write(22);
        png.WriteTo(ico);
        ico.Position = 0;
        return new System.Drawing.Icon(ico);
    }
}
