/*
 * Shows tray balloon notifications when the settings allow them and a tray icon is set, dropping a
 * repeat of the same text within 20 seconds.
 */
using System.Windows.Threading;
using Hardcodet.Wpf.TaskbarNotification;

namespace RenroTix.Drive.App.Services;

/// <summary>
/// Tray balloon notifications.
/// </summary>
public sealed class Notifier : IDisposable
{
    private readonly AppServices _s;
    public TaskbarIcon? Tray { get; set; }
    /// <summary>
    /// MinValue lets the first message through, since its gap from now is far beyond 20 seconds.
    /// </summary>
    private DateTime _last = DateTime.MinValue;
    private string _lastText = "";

    public Notifier(AppServices s) => _s = s;

    public void Info(string text) => Show(L.T("app"), text, BalloonIcon.Info);
    public void Warn(string text) => Show(L.T("app"), text, BalloonIcon.Warning);

    private void Show(string title, string text, BalloonIcon icon)
    {
        if (!_s.Settings.Notifications || Tray == null) return;
        // rate-limit: identical text within 20s suppressed
        if (text == _lastText && DateTime.UtcNow - _last < TimeSpan.FromSeconds(20)) return;
        _last = DateTime.UtcNow; _lastText = text;
        // The balloon is queued on the application dispatcher, and the rate-limit state is updated
        // even when no current application exists to show it.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            try { Tray.ShowBalloonTip(title, text, icon); } catch { }
        });
    }

    public void Dispose() { }
}
