using Microsoft.Win32;

namespace RenroTix.Drive.App.Services;

/// <summary>The states the startup UI reflects, separately (capability is not preference).</summary>
public enum StartupState
{
    /// <summary>The login task exists and fires — the app opens by itself at sign-in.</summary>
    On,
    /// <summary>No login task is present.</summary>
    Off,
    /// <summary>The task is present but disabled — most often by Task Manager's Startup tab,
    /// which we must not silently undo.</summary>
    OffByUser,
    /// <summary>Disabled by organization policy (Group Policy / registry), overriding the task
    /// — so even a toggle with the user's consent could not enable startup.</summary>
    OffByPolicy,
    /// <summary>No registration API is available.</summary>
    Unavailable
}
