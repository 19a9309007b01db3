using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SolviDor.Core.Api;
using SolviDor.Core.Platform;
using SolviDor.Core.Studio;

namespace SolviDor.Core.Engine;

/// <summary>
/// The sync engine.
///
/// The vault is the authority. Remote changes are pulled and applied as
/// placeholders, and files are read from the vault on demand through the
/// drive's fetch-data callback. Local changes are queued and sent to the
/// vault.
/// </summary>
public sealed class SyncEngine : IHydrationHandler, IEngineControl, IDisposable
{
    private readonly EngineContext _ctx;
    private readonly ILocalChangeSource _changes;
    private readonly EngineOptions _options;
    private readonly PlaceholderWriter _writer;
    private readonly UploadQueue _queue;
    private readonly HydrationRunner _hydration;
    private readonly RemoteFollower _follower;
    private readonly AdoptRunner _adopt;

    private CancellationTokenSource _cts;
    private int _inflight;
    private int _listing;
    private readonly SemaphoreSlim _listingGate = new SemaphoreSlim(1, 1);
    private bool _stopped;
    private readonly List<Task> _background = new List<Task>();

    public SyncEngine(ICloudFilesPlatform platform, ILocalFileSystem fileSystem, IVaultApi api,
        IEngineEvents events, ILog log, string syncRoot, ILocalChangeSource changes,
        IClock clock, EngineOptions options = null)
    {
        _options = options ?? new EngineOptions();
        _ctx = new EngineContext(platform, fileSystem, api, events, log, clock, syncRoot,
            _options.StoragePolicy, _options.BandwidthPacer);
        _changes = changes;
        _writer = new PlaceholderWriter(_ctx);
        _queue = new UploadQueue(_ctx, _writer);
        // The queue lists again through the same gated path as the engine, so a queued relist
        // never overlaps a running listing.
        _queue.RelistAsync = RelistInternalAsync;
        _hydration = new HydrationRunner(_ctx);
        _follower = new RemoteFollower(_ctx, _queue, _writer);
        _adopt = new AdoptRunner(_ctx, _queue, _writer);
    }

    /// <summary>Names that could not be placed on this system, counted for the operator.</summary>
    public int SkippedNames
    {
        get { return _ctx.SkippedCount; }
    }

    public KnownEntries Known
    {
        get { return _ctx.Known; }
    }

    public IReadOnlyCollection<string> AdoptCandidates
    {
        get { return _ctx.AdoptCandidates; }
    }

    public int PendingWork
    {
        get { return _queue.PendingCount; }
    }

    public int PendingCount
    {
        get { return _queue.PendingCount; }
    }

    public async Task<bool> StartAsync(CancellationToken ct)
    {
        // Linked so both the caller's token and StopAsync cancel the background work.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        PlatformResult reg = _ctx.Platform.Register(_ctx.SyncRoot, "SolviDor");
        if (!reg.IsOk)
        {
            _ctx.ReportPlatform(reg);
            return false;
        }

        PlatformResult con = _ctx.Platform.Connect(_ctx.SyncRoot, this);
        if (!con.IsOk)
        {
            _ctx.ReportPlatform(con);
            return false;
        }

        // Local watching begins before the first listing; changes seen meanwhile go into the queue
        // started just below.
        _changes.Start(OnLocalChange);

        _background.Add(Task.Run(() => _queue.RunAsync(_cts.Token)));

        // The Drive top level always exists locally so the drive is not an
        // empty folder. It is made as a directory before any listing, and
        // only then converted. A folder that is already there is left as it
        // is.
        string topFolder = VaultPathMapper.DriveFolder(_ctx.SyncRoot);
        if (!_ctx.Fs.DirectoryExists(topFolder))
        {
            _ctx.Fs.CreateDirectory(topFolder);
            // Only an unavailable platform stops the start; other conversion failures are
            // tolerated and the listing still runs.
            PlatformResult conv = _ctx.Platform.ConvertFolder(topFolder, new byte[0]);
            if (conv.Status == PlatformStatus.Unavailable)
            {
                _ctx.ReportPlatform(conv);
                return false;
            }
        }

        bool ok = await RunListingAsync(_cts.Token).ConfigureAwait(false);

        // The follower starts only after the first listing, so remote changes apply on top of a
        // complete picture.
        if (_options.EnableRemoteFollow && !_ctx.PlatformDown)
            _background.Add(Task.Run(() => _follower.RunAsync(_cts.Token)));

        return ok;
    }

