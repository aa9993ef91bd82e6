/*
 * Renders the home dashboard from the sync engine and the account's spaces: sync status, storage
 * totals, an attention card, live progress, one card per selected space and recent activity. The
 * page subscribes to sync and space change events while it is loaded. Each event queues a full
 * `Refresh` on the UI thread, which rebuilds every section from current state instead of patching
 * it. The Attention button's `Tag`, set during `Refresh`, decides what `Review_Click` does, so
 * both must change together.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RenroTix.Drive.App.Controls;
using RenroTix.Drive.App.Services;
using RenroTix.Drive.App.Windows;
using RenroTix.Drive.Core.Sync;

namespace RenroTix.Drive.App.Pages;

/// <summary>
/// Home. The one question it answers when a customer opens it: "is my data
/// safe right now?" Everything else is secondary.
///
/// A shared team space must not count against the account's own storage, so the
/// quota figures below only ever use space that is really yours.
/// </summary>
public partial class HomePage : UserControl, IRefreshable
{
    public HomePage()
    {
        InitializeComponent();
        BtnUpload.Content = Ui.ButtonContent("upload", Ui.T("Upload", "رفع"), "OnPrimary", false);
        BtnUpload.ToolTip = Ui.T(
            "Choose files, or drag files and folders into this window.",
            "اختر الملفات أو اسحب الملفات والمجلدات إلى هذه النافذة.");
        ViewAll.Content = Ui.ButtonContent("arrow", Ui.T("View all", "عرض الكل"), "Primary");
        BtnPause.Content = L.T("home.pause");
        BtnSyncNow.Content = L.T("home.syncnow");

        // Subscribing on Loaded and detaching on Unloaded means a page that has left the window is
        // no longer reachable through the services' events, and each return to the page starts
        // from a fresh `Refresh`.
        Loaded += (_, _) =>
        {
            App.S.Sync.Changed += OnChanged;
            App.S.SpacesChanged += OnChanged;
            Refresh();
        };
        Unloaded += (_, _) =>
        {
            App.S.Sync.Changed -= OnChanged;
            App.S.SpacesChanged -= OnChanged;
        };
    }

    /// <summary>
    /// `BeginInvoke` queues `Refresh` on the thread that owns the page's controls and does not make
    /// the event raiser wait for the redraw.
    /// </summary>
    private void OnChanged() => Dispatcher.BeginInvoke(new System.Action(Refresh));

    /// <summary>
    /// Home deals only in the spaces selected on this computer.
    /// </summary>
    public void Refresh()
    {
        var sync = App.S.Sync;
        var state = sync.State;

        // Takes the first word of the user name, with empty entries dropped, so "Ana  Maria" gives
        // "Ana"; a blank name falls back to "there".
        var first = (App.S.Settings.UserName.Split(' ', System.StringSplitOptions.RemoveEmptyEntries)).FirstOrDefault() ?? "there";
        Greeting.Text = Ui.T(
            (DateTime.Now.Hour < 12 ? "Good morning, " : DateTime.Now.Hour < 18 ? "Good afternoon, " : "Good evening, ") + first,
            "مرحبًا، " + first);

        // Status card
        var color = state == Core.Sync.SyncState.Idle ? "Success" : state == Core.Sync.SyncState.Syncing ? "Primary" : "Warning";
        // State maps to a colour: Idle to Success, Syncing to Primary, and anything else to
        // Warning. The badge uses the "Soft" variant of that colour.
        StateBadge.Background = Ui.Brush(color + "Soft");
        StateTitle.Foreground = StateIcon.Foreground = Ui.Brush(color);
        StateIcon.Kind = state == Core.Sync.SyncState.Idle ? "check" : state == Core.Sync.SyncState.Syncing ? "refresh" : "warning";
        StateTitle.Text = state == Core.Sync.SyncState.Idle ? Ui.T("Everything is up to date", "كل الملفات محدّثة") : App.StateText(state);
        StateSub.Text = sync.LastSyncedAt is { } at ? L.F("home.lastsync", TrayPopupWindow.Ago(at)) : L.T("home.never");
        var pause = SyncControls.PauseNote();
        // A non-empty pause note replaces the last-sync line, so a paused engine never shows only
        // its old sync time.
        if (pause is { Length: > 0 }) StateSub.Text = pause;
        SyncControls.Render(BtnSyncCtl, primary: false);

        // Only spaces selected in settings are used. The engine's own list is used only when the
        // space list is null; a loaded list with nothing selected gives an empty page.
        var mine = App.S.Spaces?.Spaces.Where(s => App.S.Settings.SelectedSpaces.Contains(s.Id)).ToList()
                   ?? sync.Spaces.ToList();
        // Team spaces count toward files and local size but are excluded from the cloud used and
        // quota figures. For example, a 2 GB personal space with a 5 GB quota, plus a 40 GB team
        // space, shows 2 GB of 5 GB.
        var personal = mine.Where(s => !s.Team).ToList();
        FilesTotal.Text = mine.Sum(s => s.Files).ToString("N0");
        SpaceCount.Text = Ui.T(
            $"Across {mine.Count} cloud spaces",
            $"عبر {mine.Count} مساحات سحابية");
        CloudUsed.Text = SyncEngine.FormatSize(personal.Sum(s => s.Used));
        CloudTotal.Text = Ui.T("of " + SyncEngine.FormatSize(personal.Sum(s => s.Quota)) + " total",
            "من إجمالي " + SyncEngine.FormatSize(personal.Sum(s => s.Quota)));
        // Sums `LocalSize` over file entries in each space's index, skipping directories; a space
        // with no index adds 0.
        LocalUsed.Text = SyncEngine.FormatSize(mine.Sum(s =>
            sync.IndexFor(s.Id)?.All().Where(x => !x.IsDir).Sum(x => x.LocalSize) ?? 0));

        // Attention card — only when something is actually wrong
        var full = personal.Any(s => s.Quota > 0 && s.Used >= s.Quota);
        var nearFull = personal.Any(s => s.Quota > 0 && s.Used > s.Quota * 0.9);
        // `warn` covers conflicts, sync errors, and the Offline or Error states.
        var warn = sync.Conflicts > 0 || sync.ErrorCount > 0 || state is Core.Sync.SyncState.Offline or Core.Sync.SyncState.Error;
        Attention.Visibility = warn || full || nearFull ? Visibility.Visible : Visibility.Collapsed;
        // Title precedence: a full quota first, then review, then near full.
        AttentionTitle.Text = full ? L.T("quota.full")
            : warn ? Ui.T("Files need your review", "هناك ملفات تحتاج إلى مراجعة")
            : L.T("quota.near");
        // The text and the button follow the title: a nearly full space leads only when nothing
        // needs review.
        var quota = full || nearFull && !warn;
        // Conflicts take the "both versions are safe" text. Errors, Offline and Error states
        // without conflicts all get the "could not be synced" text.
        AttentionSub.Text = quota
            ? L.T("quota.full.sub")
            : sync.Conflicts > 0 ? Ui.T("Both versions are safe. Review the items that need attention.",
                   "النسختان محفوظتان. راجع العناصر التي تحتاج إلى انتباه.")
            : Ui.T("Some files could not be synced. Review the items that need attention.",
                   "تعذّرت مزامنة بعض الملفات. راجع العناصر التي تحتاج إلى انتباه.");
        BtnReview.Content = Ui.ButtonContent("arrow", quota ? L.T("home.more") : Ui.T("Review", "مراجعة"), "Primary");
        // An empty tag makes `Review_Click` open the activity view.
        BtnReview.Tag = quota ? "quota" : "";
        // These resets run on every refresh because the mass-delete branch below overrides them.
        // Without the reset, the primary style and the delete button would remain after the
        // pending deletions are cleared.
        BtnDeleteToo.Visibility = Visibility.Collapsed;
        BtnReview.ClearValue(FrameworkElement.StyleProperty);

        // Files seen missing from disk must never reach the cloud as deletions -
        // the user has to say so explicitly, and the only default offered is to put them BACK.
        var pendingMassDelete = sync.PendingMassDelete;
        // Pending mass deletions override whatever the attention card would otherwise say. The
        // card also becomes visible even when no other condition applies.
        if (pendingMassDelete > 0)
        {
            Attention.Visibility = Visibility.Visible;
            AttentionTitle.Text = Ui.T(
                $"{pendingMassDelete} files are missing from this PC",
                $"{pendingMassDelete} ملفاً مفقوداً من هذا الجهاز");
            AttentionSub.Text = Ui.T(
                "They were removed or moved out of your RenroTix Drive folder. They have NOT been deleted from the cloud.",
                "حُذفت أو نُقلت من مجلد RenroTix Drive. لم تُحذف من السحابة.");
            BtnReview.Content = Ui.ButtonContent("download", Ui.T("Restore files", "استرجاع الملفات"), "OnPrimary", false);
            BtnReview.Tag = "restore";
            BtnReview.Style = (Style)FindResource("BtnPrimary");
            BtnDeleteToo.Content = Ui.T("Delete from cloud too", "احذفها من السحابة أيضاً");
            BtnDeleteToo.Visibility = Visibility.Visible;
        }
        var progress = sync.CurrentProgress;
        // The progress box shows while a file is in flight or the state is Syncing, even with no
        // current file.
        ProgressBox.Visibility = progress?.CurrentFile is { } || state is Core.Sync.SyncState.Syncing
            ? Visibility.Visible : Visibility.Collapsed;
        if (progress?.CurrentFile is { } f)
        {
            CurrentFile.Text = Path.GetFileName(f);
            // `Max(1, …)` keeps the bar's maximum above zero. A total of 0 or less switches the
            // bar to indeterminate instead.
            Progress.Maximum = Math.Max(1, progress.Total);
            Progress.Value = progress.Done;
            Progress.IsIndeterminate = progress.Total <= 0;
        }
        else
        {
            // With no current file, the box shows the state text in place of a file name.
            CurrentFile.Text = App.StateText(state);
        }
        BtnPause.Content = SyncControls.Label(SyncControls.Current);

        // One card per space, two to a row.
        Spaces.Children.Clear();
        // Counts the cards placed so far; its parity picks the left or right column margins.
        int n = 0;
        foreach (var space in mine)
        {
            var shared = space.Team;
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            // The team icon is used for team spaces, spaces with a team plan, or a kind containing
            // "shared" in any case.
            var tile = Ui.Tile(shared || space.HasTeamPlan || space.Kind.Contains("shared", System.StringComparison.OrdinalIgnoreCase) ? "users" : "cloud", "Primary", "PrimarySoft", 44);
            tile.Margin = new Thickness(0, 0, 14, 0);
            row.Children.Add(tile);

            var col = new System.Windows.Controls.StackPanel { VerticalAlignment = VerticalAlignment.Center };
            col.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = space.Label, FontWeight = FontWeights.SemiBold, FontSize = 16, TextTrimming = TextTrimming.CharacterEllipsis,
            });
            // Team spaces show their owner and your role. Others show the plan name and member
            // count (0 or 1 reads "1 user"), then fall back to "shared" or "personal" based on
            // kind.
            col.Children.Add(Ui.Text(shared
                ? Ui.T($"Team space of {space.OwnerName} · you are {Teams.RoleName(space.Role)}", $"مساحة فريق {space.OwnerName} · دورك {Teams.RoleName(space.Role)}")
                : Ui.T(
                    space.Plan?.Name is { Length: > 0 } ? $"{space.Plan.Name} plan · {(space.Plan.Members <= 1 ? "1 user" : space.Plan.Members + " users")}" : space.Kind.Contains("shared", System.StringComparison.OrdinalIgnoreCase) ? "Shared with your team" : "Personal workspace",
                    space.Plan?.Name is { Length: > 0 } ? $"باقة {space.Plan.Name} · {(space.Plan.Members <= 1 ? "مستخدم واحد" : space.Plan.Members + " مستخدمين")}" : space.Kind.Contains("shared", System.StringComparison.OrdinalIgnoreCase) ? "مشترك مع فريقك" : "مساحتك الشخصية"), "Small"));
            Grid.SetColumn(col, 1);
            row.Children.Add(col);

            var card = new System.Windows.Controls.StackPanel();
            card.Children.Add(row);
            // The value is clamped to the quota, so over-quota usage shows a full bar. A quota of
            // 0 gives a maximum of 1 and an empty bar.
            card.Children.Add(new ProgressBar
            {
                Maximum = Math.Max(1, space.Quota),
                Value = Math.Min(space.Used, space.Quota),
                Margin = new Thickness(58, 14, 0, 8),
            });
            var usage = Ui.Text(
                $"{L.F("home.used", SyncEngine.FormatSize(space.Used), SyncEngine.FormatSize(space.Quota))} · {L.F("home.files", space.Files)}",
                "Small");
            usage.Margin = new Thickness(58, 0, 0, 0);
            card.Children.Add(usage);
            var buttons = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 14, 0, 0),
            };
            var openFolder = new Button
            {
                Content = Ui.ButtonContent("folder", Ui.T("Open folder", "افتح المجلد"), "Text", false),
                Height = 34,
                Padding = new Thickness(12, 0, 12, 0),
                Margin = new Thickness(0, 0, 8, 0),
                ToolTip = Ui.T("Open in File Explorer", "افتح في مستكشف الملفات"),
            };
            // `FolderFor` runs at click time, so the folder path is resolved when the button is
            // pressed.
            openFolder.Click += (_, _) => AppServices.OpenFolder(sync.FolderFor(space));
            var open = new Button
            {
                Content = Ui.ButtonContent("arrow", Ui.T("Open", "فتح"), "OnPrimary"),
                Style = (Style)FindResource("BtnPrimary"),
                Height = 34,
                MinWidth = 84,
                Padding = new Thickness(14, 0, 12, 0),
                ToolTip = Ui.T("Show these files in RenroTix Drive", "اعرض هذه الملفات داخل RenroTix Drive"),
            };
            // Does nothing when the hosting window is not a `MainWindow`.
            open.Click += (_, _) => (Window.GetWindow(this) as MainWindow)?.OpenSpace(space);
            buttons.Children.Add(openFolder);
            buttons.Children.Add(open);
            card.Children.Add(buttons);
            // `n++` yields the old count for the left margin, and the right margin reads the
            // incremented value. Card 0 gets a left margin of 0 and a right margin of 7; card 1
            // gets 7 and 0; the pattern then repeats.
            Spaces.Children.Add(new Border
            {
                Style = (Style)FindResource("Card"),
                Padding = new Thickness(14),
                Margin = new Thickness(n++ % 2 == 0 ? 0 : 7, 0, n % 2 == 1 ? 7 : 0, 8),
                Child = card,
            });
        }

        // Recent activity, already in plain words
        Recent.Children.Clear();
        // Requests four recent items; the empty-state text shows only when none come back.
        var items = sync.RecentActivity(4);
        Empty.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        foreach (var x in items)
            Recent.Children.Add(Ui.ActivityRow(x.at, x.kind, x.path, x.detail, x.space));
    }

    private void Upload_Click(object s, RoutedEventArgs e) =>
        UploadWindow.Pick(Window.GetWindow(this));

    private async void Review_Click(object s, RoutedEventArgs e)
    {
        // The restore path awaits the engine before refreshing, so the page redraws with the
        // restored count.
        if (s is Button { Tag: "quota" }) AppServices.OpenUrl(App.S.Links.UpgradeUrl);
        else if (s is Button { Tag: "restore" }) { await App.S.Sync.RestoreMissingAsync(); Refresh(); }
        else App.Instance.ShowActivity();
    }

    private void DeleteToo_Click(object s, RoutedEventArgs e)
    {
        // The pending count is read before asking, so the dialog names the number that will be
        // moved.
        var n = App.S.Sync.PendingMassDelete;
        // Declining returns with nothing changed and the restore offer still shown.
        if (!ConfirmDialog.Ask(
                Ui.T($"{n} files will be moved to the RenroTix trash in the cloud. You can restore them from Trash for 30 days.",
                     $"سيتم نقل {n} ملفاً إلى سلة RenroTix في السحابة، ويمكنك استرجاعها من المحذوفات خلال 30 يوماً."),
                Ui.T("Delete from the cloud too?", "حذفها من السحابة أيضاً؟"),
                Ui.T("Delete", "حذف"),
                null,
                true))
            return;
        // Refreshes right after confirming so the missing-files card reflects the engine's new
        // pending count.
        App.S.Sync.ConfirmMassDelete();
        Refresh();
    }
    /// <summary>
    /// Both pause buttons share `SyncControls.Click`, which receives `Refresh` to redraw after the
    /// state changes.
    /// </summary>
    private void Pause_Click(object s, RoutedEventArgs e) =>
        SyncControls.Click((Button)s, Refresh);
    private void SyncCtl_Click(object s, RoutedEventArgs e) =>
        SyncControls.Click((Button)s, Refresh);
    private void SyncNow_Click(object s, RoutedEventArgs e) => App.S.Sync.SyncNow();
}
