/*
 * Holds the app's current language and turns string keys into display text for it. Set reduces the
 * requested code to en or ar, updates the UI culture, then raises Changed so open views can
 * re-read their text. T resolves a key through the Arabic table, then the English table, then the
 * key itself, and F formats the resolved template with arguments. Callers read Flow to lay a
 * window out left-to-right or right-to-left, as BlockedWindow does once in its constructor. All
 * state is static and shared by the whole process, and the two tables are private and only read by
 * T.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows;

namespace RenroTix.Drive.App;

/// <summary>Tiny runtime localisation: en and ar are the only languages, so a static pair
/// of dictionaries is all the machinery this client needs.</summary>
public static class L
{
    /// <summary>
    /// Starts as "en", so T returns English text and Flow is left-to-right until Set is first
    /// called. Because the setter is private, Set is the only way to change it, and Set keeps it to
    /// exactly "en" or "ar", which is why IsRtl can use a plain equality check.
    /// </summary>
    public static string Lang { get; private set; } = "en";

    /// <summary>
    /// Compares against the reduced code, so it is true only after Set("ar"); T uses it to decide
    /// whether the Arabic table is consulted at all.
    /// </summary>
    public static bool IsRtl => Lang == "ar";
    /// <summary>
    /// Derived from IsRtl each time it is read, so it is a snapshot for the caller: a window that
    /// copies it once, as in a constructor, keeps its old direction after a language switch unless
    /// it reads the value again, for example from a Changed handler.
    /// </summary>
    public static FlowDirection Flow => IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

    /// <summary>
    /// Fires on every Set call, even when the language does not actually change. Because the event
    /// is static, each subscriber stays referenced for the life of the process until it
    /// unsubscribes, so a short-lived window that attaches a handler needs to detach it when it
    /// closes.
    /// </summary>
    public static event Action? Changed;

    /// <summary>
    /// Switches the whole app's language. The order of the three steps matters: Lang is set first
    /// so IsRtl picks the matching culture, the culture second, and the event last so listeners see
    /// the language and culture already in agreement.
    /// </summary>
    public static void Set(string lang)
    {
        // Only the exact, case-sensitive string "ar" selects Arabic; anything else, including
        // null, "AR", "ar-SA" or "fr", becomes "en". So Set("fr") still raises Changed and leaves
        // the app in English.
        Lang = lang == "ar" ? "ar" : "en";
        // Maps the two languages to the specific cultures ar-SA and en-US, but only for the
        // current UI culture; CurrentCulture is left alone, so number and date formatting that
        // relies on it keeps following the system settings. This assigns the calling context's UI
        // culture, not the process-wide default, so threads already running elsewhere keep their
        // own UI culture.
        CultureInfo.CurrentUICulture = new CultureInfo(IsRtl ? "ar-SA" : "en-US");
        // The null-conditional call makes this a no-op when nothing has subscribed yet, such as a
        // Set during startup before any window exists. Handlers run synchronously on the caller's
        // thread, so a handler that throws propagates out of Set after Lang and the culture have
        // already changed.
        Changed?.Invoke();
    }

    /// <summary>
    /// Resolves a key in three stages. In Arabic mode the Arabic table is tried first; if the key
    /// is absent there, or the app is in English, the English table is tried; if that also misses,
    /// the key itself is returned, so a mistyped key shows up on screen instead of throwing. With
    /// Lang "ar", T("nav.home") returns the Arabic entry, while a key present only in En returns
    /// the English text. Lookups are ordinal and case-sensitive, so "Nav.Home" misses both tables
    /// and comes back unchanged. A null key throws ArgumentNullException from TryGetValue.
    /// </summary>
    public static string T(string key) =>
        IsRtl && Ar.TryGetValue(key, out var a) ? a : En.TryGetValue(key, out var e) ? e : key;

    /// <summary>
    /// Formats the template from T with the invariant culture, so numeric and date arguments render
    /// the same way in both languages instead of following CurrentCulture; pass them pre-formatted
    /// as strings when a localised form is wanted. Example: F("home.used", "2 GB", "10 GB") yields
    /// "2 GB of 10 GB used". A null argument becomes an empty string. Supplying fewer arguments
    /// than the template references, such as "home.used" with one argument, throws FormatException;
    /// a missing key comes back as the key itself, which normally has no placeholders, so its
    /// arguments are ignored.
    /// </summary>
    public static string F(string key, params object?[] args) =>
        string.Format(CultureInfo.InvariantCulture, T(key), args);

    /// <summary>
    /// English strings, keyed by dotted names grouped by screen or feature. Values containing {0}
    /// or {1} are templates meant for F; passing them to T returns the raw placeholders. Entries
    /// use indexer syntax, so a repeated key silently overwrites the earlier value instead of
    /// throwing as Add would. This table is the last stop before T returns the bare key, so a key
    /// absent here and from Ar is shown as its own name in both languages.
    /// </summary>
    private static readonly Dictionary<string, string> En = new()
    {
        ["app"]="RenroTix Drive",
        // setup / sign-in
        ["signin.title"]="Sign in to RenroTix",["signin.sub"]="Use the same email and password as renrotix.com.",
        ["signin.email"]="Email",["signin.password"]="Password",["signin.btn"]="Sign in",
        ["signin.forgot"]="Forgot password?",["signin.create"]="Create an account on renrotix.com",
        ["signin.working"]="Signing in…",
        ["otp.title"]="Verify it's you",["otp.sub"]="Enter the 6-digit code we sent to {0}.",
        ["otp.code"]="Verification code",["otp.btn"]="Verify",["otp.resend"]="Resend code",
        ["otp.sent"]="A new code was sent.",["otp.back"]="Back",
        ["setup.step1"]="Folder",["setup.step2"]="What to sync",["setup.step3"]="Options",
        ["setup.title1"]="Where should your files live on this PC?",
        ["setup.sub1"]="RenroTix Drive keeps this folder in sync with your cloud storage.",
        ["setup.change"]="Change…",
        ["setup.title2"]="Choose the storage spaces to sync",
        ["setup.sub2"]="You can change this later in Settings → Sync.",
        ["setup.nospaces"]="No active cloud storage was found on your account.",
        ["setup.getspace"]="Get cloud storage on renrotix.com",
        ["setup.title3"]="A few options",
        ["setup.startup"]="Start RenroTix Drive when Windows starts",
        ["setup.notify"]="Show notifications when files finish syncing",
        ["setup.pin"]="Protect the app with a PIN (you can set it in Settings → Security)",
        ["setup.next"]="Next",["setup.back"]="Back",["setup.finish"]="Start syncing",
        ["first.title"]="Setting things up…",
        ["first.sub"]="Your files are being synced for the first time. You can close this window — RenroTix Drive keeps working from the tray.",
        ["first.done"]="Open my folder",
        // navigation
        ["nav.home"]="Home",["nav.files"]="Files",["nav.activity"]="Activity",["nav.trash"]="Trash",["nav.settings"]="Settings",
        // sync states
        ["state.idle"]="Up to date",["state.syncing"]="Syncing…",["state.paused"]="Paused",
        ["state.offline"]="Offline — will retry",["state.attention"]="Needs attention",
        ["state.stopped"]="Not running",["state.blocked"]="Blocked by RenroTix",
        // home
        ["home.storage"]="Storage",["home.used"]="{0} of {1} used",["home.files"]="{0} files",
        ["home.more"]="Get more space",["home.open"]="Open folder",["home.web"]="Open on renrotix.com",
        ["home.pause"]="Pause syncing",["home.resume"]="Resume syncing",["home.syncnow"]="Sync now",
        ["home.recent"]="Recent activity",["home.lastsync"]="Last synced {0}",["home.never"]="Not synced yet",
        ["home.expires"]="Renews {0}",["home.problems"]="{0} items need attention",
        ["home.conflicts"]="{0} conflicts were kept as copies",
        // files
        ["files.title"]="Files",["files.empty"]="This folder is empty",
        ["files.emptysub"]="Drop files into your RenroTix Drive folder and they appear here.",
        ["files.open"]="Open",["files.openweb"]="View on web",["files.copylink"]="Copy link",
        ["files.share"]="Share…",["files.versions"]="Version history",["files.delete"]="Move to trash",
        ["files.refresh"]="Refresh",["files.up"]="Up",["files.modified"]="Modified",["files.size"]="Size",
        ["files.name"]="Name",
        // activity
        ["activity.title"]="Activity",["activity.empty"]="No activity yet",
        ["activity.uploaded"]="Uploaded",["activity.downloaded"]="Downloaded",["activity.deleted"]="Deleted",
        ["activity.moved"]="Moved",["activity.conflict"]="Conflict",["activity.error"]="Error",
        ["activity.restored"]="Restored",
        // trash
        ["trash.title"]="Trash",["trash.sub"]="Items stay here for {0} days, then they are removed for good.",
        ["trash.empty"]="Trash is empty",["trash.restore"]="Restore",["trash.purge"]="Delete forever",
        ["trash.purgeall"]="Empty trash",["trash.confirm"]="Delete forever? This cannot be undone.",
        ["trash.deleted"]="Deleted {0}",
        // versions / share
        ["versions.title"]="Version history",["versions.sub"]="The last {0} versions are kept.",
        ["versions.restore"]="Restore this version",["versions.download"]="Save a copy…",
        ["versions.empty"]="No earlier versions",["versions.current"]="Current",
        ["share.title"]="Share",["share.public"]="Anyone with the link can view",
        ["share.off"]="Link sharing is off",["share.copy"]="Copy link",["share.copied"]="Link copied",
        ["share.stop"]="Stop sharing",["share.create"]="Create link",
        // settings
        ["settings.title"]="Settings",
        ["settings.account"]="Account",["settings.sync"]="Sync",["settings.bandwidth"]="Bandwidth",
        ["settings.notifications"]="Notifications",["settings.security"]="Security",["settings.about"]="About",
        ["acct.signedin"]="Signed in as",["acct.device"]="This device",
        ["acct.manage"]="Manage plan & billing on renrotix.com",
        ["acct.spaces"]="Storage spaces",
        ["acct.signout"]="Sign out",
        ["acct.signout.title"]="Sign out of RenroTix Drive?",
        ["acct.signout.sub"]="Files already on this PC stay in your folder. Syncing stops until you sign in again.",
        ["acct.signout.keep"]="Keep my files and sign out",
        ["acct.cancel"]="Cancel",
        ["sync.folder"]="RenroTix Drive folder",["sync.move"]="Move…",
        ["sync.selective"]="Selective sync",["sync.selective.sub"]="Untick folders you don't need on this PC. They stay safe in the cloud.",
        ["sync.spaces"]="Storage spaces on this PC",["sync.save"]="Apply",["sync.saved"]="Saved",
        ["bw.upload"]="Upload limit",["bw.download"]="Download limit",
        ["bw.unlimited"]="No limit",["bw.kbps"]="KB/s",["bw.parallel"]="Parallel transfers",
        ["notif.enable"]="Show notifications",["notif.other"]="When files change on another device",
        ["notif.link"]="When someone opens a link I shared",
        ["notif.sub"]="Notifications never show file contents — names only.",
        ["sec.title"]="App lock",
        ["sec.sub"]="Ask for a PIN before RenroTix Drive can be opened on this PC. The PIN is never stored — only a protected hash.",
        ["sec.enable"]="Require a PIN to open the app",
        ["sec.set"]="Set PIN",["sec.change"]="Change PIN",["sec.remove"]="Turn off PIN",
        ["sec.onstart"]="Lock when the app starts",["sec.idle"]="Lock after inactivity",
        ["sec.idle.never"]="Never",["sec.idle.min"]="{0} min",
        ["sec.locknow"]="Lock now",
        ["sec.new"]="New PIN (4–12 digits)",["sec.confirm"]="Confirm PIN",["sec.current"]="Current PIN",
        ["sec.mismatch"]="The PINs don't match.",["sec.invalid"]="Use 4 to 12 digits.",
        ["sec.wrong"]="Wrong PIN.",["sec.locked"]="Too many attempts. Try again in {0}.",
        ["sec.done"]="PIN saved.",["sec.removed"]="PIN turned off.",
        ["sec.devices"]="Signed-in devices are managed on renrotix.com",
        ["lock.title"]="RenroTix Drive is locked",
        ["lock.sub"]="Enter your PIN to continue. Syncing keeps running in the background.",
        ["lock.unlock"]="Unlock",
        ["lock.forgot"]="Forgot your PIN? Sign out and sign in again from renrotix.com.",
        ["lock.quit"]="Quit",
        ["about.version"]="Version {0}",["about.copyright"]="© RenroTix. All rights reserved.",
        ["about.privacy"]="Privacy",["about.terms"]="Terms",["about.support"]="Support",
        ["about.update"]="Update available: {0}",["about.uptodate"]="You have the latest version.",
        ["about.check"]="Check for updates",["about.logs"]="Open log folder",
        ["about.lang"]="Language",["about.theme"]="Theme",
        ["theme.system"]="System",["theme.light"]="Light",["theme.dark"]="Dark",
        // tray
        ["tray.open"]="Open RenroTix Drive",["tray.folder"]="Open folder",["tray.web"]="Open renrotix.com",
        ["tray.pause"]="Pause syncing",["tray.resume"]="Resume syncing",["tray.settings"]="Settings",
        ["tray.lock"]="Lock",["tray.quit"]="Quit RenroTix Drive",
        ["tray.quit.confirm"]="Quit RenroTix Drive? Files will stop syncing until you open it again.",
        // blocked
        ["blocked.title"]="RenroTix Drive is unavailable",
        ["blocked.update"]="Update required",
        ["blocked.update.sub"]="This version ({0}) is no longer supported. Please install the latest version to keep syncing.",
        ["blocked.download"]="Download update",["blocked.retry"]="Try again",["blocked.quit"]="Quit",
        // errors
        ["err.offline"]="Can't reach renrotix.com. Check your connection.",
        ["err.generic"]="Something went wrong: {0}",
        ["quota.full"]="Your storage is full",
        ["quota.full.sub"]="New files can't be uploaded until you free space or get more on renrotix.com.",
        ["quota.near"]="Storage almost full",
        // generic
        ["ok"]="OK",["cancel"]="Cancel",["close"]="Close",["yes"]="Yes",["no"]="No",["copy"]="Copy",
        ["just.now"]="just now",["min.ago"]="{0} min ago",["hours.ago"]="{0} h ago",
        ["toast.done"]="{0} files synced",["toast.conflict"]="Conflict kept as a copy: {0}",
        ["toast.error"]="Couldn't sync {0}",["toast.other"]="{0} changed on another device",
        ["explorer.copylink"]="Copy RenroTix link",["explorer.web"]="View on renrotix.com",
        ["explorer.versions"]="Version history",["explorer.notsynced"]="This file is not inside your RenroTix Drive folder.",
    };

    /// <summary>
    /// Arabic strings, consulted by T only while IsRtl is true; a key missing here falls back to
    /// the English text rather than to the key. F passes the same arguments whichever table
    /// supplied the template, so an Arabic template has to use the same placeholder indices as its
    /// English counterpart, as "home.used" does with {0} and {1} in both. Indexer syntax applies
    /// here too, so a duplicate key keeps the last value.
    /// </summary>
    private static readonly Dictionary<string, string> Ar = new()
    {
        ["app"]="RenroTix Drive",
        ["signin.title"]="تسجيل الدخول إلى RenroTix",["signin.sub"]="استخدم نفس البريد وكلمة المرور الخاصة بموقع renrotix.com.",
        ["signin.email"]="البريد الإلكتروني",["signin.password"]="كلمة المرور",["signin.btn"]="تسجيل الدخول",
        ["signin.forgot"]="نسيت كلمة المرور؟",["signin.create"]="إنشاء حساب على renrotix.com",
        ["signin.working"]="جارٍ تسجيل الدخول…",
        ["otp.title"]="تأكيد هويتك",["otp.sub"]="أدخل الرمز المكوّن من 6 أرقام الذي أرسلناه إلى {0}.",
        ["otp.code"]="رمز التحقق",["otp.btn"]="تحقق",["otp.resend"]="إعادة إرسال الرمز",
        ["otp.sent"]="تم إرسال رمز جديد.",["otp.back"]="رجوع",
        ["setup.step1"]="المجلد",["setup.step2"]="ما الذي يُزامَن",["setup.step3"]="خيارات",
        ["setup.title1"]="أين تريد حفظ ملفاتك على هذا الجهاز؟",
        ["setup.sub1"]="يحافظ RenroTix Drive على مزامنة هذا المجلد مع تخزينك السحابي.",
        ["setup.change"]="تغيير…",
        ["setup.title2"]="اختر مساحات التخزين التي تريد مزامنتها",
        ["setup.sub2"]="يمكنك تغيير ذلك لاحقاً من الإعدادات ← المزامنة.",
        ["setup.nospaces"]="لا توجد مساحة تخزين سحابي نشطة في حسابك.",
        ["setup.getspace"]="احصل على تخزين سحابي من renrotix.com",
        ["setup.title3"]="بعض الخيارات",
        ["setup.startup"]="تشغيل RenroTix Drive مع بدء ويندوز",
        ["setup.notify"]="إظهار إشعار عند انتهاء مزامنة الملفات",
        ["setup.pin"]="حماية البرنامج برمز PIN (يمكنك ضبطه من الإعدادات ← الأمان)",
        ["setup.next"]="التالي",["setup.back"]="رجوع",["setup.finish"]="ابدأ المزامنة",
        ["first.title"]="جارٍ التجهيز…",
        ["first.sub"]="تتم مزامنة ملفاتك لأول مرة. يمكنك إغلاق هذه النافذة — يواصل RenroTix Drive العمل من شريط المهام.",
        ["first.done"]="افتح مجلدي",
        ["nav.home"]="الرئيسية",["nav.files"]="الملفات",["nav.activity"]="النشاط",["nav.trash"]="المحذوفات",["nav.settings"]="الإعدادات",
        ["state.idle"]="محدَّث",["state.syncing"]="جارٍ المزامنة…",["state.paused"]="متوقف مؤقتاً",
        ["state.offline"]="غير متصل — سنعيد المحاولة",["state.attention"]="يحتاج إلى انتباه",
        ["state.stopped"]="غير مُشغَّل",["state.blocked"]="محجوب من RenroTix",
        ["home.storage"]="التخزين",["home.used"]="{0} من {1} مستخدمة",["home.files"]="{0} ملف",
        ["home.more"]="احصل على مساحة أكبر",["home.open"]="افتح المجلد",["home.web"]="افتح على renrotix.com",
        ["home.pause"]="إيقاف المزامنة مؤقتاً",["home.resume"]="استئناف المزامنة",["home.syncnow"]="زامن الآن",
        ["home.recent"]="آخر النشاط",["home.lastsync"]="آخر مزامنة {0}",["home.never"]="لم تتم المزامنة بعد",
        ["home.expires"]="يتجدد {0}",["home.problems"]="{0} عناصر تحتاج إلى انتباه",
        ["home.conflicts"]="{0} تعارضات حُفظت كنسخ",
        ["files.title"]="الملفات",["files.empty"]="هذا المجلد فارغ",
        ["files.emptysub"]="أضف ملفات إلى مجلد RenroTix Drive وستظهر هنا.",
        ["files.open"]="فتح",["files.openweb"]="عرض على الموقع",["files.copylink"]="نسخ الرابط",
        ["files.share"]="مشاركة…",["files.versions"]="سجل النسخ",["files.delete"]="نقل إلى المحذوفات",
        ["files.refresh"]="تحديث",["files.up"]="أعلى",["files.modified"]="آخر تعديل",["files.size"]="الحجم",
        ["files.name"]="الاسم",
        ["activity.title"]="النشاط",["activity.empty"]="لا يوجد نشاط بعد",
        ["activity.uploaded"]="تم الرفع",["activity.downloaded"]="تم التنزيل",["activity.deleted"]="تم الحذف",
        ["activity.moved"]="تم النقل",["activity.conflict"]="تعارض",["activity.error"]="خطأ",
        ["activity.restored"]="تمت الاستعادة",
        ["trash.title"]="المحذوفات",["trash.sub"]="تبقى العناصر هنا {0} يوماً ثم تُحذف نهائياً.",
        ["trash.empty"]="سلة المحذوفات فارغة",["trash.restore"]="استعادة",["trash.purge"]="حذف نهائي",
        ["trash.purgeall"]="إفراغ السلة",["trash.confirm"]="حذف نهائي؟ لا يمكن التراجع عن ذلك.",
        ["trash.deleted"]="حُذف {0}",
        ["versions.title"]="سجل النسخ",["versions.sub"]="يُحتفظ بآخر {0} نسخ.",
        ["versions.restore"]="استعادة هذه النسخة",["versions.download"]="حفظ نسخة…",
        ["versions.empty"]="لا توجد نسخ سابقة",["versions.current"]="الحالية",
        ["share.title"]="مشاركة",["share.public"]="أي شخص لديه الرابط يمكنه العرض",
        ["share.off"]="مشاركة الرابط متوقفة",["share.copy"]="نسخ الرابط",["share.copied"]="تم نسخ الرابط",
        ["share.stop"]="إيقاف المشاركة",["share.create"]="إنشاء رابط",
        ["settings.title"]="الإعدادات",
        ["settings.account"]="الحساب",["settings.sync"]="المزامنة",["settings.bandwidth"]="سرعة النقل",
        ["settings.notifications"]="الإشعارات",["settings.security"]="الأمان",["settings.about"]="حول",
        ["acct.signedin"]="مسجّل الدخول باسم",["acct.device"]="هذا الجهاز",
        ["acct.manage"]="إدارة الباقة والفواتير على renrotix.com",
        ["acct.spaces"]="مساحات التخزين",
        ["acct.signout"]="تسجيل الخروج",
        ["acct.signout.title"]="تسجيل الخروج من RenroTix Drive؟",
        ["acct.signout.sub"]="تبقى الملفات الموجودة على هذا الجهاز في مجلدك. تتوقف المزامنة حتى تسجّل الدخول مجدداً.",
        ["acct.signout.keep"]="احتفظ بملفاتي وسجّل الخروج",
        ["acct.cancel"]="إلغاء",
        ["sync.folder"]="مجلد RenroTix Drive",["sync.move"]="نقل…",
        ["sync.selective"]="مزامنة انتقائية",["sync.selective.sub"]="أزل علامة المجلدات التي لا تحتاجها على هذا الجهاز. تبقى محفوظة في السحابة.",
        ["sync.spaces"]="مساحات التخزين على هذا الجهاز",["sync.save"]="تطبيق",["sync.saved"]="تم الحفظ",
        ["bw.upload"]="حد الرفع",["bw.download"]="حد التنزيل",
        ["bw.unlimited"]="بدون حد",["bw.kbps"]="KB/s",["bw.parallel"]="عمليات النقل المتوازية",
        ["notif.enable"]="إظهار الإشعارات",["notif.other"]="عند تغيّر الملفات من جهاز آخر",
        ["notif.link"]="عند فتح شخص رابطاً شاركته",
        ["notif.sub"]="لا تعرض الإشعارات محتوى الملفات أبداً — الأسماء فقط.",
        ["sec.title"]="قفل البرنامج",
        ["sec.sub"]="اطلب رمز PIN قبل فتح RenroTix Drive على هذا الجهاز. لا يُخزَّن الرمز نفسه — فقط بصمة محمية.",
        ["sec.enable"]="طلب رمز PIN لفتح البرنامج",
        ["sec.set"]="تعيين PIN",["sec.change"]="تغيير PIN",["sec.remove"]="إيقاف PIN",
        ["sec.onstart"]="القفل عند تشغيل البرنامج",["sec.idle"]="القفل بعد عدم النشاط",
        ["sec.idle.never"]="أبداً",["sec.idle.min"]="{0} دقيقة",
        ["sec.locknow"]="اقفل الآن",
        ["sec.new"]="رمز PIN جديد (4–12 رقماً)",["sec.confirm"]="تأكيد الرمز",["sec.current"]="الرمز الحالي",
        ["sec.mismatch"]="الرمزان غير متطابقين.",["sec.invalid"]="استخدم من 4 إلى 12 رقماً.",
        ["sec.wrong"]="رمز غير صحيح.",["sec.locked"]="محاولات كثيرة. حاول مجدداً بعد {0}.",
        ["sec.done"]="تم حفظ الرمز.",["sec.removed"]="تم إيقاف الرمز.",
        ["sec.devices"]="تُدار الأجهزة المسجّلة من renrotix.com",
        ["lock.title"]="RenroTix Drive مقفل",
        ["lock.sub"]="أدخل رمز PIN للمتابعة. تستمر المزامنة في الخلفية.",
        ["lock.unlock"]="فتح",
        ["lock.forgot"]="نسيت الرمز؟ سجّل الخروج ثم ادخل مجدداً من renrotix.com.",
        ["lock.quit"]="إنهاء",
        ["about.version"]="الإصدار {0}",["about.copyright"]="© RenroTix. جميع الحقوق محفوظة.",
        ["about.privacy"]="الخصوصية",["about.terms"]="الشروط",["about.support"]="الدعم",
        ["about.update"]="يتوفر تحديث: {0}",["about.uptodate"]="لديك أحدث إصدار.",
        ["about.check"]="التحقق من التحديثات",["about.logs"]="افتح مجلد السجلات",
        ["about.lang"]="اللغة",["about.theme"]="المظهر",
        ["theme.system"]="النظام",["theme.light"]="فاتح",["theme.dark"]="داكن",
        ["tray.open"]="افتح RenroTix Drive",["tray.folder"]="افتح المجلد",["tray.web"]="افتح renrotix.com",
        ["tray.pause"]="إيقاف المزامنة مؤقتاً",["tray.resume"]="استئناف المزامنة",["tray.settings"]="الإعدادات",
        ["tray.lock"]="قفل",["tray.quit"]="إنهاء RenroTix Drive",
        ["tray.quit.confirm"]="إنهاء RenroTix Drive؟ ستتوقف مزامنة الملفات حتى تفتحه مجدداً.",
        ["blocked.title"]="RenroTix Drive غير متاح",
        ["blocked.update"]="التحديث مطلوب",
        ["blocked.update.sub"]="هذا الإصدار ({0}) لم يعد مدعوماً. ثبّت أحدث إصدار لمواصلة المزامنة.",
        ["blocked.download"]="تنزيل التحديث",["blocked.retry"]="إعادة المحاولة",["blocked.quit"]="إنهاء",
        ["err.offline"]="لا يمكن الوصول إلى renrotix.com. تحقق من اتصالك.",
        ["err.generic"]="حدث خطأ: {0}",
        ["quota.full"]="مساحة التخزين ممتلئة",
        ["quota.full.sub"]="لا يمكن رفع ملفات جديدة حتى تحرّر مساحة أو تحصل على مساحة أكبر من renrotix.com.",
        ["quota.near"]="المساحة شبه ممتلئة",
        ["ok"]="موافق",["cancel"]="إلغاء",["close"]="إغلاق",["yes"]="نعم",["no"]="لا",["copy"]="نسخ",
        ["just.now"]="الآن",["min.ago"]="قبل {0} دقيقة",["hours.ago"]="قبل {0} ساعة",
        ["toast.done"]="تمت مزامنة {0} ملفات",["toast.conflict"]="تعارض حُفظ كنسخة: {0}",
        ["toast.error"]="تعذّرت مزامنة {0}",["toast.other"]="تغيّر {0} من جهاز آخر",
        ["explorer.copylink"]="نسخ رابط RenroTix",["explorer.web"]="عرض على renrotix.com",
        ["explorer.versions"]="سجل النسخ",["explorer.notsynced"]="هذا الملف ليس داخل مجلد RenroTix Drive.",
    };
}
