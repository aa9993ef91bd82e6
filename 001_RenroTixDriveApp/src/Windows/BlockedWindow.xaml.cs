/*
 * Keeps the app behind a window in one of two modes that Render picks from an app state: a
 * disabled state shows its own message with no download button, otherwise an update notice with
 * this version, whose download button appears only if an update URL exists. ShowAndWaitAsync gives
 * the caller a task that ends true only when Retry fetches a usable state, and false on Quit or
 * any other close.
 */
using System.Windows;
using RenroTix.Drive.App.Services;
using RenroTix.Drive.Core.Api;

namespace RenroTix.Drive.App.Windows;

/// Shown in place of the main app when the account's app access is turned off or
/// this version has been retired. "Update" opens the update link for this install;
/// packaged installs label it as a Microsoft Store update.
public partial class BlockedWindow : Window
{
    private readonly TaskCompletionSource<bool> _tcs = new();
    private AppState _state;

    public BlockedWindow(AppState state)
    {
        InitializeComponent();
        FlowDirection = L.Flow;
        _state = state;
        BtnQuit.Content = L.T("blocked.quit");
        BtnRetry.Content = L.T("blocked.retry");
        BtnDownload.Content = L.T("blocked.download");
        Render();
        // The first result wins: after Retry or Quit sets the result and closes, this call does
        // nothing, while closing from the title bar resolves the task as false.
        Closed += (_, _) => _tcs.TrySetResult(false);
    }

    private void Render()
    {
        if (!_state.Enabled)
        {
            Heading.Text = L.T("blocked.title");
            Body.Text = _state.Message;
            BtnDownload.Visibility = Visibility.Collapsed;
        }
        else
        {
            Heading.Text = L.T("blocked.update");
            Body.Text = L.F("blocked.update.sub", AppServices.Version);
            if (PackageInfo.IsPackaged) BtnDownload.Content = Controls.Ui.T("Update in Microsoft Store", "التحديث من Microsoft Store");
            BtnDownload.Visibility = string.IsNullOrEmpty(AppServices.UpdateUrlFor(_state.Links)) ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    public Task<bool> ShowAndWaitAsync()
    {
        Show();
        Activate();
        return _tcs.Task;
    }

    private async void Retry_Click(object sender, RoutedEventArgs e)
    {
        BtnRetry.IsEnabled = false;
        var state = await App.S.RefreshAppStateAsync();
        BtnRetry.IsEnabled = true;
        // A null refresh result leaves the display as it was; any other failing state replaces the
        // old one and re-renders.
        if (state is { Enabled: true, UpdateRequired: false })
        {
            _tcs.TrySetResult(true);
            Close();
        }
        else if (state is not null)
        {
            _state = state;
            Render();
        }
    }

    private void Download_Click(object sender, RoutedEventArgs e) =>
        AppServices.OpenUrl(AppServices.UpdateUrlFor(_state.Links));

    private void Quit_Click(object sender, RoutedEventArgs e)
    {
        _tcs.TrySetResult(false);
        Close();
    }
}
