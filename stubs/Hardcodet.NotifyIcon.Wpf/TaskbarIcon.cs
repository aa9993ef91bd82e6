// STAND-IN. This is not the tray-icon package Hardcodet.NotifyIcon.Wpf, which no registry here
// serves. It keeps that package's namespace and only the two types RenroTix Drive calls, and hands
// them on to the served package H.NotifyIcon.Wpf, which grew out of the same code and already has
// every other member the App uses (Icon, ToolTipText, ContextMenu, the tray mouse events, Dispose).
using H.NotifyIcon.Core;

namespace Hardcodet.Wpf.TaskbarNotification;

/// <summary>The symbol a balloon shows beside its text.</summary>
public enum BalloonIcon { Info, Warning }

public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
{
    /// <summary>
    /// The original puts a TaskbarIcon made in code into the tray at once; H.NotifyIcon waits for
    /// Loaded, which an icon that sits in no window never gets. Efficiency mode stays off: it would
    /// slow the whole process down, sync included.
    /// </summary>
    public TaskbarIcon() => ForceCreate(enablesEfficiencyMode: false);

    public void ShowBalloonTip(string title, string message, BalloonIcon symbol) =>
        ShowNotification(title, message, symbol == BalloonIcon.Warning ? NotificationIcon.Warning : NotificationIcon.Info);
}
