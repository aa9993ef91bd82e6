using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using RenroTix.Drive.App.Controls;
using RenroTix.Drive.Core;
using IOPath = System.IO.Path;
using Microsoft.Win32;

namespace RenroTix.Drive.App.Services;

/// <summary>
/// Installs RenroTix Drive on this Windows account only: copies the
/// running executable into %LocalAppData%\Programs, creates shortcuts,
/// registers an uninstaller and, when asked, a run-on-startup entry.
/// HKCU keys only, so no administrator rights are needed.
/// </summary>
public static class Installer
{
    public const string ExeName = "RenveDex.exe";
    public const string DisplayName = "RenroTix Drive";
    const string UninstallRoot = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
    public const string UninstallKey = UninstallRoot + "RenveDex";

    // installs laid down by the old Inno Setup build, recognised so the
    // upgrade can clean their Programs and Features entry up instead of
    // leaving a second, duplicate one behind.
    public const string LegacyInnoKey = UninstallRoot + "{B5E1F6A2-6C3D-4F1B-9E7A-2D84C1F0A9B3}_is1";

    internal const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// Optional diagnostics sink. While it is null, nothing is logged.
    /// </summary>
    public static Action<string>? Log;

    public static string InstallDir => IOPath.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs", DisplayName);

    public static string InstalledExe => IOPath.Combine(InstallDir, ExeName);

