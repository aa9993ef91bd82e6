using System.IO;
using System.Net.Http;
using System.Text.Json.Serialization;
using RenroTix.Drive.Core;
using RenroTix.Drive.Core.Api;
using RenroTix.Drive.Core.Sync;
using RenroTix.Drive.Core.Uploads;

namespace RenroTix.Drive.App.Services;

/// <summary>Live state of one upload, shown in the tray flyout.</summary>
public sealed class UploadJob
{
    public required string[] Paths { get; init; }
    public required SpaceInfo Space { get; init; }
    public string Folder { get; init; } = "";
    internal CancellationTokenSource Cts { get; } = new();

    public UploadPhase Phase { get; internal set; }
    public string? CurrentFile { get; internal set; }
    public long BytesDone { get; internal set; }
    public long BytesTotal { get; internal set; }
    public int FilesDone { get; internal set; }
    public int FilesTotal { get; internal set; }
    public int Renamed { get; internal set; }
    public int Failed { get; internal set; }
    public string? Message { get; internal set; }

    /// <summary>True when the batch goes through sync instead of a web upload.</summary>
    public bool ViaSync { get; internal set; }
}

/// <summary>
/// Runs Drive uploads in the background.
/// When the target folder is covered by a sync engine, the files are copied
/// straight into the folder's local root and the sync engine uploads them;
/// the engine's report (uploaded/conflict/error per file) turns into the
/// job's progress. Otherwise the files go up through the web API.
/// Batches are queued and run one at a time.
/// </summary>
public sealed class UploadManager : IDisposable
{
    private readonly AppServices _s;
    private readonly Queue<UploadJob> _queue = new();
    private readonly object _lock = new();
    private bool _running;

    /// <summary>The batch being run (or last finished), for the flyout.</summary>
    public UploadJob? Current { get; private set; }

    /// <summary>Raised whenever <see cref="Current"/> changes or progress ticks.</summary>
    public event Action? Changed;

    /// <summary>Number of batches waiting behind the one running.</summary>
    public int QueuedCount { get { lock (_lock) return _queue.Count; } }

    public UploadManager(AppServices s) => _s = s;

    /// <summary>
    /// Queues a batch. <paramref name="paths"/> are local files or folders,
    /// uploaded into <paramref name="folder"/> of the given space. If a batch
    /// is already running, this one waits behind it.
    /// </summary>
    public void Start(string[] paths, SpaceInfo space, string folder)
    {
        if (paths.Length == 0) return;
        var job = new UploadJob { Paths = paths, Space = space, Folder = folder ?? "" };
        lock (_lock)
        {
            _queue.Enqueue(job);
            // A runner loop is already draining the queue and will pick this job up; starting a
            // second one would run batches in parallel.
            if (_running) { Changed?.Invoke(); return; }
            _running = true;
        }
        // Only one RunAsync is alive at a time because _running is set under the same lock that
        // guards the queue.
        Task.Run(RunAsync);
    }

    /// <summary>Stops the batch that is running (the flyout's Cancel button).</summary>
    public void Cancel()
    {
        var current = Current;
        // A finished batch has nothing to stop; Done, Failed and Cancelled are the terminal
        // phases.
        if (current is { Phase: not (UploadPhase.Done or UploadPhase.Failed or UploadPhase.Cancelled) })
            current.Cts.Cancel();
    }

    /// <summary>Clears a finished batch from the flyout.</summary>
    public void Dismiss()
    {
        lock (_lock)
            if (Current is { Phase: UploadPhase.Done or UploadPhase.Failed or UploadPhase.Cancelled })
                Current = null;
        Changed?.Invoke();
    }

    /// <summary>Shows the given job in the flyout without running it.</summary>
    internal void ShowForPreview(UploadJob job)
    {
        Current = job;
        Changed?.Invoke();
    }

