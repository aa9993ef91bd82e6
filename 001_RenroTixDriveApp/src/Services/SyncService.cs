/*
 * Keeps one sync engine and local index per selected cloud space, keyed by space id, and folds
 * their states, counts and errors into single values for callers. Apply is the entry point. It
 * stops engines for spaces no longer selected, lays out their folders on disk, then either updates
 * a matching engine in place or builds a new one wired to this class's events. Pause, resume,
 * sync, mass-delete and conflict commands go to every engine under one lock. Pause state is saved
 * in settings, and a one-shot timer ends timed pauses.
 */
using System.IO;
using RenroTix.Drive.Core;
using RenroTix.Drive.Core.Api;
using RenroTix.Drive.Core.Sync;

namespace RenroTix.Drive.App.Services;

/// <summary>
/// Owns one sync engine per selected cloud space.
/// </summary>
public sealed class SyncService : IDisposable
{
    private readonly AppServices _s;
    /// <summary>
    /// Every read and write of this map in the class happens while holding _lock; StopOne relies on
    /// its callers holding it.
    /// </summary>
    private readonly Dictionary<int, (SyncEngine engine, LocalIndex index, SpaceInfo space)> _engines = new();
    private readonly object _lock = new();
    /// <summary>
    /// Uploads, downloads and moves finished since the last summary toast, changed through
    /// Interlocked because engines report from their own threads.
    /// </summary>
    private int _doneSinceToast;
    private System.Threading.Timer? _toastTimer;
    /// <summary>
    /// One-shot timer that calls ResumeAll when a timed pause ends; ArmResume and ResumeAll dispose
    /// and replace it.
    /// </summary>
    private System.Threading.Timer? _resumeTimer;

    public SyncService(AppServices s) => _s = s;

    public event Action? Changed;
    public event Action<SyncActivity, SpaceInfo>? Activity;
    public event Action<ApiException>? Blocked;

    public bool IsRunning { get { lock (_lock) return _engines.Count > 0; } }
    public bool IsPaused { get; private set; }

    public IReadOnlyList<SpaceInfo> Spaces
    {
        get { lock (_lock) return _engines.Values.Select(v => v.space).ToList(); }
    }

    public SyncState State
    {
        get
        {
            lock (_lock)
            {
                if (_engines.Count == 0) return SyncState.Idle;
                // Paused overrides every engine state, but only once at least one engine exists.
                if (IsPaused) return SyncState.Paused;
                var states = _engines.Values.Select(v => v.engine.State).ToList();
                // Priority is Error, then Syncing, then NeedsAttention, then Offline, so one
                // engine in Error and another Syncing report Error.
                if (states.Contains(SyncState.Error)) return SyncState.Error;
                if (states.Contains(SyncState.Syncing)) return SyncState.Syncing;
                if (states.Contains(SyncState.NeedsAttention)) return SyncState.NeedsAttention;
                if (states.Contains(SyncState.Offline)) return SyncState.Offline;
                return SyncState.Idle;
            }
        }
    }

    public SyncProgress CurrentProgress
    {
        // Reports the first engine that has a file in flight, or the type's default when none has.
        get { lock (_lock) return _engines.Values.Select(v => v.engine.Progress)
            .FirstOrDefault(p => p.CurrentFile != null); }
    }

    public int QueueLength { get { lock (_lock) return _engines.Values.Sum(v => v.engine.Progress.QueueLength); } }

    public int ErrorCount
    {
        get
        {
            // Keys starting with "__" are markers such as "__blocked", read by BlockedMessage, and
            // are not counted as file errors.
            lock (_lock)
                return _engines.Values.Sum(v => v.engine.Errors.Count(k => !k.Key.StartsWith("__")));
        }
    }

    public int Conflicts
    {
        get { lock (_lock) return _engines.Values.Sum(v => v.engine.PendingConflicts); }
    }

    public DateTimeOffset? LastSyncedAt
    {
        get
        {
            // Newest timestamp across engines, or null when no engine has synced yet.
            lock (_lock)
                return _engines.Values.Select(v => v.engine.LastSyncedAt)
                    .Where(d => d.HasValue).OrderByDescending(d => d).FirstOrDefault();
        }
    }

