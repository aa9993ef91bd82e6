using Microsoft.Win32;

namespace RenroTix.Drive.App.Services;

/// <summary>
/// The Drive folder in Explorer's navigation pane, and the RenroTix commands on the right-click
/// menu of the files in it. Everything lives under HKCU, so no administrator rights are needed.
/// </summary>
public static class ExplorerIntegration
{
    /// <summary>The shell folder that shows the Drive folder; Installer.Uninstall names it too.</summary>
    const string Clsid = "{7C3E6A9B-2D1F-4B8E-9C44-A1B2C3D4E5F6}";
    const string ClassKey = @"Software\Classes\CLSID\" + Clsid;
    const string NameSpaceKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Desktop\NameSpace\" + Clsid;
    const string HideDesktopKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\HideDesktopIcons\NewStartPanel";
    const string VerbRoot = @"Software\Classes\*\shell\";

    /// <summary>Verb key, the L key of its label, and the switch the App's start answers.</summary>
    static readonly (string Key, string Label, string Switch)[] Verbs =
    {
        ("RenroTixDrive.CopyLink", "explorer.copylink", "--copylink"),
        ("RenroTixDrive.Web", "explorer.web", "--web"),
        ("RenroTixDrive.Versions", "explorer.versions", "--versions"),
    };

    /// <summary>
    /// Points the navigation-pane entry at folder and offers the commands on files under it.
    /// Written again on every call, so a moved folder or a moved program is followed. A write that
    /// fails leaves Explorer as it was: syncing does not depend on it.
    /// </summary>
    public static void Register(string folder, string name)
    {
        // The running program, so the commands start the copy that registered them.
        var exe = Installer.SelfPath;
        try
        {
            using (var k = Registry.CurrentUser.CreateSubKey(ClassKey, true))
            {
                k.SetValue("", name);
                k.SetValue("System.IsPinnedToNameSpaceTree", 1, RegistryValueKind.DWord);
                k.SetValue("SortOrderIndex", 0x42, RegistryValueKind.DWord);
                using (var icon = k.CreateSubKey("DefaultIcon", true)) icon.SetValue("", $"\"{exe}\",0");
                using (var server = k.CreateSubKey("InProcServer32", true))
                    server.SetValue("", @"%SystemRoot%\system32\shell32.dll", RegistryValueKind.ExpandString);
                // The shell's own folder class shows the target folder's files; no DLL of ours.
                using (var inst = k.CreateSubKey("Instance", true)) inst.SetValue("CLSID", "{0E5AAE11-A475-4c5b-AB00-C66DE400274E}");
                using (var bag = k.CreateSubKey(@"Instance\InitPropertyBag", true))
                {
                    bag.SetValue("Attributes", 0x11, RegistryValueKind.DWord);
                    bag.SetValue("TargetFolderPath", folder, RegistryValueKind.ExpandString);
                }
                using (var sf = k.CreateSubKey("ShellFolder", true))
                {
                    sf.SetValue("FolderValueFlags", 0x28, RegistryValueKind.DWord);
                    sf.SetValue("Attributes", unchecked((int)0xF080004D), RegistryValueKind.DWord);
                }
            }
            using (var ns = Registry.CurrentUser.CreateSubKey(NameSpaceKey, true)) ns.SetValue("", name);
            // In the navigation pane only, not as an icon on the desktop.
            using (var hide = Registry.CurrentUser.CreateSubKey(HideDesktopKey, true)) hide.SetValue(Clsid, 1, RegistryValueKind.DWord);

            // Shown only on files whose path starts with the Drive folder.
            var inside = $"System.ItemPathDisplay:~<\"{folder.TrimEnd('\\')}\\\"";
            foreach (var (key, label, flag) in Verbs)
            {
                using var verb = Registry.CurrentUser.CreateSubKey(VerbRoot + key, true);
                verb.SetValue("MUIVerb", L.T(label));
                verb.SetValue("Icon", $"\"{exe}\",0");
                verb.SetValue("AppliesTo", inside);
                using var cmd = verb.CreateSubKey("command", true);
                cmd.SetValue("", $"\"{exe}\" {flag} \"%1\"");
            }
        }
        catch { }
    }

    /// <summary>Removes what Register wrote; a missing key is no error, so it may run twice.</summary>
    public static void Unregister()
    {
        try
        {
            Registry.CurrentUser.DeleteSubKeyTree(NameSpaceKey, false);
            Registry.CurrentUser.DeleteSubKeyTree(ClassKey, false);
            foreach (var (key, _, _) in Verbs) Registry.CurrentUser.DeleteSubKeyTree(VerbRoot + key, false);
        }
        catch { }
    }
}
