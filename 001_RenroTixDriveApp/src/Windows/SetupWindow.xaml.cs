/*
 * Runs the first-run setup wizard: it shows the signed-in account, loads the user's cloud spaces
 * as checkable cards, takes a sync folder and options, then saves the settings and starts an
 * initial sync while showing its progress. RunAsync shows the window and hands back a task that
 * completes when the window closes. The result is true only once the settings were saved. The
 * field _step (1 to 4) is the single source of which page is shown: Next_Click and Back_Click
 * change it and then call Render to redraw. The checkbox list _spaceBoxes is shared by
 * LoadSpacesAsync, Render and Next_Click, and step 4 listens to sync change events until the
 * window closes.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RenroTix.Drive.App.Controls;
using RenroTix.Drive.App.Services;
using RenroTix.Drive.Core;
using RenroTix.Drive.Core.Api;
using RenroTix.Drive.Core.Sync;

namespace RenroTix.Drive.App.Windows;

/// <summary>First-run flow: account → sync settings → review/start, then an automatic initial sync.</summary>
public partial class SetupWindow : Window
{
    /// <summary>
    /// Completed by the Closed handler with the value of _done; TrySetResult means only the first
    /// completion takes effect.
    /// </summary>
    private readonly TaskCompletionSource<bool> _tcs = new();
    private readonly List<CheckBox> _spaceBoxes = new();
    /// <summary>
    /// Step 1 (the account page) is reached only through Back.
    /// </summary>
    private int _step = 2; // setup starts from the selected RenroTix account.
    private string _folder = DriveSettings.DefaultRootFolder;
    /// <summary>
    /// _done becomes true only after the settings are saved; _busy blocks repeated Next clicks
    /// while saving and starting sync.
    /// </summary>
    private bool _done, _busy;

    public SetupWindow()
    {
        InitializeComponent();
        FlowDirection = L.Flow;
        // A saved root folder replaces the default only when it is non-empty.
        if (!string.IsNullOrEmpty(App.S.Settings.RootFolder)) _folder = App.S.Settings.RootFolder;

        UserName.Text = AccountName.Text = App.S.Settings.UserName;
        AccountEmail.Text = App.S.Settings.UserEmail;
        Initials.Text = Ui.Initials(UserName.Text);
        BtnChange.Content = L.T("setup.change");
        FolderPath.Text = _folder;
        NoSpacesText.Text = L.T("setup.nospaces");
        BtnGetSpace.Content = L.T("setup.getspace");
        OptStartup.Content = L.T("setup.startup");
        OptNotify.Content = L.T("setup.notify");
        OptPin.Content = L.T("setup.pin");
        OptStartup.IsChecked = App.S.Settings.LaunchAtStartup;
        OptNotify.IsChecked = App.S.Settings.Notifications;
        FirstTitle.Text = L.T("first.title");
        FirstSub.Text = L.T("first.sub");
        // Closing at any step completes RunAsync's task, with false unless step 3 got past saving.
        Closed += (_, _) => _tcs.TrySetResult(_done);
        // Spaces are fetched after the window has loaded; LoadSpacesAsync catches its own errors
        // and shows them in Err.
        Loaded += async (_, _) => await LoadSpacesAsync();
        Render();
    }

    public static Task<bool> RunAsync()
    {
        var w = new SetupWindow();
        w.Show();
        return w._tcs.Task;
    }

    /// <summary>
    /// Rebuilds the three-badge indicator from _step: badges before the current step show a check
    /// on Success, the current one is Primary with its number, later ones are neutral. For example,
    /// at _step 2 badge 1 shows a check, badge 2 shows "2" on Primary, badge 3 shows "3" on Border,
    /// and only the first connector is Primary. At _step 4 all three badges show checks.
    /// </summary>
    private void Render()
    {
        Steps.Children.Clear();
        string[] titles = { Ui.T("Account", "الحساب"), Ui.T("Sync preferences", "تفضيلات المزامنة"), Ui.T("Review & finish", "المراجعة والإنهاء") };
        string[] subs = { Ui.T("Connected", "متصل"), Ui.T("Choose what to sync", "اختر ما تريد مزامنته"), Ui.T("Confirm settings", "تأكيد الإعدادات") };
        for (int i = 1; i <= 3; i++)
        {
            bool done = i < _step, active = i == _step;
            string color = done ? "Success" : active ? "Primary" : "TextSecondary";
            var badge = new Border
            {
                Width = 36, Height = 36, CornerRadius = new CornerRadius(18),
                Background = Ui.Brush(done ? "Success" : active ? "Primary" : "Border"),
                Child = done
                    ? (UIElement)Ui.Icon("check", "OnPrimary", 21)
                    : new TextBlock { Text = i.ToString(), Foreground = Ui.Brush(active ? "OnPrimary" : "Text"), FontSize = 18, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            };
            var col = new StackPanel { Orientation = Orientation.Horizontal };
            col.Children.Add(badge);
            col.Children.Add(new StackPanel
            {
                Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new TextBlock { Text = titles[i - 1], FontWeight = FontWeights.SemiBold, FontSize = 16, Foreground = Ui.Brush(color) },
                    Ui.Text(subs[i - 1], "Small"),
                },
            });
            Steps.Children.Add(col);
            if (i < 3)
                Steps.Children.Add(new Border { Width = 74, Height = 1, Background = Ui.Brush(i < _step ? "Primary" : "Border"), Margin = new Thickness(26, 0, 26, 0), VerticalAlignment = VerticalAlignment.Center });
        }
        // Exactly one of the four pages is visible; Page4 is the sync-progress page shown after
        // Finish.
        Page1.Visibility = _step == 1 ? Visibility.Visible : Visibility.Collapsed;
        Page2.Visibility = _step == 2 ? Visibility.Visible : Visibility.Collapsed;
        Page3.Visibility = _step == 3 ? Visibility.Visible : Visibility.Collapsed;
        Page4.Visibility = _step == 4 ? Visibility.Visible : Visibility.Collapsed;
        // Back is hidden on step 4 because the settings have already been saved by then.
        BtnBack.Visibility = _step < 4 ? Visibility.Visible : Visibility.Collapsed;
        BtnBack.Content = Ui.ButtonContent("back", L.T("setup.back"), "Text", false);
        BtnNext.Content = Ui.ButtonContent("arrow", _step == 3 ? L.T("setup.finish")
            : _step == 4 ? L.T("first.done") : Ui.T("Continue", "متابعة"), "OnPrimary", true);
        FooterHint.Text = _step == 2 ? Ui.T("Review settings before syncing", "راجع الإعدادات قبل المزامنة") : "";
        // Clearing Err on every render drops a message left over from the previous step.
        Err.Text = "";
        ReviewFolder.Text = _folder;
        // The review summary is recomputed from the checked boxes on each render, so it follows
        // any change made on step 2.
        ReviewSpaces.Text = string.Join(" · ", _spaceBoxes.Where(b => b.IsChecked == true).Select(b => ((SpaceInfo)b.Tag).DisplayName));
    }

    private void Change_Click(object s, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog
        {
            Title = L.T("sync.folder"),
            InitialDirectory = Directory.Exists(_folder) ? Path.GetDirectoryName(_folder) : null,
        };
        // A cancelled dialog leaves _folder unchanged.
        if (dlg.ShowDialog(this) != true) return;
        string dir = dlg.FolderName;
        // If the picked folder already has entries and isn't itself named "RenroTix Drive", sync
        // goes into a new "RenroTix Drive" subfolder so existing files aren't mixed in; an empty
        // folder, or one already so named, is used as is. E.g. picking a non-empty D:\Work gives
        // D:\Work\RenroTix Drive.
        _folder = Directory.EnumerateFileSystemEntries(dir).Any()
            && !dir.EndsWith("RenroTix Drive", StringComparison.OrdinalIgnoreCase)
            ? Path.Combine(dir, "RenroTix Drive") : dir;
        FolderPath.Text = _folder;
    }

    /// <summary>Space step: every provisioned space is selectable (personal + team) with name,
    /// used/quota usage bar, active status, and in team spaces the member's role.
    /// Personal is pre-selected; team spaces are opt-in.</summary>
    private async Task LoadSpacesAsync()
    {
        // ApiException messages are shown as they are; any other failure shows the offline text
        // instead.
        try
        {
            var info = await App.S.RefreshSpacesAsync();
            // The list and _spaceBoxes are cleared first, so a repeated load from Next_Click
            // replaces the cards instead of adding duplicates.
            SpaceList.Children.Clear();
            _spaceBoxes.Clear();
            // A null result and an empty list both show the no-spaces panel; the loop then runs
            // over an empty list.
            NoSpaces.Visibility = info is null || info.Spaces.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            foreach (var sp in info?.Spaces ?? new List<SpaceInfo>())
            {
                // With no saved selection, every non-team space starts checked; otherwise exactly
                // the saved space ids start checked.
                var cb = new CheckBox
                {
                    IsChecked = (App.S.Settings.SelectedSpaces.Count == 0 && !sp.Team)
                        || App.S.Settings.SelectedSpaces.Contains(sp.Id),
                    Tag = sp,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 16, 0),
                };

                // Grid row: checkbox │ icon │ details (flex) │ status.
                var row = new Grid();
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.Children.Add(cb);
                // The icon is "users" when Kind contains "shared" (any case), otherwise "cloud".
                var icon = Ui.Tile(sp.Kind.Contains("shared", StringComparison.OrdinalIgnoreCase) ? "users" : "cloud", "Primary", "PrimarySoft", 44);
                icon.Margin = new Thickness(0, 0, 18, 0);
                Grid.SetColumn(icon, 1);
                row.Children.Add(icon);

                var details = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                details.Children.Add(new TextBlock { Text = sp.DisplayName, FontSize = 16, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
                // Subtitle order: team spaces show the member's role, then a non-empty plan name,
                // then wording for shared or personal by Kind.
                details.Children.Add(Ui.Text(sp.Team
                    ? Ui.T("Team space · you are " + Teams.RoleName(sp.Role), "مساحة فريق · دورك " + Teams.RoleName(sp.Role))
                    : sp.Plan?.Name is { Length: > 0 } plan ? Ui.T(plan + " plan", "باقة " + plan)
                    : Ui.T(sp.Kind.Contains("shared", StringComparison.OrdinalIgnoreCase) ? "Shared with your team" : "Personal workspace", sp.Kind.Contains("shared", StringComparison.OrdinalIgnoreCase) ? "مشترك مع فريقك" : "مساحة شخصية"), "Small"));
                // Math.Max keeps Maximum at least 1 when Quota is 0, and Value is capped at Quota.
                // For example, Used 12 and Quota 10 gives a full bar, while Quota 0 gives Maximum
                // 1 and Value 0.
                details.Children.Add(new ProgressBar
                {
                    Maximum = Math.Max(1, sp.Quota), Value = Math.Min(sp.Used, sp.Quota),
                    Margin = new Thickness(0, 8, 0, 5), HorizontalAlignment = HorizontalAlignment.Stretch,
                });
                details.Children.Add(Ui.Text(L.F("home.used", SyncEngine.FormatSize(sp.Used), SyncEngine.FormatSize(sp.Quota)) + " · " + L.F("home.files", sp.Files), "Small"));
                Grid.SetColumn(details, 2);
                row.Children.Add(details);

                var status = new Border { Style = (Style)FindResource("Pill"), Background = Ui.Brush("SuccessSoft"), VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(16, 0, 0, 0) };
                status.Child = new TextBlock { Text = Ui.T("Active", "نشط"), Foreground = Ui.Brush("Success"), FontSize = 12 };
                Grid.SetColumn(status, 3);
                row.Children.Add(status);

                var card = new Border { Style = (Style)FindResource("Card"), Padding = new Thickness(16, 10, 16, 10), Margin = new Thickness(0, 0, 0, 10), Child = row };
                // Restyles this card from its own checkbox and recounts every checkbox for the
                // selected-count label; each loop pass captures its own cb and card.
                void UpdateCard()
                {
                    card.BorderBrush = Ui.Brush(cb.IsChecked == true ? "Primary" : "Border");
                    card.Background = Ui.Brush(cb.IsChecked == true ? "PrimarySoft" : "Surface");
                    SelectedCount.Text = Ui.T(_spaceBoxes.Count(b => b.IsChecked == true) + " selected", "تم تحديد " + _spaceBoxes.Count(b => b.IsChecked == true));
                }
                cb.Checked += (_, _) => UpdateCard();
                cb.Unchecked += (_, _) => UpdateCard();
                // The box is added to _spaceBoxes before the first UpdateCard call so that the
                // count includes it.
                _spaceBoxes.Add(cb);
                SpaceList.Children.Add(card);
                UpdateCard();
            }
        }
        catch (Exception e) { Err.Text = e is ApiException ? e.Message : L.T("err.offline"); }
    }

    private async void Next_Click(object s, RoutedEventArgs e)
    {
        if (_busy) return;
        if (_step == 1) { _step = 2; Render(); return; }
        if (_step == 2)
        {
            // Step 2 needs at least one checked space before moving on.
            if (!_spaceBoxes.Any(b => b.IsChecked == true))
            {
                Err.Text = Ui.T("Choose at least one cloud space.", "اختر مساحة سحابية واحدة على الأقل.");
                // With no boxes at all, for example after a failed load, this tries loading the
                // spaces again.
                if (_spaceBoxes.Count == 0) await LoadSpacesAsync();
                return;
            }
            _step = 3; Render(); return;
        }
        if (_step == 3)
        {
            _busy = true; BtnNext.IsEnabled = false;
            try
            {
                // Creates the sync folder, or does nothing if it already exists.
                Directory.CreateDirectory(_folder);
                var st = App.S.Settings;
                st.RootFolder = _folder;
                st.SelectedSpaces = _spaceBoxes.Where(b => b.IsChecked == true).Select(b => ((SpaceInfo)b.Tag).Id).ToList();
                // KnownSpaces records every listed space id, checked or not, while SelectedSpaces
                // keeps only the checked ones.
                st.KnownSpaces = _spaceBoxes.Select(b => ((SpaceInfo)b.Tag).Id).ToList();
                st.SpaceFolders.Clear();
                st.LaunchAtStartup = OptStartup.IsChecked == true;
                st.Notifications = OptNotify.IsChecked == true;
                if (OptPin.IsChecked == true && !App.S.Pin.IsEnabled)
                {
                    // If setting a PIN is declined, this returns before SetupDone and Save;
                    // finally re-enables Next and the wizard stays on step 3. The in-memory
                    // settings keep the values assigned above.
                    if (!PinDialog.SetNew(this)) return;
                }
                st.SetupDone = true;
                st.Save();
                // The Run value follows the box, as in Settings.
                await StartupRegistration.SetAsync(st.LaunchAtStartup);
                // _done is set before sync starts, so closing the window afterwards reports true
                // even if StartSyncAsync throws.
                _done = true;
                _step = 4; Render();
                // The handler is attached before starting sync so that the first change events
                // reach the progress page.
                App.S.Sync.Changed += OnSyncChanged;
                await App.Instance.StartSyncAsync();
            }
            catch (Exception ex) { Err.Text = ex.Message; }
            finally { _busy = false; BtnNext.IsEnabled = true; }
            return;
        }
        // Only step 4 gets here: it opens the sync folder and closes the window, which completes
        // RunAsync's task with true.
        AppServices.OpenFolder(_folder);
        Close();
    }

    /// <summary>
    /// Goes down one step but never below step 1.
    /// </summary>
    private void Back_Click(object s, RoutedEventArgs e) { if (_step > 1) { _step--; Render(); } }
    private void GetSpace_Click(object s, RoutedEventArgs e) => AppServices.OpenUrl(App.S.Links.UpgradeUrl);

    /// <summary>
    /// Progress updates are posted to the window's dispatcher before any controls are touched.
    /// </summary>
    private void OnSyncChanged() => Dispatcher.BeginInvoke(() =>
    {
        var p = App.S.Sync.CurrentProgress;
        FirstFile.Text = p?.CurrentFile is null ? "" : Path.GetFileName(p.CurrentFile);
        // The first sync counts as finished only when the state is Idle and LastSyncedAt is set;
        // the bar then switches from indeterminate to 100.
        if (App.S.Sync.State == SyncState.Idle && App.S.Sync.LastSyncedAt is not null) { FirstProgress.IsIndeterminate = false; FirstProgress.Value = 100; FirstTitle.Text = L.T("state.idle"); }
    });

    /// <summary>
    /// Detaches the sync handler so that a closed window no longer receives progress updates.
    /// </summary>
    protected override void OnClosed(EventArgs e) { App.S.Sync.Changed -= OnSyncChanged; base.OnClosed(e); }
}