    public string? BlockedMessage
    {
        get
        {
            lock (_lock)
                return _engines.Values
                    .Select(v => v.engine.Errors.TryGetValue("__blocked", out var m) ? m : null)
                    .FirstOrDefault(m => m != null);
        }
    }

    public IReadOnlyDictionary<string, string> Errors
    {
        get
        {
            lock (_lock)
                return _engines.Values.SelectMany(v => v.engine.Errors
                    .Where(k => !k.Key.StartsWith("__")).Select(k => (v.space, k)))
                    .ToDictionary(x => x.space.Label + "/" + x.k.Key, x => x.k.Value);
        }
    }

    private string Root
    {
        get
        {
            var r = _s.Settings.RootFolder;
            // A null or empty setting falls back to the default root.
            return string.IsNullOrEmpty(r) ? DriveSettings.DefaultRootFolder : r;
        }
    }

    /// <summary>Where the account's spaces currently live.</summary>
    public string FolderFor(SpaceInfo space)
    {
        // A recorded folder always wins; otherwise the space gets a subfolder of the root named
        // after its label.
        if (_s.Settings.SpaceFolders.TryGetValue(space.Id, out var f)) return f;
        // Until something is chosen, the first space lives in the root.
        return _s.Settings.SpaceFolders.Count == 0 ? Root
            : Path.Combine(Root, SpaceLayout.SafeName(space.Label));
    }

    /// <summary>Tell the user when a space's folder could not be moved.</summary>
    public event Action<string>? LayoutProblem;

    /// <summary>
    ///     Put every selected space in its folder, moving data on disk as the
    ///     names change.
    ///
    ///     A space whose folder could not be moved is left out of sync this
    ///     time rather than reporting an empty cloud for it.
    /// </summary>
    private List<SpaceInfo> PrepareFolders(List<SpaceInfo> wanted)
    {
        // Snapshot taken before the loop below writes new folders into settings, so brandNew
        // compares against the old layout.
        var before = new Dictionary<int, string>(_s.Settings.SpaceFolders);
        // The callback tells the planner whether a space already has an index database, using the
        // same path that Apply opens.
        var plan = SpaceLayout.Plan(Root,
            wanted.Select(w => new SpaceRef(w.Id, w.DisplayName)).ToList(),
            before,
            id => File.Exists(Path.Combine(_s.DataDirectory, "index", $"space-{id}.db")));

        // Spaces with neither a folder nor an index yet.
        var brandNew = plan.Folders.Keys
            .Where(k => !before.ContainsKey(k)
                        && !File.Exists(Path.Combine(_s.DataDirectory, "index", $"space-{k}.db")))
            .ToList();

        // Ids of spaces left out of this run; their folders are neither saved nor synced.
        var failed = new HashSet<int>();
        foreach (var move in plan.Moves)
        {
            // The engine and index are disposed before their folder moves; Apply creates a new
            // engine for the space afterwards.
            StopOne(move.SpaceId);
            try
            {
                // The move receives every other space's planned folder; when the source is gone,
                // only an empty target is created.
                if (Directory.Exists(move.From))
                    SpaceLayout.MoveRootContents(move.From, move.To,
                        plan.Folders.Where(kv => kv.Key != move.SpaceId).Select(kv => kv.Value));
                else
                    Directory.CreateDirectory(move.To);
                _s.Log.Write($"[{move.SpaceId}] folder moved: {move.From} -> {move.To}");
            }
            catch (Exception ex)
            {
                _s.Log.Write($"[{move.SpaceId}] folder move failed: {ex.Message}");
                // Out of sync this time rather than with an empty cloud.
                plan.Folders[move.SpaceId] = move.From;
                failed.Add(move.SpaceId);
                // Every brand-new space is also held back, so its folder is not saved and is
                // planned again on the next Apply.
                failed.UnionWith(brandNew);
                LayoutProblem?.Invoke(ex.Message);
            }
        }

        foreach (var kv in plan.Folders)
        {
            // Only folders of spaces that succeeded are saved, so failed ones keep their previous
            // entry.
            if (!failed.Contains(kv.Key)) _s.Settings.SpaceFolders[kv.Key] = kv.Value;
        }
        _s.Settings.Save();
        // The result drives engine creation in Apply, so failed spaces get no engine this time.
        return wanted.Where(w => !failed.Contains(w.Id)).ToList();
    }