    private async Task RunAsync()
    {
        while (true)
        {
            UploadJob job;
            lock (_lock)
            {
                // Clearing _running under the lock where the queue is seen empty means a Start
                // racing with this exit either lands in this loop or starts a new runner, never
                // neither.
                if (_queue.Count == 0) { _running = false; break; }
                job = _queue.Dequeue();
                Current = job;
            }
            Changed?.Invoke();

            try { await RunJobAsync(job); }
            catch (OperationCanceledException)
            {
                job.Phase = UploadPhase.Cancelled;
                // ??= keeps a message set earlier; only a bare cancel gets the default note.
                job.Message ??= T("Files that finished uploading were kept.", "الملفات التي اكتمل رفعها بقيت في السحابة.");
            }
            catch (Exception ex)
            {
                job.Phase = UploadPhase.Failed;
                job.Message = ex.Message;
                _s.Log.Write("upload failed: " + ex);
            }
            Changed?.Invoke();

            // New folders may have appeared. A failed refresh must not kill
            // the next batch.
            try { await _s.RefreshSpacesAsync(); } catch { }

            // Short pause between queued batches so the refreshed space list and the finished job
            // show before the next batch replaces Current.
            if (QueuedCount > 0) await Task.Delay(1200);
        }
    }

    private async Task RunJobAsync(UploadJob job)
    {
        var ct = job.Cts.Token;
        var engine = _s.Sync.EngineFor(job.Space.Id);
        var folder = CloudUploadService.NormalizeFolder(job.Folder);
        // A folder the engine ignores would never be uploaded by sync, so such targets go through
        // the web API even when an engine exists.
        bool viaSync = engine != null && !engine.IsIgnored(folder);
        job.ViaSync = viaSync;

        // Free space is clamped at 0 when Used exceeds Quota, e.g. quota 10 GB and used 12 GB
        // gives 0; -1 means no limit is known.
        long free = job.Space.Quota > 0
            ? Math.Max(0, job.Space.Quota - job.Space.Used)
            : -1; // quota unknown

        if (!viaSync)
        {
            // A normal web upload; name collisions come back as renamed items.
            job.Phase = UploadPhase.Uploading;
            Changed?.Invoke();
            var progress = new Progress<UploadProgress>(p => {
                lock (job)
                {
                    // Ticks run on the thread pool; one still queued when the upload has ended
                    // must not undo the summary below.
                    if (job.Phase != UploadPhase.Uploading) return;
                    job.CurrentFile = p.FileName;
                    job.BytesDone = p.BytesSent;
                    job.BytesTotal = p.TotalBytes;
                    job.FilesDone = p.CompletedFiles;
                    job.FilesTotal = p.TotalFiles;
                }
                Changed?.Invoke();
            });
            var summary = await new CloudUploadService(_s.Api)
                .UploadAsync(job.Space, folder, job.Paths, _s.Settings.UploadKbps * 1024L, progress, ct);
            // Totals come from the service's summary, not the last progress tick, so the final
            // display matches what was uploaded.
            lock (job)
            {
                job.FilesTotal = job.FilesDone = summary.Files;
                job.BytesDone = job.BytesTotal = summary.Bytes;
                job.Renamed = summary.RenamedItems;
                job.Phase = UploadPhase.Done;
                job.CurrentFile = null;
            }
            return;
        }

        // Sync-managed target: copy into the local root, then let the engine
        // upload the files.
        job.Phase = UploadPhase.Preparing;
        Changed?.Invoke();
        var copyProgress = new Progress<UploadProgress>(p => {
            job.CurrentFile = p.FileName;
            job.BytesDone = p.BytesSent;
            job.BytesTotal = p.TotalBytes;
            job.FilesTotal = p.TotalFiles;
            Changed?.Invoke();
        });
        var drop = await LocalDropService.CopyAsync(
            engine!.Root, folder, job.Paths, engine.IsIgnored, free, job.Space.MaxFile, copyProgress, ct);
        job.Renamed = drop.Renamed;
        job.FilesTotal = drop.Files.Count;
        job.BytesTotal = drop.Bytes;
        job.BytesDone = 0;
        job.FilesDone = 0;
        job.CurrentFile = null;

        // Nothing was copied (all skipped), so there is nothing to wait for; a sync is still
        // requested so the engine sees the folder state.
        if (drop.Files.Count == 0)
        {
            job.Phase = UploadPhase.Done;
            engine.RequestSync();
            return;
        }

        // Files still awaiting an outcome, keyed by the engine's relative path with exact,
        // case-sensitive matching.
        var pending = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var f in drop.Files) pending[f.RelativePath] = f.Size;
        long confirmed = 0; // bytes of files the engine reported with an outcome
        string? partialFile = null;
        long partial = 0; // bytes sent of that file so far
        // Continuations run asynchronously so TrySetResult inside the event handler's lock does
        // not resume the waiting loop on the engine's thread.
        var finished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        string? lastError = null;
        var attempts = new Dictionary<string, int>(StringComparer.Ordinal);
        bool retrying = false;

