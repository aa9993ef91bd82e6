using System.Windows;
using System.Windows.Controls;
using RenroTix.Drive.App.Controls;
using RenroTix.Drive.App.Windows;

namespace RenroTix.Drive.App.Pages;

/// <summary>
/// Activity: what sync did lately in every synced space, newest first, in the same rows as Home
/// and the tray popup, but the whole list rather than the last few.
/// </summary>
public partial class ActivityPage : UserControl, IRefreshable
{
    public ActivityPage()
    {
        InitializeComponent();
        Empty.Text = L.T("activity.empty");
        // As on Home: subscribed only while on screen, so a page off screen gets no sync events.
        // This page is where the Review buttons lead, so showing it marks the conflicts reviewed.
        Loaded += (_, _) => { App.S.Sync.MarkConflictsReviewed(); App.S.Sync.Changed += OnChanged; Refresh(); };
        Unloaded += (_, _) => App.S.Sync.Changed -= OnChanged;
    }

    /// <summary>Sync raises Changed off the UI thread, so the refresh is queued onto it.</summary>
    private void OnChanged() => Dispatcher.BeginInvoke(new System.Action(Refresh));

    public void Refresh()
    {
        Recent.Children.Clear();
        var items = App.S.Sync.RecentActivity();
        Empty.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        foreach (var a in items)
            Recent.Children.Add(Ui.ActivityRow(a.at, a.kind, a.path, a.detail, a.space));
    }
}
