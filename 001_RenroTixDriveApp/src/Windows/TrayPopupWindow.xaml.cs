/*
 * Builds the tray popup that summarizes sync: status, the file in transfer, one notice slot,
 * personal storage use, connection state and the five latest activity entries. The constructor
 * subscribes to the sync engine's Changed event, and OnClosed removes that handler. Render
 * rebuilds every element from current state, so calling it repeatedly is harmless. Most buttons
 * hide the popup before opening a window, folder or URL, and losing focus also hides it.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using RenroTix.Drive.App.Controls;
using RenroTix.Drive.App.Services;
using RenroTix.Drive.Core.Api;
using RenroTix.Drive.Core.Sync;

namespace RenroTix.Drive.App.Windows;

public partial class TrayPopupWindow : Window
{
    public TrayPopupWindow()
    {
        InitializeComponent();
        FlowDirection = L.Flow;
        Empty.Text = L.T("activity.empty");
        BtnOpen.Content = Ui.ButtonContent("external", Ui.T("Open Drive", "فتح Drive"), "OnPrimary");
        // Without the matching removal in OnClosed, the engine's event would keep holding this
        // window.
        App.S.Sync.Changed += OnChanged;
    }

    public void ShowNearTray()
    {
        Render();
        var wa = SystemParameters.WorkArea;
        // Capped at 720 but kept 20 px inside the work area, so a 600 px work area gives 580.
        Height = Math.Min(720, wa.Height - 20);
        Left = wa.Right - Width - 4;
        Top = wa.Bottom - Height - 4;
        // In RTL, anchor the popup to the left side of the work area.
        if (L.IsRtl) Left = wa.Left + 4;
        Show();
        Activate();
    }

    /// <summary>
    /// The render is queued on the window's dispatcher; while hidden the work is skipped, and
    /// ShowNearTray renders fresh before showing.
    /// </summary>
    void OnChanged() => Dispatcher.BeginInvoke(() => { if (IsVisible) Render(); });

    void Render()
    {
        var sync = App.S.Sync;
        var state = sync.State;

        // A conflict count overrides the state text; the Arabic text uses one plural form for
        // every count.
        Status.Text = sync.Conflicts > 0 ? Ui.T(sync.Conflicts == 1 ? "1 file needs attention" : $"{sync.Conflicts} files need attention", $"{sync.Conflicts} ملفات تحتاج مراجعة") : App.StateText(state);
        // Paused, Offline and NeedsAttention share the warning colour; any state not listed falls
        // to Primary.
        Status.Foreground = state switch
        {
            SyncState.Idle => (Brush)FindResource("Success"),
            SyncState.NeedsAttention => (Brush)FindResource("Warning"),
            SyncState.Offline or SyncState.Paused => (Brush)FindResource("Warning"),
            _ => (Brush)FindResource("Primary"),
        };

        // Per-file progress: file name -> bar -> done/total bytes.
        var p = sync.CurrentProgress;
        ProgressBox.Visibility = p?.CurrentFile != null ? Visibility.Visible : Visibility.Collapsed;
        if (p?.CurrentFile != null)
        {
            CurrentFile.Text = (p.Uploading ? "↑ " : "↓ ") + Path.GetFileName(p.CurrentFile);
            // A Total of zero or less shows an indeterminate bar; Maximum stays at least 1 and
            // Value is clamped, so Done 150 of Total 100 shows a full bar.
            Progress.IsIndeterminate = p.Total <= 0;
            Progress.Maximum = Math.Max(1, p.Total);
            Progress.Value = Math.Min(p.Done, p.Total);
            // QueueLength includes the current file, so a queue of 4 shows "+3".
            Queue.Text = p.QueueLength > 1
                ? $"{SyncEngine.FormatSize(p.Done)} / {SyncEngine.FormatSize(p.Total)}  ·  +{p.QueueLength - 1}"
                : $"{SyncEngine.FormatSize(p.Done)} / {SyncEngine.FormatSize(p.Total)}";
        }

        // One notice slot, highest priority first.
        var notice = App.S.AppState?.Notice;
        var attention = sync.Conflicts > 0 || sync.ErrorCount > 0;
        // Conflicts outrank errors, and either outranks the app notice, which shows only when
        // nothing needs attention.
        NoticeBox.Visibility = attention || !string.IsNullOrEmpty(notice) ? Visibility.Visible : Visibility.Collapsed;
        NoticeTitle.Text = sync.Conflicts > 0 ? Ui.T("Sync conflict detected", "يوجد تعارض مزامنة") : Ui.T("Needs your attention", "يحتاج إلى انتباهك");
        Notice.Text = !attention ? (notice ?? "")
            : sync.Conflicts > 0 ? Ui.T("Both versions are safe.", "النسختان محفوظتان.")
            : Ui.T("Some files could not be synced.", "تعذّرت مزامنة بعض الملفات.");
        NoticeReview.Visibility = attention ? Visibility.Visible : Visibility.Collapsed;

        BtnPause.Content = Ui.ButtonContent(SyncControls.Icon(SyncControls.Current), SyncControls.Label(SyncControls.Current), "Text");
        // The tooltip is set only when PauseNote returns a non-empty string.
        BtnPause.ToolTip = SyncControls.PauseNote() is { Length: > 0 } note ? note : null;

        // Uses the loaded space list filtered to the selected ids, falling back to the engine's
        // spaces when that list is null.
        var spaces = App.S.Spaces?.Spaces.Where(s => App.S.Settings.SelectedSpaces.Contains(s.Id)).ToList() ?? sync.Spaces.ToList();
        // Team spaces are left out of the storage totals.
        var personal = spaces.Where(s => !s.Team).ToList();
        StorageText.Text = L.F("home.used", SyncEngine.FormatSize(personal.Sum(s => s.Used)), SyncEngine.FormatSize(personal.Sum(s => s.Quota)));
        // The floor of 1 keeps the bar valid when personal quota sums to zero.
        StorageProgress.Maximum = Math.Max(1, personal.Sum(s => s.Quota));
        StorageProgress.Value = personal.Sum(s => s.Used);

        ConnectionText.Text = state == SyncState.Offline ? Ui.T("Offline", "غير متصل") : Ui.T("Connected", "متصل");
        ConnectionDot.Fill = Ui.Brush(state == SyncState.Offline ? "Warning" : "Success");

        // Rows are cleared and rebuilt on each render, so old entries never accumulate.
        Recent.Children.Clear();
        var items = sync.RecentActivity(5);
        Empty.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        foreach (var a in items)
            Recent.Children.Add(Ui.ActivityRow(a.at, a.kind, a.path, a.detail, a.space, compact: true));
    }

    /// <summary>
    /// Unknown kinds get the last glyph.
    /// </summary>
    public static string KindIcon(string kind) => kind switch
    {
        "uploaded" => "\uE898",
        "downloaded" => "\uE896",
        "deleted" => "\uE74D",
        "moved" => "\uE8DE",
        "conflict" => "\uE7BA",
        "error" => "\uEA39",
        "restored" => "\uE7A7",
        _ => "\uE8A5",
    };

    public static string KindText(string kind) => L.T("activity." + kind);
    /// <summary>
    /// Counts truncate, so 59.9 minutes reads as 59 minutes; from one day on, the local short date
    /// and time is shown.
    /// </summary>
    public static string Ago(DateTimeOffset t)
    {
        var d = DateTimeOffset.Now - t;
        if (d.TotalMinutes < 1) return L.T("just.now");
        if (d.TotalHours < 1) return L.F("min.ago", (int)d.TotalMinutes);
        if (d.TotalDays < 1) return L.F("hours.ago", (int)d.TotalHours);
        // Keep the date and time readable in RTL.
        return Ui.Ltr(t.LocalDateTime.ToString("g"));
    }

    void Review_Click(object sender, RoutedEventArgs e) { Hide(); App.Instance.ShowActivity(); }

    void Settings_Click(object sender, RoutedEventArgs e) { Hide(); App.Instance.ShowSettings(); }

    void More_Click(object sender, RoutedEventArgs e) => AppServices.OpenUrl(App.S.Links.UpgradeUrl);

    void Window_Deactivated(object sender, EventArgs e) => Hide();

    void Open_Click(object sender, RoutedEventArgs e) { Hide(); App.Instance.ShowMain(); }

    void Folder_Click(object sender, RoutedEventArgs e) { Hide(); AppServices.OpenFolder(App.RootFolder); }

    void Web_Click(object sender, RoutedEventArgs e) { Hide(); AppServices.OpenUrl(App.S.Links.WebUrl); }

    /// <summary>
    /// Render is passed in so the button text and tooltip refresh after the control acts.
    /// </summary>
    void Pause_Click(object sender, RoutedEventArgs e) => SyncControls.Click(BtnPause, Render);

    protected override void OnClosed(EventArgs e)
    {
        App.S.Sync.Changed -= OnChanged;
        base.OnClosed(e);
    }
}