    public SyncEngine? EngineFor(int spaceId)
    {
        lock (_lock) return _engines.TryGetValue(spaceId, out var e) ? e.engine : null;
    }

    public LocalIndex? IndexFor(int spaceId)
    {
        lock (_lock) return _engines.TryGetValue(spaceId, out var e) ? e.index : null;
    }

    /// <summary>
    /// The whole update runs under _lock; with startEngines false, new engines are built but not
    /// started.
    /// </summary>
    public void Apply(SpacesResult spaces, bool startEngines = true)
    {
        lock (_lock)
        {
            var wanted = spaces.Spaces.Where(sp => _s.Settings.SelectedSpaces.Contains(sp.Id)).ToList();

            // The keys are copied first because StopOne removes entries while the loop runs.
            foreach (var id in _engines.Keys.Where(id => wanted.All(w => w.Id != id)).ToList())
                StopOne(id);

            // Engines for the remaining spaces may be stopped inside PrepareFolders, so the reuse
            // check below can find nothing and build afresh.
            wanted = PrepareFolders(wanted);

            foreach (var sp in wanted)
            {
                var root = FolderFor(sp);
                // An engine is reused only when its root is unchanged; a moved folder always gets
                // a new engine.
                if (_engines.TryGetValue(sp.Id, out var existing) && existing.engine.Root == root)
                {
                    // The engine moved its cursor past an excluded folder's changes, so a folder
                    // ticked again is only downloaded when the whole space is read again.
                    bool ticked = existing.engine.Options.ExcludedFolders.Except(Excluded(sp.Id), StringComparer.OrdinalIgnoreCase).Any();
                    existing.engine.Options.ExcludedFolders.Clear();
                    foreach (var f in Excluded(sp.Id)) existing.engine.Options.ExcludedFolders.Add(f);
                    // The restore is started without awaiting, so Apply does not wait for
                    // downloads.
                    if (ticked) _ = existing.engine.RestoreMissingAsync();
                    // Multiplying by 1024L keeps the result in long, so 500 becomes 512000 bytes
                    // per second.
                    existing.engine.Options.UploadBytesPerSecond = _s.Settings.UploadKbps * 1024L;
                    existing.engine.Options.DownloadBytesPerSecond = _s.Settings.DownloadKbps * 1024L;
                    // Clamped to 1 through 8, so a setting of 0 gives 1 and 20 gives 8.
                    existing.engine.Options.ParallelTransfers = Math.Clamp(_s.Settings.ParallelTransfers, 1, 8);
                    existing.engine.Options.Access = sp.Access;
                    existing.engine.RequestSync();
                    // The tuple is replaced so the stored SpaceInfo reflects the latest label and
                    // access.
                    _engines[sp.Id] = (existing.engine, existing.index, sp);
                    continue;
                }

                // existing is the default tuple when the id was absent, so this only stops an
                // engine whose root changed.
                if (existing.engine != null) StopOne(sp.Id);

                Directory.CreateDirectory(root);
                var index = new LocalIndex(Path.Combine(_s.DataDirectory, "index", $"space-{sp.Id}.db"));
                var options = new SyncOptions
                {
                    UploadBytesPerSecond = _s.Settings.UploadKbps * 1024L,
                    DownloadBytesPerSecond = _s.Settings.DownloadKbps * 1024L,
                    ParallelTransfers = Math.Clamp(_s.Settings.ParallelTransfers, 1, 8),
                    Access = sp.Access,
                };
                foreach (var f in Excluded(sp.Id)) options.ExcludedFolders.Add(f);

                var engine = new SyncEngine(_s.Api, sp.Id, root, index, options,
                    line => _s.Log.Write($"[{sp.Id}] {line}"));
                engine.StateChanged += (_, _) => Changed?.Invoke();
                engine.ProgressChanged += (_, _) => Changed?.Invoke();
                engine.Activity += (_, a) => OnActivity(a, sp);
                engine.Blocked += (_, ex) => Blocked?.Invoke(ex);
                _engines[sp.Id] = (engine, index, sp);

                if (startEngines)
                {
                    // An engine built while paused is started and then paused at once, so
                    // ResumeAll can resume it like the others.
                    if (!IsPaused) engine.Start();
                    else
                    {
                        // Started, then held until resumed.
                        engine.Start();
                        engine.Pause();
                    }
                }
            }
        }
        // Raised outside the lock so handlers that read this service's properties do not run while
        // it is held.
        Changed?.Invoke();
    }

