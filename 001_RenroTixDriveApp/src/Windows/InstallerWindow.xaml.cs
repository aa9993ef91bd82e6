/*
 * Runs a five-step setup wizard in one window: Welcome, Terms, Ready, Installing and Done. Go
 * shows each step by swapping the visible panel, relabelling the two footer buttons and rebuilding
 * the step trail. Clicks, Escape and the close button are all routed through the current step, so
 * the same controls move forward, go back, retry or cancel depending on where the user is.
 * BuildStatic must run before any step, because it fills the licence text and the four stage marks
 * that Report and SetMark later index. InstallAsync drives Installer.InstallAsync with a progress
 * callback and a cancellation token, and the shared _busy and _failed flags decide whether closing
 * cancels, retries or simply closes.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using RenroTix.Drive.App.Controls;
using RenroTix.Drive.App.Services;
using RenroTix.Drive.Core;
using Documents = System.Windows.Documents;

namespace RenroTix.Drive.App.Windows;

/// <summary>The setup wizard: welcome, licence, options, progress and finish.</summary>
public partial class InstallerWindow : Window
{
    private enum Step { Welcome, Terms, Ready, Installing, Done }

    /// <summary>
    /// The current step; Go writes it first, and BuildTrail, the click handlers, Escape and
    /// Accept_Changed all branch on it.
    /// </summary>
    private Step _step = Step.Welcome;
    private readonly string _lang;
    /// <summary>
    /// Null when Installer.InstalledVersion found nothing; otherwise it is compared with this
    /// setup's version to pick the welcome text and the Update/Install wording.
    /// </summary>
    private readonly Version? _installed;
    /// <summary>
    /// Both stay false when nothing is installed or the versions are equal, which is the reinstall
    /// case.
    /// </summary>
    private readonly bool _upgrade, _newer;
    private readonly DriveLog _log = new(System.IO.Path.Combine(DriveSettings.AppDataDir, "logs", "install.log"));
    private System.Threading.CancellationTokenSource? _cts;
    /// <summary>
    /// _busy is true only while InstallAsync awaits the installer; it blocks a second start and
    /// turns window closing into a cancel request. _failed marks the Installing step as showing an
    /// error, which changes both buttons to Try again and Close.
    /// </summary>
    private bool _busy, _failed;
    /// <summary>
    /// One mark and one label per progress stage, filled by BuildStatic; Report and SetMark index
    /// them 0 to 3.
    /// </summary>
    private readonly StageMark[] _marks = new StageMark[4];
    private readonly TextBlock[] _markText = new TextBlock[4];
    /// <summary>
    /// Index of the stage whose marks were last drawn; -1 means none yet, so the next report always
    /// redraws.
    /// </summary>
    private int _lastStage = -1;

    /// <summary>
    /// Forwards an English and an Arabic string to Ui.T; every visible caption in the wizard goes
    /// through it.
    /// </summary>
    private static string T(string en, string ar) => Ui.T(en, ar);

    private static string V => AppServices.Version;

    public InstallerWindow(string language)
    {
        // Must run before anything touches the named XAML elements (Root, OptDesktop, BtnPrimary
        // and the rest).
        InitializeComponent();
        _lang = language;
        Root.FlowDirection = L.Flow;
        Title = T("RenroTix Drive Setup", "إعداد RenroTix Drive");
        _installed = Installer.InstalledVersion();
        // Worked example: installed 1.2 and this setup 1.3 gives _upgrade; installed 1.4 gives
        // _newer; installed 1.3 gives neither, and the welcome text offers a reinstall.
        _upgrade = _installed is not null && _installed < Installer.ThisVersion;
        _newer = _installed is not null && _installed > Installer.ThisVersion;
        var defaults = Installer.DefaultOptions();
        // The checkboxes take the installer defaults before the Ready step is first shown, and
        // InstallAsync later reads them back as Options.
        OptDesktop.IsChecked = defaults.DesktopShortcut;
        OptStartup.IsChecked = defaults.StartWithWindows;
        BuildStatic();
        // Must follow the version checks above, because the Welcome step's text and primary button
        // depend on _newer and _upgrade.
        Go(Step.Welcome);
        // The native window handle exists only from SourceInitialized on, so the corner call
        // cannot run in the constructor.
        SourceInitialized += (_, _) => RoundCorners();
        Loaded += (_, _) => BtnPrimary.Focus();
        _log.Write($"setup {V} started from {Installer.SelfPath} · installed {_installed?.ToString() ?? "none"} · lang {_lang}");
        // Routes the installer's own messages into the same install.log as the window's entries.
        Installer.Log = message => _log.Write(message);
    }

    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    private void RoundCorners()
    {
        // Rounded corners where Windows supports them; a plain window where it doesn't.
        try
        {
            int pref = 2; // DWMWCP_ROUND
            // The return value is ignored and any exception is swallowed, so a missing or
            // rejecting dwmapi leaves the window square without failing setup.
            DwmSetWindowAttribute(new System.Windows.Interop.WindowInteropHelper(this).Handle, 33, ref pref, 4);
        }
        catch { }
    }

    // ─── Chrome ──────────────────────────────────────────────────────────────────

    private void BuildStatic()
    {
        // Read once here; it sets label sizes, paragraph line height and path alignment for
        // right-to-left layout.
        bool rtl = L.IsRtl;
        VersionText.Text = T("Version ", "الإصدار ") + V;
        BtnClose.ToolTip = T("Close", "إغلاق");
        AutomationName(BtnClose, T("Close", "إغلاق"));

        LblApp.Text = T("APPLICATION", "التطبيق");
        LblPlatform.Text = T("PLATFORM", "النظام");
        LblVersion.Text = T("VERSION", "الإصدار");
        // The small caps labels get a slightly larger size in right-to-left layout (12.5 instead
        // of 11.5).
        foreach (var block in new[] { LblApp, LblPlatform, LblVersion })
            block.FontSize = rtl ? 12.5 : 11.5;
        ValVersion.Text = V;

        // Licence — five clauses
        Licence.Children.Clear();
        // The children are cleared first, so the licence column holds only this heading, the intro
        // paragraph and the five bullets.
        Licence.Children.Add(new TextBlock
        {
            Text = T("RenroTix Drive — Licence Agreement", "اتفاقية ترخيص RenroTix Drive"),
            FontSize = 13.5, FontWeight = FontWeights.Bold, Foreground = Hex.B("#0B1220"),
        });
        Licence.Children.Add(Para(T("By installing RenroTix Drive you agree to the RenroTix Terms of Service and Privacy Policy.", "بتثبيت RenroTix Drive فإنك توافق على شروط الخدمة وسياسة الخصوصية لدى RenroTix."), 8));
        // Each pair holds one clause in English and Arabic; T picks one, and Bullet wraps it with
        // a dot in its own column.
        foreach (var (en, ar) in new (string, string)[]
        {
            ("RenroTix grants you a limited, personal, non-exclusive, non-transferable licence to install and use the RenroTix Drive desktop application to access your RenroTix services.", "تمنحك RenroTix ترخيصًا محدودًا وشخصيًا وغير حصري وغير قابل للتحويل لتثبيت تطبيق RenroTix Drive لسطح المكتب واستخدامه للوصول إلى خدماتك لدى RenroTix."),
            ("You must not copy, modify, sell, reverse engineer or decompile the application, except where the law allows it.", "لا يجوز لك نسخ التطبيق أو تعديله أو بيعه أو إجراء هندسة عكسية له أو تفكيكه، إلا بالقدر الذي يسمح به القانون."),
            ("We may release updates. Older versions may stop working with the service, and the application may ask you to update before it continues to sync.", "قد نُصدر تحديثات، وقد تتوقف الإصدارات القديمة عن العمل مع الخدمة، وقد يطلب منك التطبيق التحديث قبل متابعة المزامنة."),
            ("If we decide to discontinue a desktop application, we will give reasonable advance notice.", "إذا قررنا إيقاف أحد تطبيقات سطح المكتب، فسنُبلغك بذلك مسبقًا وبمهلة معقولة."),
            ("You are responsible for the files you store or share with RenroTix Drive. Prohibited content and how to report it are described in the Terms of Service.", "أنت مسؤول عن الملفات التي تخزّنها أو تشاركها عبر RenroTix Drive، وتوضّح شروط الخدمة المحتوى الممنوع وطريقة الإبلاغ عنه."),
        })
            Licence.Children.Add(Bullet(T(en, ar)));

        // Confirmation line with the two links
        AcceptText.Inlines.Clear();
        // The sentence is built from runs and two hyperlinks so the links stay clickable inside
        // the checkbox label, and the Arabic word order is handled by placing part of the phrase
        // in the final run.
        AcceptText.Inlines.Add(new Documents.Run(T("I have read and agree to the ", "قرأتُ ")));
        AcceptText.Inlines.Add(Link(T("Terms of Service", "شروط الخدمة"), "https://vendor.example/terms"));
        AcceptText.Inlines.Add(new Documents.Run(T(" and ", " و")));
        AcceptText.Inlines.Add(Link(T("Privacy Policy", "سياسة الخصوصية"), "https://vendor.example/privacy"));
        AcceptText.Inlines.Add(new Documents.Run(T(".", " وأوافق عليهما.")));
        // Screen readers get the whole sentence as one name, since the visible label is split
        // across several inlines.
        AutomationName(Accept, T("I have read and agree to the Terms of Service and Privacy Policy", "قرأت شروط الخدمة وسياسة الخصوصية وأوافق عليهما"));

        // Ready options + where it will go
        OptDesktopTitle.Text = T("Create a desktop shortcut", "إنشاء اختصار على سطح المكتب");
        OptDesktopSub.Text = T("Open RenroTix Drive from your desktop.", "افتح RenroTix Drive من سطح المكتب.");
        OptStartupTitle.Text = T("Start RenroTix Drive with Windows", "تشغيل RenroTix Drive مع Windows");
        OptStartupSub.Text = T("Keep your files in sync in the background.", "تبقى ملفاتك متزامنة في الخلفية.");
        // The automation names reuse the titles just set, so they must come after those
        // assignments.
        AutomationName(OptDesktop, OptDesktopTitle.Text);
        AutomationName(OptStartup, OptStartupTitle.Text);
        PathText.Text = Installer.InstallDir;
        // The install path is right-aligned in right-to-left layout, and the tooltip shows the
        // full path when it is cut off.
        PathText.TextAlignment = rtl ? TextAlignment.Right : TextAlignment.Left;
        PathText.ToolTip = Installer.InstallDir;
        PathNote.Text = T("For your Windows account only. No administrator rights needed.", "لحساب Windows الخاص بك فقط، دون الحاجة إلى صلاحيات المسؤول.");

        // Progress — four stages
        InstallInfo.Text = T("You can keep using your PC while RenroTix Drive installs.", "يمكنك متابعة استخدام جهازك أثناء تثبيت RenroTix Drive.");
        // These four names line up with the indexes of _marks and _markText; Report clamps
        // installer stages to 0–3 to match.
        string[] stages = { T("Preparing", "التجهيز"), T("Copying files", "نسخ الملفات"), T("Shortcuts", "الاختصارات"), T("Finishing", "الإنهاء") };
        Stages.Children.Clear();
        for (int i = 0; i < 4; i++)
        {
            // A fixed 18-unit trailing margin spaces the stage rows apart inside the Stages panel.
            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 18, 0) };
            _marks[i] = new StageMark { VerticalAlignment = VerticalAlignment.Center };
            _markText[i] = new TextBlock { Text = stages[i], FontSize = 13, Margin = new Thickness(7, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            row.Children.Add(_marks[i]);
            row.Children.Add(_markText[i]);
            Stages.Children.Add(row);
        }

        // Done
        DoneTitle.Text = T("Installation complete", "اكتمل التثبيت");
        DonePath.Inlines.Clear();
        DonePath.Inlines.Add(new Documents.Run(T("Installed in ", "مثبّت في ")));
        // The path run is forced left-to-right so a Windows path reads correctly inside an Arabic
        // sentence.
        DonePath.Inlines.Add(new Documents.Run(Installer.InstallDir) { FlowDirection = FlowDirection.LeftToRight });
        DonePath.ToolTip = Installer.InstallDir;
        OpenNowText.Text = T("Open RenroTix Drive now", "فتح RenroTix Drive الآن");
        AutomationName(OpenNow, OpenNowText.Text);
    }

    private static void AutomationName(DependencyObject d, string name) => AutomationProperties.SetName(d, name);

    /// <summary>
    /// The top parameter sets the gap above the paragraph: 8 under the licence heading, 0 inside a
    /// bullet. Block line height keeps rows evenly spaced, taller in right-to-left layout (21
    /// instead of 19.5).
    /// </summary>
    private static TextBlock Para(string text, double top) => new()
    {
        Text = text, FontSize = 12.5, Foreground = Hex.B("#475569"),
        Margin = new Thickness(0, top, 0, 0), TextWrapping = TextWrapping.Wrap,
        LineHeight = L.IsRtl ? 21 : 19.5, LineStackingStrategy = System.Windows.LineStackingStrategy.BlockLineHeight,
    };

    /// <summary>
    /// A two-column grid: an 18-wide column holds the dot, and the wrapping paragraph fills the
    /// rest, so wrapped lines stay indented under the first.
    /// </summary>
    private static Grid Bullet(string text)
    {
        var grid = new Grid { Margin = new Thickness(0, 6, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var dot = new TextBlock { Text = "•", FontSize = 12.5, Foreground = Hex.B("#475569"), Margin = new Thickness(4, 0, 0, 0) };
        var body = Para(text, 0);
        Grid.SetColumn(body, 1);
        grid.Children.Add(dot);
        grid.Children.Add(body);
        return grid;
    }

    private static Documents.Hyperlink Link(string text, string url)
    {
        // The link starts without an underline; the hover handlers below add it on mouse enter and
        // remove it on leave.
        var a = new Documents.Hyperlink(new Documents.Run(text))
        {
            Foreground = Hex.B("#1D6CF0"),
            TextDecorations = null,
            Cursor = Cursors.Hand,
        };
        // Each handler closes over its own url, so the two links open different pages through
        // AppServices.OpenUrl.
        a.Click += (_, _) => AppServices.OpenUrl(url);
        a.MouseEnter += (_, _) => a.TextDecorations = TextDecorations.Underline;
        a.MouseLeave += (_, _) => a.TextDecorations = null;
        return a;
    }

    // ─── Steps ───────────────────────────────────────────────────────────────────

    private void Go(Step s)
    {
        // Set first, because BuildTrail at the end reads _step to choose the highlighted label.
        _step = s;
        // Exactly one of the five panels is visible for any step.
        PWelcome.Visibility = s == Step.Welcome ? Visibility.Visible : Visibility.Collapsed;
        PTerms.Visibility = s == Step.Terms ? Visibility.Visible : Visibility.Collapsed;
        PReady.Visibility = s == Step.Ready ? Visibility.Visible : Visibility.Collapsed;
        PInstalling.Visibility = s == Step.Installing ? Visibility.Visible : Visibility.Collapsed;
        PDone.Visibility = s == Step.Done ? Visibility.Visible : Visibility.Collapsed;
        // The Done step hides the secondary button and stretches the primary across all three grid
        // columns.
        BtnSecondary.Visibility = s == Step.Done ? Visibility.Collapsed : Visibility.Visible;
        // Done has one button, spanning the whole row.
        BtnPrimary.SetValue(Grid.ColumnProperty, s == Step.Done ? 0 : 2);
        BtnPrimary.SetValue(Grid.ColumnSpanProperty, s == Step.Done ? 3 : 1);
        // All three buttons are re-enabled on every step change; the Terms and Installing cases
        // below then switch the primary off again where needed.
        BtnPrimary.IsEnabled = BtnSecondary.IsEnabled = BtnClose.IsEnabled = true;
        Sub.Margin = new Thickness(0, s == Step.Welcome ? 14 : 12, 0, 0);

        switch (s)
        {
            case Step.Welcome:
                Brand.Show(T("Everything you need.", "كل ما تحتاجه."),
                    T("Right where you work.", "حيث تعمل تمامًا."),
                    "welcome",
                    new BrandFeature("folder", "#2F6FE8", T("Organize", "تنظيم")),
                    new BrandFeature("cloud", "#7C6CF2", T("Access", "وصول")),
                    new BrandFeature("share", "#2F6FE8", T("Share", "مشاركة")),
                    T("Your personal cloud, on your desktop.", "سحابتك الشخصية على سطح المكتب."));
                Head(T("Let’s set up", "لنُجهّز"), T("your Drive.", "مساحتك السحابية."));
                // When a newer version is installed, the primary button launches it instead of
                // continuing, so this setup never reaches the install step.
                if (_newer)
                {
                    Sub.Text = T($"A newer version of RenroTix Drive ({_installed}) is already on this PC.", $"يوجد إصدار أحدث من RenroTix Drive ({_installed}) على هذا الجهاز.");
                    WelcomeInfoIcon.Kind = "info";
                    WelcomeInfoText.Text = T("Open it from the Start menu, or keep using it as it is.", "افتحه من قائمة «ابدأ»، أو تابع استخدامه كما هو.");
                    WelcomeReady.Text = "";
                    BtnPrimary.Content = BtnContent(T("Open RenroTix Drive", "فتح RenroTix Drive"), "next", true, true, "#FFFFFF");
                }
                else
                {
                    // Three texts are possible: update (older version installed), reinstall (same
                    // version installed) or first install (nothing found).
                    Sub.Text = _upgrade
                        ? T("Update RenroTix Drive to version " + V + ". Your settings, sign-in and files are kept.", "حدّث RenroTix Drive إلى الإصدار " + V + ". تبقى إعداداتك وتسجيل دخولك وملفاتك كما هي.")
                        : _installed is not null
                            ? T("RenroTix Drive " + V + " is already installed. You can install it again.", "RenroTix Drive " + V + " مثبّت بالفعل، ويمكنك تثبيته مجددًا.")
                            : T("Install RenroTix Drive, then sign in to your account.", "ثبّت RenroTix Drive، ثم سجّل الدخول إلى حسابك.");
                    WelcomeInfoText.Text = T("Close other applications before starting the installation.", "أغلق التطبيقات الأخرى قبل بدء التثبيت.");
                    WelcomeReady.Text = T("Ready when you are.", "كل شيء جاهز متى كنت مستعدًا.");
                    BtnPrimary.Content = BtnContent(T("Next", "التالي"), "next", true, true, "#FFFFFF");
                }
                BtnSecondary.Content = Text(T("Cancel", "إلغاء"));
                break;

            case Step.Terms:
                Brand.Show(T("Your files stay yours.", "ملفاتك ملكك وحدك."),
                    T("Private by design.", "خصوصية من الأساس."),
                    "terms",
                    new BrandFeature("lock", "#2F6FE8", T("Encrypted", "مشفّر")),
                    new BrandFeature("ban", "#7C6CF2", T("No ads", "بلا إعلانات")),
                    new BrandFeature("sliders", "#2F6FE8", T("Your control", "تحكّم كامل")),
                    T("Files travel over encrypted HTTPS. We never sell your data.", "تنتقل ملفاتك عبر اتصال HTTPS مشفّر، ولا نبيع بياناتك أبدًا."));
                Head(T("Review the", "راجع"), T("terms.", "الشروط."));
                Sub.Text = T("Please read the licence and accept it to continue.", "يُرجى قراءة اتفاقية الترخيص والموافقة عليها للمتابعة.");
                BtnSecondary.Content = BtnContent(T("Back", "رجوع"), "back", false, true, "#0F172A");
                BtnPrimary.Content = BtnContent(T("Next", "التالي"), "next", true, true, "#FFFFFF");
                // Re-entering Terms through Back keeps the earlier checkbox state, so the button
                // reflects it right away.
                BtnPrimary.IsEnabled = Accept.IsChecked == true;
                break;

            case Step.Ready:
                Brand.Show(T("Set it up once.", "جهّزه مرة واحدة."),
                    T("It syncs on its own.", "ويتزامن من تلقاء نفسه."),
                    "ready",
                    new BrandFeature("sync", "#2F6FE8", T("Auto sync", "مزامنة تلقائية")),
                    new BrandFeature("power", "#7C6CF2", T("Auto start", "تشغيل تلقائي")),
                    new BrandFeature("folder-open", "#2F6FE8", T("In Explorer", "في المستكشف")),
                    T("Runs quietly in the background, from the tray.", "يعمل بهدوء في الخلفية من منطقة الإشعارات."));
                Head(T("Ready to", "جاهز"), _upgrade ? T("update.", "للتحديث.") : T("install.", "للتثبيت."));
                Sub.Text = _upgrade
                    ? T("Choose your options, then click Update.", "اختر ما يناسبك، ثم اضغط «تحديث».")
                    : T("Choose your options, then click Install.", "اختر ما يناسبك، ثم اضغط «تثبيت».");
                BtnSecondary.Content = BtnContent(T("Back", "رجوع"), "back", false, true, "#0F172A");
                // The download icon goes before the text, and the icon colour falls back to
                // BtnContent's default.
                BtnPrimary.Content = BtnContent(_upgrade ? T("Update", "تحديث") : T("Install", "تثبيت"), "download", false);
                break;

            case Step.Installing:
                Brand.Show(T("Almost there.", "اقتربنا."),
                    T("Setting things up.", "نُجهّز كل شيء."),
                    "installing",
                    new BrandFeature("user", "#2F6FE8", T("Just for you", "لك وحدك")),
                    new BrandFeature("check-circle", "#7C6CF2", T("No admin", "بلا صلاحيات")),
                    new BrandFeature("folder-check", "#2F6FE8", T("Files kept", "ملفاتك باقية")),
                    T("The installer never touches your synced files.", "لا يلمس المثبّت ملفاتك المتزامنة أبدًا."));
                Head(_upgrade ? T("Updating", "جارٍ تحديث") : T("Installing", "جارٍ تثبيت"), L.IsRtl ? "RenroTix Drive" : "RenroTix Drive.");
                Sub.Text = T("This only takes a moment. Please keep this window open.", "لن يستغرق الأمر سوى لحظات. يُرجى إبقاء هذه النافذة مفتوحة.");
                BtnSecondary.Content = Text(T("Cancel", "إلغاء"));
                BtnPrimary.Content = BtnContent(T("Next", "التالي"), "next", true, true, "#FFFFFF");
                // Disabled while installing; ShowError enables it again as Try again if the
                // install fails.
                BtnPrimary.IsEnabled = false;
                break;

            case Step.Done:
                Brand.Show(T("Welcome to", "مرحبًا بك في"), T("your Drive.", "مساحتك السحابية."),
                    "done",
                    new BrandFeature("sign-in", "#2F6FE8", T("Sign in", "تسجيل الدخول")),
                    new BrandFeature("folder", "#7C6CF2", T("Pick a folder", "اختيار مجلد")),
                    new BrandFeature("sync", "#2F6FE8", T("Start syncing", "بدء المزامنة")),
                    T("Need help? Our support team is here for you.", "تحتاج مساعدة؟ فريق الدعم هنا من أجلك."));
                Head(T("You’re all", "كل شيء"), T("set.", "جاهز."));
                Sub.Text = _upgrade
                    ? T("RenroTix Drive was updated to version " + V + ". Your files keep syncing as before.", "تم تحديث RenroTix Drive إلى الإصدار " + V + "، وتستمر مزامنة ملفاتك كما كانت.")
                    : T("RenroTix Drive is installed. Sign in with your RenroTix account to start syncing.", "تم تثبيت RenroTix Drive. سجّل الدخول بحساب RenroTix لبدء المزامنة.");
                BtnPrimary.Content = BtnContent(T("Finish", "إنهاء"), "tick", true, false, "#FFFFFF");
                break;
        }
        // Rebuilt on every step so the trail always matches _step.
        BuildTrail();
    }

    /// <summary>The heading on two lines, the second one in the accent colour.</summary>
    private void Head(string line1, string line2)
    {
        bool rtl = L.IsRtl;
        Headline.Inlines.Clear();
        Headline.Inlines.Add(new Documents.Run(line1));
        Headline.Inlines.Add(new Documents.LineBreak());
        Headline.Inlines.Add(new Documents.Run(line2) { Foreground = Hex.B("#1D6CF0") });
        // Right-to-left layout uses a smaller font (42 instead of 46) but taller lines (52 instead
        // of 48) for the two-line heading.
        Headline.FontSize = rtl ? 42 : 46;
        Headline.LineHeight = rtl ? 52 : 48;
    }

    /// <summary>The four-step trail: past steps dark, the current one in the accent colour.</summary>
    private void BuildTrail()
    {
        Trail.Children.Clear();
        string[] names = { T("Welcome", "الترحيب"), T("Terms", "الشروط"), T("Ready", "الخيارات"), T("Install", "التثبيت") };
        // Installing and Done both map to the fourth label. Example at Ready (2): Welcome and
        // Terms are dark, Ready is accented and Install is grey.
        int current = _step switch { Step.Welcome => 0, Step.Terms => 1, Step.Ready => 2, _ => 3 };
        for (int i = 0; i < 4; i++)
        {
            // A separator dot goes before every label except the first, giving three separators
            // for four labels.
            if (i > 0)
                Trail.Children.Add(new TextBlock { Text = "·", FontSize = 12.5, Foreground = Hex.B("#6B7A90"), Margin = new Thickness(8, 0, 8, 0) });
            var label = new TextBlock { Text = names[i], FontSize = 12.5 };
            // Only the Done step turns the last label green with a check mark, instead of the
            // accent colour used while installing.
            if (_step == Step.Done && i == 3)
            {
                label.Text = names[i] + " ✓";
                label.Foreground = Hex.B("#0F7A50");
                label.FontWeight = FontWeights.SemiBold;
            }
            else if (i == current)
            {
                label.Foreground = Hex.B("#1D6CF0");
                label.FontWeight = FontWeights.SemiBold;
            }
            else
            {
                label.Foreground = Hex.B(i < current ? "#0B1220" : "#6B7A90");
            }
            Trail.Children.Add(label);
        }
    }

    private static TextBlock Text(string s) => new() { Text = s, VerticalAlignment = VerticalAlignment.Center };

    /// <summary>A button caption with its icon before or after the text.</summary>
    private static StackPanel BtnContent(string text, string icon, bool after, bool mirror = false, string color = "#FFFFFF")
    {
        var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var glyph = new DesignIcon { Kind = icon, Width = 18, Height = 18, Thickness = 2, Stroke = Hex.B(color), Mirror = mirror, VerticalAlignment = VerticalAlignment.Center };
        var label = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };
        // With after true, the icon follows the text with a 10-unit gap (Next, Open); otherwise it
        // leads with an 8-unit gap (Back, Install, Try again).
        if (after)
        {
            glyph.Margin = new Thickness(10, 0, 0, 0);
            panel.Children.Add(label);
            panel.Children.Add(glyph);
        }
        else
        {
            glyph.Margin = new Thickness(0, 0, 8, 0);
            panel.Children.Add(glyph);
            panel.Children.Add(label);
        }
        return panel;
    }

    // ─── Actions ─────────────────────────────────────────────────────────────────

    private void Accept_Changed(object sender, RoutedEventArgs e)
    {
        // Only the Terms step reacts; toggling at other times has no effect until Go(Step.Terms)
        // reads the checkbox again.
        if (_step == Step.Terms)
            BtnPrimary.IsEnabled = Accept.IsChecked == true;
    }

    private void Primary_Click(object sender, RoutedEventArgs e)
    {
        switch (_step)
        {
            case Step.Welcome:
                if (_newer)
                {
                    Installer.LaunchInstalled();
                    Close();
                }
                else Go(Step.Terms);
                break;
            case Step.Terms:
                // The checkbox is checked again here, not only through the button's enabled state.
                if (Accept.IsChecked == true) Go(Step.Ready);
                break;
            case Step.Ready:
                // Started without awaiting; InstallAsync catches its own exceptions and moves the
                // wizard to Done, an error view or closed.
                _ = InstallAsync();
                break;
            // While an install runs and has not failed, this case does not match, so the primary
            // button does nothing; after a failure it starts a fresh attempt.
            case Step.Installing when _failed:
                _ = InstallAsync();
                break;
            case Step.Done:
                // A failed launch is only logged; the window closes either way.
                if (OpenNow.IsChecked == true && !Installer.LaunchInstalled())
                    _log.Write("could not start the installed app");
                Close();
                break;
        }
    }

    private void Secondary_Click(object sender, RoutedEventArgs e)
    {
        switch (_step)
        {
            case Step.Welcome: Close(); break;
            case Step.Terms: Go(Step.Welcome); break;
            case Step.Ready: Go(Step.Terms); break;
            // After a failure the secondary button reads Close; before that it asks to cancel the
            // running install.
            case Step.Installing when _failed: Close(); break;
            case Step.Installing: CancelInstall(); break;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // While an install runs, the title-bar close asks to cancel instead of closing; otherwise,
        // including after a failure, it closes at once.
        if (_step == Step.Installing && _busy)
        {
            CancelInstall();
            return;
        }
        Close();
    }

    private async Task InstallAsync()
    {
        // Guards against a second start from a quick double click or a retry while an attempt is
        // still running.
        if (_busy) return;
        _failed = false;
        _busy = true;
        Go(Step.Installing);   // sets BtnPrimary.IsEnabled = false
        // These lines undo the red error styling that ShowError leaves behind, so a retry starts
        // from the normal look.
        ProgressCard.BorderBrush = Hex.B("#E3EAF6");
        ProgressCard.Background = Hex.B("#F7FAFF");
        ErrorText.Visibility = Visibility.Collapsed;
        FileText.Visibility = SizeText.Visibility = Visibility.Visible;
        PctText.Foreground = Hex.B("#1D6CF0");
        // The failed stage's mark is drawn again, even when the retry reports the same stage.
        _lastStage = -1;
        // Draws the Preparing stage at zero right away, built with this setup file's own length,
        // before the installer's first report arrives.
        Report(new Installer.Step(Installer.Stage.Preparing, 0, 0, new System.IO.FileInfo(Installer.SelfPath).Length));

        // A new token source for each attempt, so an earlier cancellation cannot stop a retry.
        _cts = new System.Threading.CancellationTokenSource();
        var options = new Installer.Options(OptDesktop.IsChecked == true, OptStartup.IsChecked == true);
        _log.Write($"install: desktop={options.DesktopShortcut} startup={options.StartWithWindows} upgrade={_upgrade}");
        try
        {
            // Progress is created on the UI thread, so each Report call is posted back to it and
            // can update controls directly.
            await Installer.InstallAsync(options, _lang, new Progress<Installer.Step>(Report), _cts.Token);
            // _busy is cleared before Go and Close in every branch, because OnClosing refuses to
            // close while it is true.
            _busy = false;
            _log.Write("install: done → " + Installer.InstalledExe);
            Go(Step.Done);
            BtnPrimary.Focus();
        }
        catch (OperationCanceledException)
        {
            _busy = false;
            _log.Write("install: cancelled by the user");
            Close();
        }
        catch (Exception ex)
        {
            _busy = false;
            _failed = true;
            _log.Write("install failed: " + ex);
            // InstallException messages are shown as they are; any other exception gets a generic
            // retry line with its message on the next line.
            ShowError(ex is Installer.InstallException
                ? ex.Message
                : T("Something went wrong while installing. Please try again.", "حدث خطأ أثناء التثبيت. يُرجى المحاولة مجددًا.") + "\n" + ex.Message);
        }
    }

    // ─── Progress ────────────────────────────────────────────────────────────────

    private void Report(Installer.Step s)
    {
        // Clamps any stage above the fourth to index 3, so the Done stage still maps to an
        // existing mark.
        int stage = Math.Min(3, (int)s.Stage);
        StageText.Text = s.Stage switch
        {
            Installer.Stage.Preparing => T("Preparing…", "جارٍ التجهيز…"),
            Installer.Stage.Copying => T("Copying files…", "جارٍ نسخ الملفات…"),
            Installer.Stage.Shortcuts => T("Creating shortcuts…", "جارٍ إنشاء الاختصارات…"),
            Installer.Stage.Finishing => T("Finishing…", "جارٍ الإنهاء…"),
            _ => T("Installation complete", "اكتمل التثبيت"),
        };
        Bar.Value = s.Percent;
        // Rounded to a whole number: for example, 42.6 shows as 43%.
        PctText.Text = $"{Math.Round(s.Percent):0}%";
        const double mb = 1024.0 * 1024.0;
        // Progress line in whole megabytes ("32 MB of 148 MB").
        long total = Math.Max(1, (long)Math.Round(s.Total / mb));
        long bytes = (long)Math.Round(s.Bytes / mb);
        SizeText.Text = L.IsRtl ? $"{bytes} من {total} ميغابايت" : $"{bytes} MB of {total} MB";

        // Marks are redrawn only when the stage changes or the install is done, because SetMark
        // replaces the spinner transform and would restart its rotation on every progress report.
        if (stage != _lastStage || s.Stage == Installer.Stage.Done)
        {
            _lastStage = stage;
            for (int i = 0; i < 4; i++)
            {
                // Stages before the current one become 2, the current one 1 and later ones 0; the
                // Done stage sets all four to 2.
                int state = s.Stage == Installer.Stage.Done || i < stage ? 2 : i == stage ? 1 : 0;
                SetMark(i, state);
            }
        }
        // Past copying or from 86% on, cancelling is no longer offered.
        BtnSecondary.IsEnabled = BtnClose.IsEnabled = s.Stage <= Installer.Stage.Copying && s.Percent < 86;
    }

    private void SetMark(int i, int state)
    {
        // State 3 is used only by ShowError for the failed stage and gets the red label; 2, 1 and
        // 0 get dark, accent and grey.
        _marks[i].State = state;
        _markText[i].Foreground = Hex.B(state == 3 ? "#B91C1C" : state == 2 ? "#0B1220" : state == 1 ? "#1D6CF0" : "#6B7A90");
        if (state == 1)
        {
            // Only the current stage spins, with a fresh rotation every 0.9 seconds that repeats
            // forever; any other state resets the mark's transform, which ends the spin.
            var spin = new RotateTransform();
            _marks[i].RenderTransform = spin;
            spin.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(0, 360, TimeSpan.FromSeconds(0.9)) { RepeatBehavior = RepeatBehavior.Forever });
        }
        else _marks[i].RenderTransform = Transform.Identity;
    }

    private void ShowError(string message)
    {
        ProgressCard.BorderBrush = Hex.B("#F5C2C2");
        ProgressCard.Background = Hex.B("#FEF6F6");
        StageText.Text = T("Installation did not finish", "لم يكتمل التثبيت");
        PctText.Foreground = Hex.B("#B91C1C");
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
        FileText.Visibility = SizeText.Visibility = Visibility.Collapsed;
        // Marks the last drawn stage as failed, and skips this when no stage has been drawn yet
        // (_lastStage is -1).
        if (_lastStage >= 0) SetMark(_lastStage, 3);
        BtnSecondary.Content = Text(T("Close", "إغلاق"));
        BtnPrimary.Content = BtnContent(T("Try again", "حاول مجددًا"), "sync", false);
        // All three buttons come back on, whatever Report last set, so the user can retry or
        // close.
        BtnSecondary.IsEnabled = BtnClose.IsEnabled = BtnPrimary.IsEnabled = true;
    }

    private void CancelInstall()
    {
        // Does nothing unless an install is running, a token exists and cancelling is still
        // offered; the secondary button's enabled state is what Report uses to mark that point.
        if (!_busy || _cts is null || !BtnSecondary.IsEnabled) return;
        // Cancelling the token makes the awaited install throw OperationCanceledException, and
        // InstallAsync then closes the window.
        if (ConfirmDialog.Ask(T("RenroTix Drive is not installed yet. Stop the installation?", "لم يكتمل تثبيت RenroTix Drive بعد. هل تريد إيقاف التثبيت؟"),
            T("Cancel installation", "إلغاء التثبيت"),
            T("Stop", "إيقاف"),
            T("Continue", "متابعة")))
            _cts.Cancel();
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Escape cancels while installing, otherwise acts like the secondary button or closes.
            e.Handled = true;
            // Example: Escape on Terms goes back to Welcome, and on Welcome it closes; during an
            // install it only asks to cancel.
            if (_step == Step.Installing) CancelInstall();
            else if (_step != Step.Done) Secondary_Click(sender, e);
            else Close();
        }
    }

    private void Drag(object sender, MouseButtonEventArgs e)
    {
        // DragMove needs the left button held down, so the press state is checked first and any
        // remaining exception is swallowed.
        try { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); } catch { }
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // A close request during an install is refused and turned into a cancel prompt; if the
        // user stops, the cancel branch of InstallAsync clears _busy and calls Close again, which
        // then succeeds.
        if (_busy) { e.Cancel = true; CancelInstall(); return; }
        base.OnClosing(e);
    }
}
