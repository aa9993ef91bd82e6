using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using RenroTix.Drive.Core.Api;

namespace RenroTix.Drive.Core.Sync;

public sealed class SyncOptions
{
    public HashSet<string> ExcludedFolders { get; } = new(StringComparer.OrdinalIgnoreCase);
    public int ParallelTransfers { get; set; } = 4;
    /// <summary>
    /// Zero, the default, applies no upload limit if the transfer code treats zero as unthrottled.
    /// </summary>
    public long UploadBytesPerSecond { get; set; }
    public long DownloadBytesPerSecond { get; set; }
    public TimeSpan RemotePollInterval { get; set; } = TimeSpan.FromSeconds(30);
    public TimeSpan LocalDebounce { get; set; } = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Compared against the number of deletes in one pass; the default is 25.
    /// </summary>
    public int MassDeleteThreshold { get; set; } = 25;
    public Api.SpaceAccess? Access { get; set; }
}

public sealed class SyncProgress
{
    public int QueueLength { get; init; }
    public string? CurrentFile { get; init; }
    public long Done { get; init; }
    public long Total { get; init; }
    public bool Uploading { get; init; }
}

public sealed class SyncActivity
{
    /// <summary>
    /// Set to local time when the entry is created, unless a value is given.
    /// </summary>
    public DateTimeOffset At { get; init; } = DateTimeOffset.Now;
    public string Kind { get; init; } = "";
    public string Path { get; init; } = "";
    public string? Detail { get; init; }
}

/// <summary>Bidirectional sync with conflict copies, never a silent overwrite.</summary>
public sealed class SyncEngine : IDisposable
{
    private const string PartSuffix = ".hgpart";

    private readonly DriveApiClient _api;
    private readonly LocalIndex _index;
    private readonly Action<string> _log;
    private readonly SemaphoreSlim _gate = new(1, 1);

    private FileSystemWatcher? _watcher;
    private CancellationTokenSource? _loopCts;
    private volatile bool _paused;
    private SyncState _state = SyncState.Idle;

    public int SpaceId { get; }
    public string Root { get; }
    public SyncOptions Options { get; }

    public SyncState State
    {
        get => _state;
        private set
        {
            if (_state == value) return;
            _state = value;
            StateChanged?.Invoke(this, value);
        }
    }

    /// <summary>Path → last error.</summary>
    public IReadOnlyDictionary<string, string> Errors => _errors;

    // ---------------------------------------------------------------
    // In a team space the member's role decides what this PC may send:
    // changes it does not allow are noted, not sent, and what the role
    // never lets them see is left alone.
    // ---------------------------------------------------------------
    private const string ReadOnlyText = "Not sent: your role in this team space does not allow this change.";

    /// <summary>Null for a full workspace or a capability the server did not report.</summary>
    private SpaceAccess? Team
    {
        get
        {
            var a = Options.Access;
            // A full workspace acts as if no team rules existed, so every team check is skipped.
            return a is null || a.Full ? null : a;
        }
    }

    private static string ParentOf(string rel) =>
        rel.Contains('/') ? rel[..rel.LastIndexOf('/')] : "";

    /// <summary>Outside what this member may see, and not on the way to anything they may.</summary>
    private bool Hidden(string rel)
    {
        var a = Team;
        // A path with no access is still shown if it lies on the way to something the member may
        // see.
        return a is not null && a.PermAt(rel) == SpaceAccess.None && !a.IsAncestor(rel);
    }

    private readonly ConcurrentDictionary<string, string> _errors = new();
    private readonly HashSet<string> _readOnlyNoted = new(StringComparer.Ordinal);

    /// <summary>Tell them once, not on every polling pass.</summary>
    private void NoteReadOnly(string rel, string why)
    {
        _errors[rel] = why;
        // The error entry is refreshed every pass, but the log line is written only the first time
        // for each path.
        lock (_readOnlyNoted) if (!_readOnlyNoted.Add(rel)) return;
        Log("error", rel, why);
    }

    public SyncProgress Progress { get; private set; } = new();
    public DateTimeOffset? LastSyncedAt { get; private set; }
    public int PendingConflicts { get; private set; }
    public int PendingMassDelete { get; private set; }
    private volatile bool _allowMassDeleteOnce;

    public event EventHandler<SyncState>? StateChanged;
    public event EventHandler<SyncProgress>? ProgressChanged;
    public event EventHandler<SyncActivity>? Activity;

    /// <summary>Raised when this device's sign-in is no longer good, or the server blocks the space (e.g. it is full).</summary>
    public event EventHandler<ApiException>? Blocked;

    private DateTime _lastLocalEvent = DateTime.MinValue;
    private volatile bool _localDirty = true;

    public SyncEngine(DriveApiClient api, int spaceId, string rootFolder, LocalIndex index,
        SyncOptions? options = null, Action<string>? log = null)
    {
        _api = api;
        SpaceId = spaceId;
        Root = Path.GetFullPath(rootFolder);
        _index = index;
        Options = options ?? new SyncOptions();
        _log = log ?? (_ => { });
        Directory.CreateDirectory(Root);
    }