    private IEnumerable<string> Excluded(int spaceId)
        => _s.Settings.ExcludedFolders.TryGetValue(spaceId, out var f) ? (IEnumerable<string>)f : Array.Empty<string>();

    /// <summary>
    /// Callers must hold _lock; an unknown id does nothing.
    /// </summary>
    private void StopOne(int id)
    {
        if (!_engines.Remove(id, out var e)) return;
        e.engine.Dispose();
        e.index.Dispose();
    }

    public void StopAll()
    {
        lock (_lock) foreach (var id in _engines.Keys.ToList()) StopOne(id);
        Changed?.Invoke();
    }

    /// <summary>When a timed pause ends, null while paused indefinitely.</summary>
    public DateTime? ResumesAt
        => IsPaused && _s.Settings.PausedUntil is { } u && u != DateTime.MaxValue
            ? u.ToLocalTime() : null;

    public void PauseAll() => PauseFor(null);

    public void PauseFor(TimeSpan? duration)
    {
        // Set before the engines are paused so an engine that Apply creates afterwards also starts
        // paused.
        IsPaused = true;
        lock (_lock) foreach (var (engine, _, _) in _engines.Values) engine.Pause();

        // A null duration stores DateTime.MaxValue; two hours stores the current UTC time plus two
        // hours.
        _s.Settings.PausedUntil = duration.HasValue ? DateTime.UtcNow + duration : DateTime.MaxValue;
        _s.Settings.Save();
        ArmResume();

        Changed?.Invoke();
    }

    public void ResumeAll()
    {
        IsPaused = false;
        lock (_lock) foreach (var (engine, _, _) in _engines.Values) engine.Resume();

        // Also runs as the timer callback; clearing the timer stops a leftover timed resume from
        // firing after a manual one.
        _resumeTimer?.Dispose();
        _resumeTimer = null;
        // Settings are saved only when there was a pause deadline to clear.
        if (_s.Settings.PausedUntil != null)
        {
            _s.Settings.PausedUntil = null;
            _s.Settings.Save();
        }
        Changed?.Invoke();
    }

    /// <summary>
    ///     Re-enter a pause left over from a previous run. Resuming on every
    ///     start would silently defeat a two-hour pause the user asked for.
    /// </summary>
    public void RestorePause()
    {
        if (_s.Settings.PausedUntil is not { } until) return;
        // A timed pause that already ended is cleared without pausing anything.
        if (until != DateTime.MaxValue && until <= DateTime.UtcNow)
        {
            _s.Settings.PausedUntil = null;
            _s.Settings.Save();
            return;
        }

        IsPaused = true;
        // Only engines already present are paused here; engines Apply adds later check IsPaused
        // themselves.
        lock (_lock) foreach (var (engine, _, _) in _engines.Values) engine.Pause();
        ArmResume();
        Changed?.Invoke();
    }

    private void ArmResume()
    {
        _resumeTimer?.Dispose();
        _resumeTimer = null;
        // No timer for an indefinite pause or when no pause is stored.
        if (_s.Settings.PausedUntil is not { } until || until == DateTime.MaxValue) return;

        var delay = until - DateTime.UtcNow;
        // A deadline already passed fires the resume immediately.
        if (delay < TimeSpan.Zero) delay = TimeSpan.Zero;
        // A one-shot timer: the infinite period stops it from repeating.
        _resumeTimer = new System.Threading.Timer(_ => ResumeAll(), null, delay,
            System.Threading.Timeout.InfiniteTimeSpan);
    }

    public void SyncNow()
    {
        lock (_lock) foreach (var (engine, _, _) in _engines.Values) engine.RequestSync();
    }

    public int PendingMassDelete
    {
        get { lock (_lock) return _engines.Values.Sum(v => v.engine.PendingMassDelete); }
    }

