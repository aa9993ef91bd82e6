/*
 * Shows one folder of a chosen drive space as a table of rows and runs file actions on them: open,
 * share, versions, copy link, keep offline, upload, new folder and move to trash. The space combo
 * box is filled from the app's space list, and choosing a space or navigating sets _path and calls
 * LoadAsync, which fetches the listing, builds Row objects and drops the result if the space or
 * folder changed while the request was running. Selection lives in each Row's IsChecked, kept
 * apart from the list's focused SelectedItem, and every tick change calls RenderSelection to
 * update the selection bar. Actions work on ticked rows, else the focused row, or on the
 * _menuTargets snapshot taken when the context menu opens. Delete sets _busy for the length of the
 * server call so a second delete cannot start.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RenroTix.Drive.App.Controls;
using RenroTix.Drive.App.Services;
using RenroTix.Drive.App.Windows;
using RenroTix.Drive.Core.Api;
using RenroTix.Drive.Core.Sync;

namespace RenroTix.Drive.App.Pages;

public partial class FilesPage : UserControl, IRefreshable
{
    /// <summary>The space currently shown.</summary>
    public SpaceInfo? CurrentSpace => Space;

    /// <summary>The folder showing now.</summary>
    public string CurrentFolder => _path;

    /// <summary>One file or folder as shown and selectable in the table.</summary>
    public sealed class Row : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field for IsChecked; it starts false, so every freshly loaded row is unticked.
        /// </summary>
        private bool _checked;

        /// <summary>
        /// All display text is worked out by LoadAsync before construction; Local is non-empty only
        /// when the item exists on disk, and StatusIcon and StatusBrush test just its length.
        /// </summary>
        public Row(DriveEntry e, string icon, string name, string sizeText, string when, string local)
        {
            E = e;
            Icon = icon;
            Name = name;
            SizeText = sizeText;
            When = when;
            Local = local;
        }
        public DriveEntry E { get; }
        public string Icon { get; }                 // Ui.Icon name, not a glyph to paint
        public string Name { get; }
        public string SizeText { get; }
        public string When { get; }
        public string Local { get; }

        /// <summary>Tick box — independent of focus, so it survives losing selection.</summary>
        public bool IsChecked
        {
            get => _checked;
            // Returns early when the value is unchanged, so SelectAll over rows that are already
            // ticked raises no events; each real change fires PropertyChanged, which LoadAsync
            // wires to RenderSelection.
            set { if (_checked == value) return; _checked = value; PropertyChanged?.Invoke(this, new(nameof(IsChecked))); }
        }
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Folders get Warning; files are coloured by an exact, case-sensitive extension match, so
        /// "a.pdf" gets Danger but "a.PDF" falls through to Primary.
        /// </summary>
        public Brush IconBrush => Ui.Brush(E.IsDir ? "Warning"
            : Path.GetExtension(Name) == ".xlsx" ? "Success"
            : Path.GetExtension(Name) == ".pdf" ? "Danger" : "Primary");
        // Icon names: a check when the item is on this PC, a cloud otherwise.
        public string StatusIcon => Local.Length > 0 ? "check" : "cloud";
        /// <summary>
        /// Uses the same Local.Length test as StatusIcon, so the icon and its colour always agree.
        /// </summary>
        public Brush StatusBrush => Ui.Brush(Local.Length > 0 ? "Success" : "Primary");
    }

    /// <summary>
    /// Sets every label, tooltip and menu icon first, then calls FillSpaces, which fills the space
    /// box and selects an entry.
    /// </summary>
    public FilesPage()
    {
        InitializeComponent();
        EmptyTitle.Text = L.T("files.empty");
        EmptySub.Text = L.T("files.emptysub");
        Intro.Text = Ui.T("Browse your cloud files, or drop files here to upload.",
            "تصفح ملفاتك السحابية أو أفلت الملفات هنا لرفعها.");
        MiOpen.Header = L.T("files.open");
        MiWeb.Header = L.T("files.openweb");
        MiShare.Header = L.T("files.share");
        MiVersions.Header = L.T("files.versions");
        MiDelete.Header = L.T("files.delete");
        BtnUp.ToolTip = L.T("files.up");
        BtnRefresh.ToolTip = L.T("files.refresh");
        // Action bar buttons use the shared icon + text button look.
        UploadButton.Content = Ui.ButtonContent("upload",
            Ui.T("Upload", "رفع"), "OnPrimary");
        BtnNewFolder.Content = Ui.ButtonContent("folder",
            Ui.T("New folder", "مجلد جديد"), "Text");
        BtnTeam.Content = Ui.ButtonContent("users", Ui.T("Team", "الفريق"), "Text");
        BtnTeam.ToolTip = Ui.T("Invite people and choose their folders on renrotix.com",
            "ادعُ أشخاصاً واختر مجلداتهم على renrotix.com");
        BtnClearSel.Content = Ui.T("Clear selection", "إلغاء التحديد");
        AllBox.ToolTip = Ui.T("Select all (Ctrl+A)", "تحديد الكل (Ctrl+A)");
        SetAutomationName(AllBox, Ui.T("Select all", "تحديد الكل"));
        MiCopyLink.Header = Ui.T("Copy link", "نسخ الرابط");
        MiKeep.Header = Ui.T("Always keep on this PC", "الاحتفاظ دائمًا على هذا الجهاز");

        // Every context menu item gets an icon in the menu's icon gutter.
        MiCopyLink.Icon = Ui.Icon("link", "Primary");
        MiShare.Icon = Ui.Icon("users", "Primary");
        MiVersions.Icon = Ui.Icon("history", "Primary");
        MiWeb.Icon = Ui.Icon("globe", "Primary");
        MiOpen.Icon = Ui.Icon("file", "Primary");
        MiKeep.Icon = Ui.Icon("check", "Success");
        MiDelete.Icon = Ui.Icon("trash", "Danger");
        MiSelectAll.Icon = Ui.Icon("check", "TextSecondary");
        MiSelectAll.Header = Ui.T("Select all", "تحديد الكل");
        FillSpaces();
    }

    /// <summary>
    /// Gives the control a name that UI Automation clients, such as screen readers, can announce.
    /// </summary>
    private static void SetAutomationName(DependencyObject o, string name) =>
        AutomationProperties.SetName(o, name);

    /// <summary>
    /// A space without a sync engine on this PC gets the cloud-only suffix. For example, a team
    /// space "Docs" with no engine becomes "Docs  ·  team  ·  cloud only" in English.
    /// </summary>
    static string SpaceText(SpaceInfo sp) =>
        sp.DisplayName + (sp.Team ? Ui.T("  ·  team", "  ·  فريق") : "") +
        (App.S.Sync.EngineFor(sp.Id) == null ? Ui.T("  ·  cloud only", "  ·  في السحابة فقط") : "");

    // Long names stay on one elided centered line instead of growing the box.
    static TextBlock SpaceLabel(SpaceInfo sp) => new()
    {
        Text = SpaceText(sp), TextTrimming = TextTrimming.CharacterEllipsis,
        TextWrapping = TextWrapping.NoWrap, ToolTip = SpaceText(sp)
    };

    #region Spaces

    /// <summary>
    /// Rebuilds the combo box from App.S.Spaces, or from App.S.Sync.Spaces when that is null, and
    /// then tries to reselect the space that was showing before.
    /// </summary>
    private void FillSpaces()
    {
        // Read before Items.Clear, because clearing removes the selection and Space would then
        // return null.
        var cur = Space?.Id;
        SpaceBox.Items.Clear();
        foreach (var sp in App.S.Spaces?.Spaces.ToList() ?? App.S.Sync.Spaces.ToList())
            SpaceBox.Items.Add(new ComboBoxItem
            {
                Content = SpaceLabel(sp),
                Tag = sp,
                // Spell out what a team space is, on hover.
                ToolTip = sp.Team ? Teams.Banner(sp) : null
            });
        // FindIndex gives -1 when the old space is gone, and Math.Max turns that into the first
        // item. For ids [3,5,8], a current id of 5 selects index 1, and a current id of 9 selects
        // index 0.
        if (SpaceBox.Items.Count > 0)
            SpaceBox.SelectedIndex = Math.Max(0, SpaceBox.Items.Cast<ComboBoxItem>()
                .ToList().FindIndex(i => ((SpaceInfo)i.Tag).Id == cur));
    }

    /// <summary>Jump to a specific space.</summary>
    public void ShowSpace(int spaceId)
    {
        // Fills the box on demand when this is called before the page has listed any spaces.
        if (SpaceBox.Items.Count == 0) FillSpaces();
        var item = SpaceBox.Items.Cast<ComboBoxItem>().FirstOrDefault(i => i.Tag is SpaceInfo s && s.Id == spaceId);
        if (item == null) return;
        // Opens the target space at its root, whatever folder was showing before.
        _path = "";
        // Selecting an item that is already selected raises no selection change, so the listing is
        // loaded directly; otherwise the load is left to the selection-change path.
        if (SpaceBox.SelectedItem != item) SpaceBox.SelectedItem = item; else _ = LoadAsync();
    }

    /// <summary>
    /// Compares the space ids in order. If they are the same, each item gets fresh data in place
    /// and the selection is kept; if the set or the order differs, the box is rebuilt.
    /// </summary>
    public void Refresh()
    {
        // Rebuild the list when the set of spaces changed, otherwise just refresh each label; then reload.
        var spaces = App.S.Spaces?.Spaces.ToList() ?? App.S.Sync.Spaces.ToList();
        // Example: items [3,5] against new ids [5,3] count as a change, because SequenceEqual
        // checks order.
        var ids = spaces.Select(s => s.Id).ToList();
        if (SpaceBox.Items.Count == 0 || !ids.SequenceEqual(SpaceBox.Items.Cast<ComboBoxItem>()
            .Select(i => ((SpaceInfo)i.Tag).Id)))
            FillSpaces();
        else
            foreach (var it in SpaceBox.Items.Cast<ComboBoxItem>())
            {
                // The id sequences were just found equal, so First always finds a match here.
                var sp = spaces.First(s => s.Id == ((SpaceInfo)it.Tag).Id);
                // Swaps in the fresh SpaceInfo so that Space, Rights and RenderChrome see current
                // roles and flags.
                it.Tag = sp;
                it.Content = SpaceLabel(sp);
            }
        _ = LoadAsync();
    }

    /// <summary>
    /// Read from the combo box on every access; it is null when nothing is selected.
    /// </summary>
    private SpaceInfo? Space => (SpaceBox.SelectedItem as ComboBoxItem)?.Tag as SpaceInfo;
    /// <summary>
    /// With no space selected this reports Owner, but the callers shown also check Space for null
    /// before they act.
    /// </summary>
    private SpaceAccess Rights => Space?.Rights ?? SpaceAccess.Owner;

    // Team banner, team button, and whether the role allows adding in the current folder.
    private void RenderChrome()
    {
        // Snapshots the space and its rights once, so every control below is set from the same
        // values.
        var sp = Space;
        var rights = Rights;
        TeamBanner.Visibility = sp is { Team: true } ? Visibility.Visible : Visibility.Collapsed;
        TeamText.Text = sp == null ? "" : Teams.Banner(sp);
        BtnTeam.Visibility = sp is { Manages: true, HasTeamPlan: true } ? Visibility.Visible : Visibility.Collapsed;

        // Requires a space as well, because Rights alone reports Owner when nothing is selected.
        var canAdd = sp != null && rights.CanAddIn(_path);
        UploadButton.IsEnabled = BtnNewFolder.IsEnabled = EmptyUpload.IsEnabled = canAdd;
        var why = Ui.T("Your role in this team space does not allow adding files here.",
            "دورك في مساحة الفريق هذه لا يسمح بإضافة ملفات هنا.");
        UploadButton.ToolTip = canAdd ? null : why;
        BtnNewFolder.ToolTip = canAdd ? null : why;
        // Say exactly why this space is empty instead of a flat "no files".
        EmptySub.Text = canAdd ? L.T("files.emptysub")
            : sp is { Team: true } && _path.Length == 0
                ? Ui.T("Nothing is shared with you in this space yet.",
                    "لا شيء مشارك معك في هذه المساحة بعد.")
                : Ui.T("This folder is view-only for you.",
                    "هذا المجلد للعرض فقط بالنسبة لك.");
        // The empty-state upload button is hidden, not just disabled, when adding is not allowed.
        EmptyUpload.Visibility = canAdd ? Visibility.Visible : Visibility.Collapsed;
    }

    #endregion

    #region Listing

    /// <summary>
    /// Calls RenderChrome first, so that the add buttons and banner match the new path even if the
    /// listing request then fails.
    /// </summary>
    private async Task LoadAsync()
    {
        Err.Visibility = Visibility.Collapsed;
        RenderChrome();
        var sp = Space;
        // With no space selected it clears the rows and shows the empty state, with no server
        // call.
        if (sp == null) { List.ItemsSource = null; _rows = new(); Empty.Visibility = Visibility.Visible; RenderSelection(); return; }
        // The breadcrumb turns each slash into a separator; "a/b" shows as "Name  >  a  >  b".
        Crumb.Text = sp.DisplayName + "  >  " + (_path.Length == 0 ? Ui.T("All files", "كل الملفات") : _path.Replace("/", "  >  "));
        // These values are captured before the await and compared afterwards to discard stale
        // replies.
        var requestedPath = _path;
        var requestedSpace = sp.Id;
        try
        {
            // _path is sent relative to the space root; an empty string lists the root.
            var r = await App.S.Api.ListAsync(sp.Id, _path);
            // A null engine means nothing is synced locally, so every row shows as cloud only.
            var engine = App.S.Sync.EngineFor(sp.Id);
            // Folders come first, then names in case-insensitive order; [b.txt, A dir, a.txt]
            // becomes A dir, a.txt, b.txt.
            var rows = r.Entries.OrderByDescending(e => e.IsDir).ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
                .Select(e =>
                {
                    // Checks the actual disk at the engine's local path, using the folder or file
                    // test that matches the entry type.
                    var local = engine != null && (e.IsDir ? Directory.Exists(engine.ToLocal(e.Path)) : File.Exists(engine.ToLocal(e.Path)));
                    // Folders show no size. A modification time of 0 or less shows blank;
                    // otherwise the Unix seconds are converted to local time in the short "g"
                    // format.
                    return new Row(e, e.IsDir ? "folder" : Ui.FileKind(e.Name), e.Name,
                        e.IsDir ? "" : SyncEngine.FormatSize(e.Size),
                        e.Mtime > 0 ? Ui.Ltr(DateTimeOffset.FromUnixTimeSeconds(e.Mtime).LocalDateTime.ToString("g")) : "",
                        local ? Ui.T("Offline", "على الجهاز") : "");
                }).ToList();
            // The user may have changed spaces or folders while this request was in flight.
            if (Space?.Id != requestedSpace || _path != requestedPath) return;
            // Re-count the bar when a checkbox is ticked, whether by the cell or Space.
            foreach (var row in rows) row.PropertyChanged += (_, _) => RenderSelection();
            // _rows replaces the old list; Checked, Targets and RenderSelection all read it from
            // here on.
            _rows = rows;
            List.ItemsSource = rows;
            // The count is every entry in this folder, folders included.
            ItemCount.Text = Ui.T(rows.Count + " items", rows.Count + " عناصر");
            // Shows the empty state only for a folder with zero entries.
            Empty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The new rows are all unticked, so this hides the selection bar and clears the header
            // box.
            RenderSelection();
        }
        catch (ApiException e) { Fail(e.Message); }
        catch (Exception) { Fail(L.T("err.offline")); }
    }

    #endregion
    #region Selection
    // Selection follows the tick boxes, not the focused row — so right-clicking,
    // the menu button and keyboard focus never shrink a checked selection.

    private List<Row> Checked => _rows.Where(r => r.IsChecked).ToList();

    /// <summary>What an action applies to: whatever is checked, else the focused row.</summary>
    private List<Row> Targets
    {
        // Ticked rows take priority; the focused row is used only when nothing is ticked.
        get
        {
            var c = Checked;
            // Returns an empty list when nothing is ticked and no row has focus, and callers check
            // Count before they act.
            return c.Count > 0 ? c : (List.SelectedItem is Row r ? new() { r } : new());
        }
    }

    /// <summary>
    /// Recounts the ticks and rebuilds the bar text, the delete button label and the header box
    /// state from that count.
    /// </summary>
    private void RenderSelection()
    {
        var n = _rows.Count(r => r.IsChecked);
        SelectionBar.Visibility = n > 0 ? Visibility.Visible : Visibility.Collapsed;
        SelectionText.Text = n == 1 ? Ui.T("1 item selected", "تم تحديد عنصر واحد")
            : Ui.T($"{n} items selected", $"تم تحديد {n} عناصر");
        BtnDeleteSel.Content = Ui.ButtonContent("trash",
            n == 1 ? Ui.T("Move to trash", "نقل إلى المحذوفات")
                   : Ui.T($"Move {n} to trash", $"نقل {n} إلى المحذوفات"),
            "Danger");
        // While a delete is running, both bar buttons are disabled so the selection cannot be
        // changed or deleted a second time.
        BtnDeleteSel.IsEnabled = BtnClearSel.IsEnabled = !_busy;
        // The header box shows as checked only when every row is ticked; an empty list always
        // leaves it unchecked.
        AllBox.IsChecked = _rows.Count > 0 && n == _rows.Count;
    }

    /// <summary>Tick or untick every row — the header box, Ctrl+A and the menu all land here.</summary>
    public void SelectAll(bool on)
    {
        // Each row whose state changes raises its own PropertyChanged, and the explicit call below
        // still runs when no row changed.
        foreach (var r in _rows) r.IsChecked = on;
        RenderSelection();
    }

    /// <summary>Tick the first N rows.</summary>
    internal void CheckFirst(int n) { foreach (var r in _rows.Take(n)) r.IsChecked = true; RenderSelection(); }

    /// <summary>
    /// Reads the header box after the click has toggled it, so the rows follow its new state.
    /// </summary>
    private void AllBox_Click(object sender, RoutedEventArgs e) => SelectAll(AllBox.IsChecked == true);
    private void RowBox_Click(object sender, RoutedEventArgs e) => RenderSelection();
    private void SelectAll_Click(object sender, RoutedEventArgs e) => SelectAll(true);
    private void ClearSelection_Click(object sender, RoutedEventArgs e) => SelectAll(false);

    /// <summary>
    /// Page-level shortcuts: Ctrl+A ticks all, Escape clears the ticks and Delete trashes the
    /// current targets.
    /// </summary>
    private void Page_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Leaves keys alone while a text box has focus, so Ctrl+A, Escape and Delete keep their
        // normal editing meaning there.
        if (Keyboard.FocusedElement is TextBox) return;     // don't hijack typing in rename/name boxes
        // The bitwise Control test also accepts Ctrl+Shift+A. Escape is marked handled only when
        // something is ticked, so otherwise it passes on.
        if (e.Key == Key.A && (Keyboard.Modifiers & ModifierKeys.Control) != 0) { SelectAll(true); e.Handled = true; }
        else if (e.Key == Key.Escape && Checked.Count > 0) { SelectAll(false); e.Handled = true; }
        else if (e.Key == Key.Delete && Targets.Count > 0) { Delete_Click(sender, e); e.Handled = true; }
    }

    #endregion
    // Row menu targets and navigation: right-clicking a different row retargets
    // the menu without disturbing a checked selection.
    private Row? Selected => List.SelectedItem as Row;

    /// <summary>
    /// True only while Delete_Click waits on the server; it blocks a second delete and disables the
    /// bar buttons.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// _menuTargets is fixed in Menu_Opened, so a menu delete acts on what was targeted when the
    /// menu opened.
    /// </summary>
    private List<Row> _rows = new(), _menuTargets = new();
    /// <summary>
    /// An empty string is the space root; otherwise it is a slash-separated path without a leading
    /// slash, as Up_Click and the breadcrumb expect.
    /// </summary>
    private string _path = "";

    /// <summary>
    /// Errors stay visible until the next LoadAsync or delete hides them.
    /// </summary>
    private void Fail(string m) { Err.Text = m; Err.Visibility = Visibility.Visible; }

    /// <summary>
    /// A new space always opens at its root.
    /// </summary>
    private void Space_Changed(object sender, SelectionChangedEventArgs e) { _path = ""; _ = LoadAsync(); }
    private void Refresh_Click(object sender, RoutedEventArgs e) => _ = LoadAsync();
    private void Up_Click(object sender, RoutedEventArgs e)
    {
        if (_path.Length == 0) return;
        // Drops the last segment: "a/b/c" becomes "a/b", and "a" becomes the root.
        _path = _path.Contains('/') ? _path[.._path.LastIndexOf('/')] : "";
        _ = LoadAsync();
    }
    private void List_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // The checkbox cell should toggle, not navigate or open.
        if (e.OriginalSource is DependencyObject d && FindParent<CheckBox>(d) != null) return;
        // A folder opens in place by taking its path; a file goes through Open_Click.
        if (Selected is { } r)
        {
            if (r.E.IsDir) { _path = r.E.Path; _ = LoadAsync(); }
            else Open_Click(sender, e);
        }
    }

    /// <summary>Walks up the visual tree to find an ancestor of type T.</summary>
    private static T? FindParent<T>(DependencyObject? d) where T : DependencyObject
    {
        while (d != null && d is not T) d = System.Windows.Media.VisualTreeHelper.GetParent(d);
        // Returns null when the walk reaches the top of the tree without finding a T.
        return d as T;
    }

    #region Actions

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } r || Space is not { } sp) return;
        // Null when this space has no sync engine, so the web page is used instead.
        var local = App.S.Sync.EngineFor(sp.Id)?.ToLocal(r.E.Path);
        if (local != null && (File.Exists(local) || Directory.Exists(local))) // downloaded: open with its application
        {
            if (r.E.IsDir) AppServices.OpenFolder(local);
            else AppServices.OpenFile(local);
            return;
        }
        // Uri.EscapeDataString also escapes slashes, so "a b/c.pdf" is sent as "a%20b%2Fc.pdf".
        AppServices.OpenUrl(App.S.Links.WebUrl + "/" + sp.Id + "?path=" + Uri.EscapeDataString(r.E.Path)); // not downloaded: open on the server
    }
    private void Web_Click(object sender, RoutedEventArgs e)
    {
        if (Space is not { } sp) return;
        // A folder opens at itself and a file opens at its parent folder, so "docs/x.pdf" opens
        // "docs" and a top-level file opens the root. With no row focused, the space opens with no
        // path.
        AppServices.OpenUrl(App.S.Links.WebUrl + "/" + sp.Id + (Selected is { } r ? "?path=" + Uri.EscapeDataString(r.E.IsDir ? r.E.Path : r.E.Path.Contains('/') ? r.E.Path[..r.E.Path.LastIndexOf('/')] : "") : ""));
    }
    private void Share_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } r || Space is not { } sp) return;
        // Not modal; it belongs to this page's window.
        new ShareWindow(sp, r.E.Path) { Owner = Window.GetWindow(this) }.Show();
    }
    private void Versions_Click(object sender, RoutedEventArgs e)
    {
        // Folders have no versions, so only a file entry opens the window.
        if (Selected is not { } r || r.E is not { IsDir: false } || Space is not { } sp) return;
        new VersionsWindow(sp, r.E.Path) { Owner = Window.GetWindow(this) }.Show();
    }
    private void Team_Click(object sender, RoutedEventArgs e)
    { if (Space is { } sp) AppServices.OpenUrl(Teams.TeamUrl(sp)); }
    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        // Also blocks the Delete key and the toolbar while an earlier delete is still running.
        if (_busy || Space is not { } sp) return;
        // Menu clicks use the snapshot from Menu_Opened; the toolbar and the Delete key use the
        // current Targets.
        var items = sender is System.Windows.Controls.MenuItem ? _menuTargets : Targets;
        if (items.Count == 0) return;

        // Items the role may not delete are refused up front and reported together
        // with anything that fails on the server.
        var allowed = items.Where(r => sp.Rights.CanChange(r.E.Path, SpaceAccess.Delete)).ToList();
        // Each refused item becomes a name and reason pair in the same shape as the server
        // failures, so both can be shown in one dialog.
        var refused = items.Except(allowed).Select(r => (r.Name,
            Ui.T("Your role in this team space does not allow deleting it.",
                 "دورك في مساحة الفريق هذه لا يسمح بحذفه.")))
            .ToList();

        var title = items.Count == 1 ? L.T("files.delete")
            : Ui.T($"Move {items.Count} items to the trash?", $"نقل {items.Count} عناصر إلى المحذوفات؟");
        // Lists at most six names; nine items show six names and then "…and 3 more".
        var body = items.Count == 1 ? items[0].Name + "\n\n" +
                   Ui.T("You can restore it from Trash for 30 days.", "يمكنك استرجاعه من المحذوفات خلال 30 يوماً.")
            : string.Join("\n", items.Take(6).Select(r => "•  " + r.Name)) +
              (items.Count > 6 ? Ui.T($"\n…and {items.Count - 6} more", $"\n…و{items.Count - 6} أخرى") : "") + "\n\n" +
              Ui.T("You can restore them from Trash for 30 days.", "يمكنك استرجاعها من المحذوفات خلال 30 يوماً.");

        // When the role forbids every item, the refusals are reported with no confirmation and no
        // server call.
        if (allowed.Count == 0)
        {
            ResultDialog.Show(Window.GetWindow(this), Ui.T("Nothing was deleted", "لم يُحذف شيء"),
                "", refused);
            return;
        }
        if (!ConfirmDialog.Ask(body, title, L.T("files.delete"), null, true)) return;

        // Set before any await, and RenderSelection then disables the bar buttons.
        _busy = true;
        RenderSelection();
        DoneText.Text = "";
        Err.Visibility = Visibility.Collapsed;
        // Progress<int> runs its callback on the context it was created on, here the UI thread, so
        // it can safely set the text.
        var progress = new Progress<int>(n =>
        {
            SelectionText.Text = Ui.T($"Moving to trash… {n} of {allowed.Count}",
                $"جارٍ النقل إلى المحذوفات… {n} من {allowed.Count}");
        });
        // Shows the bar during a multi-item delete even when nothing is ticked, for example a menu
        // delete, so the progress text is visible.
        if (allowed.Count > 1) SelectionBar.Visibility = Visibility.Visible;
        List<(string, string)> failed;
        // Failures come back as path and message pairs; if the call throws, every allowed item is
        // counted as failed with that message.
        try { failed = await App.S.Api.DeleteManyAsync(sp.Id, allowed.Select(r => r.E.Path), progress); }
        catch (Exception ex) { failed = allowed.Select(r => (r.E.Path, ex.Message)).ToList(); }
        // Cleared before the reload, so the buttons are enabled again when RenderSelection runs
        // inside LoadAsync.
        _busy = false;
        App.S.Sync.SyncNow();

        // Example: 5 allowed and 1 failed gives 4 deleted; refused items never count as deleted.
        var ok = allowed.Count - failed.Count;
        // Failed paths are reduced to file names so they read the same as the refused names.
        var problems = refused.Concat(failed.Select(f => (Path.GetFileName(f.Item1), f.Item2))).ToList();
        // The list is reloaded before the result is shown, so the trashed rows are already gone.
        await LoadAsync();
        if (problems.Count == 0)
            DoneText.Text = ok == 1 ? Ui.T("1 item moved to the trash", "نُقل عنصر واحد إلى المحذوفات")
                : Ui.T($"{ok} items moved to the trash", $"نُقلت {ok} عناصر إلى المحذوفات");
        else
            ResultDialog.Show(Window.GetWindow(this),
                ok == 0 ? Ui.T("Nothing was deleted", "لم يُحذف شيء")
                        : Ui.T($"{ok} of {items.Count} items moved to the trash", $"نُقل {ok} من {items.Count} عناصر إلى المحذوفات"),
                Ui.T("These items could not be deleted. Everything else is in Trash for 30 days.",
                     "تعذّر حذف هذه العناصر. كل ما عداها موجود في المحذوفات لمدة 30 يوماً."),
                problems);
    }

    /// <summary>The toolbar button deletes whatever is ticked.</summary>
    private void DeleteSelected_Click(object sender, RoutedEventArgs e) => Delete_Click(sender, e);
    private void Upload_Click(object sender, RoutedEventArgs e)
    {
        // Space may be null here; the current folder is passed as the upload destination.
        UploadWindow.Pick(Window.GetWindow(this), Space, _path);
        _ = LoadAsync();
    }
    private async void CopyLink_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } r || Space is not { } sp) return;
        try
        {
            // Asks the server for the item's link with the "create" action.
            var a = await App.S.Api.Share2Async(sp.Id, r.E.Path, "create");
            // Only a non-empty URL is copied; otherwise nothing changes and no message is shown.
            if (a.Link is { Url.Length: > 0 } link)
            {
                Clipboard.SetText(link.Url);
                // The message depends on the link's access value: "public" means anyone with the
                // link, and any other value means only added people.
                DoneText.Text = link.Access == "public"
                    ? Ui.T("Link copied — anyone with it can open", "نُسخ الرابط — يفتحه كل من لديه الرابط")
                    : Ui.T("Link copied — only people you add can open it", "نُسخ الرابط — يفتحه فقط من تضيفهم");
            }
        }
        catch (ApiException x) { Fail(x.Message); }
        catch (Exception) { Fail(L.T("err.offline")); }
    }

    /// <summary>
    /// Only shows the name panel; nothing is created until CreateFolder_Click runs.
    /// </summary>
    private void NewFolder_Click(object sender, RoutedEventArgs e)
    { NewFolderPanel.Visibility = Visibility.Visible; FolderNameBox.Focus(); }
    private void CancelFolder_Click(object sender, RoutedEventArgs e)
    { NewFolderPanel.Visibility = Visibility.Collapsed; }
    private void FolderName_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter submits and Escape cancels, without any mouse action.
        if (e.Key == Key.Enter) CreateFolder_Click(sender, e);
        else if (e.Key == Key.Escape) CancelFolder_Click(sender, e);
    }
    private async void CreateFolder_Click(object sender, RoutedEventArgs e)
    {
        if (Space is not { } sp) return;
        var name = FolderNameBox.Text.Trim();
        // Rejects blank names, "." and "..", and any character that is invalid in a file name,
        // which on Windows includes both slashes, so only one level can be created.
        if (string.IsNullOrWhiteSpace(name) || name is "." or ".." || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        { Fail(Ui.T("Enter a valid folder name.", "أدخل اسم مجلد صالحًا.")); return; }
        try
        {
            // Joins the name onto the current folder: _path "docs" with the name "new" gives
            // "docs/new", and at the root just "new".
            await App.S.Api.MkdirAsync(sp.Id, _path.Length == 0 ? name : _path + "/" + name);
            // The box is cleared only on success; after a failure the panel stays open with the
            // typed name.
            FolderNameBox.Text = ""; NewFolderPanel.Visibility = Visibility.Collapsed;
            App.S.Sync.SyncNow();
            await LoadAsync();
        }
        catch (Exception x) { Fail(x.Message); }
    }
    /// <summary>Select the row under the pointer so a context menu always targets a visible selection.</summary>
    private void List_RightClick(object sender, MouseButtonEventArgs e)
    {
        // Selects the row under the pointer; a right-click that misses a row container leaves the
        // focus as it was.
        if (e.OriginalSource is DependencyObject d && ItemsControl.ContainerFromElement(List, d) is ListViewItem item)
            item.IsSelected = true;
    }

    /// <summary>Open-the-file items need exactly one thing; everything else works on a tick-box selection.</summary>
    private void Menu_Opened(object sender, RoutedEventArgs e)
    {
        var sp = Space;
        // Open, web, share, copy link, versions and keep all act on the single focused row.
        var one = Selected is { } r;
        MiOpen.IsEnabled = MiWeb.IsEnabled = one;
        // Sharing needs a space the user manages and that allows sharing.
        MiCopyLink.IsEnabled = MiShare.IsEnabled = one && sp is { Manages: true, CanShare: true };
        MiShare.ToolTip = sp is { Manages: false }
            ? Ui.T("Only the owner and admins of this team space can share.",
                   "المالك والمديرون فقط يمكنهم المشاركة في مساحة الفريق هذه.")
            : null;
        MiVersions.IsEnabled = one && Selected?.E is { IsDir: false };
        // Keeping offline needs a sync engine for this space.
        MiKeep.IsEnabled = one && sp != null && App.S.Sync.EngineFor(sp.Id) != null;
        // A ticked focused row targets every ticked row; an unticked one targets only itself, so
        // the ticks elsewhere are left alone.
        _menuTargets = Selected is not { } f ? [] : f.IsChecked ? Checked : [f];
        MiDelete.Header = _menuTargets.Count > 1
            ? Ui.T($"Move {_menuTargets.Count} items to trash", $"نقل {_menuTargets.Count} عناصر إلى المحذوفات")
            : L.T("files.delete");
        // Enabled when at least one target may be deleted; the rest are refused and reported by
        // Delete_Click.
        MiDelete.IsEnabled = _menuTargets.Count > 0 &&
            sp != null && _menuTargets.Any(x => sp.Rights.CanChange(x.E.Path, SpaceAccess.Delete));
        // Select all is offered whenever the folder has any rows.
        MiSelectAll.IsEnabled = _rows.Count > 0;
    }

    /// <summary>Pin for offline: download now and keep it refreshed until turned off.</summary>
    private async void Keep_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } r || Space is not { } sp) return;
        // Reloads after the download so the row's status changes to on this PC.
        try { await App.S.Sync.KeepLocalAsync(sp, r.E.Path); await LoadAsync(); }
        catch (Exception x) { Fail(x.Message); }
    }

    #endregion
}