    public static string StartMenuShortcut => IOPath.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Programs), "RenroTix Drive.lnk");

    public static string DesktopShortcut => IOPath.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "RenroTix Drive.lnk");

    /// <summary>
    /// ProcessPath can be null. The main module's file name is used then.
    /// </summary>
    public static string SelfPath => Environment.ProcessPath
        ?? Process.GetCurrentProcess().MainModule!.FileName;

    public static Version ThisVersion => new Version(AppServices.Version);

    /// <summary>
    /// Packaged builds are managed by the platform and never take this uninstall path.
    /// </summary>
    public static bool IsUninstall(string[] args)
        => !PackageInfo.IsPackaged
           && args.Any(a => a.Equals("--uninstall", StringComparison.OrdinalIgnoreCase));

    public static bool IsSilent(string[] args)
        => args.Any(a => a.Equals("--silent", StringComparison.OrdinalIgnoreCase));

    public static bool IsSetup(string[] args)
    {
        if (!OperatingSystem.IsWindows() || PackageInfo.IsPackaged) return false;
        // The installed copy is never treated as setup, even when started with --install, so it
        // cannot reinstall over its own running file.
        if (SamePath(SelfPath, InstalledExe)) return false;
        return args.Any(a => a.Equals("--install", StringComparison.OrdinalIgnoreCase))
            || IOPath.GetFileNameWithoutExtension(SelfPath).Contains("setup", StringComparison.OrdinalIgnoreCase);
    }

    static bool SamePath(string a, string b)
    {
        try
        {
            // Both paths are made absolute and lose any trailing backslash before an ordinal,
            // case-insensitive compare, so "C:\X\" and "c:\x" match. A path that cannot be
            // resolved counts as different, and FinishUninstall then deletes nothing.
            return string.Equals(IOPath.GetFullPath(a).TrimEnd('\\'), IOPath.GetFullPath(b).TrimEnd('\\'),
                StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>Version of the copy already installed, or null.</summary>
    public static Version? InstalledVersion()
    {
        try
        {
            if (!File.Exists(InstalledExe)) return null;
            var info = FileVersionInfo.GetVersionInfo(InstalledExe);
            return new Version(info.FileMajorPart, info.FileMinorPart,
                Math.Max(0, info.FileBuildPart));
        }
        catch { return null; }
    }

    public static bool IsInstalled => File.Exists(InstalledExe);

    public sealed record Options(bool DesktopShortcut, bool StartWithWindows);

    public sealed record Step(Stage Stage, double Percent, long Bytes, long Total);

    public enum Stage
    {
        Preparing,
        Copying,
        Shortcuts,
        Finishing,
        Done,
    }

    /// <summary>
    /// Starting values for the setup window, taken from the saved
    /// settings together with whether the desktop icon still exists.
    /// A first run starts from "on" so the first install installs the
    /// same way it always did.
    /// </summary>
    public static Options DefaultOptions()
    {
        // With nothing installed, both options start on.
        if (!IsInstalled) return new Options(true, true);

        var startsWithWindows = false;
        try
        {
            using var run = Registry.CurrentUser.OpenSubKey(RunKey);
            var value = run?.GetValue(DisplayName) as string;
            // A Run value counts only if it points at this executable's name. Otherwise the saved
            // LaunchAtStartup setting decides.
            startsWithWindows = value is not null && value.Contains("RenveDex",
                StringComparison.OrdinalIgnoreCase);
        }
        catch { }
        if (!startsWithWindows && File.Exists(DriveSettings.SettingsFile))
            startsWithWindows = DriveSettings.Load().LaunchAtStartup;

        return new Options(File.Exists(DesktopShortcut), startsWithWindows);
    }

    /// <summary>
    /// Installs the program for this Windows account.
    /// </summary>
    public static async Task InstallAsync(Options o, string? language, IProgress<Step> progress, CancellationToken ct)
    {
        var stopwatch = Stopwatch.StartNew();
        async Task PaceStep(int ms)
        {
            // Only the part of ms not already spent since the last step is waited. With 600 and
            // 250 ms elapsed, it waits 350 ms. If the step took longer, it does not wait. The
            // timer restarts either way, so each step is measured on its own.
            var wait = ms - (int)stopwatch.ElapsedMilliseconds;
            if (wait > 0) await Task.Delay(wait);
            stopwatch.Restart();
        }

        var total = new FileInfo(SelfPath).Length;

        void Prepare()
        {
            Directory.CreateDirectory(InstallDir);

            try
            {
                var root = IOPath.GetPathRoot(InstallDir);
                // The free space needed is the executable's size plus a 20 MB margin. A 50 MB file
                // needs 70 MB free. If the drive cannot be queried, for example because the root
                // is not a local drive, the check is skipped.
                if (root is not null && new DriveInfo(root).AvailableFreeSpace < total + 20L * 1024 * 1024)
                    throw new InstallException(
                        Ui.T("There is not enough free space on this PC to install RenroTix Drive.",
                             "لا توجد مساحة فارغة كافية على هذا الجهاز لتثبيت RenroTix Drive."));
            }
            catch (InstallException) { throw; }
            catch { }

            // Before the copy, not after it: a running program holding the files
            // open would leave the update half way in. A copy older than 1.1.1
            // cannot be asked to leave and is ended outright.
            StopRunningApp(TimeSpan.FromSeconds(8));
        }

        void AddShortcutsAndStart()
        {
            var description = Ui.T("Sync your RenroTix cloud storage with this PC", "مزامنة التخزين السحابي في RenroTix مع هذا الجهاز");
            // The Start menu shortcut is always written, and the desktop one follows the option.
            // Turning the option off deletes an existing desktop icon.
            CreateShortcut(StartMenuShortcut, InstalledExe, description, "");

            if (o.DesktopShortcut)
                CreateShortcut(DesktopShortcut, InstalledExe, description, "");
            else
                TryDelete(DesktopShortcut);

            try
            {
                using var run = Registry.CurrentUser.CreateSubKey(RunKey, true)!;
                // Always an explicit --background: a Run entry without it would
                // open the window at every start-up, which is not what this wants.
                if (o.StartWithWindows) run.SetValue(DisplayName, $"\"{InstalledExe}\" --background");
                else run.DeleteValue(DisplayName, throwOnMissingValue: false);
            }
            catch { }

            try
            {
                var first = !File.Exists(DriveSettings.SettingsFile);
                var settings = DriveSettings.Load();
                // The language is written only when the settings file is new, so a reinstall keeps
                // the language the user already chose.
                if (first) settings.Language = language;
                settings.LaunchAtStartup = o.StartWithWindows;
                settings.Save();
            }
            catch { }
        }

        // Registered after the copy: until then Apps & features must not list
        // a program whose files are not there, and EstimatedSize belongs to
        // what is actually installed.
        void RegisterLive()
        {
            RegisterUninstall(total);
            RemoveLegacyInno();
        }

        // Percent bands: InstallerWindow offers cancel only up to Copying and below 86 %, and
        // nothing after the copy takes the token, so what is done past it is never half undone.
        progress.Report(new Step(Stage.Preparing, 1, 0, total));
        await Task.Run(Prepare, ct);
        await PaceStep(600);
        ct.ThrowIfCancellationRequested();
        // Copied beside the old program and moved over it only once whole, so a cancelled or
        // failed copy never leaves a broken program; FinishUninstall clears a ".new" left behind.
        var side = InstalledExe + ".new";
        try
        {
            await Task.Run(async () =>
            {
                await using (var from = File.OpenRead(SelfPath))
                await using (var to = File.Create(side))
                {
                    var buffer = new byte[1 << 20];
                    long done = 0;
                    for (int n; (n = await from.ReadAsync(buffer, ct)) > 0;)
                    {
                        await to.WriteAsync(buffer.AsMemory(0, n), ct);
                        done += n;
                        progress.Report(new Step(Stage.Copying, 5 + 80.0 * done / Math.Max(1, total), done, total));
                    }
                }
                File.Move(side, InstalledExe, overwrite: true);
            }, ct);
        }
        catch { TryDelete(side); throw; }
        await PaceStep(400);
        progress.Report(new Step(Stage.Shortcuts, 90, total, total));
        AddShortcutsAndStart();
        await PaceStep(500);
        progress.Report(new Step(Stage.Finishing, 96, total, total));
        RegisterLive();
        await PaceStep(400);
        progress.Report(new Step(Stage.Done, 100, total, total));
    }

    static void RegisterUninstall(long bytes)
    {
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(UninstallKey, true)!;
            k.SetValue("DisplayName", DisplayName);
            // Must stay equal to ThisVersion, or Apps & features shows a different version from
            // the one installed.
            k.SetValue("DisplayVersion", AppServices.Version);
            k.SetValue("Publisher", "RenroTix");
            k.SetValue("DisplayIcon", $"\"{InstalledExe}\",0");
            k.SetValue("InstallLocation", InstallDir);
            k.SetValue("UninstallString", $"\"{InstalledExe}\" --uninstall");
            k.SetValue("QuietUninstallString", $"\"{InstalledExe}\" --uninstall --silent");
            k.SetValue("URLInfoAbout", "https://renrotix.example");
            k.SetValue("HelpLink", "https://renrotix.example/dashboard/tickets");
            k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd",
                System.Globalization.CultureInfo.InvariantCulture));
            // EstimatedSize is in kilobytes and must fit a DWORD. 52,428,800 bytes gives 51200.
            // Anything past int.MaxValue KB is capped.
            k.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, bytes / 1024), RegistryValueKind.DWord);
            k.SetValue("NoModify", 1, RegistryValueKind.DWord);
            k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }
        catch { }
    }

    /// <summary>Removes an entry left by the previous Inno Setup installer.</summary>
    static void RemoveLegacyInno()
    {
        // false: a missing legacy key is not an error. The stray files are the legacy
        // uninstaller's own data, which this installer no longer uses.
        try { Registry.CurrentUser.DeleteSubKeyTree(LegacyInnoKey, false); } catch { }
        foreach (var stale in new[] { "unins000.exe", "unins000.dat", "unins000.msg" })
            TryDelete(IOPath.Combine(InstallDir, stale));
    }

    static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    /// <summary>
    /// UseShellExecute starts the program as a separate, independent process. Returns false instead
    /// of throwing when the start fails.
    /// </summary>
    public static bool LaunchInstalled(string args = "")
    {
        try
        {
            Process.Start(new ProcessStartInfo(InstalledExe, args)
            {
                UseShellExecute = true,
                WorkingDirectory = InstallDir,
            });
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Closes every other running copy of the app in this session, so the
    /// executable is not held open while it is replaced or removed.
    /// </summary>
    public static void StopRunningApp(TimeSpan wait)
    {
        // A session of -1 means our own session could not be read, and then copies in every
        // session match. SessionOf returns -2 on failure, which never equals a real session, so
        // copies whose session cannot be read are left out otherwise.
        int me = Environment.ProcessId, session = -1;
        try { session = Process.GetCurrentProcess().SessionId; } catch { }

        List<Process> copies()
        {
            try
            {
                return Process.GetProcessesByName(IOPath.GetFileNameWithoutExtension(ExeName))
                    .Where(p => p.Id != me && (session < 0 || SessionOf(p) == session))
                    .ToList();
            }
            catch { return new List<Process>(); }
        }

        var found = copies();
        if (found.Count == 0) return;

        // Copies of 1.1.1 or later can be asked to quit; a copy whose version
        // cannot be read is taken to be older.
        var asked = new HashSet<int>(found.Where(p => VersionOf(p) is { } v && v >= new Version(1, 1, 1))
                                          .Select(p => p.Id));
        // Lists each copy with its version, or "?" when the version cannot be read.
        Log?.Invoke("running copies: " + string.Join(", ", found.Select(p => $"{p.Id} ({VersionOf(p)?.ToString() ?? "?"})")));

        // Ask those first and give them time to finish on their own. Older
        // copies cannot be asked, and whatever is still running afterwards is
        // ended outright.
        if (asked.Count > 0)
        {
            var sent = false;
            // A single broadcast with a 1.5 s timeout. A failure counts as "no answer" and the
            // kill pass below still runs.
            try { sent = SingleInstance.Send(new[] { "--quit" }, 1500); } catch { }
            Log?.Invoke("asked the running app to quit: " + (sent ? "sent" : "no answer"));

            var until = DateTime.UtcNow + wait;
            // Polls every 200 ms until the asked copies are gone or wait runs out. Older copies
            // are not waited for.
            while (DateTime.UtcNow < until && copies().Any(p => asked.Contains(p.Id)))
                Thread.Sleep(200);
        }

        // The list is read again, so copies that quit on request are not killed. A copy that
        // cannot be ended is only logged and the install carries on.
        foreach (var p in copies())
        {
            try { p.Kill(); p.WaitForExit(3000); Log?.Invoke($"ended {p.Id}"); }
            catch (Exception ex) { Log?.Invoke($"could not end {p.Id}: {ex.Message}"); }
        }
    }

    // ------------------------------------------------------------ uninstall

    public static void Uninstall()
    {
        // Running copies are closed first, so nothing holds the program while its entries and
        // files go.
        StopRunningApp(TimeSpan.FromSeconds(6));

        // Start-up entries inside this account. System-wide (HKLM) entries
        // are not touched: this program never writes those.
        try
        {
            using var run = Registry.CurrentUser.OpenSubKey(RunKey, true);
            run?.DeleteValue(DisplayName, throwOnMissingValue: false);
        }
        catch { }

        // Undoes the Explorer integration before the program file disappears.
        ExplorerIntegration.Unregister();

        // The setting that shows or hides the drive's icon on the desktop.
        try
        {
            using var ns = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Explorer\HideDesktopIcons\NewStartPanel", true);
            ns?.DeleteValue("{7C3E6A9B-2D1F-4B8E-9C44-A1B2C3D4E5F6}", throwOnMissingValue: false);
        }
        catch { }

        TryDelete(StartMenuShortcut);
        TryDelete(DesktopShortcut);
        // false: a missing key is not an error, so repeated uninstalls are harmless.
        try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false); } catch { }
        RemoveLegacyInno();
        Log?.Invoke("uninstall: entries, shortcuts and start-up removed");
    }

    /// <summary>
    /// Deleting the running executable from inside itself is not possible on
    /// NTFS, so the copy of this program that is doing the uninstalling
    /// launches a disposable copy from %TEMP%: the temp copy waits for this
    /// process to end, deletes the real file and, when nothing else is left
    /// in that folder, the folder itself.
    /// </summary>
    public static void RemoveProgramFilesLater()
    {
        try
        {
            if (!File.Exists(InstalledExe))
            {
                RemoveFolderIfEmpty();
                return;
            }

            // The "hgdrive-removed-" prefix must match the pattern in CleanLeftovers, or these
            // copies are never cleared. The GUID keeps two uninstalls from colliding.
            var temp = IOPath.Combine(Path.GetTempPath(), $"hgdrive-removed-{Guid.NewGuid():N}.exe");
            File.Copy(InstalledExe, temp, overwrite: true);
            // The arguments are --finish-uninstall, this process id, and the quoted install
            // folder. FinishUninstall reads them by position.
            Process.Start(new ProcessStartInfo(temp,
                    $"--finish-uninstall {Environment.ProcessId} \"{InstallDir}\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetTempPath(),
            });
            Log?.Invoke("uninstall: removal of the program file handed to " + IOPath.GetFileName(temp));
        }
        catch (Exception ex) { Log?.Invoke("uninstall: the program file could not be removed: " + ex.Message); }
    }

    /// <summary>
    /// Entry point of the disposable copy started by
    /// <see cref="RemoveProgramFilesLater"/>.
    /// `--finish-uninstall &lt;pid-of-the-uninstalling-process&gt; &lt;install-dir&gt;`.
    /// </summary>
    public static void FinishUninstall(string[] args)
    {
        try
        {
            // args[0] is the --finish-uninstall switch. A missing or unparsable pid skips the
            // wait. Otherwise it waits at most 60 s for the uninstalling process to exit.
            if (args.Length > 1 && int.TryParse(args[1], out var pid))
            {
                try { using var p = Process.GetProcessById(pid); p.WaitForExit(60_000); }
                catch { }
            }

            // Everything below is deletion, so the folder it deletes must be
            // the one this program belongs in and never any other.
            var expected = args.Length > 2 ? args[2] : InstallDir;
            if (!SamePath(expected, InstallDir))
            {
                Log?.Invoke("finish-uninstall: unexpected folder, nothing deleted");
                return;
            }

            // Up to 40 tries, 500 ms apart: about 20 s for a lingering handle to close. After that
            // the file is kept, and the log says so.
            for (var i = 0; i < 40 && File.Exists(InstalledExe); i++)
            {
                try { File.Delete(InstalledExe); }
                catch { Thread.Sleep(500); }
            }
            // A side file next to the executable with ".new" appended is removed too, so the
            // folder can end up empty.
            TryDelete(InstalledExe + ".new");
            RemoveFolderIfEmpty();
            Log?.Invoke("finish-uninstall: program file " +
                        (File.Exists(InstalledExe) ? "still in use, kept" : "deleted") +
                        ", folder " + (Directory.Exists(InstallDir) ? "kept" : "removed"));
        }
        catch (Exception ex) { Log?.Invoke("finish-uninstall: " + ex.Message); }
    }

    static void RemoveFolderIfEmpty()
    {
        try
        {
            // Directory.Delete without recursion: the folder goes only when it is empty, so
            // anything the user put there stays.
            if (Directory.Exists(InstallDir) && !Directory.EnumerateFileSystemEntries(InstallDir).Any())
                Directory.Delete(InstallDir);
        }
        catch { }
    }

    /// <summary>
    /// Disposable copies of the program left behind in %TEMP% by an earlier
    /// uninstall. Nothing more is ever deleted than those disposable copies.
    /// </summary>
    public static void CleanLeftovers()
    {
        try
        {
            foreach (var f in Directory.EnumerateFiles(Path.GetTempPath(), "hgdrive-removed-*"))
                if (!SamePath(f, SelfPath)) TryDelete(f);
        }
        catch { }
    }

    // --------------------------------------------------------------- misc

    public sealed class InstallException : Exception
    {
        public InstallException(string message, Exception? inner = null) : base(message, inner) { }
    }

    // Shortcuts are written through the shell's own IShellLink COM object.
    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    class ShellLink { }

    /// <summary>
    /// The methods must stay in vtable order. Reordering or removing one calls the wrong slot.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
    interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cch, IntPtr pfd, int fFlags);
        void GetIDList(out IntPtr ppidl);
        void SetIDList(IntPtr pidl);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cch);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cch);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cch);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
        void GetHotkey(out short pwHotkey);
        void SetHotkey(short wHotkey);
        void GetShowCmd(out int piShowCmd);
        void SetShowCmd(int iShowCmd);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cch, out int piIcon);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, int dwReserved);
        void Resolve(IntPtr hwnd, int fFlags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
    }

    public static void CreateShortcut(string lnk, string target, string description, string arguments = "")
    {
        try
        {
            Directory.CreateDirectory(IOPath.GetDirectoryName(lnk)!);
            // Creating the COM class instance and casting it to IShellLinkW.
            var link = (IShellLinkW)new ShellLink();
            link.SetPath(target);
            link.SetArguments(arguments);
            // Starts the program from its own folder.
            link.SetWorkingDirectory(IOPath.GetDirectoryName(target)!);
            link.SetDescription(description);
            link.SetIconLocation(target, 0);
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(lnk, true);
            // Releases the COM object at once instead of waiting for finalization. If an earlier
            // call throws, the catch skips this and the shortcut is simply not made.
            Marshal.FinalReleaseComObject(link);
        }
        catch { }
    }

    /// <summary>Session a process runs in; -2 when it cannot be read.</summary>
    internal static int SessionOf(Process p)
    {
        try { return p.SessionId; } catch { return -2; }
    }

    /// <summary>The product version of a running copy, or null when unreadable.</summary>
    internal static Version? VersionOf(Process p)
    {
        try
        {
            var path = p.MainModule?.FileName;
            if (path is null) return null;
            var info = FileVersionInfo.GetVersionInfo(path);
            // Read from the file the process runs from, with the same clamping as
            // InstalledVersion. Access to MainModule of another process can throw, which gives
            // null.
            return new Version(info.FileMajorPart, info.FileMinorPart, Math.Max(0, info.FileBuildPart));
        }
        catch { return null; }
    }
}