    /// <summary>
    /// Re-lists the vault and applies what has changed, without restarting
    /// the engine.
    /// </summary>
    public Task<bool> RelistAsync(CancellationToken ct)
    {
        return RunListingAsync(ct);
    }

    /// <summary>
    /// Lets queued uploads, moves and deletes go ahead.
    /// </summary>
    public void ResumeUploads()
    {
        _queue.Resume();
    }

    /// <summary>
    /// Pauses the upload queue and the remote follower.
    /// </summary>
    public void Pause()
    {
        _queue.Pause();
        _follower.Pause();
    }

    /// <summary>
    /// Applies the remote changes the follower held meanwhile, then lets the
    /// paused work resume, so a file changed on both sides becomes a conflict
    /// copy before its local upload could overwrite the drive's version; if
    /// the hold overflowed, the drive is listed again.
    /// </summary>
    public void Resume()
    {
        // Before StartAsync there is no token source, so the held changes are applied without
        // cancellation.
        CancellationToken ct = _cts == null ? CancellationToken.None : _cts.Token;
        // Locked because StopAsync copies this list under the same lock while tasks may still be
        // added.
        lock (_background)
        {
            _background.Add(Task.Run(async () =>
            {
                try
                {
                    bool queued = await _follower.ResumeAsync(ct).ConfigureAwait(false);
                    if (queued)
                        _queue.EnqueueRelist();
                }
                catch (OperationCanceledException) { }
                catch (Exception ex) { _ctx.Log.Error("the changes held during a pause could not be applied: " + ex.GetType().Name); }
                finally { _queue.ResumeFromPause(); }
            }));
        }
    }

    public void HoldUploads(string reason)
    {
        _queue.Hold(reason);
    }

    public void ReleaseUploads()
    {
        _queue.Release();
    }

    public void Stop()
    {
        StopAsync().GetAwaiter().GetResult();
    }