    // ------------------------------------------------------------------
    // Paths
    // ------------------------------------------------------------------

    public string ToLocal(string rel)
    {
        if (rel == "") return Root;
        var combined = Path.Combine(Root, rel.Replace('/', Path.DirectorySeparatorChar));
        var full = Path.GetFullPath(combined);
        var rootWithSep = Root.EndsWith(Path.DirectorySeparatorChar) ? Root : Root + Path.DirectorySeparatorChar;
        // The comparison uses a trailing separator so a sibling folder whose name starts with the
        // root name is not taken as inside; Root itself is reached only through the empty path.
        if (!full.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase))
            throw new IOException($"Path is outside the sync folder: {rel}");
        return combined;
    }

    public string ToRelative(string local)
    {
        var full = Path.GetFullPath(local);
        // Paths outside the root map to "", which callers treat as the root and skip.
        if (!full.StartsWith(Root, StringComparison.OrdinalIgnoreCase)) return "";
        return full[Root.Length..].TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .Replace(Path.DirectorySeparatorChar, '/');
    }

    /// <summary>System and app clutter dropped into folders. Never upload them.</summary>
    private static readonly string[] IgnoredNames = { "desktop.ini", "thumbs.db", ".ds_store" };

    public bool IsIgnored(string rel)
    {
        if (rel == "") return false;
        foreach (var seg in rel.Split('/'))
        {
            // Any matching segment ignores the whole path, so everything under an ignored folder
            // is skipped as well.
            if (seg.StartsWith(".hg-", StringComparison.Ordinal)) return true;
            if (seg.StartsWith("~$", StringComparison.Ordinal)) return true;
            if (seg.EndsWith(PartSuffix, StringComparison.Ordinal)) return true;
            if (seg.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) return true;
            if (seg.EndsWith(".crdownload", StringComparison.OrdinalIgnoreCase)) return true;
            if (Array.IndexOf(IgnoredNames, seg.ToLowerInvariant()) >= 0) return true;
        }
        foreach (var f in Options.ExcludedFolders)
            if (rel.Equals(f, StringComparison.OrdinalIgnoreCase) ||
                rel.StartsWith(f.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    private static string HashFile(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete, 1 << 20);
        return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
    }

    // ------------------------------------------------------------------
    // Lifecycle
    // ------------------------------------------------------------------

    public void Start()
    {
        // A second Start while running does nothing.
        if (_loopCts is not null) return;
        _loopCts = new CancellationTokenSource();
        StartWatcher();
        _ = Task.Run(() => LoopAsync(_loopCts.Token));
    }

    public void Stop()
    {
        _loopCts?.Cancel();
        _loopCts = null;
        _watcher?.Dispose();
        _watcher = null;
        State = SyncState.Idle;
    }

    public void Pause()  { _paused = true;  State = SyncState.Paused; }
    public void Resume() { _paused = false; _localDirty = true; if (State == SyncState.Paused) State = SyncState.Idle; }

    /// <summary>Nudge a sync now (e.g. after the tray asks for one).</summary>
    public void RequestSync() => _localDirty = true;

    /// <summary>
    /// A mass-delete hold keeps local deletions from reaching the cloud. Let the user say
    /// the files were really deleted, then sync.
    /// </summary>
    public void ConfirmMassDelete()
    {
        _allowMassDeleteOnce = true;
        _localDirty = true;
    }

    public async Task RestoreMissingAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            _allowMassDeleteOnce = false;
            // Resetting the cursor pulls the whole space again, so the cloud copies of the missing
            // files are downloaded rather than deleted.
            _index.Cursor = 0;
            PendingMassDelete = 0;
            _errors.TryRemove("__massdelete", out _);
            _localDirty = true;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Acknowledge conflicts from the UI so the badge can clear.</summary>
    public void MarkConflictsReviewed()
    {
        PendingConflicts = 0;
        if (State == SyncState.NeedsAttention && _errors.IsEmpty)
            State = SyncState.Idle;
    }

    /// <summary>
    /// Keep an item on this PC: bring it up to date from the cloud now and pin it,
    /// and for a folder do the same for everything inside it.
    /// </summary>
    public async Task KeepLocalAsync(string relativePath, CancellationToken ct = default)
    {
        relativePath = Uploads.CloudUploadService.NormalizeFolder(relativePath);
        if (relativePath.Length == 0 || IsIgnored(relativePath))
            throw new IOException("Choose an item in a folder selected for syncing.");

        await _gate.WaitAsync(ct);
        try
        {
            var parent = relativePath.Contains('/')
                ? relativePath[..relativePath.LastIndexOf('/')] : "";
            // The item is looked up in its parent's listing, matched by path without regard to
            // case.
            var current = (await _api.ListAsync(SpaceId, parent, ct)).Entries
                .FirstOrDefault(e => e.Path.Equals(relativePath, StringComparison.OrdinalIgnoreCase))
                ?? throw new FileNotFoundException("The cloud item no longer exists.");
            await Keep(current);
        }
        finally
        {
            _gate.Release();
            // Progress is reset even when the keep fails.
            Report(file: null, done: 0, total: 0, queue: 0, up: false);
        }

        async Task Keep(DriveEntry entry)
        {
            if (IsIgnored(entry.Path)) return;
            await ApplyRemoteAsync(entry, ct);
            var ix = _index.Get(entry.Path);
            if (ix is not null)
            {
                // Only items that ApplyRemoteAsync left in the index get pinned.
                ix.Pinned = true;
                _index.Upsert(ix);
            }
            if (!entry.IsDir) return;
            foreach (var child in (await _api.ListAsync(SpaceId, entry.Path, ct)).Entries)
                await Keep(child);
        }
    }

    // ------------------------------------------------------------------
    // File-system watching: debounced, never uploads a half-written file
    // ------------------------------------------------------------------

    private void StartWatcher()
    {
        try
        {
            _watcher = new FileSystemWatcher(Root)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName
                             | NotifyFilters.Size | NotifyFilters.LastWrite,
                InternalBufferSize = 64 * 1024,
            };
            FileSystemEventHandler touch = (_, e) =>
            {
                // Only events that survive the ignore rules count as a reason
                // to wake up — otherwise our own temp files would keep syncing alive.
                if (!IsIgnored(ToRelative(e.FullPath)))
                {
                    _lastLocalEvent = DateTime.UtcNow;
                    _localDirty = true;
                }
            };
            _watcher.Changed += touch;
            _watcher.Created += touch;
            _watcher.Deleted += touch;
            // Renames wake the loop without the ignore check, since either the old or the new name
            // may be one that counts.
            _watcher.Renamed += (_, _) => { _lastLocalEvent = DateTime.UtcNow; _localDirty = true; };
            // A watcher can overflow and miss changes. The next poll rescans
            // exhaustively, so a missed event only delays things, never loses them.
            _watcher.Error += (_, _) => { _localDirty = true; };
            _watcher.EnableRaisingEvents = true;
        }
        catch (Exception ex) { _log("watcher: " + ex.Message); }
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        var lastRemote = DateTime.MinValue;
        var backoff = 5;

        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (_paused) { await Task.Delay(1000, ct); continue; }

                // A local change triggers a pass only once no watcher event has come in for the
                // debounce interval.
                var local = (DateTime.UtcNow - _lastLocalEvent) > Options.LocalDebounce;
                var remoteDue = (DateTime.UtcNow - lastRemote) > Options.RemotePollInterval;

                // A settled local change, or the regular remote poll, triggers a pass.
                if (_localDirty && local || remoteDue)
                {
                    await SyncOnceAsync(ct);
                    lastRemote = DateTime.UtcNow;
                    backoff = 5;
                }

                await Task.Delay(1000, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (OperationCanceledException timeout)
            {
                // The request ran out; the loop itself was not cancelled.
                State = SyncState.Offline;
                _log("timeout: " + timeout.Message);
                await Task.Delay(TimeSpan.FromSeconds(backoff), ct);
                // Backoff doubles from 5 seconds up to 60: 5, 10, 20, 40, 60; a successful pass
                // sets it back to 5.
                backoff = Math.Min(60, backoff * 2);
            }
            catch (HttpRequestException net)
            {
                State = SyncState.Offline;
                _log("offline: " + net.Message);
                await Task.Delay(TimeSpan.FromSeconds(backoff), ct);
                backoff = Math.Min(60, backoff * 2);
            }
            catch (ApiException denied) when (denied.IsUnauthorized)
            {
                // This device's sign-in is gone (revoked or expired). A quick retry
                // does not fix it — say so, tell the user, and wait.
                State = SyncState.Error;
                // Reserved keys starting with "__" sit in the same error map as paths, which keeps
                // the state at NeedsAttention after a pass.
                _errors["__auth"] = denied.Message;
                _log("auth: " + denied.Message);
                Blocked?.Invoke(this, denied);
                await Task.Delay(TimeSpan.FromSeconds(30), ct);
            }
            catch (ApiException blocked) when (blocked.IsBlockedByServer)
            {
                // Over quota, or an account-level block. Neither clears with a retry.
                // Back off long, and say why out loud; otherwise the sync just looks stuck.
                State = SyncState.Error;
                _errors["__blocked"] = blocked.Message;
                _log("blocked by server: " + blocked.Code);
                Blocked?.Invoke(this, blocked);
                await Task.Delay(TimeSpan.FromMinutes(5), ct);
            }
            catch (Exception ex)
            {
                State = SyncState.Error;
                _log("loop: " + ex);
                await Task.Delay(TimeSpan.FromSeconds(backoff), ct);
                backoff = Math.Min(60, backoff * 2);
            }
        }
    }

    // ------------------------------------------------------------------
    // One full pass
    // ------------------------------------------------------------------

    public async Task SyncOnceAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            State = SyncState.Syncing;
            // Cleared before the pass starts, so a change that arrives during the pass marks the
            // flag again and gets picked up later.
            _localDirty = false;

            // Pull first (the server's view is authoritative for uploads we check
            // against base_hash), then push, then pick up anything our own uploads
            // moved. Two passes are enough to reach a fixed point.
            await PullRemoteAsync(ct);
            await PushLocalAsync(ct);
            // Changes that failed to apply are read again once local deletes have gone up, so
            // nothing deleted here comes back.
            if (long.TryParse(_index.GetMeta("retry"), out var retry))
            {
                _index.SetMeta("retry", "");
                if (retry < _index.Cursor) _index.Cursor = retry;
            }
            await PullRemoteAsync(ct);

            // A pass that got through shows the sign-in works and the server no longer blocks it.
            _errors.TryRemove("__auth", out _);
            _errors.TryRemove("__blocked", out _);
            LastSyncedAt = DateTimeOffset.Now;
            State = _errors.IsEmpty && PendingConflicts == 0 ? SyncState.Idle : SyncState.NeedsAttention;
            Report(file: null, done: 0, total: 0, queue: 0, up: false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private void Report(string? file, long done, long total, int queue, bool up)
    {
        Progress = new SyncProgress { CurrentFile = file, Done = done, Total = total,
                                      QueueLength = queue, Uploading = up };
        ProgressChanged?.Invoke(this, Progress);
    }

    private void Log(string kind, string path, string? detail = null)
    {
        _index.LogActivity(kind, path, detail);
        Activity?.Invoke(this, new SyncActivity { Kind = kind, Path = path, Detail = detail });
        _log($"{kind} {path} {detail}");
    }

    // ------------------------------------------------------------------
    // Pull: cloud → disk
    // ------------------------------------------------------------------

    private async Task PullRemoteAsync(CancellationToken ct)
    {
        var since = _index.Cursor;
        long? failedFrom = null;
        while (true)
        {
            var res = await _api.ChangesAsync(SpaceId, since, 500, ct);
            var grant = res.Acl;
            // A changed role grant clears the list of refusals already reported, so they are noted
            // again under the new rules.
            if (!string.IsNullOrEmpty(grant) && _index.GetMeta("acl") != grant)
            {
                var first = _index.GetMeta("acl") is null;
                _index.SetMeta("acl", grant);
                lock (_readOnlyNoted) _readOnlyNoted.Clear();   // note refusals again under the new rules
                // The first grant ever seen, or one seen on a pass already starting from zero,
                // needs no restart; any other change resets the cursor and reads the whole space
                // again.
                if (!first && since > 0)
                {
                    // The member's access changed, so read the whole space over
                    // rather than trust the cursor.
                    _log("team access changed: reading the whole space again");
                    since = 0;
                    _index.Cursor = 0;
                    continue;
                }
            }
            foreach (var e in res.Entries)
            {
                ct.ThrowIfCancellationRequested();
                if (IsIgnored(e.Path)) continue;
                try { await ApplyRemoteAsync(e, ct); _errors.TryRemove(e.Path, out _); }
                catch (ApiException ex) { failedFrom ??= since; _errors[e.Path] = ex.Message; Log("error", e.Path, ex.Message); }
                catch (IOException ex)  { failedFrom ??= since; _errors[e.Path] = ex.Message; Log("error", e.Path, ex.Message); }
                catch (UnauthorizedAccessException ex) { failedFrom ??= since; _errors[e.Path] = ex.Message; Log("error", e.Path, ex.Message); }
            }
            // The cursor moves past each batch even if some entries failed; their errors are
            // recorded in the error list, and the batch is noted to be read again (SyncOnceAsync).
            since = res.NextRev;
            _index.Cursor = since;
            if (!res.HasMore) break;
        }
        if (failedFrom is { } from) _index.SetMeta("retry", from.ToString());
    }

    private async Task ApplyRemoteAsync(DriveEntry e, CancellationToken ct)
    {
        var local = ToLocal(e.Path);
        var ix = _index.Get(e.Path);

        if (e.Deleted)
        {
            if (ix is null) return;
            if (e.IsDir || ix.IsDir)
            {
                // A folder deleted in the cloud is kept on disk if any file inside is untracked or
                // changed; its index entry is dropped either way, so the next push sends the
                // survivors up again.
                if (Directory.Exists(local) && !LocallyModifiedTree(e.Path))
                {
                    Directory.Delete(local, recursive: true);
                    Log("deleted", e.Path, "Removed on another device");
                }
                _index.Remove(e.Path, subtree: true);
            }
            else
            {
                if (File.Exists(local))
                {
                    if (!LocallyModified(ix, local))
                    {
                        File.Delete(local);
                        Log("deleted", e.Path, "Removed on another device");
                    }
                    else
                    {
                        // The other device deleted it, but we have unsent edits.
                        // Keep the local file and let the next push resurrect it.
                        Log("conflict", e.Path, "Deleted in the cloud but edited here — your copy was kept and will be re-uploaded");
                        // Dropping the entry makes the next push treat the file as new and upload
                        // it again.
                        _index.Remove(e.Path, subtree: false);
                        _localDirty = true;
                        return;
                    }
                }
                _index.Remove(e.Path, subtree: false);
            }
            return;
        }

        if (e.IsDir)
        {
            Directory.CreateDirectory(local);
            _index.Upsert(new IndexEntry
            {
                Path = e.Path, IsDir = true,
                RemoteRev = e.Rev, RemoteMtime = e.Mtime,
                LocalMtimeTicks = Directory.GetLastWriteTimeUtc(local).Ticks,
                Pinned = ix?.Pinned ?? false,
            });
            return;
        }

        // Self-origin guard: our own upload comes back as a "remote change".
        if (ix is not null && !ix.IsDir && ix.RemoteHash == e.Hash && File.Exists(local))
        {
            ix.RemoteRev = e.Rev;
            ix.RemoteMtime = e.Mtime;
            _index.Upsert(ix);
            return;
        }

        if (File.Exists(local))
        {
            if (ix is not null && LocallyModified(ix, local))
            {
                // Both sides changed. If they happen to hold identical bytes
                // (a restore, a re-save), there is nothing to keep apart.
                var localHash = HashFile(local);
                // Both sides changed to the same bytes, so there is no conflict; the file is just
                // tracked as in sync.
                if (localHash == e.Hash)
                {
                    SetLocalState(e, local, localHash);
                    return;
                }

                // Upload FIRST, so a failed upload stops here instead of the
                // cloud's copy being downloaded over the user's edit.
                await UploadFileAsync(e.Path, local, ix.RemoteHash, ct);
                // Counted only after the upload has returned; if it throws, the conflict is
                // neither counted nor logged.
                PendingConflicts++;
                // Report only what actually finished.
                Log("conflict", e.Path, "Edited here and on another device — both versions kept");
            }
            else if (ix is null)
            {
                // The same name already exists here — worth a look only if the
                // bytes differ. Writing identical content out of the way, as a
                // conflict copy, adds nothing and clutters the list.
                var localHash = HashFile(local);
                if (localHash == e.Hash)
                {
                    SetLocalState(e, local, localHash);   // start tracking it
                    return;
                }

                // An untracked local file with different bytes is moved aside under a conflict
                // name before the cloud copy is written to the original name.
                var copyName = ConflictName(e.Path);
                File.Move(local, ToLocal(copyName));
                Log("conflict", e.Path, $"A different file with this name existed on this PC — kept as {Path.GetFileName(copyName)}");
                _localDirty = true;   // the moved-away copy gets uploaded on the next pass
            }
        }

        await DownloadFileAsync(e, local, ct);
    }

    private string ConflictName(string rel)
    {
        // Keeps the folder part with its trailing slash, so "a/b.txt" becomes "a/b (conflicted
        // copy <date> <machine>).txt"; a later conflict the same day adds a number: "… <machine> 2)".
        var dir = rel.Contains('/') ? rel[..(rel.LastIndexOf('/') + 1)] : "";
        var stem = Path.GetFileNameWithoutExtension(rel);
        var ext = Path.GetExtension(rel);
        var copy = $"{dir}{stem} (conflicted copy {DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)} {Environment.MachineName}";
        var name = copy + ")" + ext;
        for (var n = 2; Path.Exists(ToLocal(name)); n++) name = $"{copy} {n}){ext}";
        return name;
    }

    /// <summary>True if the file differs from what we last synced — by size/mtime first, then hash.</summary>
    private bool LocallyModified(IndexEntry ix, string local)
    {
        var fi = new FileInfo(local);
        // A size change alone proves a change; matching size with equal mtime is taken as
        // unchanged without hashing.
        if (fi.Length != ix.LocalSize) return true;
        if (fi.LastWriteTimeUtc.Ticks == ix.LocalMtimeTicks) return false;
        // Falls back to the remote hash when no local hash was stored.
        return HashFile(local) != (ix.LocalHash ?? ix.RemoteHash);
    }

    private bool LocallyModifiedTree(string relDir)
    {
        foreach (var f in Directory.EnumerateFiles(ToLocal(relDir), "*", SearchOption.AllDirectories))
        {
            var rel = ToRelative(f);
            if (IsIgnored(rel)) continue;
            var ix = _index.Get(rel);
            if (ix is null || LocallyModified(ix, f)) return true;
        }
        return false;
    }

    private void SetLocalState(DriveEntry e, string local, string hash)
    {
        var fi = new FileInfo(local);
        _index.Upsert(new IndexEntry
        {
            Path = e.Path, IsDir = false,
            RemoteSize = e.Size, RemoteHash = e.Hash, RemoteMtime = e.Mtime, RemoteRev = e.Rev,
            LocalSize = fi.Length, LocalMtimeTicks = fi.LastWriteTimeUtc.Ticks, LocalHash = hash,
            Pinned = _index.Get(e.Path)?.Pinned ?? false,
        });
    }

    private async Task DownloadFileAsync(DriveEntry e, string local, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(local)!);

        var part = local + PartSuffix;
        Report(e.Path, 0, e.Size, 0, false);

        string hash;
        // FileShare.None keeps anything else from opening the part file while it is written and
        // checked.
        await using (var fs = new FileStream(part, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
            // A part file longer than this file is left from another version, not a start of it.
            if (fs.Length > e.Size) fs.SetLength(0);
            Stream sink = Options.DownloadBytesPerSecond > 0
                ? new ThrottledStream(fs, Options.DownloadBytesPerSecond)
                : fs;
            hash = (await _api.DownloadAsync(
                SpaceId, e.Path, sink,
                new Progress<long>(d => Report(e.Path, d, e.Size, 0, false)),
                ct)).Item1;

            // Re-read our own copy before trusting it.
            await fs.FlushAsync(ct);
            // The whole part file is hashed from the start, so bytes from an earlier attempt are
            // checked along with the new ones.
            fs.Seek(0, SeekOrigin.Begin);
            var staged = Convert.ToHexString(await SHA256.HashDataAsync(fs, ct)).ToLowerInvariant();
            // With no cloud hash to compare against, the staged hash is taken as it is.
            if (e.Hash is not null && staged != e.Hash)
            {
                fs.Close();
                File.Delete(part);
                throw new IOException($"Downloaded file is corrupt (checksum mismatch): {e.Path}");
            }
            hash = staged;
        }

        // The part file is renamed over the target only after its hash has been checked, so a
        // failed download never replaces the old file.
        File.Move(part, local, overwrite: true);
        // An mtime of zero or less leaves the write time as the move left it.
        if (e.Mtime > 0) File.SetLastWriteTimeUtc(local, DateTimeOffset.FromUnixTimeSeconds(e.Mtime).UtcDateTime);
        SetLocalState(e, local, hash);
        Log("downloaded", e.Path, FormatSize(e.Size));
    }

    // ------------------------------------------------------------------
    // Push: disk → cloud
    // ------------------------------------------------------------------

    private async Task PushLocalAsync(CancellationToken ct)
    {
        var known = _index.All().ToDictionary(x => x.Path, StringComparer.Ordinal);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var todo = new List<(string rel, string local, string? baseHash)>();
        var newDirs = new List<string>();

        foreach (var dir in Directory.EnumerateDirectories(Root, "*", SearchOption.AllDirectories))
        {
            var rel = ToRelative(dir);
            if (rel == "" || IsIgnored(rel)) continue;
            seen.Add(rel);
            // A hidden folder that is already tracked is skipped quietly; only one the index has
            // never seen gets a notice.
            if (Hidden(rel)) { if (!known.ContainsKey(rel)) NoteReadOnly(rel, ReadOnlyText); continue; }
            if (known.ContainsKey(rel)) continue;

            // A folder they may not add to — say so instead of sending it.
            if (Team is { } t && !t.CanAddIn(ParentOf(rel)))
            {
                NoteReadOnly(rel, ReadOnlyText);
                continue;
            }
            newDirs.Add(rel);
        }

        foreach (var local in Directory.EnumerateFiles(Root, "*", SearchOption.AllDirectories))
        {
            var rel = ToRelative(local);
            if (rel == "" || IsIgnored(rel)) continue;
            seen.Add(rel);

            // Never offered to this person, so never put there — even if it lived here.
            if (Hidden(rel)) { if (!known.ContainsKey(rel)) NoteReadOnly(rel, ReadOnlyText); continue; }

            // Untracked paths, and paths the index last saw as a folder, upload as new files with
            // no base hash.
            if (!known.TryGetValue(rel, out var ix) || ix.IsDir)
            {
                // A folder this person came in under may still hold a file they may not add.
                if (Team is { } u && !u.CanAddIn(ParentOf(rel))) { NoteReadOnly(rel, ReadOnlyText); continue; }
                todo.Add((rel, local, null));
                continue;
            }
            if (!LocallyModified(ix, local)) continue;
            var localHash = HashFile(local);
            // Only size or mtime moved while the bytes still match the cloud, so the index is
            // refreshed and nothing is sent.
            if (localHash == ix.RemoteHash)
            {
                // Content matches what we already have; only metadata drifted.
                var fi = new FileInfo(local);
                ix.LocalSize = fi.Length;
                ix.LocalMtimeTicks = fi.LastWriteTimeUtc.Ticks;
                ix.LocalHash = localHash;
                _index.Upsert(ix);
                continue;
            }
            // Their role may not edit it: the change is noted, not sent.
            if (Team is { } v && !v.Can(rel, SpaceAccess.Edit)) { NoteReadOnly(rel, ReadOnlyText); continue; }
            // The last known cloud hash goes along as the base so the server can tell when the
            // cloud copy changed in the meantime.
            todo.Add((rel, local, ix.RemoteHash));
        }

        // Deleted locally → delete remotely. Anything we synced that is no
        // longer on disk and that we did not just write is a local deletion.
        // It leaves the cloud's live list but stays in the trash 30 days,
        // so an accidental delete is still recoverable — never a hard destroy.
        var gone = known.Values.Where(k => !seen.Contains(k.Path) && !Hidden(k.Path))
                              .OrderByDescending(k => k.Path.Length).ToList();

        // What their role may not delete is not deleted: forget it here and read
        // the space again so it comes back. Only the outermost such item is reported.
        var readAgain = false;
        if (Team is { } team)
        {
            // ToList takes a snapshot because the loop removes items from the list it is
            // filtering.
            foreach (var g in gone.Where(g => !team.CanChange(g.Path, SpaceAccess.Delete)).ToList())
            {
                // Report only the outermost refused item: a child whose ancestor is also refused
                // is forgotten silently, so one folder yields one notice.
                if (!gone.Any(o => !ReferenceEquals(o, g) && g.Path.StartsWith(o.Path + "/", StringComparison.Ordinal) &&
                                   !team.CanChange(o.Path, SpaceAccess.Delete)))
                    Log("restored", g.Path, "Your role in this team space does not allow deleting it");
                _index.Remove(g.Path, subtree: g.IsDir);
                gone.Remove(g);
                readAgain = true;
            }
        }

        // Match vanished files to new ones by content. A rename would otherwise
        // read as delete+upload — and re-uploading a multi-GB file under a new
        // name is both slow and, worse, a brand-new object with no version
        // history the user would expect to follow them.
        var goneByHash = gone.Where(g => !g.IsDir && g.RemoteHash is not null)
                             .GroupBy(g => g.RemoteHash!)
                             .ToDictionary(g => g.Key, g => new Queue<IndexEntry>(g));
        var moved = new HashSet<string>();
        var remaining = new List<(string rel, string local, string? baseHash)>();

        foreach (var up in todo)
        {
            if (up.baseHash is null)
            {
                var uploadHash = HashFile(up.local);
                // A rename is matched only when both hash and size agree with a vanished file;
                // with several vanished files of the same content, the queue hands them out one
                // per new file.
                if (goneByHash.TryGetValue(uploadHash, out var q) && q.Count > 0 &&
                    new FileInfo(up.local).Length == q.Peek().RemoteSize)
                {
                    // The match may live somewhere we may not touch — then this
                    // is not a move but an upload.
                    if (Team is not { } m || (m.CanChange(q.Peek().Path, SpaceAccess.Edit) &&
                                              (ParentOf(q.Peek().Path) == ParentOf(up.rel) ||
                                               m.CanChange(q.Peek().Path, SpaceAccess.Delete))))
                    {
                        var src = q.Dequeue();
                        try
                        {
                            var moveRes = await _api.MoveAsync(SpaceId, src.Path, up.rel, ct);
                            moved.Add(src.Path);
                            // Drop the source's index entry before recording
                            // the destination.
                            _index.Remove(src.Path, subtree: false);
                            if (moveRes.Entry is not null) SetLocalState(moveRes.Entry, up.local, uploadHash);
                            Log("moved", up.rel, $"from {src.Path}");
                            continue;
                        }
                        catch (ApiException)
                        {
                            // Not worth failing the pass over — fall through to upload.
                            q.Enqueue(src);
                        }
                    }
                }
            }
            remaining.Add(up);
        }

        // A PC that lost its files (a wiped disk, the wrong folder) makes nearly every
        // file look deleted. Past the threshold, hold the deletions until the user
        // confirms them.
        var missing = gone.Where(g => !moved.Contains(g.Path)).Count(g => !g.IsDir);
        var total = known.Values.Count(k => !k.IsDir);
        // Hold only when the count passes the configured threshold and is also either at least 300
        // files or at least 30% of the tracked files: 90 missing of 300 tracked trips the 30% rule
        // (900 >= 900), 89 does not.
        if (missing >= Options.MassDeleteThreshold && (missing >= 300 || missing * 10 >= total * 3) && !_allowMassDeleteOnce)
        {
            // Log only when the count changes, so a standing hold does not write a line on every
            // poll.
            if (PendingMassDelete != missing)
                _log($"mass-delete hold: {missing} of {total} files missing locally; nothing deleted in the cloud");
            PendingMassDelete = missing;
            _errors["__massdelete"] = $"{missing} files are missing from this PC. They were not deleted from the cloud.";
            // Emptying the list keeps every local deletion out of the cloud while the hold stands;
            // the index entries stay, so the same files count as missing again on the next pass.
            gone = new List<IndexEntry>();
        }
        else
        {
            // The user's confirmation covers exactly one pass that would otherwise have been held;
            // it is spent here whether or not the count still crosses the threshold.
            if (_allowMassDeleteOnce) _allowMassDeleteOnce = false;
            if (PendingMassDelete != 0)
            {
                PendingMassDelete = 0;
                _errors.TryRemove("__massdelete", out _);
            }
        }

        // Local deletes become remote deletes. Ordering matters: files go before
        // the folders that hold them (OrderByDescending on path length gives that).
        foreach (var g in gone)
        {
            if (moved.Contains(g.Path)) continue;   // already mirrored as a move
            // An earlier step in this pass (a move or a refused delete) may already have dropped
            // this entry.
            if (_index.Get(g.Path) is null) continue;
            try
            {
                // This removes the file from their cloud; it stays recoverable
                // from the trash for 30 days.
                await _api.DeleteAsync(SpaceId, g.Path, ct);
                Log("deleted", g.Path, "Moved to the RenroTix trash (30 days)");
            }
            // Gone already, or named in a way the cloud may not keep — either way
            // the cloud has no more to ask of it.
            catch (ApiException gone404) when (gone404.Status == 404 || gone404.Code == "invalid") { }
            catch (ApiException denied) when (denied.Status == 403 || denied.Code == "forbidden")
            {
                Log("restored", g.Path, denied.Message);
                // A refused delete is logged as restored and the space is read again so the file
                // comes back to disk.
                readAgain = true;
            }
            _index.Remove(g.Path, subtree: g.IsDir);
        }
        // Resetting the cursor makes the next pull read the whole space, which brings back files
        // the role kept from being deleted and that were just dropped from the index.
        if (readAgain) _index.Cursor = 0;

        // Shortest paths first, so a parent folder is created before its children.
        foreach (var rel in newDirs.OrderBy(x => x.Length))
        {
            try
            {
                var mk = await _api.MkdirAsync(SpaceId, rel, ct);
                if (mk.Entry is not null)
                    _index.Upsert(new IndexEntry { Path = rel, IsDir = true,
                        RemoteRev = mk.Entry.Rev, LocalMtimeTicks = Directory.GetLastWriteTimeUtc(ToLocal(rel)).Ticks });
            }
            catch (ApiException ex) { _errors[rel] = ex.Message; Log("error", rel, ex.Message); }
        }

        var queue = remaining.Count;
        // Each upload's reports carry the queue on, counting down as uploads finish.
        Report(file: null, done: 0, total: 0, queue: queue, up: true);
        // At least one transfer runs even if ParallelTransfers is zero or negative.
        using var sem = new SemaphoreSlim(Math.Max(1, Options.ParallelTransfers));
        await Task.WhenAll(remaining.Select(async up =>
        {
            await sem.WaitAsync(ct);
            try
            {
                await UploadFileAsync(up.rel, up.local, up.baseHash, ct);
                _errors.TryRemove(up.rel, out _);
            }
            catch (ApiException ex) { _errors[up.rel] = ex.Message; Log("error", up.rel, ex.Message); }
            catch (IOException ex)  { _errors[up.rel] = ex.Message; Log("error", up.rel, ex.Message); }
            catch (ArgumentException ex) { _errors[up.rel] = ex.Message; Log("error", up.rel, ex.Message); }
            catch (NotSupportedException ex) { _errors[up.rel] = ex.Message; Log("error", up.rel, ex.Message); }
            finally { Report(file: null, done: 0, total: 0, queue: Interlocked.Decrement(ref queue), up: true); sem.Release(); }
        }));
    }

    private async Task UploadFileAsync(string rel, string local, string? baseHash, CancellationToken ct)
    {
        await using var fs = new FileStream(local, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete,
            bufferSize: 1 << 20, FileOptions.Asynchronous);

        var size = fs.Length;
        var hash = DriveApiClient.Sha256Hex(fs);

        // Resume an interrupted upload of the same content.
        var saved = _index.GetUpload(rel);
        // A saved upload id is reused only if size and hash still match; otherwise the upload
        // starts over.
        var resume = saved is { } s && s.size == size && s.hash == hash ? s.uploadId : null;

        Report(rel, 0, size, Progress.QueueLength, true);
        var res = await _api.UploadAsync(SpaceId, rel, fs, new DriveApiClient.UploadOptions
        {
            BaseHash = baseHash,
            Mtime = new DateTimeOffset(File.GetLastWriteTimeUtc(local)).ToUnixTimeSeconds(),
            ResumeUploadId = resume,
            MaxBytesPerSecond = Options.UploadBytesPerSecond,
            Progress = new Progress<long>(d => Report(rel, d, size, Progress.QueueLength, true)),
            Started = id => _index.SetUpload(rel, id, size, hash),
        }, ct);
        // The saved resume state is cleared once the upload call returns.
        _index.ClearUpload(rel);

        if (res.Entry is null) return;
        // On a conflict the server kept the data under another name, so the index for this path is
        // left as it was.
        if (res.Conflict)
        {
            Log("conflict", rel, $"Saved as {Path.GetFileName(res.Entry.Path)}");
            // Deliberately no SetLocalState: what the cloud holds under this
            // name is not what was sent.
            return;
        }
        SetLocalState(res.Entry, local, hash);
        Log("uploaded", rel, FormatSize(size));
    }

    // ------------------------------------------------------------------
    // Helpers
    // ------------------------------------------------------------------

    /// <summary>Human-readable size, led by a left-to-right mark so it reads right in RTL text.</summary>
    public static string FormatSize(long b) =>
        "\u200E" + (b >= 1_073_741_824 ? $"{b / 1_073_741_824.0:0.#} GB"
             : b >= 1_048_576     ? $"{b / 1_048_576.0:0.#} MB"
             : b >= 1024          ? $"{b / 1024.0:0.#} KB"
             : $"{b} B");

    public void Dispose()
    {
        Stop();
        _gate.Dispose();
    }
}
