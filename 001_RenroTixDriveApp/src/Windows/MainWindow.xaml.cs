/*
 * Main application window: it hosts one page at a time, shows the sync state and storage totals in
 * a sidebar, shows a bar for the current upload, and accepts files dropped onto it. Pages are
 * built on first visit and kept in a dictionary until a language or theme change clears it. Events
 * from App.S and L are subscribed in the constructor and removed in OnClosed. The sync, spaces and
 * upload handlers queue their rendering through Dispatcher.BeginInvoke instead of drawing inline.
 * Closing only hides the window unless ForceClose set the flag first.
 */
using RenroTix.Drive.App.Controls;
using RenroTix.Drive.App.Pages;
using RenroTix.Drive.App.Services;
using RenroTix.Drive.Core;
using RenroTix.Drive.Core.Api;
using RenroTix.Drive.Core.Sync;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using UploadPhase = RenroTix.Drive.App.Services.UploadPhase;

namespace RenroTix.Drive.App.Windows
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Phase seen at the previous upload render, so the one-off work at the end of RenderUpload
        /// runs only when the phase changes and not on every progress tick; it is reset to null
        /// whenever no job is current.
        /// </summary>
        private UploadPhase? _lastPhase;
        /// <summary>
        /// Language the cached pages were built with; ApplyTexts compares it with L.Lang to detect
        /// a switch.
        /// </summary>
        private string _uiLanguage = L.Lang;
        /// <summary>
        /// Page controls keyed by page name, created lazily in Navigate and reused on later visits,
        /// so any state a page keeps lasts until the cache is cleared.
        /// </summary>
        private readonly Dictionary<string, UserControl> _pages = new();
        /// <summary>
        /// Name of the page last passed to Navigate; names it does not recognise render HomePage.
        /// </summary>
        private string _current = "home";
        /// <summary>
        /// Set only by ForceClose; while false, OnClosing cancels the close and hides the window.
        /// </summary>
        private bool _allowClose;

        /// <summary>
        /// One-shot timer that dismisses a finished upload 7 seconds after it reaches Done; its
        /// Tick stops it before dismissing.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _uploadHide =
            new() { Interval = TimeSpan.FromSeconds(7) };

        public MainWindow()
        {
            InitializeComponent();

            // _dragTimer is a field initializer, so it already exists here even though it is
            // declared further down. It ticks every 120 ms and hides the overlay once no DragOver
            // has arrived for 260 ms, so the overlay goes roughly 260 to 380 ms after the pointer
            // stops sending them.
            _dragTimer.Tick += (_, _) =>
            {
                if (DateTime.UtcNow - _lastDragOver > TimeSpan.FromMilliseconds(260))
                    HideDropOverlay();
            };

            _uploadHide.Tick += (_, _) =>
            {
                _uploadHide.Stop();
                App.S.Uploads.Dismiss();
            };

            // On first run _uiLanguage already equals L.Lang, so ApplyTexts only fills texts and
            // status areas here and does not rebuild pages.
            ApplyTexts();

            // Each subscription is removed in OnClosed; the matching handlers must stay the same
            // method groups for that removal to work.
            App.S.Sync.Changed += OnChanged;
            App.S.SpacesChanged += OnSpaces;
            App.S.Uploads.Changed += OnUploads;
            L.Changed += ApplyTexts;

            // Navigate builds the first page; OnSpaces then fills the quota card, and RenderUpload
            // shows any job already running.
            Navigate("home");
            OnSpaces();
            RenderUpload();
        }

        // ---- choses de traduction ---------------------------------------

        private void ApplyTexts()
        {
            // Compared before _uiLanguage is overwritten, otherwise a switch would never be
            // detected.
            bool languageChanged = _uiLanguage != L.Lang;
            _uiLanguage = L.Lang;
            FlowDirection = L.Flow;

            BrandBlock.HorizontalAlignment = HorizontalAlignment.Left;
            SbUsedBlock.HorizontalAlignment = HorizontalAlignment.Left;

            // Thin spaces (U+2009) between the letters give the English label its spaced-out look.
            WorkspaceLabel.Text = Ui.T("W\u2009O\u2009R\u2009K\u2009S\u2009P\u2009A\u2009C\u2009E", "مساحة العمل");
            NavHome.Content = Ui.NavDark("home", L.T("nav.home"));
            NavFiles.Content = Ui.NavDark("folder", L.T("nav.files"));
            NavActivity.Content = Ui.NavDark("clock", L.T("nav.activity"));
            NavTrash.Content = Ui.NavDark("trash", L.T("nav.trash"));
            NavSettings.Content = Ui.NavDark("sliders", L.T("nav.settings"));
            SbStorage.Text = Ui.T("Cloud storage", "التخزين السحابي");
            SbMoreText.Text = L.T("home.more");

            var name = App.S.Settings.UserName;
            // An empty or whitespace user name falls back to "RenroTix" for the name and its
            // initials.
            ProfileName.Text = string.IsNullOrWhiteSpace(name) ? "RenroTix" : name;
            ProfileInitials.Text = Ui.Initials(ProfileName.Text);
            VersionText.Text = "v" + AppServices.Version;
            ProfileRow.ToolTip = Ui.T("Account", "الحساب");
            // The lock button is shown only while App.S.Pin.IsEnabled is true; it is re-evaluated
            // on every ApplyTexts call.
            BtnLockNow.Visibility = App.S.Pin.IsEnabled ? Visibility.Visible : Visibility.Collapsed;

            // The sidebar status, quota card, upload bar and drop hint all hold text built when
            // they were last rendered, so each is redrawn here.
            RenderState();
            RenderQuota();
            RenderUpload();
            SetDropHint();

            PageTitle.Text = TitleFor(_current);
            // Cached pages carry text from the old language, so they are dropped and the current
            // page is rebuilt; when the language did not change the pages stay as they are.
            if (languageChanged)
            {
                _pages.Clear();
                Navigate(_current);
            }
        }

        /// <summary>Applique l'ambiance choisie sans redémarrer l'application.</summary>
        public void RefreshVisualTheme()
        {
            // The page cache is cleared unconditionally here, because cached pages hold visuals
            // built under the previous theme even when the language is unchanged.
            ApplyTexts();
            _pages.Clear();
            Navigate(_current);
        }

        /// <summary>
        /// Any name not listed, including "home", gets the home title.
        /// </summary>
        private static string TitleFor(string p) => p switch
        {
            "files" => L.T("files.title"),
            "activity" => L.T("activity.title"),
            "trash" => L.T("trash.title"),
            "settings" => L.T("settings.title"),
            _ => L.T("nav.home")
        };

        // ---- navigation --------------------------------------------------

        private void Nav_Checked(object sender, RoutedEventArgs e)
        {
            // The Tag holds the page name. The IsLoaded check ignores Checked events raised before
            // the window is loaded, such as initial states and the constructor's own Navigate
            // call.
            if (sender is RadioButton rb && rb.Tag is string page && IsLoaded)
                Navigate(page);
        }

        /// <summary>
        /// Shows a page and adapts the frame to it. Example: Navigate("settings", "account") hides
        /// the header and sidebar, sets the sidebar column to 0, sets height to the smaller of 960
        /// and work-area height minus 24, removes the host margin, checks NavSettings, refreshes
        /// the page and selects its account section.
        /// </summary>
        public void Navigate(string page, string? sub = null)
        {
            _current = page;
            if (!_pages.TryGetValue(page, out var ctl))
            {
                // An unrecognised name still creates a HomePage, cached under that unrecognised
                // name.
                ctl = page switch
                {
                    "files" => new FilesPage(),
                    "activity" => new ActivityPage(),
                    "trash" => new TrashPage(),
                    "settings" => new SettingsPage(),
                    _ => new HomePage()
                };
                _pages[page] = ctl;
            }

            Host.Content = ctl;
            PageTitle.Text = TitleFor(page);
            // Home and settings supply their own headings, so the shared header is collapsed for
            // both.
            PageHeader.Visibility = page is "home" or "settings" ? Visibility.Collapsed : Visibility.Visible;

            // Le paramètres s'étend sur toute la fenêtre, menu compris.
            Sidebar.Visibility = page == "settings" ? Visibility.Collapsed : Visibility.Visible;
            // The column is set to 0 as well as collapsing the sidebar, so the settings page can
            // take the full width.
            SidebarColumn.Width = new GridLength(page == "settings" ? 0 : 268);

            // La fenêtre prend un peu plus de hauteur pour les paramètres, sans aller
            // jusqu'à dépasser l'écran.
            if (WindowState == WindowState.Normal)
            {
                // Height changes only in the Normal state. Example: with a work area 880 high,
                // both pages get 856.
                double want = page == "settings" ? 960 : 900;
                Height = Math.Min(want, SystemParameters.WorkArea.Height - 24);
            }

            // La page Settings gère elle-même ses marges des deux côtés.
            Host.Margin = page == "settings"
                ? new Thickness(0)
                : new Thickness(32, 28, 32, 20);

            (page switch
            {
                "files" => NavFiles,
                "activity" => NavActivity,
                "trash" => NavTrash,
                "settings" => NavSettings,
                _ => NavHome
            }).IsChecked = true;

            // Cached pages are refreshed on every visit, so reused pages still show current data;
            // sub is used only by SettingsPage and ignored by the others.
            if (ctl is IRefreshable r) r.Refresh();
            if (sub != null && ctl is SettingsPage sp) sp.Select(sub);
        }

        /// <summary>Ouvre un espace cloud précis (Quota, équipe, etc.).</summary>
        public void OpenSpace(SpaceInfo space)
        {
            // Navigate runs first so Host.Content is the FilesPage; the as-cast leaves the call
            // skipped if it is not.
            Navigate("files");
            (Host.Content as FilesPage)?.ShowSpace(space.Id);
        }

        // ---- état du sync -----------------------------------------------

        private void OnChanged() => Dispatcher.BeginInvoke(RenderState);

        /// <summary>
        /// Spaces feed both the quota card and the file list, so both are redrawn when the set of
        /// spaces changes.
        /// </summary>
        private void OnSpaces() => Dispatcher.BeginInvoke(() =>
        {
            RenderQuota();
            if (Host.Content is FilesPage fp) fp.Refresh();
        });

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            // Every activation of the window asks for a spaces refresh, so storage figures catch
            // up when the user comes back to the window.
            App.Instance.RefreshSpacesSoon();
        }

        private void OnUploads() => Dispatcher.BeginInvoke(RenderUpload);

        private void RenderState()
        {
            var s = App.S.Sync.State;
            // The pause note is appended after a middle dot only when it has text.
            StateText.Text = App.StateText(s) + (SyncControls.PauseNote() is { Length: > 0 } note ? "  ·  " + note : "");
            SyncControls.Render(BtnSync, false);

            // hors ligne/en attente → état ambre de la sidebar
            string tone = s switch
            {
                SyncState.Idle => "Success",
                SyncState.Paused => "Primary",
                SyncState.Syncing or SyncState.Offline => "Warning",
                _ => "Danger"
            };
            StatePill.Background = Ui.Brush(tone + "Soft");
            StateDot.Fill = (System.Windows.Media.Brush)FindResource(tone);
            StateText.Foreground = (System.Windows.Media.Brush)FindResource(tone);

            bool offline = s == SyncState.Offline;
            FooterDot.Fill = Ui.Brush(offline ? "Warning" : "Success");
            ProfileDot.Fill = offline ? Ui.Brush("UsageYellow") : Ui.Brush("SbOnline");
            ProfileConnection.Text = offline ? Ui.T("Offline", "غير متصل") : Ui.T("Connected", "متصل");
            ConnectionText.Text = offline
                ? Ui.T("Waiting for connection", "بانتظار الاتصال")
                : Ui.T("Connected to ", "متصل بـ ") + App.S.Api.BaseUri.Host;

            // AppState may be null; the notice bar is collapsed when the notice is null or empty.
            var notice = App.S.AppState?.Notice;
            NoticeBar.Visibility = string.IsNullOrEmpty(notice) ? Visibility.Collapsed : Visibility.Visible;
            NoticeText.Text = notice ?? "";
        }

        /// <summary>
        /// Maps the usage level to a brush key; any level other than Yellow or Red gives
        /// UsageGreen.
        /// </summary>
        public static string UsageColor(int percent) => StorageUsage.Level(percent) switch
        {
            UsageLevel.Yellow => "UsageYellow",
            UsageLevel.Red => "UsageRed",
            _ => "UsageGreen"
        };

        private void RenderQuota()
        {
            // Exactement les sommes de la page Quota (les mêmes espaces).
            var own = App.S.Spaces?.Spaces
                .Where(s => App.S.Settings.SelectedSpaces.Contains(s.Id) && !s.Team)
                .ToList();
            // Used and quota are summed only over selected spaces that are not team spaces; a null
            // Spaces list gives 0 for both.
            long used = own?.Sum(s => s.Used) ?? 0;
            long quota = own?.Sum(s => s.Quota) ?? 0;

            // With no spaces or none selected, the card is collapsed and nothing below runs, so no
            // division by zero is possible from this path.
            StorageCard.Visibility = own == null || own.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            if (own == null || own.Count == 0) return;

            int percent = StorageUsage.Percent(used, quota);
            var (value, unit) = Ui.SizeParts(used);
            SbUsedValue.Text = value;
            SbUsedUnit.Text = unit;
            // Left-to-right marks are trimmed from both ends of the formatted size for the pill.
            SbQuotaPill.Text = SyncEngine.FormatSize(quota).Trim('\u200E');
            SbUsedOf.Text = Ui.T("used of " + SyncEngine.FormatSize(quota), "مستخدمة من " + SyncEngine.FormatSize(quota));

            string tone = UsageColor(percent);
            SbStatusDot.Fill = Ui.Brush(tone);
            SbBarFill.Background = Ui.Brush(tone);
            // A full quota wins over the percentage thresholds; otherwise 80 or more reads nearly
            // full, 60 or more filling up, anything lower plenty of space. Example: percent 65
            // with used below quota gives "Space filling up".
            SbStatus.Text = used >= quota && quota > 0
                ? Ui.T("Storage full", "المساحة ممتلئة")
                : percent >= 80 ? Ui.T("Nearly full", "شبه ممتلئة")
                : percent >= 60 ? Ui.T("Space filling up", "المساحة تمتلئ")
                : Ui.T("Plenty of space", "مساحة وفيرة");

            // The leading left-to-right mark keeps the percent sign after the number in
            // right-to-left layouts.
            SbPercent.Text = "\u200E" + percent + "%";

            // The ratio is clamped to 0–1, and a zero quota gives 0. Example: 3 GB used of 12 GB
            // gives 0.25, so the bar columns become 0.25* and 0.75*; usage over quota fills the
            // bar completely.
            double fraction = quota <= 0 ? 0 : Math.Clamp((double)used / quota, 0.0, 1.0);
            SbBarUsed.Width = new GridLength(fraction, GridUnitType.Star);
            SbBarFree.Width = new GridLength(1 - fraction, GridUnitType.Star);
            // Un petit repère reste visible même tout près de zéro.
            SbBarFill.MinWidth = used > 0 ? 6 : 0;

            // Free space is derived from the same sums; zero or negative free space shows "No
            // space left" instead of a size.
            long free = quota - used;
            SbAvailable.Text = free <= 0
                ? Ui.T("No space left", "لا توجد مساحة متبقية")
                : Ui.T(SyncEngine.FormatSize(free) + " available", SyncEngine.FormatSize(free) + " متاحة");
        }

        private void More_Click(object sender, RoutedEventArgs e)
            => RenroTix.Drive.App.Services.AppServices.OpenUrl(App.S.Links.UpgradeUrl);

        private void Account_Click(object sender, RoutedEventArgs e) => Navigate("settings", "account");

        private void Lock_Click(object sender, RoutedEventArgs e) => App.Instance.Lock();

        /// <summary>
        /// SyncControls.Click gets RenderState as a callback so the sidebar can be redrawn after
        /// the click is handled.
        /// </summary>
        private void Sync_Click(object sender, RoutedEventArgs e)
            => SyncControls.Click(BtnSync, RenderState);

        // ---- transfert en cours -----------------------------------------

        private void RenderUpload()
        {
            // When no job is current, the bar is hidden and _lastPhase reset, so the next job's
            // first phase counts as a change.
            var job = App.S.Uploads.Current;
            if (job == null)
            {
                UploadBar.Visibility = Visibility.Collapsed;
                _lastPhase = null;
                return;
            }

            UploadBar.Visibility = Visibility.Visible;
            var phase = job.Phase;
            // Done, Cancelled and Failed are the phases after which the job no longer moves; they
            // drive the hidden percentage, the button label and style, and the close-or-cancel
            // choice.
            bool settled = phase is UploadPhase.Done or UploadPhase.Cancelled or UploadPhase.Failed;

            // Only exactly one file uses the singular text; zero gives "0 files".
            string count = job.FilesTotal == 1 ? Ui.T("1 file", "ملف واحد") : Ui.T($"{job.FilesTotal} files", $"{job.FilesTotal} ملفات");
            string space = job.Space.Label;

            string tone = phase switch
            {
                UploadPhase.Done => "Success",
                UploadPhase.Failed => "Danger",
                UploadPhase.Waiting or UploadPhase.Cancelled => "Warning",
                _ => "Primary"
            };
            UpTile.Background = Ui.Brush(tone + "Soft");
            UpIcon.Foreground = Ui.Brush(tone);
            UpIcon.Kind = phase switch
            {
                UploadPhase.Done => "check",
                UploadPhase.Failed or UploadPhase.Cancelled => "warning",
                UploadPhase.Waiting => "pause",
                _ => "upload"
            };
            UpProgress.Foreground = Ui.Brush(tone);

            // Queued and Preparing show the file count only once FilesTotal is above zero; Failed
            // and any phase not listed show "Upload failed".
            UpTitle.Text = phase switch
            {
                UploadPhase.Queued or UploadPhase.Preparing
                    => job.FilesTotal > 0 ? Ui.T("Preparing " + count + "…", "جارٍ تجهيز " + count + "…") : Ui.T("Preparing upload…", "جارٍ تجهيز الرفع…"),
                UploadPhase.Uploading => Ui.T("Uploading " + count + " to " + space, "جارٍ رفع " + count + " إلى " + space),
                UploadPhase.Waiting => job.Message ?? Ui.T("Upload waiting", "الرفع بالانتظار"),
                UploadPhase.Done => job.FilesDone == 1
                    ? Ui.T("1 file uploaded to " + space, "تم رفع ملف واحد إلى " + space)
                    : Ui.T($"{job.FilesDone} files uploaded to {space}", $"تم رفع {job.FilesDone} ملفات إلى {space}"),
                UploadPhase.Cancelled => Ui.T("Upload cancelled", "أُلغي الرفع"),
                _ => Ui.T("Upload failed", "تعذّر الرفع")
            };

            // Progress comes from bytes and is clamped to 0–100; with no byte total it is 100 for
            // Done and 0 otherwise. Example: 25 MB of 200 MB gives 12.5, shown on the bar as 12.5
            // and in text as "12%" after flooring.
            double percent = job.BytesTotal > 0 ? Math.Clamp(job.BytesDone * 100.0 / job.BytesTotal, 0, 100)
                : phase == UploadPhase.Done ? 100 : 0;
            UpProgress.Maximum = 100;
            // Done always shows a full bar even if the byte counts stopped short.
            UpProgress.Value = phase == UploadPhase.Done ? 100 : percent;
            // Le signe précède le nombre (le RTL le briserait).
            UpPercent.Text = settled ? "" : "\u200E" + ((int)Math.Floor(percent)) + "%";

            // Ligne de détail
            string detail;
            // Failed and Cancelled show only the job's message, or an empty line without one.
            if (phase is UploadPhase.Failed or UploadPhase.Cancelled)
            {
                detail = job.Message ?? "";
            }
            else if (phase == UploadPhase.Done)
            {
                detail = job.Renamed > 0
                    ? Ui.T("Files with the same name were kept as separate copies.", "حُفظت الملفات المتطابقة في الاسم كنسخ منفصلة.")
                    : Ui.T("Your original files stay on this PC.", "تبقى ملفاتك الأصلية على هذا الجهاز.");
            }
            else
            {
                string bytes = Ui.T(
                    SyncEngine.FormatSize(job.BytesDone) + " of " + SyncEngine.FormatSize(job.BytesTotal),
                    SyncEngine.FormatSize(job.BytesDone) + " من " + SyncEngine.FormatSize(job.BytesTotal));
                // In right-to-left layouts the separator is wrapped in right-to-left marks so it
                // stays between the two parts.
                string sep = L.IsRtl ? "  \u200F·\u200F  " : "  ·  ";
                // Ajout à RenroTix Drive : la copie est rapide, le pivot est la synchro.
                if (phase == UploadPhase.Preparing && job.ViaSync)
                    detail = L.IsRtl
                        ? bytes + sep + "إضافة إلى مجلد RenroTix Drive"
                        : "Adding to your RenroTix Drive folder" + sep + bytes;
                else
                    detail = string.IsNullOrEmpty(job.CurrentFile)
                        ? bytes
                        : L.IsRtl ? bytes + sep + "\u200E" + job.CurrentFile : job.CurrentFile + sep + bytes;
            }
            // Une attente a la priorité sur le compte octets : il ne bouge plus
            // le temps que le serveur se remette à accepter.
            if (phase == UploadPhase.Uploading && !string.IsNullOrEmpty(job.Message))
            {
                // This overrides the tone and icon chosen above, and only while the phase is
                // Uploading.
                detail = job.Message!;
                UpTile.Background = Ui.Brush("WarningSoft");
                UpIcon.Foreground = Ui.Brush("Warning");
                UpIcon.Kind = "refresh";
            }

            int queued = App.S.Uploads.QueuedCount;
            // Waiting jobs are appended in every phase, including after the current one has
            // settled.
            if (queued > 0) detail += Ui.T($"  ·  {queued} more waiting", $"  \u200F·\u200F  {queued} بالانتظار");
            UpDetail.Text = detail;

            UpAction.Content = settled ? Ui.T("Close", "إغلاق") : Ui.T("Cancel", "إلغاء");
            UpAction.Style = (Style)FindResource(settled ? "BtnGhost" : "BtnBase");

            // Example: going from Uploading to Done restarts the hide timer (Stop then Start
            // resets its interval) and refreshes the page; Failed or Cancelled refresh it but
            // leave the bar until Close is pressed; any other new phase stops a pending hide.
            if (phase != _lastPhase)
            {
                if (phase == UploadPhase.Done)
                {
                    // La confirmation reste un instant pour que l'utilisateur la lise,
                    // après quoi la barre disparaît seule.
                    _uploadHide.Stop();
                    _uploadHide.Start();
                    (Host.Content as IRefreshable)?.Refresh();
                }
                else if (settled)
                {
                    // Le fichier est en place côté sync : la liste doit le montrer,
                    // sans attendre la fin du cycle de sync.
                    (Host.Content as IRefreshable)?.Refresh();
                }
                else _uploadHide.Stop();
                _lastPhase = phase;
            }
        }

        /// <summary>
        /// The same button closes or cancels; settled is recomputed from the current job rather
        /// than read from the button's label.
        /// </summary>
        private void UploadAction_Click(object sender, RoutedEventArgs e)
        {
            var job = App.S.Uploads.Current;
            if (job == null) return;
            bool settled = job.Phase is UploadPhase.Done or UploadPhase.Cancelled or UploadPhase.Failed;
            if (settled)
            {
                // The timer is stopped before dismissing so a pending tick does not call Dismiss
                // again afterwards.
                _uploadHide.Stop();
                App.S.Uploads.Dismiss();
            }
            else App.S.Uploads.Cancel();
        }

        // ---- glisser-déposer fichiers -----------------------------------

        /// <summary>
        /// WPF n'émet pas de DragLeave en continu : on rafraîchit tant que le
        /// pointeur reste au-dessus, et le minuteur efface l'overlay dès que
        /// les rafraîchissements s'arrêtent (départ sans DragLeave).
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _dragTimer =
            new() { Interval = TimeSpan.FromMilliseconds(120) };
        /// <summary>
        /// UTC time of the last DragOver that carried files; the drag timer compares against it.
        /// </summary>
        private DateTime _lastDragOver = DateTime.MinValue;

        private void Files_DragOver(object sender, DragEventArgs e)
        {
            // Only file drops are accepted; any other payload shows no effect and removes the
            // overlay.
            if (!e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.None;
                HideDropOverlay();
                return;
            }
            e.Effects = DragDropEffects.Copy;
            e.Handled = true;
            _lastDragOver = DateTime.UtcNow;
            // The hint is rebuilt only as the overlay appears, so the space list is read once per
            // drag rather than on each DragOver.
            if (DropOverlay.Visibility != Visibility.Visible)
            {
                SetDropHint();
                DropOverlay.Visibility = Visibility.Visible;
            }
            if (!_dragTimer.IsEnabled) _dragTimer.Start();
        }

        private void SetDropHint()
        {
            // Exactly one available space is named in the hint; zero or several show the text
            // about choosing a space.
            var spaces = UploadWindow.AvailableSpaces();
            DropHint.Text = spaces.Count == 1
                ? Ui.T("They will be uploaded to " + spaces[0].Label + ".", "سيتم رفعها إلى " + spaces[0].Label + ".")
                : Ui.T("Choose your cloud space in the next step.", "اختر المساحة السحابية في الخطوة التالية.");
        }

        private void Files_DragLeave(object sender, DragEventArgs e)
        {
            // WPF déclenche un DragLeave à chaque passage sur un enfant : on
            // ne retire l'overlay que si le pointeur sort vraiment de la vue.
            var pos = e.GetPosition(this);
            // The position is relative to the window; only a point on or past an edge, such as X
            // of 0 or Y equal to ActualHeight, removes the overlay.
            if (pos.X <= 0 || pos.Y <= 0 || pos.X >= ActualWidth || pos.Y >= ActualHeight)
                HideDropOverlay();
        }

        /// <summary>
        /// Losing activation ends the drag visually, since no further DragOver events are delivered
        /// to the window.
        /// </summary>
        private void Window_Deactivated(object sender, EventArgs e) => HideDropOverlay();

        private void HideDropOverlay()
        {
            _dragTimer.Stop();
            DropOverlay.Visibility = Visibility.Collapsed;
        }

        private void Files_Drop(object sender, DragEventArgs e)
        {
            HideDropOverlay();
            // Drops whose FileDrop data is not a string array are left unhandled.
            if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;
            e.Handled = true;
            var files = Host.Content as FilesPage;
            // When the files page is showing, its current space and folder become the upload
            // target; otherwise null and an empty folder are passed.
            UploadWindow.ShowUpload(this, paths, files?.CurrentSpace, files?.CurrentFolder ?? "");
        }

        // ---- fermeture : masquer plutôt que quitter ----------------------

        public void ForceClose()
        {
            // The flag must be set before Close so OnClosing lets the close go through.
            _allowClose = true;
            Close();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            if (_allowClose) return;
            // A normal close is cancelled and the window hidden; its subscriptions and cached
            // pages stay in place, so it can be shown again as it was.
            e.Cancel = true;
            Hide();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Removing the handlers stops the services from calling back into a closed window, and
            // stopping both timers prevents ticks after close.
            App.S.Sync.Changed -= OnChanged;
            App.S.SpacesChanged -= OnSpaces;
            App.S.Uploads.Changed -= OnUploads;
            L.Changed -= ApplyTexts;
            _dragTimer.Stop();
            _uploadHide.Stop();
            base.OnClosed(e);
        }
    }
}