        void Refresh()
        {
            lock (pending)
            {
            // Once the wait has ended the job's end state is set below, and a report still running
            // on the engine's thread must not put it back to Uploading.
            if (finished.Task.IsCompleted) return;
            // Capped at the total so a partial count that has not yet been reset cannot push the
            // bar past 100%.
            job.BytesDone = Math.Min(job.BytesTotal, confirmed + partial);
            job.Phase = engine.State switch
            {
                SyncState.Paused => UploadPhase.Waiting,
                SyncState.Offline => UploadPhase.Waiting,
                _ => UploadPhase.Uploading,
            };
            job.Message = engine.State == SyncState.Paused
                ? T("Upload waiting — syncing is paused", "الرفع بالانتظار — المزامنة متوقفة مؤقتاً")
                : engine.State == SyncState.Offline
                    ? T("Upload waiting for the connection", "الرفع بانتظار الاتصال")
                    : retrying ? T("The server did not respond correctly — trying again…", "لم يستجب السيرفر بشكل صحيح — جارٍ إعادة المحاولة…") : null;
            }
            Changed?.Invoke();
        }

        // Engine events arrive on engine threads; all shared counters are touched only under the
        // pending lock.
        void OnActivity(object? _, SyncActivity a)
        {
            lock (pending)
            {
                // Ignores paths not in this batch and ones already settled, so a duplicate report
                // counts once.
                if (!pending.TryGetValue(a.Path, out long size)) return;
                if (a.Kind is "uploaded" or "conflict" or "moved")
                {
                    pending.Remove(a.Path);
                    confirmed += size;
                    job.FilesDone++;
                    // The retry notice stays only while some file that has failed before is still
                    // pending.
                    retrying = attempts.Keys.Any(k => pending.ContainsKey(k));
                }
                else if (a.Kind == "error")
                {
                    attempts[a.Path] = attempts.GetValueOrDefault(a.Path) + 1;
                    lastError = a.Detail;
                    // A file gets three error reports before it is counted as failed; earlier
                    // errors ask for another sync round.
                    if (attempts[a.Path] < 3) { retrying = true; engine.RequestSync(); } // retry next sync round
                    else { pending.Remove(a.Path); job.Failed++; retrying = attempts.Keys.Any(k => pending.ContainsKey(k)); }
                }
                else return;
                // Once a file is settled its bytes are in confirmed, so the partial bytes must go
                // or they would count twice.
                if (partialFile == a.Path) { partialFile = null; partial = 0; }
                if (pending.Count == 0) finished.TrySetResult();
            }
            Refresh();
        }

        // Byte progress of the file being sent right now, so the bar moves
        // while a single big file uploads.
        void OnEngineProgress(object? _, SyncProgress p)
        {
            lock (pending)
            {
                // Only byte progress for a file of this batch being uploaded moves the bar.
                if (p.CurrentFile == null || !pending.ContainsKey(p.CurrentFile) || !p.Uploading) return;
                partialFile = p.CurrentFile;
                partial = p.Done;
                job.CurrentFile = Path.GetFileName(p.CurrentFile);
            }
            Refresh();
        }

