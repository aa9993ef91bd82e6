/*
 * Shows the app's settings as one page with a sidebar of tabs: general, account, sync folders,
 * bandwidth, notifications, security and about. Each Render method copies the current values from
 * the shared settings object `_s` and the app state in `App.S` into the controls. The change
 * handlers write the values back to `_s`, call `Save()`, and then restart or re-apply syncing,
 * switch the theme or language, or hand the startup entry to Windows. The `_loading` flag is
 * raised while a Render method sets controls, so handlers that test it do not save values that
 * were only being displayed. Folder and space choices are staged in checkbox lists and only take
 * effect when the save button is clicked.
 */
using RenroTix.Drive.App.Controls;
using RenroTix.Drive.App.Services;
using RenroTix.Drive.App.Windows;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace RenroTix.Drive.App.Pages;

public partial class SettingsPage : UserControl, IRefreshable
{
    /// <summary>
    /// Set while controls are being filled from settings. The handlers that check it return at
    /// once, so showing a value never writes it back.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// Field initializers such as `_s` run before this body, so the settings are already available
    /// when the first tab is shown.
    /// </summary>
    public SettingsPage()
    {
        InitializeComponent();
        // Select only checks the radio button. The explicit Tab_Checked call then sets the panel
        // visibility and the heading for the General tab directly.
        ApplyTexts();
        Select("general");
        Tab_Checked(TabGeneral, new RoutedEventArgs());
        // The app-wide event is subscribed only while the page is loaded, and each Loaded is
        // paired with an Unloaded that removes the handler. The page therefore stops reacting once
        // it leaves the screen.
        Loaded += (_, _) => App.S.SpacesChanged += OnSpacesChanged;
        Unloaded += (_, _) => App.S.SpacesChanged -= OnSpacesChanged;
    }

    // An expiry changed, or spaces loaded after the page was already open.
    private void OnSpacesChanged() => Dispatcher.BeginInvoke(RenderAccount);

    /// <summary>
    /// The single settings object that every page section reads and edits. Each change only becomes
    /// persistent through `_s.Save()`.
    /// </summary>
    private readonly Core.DriveSettings _s = App.S.Settings;

    /// <summary>
    /// Sets every static label and button text from the current language. The language handlers
    /// call it again after `L.Set`, so it has to cover every text that is not rebuilt by a Render
    /// method.
    /// </summary>
    private void ApplyTexts()
    {
        // The sidebar shows icon + text.
        TabGeneral.Content = Ui.NavDark("sliders", Ui.T("General", "عام"));
        TabAccount.Content = Ui.NavDark("user", L.T("settings.account"));
        TabSync.Content = Ui.NavDark("folder", Ui.T("Sync & folders", "المزامنة والمجلدات"));
        TabBandwidth.Content = Ui.NavDark("storage", L.T("settings.bandwidth"));
        TabNotif.Content = Ui.NavDark("bell", L.T("settings.notifications"));
        TabSecurity.Content = Ui.NavDark("shield", L.T("settings.security"));
        TabAbout.Content = Ui.NavDark("info", L.T("settings.about"));

        // In English the label's letters are spread with thin spaces; the Arabic label is the
        // plain word.
        SettingsLabel.Text = Ui.T("S\u2009E\u2009T\u2009T\u2009I\u2009N\u2009G\u2009S", "الإعدادات");
        // The dot is yellow and the text reads Offline only while the sync state is Offline. Every
        // other state counts as connected.
        var offline = App.S.Sync.State == Core.Sync.SyncState.Offline;
        SidebarDot.Fill = Ui.Brush(offline ? "UsageYellow" : "SbOnline");
        SidebarConnection.Text = offline ? Ui.T("Offline", "غير متصل") : Ui.T("Connected", "متصل");
        SidebarProfile.ToolTip = Ui.T("Account", "الحساب");

        // Who is signed in and every space with how full it is - on the account page.
        AcSignedIn.Text = L.T("acct.signedin");
        AcManage.Text = L.T("acct.manage");
        AcSpacesTitle.Text = L.T("acct.spaces");
        BtnSignOut.Content = L.T("acct.signout");

        SyFolderLbl.Text = L.T("sync.folder");
        BtnMove.Content = L.T("sync.move");
        SySpacesLbl.Text = L.T("sync.spaces");
        SySelLbl.Text = L.T("sync.selective");
        SySelSub.Text = L.T("sync.selective.sub");
        BtnSyncSave.Content = L.T("sync.save");
        SySaved.Text = L.T("sync.saved");
        BwUpLbl.Text = L.T("bw.upload");
        BwDnLbl.Text = L.T("bw.download");
        // The chained assignment gives the upload and download controls the same text.
        BwUpNone.Content = BwDnNone.Content = L.T("bw.unlimited");
        // The limit radio buttons carry no text of their own.
        BwUpLimit.Content = BwDnLimit.Content = "";
        BwUpUnit.Text = BwDnUnit.Text = L.T("bw.kbps");
        BwParLbl.Text = L.T("bw.parallel");
        BtnBwSave.Content = L.T("sync.save");
        BwSaved.Text = L.T("sync.saved");
        NfEnable.Content = L.T("notif.enable");
        NfOther.Content = L.T("notif.other");
        NfStartup.Content = L.T("setup.startup");
        NfSub.Text = L.T("notif.sub");
        ScTitle.Text = L.T("sec.title");
        ScSub.Text = L.T("sec.sub");
        ScEnable.Content = L.T("sec.enable");
        ScOnStart.Content = L.T("sec.onstart");
        ScIdleLbl.Text = L.T("sec.idle");
        BtnPinChange.Content = L.T("sec.change");
        BtnLockNow.Content = L.T("sec.locknow");
        ScDevicesLink.Text = L.T("sec.devices");
        AbVersion.Text = L.F("about.version", AppServices.Version);
        AbCopyright.Text = L.T("about.copyright");
        BtnCheck.Content = L.T("about.check");
        BtnDownload.Content = L.T("blocked.download");
        AbLangLbl.Text = L.T("about.lang");
        AbThemeLbl.Text = L.T("about.theme");
        BtnPrivacy.Content = L.T("about.privacy");
        BtnTerms.Content = L.T("about.terms");
        BtnSupport.Content = L.T("about.support");
        BtnLogs.Content = L.T("about.logs");
    }

