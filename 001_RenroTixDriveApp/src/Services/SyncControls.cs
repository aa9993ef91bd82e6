using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using RenroTix.Drive.App.Controls;

namespace RenroTix.Drive.App.Services;

/// <summary>
/// Drive's headline control. The sync engine can be running, stopped, or
/// paused — which two of those are actions depends on the current state, so
/// that decision lives here once. Every place that offers it asks this, so
/// they never disagree about what the button will do right now.
///
///   Running  → Pause
///   Paused   → Resume
///   Stopped  → Start   (starts the drive and syncs)
/// </summary>
public static class SyncControls
{
    public enum Mode { Start, Pause, Resume }

    /// <summary>The mode the next click will act on — always derived, never stored.</summary>
    public static Mode Current
    {
        get
        {
            var sync = App.S.Sync;
            // Paused is checked before running, so a paused engine offers Resume even if it also
            // reports running.
            if (sync.IsPaused) return Mode.Resume;
            return sync.IsRunning ? Mode.Pause : Mode.Start;
        }
    }

    public static string Label(Mode m) => m switch
    {
        Mode.Start  => Ui.T("Start syncing", "بدء المزامنة"),
        Mode.Resume => Ui.T("Resume syncing", "استئناف"),
        _           => Ui.T("Pause syncing", "إيقاف مؤقت"),
    };

    /// <summary>A reminder under the button, so a *paused* drive is never silent. Empty when not paused.</summary>
    public static string PauseNote()
    {
        var sync = App.S.Sync;
        if (!sync.IsPaused) return "";
        // Today's resume time shows only the short time ("t"); another day gets the general date
        // and time ("g").
        return sync.ResumesAt is { } at
            ? Ui.T("Resumes at " + at.ToString(at.Date == DateTime.Today ? "t" : "g"),
                   "تُستأنف عند " + at.ToString(at.Date == DateTime.Today ? "t" : "g"))
            : Ui.T("Paused until you resume", "متوقفة حتى تستأنفها");
    }

    /// <summary>
    /// The durations on offer when pausing, or null for "until I resume".
    /// Shared by the click menu and the tray menu so the choices can't drift apart.
    /// </summary>
    public static IEnumerable<(string Label, TimeSpan? For)> PauseChoices()
    {
        // Measured to 08:00 tomorrow from now; at 22:00 that gives a 10-hour pause.
        var tomorrow = DateTime.Today.AddDays(1).AddHours(8) - DateTime.Now;
        // Each call rebuilds the list, so the "tomorrow" span is fresh whenever a menu is opened.
        yield return (Ui.T("Pause for 1 hour", "إيقاف مؤقت لمدة ساعة"), TimeSpan.FromHours(1));
        yield return (Ui.T("Pause for 8 hours", "إيقاف مؤقت لمدة 8 ساعات"), TimeSpan.FromHours(8));
        yield return (Ui.T("Pause until tomorrow morning", "إيقاف مؤقت حتى صباح الغد"), tomorrow);
        yield return (Ui.T("Pause until I resume", "إيقاف مؤقت حتى أستأنفها"), null);
    }

    /// <summary>
    /// Does it, or asks for it — whichever the click means.
    ///   Running  → a menu of how long to pause for
    ///   Paused   → resume, and away it syncs
    ///   Stopped  → start the drive, and away it syncs
    /// </summary>
    public static void Click(FrameworkElement anchor, Action? after = null)
    {
        // The mode is read once at click time; the menu items below act later without checking it
        // again.
        switch (Current)
        {
            case Mode.Start:
                // Fire-and-forget: after runs at once, before the start has finished.
                _ = StartAsync();
                after?.Invoke();
                break;
            case Mode.Resume:
                App.S.Sync.ResumeAll();
                // Resuming alone would wait for the next scheduled pass; SyncNow makes the drive
                // sync straight away.
                App.S.Sync.SyncNow();
                after?.Invoke();
                break;
            default:
                var menu = new ContextMenu
                {
                    FlowDirection = L.Flow, PlacementTarget = anchor,
                    Placement = PlacementMode.Bottom,
                };
                foreach (var (label, span) in PauseChoices())
                {
                    var item = new MenuItem
                    {
                        Header = label,
                        Icon = Ui.Icon(span == null ? "pause" : "clock", "TextSecondary", 16),
                    };
                    // A null span means pause until the user resumes.
                    item.Click += (_, _) => { App.S.Sync.PauseFor(span); after?.Invoke(); };
                    menu.Items.Add(item);
                }
                // Opening here is what shows the menu; the pause happens only when an item is
                // chosen.
                menu.IsOpen = true;
                break;
        }
    }

    public static string Icon(Mode m) => m switch
    {
        Mode.Pause => "pause",
        _ => "play",
    };

    /// <summary>Starts the drive and syncs; with nothing chosen to sync, opens the sync settings instead.</summary>
    public static async Task StartAsync()
    {
        // With no spaces selected there is nothing to sync, so the user is sent to the sync
        // settings instead of starting an empty drive.
        if (App.S.Settings.SelectedSpaces.Count == 0)
        {
            App.Instance.ShowMain();
            App.Instance.ShowSettingsPage("sync");
            return;
        }
        // A stale pause is cleared first, so starting always leaves the drive syncing.
        if (App.S.Sync.IsPaused) App.S.Sync.ResumeAll();
        await App.Instance.StartSyncAsync();
        App.S.Sync.SyncNow();
    }

    /// <summary>The tray's entry — a menu item, since the tray's principal affordance is a menu.</summary>
    public static MenuItem TrayItem()
    {
        // The mode is captured when the menu is built, so a later state change leaves the item
        // acting on the old mode until it is rebuilt.
        var mode = Current;
        var item = new MenuItem { Header = Label(mode) };
        if (mode == Mode.Pause)
        {
            foreach (var (label, span) in PauseChoices())
            {
                var sub = new MenuItem { Header = label };
                sub.Click += (_, _) => App.S.Sync.PauseFor(span);
                item.Items.Add(sub);
            }
        }
        else
        {
            item.Click += (_, _) =>
            {
                if (mode == Mode.Resume) { App.S.Sync.ResumeAll(); App.S.Sync.SyncNow(); }
                else _ = StartAsync();
            };
        }
        return item;
    }

    /// <summary>Styles a Button as the control, with its current icon, label and reminder.</summary>
    public static void Render(Button b, bool primary = false)
    {
        var mode = Current;
        // Pause never takes the primary look, so the highlighted button always means start or
        // resume.
        b.Content = Ui.ButtonContent(Icon(mode), Label(mode),
            primary && mode != Mode.Pause ? "OnPrimary" : "Text", false);
        b.Style = (Style)Application.Current.FindResource(
            primary && mode != Mode.Pause ? "BtnPrimary" : "BtnBase");
        var note = PauseNote();
        b.ToolTip = note.Length > 0 ? note : null;
    }
}
