using System.Linq;
using System.Windows;
using RenroTix.Drive.App.Controls;
using RenroTix.Drive.Core.Api;
using RenroTix.Drive.Core.Uploads;
using Microsoft.Win32;
using Path = System.IO.Path;

namespace RenroTix.Drive.App.Windows;

public partial class UploadWindow : Window
{
    private readonly string[] _paths;

    public UploadWindow(string[] paths, SpaceInfo? destination = null, string folder = "")
    {
        InitializeComponent();
        FlowDirection = L.Flow;
        _paths = paths;
        SpaceBox.ItemsSource = AvailableSpaces();
        // Falls back to the first available space when the requested destination is absent or not
        // writable here; the result is null only when the list is empty, which disables Upload
        // below.
        SpaceBox.SelectedItem = SpaceBox.Items.Cast<SpaceInfo>().FirstOrDefault(s => s.Id == destination?.Id)
                                ?? SpaceBox.Items.Cast<SpaceInfo>().FirstOrDefault();
        FolderBox.Text = folder;
        SelectionText.Text = paths.Length == 1
            ? Ui.T("1 item selected", "تم تحديد عنصر واحد")
            : Ui.T($"{paths.Length} items selected", $"تم تحديد {paths.Length} عناصر");
        // Trailing separators are trimmed so a selected folder shows its own name; without it
        // GetFileName returns an empty string for a path ending in a separator.
        SelectionSub.Text = string.Join(", ", paths.Select(p => Path.GetFileName(p.TrimEnd(Path.DirectorySeparatorChar))));
        UploadButton.IsEnabled = SpaceBox.SelectedItem != null;
        if (SpaceBox.SelectedItem == null)
            Message.Text = Ui.T("No cloud space is available. Connect your account and refresh your spaces.",
                                "لا توجد مساحة سحابية متاحة. اربط حسابك وحدّث المساحات.");
        UploadButton.Content = Ui.ButtonContent("upload", Ui.T("Upload", "رفع"), "OnPrimary");
    }

    // Spaces the user can actually upload into — their own, plus team spaces where they hold
    // a write right somewhere (View-only teammates must not get the chance to fail server-side).
    public static System.Collections.Generic.List<SpaceInfo> AvailableSpaces() =>
        (App.S.Spaces?.Spaces ?? App.S.Sync.Spaces)
            .Where(s => !s.Team || s.Rights.Full || s.Rights.Folders.Any(f => s.Rights.CanAddIn(f.Path)))
            .ToList();

    // Path + owner → file picker → upload window, without pointing at a folder in Explorer.
    public static void Pick(Window owner, SpaceInfo? destination = null, string folder = "")
    {
        var dlg = new OpenFileDialog { Multiselect = true, Title = Ui.T("Choose files to upload", "اختر الملفات لرفعها") };
        if (dlg.ShowDialog(owner) == true) ShowUpload(owner, dlg.FileNames, destination, folder);
    }

    // When there is exactly one upload destination the confirmation window is pure ceremony —
    // skip it and start the transfer, which then shows up in the uploads panel.
    public static void ShowUpload(Window? owner, string[] paths, SpaceInfo? destination = null, string folder = "")
    {
        // An empty selection opens nothing and starts nothing.
        if (paths.Length == 0) return;
        var spaces = AvailableSpaces();
        // The auto-start path checks CanAddIn itself because a single team space may allow writes
        // only in some folders; the requested folder is kept only when it belongs to that same
        // space, otherwise the root is used.
        if (spaces.Count == 1
            && spaces[0].Rights.CanAddIn(destination?.Id == spaces[0].Id ? folder : ""))
        {
            App.S.Uploads.Start(paths, spaces[0], destination?.Id == spaces[0].Id ? folder : "");
            return;
        }
        var window = new UploadWindow(paths, destination, folder);
        // A hidden owner is not assigned, so the dialog is not tied to a window that isn't on
        // screen.
        if (owner is { IsVisible: true }) window.Owner = owner;
        window.ShowDialog();
    }

    private void Upload_Click(object sender, RoutedEventArgs e)
    {
        if (SpaceBox.SelectedItem is not SpaceInfo space) return;
        string folder;
        // NormalizeFolder reports bad input as ArgumentException, and its message is shown as is.
        try { folder = CloudUploadService.NormalizeFolder(FolderBox.Text); }
        catch (System.ArgumentException ex) { Message.Text = ex.Message; return; }
        // The rights check uses the normalized folder, the same value that is passed to Start.
        if (!space.Rights.CanAddIn(folder))
        {
            // Lists the folders the role does allow, so the user can retype a valid one; nothing
            // is appended when there are none.
            var canUpload = space.Rights.Folders.Where(f => space.Rights.CanAddIn(f.Path)).Select(f => f.Path).ToList();
            Message.Text = Ui.T("Your role in this team space does not allow adding files here.",
                                "دورك في مساحة الفريق هذه لا يسمح بإضافة ملفات هنا.")
                         + (canUpload.Count > 0 ? Ui.T(" You can upload into: ", " يمكنك الرفع إلى: ") + string.Join(", ", canUpload) : "");
            return;
        }
        // The transfer keeps running in the background with its own progress panel; this
        // window only confirms.
        App.S.Uploads.Start(_paths, space, folder);
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