    /// <summary>
    /// Waits until every queued and in-flight operation has finished, so a
    /// caller that needs the engine quiet can do so without stopping it. The
    /// wait is on the engine's own counters; it gives up with a
    /// TimeoutException once the given time has passed.
    /// </summary>
    public async Task WaitIdleAsync(int timeoutMilliseconds = 15000)
    {
        // Wall-clock time is used here, not the injected clock.
        DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);
        int quiet = 0;
        while (DateTime.UtcNow < deadline)
        {
            bool idle = Volatile.Read(ref _inflight) == 0
                && Volatile.Read(ref _listing) == 0
                && _queue.PendingCount == 0;
            // Several quiet samples in a row, so a thread that is about to
            // pick up the next item is not counted as finished.
            quiet = idle ? quiet + 1 : 0;
            // Three quiet samples 10 ms apart, so at least about 20 ms of observed idleness.
            if (quiet >= 3)
                return;
            await Task.Delay(10).ConfigureAwait(false);
        }
        // Work still in flight is not cancelled on timeout; only the wait ends.
        throw new TimeoutException("The engine was still busy after " + timeoutMilliseconds + " ms.");
    }

    public async Task StopAsync()
    {
        // A second Stop or Dispose returns at once, so Disconnect runs once per engine.
        if (_stopped)
            return;
        _stopped = true;

        if (_cts != null)
            _cts.Cancel();
        _changes.Stop();

        Task[] tasks;
        lock (_background)
            tasks = _background.ToArray();
        // Awaited before Disconnect so no runner still uses the platform after it is gone.
        try { await Task.WhenAll(tasks).ConfigureAwait(false); }
        catch (OperationCanceledException) { }

        _ctx.Platform.Disconnect();
    }

    public void Dispose()
    {
        StopAsync().GetAwaiter().GetResult();
    }

    // ---------- hydration: the on-demand data flow ----------

    public void OnFetchData(HydrationRequest request)
    {
        CancellationToken token = _cts == null ? CancellationToken.None : _cts.Token;
        // Counted before the task starts so WaitIdleAsync cannot see zero between the callback and
        // the read.
        Interlocked.Increment(ref _inflight);
        Task.Run(async () =>
        {
            try { await _hydration.RunAsync(request, token).ConfigureAwait(false); }
            catch (Exception ex)
            {
                _ctx.Log.Error("a read failed: " + ex.GetType().Name);
                // The request is failed explicitly so the reading application is not left waiting
                // for data.
                _ctx.Platform.FailHydration(request, "unexpected failure");
            }
            finally { Interlocked.Decrement(ref _inflight); }
        });
    }

    public void OnCancel(HydrationRequest request)
    {
        _hydration.Cancel(request.TransferKey);
    }

    private Task RelistInternalAsync(CancellationToken ct)
    {
        return RunListingAsync(ct);
    }

    private async Task<bool> RunListingAsync(CancellationToken ct)
    {
        // One listing at a time; a cancelled wait throws before the counter is raised, so the
        // finally never runs for it.
        await _listingGate.WaitAsync(ct).ConfigureAwait(false);
        Interlocked.Increment(ref _listing);
        try
        {
        if (_ctx.PlatformDown)
            return false;

        int total = 0;
        ApiOutcome outcome = await RemoteListing.ReadAllAsync(_ctx.Api, null, page =>
            {
                // Copied per page so progress counts from the entries already applied, e.g. 200
                // after two pages of 100, plus handled.
                int before = total;
                _writer.Apply(page.Entries, handled => _ctx.Publish(new ListingProgress(before + handled, false)));
                total += page.Entries.Count;
                // Returning false stops paging once the platform fails part way through.
                return !_ctx.PlatformDown;
            }, ct).ConfigureAwait(false);

        // Every listing outcome updates online state, including failures.
        _ctx.ObservedOutcome(outcome);
        if (outcome != ApiOutcome.Ok)
        {
            // A refusal is reported with its meaning. Anything else here is a
            // network or server failure and stays a listing outcome.
            if (_ctx.IsRefusal(outcome))
                _ctx.PublishRefusal(outcome);
            return false;
        }
        if (_ctx.PlatformDown)
            return false;

        // Only once the vault has been read whole: run the adopt pass, then
        // bring in files that exist on disk but are not yet known.
        if (!_ctx.PlatformDown)
        {
            // Adoption runs before the local scan so candidates are decided before unknown local
            // files are queued.
            _adopt.RunAll();

            LocalScan.Run(_ctx, _queue);
        }

        if (_ctx.PlatformDown)
            return false;

        _ctx.Publish(new ListingProgress(total, true));
        return true;
        }
        finally
        {
            Interlocked.Decrement(ref _listing);
            _listingGate.Release();
        }
    }

    // ---------- local changes ----------

    private void OnLocalChange(LocalChange change)
    {
        try
        {
            if (_ctx.PlatformDown)
                return;

            switch (change.Kind)
            {
                case LocalChangeKind.Overflow:
                    // Anything the moves were going to resolve is not trusted
                    // any more; the listing is the authority.
                    _ctx.ClearExpectations();
                    _ctx.Log.Warn("the file watcher lost events; the drive will be listed again");
                    _queue.EnqueueRelist();
                    break;
                case LocalChangeKind.Created:
                case LocalChangeKind.Changed:
                    HandleChanged(change.Path);
                    break;
                case LocalChangeKind.Deleted:
                    HandleDeleted(change.Path);
                    break;
                case LocalChangeKind.Renamed:
                    HandleRenamed(change.OldPath, change.Path);
                    break;
            }
        }
        catch (Exception ex)
        {
            _ctx.Log.Error("a local change could not be handled: " + ex.GetType().Name);
        }
    }

    private void HandleChanged(string fullPath)
    {
        MapResult m = _ctx.VaultOf(fullPath);
        if (!m.Ok)
        {
            // Paths outside the root are ignored quietly; only names inside it that cannot map are
            // counted as skipped.
            if (!m.IsOutside)
                _ctx.NoteSkipped(fullPath);
            return;
        }
        if (UploadQueue.IsIgnoredPath(m.Path))
            return;
        if (_ctx.Fs.DirectoryExists(fullPath))
            return; // folders are tracked through listing and moves, not writes
        _queue.EnqueueUpload(fullPath, m.Path, false);
    }

    private void HandleDeleted(string fullPath)
    {
        MapResult m = _ctx.VaultOf(fullPath);
        if (!m.Ok)
            return;
        string vaultPath = m.Path;

        // Folders are checked first; a file entry alone would otherwise miss the children deleted
        // with it.
        if (_ctx.Known.IsFolder(vaultPath))
        {
            _queue.EnqueueFolderDelete(vaultPath, fullPath);
            return;
        }

        // Markers and unknown paths queue no delete of their own but still go on to the folder
        // check.
        if (_ctx.Known.TryGet(vaultPath, out KnownEntry entry) && !entry.IsFolder && !entry.IsMarker)
            _queue.EnqueueDelete(vaultPath, fullPath);

        // A known folder above this path may have gone along with it.
        InferFolderDelete(vaultPath);
    }

    /// <summary>
    /// Looks for the topmost known folder above this path that no longer
    /// exists on disk and queues its deletion. One candidate is enough: its
    /// own children are handled with it.
    /// </summary>
    private void InferFolderDelete(string vaultPath)
    {
        string[] parts = vaultPath.Split('/');
        string acc = "";
        // The last part is the path itself and is skipped; the walk goes from the top down so the
        // highest gone folder is chosen.
        for (int i = 0; i < parts.Length - 1; i++)
        {
            acc = acc.Length == 0 ? parts[i] : acc + "/" + parts[i];
            if (!_ctx.Known.IsFolder(acc))
                continue;
            string local = _ctx.LocalOf(acc);
            // A folder that cannot be mapped locally or still exists on disk is passed over.
            if (local == null || _ctx.Fs.DirectoryExists(local))
                continue;
            _queue.EnqueueFolderDelete(acc, local);
            return;
        }
    }

    private void HandleRenamed(string oldFull, string newFull)
    {
        // Matched on full local paths, as the engine announced them, before any mapping.
        if (_ctx.ConsumeExpectedMove(oldFull, newFull))
            return;

        MapResult oldMap = _ctx.VaultOf(oldFull);
        MapResult newMap = _ctx.VaultOf(newFull);

        if (!newMap.Ok)
        {
            // Moved out of the drive root: to the local recycle bin, or out of
            // the sync folder. Either way the vault no longer has it here.
            if (newMap.IsOutside && oldMap.Ok)
            {
                HandleDeleted(oldFull);
                return;
            }
            if (!newMap.IsOutside)
                _ctx.NoteSkipped(newFull);
            return;
        }

        if (!oldMap.Ok)
        {
            // Coming from a name that could not be placed, the new file is treated as a fresh
            // write.
            HandleChanged(newFull);
            return;
        }
        if (UploadQueue.IsIgnoredPath(newMap.Path))
            return;
        if (UploadQueue.IsIgnoredPath(oldMap.Path))
        {
            // A file renamed from an ignored name is new to the vault, so it is uploaded, not
            // moved.
            HandleChanged(newFull);
            return;
        }

        _queue.EnqueueMove(oldMap.Path, newMap.Path, oldFull, newFull);
    }
}