    public async Task RestoreMissingAsync()
    {
        var pending = new List<SyncEngine>();
        // Engines are copied under the lock and awaited outside it, since a lock cannot span an
        // await; restores run one after another.
        lock (_lock)
            pending = _engines.Values.Where(v => v.engine.PendingMassDelete > 0)
                .Select(v => v.engine).ToList();
        foreach (var e in pending) await e.RestoreMissingAsync();
        Changed?.Invoke();
    }

    public void ConfirmMassDelete()
    {
        lock (_lock) foreach (var (engine, _, _) in _engines.Values)
            if (engine.PendingMassDelete > 0) engine.ConfirmMassDelete();
        Changed?.Invoke();
    }

    public async Task KeepLocalAsync(SpaceInfo space, string relativePath, CancellationToken ct = default)
    {
        // A space without a running engine raises an IOException carrying that message.
        var engine = EngineFor(space.Id)
                     ?? throw new IOException("Select this cloud space in Sync & folders first.");
        await engine.KeepLocalAsync(relativePath, ct);
        Changed?.Invoke();
    }

    public void MarkConflictsReviewed()
    {
        lock (_lock) foreach (var (engine, _, _) in _engines.Values) engine.MarkConflictsReviewed();
        Changed?.Invoke();
    }

    /// <summary>Recent activity across all spaces, newest first.</summary>
    public List<(DateTimeOffset at, string kind, string path, string? detail, SpaceInfo space)> RecentActivity(int limit = 100)
    {
        // Each index returns up to limit entries; three spaces with limit 100 give up to 300
        // entries, sorted and cut to 100.
        lock (_lock)
            return _engines.Values
                .SelectMany(v => v.index.RecentActivity(limit)
                    .Select(a => (a.at, a.kind, a.path, a.detail, space: v.space)))
                .OrderByDescending(a => a.at).Take(limit).ToList();
    }

    /// <summary>
    ///     Find the cloud space a path belongs to and the path inside it, for the
    ///     Recent activity view. Null when the path is outside every sync folder.
    /// </summary>
    public (SpaceInfo space, string remote)? Locate(string localPath)
    {
        lock (_lock)
        {
            foreach (var (engine, _, space) in _engines.Values)
            {
                // The trailing separator stops root C:\Drive from matching C:\Drive2\file; the
                // first matching engine wins.
                var root = engine.Root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (localPath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    return (space, engine.ToRelative(localPath));
            }
        }
        return null;
    }

    private void OnActivity(SyncActivity a, SpaceInfo space)
    {
        Activity?.Invoke(a, space);

        // Only these three kinds count toward the summary toast.
        if (a.Kind is "uploaded" or "downloaded" or "moved") Interlocked.Increment(ref _doneSinceToast);

        // Changes arriving from elsewhere, when the user wants to hear of them.
        if (a.Kind == "downloaded" && _s.Settings.NotifyOtherDevices)
            _s.Notifier.Info(L.F("toast.other", Path.GetFileName(a.Path)));

        // One toast per conflict or error.
        if (a.Kind == "conflict") _s.Notifier.Warn(L.F("toast.conflict", Path.GetFileName(a.Path)));
        if (a.Kind == "error") _s.Notifier.Warn(L.F("toast.error", Path.GetFileName(a.Path)));

        // After a quiet spell, summarise the batch of changes that just finished.
        // Engines report on their own threads, so only one of them may create the timer.
        lock (_lock) _toastTimer ??= new System.Threading.Timer(_ =>
        {
            // The count is reset even when the summary is skipped, so work finished while still
            // syncing is not reported later.
            var done = Interlocked.Exchange(ref _doneSinceToast, 0);
            if (done > 0 && State == SyncState.Idle)
                _s.Notifier.Info(L.F("toast.done", done));
        }, null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        // Each activity pushes the summary back to eight seconds after the latest one, so a burst
        // gives one toast.
        _toastTimer.Change(TimeSpan.FromSeconds(8), System.Threading.Timeout.InfiniteTimeSpan);
    }

    public void Dispose()
    {
        // Engines and indexes are disposed first, then both timers.
        StopAll();
        _toastTimer?.Dispose();
        _resumeTimer?.Dispose();
    }
}