        void OnEngineState(object? _, SyncState __) => Refresh();

        // The engine may upload a file while the copy still runs, before the handlers above are
        // attached; such a file is already in the index with its size, so it is settled here.
        // Callers hold the pending lock.
        void SettleIndexed()
        {
            var index = _s.Sync.IndexFor(job.Space.Id);
            foreach (var (r, size) in pending.Where(p => index?.Get(p.Key)?.LocalSize == p.Value).ToList())
            {
                pending.Remove(r);
                confirmed += size;
                job.FilesDone++;
            }
        }

        engine.Activity += OnActivity;
        engine.ProgressChanged += OnEngineProgress;
        engine.StateChanged += OnEngineState;
        try
        {
        job.Phase = UploadPhase.Uploading;
        Refresh();
        engine.RequestSync();
        // A cancel ends the wait by cancelling the completion source; the registration is disposed
        // when the wait ends.
        using var ctRegistration = ct.Register(() => finished.TrySetCanceled());

        // Wait for the engine to report on every file, polling every few
        // seconds so a file removed from the Drive folder is still accounted
        // for. A cancel removes the files still waiting from the Drive folder
        // and leaves what already made it to the cloud untouched.
        while (!finished.Task.IsCompleted)
        {
            await Task.WhenAny(finished.Task, Task.Delay(3000));
            if (finished.Task.IsCompleted) break;
            // If the engine for this space was replaced or removed, its events will never arrive
            // and the wait would never end.
            if (_s.Sync.EngineFor(job.Space.Id) != engine)
                throw new IOException(T("Syncing for this cloud space was stopped before the upload finished.", "توقفت مزامنة هذه المساحة قبل اكتمال الرفع."));
            List<string> gone;
            lock (pending)
            {
                SettleIndexed();
                // A file deleted locally before upload would never get an outcome from the engine,
                // so it is counted as failed here.
                gone = pending.Keys.Where(r => !File.Exists(engine.ToLocal(r))).ToList();
                foreach (var r in gone)
                {
                    pending.Remove(r);
                    job.Failed++;
                    lastError = T("removed from the Drive folder before it was uploaded", "حُذف من مجلد Drive قبل رفعه");
                }
                if (pending.Count == 0) finished.TrySetResult();
            }
            if (gone.Count > 0) engine.RequestSync();
        }
        try { await finished.Task; }
        catch (TaskCanceledException)
        {
            List<string> left;
            lock (pending) { SettleIndexed(); left = pending.Keys.ToList(); }
            // Only files still pending are deleted; files already uploaded stay. A file that
            // cannot be deleted is left in place.
            foreach (var r in left) { try { File.Delete(engine.ToLocal(r)); } catch { } }
            engine.RequestSync();
            throw new OperationCanceledException();
        }
        }
        finally
        {
        // Unhooked on every exit path so a finished job's handlers do not keep counting later
        // engine activity.
        engine.Activity -= OnActivity;
        engine.ProgressChanged -= OnEngineProgress;
        engine.StateChanged -= OnEngineState;
        }
        job.CurrentFile = null;
        // The bar is shown full even when files failed, because every file has an outcome at this
        // point.
        job.BytesDone = job.BytesTotal;
        if (job.Failed > 0)
        {
            job.Phase = UploadPhase.Failed;
            job.Message = T($"{job.Failed} file(s) could not be uploaded", $"تعذّر رفع {job.Failed} من الملفات")
                + (string.IsNullOrEmpty(lastError) ? "" : ": " + lastError);
        }
        else job.Phase = UploadPhase.Done;
    }

    private static string T(string en, string ar) => L.IsRtl ? ar : en;

    public void Dispose()
    {
        lock (_lock) _queue.Clear();
        // Queued batches are dropped and the running one is cancelled; RunAsync then finds the
        // queue empty and exits.
        Current?.Cts.Cancel();
    }
}
