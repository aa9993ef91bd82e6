using Microsoft.Win32;

namespace RenroTix.Drive.App.Services;

/// <summary>
/// Start with Windows through the same HKCU Run value the installer writes, read together with
/// the two things that can overrule it: Windows' own startup-apps switch and policy.
/// </summary>
public static class StartupRegistration
{
    // Windows' startup-apps switch (Settings → Apps → Startup, Task Manager's Startup tab) keeps
    // its own value of the same name here; the Run value itself stays in place.
    const string ApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
    // "Do not process the run list": set for the user or the machine, Windows skips HKCU\...\Run.
    const string PolicyKey = @"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer";

    static string Command => $"\"{Installer.InstalledExe}\" --background";

    public static Task<StartupState> GetStateAsync() => Task.FromResult(Read());

    /// <summary>
    /// Writes or removes the Run value and answers the state that results. Switching on never
    /// undoes the user's switch in Windows or the policy: those come back as OffByUser or
    /// OffByPolicy, and only Windows can turn them back on.
    /// </summary>
    public static Task<StartupState> SetAsync(bool on)
    {
        try
        {
            if (on && Read() == StartupState.OffByPolicy) return Task.FromResult(StartupState.OffByPolicy);
            using var run = Registry.CurrentUser.CreateSubKey(Installer.RunKey, true);
            if (on) run.SetValue(Installer.DisplayName, Command);
            else run.DeleteValue(Installer.DisplayName, throwOnMissingValue: false);
        }
        catch { return Task.FromResult(StartupState.Unavailable); }
        return GetStateAsync();
    }

    /// <summary>Unavailable where there is no registry to read (it throws) or no access to it.</summary>
    static StartupState Read()
    {
        try
        {
            if (PolicyForbids(Registry.LocalMachine) || PolicyForbids(Registry.CurrentUser)) return StartupState.OffByPolicy;
            using (var run = Registry.CurrentUser.OpenSubKey(Installer.RunKey))
                if (run?.GetValue(Installer.DisplayName) is null) return StartupState.Off;
            using var approved = Registry.CurrentUser.OpenSubKey(ApprovedKey);
            // The first byte of the switch's value is even while on and odd once turned off
            // (02 → 03, 06 → 07); no value at all means Windows never switched it.
            return approved?.GetValue(Installer.DisplayName) is byte[] { Length: > 0 } b && (b[0] & 1) == 1
                ? StartupState.OffByUser : StartupState.On;
        }
        catch { return StartupState.Unavailable; }
    }

    static bool PolicyForbids(RegistryKey hive)
    {
        using var k = hive.OpenSubKey(PolicyKey);
        return k?.GetValue("DisableCurrentUserRun") is int v && v != 0;
    }
}
