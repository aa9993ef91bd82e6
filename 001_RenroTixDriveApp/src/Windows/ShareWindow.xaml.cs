/*
 * A window for sharing one path in a space. It fetches the sharing state once it has loaded,
 * creating a link first when none exists and sharing is allowed, and draws it all through Render.
 * Every user action goes through Act, which sends one operation to the server and redraws from the
 * full state that comes back. Render raises the _rendering flag while it sets controls, so the
 * change handlers can tell their own updates from the user's and send nothing for them. _busy lets
 * only one request travel at a time.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using RenroTix.Drive.App.Controls;
using RenroTix.Drive.App.Services;
using RenroTix.Drive.Core.Api;

namespace RenroTix.Drive.App.Windows;

/// <summary>
/// Sharing for one file or folder: the link's address and who it reaches,
/// and who has access, changed right here.
/// </summary>
public partial class ShareWindow : Window
{
    /// <summary>
    /// Space and path inside it; both are sent with every state request and every operation.
    /// </summary>
    readonly SpaceInfo _space;
    readonly string _rel;
    /// <summary>
    /// Last state received from the server; handlers compare against it, and Act redraws from it
    /// when a request fails.
    /// </summary>
    Share2State? _st;
    bool _busy;
    /// <summary>
    /// True only while Render runs, so handlers fired by its own control updates return without
    /// calling the server.
    /// </summary>
    bool _rendering;
    /// <summary>
    /// Set by CopyOnLoad before the window loads; LoadAsync clears it once the link has been
    /// copied.
    /// </summary>
    bool _copyOnLoad;

    /// <summary>
    /// Duration tags in the order of the items in both duration boxes, so an index here is also an
    /// index in each box.
    /// </summary>
    static readonly string[] Durations = ["24h", "7d", "forever"];

    public ShareWindow(SpaceInfo space, string rel)
    {
        InitializeComponent();
        FlowDirection = L.Flow;
        _space = space;
        _rel = rel;

        // The last path segment names the item, e.g. "docs/a/report.pdf" gives "report.pdf"; a
        // path without '/' is used whole.
        var name = rel.Contains('/') ? rel[(rel.LastIndexOf('/') + 1)..] : rel;
        Heading.Text = Ui.T("Share “" + name + "”", "مشاركة «" + name + "»");
        // Breadcrumb from the space name and each path segment, e.g. "docs/a" shows "Space  ›
        // docs  ›  a".
        FileName.Text = space.DisplayName + "  ›  " + rel.Replace("/", "  ›  ");
        LinkLbl.Text = Ui.T("Link", "الرابط");
        BtnCopy.Content = Ui.ButtonContent("link", L.T("share.copy"), "OnPrimary");
        AccessBox.Items.Add(new ComboBoxItem { Content = Ui.T("Restricted — only people you add", "مقيّد — فقط من تضيفهم"), Tag = "restricted" });
        AccessBox.Items.Add(new ComboBoxItem { Content = Ui.T("Anyone with the link — view and download", "أي شخص لديه الرابط — عرض وتنزيل"), Tag = "public" });
        DurLbl.Text = Ui.T("Link works for", "مدة عمل الرابط");
        foreach (var d in Durations)
        {
            PublicDur.Items.Add(new ComboBoxItem { Content = DurText(d), Tag = d });
            InviteDur.Items.Add(new ComboBoxItem { Content = DurText(d), Tag = d });
        }
        // Invite, Approve and Give time all read this box, so it starts on 24 hours rather than
        // empty.
        InviteDur.SelectedIndex = 0;
        AllowDownload.Content = Ui.T("Allow download", "السماح بالتنزيل");
        PeopleLbl.Text = Ui.T("People with access", "الأشخاص الذين لديهم وصول");
        BtnInvite.Content = Ui.T("Invite", "دعوة");
        PermsLbl.Text = Ui.T("They can:", "يستطيعون:");
        PView.Content = Ui.T("View & download", "العرض والتنزيل");
        PUpload.Content = Ui.T("Upload", "الرفع");
        PEdit.Content = Ui.T("Edit & rename", "التعديل وإعادة التسمية");
        PDelete.Content = Ui.T("Delete", "الحذف");
        BtnWeb.Content = Ui.ButtonContent("external", Ui.T("All sharing on renrotix.com", "كل المشاركات على renrotix.com"), "Primary");
        BtnClose.Content = L.T("close");
        SetPlaceholder(InviteEmail, Ui.T("Add people by e-mail", "أضف أشخاصاً بالبريد الإلكتروني"));

        // Loading starts only once the window is on screen, so the fixed labels appear before the
        // network call finishes.
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>Shows the window and returns once it closes.</summary>
    public Task ShowDialogAsync()
    {
        // The window is not modal: Show returns at once, and the task finishes when the Closed
        // event fires.
        Show();
        Activate();
        var done = new TaskCompletionSource();
        Closed += (_, _) => done.TrySetResult();
        return done.Task;
    }

    /// <summary>Copies the link once it is here — the Ctrl+L route.</summary>
    public ShareWindow CopyOnLoad() { _copyOnLoad = true; return this; }

    static string DurText(string d) => d switch
    {
        "7d" => Ui.T("1 week", "أسبوع"),
        "forever" => Ui.T("Until I turn it off", "حتى أوقفه"),
        _ => Ui.T("24 hours", "24 ساعة"),
    };

    /// <summary>
    /// Rounds down to the largest whole unit. 90000 s gives 1 d, 7200 s gives 2 h, and 30 s gives 0
    /// minutes, which Math.Max lifts to 1 min. Null means no end date, and zero or less means
    /// expired.
    /// </summary>
    static string TimeLeft(long? sec)
    {
        if (sec is null) return Ui.T("no end date", "بلا تاريخ انتهاء");
        var s = sec.Value;
        if (s <= 0) return Ui.T("expired", "انتهت");
        if (s >= 86400) return Ui.T(s / 86400 + " d left", "باقٍ " + s / 86400 + " يوم");
        if (s >= 3600) return Ui.T(s / 3600 + " h left", "باقٍ " + s / 3600 + " ساعة");
        return Ui.T(Math.Max(1, s / 60) + " min left", "باقٍ " + Math.Max(1, s / 60) + " دقيقة");
    }

    /// <summary>When there is no link yet and sharing is allowed, the link is
    /// made on load.</summary>
    async Task LoadAsync()
    {
        try
        {
            // A link is created on load only when there is none and the state allows sharing, so
            // opening the window is enough to have a link to copy.
            var st = await App.S.Api.Share2StateAsync(_space.Id, _rel);
            if (st.Link is null && st.Share)
                st = await App.S.Api.Share2Async(_space.Id, _rel, "create");
            // Any failure in either call lands in the catch blocks; an ApiException shows the
            // server's message, anything else the offline text.
            Render(st);
            // “Copy link” opened this window with nothing in it yet, so the
            // copy waits for the link above — the button then says it worked.
            if (_copyOnLoad) { _copyOnLoad = false; Copy_Click(this, new RoutedEventArgs()); }
        }
        catch (ApiException ex) { Fail(ex.Message); }
        catch (Exception) { Fail(L.T("err.offline")); }
    }

    void Render(Share2State st)
    {
        // _st is stored first, because handlers fired during rendering check it.
        _st = st;
        _rendering = true;
        try
        {
            var l = st.Link;
            Link.Text = l?.Url ?? "";
            // Copy is only possible once there is a link address.
            BtnCopy.IsEnabled = Link.Text.Length > 0;

            var pub = l?.Access == "public";
            AccessBox.SelectedIndex = pub ? 1 : 0;
            // Access can be changed only when sharing is allowed and a link exists.
            AccessBox.IsEnabled = st.Share && l is not null;
            AccessIcon.Kind = pub ? "globe" : "lock";
            AccessTile.Background = Ui.Brush(pub ? "SuccessSoft" : "Subtle");
            AccessIcon.Foreground = Ui.Brush(pub ? "Success" : "TextSecondary");
            PublicRow.Visibility = pub ? Visibility.Visible : Visibility.Collapsed;
            if (l is not null)
            {
                // A duration that is not among the known tags gives IndexOf -1, which becomes 0,
                // so the box shows 24 hours.
                PublicDur.SelectedIndex = Math.Max(0, Array.IndexOf(Durations, l.Duration));
                AllowDownload.IsChecked = l.Download;
                // Seconds left, from a Unix-seconds expiry. It is only used when Expires is
                // positive; the 0 otherwise is never shown.
                var left = l.Expires > 0 ? l.Expires - DateTimeOffset.UtcNow.ToUnixTimeSeconds() : 0;
                AccessNote.Text = pub
                    ? Ui.T("Anyone who has the link can open it", "كل من لديه الرابط يمكنه فتحه")
                        + (l.Expires > 0 ? " · " + TimeLeft(left) : "")
                        + (l.Opens > 0 ? Ui.T(" · opened " + l.Opens + " times", " · فُتح " + l.Opens + " مرة") : "")
                    : Ui.T("Only people you add can open it. Others can ask for access.", "يفتحه فقط من تضيفهم، ويمكن للآخرين طلب الوصول.");
            }

            var dir = l?.Dir ?? false;
            // The permission checkboxes appear only when the link's Dir flag is set, and PersonRow
            // shows each person's own permissions only then.
            PermsRow.Visibility = dir ? Visibility.Visible : Visibility.Collapsed;

            GuestsText.Text = st.Guests.Max > 0
                ? Ui.T("Guests " + st.Guests.Used + " of " + st.Guests.Max, "الضيوف " + st.Guests.Used + " من " + st.Guests.Max)
                : "";

            Requests.Children.Clear();
            foreach (var r in st.Requests) Requests.Children.Add(RequestRow(r));

            People.Children.Clear();
            foreach (var p in st.People) People.Children.Add(PersonRow(p, dir));
            NoPeople.Text = st.People.Count == 0
                ? Ui.T("Nobody has been added yet. People you add get an e-mail with the link.", "لم تُضف أحداً بعد. يصل لمن تضيفه بريد فيه الرابط.")
                : "";
            NoPeople.Visibility = st.People.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // Reported after everything is drawn, so the page still shows the state while saying
            // sharing is unavailable.
            if (!st.Share)
                Fail(Ui.T("Sharing is not available on this plan.", "المشاركة غير متاحة في هذه الباقة."));
        }
        finally { _rendering = false; }
    }

    /// <summary>Someone who asked to be let in, with Decline / Approve.
    /// Approve uses the time and permissions chosen next to Invite.</summary>
    Border RequestRow(SharePerson r)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition());
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var who = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        who.Children.Add(new TextBlock
        {
            Text = r.Email, FontWeight = FontWeights.SemiBold, FlowDirection = FlowDirection.LeftToRight,
            HorizontalAlignment = HorizontalAlignment.Left, TextTrimming = TextTrimming.CharacterEllipsis,
        });
        who.Children.Add(Ui.Text(
            Ui.T("Asks for access", "يطلب الوصول") + (r.Message.Length > 0 ? " · “" + r.Message + "”" : ""),
            "Small"));
        g.Children.Add(who);
        var no = new Button
        {
            Content = Ui.T("Decline", "رفض"), Style = (Style)FindResource("BtnGhost"),
            Height = 34, Margin = new Thickness(8, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center,
        };
        no.Click += async (_, _) => await Act("deny", r.Id);
        var yes = new Button
        {
            Content = Ui.T("Approve", "موافقة"), Style = (Style)FindResource("BtnPrimary"),
            Height = 34, VerticalAlignment = VerticalAlignment.Center,
        };
        // The duration and permissions are read when Approve is clicked, not when the row is
        // built, so the current choices next to Invite apply.
        yes.Click += async (_, _) => await Act("approve", r.Id, duration: Sel(InviteDur), perms: Perms());
        Grid.SetColumn(no, 1);
        Grid.SetColumn(yes, 2);
        g.Children.Add(no);
        g.Children.Add(yes);
        return new Border { Background = Ui.Brush("WarningSoft"), CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 10, 12, 10), Margin = new Thickness(0, 0, 0, 8),
            Child = g };
    }

    Border PersonRow(SharePerson p, bool dir)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition());
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var av = new Border
        {
            Width = 34, Height = 34, CornerRadius = new CornerRadius(17),
            Background = Ui.Brush("PrimarySoft"), Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = Ui.Initials(p.Name.Length > 0 ? p.Name : p.Email), Foreground = Ui.Brush("Primary"), FontWeight = FontWeights.SemiBold,
                FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            },
        };
        g.Children.Add(av);
        var who = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        who.Children.Add(new TextBlock
        {
            Text = p.Name.Length > 0 ? p.Name + "  ·  " + p.Email : p.Email,
            FontWeight = FontWeights.SemiBold, FlowDirection = FlowDirection.LeftToRight,
            HorizontalAlignment = HorizontalAlignment.Left,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        var state = p.Status switch
        {
            "invited" => Ui.T("Invited — the time starts when they open it", "مدعو — يبدأ الوقت عند فتحه"),
            "expired" => Ui.T("Access ended", "انتهى الوصول"),
            _ => TimeLeft(p.Left),
        };
        // When Dir is not set every person is shown as view and download, whatever their Perms
        // hold.
        var sub = Ui.Text((dir ? Teams.PermsText(p.Perms) : Ui.T("View & download", "العرض والتنزيل")) + "  ·  " + state, "Small");
        if (p.Status == "expired") sub.Foreground = Ui.Brush("Warning");
        who.Children.Add(sub);
        Grid.SetColumn(who, 1);
        g.Children.Add(who);

        var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // Give time appears only for active or expired access; an invited person can only be
        // removed.
        if (p.Status is "expired" or "active")
        {
            var extend = new Button
            {
                Content = Ui.T("Give time", "تمديد"), Style = (Style)FindResource("BtnGhost"),
                Height = 32, Margin = new Thickness(6, 0, 0, 0),
                ToolTip = Ui.T("Uses the time chosen next to Invite", "يستخدم المدة المختارة بجانب «دعوة»"),
            };
            extend.Click += async (_, _) => await Act("extend", p.Id, duration: Sel(InviteDur));
            right.Children.Add(extend);
        }
        var remove = new Button
        {
            Content = Ui.Icon("close", "Danger"), Style = (Style)FindResource("BtnIcon"),
            ToolTip = Ui.T("Remove access", "إزالة الوصول"), Margin = new Thickness(4, 0, 0, 0),
        };
        AutomationProperties.SetName(remove, Ui.T("Remove access", "إزالة الوصول"));
        // Removal asks for confirmation first; cancelling sends nothing.
        remove.Click += async (_, _) =>
        {
            if (!ConfirmDialog.Ask(p.Email, Ui.T("Remove access?", "إزالة الوصول؟"),
                Ui.T("Remove", "إزالة"), danger: true)) return;
            await Act("revoke", p.Id);
        };
        right.Children.Add(remove);
        Grid.SetColumn(right, 2);
        g.Children.Add(right);

        return new Border
        {
            BorderBrush = Ui.Brush("Border"), BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(0, 10, 0, 10),
            Child = g,
        };
    }

    /// <summary>
    /// Falls back to "24h" when nothing is selected or the item has no string tag.
    /// </summary>
    static string Sel(ComboBox b) => (b.SelectedItem as ComboBoxItem)?.Tag as string ?? "24h";

    /// <summary>
    /// Viewing is never listed: only upload, edit and delete are sent, and an empty list means view
    /// and download only.
    /// </summary>
    List<string> Perms()
    {
        var perms = new List<string>();
        if (PUpload.IsChecked == true) perms.Add("upload");
        if (PEdit.IsChecked == true) perms.Add("edit");
        if (PDelete.IsChecked == true) perms.Add("delete");
        return perms;
    }

    /// <summary>Every change sends the whole state back, so there is never
    /// a trip to ask what it is now — and while one is on its way, another
    /// is not sent.</summary>
    async Task Act(string op, long grant = 0, string? access = null, string? duration = null,
        bool? download = null, string? email = null, List<string>? perms = null)
    {
        // A second action while one is running is dropped, not queued.
        if (_busy) return;
        _busy = true;
        // The error line is hidden first, so after Act returns a visible error means this call
        // failed; Invite_Click relies on that.
        Err.Visibility = Visibility.Collapsed;
        // Disabling the whole window blocks clicks until the reply arrives.
        IsEnabled = false;
        // The server's reply is the complete new state and is drawn at once.
        try { Render(await App.S.Api.Share2Async(_space.Id, _rel, op, access, duration, download, email, perms, grant)); }
        catch (ApiException ex) { Fail(ex.Message); if (_st is not null) Render(_st); }
        catch (Exception) { Fail(L.T("err.offline")); if (_st is not null) Render(_st); }
        finally { _busy = false; IsEnabled = true; }
    }

    async void Access_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Skips changes made by Render and any change made before a link exists.
        if (_rendering || _st?.Link is null) return;
        var access = (AccessBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "restricted";
        // Nothing is sent when the choice equals the current access.
        if (access == _st.Link.Access) return;
        // Only public access sends a duration. A checkbox in the null state counts as allowing
        // download.
        await Act("access", access: access,
            duration: access == "public" ? Sel(PublicDur) : null,
            download: AllowDownload.IsChecked != false);
    }

    async void PublicDur_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Sends only when the link is public and the chosen duration differs from the current one,
        // so Render setting the box causes no call.
        if (!_rendering && _st?.Link is { Access: "public" } l && Sel(PublicDur) != l.Duration)
            await Act("access", access: "public", duration: Sel(PublicDur),
                download: AllowDownload.IsChecked != false);
    }

    async void Download_Click(object sender, RoutedEventArgs e)
    {
        // The download setting is sent only for a public link; the duration is left unset.
        if (!_rendering && _st?.Link is { Access: "public" })
            await Act("access", access: "public", download: AllowDownload.IsChecked == true);
    }

    async void Invite_Click(object sender, RoutedEventArgs e)
    {
        var mail = InviteEmail.Text.Trim();
        // Only a light check: the text must be non-empty and contain '@'; the server decides the
        // rest.
        if (mail.Length == 0 || !mail.Contains('@'))
        {
            Fail(Ui.T("Enter an e-mail address.", "أدخل عنوان بريد إلكتروني."));
            InviteEmail.Focus();
            return;
        }
        await Act("invite", email: mail, duration: Sel(InviteDur),
            perms: _st?.Link?.Dir == true ? Perms() : []);
        // The address is cleared only after success, so a failed invite keeps it for correction.
        if (Err.Visibility != Visibility.Visible) InviteEmail.Text = "";
    }

    void InviteEmail_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter runs the same path as the Invite button.
        if (e.Key == Key.Enter) Invite_Click(sender, e);
    }

    void Copy_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing before a link exists; LoadAsync calls it again once the link is known.
        if (Link.Text.Length == 0) return;
        try
        {
            Clipboard.SetText(Link.Text);
            // The button text changes to confirm the copy; any exception from the clipboard leaves
            // the text unchanged.
            BtnCopy.Content = Ui.ButtonContent("check", L.T("share.copied"), "OnPrimary");
        }
        catch { }
    }

    static void SetPlaceholder(TextBox box, string text)
    {
        // The hint is drawn as grey text inside the box while it is empty and unfocused.
        box.ToolTip = text;
        // ToolTip alone is not spoken by a screen reader; the hint has to be
        // the box's own name.
        AutomationProperties.SetName(box, text);
        void Show()
        {
            // The "ph" tag marks the text as the hint, so Hide clears only the hint and never text
            // the user typed.
            if (box.Text.Length == 0 && !box.IsKeyboardFocused)
            {
                box.Tag = "ph"; box.Text = text; box.Foreground = Ui.Brush("TextMuted");
            }
        }
        void Hide()
        {
            if (box.Tag as string == "ph")
            {
                // ClearValue drops the local grey foreground, so the style's colour applies again.
                box.Tag = null; box.Text = ""; box.ClearValue(Control.ForegroundProperty);
            }
        }
        box.GotKeyboardFocus += (_, _) => Hide();
        box.LostKeyboardFocus += (_, _) => Show();
        // Called once at setup, so the hint shows before the box ever gets focus.
        Show();
    }

    /// <summary>
    /// Errors stay visible until the next Act hides them.
    /// </summary>
    void Fail(string m) { Err.Text = m; Err.Visibility = Visibility.Visible; }
    /// <summary>
    /// Opens the sharing page for the whole space in the browser.
    /// </summary>
    void Web_Click(object sender, RoutedEventArgs e) => AppServices.OpenUrl(Teams.SharingUrl(_space));
    void Close_Click(object sender, RoutedEventArgs e) => Close();
}