    /// <summary>
    /// Re-renders every section from the current settings and app state. It is also run after a
    /// language change so that texts built in code pick up the new language.
    /// </summary>
    public void Refresh()
    {
        RenderAccount();
        RenderSync();
        RenderBandwidth();
        RenderNotif();
        RenderSecurity();
        RenderAbout();
        RenderGeneral();
    }

    // Only one page shows at a time; the sidebar picks which one.
    public void Select(string tab)
    {
        (tab switch
        {
            "general" => TabGeneral,
            "sync" => TabSync,
            "bandwidth" => TabBandwidth,
            "notif" => TabNotif,
            "security" => TabSecurity,
            "about" => TabAbout,
            _ => TabAccount,
        }).IsChecked = true;
    }

    /// <summary>
    /// Shows the panel whose name matches the checked tab's Tag and hides all the others. The null
    /// check skips calls made before the named panels exist.
    /// </summary>
    private void Tab_Checked(object sender, RoutedEventArgs e)
    {
        if (!(sender is RadioButton { Tag: string tag }) || PAccount is null || PGeneral is null) return;
        PGeneral.Visibility = tag == "general" ? Visibility.Visible : Visibility.Collapsed;
        // General has its own heading text. Every tag not listed in the switch gets the About
        // heading.
        SettingsHeading.Text = tag == "general" ? Ui.T("General", "عام") : tag switch
        {
            "account" => L.T("settings.account"),
            "sync" => Ui.T("Sync & folders", "المزامنة والمجلدات"),
            "bandwidth" => L.T("settings.bandwidth"),
            "notif" => L.T("settings.notifications"),
            "security" => L.T("settings.security"),
            _ => L.T("settings.about"),
        };
        // Only the General page has a subtitle and the saved-changes line; every other page clears
        // or hides them.
        SettingsSub.Text = tag == "general" ? Ui.T("Customize how RenroTix Drive works on this PC.", "خصّص طريقة عمل RenroTix Drive على هذا الجهاز.") : "";
        GeneralSaved.Visibility = tag == "general" ? Visibility.Visible : Visibility.Collapsed;
        PAccount.Visibility = tag == "account" ? Visibility.Visible : Visibility.Collapsed;
        PSync.Visibility = tag == "sync" ? Visibility.Visible : Visibility.Collapsed;
        PBandwidth.Visibility = tag == "bandwidth" ? Visibility.Visible : Visibility.Collapsed;
        PNotif.Visibility = tag == "notif" ? Visibility.Visible : Visibility.Collapsed;
        PSecurity.Visibility = tag == "security" ? Visibility.Visible : Visibility.Collapsed;
        PAbout.Visibility = tag == "about" ? Visibility.Visible : Visibility.Collapsed;
    }

