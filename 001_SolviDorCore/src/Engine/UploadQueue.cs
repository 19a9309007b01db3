/*
 * Runs local changes against the remote drive one at a time: uploads, file deletes, folder
 * deletes, moves and relists are debounced, merged by key and picked in the order they were first
 * queued. Producers call the Enqueue methods from any thread. Each one takes `_lock`, merges into
 * a pending item with the same key or appends a new item with the next sequence number, then
 * releases `_signal` so `RunAsync` wakes and scans again. `RunAsync` processes the chosen item
 * outside the lock and then removes it, reschedules it or blocks the whole queue, according to the
 * returned `Disposition`. Pause, hold and block each stop pickup in their own way, and `MapResult`
 * is a small result type for mapping a path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SolviDor.Core.Api;
using SolviDor.Core.Platform;
using SolviDor.Core.Studio;

namespace SolviDor.Core.Engine;

// One worker: the queue is where changes wait, so a busy moment becomes an ordered line rather than a skipped change.
internal sealed class UploadQueue
{
    /// <summary>
    /// Each enqueue of an upload pushes its due time this far ahead, and so does finishing an item
    /// that went dirty. Saves 100 ms apart therefore keep pushing the upload back, and it runs 350
    /// ms after the last save.
    /// </summary>
    public const int DebounceMs = 350;
    /// <summary>
    /// Server-error attempts 1 to 4 are retried; the fifth reports the failure and drops the item.
    /// </summary>
    private const int MaxServerErrorAttempts = 5;
    /// <summary>
    /// Fixed delay before a folder delete runs again, whatever its attempt count.
    /// </summary>
    private const int FolderRetryMs = 30000;

    private readonly EngineContext _ctx;
    private readonly PlaceholderWriter _writer;
    /// <summary>
    /// Holds every pending item, including the one being processed, so a save that arrives
    /// mid-upload merges into that same item. Touched only under `_lock`.
    /// </summary>
    private readonly List<WorkItem> _items = new();
    private readonly object _lock = new();
    private readonly SemaphoreSlim _signal = new(0);
    /// <summary>
    /// The item the worker is running now, so `Add` can tell when a merge lands on work already in
    /// flight.
    /// </summary>
    private WorkItem _current;
    /// <summary>
    /// Only ever incremented, and it fixes the scan order. A merged item keeps its first sequence
    /// number, so repeated saves do not move it back in the line.
    /// </summary>
    private long _seq;
    /// <summary>
    /// Set when processing returns `Block`. While set, nothing is picked up, relists included,
    /// until `Resume` or `Release`.
    /// </summary>
    private bool _blocked;
    private bool _paused;
    /// <summary>
    /// A non-null reason holds every kind of item except `Relist`.
    /// </summary>
    private string _hold;

    // The watcher's missed-events answer: a fresh listing over whatever the engine has open by the time it runs.
    public Func<CancellationToken, Task> RelistAsync;

    public UploadQueue(EngineContext ctx, PlaceholderWriter writer)
    {
        _ctx = ctx;
        _writer = writer;
    }

    /// <summary>
    /// Includes the item in progress, because it stays in the list until it is done.
    /// </summary>
    public int PendingCount { get { lock (_lock) { return _items.Count; } } }

    // Save shadows created and removed within the debounce window never reach the queue at all.
    public static bool IsIgnored(string fileName)
    {
        // A null or empty name is treated as ignored rather than queued.
        if (string.IsNullOrEmpty(fileName))
        {
            return true;
        }
        if (JunkFiles.IsJunkName(fileName))
        {
            return true;
        }
        // The `~$` prefix is matched case-sensitively, while the two suffixes below ignore case.
        // For example, `Report.TMP` is ignored and `tmp.docx` is not.
        if (fileName.StartsWith("~$", StringComparison.Ordinal))
        {
            return true;
        }
        return fileName.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)
               || fileName.EndsWith(".crdownload", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Applies the name rules to the last segment of the path, then the whole-path junk and trash
    /// checks.
    /// </summary>
    public static bool IsIgnoredPath(string vaultPath)
    {
        return IsIgnored(VaultPathMapper.NameOf(vaultPath)) || JunkFiles.IsJunkPath(vaultPath)
            || SystemTrash.IsTrashPath(vaultPath);
    }

    // Several saves of one document coalesce into the one entry; the worker reads the file again when it gets there.
    public void EnqueueUpload(string localPath, string vaultPath, bool forceConvert, bool createOnly = false)
    {
        // The key is `up|` plus the vault path, so uploads of one path merge into one item. The
        // different key prefixes keep a delete and an upload of the same path as separate items.
        var item = new WorkItem
        {
            Kind = WorkKind.Upload,
            Key = "up|" + vaultPath,
            LocalPath = localPath,
            VaultPath = vaultPath,
            DueUtc = _ctx.Clock.UtcNow.AddMilliseconds(DebounceMs),
            ForceConvert = forceConvert,
            CreateOnly = createOnly,
        };
        // Only a newly added item announces a queued transfer; a save merged into an existing one
        // publishes nothing here.
        if (Add(item))
        {
            _ctx.Publish(new TransferQueued(VaultPathMapper.NameOf(vaultPath), TransferDirection.Up, 0));
        }
    }

    /// <summary>
    /// Due at once with no debounce; repeated deletes of one path merge by key.
    /// </summary>
    public void EnqueueDelete(string vaultPath, string localPath)
    {
        Add(new WorkItem
        {
            Kind = WorkKind.Delete,
            Key = "del|" + vaultPath,
            VaultPath = vaultPath,
            LocalPath = localPath,
            DueUtc = _ctx.Clock.UtcNow,
        });
    }

    /// <summary>
    /// Due at once; a second delete of the same folder merges into the pending one.
    /// </summary>
    public void EnqueueFolderDelete(string vaultFolder, string localFolder)
    {
        Add(new WorkItem
        {
            Kind = WorkKind.FolderDelete,
            Key = "fdel|" + vaultFolder,
            VaultPath = vaultFolder,
            LocalPath = localFolder,
            DueUtc = _ctx.Clock.UtcNow,
        });
    }

    public void EnqueueMove(string oldVault, string newVault, string oldLocal, string newLocal)
    {
        // A null key means moves never merge, so two renames in a row run as two items in their
        // own sequence order.
        Add(new WorkItem
        {
            Kind = WorkKind.Move,
            Key = null,
            OldVault = oldVault,
            VaultPath = newVault,
            OldLocal = oldLocal,
            LocalPath = newLocal,
            DueUtc = _ctx.Clock.UtcNow,
        });
    }

    /// <summary>
    /// The single fixed key allows at most one pending relist. It still runs while a hold is set.
    /// </summary>
    public void EnqueueRelist()
    {
        Add(new WorkItem
        {
            Kind = WorkKind.Relist,
            Key = "relist",
            DueUtc = _ctx.Clock.UtcNow,
        });
    }

    /// <summary>
    /// Clears only the block; a pause or hold stays in force.
    /// </summary>
    public void Resume()
    {
        lock (_lock)
        {
            _blocked = false;
        }
        // Wakes the worker so it scans again now that items may be eligible.
        _signal.Release();
    }

    // Pausing and holding stop the queue from picking work up at all; what is enqueued simply waits in the line.
    public void Pause()
    {
        // Does not signal: the worker sees the flag on its next scan, and an item already running
        // finishes first.
        lock (_lock)
        {
            _paused = true;
        }
    }

    public void ResumeFromPause()
    {
        lock (_lock)
        {
            _paused = false;
        }
        _signal.Release();
    }

    /// <summary>
    /// A null or empty reason becomes `sign_in`, so a hold is never set to nothing by mistake.
    /// </summary>
    public void Hold(string reason)
    {
        lock (_lock)
        {
            _hold = string.IsNullOrEmpty(reason) ? "sign_in" : reason;
        }
    }

    /// <summary>
    /// Clears both the hold and any block, but not a pause.
    /// </summary>
    public void Release()
    {
        lock (_lock)
        {
            _hold = null;
            _blocked = false;
        }
        _signal.Release();
    }

    /// <summary>
    /// Returns false when the item merged into a pending one with the same key. On a merge, the due
    /// time is replaced, a null new local path keeps the old one, and `ForceConvert` is ORed. For
    /// example, a save at T queues due T+350; a second save at T+200 moves it to T+550.
    /// </summary>
    private bool Add(WorkItem item)
    {
        bool added = true;
        lock (_lock)
        {
            WorkItem dup = item.Key == null ? null : _items.FirstOrDefault(i => i.Key == item.Key);
            if (dup != null)
            {
                added = false;
                dup.DueUtc = item.DueUtc;
                dup.LocalPath = item.LocalPath ?? dup.LocalPath;
                dup.ForceConvert = dup.ForceConvert || item.ForceConvert;
                // The worker may already have read the file for this item. `Dirty` makes it
                // reschedule instead of removing the item when it finishes.
                if (ReferenceEquals(dup, _current))
                {
                    dup.Dirty = true;
                }
            }
            else
            {
                item.Seq = ++_seq;
                _items.Add(item);
            }
        }
        // Released even on a merge, so a sleeping worker recomputes its wait against the new due
        // time.
        _signal.Release();
        if (added)
        {
            _ctx.Publish(new QueueChanged());
        }
        return added;
    }

    /// <summary>
    /// The single worker loop. It returns when `ct` is cancelled, leaving unfinished items in the
    /// list.
    /// </summary>
    public async Task RunAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                WorkItem item = null;
                int waitMs = -1;
                lock (_lock)
                {
                    // While blocked, no item is chosen and `waitMs` stays -1, so the loop waits
                    // only on the semaphore.
                    if (!_blocked)
                    {
                        DateTime now = _ctx.Clock.UtcNow;
                        DateTime? soonest = null;
                        // The first due and eligible item in sequence order wins. An earlier item
                        // that is not yet due does not hold back later ones: an upload with seq 1
                        // due in 300 ms lets a delete with seq 2 that is due now run first.
                        foreach (WorkItem w in _items.OrderBy(i => i.Seq))
                        {
                            // A relist needs only the queue to be unpaused; every other kind also
                            // needs no hold.
                            bool eligible = w.Kind == WorkKind.Relist ? !_paused : !_paused && _hold == null;
                            if (!eligible)
                            {
                                continue;
                            }
                            if (w.DueUtc <= now)
                            {
                                item = w;
                                break;
                            }
                            if (soonest == null || w.DueUtc < soonest)
                            {
                                soonest = w.DueUtc;
                            }
                        }
                        if (item != null)
                        {
                            _current = item;
                        }
                        else if (soonest != null)
                        {
                            // The cast truncates and `Max` keeps the wait at least 1 ms. For
                            // example, 120.7 ms gives 120 and 0.4 ms gives 1.
                            waitMs = (int)Math.Max(1, (soonest.Value - now).TotalMilliseconds);
                        }
                    }
                }

                if (item != null)
                {
                    Disposition outcome;
                    try
                    {
                        // Runs outside the lock, so producers can keep adding and merging while
                        // the network call is in progress.
                        outcome = await ProcessAsync(item, ct).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        // Cancellation leaves the item in the list and ends the loop.
                        return;
                    }
                    catch (Exception ex)
                    {
                        // Any other exception is logged by type name only and counted as done, so
                        // an item that throws is dropped rather than retried in a loop.
                        _ctx.Log.Error("a queued change failed: " + ex.GetType().Name);
                        outcome = Disposition.Done;
                    }
                    bool removed = false;
                    lock (_lock)
                    {
                        _current = null;
                        // `Dirty` takes precedence over every outcome: the item gets a fresh
                        // debounce and stays queued whatever the processing returned.
                        if (item.Dirty)
                        {
                            item.Dirty = false;
                            item.DueUtc = _ctx.Clock.UtcNow.AddMilliseconds(DebounceMs);
                        }
                        else if (outcome == Disposition.Done)
                        {
                            _items.Remove(item);
                            removed = true;
                        }
                        else if (outcome == Disposition.Block)
                        {
                            _blocked = true;
                        }
                    }
                    if (removed)
                    {
                        _ctx.Publish(new QueueChanged());
                    }
                    continue;
                }

                // A known due time means waiting for that time or a signal, whichever comes first.
                // With nothing eligible, or while blocked, only a signal can wake the loop. After
                // processing, the `continue` above skips waiting entirely.
                if (waitMs > 0)
                {
                    await WaitAsync(waitMs, ct).ConfigureAwait(false);
                }
                else
                {
                    await _signal.WaitAsync(ct).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Races the clock delay against one semaphore wait and cancels the loser through the linked
    /// token. A signal that wins uses one count; when the delay wins, the cancelled semaphore wait
    /// takes nothing.
    /// </summary>
    private async Task WaitAsync(int milliseconds, CancellationToken ct)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        Task delay = _ctx.Clock.DelayAsync(milliseconds, linked.Token);
        Task signal = _signal.WaitAsync(linked.Token);
        await Task.WhenAny(delay, signal).ConfigureAwait(false);
        // `WhenAll` then observes both tasks, so the loser's cancellation is swallowed, and so is
        // an outer cancellation, which the loop condition checks next.
        linked.Cancel();
        try
        {
            await Task.WhenAll(delay, signal).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Every kind not listed falls through to the relist handler.
    /// </summary>
    private Task<Disposition> ProcessAsync(WorkItem item, CancellationToken ct)
    {
        return item.Kind switch
        {
            WorkKind.Upload => ProcessUploadAsync(item, ct),
            WorkKind.Delete => ProcessDeleteAsync(item, ct),
            WorkKind.FolderDelete => ProcessFolderDeleteAsync(item, ct),
            WorkKind.Move => ProcessMoveAsync(item, ct),
            _ => ProcessRelistAsync(ct),
        };
    }

    /// <summary>
    /// With no `RelistAsync` callback set, a relist item simply completes.
    /// </summary>
    private async Task<Disposition> ProcessRelistAsync(CancellationToken ct)
    {
        if (RelistAsync != null)
        {
            await RelistAsync(ct).ConfigureAwait(false);
        }
        return Disposition.Done;
    }

    /// <summary>
    /// Skips files that are gone or are placeholders not being forced. It then reads the file with
    /// lock retries, applies the size and create-only guards and sends the file through a paced
    /// stream. Finally it records the result, queues a follow-up if the file changed during the
    /// upload, and turns the file into an in-sync placeholder.
    /// </summary>
    private async Task<Disposition> ProcessUploadAsync(WorkItem item, CancellationToken ct)
    {
        string path = item.LocalPath;
        string vault = item.VaultPath;
        string name = VaultPathMapper.NameOf(vault);
        ILocalFileSystem fs = _ctx.Fs;

        // A file that vanished before its turn ends the item with no upload and no error.
        if (!fs.FileExists(path))
        {
            return Disposition.Done;
        }
        PlaceholderState state = _ctx.Platform.GetState(path);
        // Online and hydrated-in-sync placeholders are not uploaded unless the item asks for a
        // forced conversion.
        if (!item.ForceConvert
            && (state == PlaceholderState.PlaceholderOnline || state == PlaceholderState.PlaceholderHydratedInSync))
        {
            return Disposition.Done;
        }

        Stream stream = null;
        long length = 0;
        DateTime stamp;
        int attempt = 0;
        // Length and write time are read before opening, and are compared after the upload to
        // detect a save that landed meanwhile.
        while (true)
        {
            try
            {
                length = fs.GetLength(path);
                stamp = fs.GetLastWriteUtc(path);
                stream = fs.OpenRead(path);
                break;
            }
            catch (IOException ex) when (IsLocked(ex))
            {
                // Five delays of 100, 250, 500, 1000 and 2000 ms give six open attempts and 3850
                // ms of waiting before the item fails as `locked`.
                if (attempt >= UploadBackoffMs.Length)
                {
                    _ctx.Publish(new TransferFailed(name, TransferDirection.Up, 0, ApiOutcome.Refused, "locked"));
                    return Disposition.Done;
                }
                await _ctx.Clock.DelayAsync(UploadBackoffMs[attempt], ct).ConfigureAwait(false);
                attempt++;
            }
            catch (FileNotFoundException)
            {
                return Disposition.Done;
            }
            catch (DirectoryNotFoundException)
            {
                return Disposition.Done;
            }
            catch (IOException)
            {
                _ctx.Log.Warn("a file could not be read for upload");
                return Disposition.Done;
            }
            catch (UnauthorizedAccessException)
            {
                // Keyed as `read-denied` and passed to `RaiseOnce` rather than logged.
                _ctx.RaiseOnce("read-denied", "A file could not be read, so it was not uploaded.");
                return Disposition.Done;
            }
        }
        ApiResult uploaded;
        using (stream)
        {
            // An empty file where the drive has a document is not an edit, so it is not sent.
            if (state == PlaceholderState.NotPlaceholder
                && _ctx.Known.TryGet(vault, out KnownEntry staged)
                && !staged.IsFolder && staged.Size > 0
                && (length == 0 || (_ctx.IsAdoptCandidate(vault) && length < staged.Size)))
            {
                _ctx.Publish(new NeedsAttention("A file on this PC is smaller than the one in your drive, so it was not uploaded."));
                return Disposition.Done;
            }
            // A create-only upload leaves a file that the drive has gained since the item was
            // queued for adoption, rather than overwriting it.
            if (item.CreateOnly)
            {
                // Only an existing file blocks the create-only upload; a folder at that path or a
                // failed stat lets the upload go ahead.
                ApiResult<VaultEntry> existing = await _ctx.Api.StatAsync(vault, ct).ConfigureAwait(false);
                if (existing.IsOk && existing.Value is { IsFolder: false })
                {
                    // The file is noted again as an adopt candidate instead of being overwritten.
                    _ctx.NoteAdoptCandidate(vault);
                    return Disposition.Done;
                }
            }

            _ctx.Publish(new TransferStarted(name, TransferDirection.Up, length));
            // The paced stream owns the file stream (`ownsInner: true`), so disposing it also
            // closes the file.
            using (Stream uploadStream = new PacedReadStream(stream, _ctx.Policy, _ctx.Pacer, ownsInner: true))
            {
                uploaded = await _ctx.Api.UploadAsync(vault, uploadStream, length, ct).ConfigureAwait(false);
            }
        }
        if (!uploaded.IsOk)
        {
            // Offline and server-error outcomes become timed retries, refusals block the queue,
            // and everything else drops the item.
            return FailureDisposition(item, uploaded.Outcome, name, length, isUpload: true);
        }

        _ctx.ObservedOutcome(ApiOutcome.Ok);
        // Records the uploaded size with no modified time, and the path stops being an adopt
        // candidate.
        _ctx.Known.SetFile(vault, length, null);
        _ctx.RemoveAdoptCandidate(vault);
        // The drive now holds this upload, so a save that lands meanwhile goes up over it.
        item.CreateOnly = false;
        _ctx.Publish(new TransferFinished(name, TransferDirection.Up, length));

        // Another save landed while this one was uploading: the queued follow-up picks it up, and the file is left
        // as it now is rather than being marked in sync over a newer save.
        if (fs.FileExists(path) && (fs.GetLength(path) != length || fs.GetLastWriteUtc(path) != stamp))
        {
            EnqueueUpload(path, vault, item.ForceConvert);
            return Disposition.Done;
        }
        // A plain file, or a forced conversion, becomes a placeholder carrying the encoded vault
        // identity and is then marked in sync. An existing placeholder is only marked in sync.
        if (state == PlaceholderState.NotPlaceholder || item.ForceConvert)
        {
            PlatformResult converted = _ctx.Platform.Convert(path, VaultPathMapper.EncodeIdentity(vault));
            if (converted.IsOk)
            {
                PlatformResult marked = _ctx.Platform.SetInSync(path);
                // Only `Unavailable` results are reported; other failures to mark the file in sync
                // are not acted on.
                if (marked.Status == PlatformStatus.Unavailable)
                {
                    _ctx.ReportPlatform(marked);
                }
            }
            else if (converted.Status == PlatformStatus.Unavailable)
            {
                _ctx.ReportPlatform(converted);
            }
            else
            {
                // The `HResult` is logged as eight hex digits.
                _ctx.Log.Warn("an uploaded file could not be adopted as a placeholder (0x"
                              + converted.HResult.ToString("X8") + ")");
                _ctx.RaiseOnce("convert-refused",
                    "A file you saved could not be matched to your drive, so it was left as it is.");
            }
        }
        else
        {
            PlatformResult marked = _ctx.Platform.SetInSync(path);
            if (marked.Status == PlatformStatus.Unavailable)
            {
                _ctx.ReportPlatform(marked);
            }
        }
        return Disposition.Done;
    }

    /// <summary>
    /// Its length sets how many lock retries an upload gets before giving up.
    /// </summary>
    public static readonly int[] UploadBackoffMs = { 100, 250, 500, 1000, 2000 };

    /// <summary>
    /// Only these two `HResult` values send a read into the backoff loop; any other `IOException`
    /// ends the item.
    /// </summary>
    private static bool IsLocked(IOException ex)
    {
        return ex.HResult == unchecked((int)0x80070020) || ex.HResult == unchecked((int)0x80070021);
    }

    /// <summary>
    /// Maps a failed API outcome to what happens to the item. `Attempts` is negative for
    /// consecutive offline failures and positive for consecutive server errors.
    /// </summary>
    private Disposition FailureDisposition(WorkItem item, ApiOutcome outcome, string name, long bytes,
        bool isUpload)
    {
        _ctx.ObservedOutcome(outcome);
        switch (outcome)
        {
            case ApiOutcome.Offline:
                // Offline retries never give up. They only stretch out to the 60 s cap. They are
                // counted below zero, so they never use up the server-error attempts.
                item.Attempts = Math.Min(item.Attempts, 0) - 1;
                ScheduleRetry(item, OfflineDelayMs(-item.Attempts));
                return Disposition.Retry;
            case ApiOutcome.ServerError:
                // Attempts 1 to 4 retry after 5, 10, 20 and 40 s; the fifth reports the failure
                // and drops the item.
                item.Attempts = Math.Max(item.Attempts, 0) + 1;
                if (item.Attempts < MaxServerErrorAttempts)
                {
                    ScheduleRetry(item, OfflineDelayMs(item.Attempts));
                    return Disposition.Retry;
                }
                ReportFailure(name, bytes, outcome, isUpload, "server error");
                return Disposition.Done;
            case ApiOutcome.Unauthorized:
            case ApiOutcome.PlanRequired:
            case ApiOutcome.ReadOnly:
            case ApiOutcome.QuotaExceeded:
                // These outcomes block the whole queue. The item is kept and runs again after
                // `Resume` or `Release`.
                _ctx.PublishRefusal(outcome);
                if (isUpload)
                {
                    _ctx.Publish(new TransferFailed(name, TransferDirection.Up, bytes, outcome, "refused"));
                }
                return Disposition.Block;
            default:
                // Everything else, including `Refused`, `NotFound` and `TooLarge`, is reported
                // once and the item is dropped.
                ReportFailure(name, bytes, outcome, isUpload,
                    outcome == ApiOutcome.TooLarge ? "too large" : "refused");
                return Disposition.Done;
        }
    }

    private void ReportFailure(string name, long bytes, ApiOutcome outcome, bool isUpload, string detail)
    {
        if (isUpload)
        {
            _ctx.Publish(new TransferFailed(name, TransferDirection.Up, bytes, outcome, detail));
            return;
        }
        // A failure that is not an upload shows one general message instead of a per-file transfer
        // event.
        _ctx.RaiseOnce("change-refused", "A change could not be sent to your drive.");
    }

    /// <summary>
    /// Doubles 5000 ms once per attempt after the first and caps at 60000. Attempts 1, 2, 3, 4 and
    /// 5 or more give 5, 10, 20, 40 and 60 s; zero or less gives 5 s.
    /// </summary>
    private static int OfflineDelayMs(int attempts)
    {
        int ms = 5000;
        for (int i = 1; i < attempts && ms < 60000; i++)
        {
            ms *= 2;
        }
        return Math.Min(ms, 60000);
    }

    private void ScheduleRetry(WorkItem item, int milliseconds)
    {
        // Only moves the due time; the item stays in the list because its outcome is `Retry`.
        item.DueUtc = _ctx.Clock.UtcNow.AddMilliseconds(milliseconds);
    }

    private async Task<Disposition> ProcessMoveAsync(WorkItem item, CancellationToken ct)
    {
        string oldVault = item.OldVault;
        string newVault = item.VaultPath;

        // A known folder is moved child by child instead of with one call.
        if (_ctx.Known.IsFolder(oldVault))
        {
            return await MoveFolderAsync(item, ct).ConfigureAwait(false);
        }

        // The source is not on the remote. When it is not known at all it was never placed there, which is the
        // same situation as a file appearing, so it goes up instead of being lost.
        if (!_ctx.Known.TryGet(oldVault, out KnownEntry known) || known.IsFolder)
        {
            EnqueueUpload(item.LocalPath, newVault, forceConvert: false);
            return Disposition.Done;
        }

        // A known file is moved in place on the remote with a single call.
        ApiResult result = await _ctx.Api.MoveAsync(oldVault, newVault, ct).ConfigureAwait(false);
        if (result.IsOk)
        {
            _ctx.ObservedOutcome(ApiOutcome.Ok);
            _ctx.Known.Move(oldVault, newVault);
            // On success, the known map follows the rename before the local placeholder takes the
            // new identity.
            ReidentifyAfterMove(item.LocalPath, newVault, known);
            return Disposition.Done;
        }
        if (result.Outcome == ApiOutcome.Refused || result.Outcome == ApiOutcome.NotFound)
        {
            // The remote would not move it; a local copy that holds the content is uploaded again at its new path
            // rather than being left under a name nothing knows.
            _ctx.ObservedOutcome(result.Outcome);
            // The placeholder state is read only when the file exists; a missing file counts as
            // not a placeholder.
            PlaceholderState moveState = _ctx.Fs.FileExists(item.LocalPath)
                ? _ctx.Platform.GetState(item.LocalPath) : PlaceholderState.NotPlaceholder;
            // Any local copy except an online placeholder is uploaded at the new path with
            // `ForceConvert`, so it also becomes a placeholder there.
            if (_ctx.Fs.FileExists(item.LocalPath) && moveState != PlaceholderState.PlaceholderOnline)
            {
                EnqueueUpload(item.LocalPath, newVault, forceConvert: true);
                return Disposition.Done;
            }

            _ctx.Publish(new NeedsAttention("A renamed file could not be moved in your drive."));
            return Disposition.Done;
        }
        // Other outcomes pass 0 bytes and `isUpload: false`, so failures show a general message
        // rather than a transfer event.
        return FailureDisposition(item, result.Outcome, VaultPathMapper.NameOf(newVault), 0, isUpload: false);
    }

    private async Task<Disposition> MoveFolderAsync(WorkItem item, CancellationToken ct)
    {
        string oldFolder = item.OldVault;
        string newFolder = item.VaultPath;
        // Each known file under the old folder is moved on its own, in ordinal path order. The new
        // path swaps the prefix: with `/a` moving to `/b`, `/a/x/y.txt` becomes `/b/x/y.txt`.
        var descendants = _ctx.Known.FilesUnder(oldFolder).OrderBy(c => c.Path, StringComparer.Ordinal);
        bool refused = false;
        foreach (KnownEntry child in descendants)
        {
            string newPath = newFolder + child.Path.Substring(oldFolder.Length);
            if (_ctx.LocalOf(newPath) == null)
            {
                // This PC cannot represent the new path, so the file is left alone and noted as skipped.
                _ctx.NoteSkipped(newPath);
                continue;
            }

            ApiResult moved = await _ctx.Api.MoveAsync(child.Path, newPath, ct).ConfigureAwait(false);
            if (moved.IsOk)
            {
                _ctx.ObservedOutcome(ApiOutcome.Ok);
                _ctx.Known.Move(child.Path, newPath);
                // Markers move in the known map only; they have no local file to re-identify.
                if (!child.IsMarker)
                {
                    ReidentifyAfterMove(_ctx.LocalOf(newPath), newPath, child);
                }
            }
            else if (moved.Outcome == ApiOutcome.Refused || moved.Outcome == ApiOutcome.NotFound)
            {
                // One file the remote will not move does not stop the rest of the folder; it needs attention and
                // the folder is not removed locally over it.
                refused = true;
            }
            else
            {
                // Any other failure stops the loop. Children already moved keep their new known
                // entries, and the item is retried, blocked or dropped by the outcome.
                return FailureDisposition(item, moved.Outcome, VaultPathMapper.NameOf(newPath), 0, isUpload: false);
            }
        }
        if (refused)
        {
            _ctx.Publish(new NeedsAttention("A renamed folder could not be fully moved in your drive."));
            return Disposition.Done;
        }
        // The folder markers and the remembered places under the old name go once the move has worked through
        // every child; a partial move keeps them so the next comparison still sees what is where.
        _ctx.Known.RemoveTree(oldFolder);
        return Disposition.Done;
    }

    /// <summary>
    /// Only an existing placeholder is updated. It gets the new name and identity while keeping the
    /// known size and modified time, or now when no time is known.
    /// </summary>
    private void ReidentifyAfterMove(string newLocal, string newVault, KnownEntry known)
    {
        if (newLocal == null || !_ctx.Fs.FileExists(newLocal))
        {
            return;
        }
        PlaceholderState state = _ctx.Platform.GetState(newLocal);
        if (state == PlaceholderState.NotPlaceholder)
        {
            return;
        }
        var entry = new PlaceholderEntry
        {
            Name = VaultPathMapper.NameOf(newVault),
            IsDirectory = false,
            Size = known.Size,
            ModifiedUtc = known.ModifiedUtc ?? _ctx.Clock.UtcNow,
            Identity = VaultPathMapper.EncodeIdentity(newVault),
        };
        PlatformResult result = _ctx.Platform.UpdatePlaceholder(newLocal, entry, false);
        // An unavailable platform is reported; any other failure is only logged.
        if (result.Status == PlatformStatus.Unavailable)
        {
            _ctx.ReportPlatform(result);
        }
        else if (!result.IsOk)
        {
            _ctx.Log.Warn("a renamed placeholder could not be given its new identity (0x"
                          + result.HResult.ToString("X8") + ")");
        }
    }

    private async Task<Disposition> ProcessDeleteAsync(WorkItem item, CancellationToken ct)
    {
        string vault = item.VaultPath;
        // Only a known plain file is deleted; folders, markers and unknown paths end the item at
        // once.
        if (!_ctx.Known.TryGet(vault, out KnownEntry known) || known.IsFolder || known.IsMarker)
        {
            return Disposition.Done;
        }
        // A file that is back at its path by the time the delete runs is still wanted, so the remote copy stays.
        if (item.LocalPath != null && _ctx.Fs.FileExists(item.LocalPath))
        {
            return Disposition.Done;
        }
        ApiResult result = await _ctx.Api.DeleteAsync(vault, ct).ConfigureAwait(false);
        // `NotFound` counts as success, since the file is gone either way, and its known entry is
        // removed.
        if (result.IsOk || result.Outcome == ApiOutcome.NotFound)
        {
            _ctx.ObservedOutcome(ApiOutcome.Ok);
            _ctx.Known.Remove(vault);
            return Disposition.Done;
        }
        return FailureDisposition(item, result.Outcome, VaultPathMapper.NameOf(vault), 0, isUpload: false);
    }

    private async Task<Disposition> ProcessFolderDeleteAsync(WorkItem item, CancellationToken ct)
    {
        string folder = item.VaultPath;
        // If the folder exists locally again, the delete is dropped.
        if (_ctx.Fs.DirectoryExists(item.LocalPath))
        {
            return Disposition.Done;
        }
        IReadOnlyList<KnownEntry> files = _ctx.Known.FilesUnder(folder);
        // Non-marker files go first, deepest first, then markers deepest first, with ordinal order
        // within one depth. Files therefore leave before the markers of the folders holding them.
        var ordered = files.Where(c => !c.IsMarker).OrderByDescending(c => Depth(c.Path))
                           .ThenBy(c => c.Path, StringComparer.Ordinal)
                           .Concat(files.Where(c => c.IsMarker).OrderByDescending(c => Depth(c.Path))
                                        .ThenBy(c => c.Path, StringComparer.Ordinal));
        ApiOutcome? stopped = null;
        var keptLocal = new HashSet<string>(StringComparer.Ordinal);
        foreach (KnownEntry child in ordered)
        {
            // A file with a copy still here is kept; deleting it on the remote now could lose a write that has
            // not reached the drive yet.
            if (!child.IsMarker)
            {
                string local = _ctx.LocalOf(child.Path);
                if (local != null && _ctx.Fs.FileExists(local))
                {
                    keptLocal.Add(child.Path);
                    continue;
                }
            }
            ApiResult deleted = await _ctx.Api.DeleteAsync(child.Path, ct).ConfigureAwait(false);
            // Every result is reported to the context, failures included.
            _ctx.ObservedOutcome(deleted.Outcome);
            if (deleted.IsOk || deleted.Outcome == ApiOutcome.NotFound)
            {
                _ctx.Known.Remove(child.Path);
                continue;
            }
            // Offline or a refusal stops the sweep. Any other failure skips that child, which then
            // shows up as kept back in the listing below.
            if (deleted.Outcome == ApiOutcome.Offline || _ctx.IsRefusal(deleted.Outcome))
            {
                stopped = deleted.Outcome;
                break;
            }
        }
        if (stopped == ApiOutcome.Offline)
        {
            // Offline retries after 30 s; a refusal blocks the queue instead.
            return RetryFolder(item);
        }
        if (stopped is { } outcome)
        {
            _ctx.PublishRefusal(outcome);
            return Disposition.Block;
        }
        // Whatever the remote still lists under the folder afterwards and this PC does not know was added
        // elsewhere, and is recreated on disk rather than removed; the sweep is paged so the tail of a folder
        // that is not empty is not abandoned.
        var leftover = new List<VaultEntry>();
        // The callback returns true to keep reading pages, so every remaining entry is collected.
        ApiOutcome listed = await RemoteListing.ReadAllAsync(_ctx.Api, folder, page =>
        {
            leftover.AddRange(page.Entries);
            return true;
        }, ct).ConfigureAwait(false);
        _ctx.ObservedOutcome(listed);
        if (listed == ApiOutcome.NotFound)
        {
            // A folder the remote no longer has is treated as an empty listing.
            listed = ApiOutcome.Ok;
        }
        if (listed != ApiOutcome.Ok)
        {
            if (_ctx.IsRefusal(listed))
            {
                _ctx.PublishRefusal(listed);
                return Disposition.Block;
            }
            return RetryFolder(item);
        }

        bool keptBack = false;
        var repopulate = new List<VaultEntry>();
        foreach (VaultEntry child in leftover)
        {
            // A null path is looked up as an empty string.
            string path = child.Path ?? "";
            if (_ctx.Known.Contains(path))
            {
                // A known entry the drive still lists was not removed, unless it was kept here on purpose.
                if (!keptLocal.Contains(path))
                {
                    keptBack = true;
                }
                continue;
            }
            repopulate.Add(child);
        }
        // The folder's known tree is removed only when nothing was kept locally and nothing known
        // was left behind.
        if (!keptBack && keptLocal.Count == 0)
        {
            _ctx.Known.RemoveTree(folder);
        }
        if (repopulate.Count > 0)
        {
            _writer.Apply(repopulate, null);
            // Entries added elsewhere are written back as placeholders, and the folder is
            // announced as kept.
            _ctx.Publish(new FolderKept(folder));
        }
        if (keptBack)
        {
            // The flag lives on the item, so retries of the same item raise the message only once.
            if (!item.AttentionRaised)
            {
                item.AttentionRaised = true;
                _ctx.Publish(new NeedsAttention("A deleted folder could not be fully removed from your drive."));
            }
            return RetryFolder(item);
        }
        return Disposition.Done;
    }

    private Disposition RetryFolder(WorkItem item)
    {
        // Counts the attempt, but the delay is always the fixed 30 s.
        item.Attempts++;
        ScheduleRetry(item, FolderRetryMs);
        return Disposition.Retry;
    }

    private static int Depth(string path)
    {
        // Counts `/` characters, so `/a/b.txt` has depth 2.
        int depth = 0;
        foreach (char ch in path)
        {
            if (ch == '/')
            {
                depth++;
            }
        }
        return depth;
    }
}

/// <summary>
/// Outcome of mapping a path. Only `Success` sets `Ok` and `Path`. `Refuse` carries a reason, and
/// `Outside` sets `IsOutside` with a fixed reason. The private setters mean these factories are the
/// only way to build one.
/// </summary>
public sealed class MapResult
{
    public bool Ok { get; private set; }
    public bool IsOutside { get; private set; }
    public string Path { get; private set; }
    public string Reason { get; private set; }

    public static MapResult Success(string path)
    {
        return new MapResult { Ok = true, Path = path };
    }

    public static MapResult Refuse(string reason)
    {
        return new MapResult { Ok = false, Reason = reason };
    }

    public static MapResult Outside()
    {
        return new MapResult { Ok = false, IsOutside = true, Reason = "outside the drive folder" };
    }
}
