/*
 * Shows the bin contents of the space picked in SpaceBox and lets the user restore one entry,
 * purge one, or purge the whole bin. Each load clears the error line, fetches the bin, and
 * rebuilds the rows newest first. Every action reloads after it succeeds, and API or other
 * failures show in Err. Refresh and the space change both start a load without awaiting it.
 */
using RenroTix.Drive.App.Controls;
using RenroTix.Drive.App.Windows;
using RenroTix.Drive.Core.Api;
using RenroTix.Drive.Core.Sync;
using System.Windows;
using System.Windows.Controls;

namespace RenroTix.Drive.App.Pages;

public partial class TrashPage : UserControl, IRefreshable
{
    public TrashPage()
    {
        InitializeComponent();
        // When App.S.Spaces is null, the subtitle states 30 days.
        Sub.Text = L.F("trash.sub", App.S.Spaces?.TrashDays ?? 30);
        Empty.Text = L.T("trash.empty");
        BtnRestore.Content = L.T("trash.restore");
        BtnPurge.Content = L.T("trash.purge");
        BtnPurgeAll.Content = L.T("trash.purgeall");
        foreach (var s in App.S.Sync.Spaces)
            SpaceBox.Items.Add(new ComboBoxItem { Content = s.Label, Tag = s });
        if (SpaceBox.Items.Count > 0) SpaceBox.SelectedIndex = 0;
    }
    /// <summary>
    /// Null when nothing is picked or the picked item carries no SpaceInfo tag.
    /// </summary>
    private SpaceInfo? Space => SpaceBox.SelectedItem is ComboBoxItem { Tag: SpaceInfo s } ? s : null;
    public void Refresh() { _ = LoadAsync(); }

    private async Task LoadAsync()
    {
        Err.Visibility = Visibility.Collapsed;
        var s = Space;
        // With no space, the list keeps whatever it showed.
        if (s is null) return;
        try
        {
            var page = await App.S.Api.TrashAsync(s.Id);
            // An answer for a space no longer chosen is dropped, so the rows are always this space's.
            if (Space != s) return;
            // Sorted by the DeletedAt text, descending, so entries with no value sort last.
            // Folders get no size text.
            var rows = page.Entries
                .OrderByDescending(e => e.DeletedAt)
                .Select(e => new Row(e,
                    e.IsDir ? "\uE8B7" : "\uE8A5",
                    e.Path,
                    e.IsDir ? "" : SyncEngine.FormatSize(e.Size),
                    L.F("trash.deleted", e.DeletedAt ?? "")))
                .ToList();
            List.ItemsSource = rows;
            Empty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Purge-all is enabled only when the bin has rows to remove.
            BtnPurgeAll.IsEnabled = rows.Count > 0;
        }
        catch (ApiException ex) { Fail(ex.Message); }
        catch { Fail(L.T("err.offline")); }
    }

    private Row? Selected => List.SelectedItem as Row;

    private void Fail(string m) { Err.Text = m; Err.Visibility = Visibility.Visible; }

    private void Space_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The rows and Empty all belong to the space they were loaded for; a failed load of the
        // new one must not leave them standing under its name.
        List.ItemsSource = null;
        // Stays off until the new space's load finds rows.
        BtnPurgeAll.IsEnabled = false;
        _ = LoadAsync();
    }

    private void List_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        BtnRestore.IsEnabled = BtnPurge.IsEnabled = Selected is not null;
    }

    private async void Restore_Click(object sender, RoutedEventArgs e)
    {
        // Row and space are read before any await, so the call acts on what was selected at the
        // click.
        var r = Selected; var s = Space;
        if (r is null || s is null) return;
        try
        {
            await App.S.Api.RestoreAsync(s.Id, r.E.Path);
            // A sync starts so the restored entry can come back locally, and then the bin is
            // reloaded.
            App.S.Sync.SyncNow();
            await LoadAsync();
        }
        catch (ApiException ex) { Fail(ex.Message); }
        catch { Fail(L.T("err.offline")); }
    }

    private async void Purge_Click(object sender, RoutedEventArgs e)
    {
        var r = Selected; var s = Space;
        if (r is null || s is null) return;
        // The confirmation is marked as destructive; declining leaves the entry in the bin.
        if (!ConfirmDialog.Ask(L.T("trash.confirm"), r.Name, L.T("trash.purge"), danger: true)) return;
        try
        {
            await App.S.Api.PurgeAsync(s.Id, r.E.Path);
            await LoadAsync();
        }
        catch (ApiException ex) { Fail(ex.Message); }
        catch { Fail(L.T("err.offline")); }
    }

    private async void PurgeAll_Click(object sender, RoutedEventArgs e)
    {
        var s = Space;
        if (s is null) return;
        if (!ConfirmDialog.Ask(L.T("trash.confirm"), L.T("trash.purgeall"), L.T("trash.purgeall"), danger: true)) return;
        try { await App.S.Api.PurgeAsync(s.Id, "" /* empty the whole bin */); await LoadAsync(); }
        catch (ApiException ex) { Fail(ex.Message); }
        catch { Fail(L.T("err.offline")); }
    }

    /// <summary>
    /// E keeps the server entry for API calls. Name shows the entry's full path.
    /// </summary>
    private sealed record Row(DriveEntry E, string Icon, string Name, string SizeText, string When);
}