    // ---- account -------------------------------------------------------
    // Space cards are built in code.
    private void RenderAccount()
    {
        GeneralName.Text = SidebarName.Text = _s.UserName;
        GeneralInitials.Text = SidebarInitials.Text = Ui.Initials(_s.UserName);
        // Only non-team spaces count toward the summary. For example, two personal spaces and one
        // team space give a count of 2, and the team space's quota is left out of the total.
        var spaces = App.S.Spaces?.Spaces?.Where(s => !s.Team).ToList() ?? new();
        GeneralQuota.Text = Ui.T($"{spaces.Count} cloud spaces · ", $"{spaces.Count} مساحات سحابية · ")
            + Core.Sync.SyncEngine.FormatSize(spaces.Sum(s => s.Quota)) + Ui.T(" total", " إجمالي");
        AcName.Text = _s.UserName;
        AcEmail.Text = _s.UserEmail;
        AcDevice.Text = L.T("acct.device") + ": " + Environment.MachineName + " · Windows";

        // The cards are cleared first so that repeated renders do not stack duplicates.
        AcSpaces.Children.Clear();
        foreach (var s in App.S.Spaces?.Spaces ?? new())
        {
            var card = new Border { Style = (Style)FindResource("Card"), Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 0, 0, 8) };
            var stack = new StackPanel();
            // The title adds the role for team spaces, and adds the stopped state when the space
            // is not in SelectedSpaces.
            stack.Children.Add(new TextBlock
            {
                Text = s.DisplayName + (s.Team ? "  ·  " + Services.Teams.RoleName(s.Role) : "") + (_s.SelectedSpaces.Contains(s.Id) ? "" : "  ·  " + L.T("state.stopped")),
                FontWeight = FontWeights.SemiBold,
            });
            // Team spaces show their owner instead of usage, because their storage is not the
            // user's. The expiry is appended only when ExpiresAt is non-empty.
            stack.Children.Add(new TextBlock
            {
                Text = s.Team
                    ? Ui.T($"Team space — its plan and storage belong to {s.OwnerName}", $"مساحة فريق — باقتها ومساحتها تخص {s.OwnerName}")
                    : L.F("home.used", Core.Sync.SyncEngine.FormatSize(s.Used), Core.Sync.SyncEngine.FormatSize(s.Quota))
                        + (s.ExpiresAt.Length > 0 ? "  ·  " + L.F("home.expires", s.ExpiresAt) : ""),
                Style = (Style)FindResource("Small"),
            });

            card.Child = stack;
            AcSpaces.Children.Add(card);
        }
    }

    private void Manage_Click(object sender, RoutedEventArgs e) => AppServices.OpenUrl(App.S.Links.WebUrl);

    /// <summary>
    /// Signing out keeps local files. The main window is force-closed and the app then runs sign-in
    /// and setup again. If either window returns false, the app quits. Otherwise sync starts before
    /// the main window is shown.
    /// </summary>
    private async void SignOut_Click(object sender, RoutedEventArgs e)
    {
        if (!ConfirmDialog.Ask(L.T("acct.signout.sub"), L.T("acct.signout.title"), L.T("acct.signout.keep")))
            return;
        await App.S.SignOutAsync(keepFiles: true);
        (Window.GetWindow(this) as MainWindow)?.ForceClose();
        if (!await SignInWindow.RunAsync()) { App.Instance.QuitNow(); return; }
        if (!await SetupWindow.RunAsync()) { App.Instance.QuitNow(); return; }
        await App.Instance.StartSyncAsync();
        App.Instance.ShowMain();
    }

    // ---- sync folders --------------------------------------------------
    // Checkbox changes are staged until the save button is clicked.
    private readonly List<CheckBox> _spaceBoxes = new();
    /// <summary>
    /// Folder checkboxes per space id, with each Tag holding the folder's path. Only spaces that
    /// were selected at render time have an entry.
    /// </summary>
    private readonly Dictionary<int, List<CheckBox>> _folderBoxes = new();

    /// <summary>
    /// Rebuilds the space list and the folder tree. The staging lists are cleared together with the
    /// visible children so that both stay in step.
    /// </summary>
    private void RenderSync()
    {
        SyFolder.Text = App.RootFolder;
        SySpaces.Children.Clear();
        _spaceBoxes.Clear();
        SyTree.Children.Clear();
        _folderBoxes.Clear();
        foreach (var s in App.S.Spaces?.Spaces ?? new())
        {
            var cb = new CheckBox
            {
                Content = s.DisplayName + (s.Team ? Ui.T("  ·  team space, you are ", "  ·  مساحة فريق، دورك ") + Services.Teams.RoleName(s.Role) : ""),
                IsChecked = _s.SelectedSpaces.Contains(s.Id),
                Tag = s.Id,
            };
            SySpaces.Children.Add(cb);
            _spaceBoxes.Add(cb);

            // Unselected spaces get a space checkbox but no folder tree.
            if (!_s.SelectedSpaces.Contains(s.Id)) continue;
            // The folder tree comes from the local index, or from the disk while the index has no folders yet.
            var dirs = App.S.Sync.IndexFor(s.Id)?.Children("")
                .Where(c => c.IsDir).Select(c => c.Path).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList() ?? new();
            if (dirs.Count == 0)
            {
                var engine = App.S.Sync.EngineFor(s.Id);
                if (engine != null && Directory.Exists(engine.Root))
                    dirs = Directory.GetDirectories(engine.Root).Select(Path.GetFileName).Where(n => n != null && !n!.StartsWith(".hg-")).ToList()!;
            }

            // Excluded folders that are not in that list are still shown, unticked.
            _s.ExcludedFolders.TryGetValue(s.Id, out var excluded);
            // A space with no exclusion entry is treated as having no excluded folders.
            excluded ??= new();
            SyTree.Children.Add(new TextBlock { Text = s.Label, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 4) });
            var boxes = new List<CheckBox>();
            // Example: with dirs ["Docs", "Photos"] and excluded ["photos", "Old"], the boxes are
            // Docs (ticked), Photos and Old (both unticked). Distinct and Contains ignore case, so
            // "photos" does not add a second Photos box.
            foreach (var p in dirs.Concat(excluded.Where(x => !dirs.Contains(x, StringComparer.OrdinalIgnoreCase))).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var child = new CheckBox
                {
                    Content = p,
                    IsChecked = !excluded.Contains(p, StringComparer.OrdinalIgnoreCase),
                    Tag = p,
                    Margin = new Thickness(16, 2, 0, 2),
                    FlowDirection = FlowDirection.LeftToRight,
                };
                SyTree.Children.Add(child);
                boxes.Add(child);
            }
            _folderBoxes[s.Id] = boxes;
        }
    }

    // Moving the whole folder: syncing stops first, the contents are moved or copied,
    // and Explorer gets the new location.
    private void Move_Click(object sender, RoutedEventArgs e)
    {
        // The dialog result is compared with true because ShowDialog returns a nullable bool.
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = L.T("sync.folder") };
        if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
        var target = dlg.FolderName;
        // Pick the folder itself: if the chosen one is not empty, the drive folder goes inside it.
        if (Directory.Exists(target) && Directory.EnumerateFileSystemEntries(target).Any())
            target = Path.Combine(target, "RenroTix Drive");
        var source = App.RootFolder;
        if (string.Equals(source, target, StringComparison.OrdinalIgnoreCase)) return;
        // A folder inside the current one would be copied into itself without end, and the delete
        // of the old folder would take the copy with it.
        if (target.StartsWith(source.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            ConfirmDialog.Ask(Ui.T("Choose a folder outside the current RenroTix Drive folder.", "اختر مجلداً خارج مجلد RenroTix Drive الحالي."),
                L.T("sync.move"), L.T("ok"), null, false);
            return;
        }
        string? leftBehind = null;

        // Syncing is stopped before any file is touched, and it is restarted after the try block
        // whether or not the move succeeds.
        App.S.Sync.StopAll();
        try
        {
            if (Directory.Exists(source))
            {
                // A single Directory.Move is used only when both paths are on the same root and
                // the target does not exist yet. An existing empty target, or a different drive,
                // takes the copy-then-delete path.
                if (Path.GetPathRoot(source)?.Equals(Path.GetPathRoot(target), StringComparison.OrdinalIgnoreCase) == true
                    && !Directory.Exists(target))
                    Directory.Move(source, target);
                else
                {
                    // The copy must finish before the delete. If the copy throws, the delete is
                    // skipped and the source stays in place. Once the copy is whole the new folder
                    // takes over, so a file held open in the old one only leaves part of it behind.
                    CopyDir(source, target);
                    // A failed delete does not undo the move. Its message is kept and shown after
                    // the new folder has been saved.
                    try { Directory.Delete(source, true); }      // items outside the folder are never touched
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { leftBehind = ex.Message; }
                }
            }
            else Directory.CreateDirectory(target);

            // A space that had its own folder under the old one follows to the new one.
            foreach (var key in _s.SpaceFolders.Keys.ToList())
            {
                var sf = _s.SpaceFolders[key];
                if (sf.Equals(source, StringComparison.OrdinalIgnoreCase)) _s.SpaceFolders[key] = target;
                else if (sf.StartsWith(source.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    _s.SpaceFolders[key] = Path.Combine(target, sf[(source.TrimEnd(Path.DirectorySeparatorChar).Length + 1)..]);
            }
            _s.RootFolder = target;
            // The new root and the remapped space folders are saved together before Explorer is
            // pointed at the new location.
            _s.Save();
            Services.ExplorerIntegration.Register(target, "RenroTix Drive");
            if (leftBehind != null) ConfirmDialog.Ask(L.F("err.generic", leftBehind), L.T("sync.move"), L.T("ok"), null, false);
        }
        catch (Exception ex) { ConfirmDialog.Ask(L.F("err.generic", ex.Message), L.T("sync.move"), L.T("ok"), null, false); }
        // The sync restart is not awaited, so the folder list redraws at once.
        _ = App.Instance.StartSyncAsync();
        RenderSync();
    }

    /// <summary>
    /// Copies the folder tree recursively and overwrites files that already exist at the
    /// destination with the same name.
    /// </summary>
    private static void CopyDir(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
        foreach (var d in Directory.GetDirectories(from)) CopyDir(d, Path.Combine(to, Path.GetFileName(d)));
    }

    /// <summary>
    /// Commits the staged choices. It saves the selected spaces, merges the known spaces, and
    /// records the exclusions per space while deleting excluded folders on disk. Only then does it
    /// save and restart sync so the engines start with the new lists.
    /// </summary>
    private async void SyncSave_Click(object sender, RoutedEventArgs e)
    {
        _s.SelectedSpaces = _spaceBoxes.Where(b => b.IsChecked == true).Select(b => (int)b.Tag!).ToList();
        // Every space the server lists is remembered, together with the ones known before.
        _s.KnownSpaces = (App.S.Spaces?.Spaces?.Select(sp => sp.Id) ?? Enumerable.Empty<int>()).Union(_s.KnownSpaces ?? new()).ToList();
        // Unticked folders are excluded from syncing.
        foreach (var (id, boxes) in _folderBoxes)
        {
            var excluded = boxes.Where(b => b.IsChecked != true).Select(b => (string)b.Tag!).ToList();
            // A space with nothing unticked loses its entry instead of keeping an empty list.
            if (excluded.Count == 0) _s.ExcludedFolders.Remove(id);
            else _s.ExcludedFolders[id] = excluded;

            // Unticked folders that are already on disk are removed locally, along with their index records.
            var engine = App.S.Sync.EngineFor(id);
            // Without an engine there is no local path for the space, so only the exclusion is
            // recorded.
            if (engine == null) continue;
            foreach (var p in excluded)
            {
                var entry = engine.ToLocal(p);
                // A folder that fails to delete is skipped and the loop goes on with the next one.
                try
                {
                    if (Directory.Exists(entry)) Directory.Delete(entry, true);
                    App.S.Sync.IndexFor(id)?.Remove(p, true);
                }
                catch { }
            }
        }
        _s.Save();
        await App.Instance.StartSyncAsync();
        SySaved.Visibility = Visibility.Visible;
        RenderSync();
    }

    // ---- bandwidth -----------------------------------------------------
    private void RenderBandwidth()
    {
        BwUpNone.IsChecked = _s.UploadKbps <= 0;
        BwUpLimit.IsChecked = _s.UploadKbps > 0;
        BwUp.Text = _s.UploadKbps > 0 ? _s.UploadKbps.ToString() : "1024";
        BwDnNone.IsChecked = _s.DownloadKbps <= 0;
        BwDnLimit.IsChecked = _s.DownloadKbps > 0;
        BwDn.Text = _s.DownloadKbps > 0 ? _s.DownloadKbps.ToString() : "4096";
        // The choices are added only once, because this method runs on every Refresh.
        if (BwPar.Items.Count == 0)
            foreach (var n in new[] { 1, 2, 3, 4, 6, 8 }) BwPar.Items.Add(n);
        // A stored count that is not one of the choices, such as 5, shows as 4.
        BwPar.SelectedItem = BwPar.Items.Contains(_s.ParallelTransfers) ? _s.ParallelTransfers : 4;
    }

    private async void BwSave_Click(object sender, RoutedEventArgs e)
    {
        // A limit is stored only when its option is ticked and the text parses to a positive
        // number. Text such as "abc" or "0" saves 0, which means unlimited.
        _s.UploadKbps = BwUpLimit.IsChecked == true && long.TryParse(BwUp.Text, out var up) && up > 0 ? up : 0;
        _s.DownloadKbps = BwDnLimit.IsChecked == true && long.TryParse(BwDn.Text, out var dn) && dn > 0 ? dn : 0;
        _s.ParallelTransfers = BwPar.SelectedItem is int n ? n : 4;
        _s.Save();
        // When spaces are already loaded, the new settings are applied to the running sync
        // directly. Otherwise a full sync start is awaited.
        if (App.S.Spaces is { } full) App.S.Sync.Apply(full, startEngines: true);   // next transfer picks the new limits up
        else await App.Instance.StartSyncAsync();
        BwSaved.Visibility = Visibility.Visible;
    }

    // ---- notifications & startup ---------------------------------------
    private void RenderNotif()
    {
        _loading = true;
        NfEnable.IsChecked = _s.Notifications;
        NfOther.IsChecked = _s.NotifyOtherDevices;
        NfStartup.IsChecked = _s.LaunchAtStartup;
        _loading = false;
        // Not awaited: a packaged app may then replace the stored startup value with the state
        // Windows reports.
        _ = ShowWindowsStartupStateAsync(NfStartup);
    }

    // Turning it off is remembered, turning it back on is handed to Windows,
    // which is the only place that may switch a startup entry back on.
    private void Notif_Click(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        // The change is measured before the setting is overwritten. Windows is involved only when
        // the startup box actually flipped.
        var changedStartup = _s.LaunchAtStartup != (NfStartup.IsChecked == true);
        _s.Notifications = NfEnable.IsChecked == true;
        _s.NotifyOtherDevices = NfOther.IsChecked == true;
        _s.LaunchAtStartup = NfStartup.IsChecked == true;
        _s.Save();
        if (changedStartup) _ = ApplyStartupAsync(NfStartup, null);
    }

    /// <summary>
    /// Only packaged apps ask Windows for the startup state. Unavailable leaves the box showing the
    /// stored setting.
    /// </summary>
    private async Task ShowWindowsStartupStateAsync(CheckBox box)
    {
        if (!PackageInfo.IsPackaged) return;
        var state = await StartupRegistration.GetStateAsync();
        if (state == StartupState.Unavailable) return;
        _loading = true;
        box.IsChecked = state == StartupState.On;
        _loading = false;
    }

    /// <summary>
    /// Turning startup off, or turning it on when Windows accepts, needs nothing more. When Windows
    /// reports the entry as off by the user or by policy, the box and the setting are reverted to
    /// off.
    /// </summary>
    private async Task ApplyStartupAsync(CheckBox box, TextBlock? status)
    {
        var on = box.IsChecked == true;
        var result = await StartupRegistration.SetAsync(on);
        if (!on || result is not (StartupState.OffByUser or StartupState.OffByPolicy)) return;

        // The user (or the organisation) has switched it off in Windows: do not fight that.
        _loading = true;
        box.IsChecked = false;
        _loading = false;
        _s.LaunchAtStartup = false;
        _s.Save();
        if (result == StartupState.OffByPolicy)
        {
            var policy = Ui.T("Your organisation does not allow apps to start with Windows on this PC.", "لا تسمح جهة عملك بتشغيل التطبيقات مع ويندوز على هذا الجهاز.");
            // On the General page the message goes to its status line. The Notifications page gets
            // a dialog instead.
            if (status != null) status.Text = policy;
            else ConfirmDialog.Ask(policy, Ui.T("Start with Windows", "التشغيل مع ويندوز"), L.T("ok"), Ui.T("Close", "إغلاق"), false);
            return;
        }
        // The settings page is opened only when the first button of the dialog is chosen.
        if (ConfirmDialog.Ask(
            Ui.T("Start with Windows was turned off in Windows Settings → Apps → Startup. Only Windows can turn it back on: open that page and switch RenroTix Drive on.",
                "تم إيقاف التشغيل مع ويندوز من إعدادات ويندوز ← التطبيقات ← بدء التشغيل. لا يمكن إعادة تشغيله إلا من هناك: افتح الصفحة وفعّل RenroTix Drive."),
            Ui.T("Start with Windows", "التشغيل مع ويندوز"), Ui.T("Open Windows Settings", "فتح إعدادات ويندوز"), Ui.T("Close", "إغلاق"), false))
            AppServices.OpenStartupSettings();
    }

    // ---- security ------------------------------------------------------
    private void RenderSecurity()
    {
        _loading = true;
        var on = App.S.Pin.IsEnabled;
        ScEnable.IsChecked = on;
        ScOptions.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        ScOnStart.IsChecked = _s.LockOnStart;
        // Zero minutes stands for never locking when idle.
        if (ScIdle.Items.Count == 0)
            foreach (var m in new[] { 0, 1, 5, 10, 30, 60 })
                ScIdle.Items.Add(new ComboBoxItem { Content = m == 0 ? L.T("sec.idle.never") : L.F("sec.idle.min", m), Tag = m });
        // A stored value that matches no item, such as 15, selects the first item, which is never.
        ScIdle.SelectedItem = ScIdle.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (int)i.Tag! == _s.LockAfterMinutes) ?? ScIdle.Items[0];
        _loading = false;
    }

    /// <summary>
    /// Turning the lock on requires a new PIN to be set, and turning it off requires the current
    /// one. A cancelled dialog puts the checkbox back to its earlier state. The page is then
    /// rendered again and navigated back to security.
    /// </summary>
    private void ScEnable_Click(object sender, RoutedEventArgs e)
    {
        if (ScEnable.IsChecked == true)
        {
            if (!PinDialog.SetNew(Window.GetWindow(this))) { ScEnable.IsChecked = false; return; }
            Msg(L.T("sec.done"));
        }
        else
        {
            if (!PinDialog.VerifyCurrent(Window.GetWindow(this))) { ScEnable.IsChecked = true; return; }
            App.S.Pin.Clear();
            Msg(L.T("sec.removed"));
        }
        RenderSecurity();
        (Window.GetWindow(this) as MainWindow)?.Navigate("settings", "security");
    }

    private void ScOpt_Click(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        _s.LockOnStart = ScOnStart.IsChecked == true;
        _s.Save();
    }

    // The idle time is saved as soon as it is chosen.
    private void ScIdle_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Setting SelectedItem during RenderSecurity raises this event as well; `_loading` keeps
        // that from saving.
        if (_loading || ScIdle.SelectedItem is not ComboBoxItem it) return;
        _s.LockAfterMinutes = (int)it.Tag!;
        _s.Save();
    }

    private void PinChange_Click(object sender, RoutedEventArgs e)
    {
        if (PinDialog.Change(Window.GetWindow(this))) Msg(L.T("sec.done"));
    }

    private void LockNow_Click(object sender, RoutedEventArgs e) => App.Instance.Lock();

    /// <summary>
    /// One status line shared by the security actions.
    /// </summary>
    private void Msg(string m) { ScMsg.Text = m; ScMsg.Visibility = Visibility.Visible; }

    // ---- about ---------------------------------------------------------
    private void RenderAbout()
    {
        _loading = true;
        // The interface is offered in English and Arabic.
        if (AbLang.Items.Count == 0)
        {
            AbLang.Items.Add(new ComboBoxItem { Content = "English", Tag = "en" });
            AbLang.Items.Add(new ComboBoxItem { Content = "العربية", Tag = "ar" });
        }
        // Selects the item whose Tag matches the stored language.
        AbLang.SelectedItem = AbLang.Items.Cast<ComboBoxItem>().First(i => (string)i.Tag! == _s.Language);
        if (AbTheme.Items.Count == 0)
            foreach (var t in new[] { "system", "light", "dark" })
                AbTheme.Items.Add(new ComboBoxItem { Content = L.T("theme." + t), Tag = t });
        AbTheme.SelectedItem = AbTheme.Items.Cast<ComboBoxItem>().First(i => (string)i.Tag! == _s.Theme);
        _loading = false;
        // Starts from the last cached app state. The Check button fetches a fresh one.
        RenderUpdate(App.S.AppState);
    }

    // A packaged app is updated through the Microsoft Store, so the manual check is hidden there.
    private void RenderUpdate(Core.Api.AppState? st)
    {
        if (PackageInfo.IsPackaged)
        {
            // A newer version, when the state reports one, is noted after the Store text. The
            // Download button is reused to open the Store.
            AbUpdate.Text = Ui.T("Updates are automatic through the Microsoft Store.", "التحديثات تلقائية عبر Microsoft Store.")
                            + (st?.UpdateAvailable == true ? "  " + L.F("about.update", st.LatestVersion) : "");
            BtnCheck.Visibility = Visibility.Collapsed;
            BtnDownload.Content = Ui.T("Open in Microsoft Store", "فتح في Microsoft Store");
            BtnDownload.Visibility = Visibility.Visible;
            return;
        }
        // With no state yet, the text is blank and the download button is hidden.
        if (st is null) { AbUpdate.Text = ""; BtnDownload.Visibility = Visibility.Collapsed; return; }
        AbUpdate.Text = st.UpdateAvailable ? L.F("about.update", st.LatestVersion) : L.T("about.uptodate");
        // The download button needs both an available update and a non-empty download URL.
        BtnDownload.Visibility = st.UpdateAvailable && st.Links.DownloadUrl.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void Check_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled while the request runs, so checks cannot overlap.
        BtnCheck.IsEnabled = false;
        var st = await App.S.RefreshAppStateAsync();
        RenderUpdate(st);
        BtnCheck.IsEnabled = true;
    }

    private void Download_Click(object sender, RoutedEventArgs e) => AppServices.OpenUrl(App.S.UpdateUrl);

    // A new language re-applies every text on this page.
    private void Lang_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The language is also set on the API client. `L.Set` must run before ApplyTexts and
        // Refresh so that they read texts in the new language.
        if (_loading || AbLang.SelectedItem is not ComboBoxItem it) return;
        _s.Language = (string)it.Tag!;
        _s.Save();
        App.S.Api.Language = _s.Language;
        L.Set(_s.Language);
        ApplyTexts();
        Refresh();
    }

    private void Theme_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || AbTheme.SelectedItem is not ComboBoxItem it) return;
        _s.Theme = (string)it.Tag!;
        _s.Save();
        App.Instance.ApplyTheme(_s.Theme);
    }

    private void Privacy_Click(object sender, RoutedEventArgs e) => AppServices.OpenUrl(App.S.Links.PrivacyUrl);
    private void Terms_Click(object sender, RoutedEventArgs e) => AppServices.OpenUrl(App.S.Links.TermsUrl);
    private void Support_Click(object sender, RoutedEventArgs e) => AppServices.OpenUrl(App.S.Links.SupportUrl);
    /// <summary>
    /// Opens the folder that holds the log file, with the path passed through
    /// PackageInfo.ExplorerPath.
    /// </summary>
    private void Logs_Click(object sender, RoutedEventArgs e) => AppServices.OpenFolder(PackageInfo.ExplorerPath(Path.GetDirectoryName(Core.DriveSettings.LogFile)!));

    // The way back leaves Settings for the drive's home page.
    private void BackToDrive_Click(object sender, RoutedEventArgs e) => (Window.GetWindow(this) as MainWindow)?.Navigate("home");

    // The profile card at the bottom lands on the account page.
    private void SidebarProfile_Click(object sender, RoutedEventArgs e) => Select("account");

    // ---- general -------------------------------------------------------
    private void RenderGeneral()
    {
        _loading = true;
        GeneralStartup.IsChecked = _s.LaunchAtStartup;
        GeneralNotifications.IsChecked = _s.Notifications;
        if (GeneralLanguage.Items.Count == 0)
        {
            GeneralLanguage.Items.Add(new ComboBoxItem { Content = "English", Tag = "en" });
            GeneralLanguage.Items.Add(new ComboBoxItem { Content = "العربية", Tag = "ar" });
        }
        GeneralLanguage.SelectedItem = GeneralLanguage.Items.Cast<ComboBoxItem>().First(i => (string)i.Tag! == _s.Language);
        if (GeneralTheme.Items.Count == 0)
            foreach (var t in new[] { "system", "light", "dark" })
                GeneralTheme.Items.Add(new ComboBoxItem { Content = t == "system" ? Ui.T("Follow Windows", "اتباع ويندوز") : L.T("theme." + t), Tag = t });
        GeneralTheme.SelectedItem = GeneralTheme.Items.Cast<ComboBoxItem>().First(i => (string)i.Tag! == _s.Theme);
        _loading = false;
        // As on the Notifications page, Windows may replace the stored startup state for a
        // packaged app.
        _ = ShowWindowsStartupStateAsync(GeneralStartup);
    }

    /// <summary>
    /// Saves both options at once and confirms on the saved line. An exception from saving shows
    /// its message there instead.
    /// </summary>
    private void GeneralOption_Click(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        try
        {
            var changedStartup = _s.LaunchAtStartup != (GeneralStartup.IsChecked == true);
            _s.LaunchAtStartup = GeneralStartup.IsChecked == true;
            _s.Notifications = GeneralNotifications.IsChecked == true;
            _s.Save();
            GeneralSaved.Text = Ui.T("✓ All changes saved", "✓ تم حفظ التغييرات");
            if (changedStartup) _ = ApplyStartupAsync(GeneralStartup, GeneralSaved);
        }
        catch (Exception ex) { GeneralSaved.Text = ex.Message; }
    }

    private void GeneralLanguage_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || GeneralLanguage.SelectedItem is not ComboBoxItem it) return;
        _s.Language = (string)it.Tag!;
        _s.Save();
        App.S.Api.Language = _s.Language;
        L.Set(_s.Language);
        ApplyTexts();
        Refresh();
        // The page's flow direction is taken from L.Flow, so the layout mirrors for a
        // right-to-left language.
        FlowDirection = L.Flow;
    }

    private void GeneralTheme_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || GeneralTheme.SelectedItem is not ComboBoxItem it) return;
        _s.Theme = (string)it.Tag!;
        _s.Save();
        App.Instance.ApplyTheme(_s.Theme);
    }

    private void BackupFolder_Click(object sender, RoutedEventArgs e)
    {
        // The chosen folder is passed to the upload window together with the first space whose
        // Kind does not contain "shared", ignoring case, and the name "Backups". The space is null
        // when there is none.
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = Ui.T("Choose a folder to back up", "اختر مجلدًا لنسخه احتياطيًا") };
        var owner = Window.GetWindow(this);
        if (dlg.ShowDialog(owner) == true)
            UploadWindow.ShowUpload(owner!, [dlg.FolderName], App.S.Spaces?.Spaces?.FirstOrDefault(s => !s.Kind.Contains("shared", StringComparison.OrdinalIgnoreCase)), "Backups");
    }
}
