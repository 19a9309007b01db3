using SolviDor.Core.Api;
using SolviDor.Core.Platform;

namespace SolviDor.Core.Engine;

/// <summary>
/// Brings the drive's remote changes onto this computer while it is running.
///
/// Two paths run side by side: the live stream and the poll. The poll is the backstop
/// and runs in every case, including while the stream is down.
/// </summary>
internal sealed class RemoteFollower
{
    /// <summary>How often the activity log is asked.</summary>
    public const int PollPeriodMs = 2500;
    /// <summary>
    /// A dropped or normally ended stream waits this long before it is reopened.
    /// </summary>
    private const int StreamRetryMs = 3000;
    /// <summary>
    /// A failure the drive reports as an API outcome waits longer than a plain dropped connection.
    /// </summary>
    private const int StreamRefusedRetryMs = 5000;

    /// <summary>
    /// Seen event keys kept while the client runs, so a change that arrives on both paths is applied once.
    /// The set is cleared when it grows past this bound.
    /// </summary>
    private const int SeenLimit = 4000;

    private readonly EngineContext _ctx;
    private readonly UploadQueue _queue;
    private readonly PlaceholderWriter _writer;
    /// <summary>
    /// Serialises HandleAsync and ResumeAsync, so the stream and the poll never apply changes at
    /// the same time and the hold is never read while it is being filled.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    // Held while paused. Bounded, so the hold cannot grow without limit.
    private readonly List<VaultEvent> _held = new();
    private const int HeldLimit = 5000;
    /// <summary>
    /// Set once the hold is full and a change had to be dropped; ResumeAsync reports it and resets
    /// it.
    /// </summary>
    private bool _heldOverflow;

    /// <summary>
    /// Ordinal, because event keys are compared exactly as sent, including the case of the path.
    /// </summary>
    private readonly HashSet<string> _seen = new(StringComparer.Ordinal);
    private volatile bool _paused;

    /// <summary>Holds remote changes until <see cref="ResumeAsync"/>.</summary>
    public void Pause() => _paused = true;

    /// <summary>
    /// Applies the held changes. True when the hold overflowed and later changes were dropped.
    /// </summary>
    public async Task<bool> ResumeAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Unpausing inside the gate means a change that arrives now waits on the gate and is
            // applied after the held ones, so the order is kept.
            _paused = false;
            // The hold is copied and cleared before it is applied, so the list being walked is
            // never the list that is filled.
            var held = new List<VaultEvent>(_held);
            _held.Clear();
            var overflow = _heldOverflow;
            _heldOverflow = false;
            // Held changes pass through ApplyOneAsync with its seen check, so one also delivered
            // by the other path while paused is applied once.
            foreach (var ev in held) await ApplyOneAsync(ev, ct).ConfigureAwait(false);
            return overflow;
        }
        finally { _gate.Release(); }
    }

    public RemoteFollower(EngineContext ctx, UploadQueue queue, PlaceholderWriter writer)
    {
        _ctx = ctx; _queue = queue; _writer = writer;
    }

    /// <summary>Runs the live stream and the poll until <paramref name="ct"/> is cancelled.</summary>
    public async Task RunAsync(CancellationToken ct)
    {
        // Each loop gets its own task and watches ct itself, so one loop failing to start does not
        // stop the other.
        var stream = Task.Run(() => RunStreamAsync(ct), CancellationToken.None);
        var poll = Task.Run(() => RunPollAsync(ct), CancellationToken.None);
        // WhenAll waits for both loops; cancellation ends them quietly, and any other fault still
        // reaches the caller.
        try { await Task.WhenAll(stream, poll).ConfigureAwait(false); }
        catch (OperationCanceledException) { /* shutdown */ }
    }

    private async Task RunStreamAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await foreach (var ev in _ctx.Api.OpenEventsAsync(ct).WithCancellation(ct).ConfigureAwait(false))
                {
                    // Each event received counts as a success, so the context's view of the drive
                    // recovers while the stream is up.
                    _ctx.ObservedOutcome(ApiOutcome.Ok);
                    await HandleAsync(ev, ct).ConfigureAwait(false);
                }
                // A stream that ends normally is reopened after a pause, so a failing server
                // is not reconnected in a tight loop.
                await _ctx.Clock.DelayAsync(StreamRetryMs, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { return; }
            catch (ApiException ex)
            {
                _ctx.ObservedOutcome(ex.Outcome);
                // Only outcomes the context classes as refusals are published; any other failure
                // is just recorded and retried.
                if (_ctx.IsRefusal(ex.Outcome)) _ctx.PublishRefusal(ex.Outcome);
                if (!await TryDelayAsync(StreamRefusedRetryMs, ct).ConfigureAwait(false)) return;
            }
            catch (Exception)
            {
                // A dropped stream is routine on a long-lived connection. Reconnect; the poll covers the gap.
                if (!await TryDelayAsync(StreamRetryMs, ct).ConfigureAwait(false)) return;
            }
        }
    }

    /// <summary>Waits; false when the wait was cancelled.</summary>
    private async Task<bool> TryDelayAsync(int milliseconds, CancellationToken ct)
    {
        try { await _ctx.Clock.DelayAsync(milliseconds, ct).ConfigureAwait(false); return true; }
        catch (OperationCanceledException) { return false; }
    }

    private async Task RunPollAsync(CancellationToken ct)
    {
        // Null asks for the activity log from its start; after that only a non-empty LastId moves
        // the position forward.
        string? lastId = null;
        while (!ct.IsCancellationRequested)
        {
            // The wait is INSIDE the loop, not at its foot, so the guard below cannot turn this into a spin.
            if (!await TryDelayAsync(PollPeriodMs, ct).ConfigureAwait(false)) return;

            try
            {
                var result = await _ctx.Api.PollActivityAsync(lastId, ct).ConfigureAwait(false);
                _ctx.ObservedOutcome(result.Outcome);
                if (!result.IsOk)
                {
                    if (_ctx.IsRefusal(result.Outcome)) _ctx.PublishRefusal(result.Outcome);
                    // Continue goes back to the delay at the top, so a failing poll is retried
                    // every period, not at once.
                    continue;
                }

                var page = result.Value;
                // A successful result with no page keeps lastId unchanged and asks again next
                // period.
                if (page is null) continue;
                if (page.Events is not null)
                    foreach (var ev in page.Events) await HandleAsync(ev, ct).ConfigureAwait(false);
                // The position moves only after every event of the page was handled with the
                // platform up, so a cancelled or dropped page is asked for again.
                if (!_ctx.PlatformDown && !string.IsNullOrEmpty(page.LastId)) lastId = page.LastId;
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                // Only the exception type is logged; the loop keeps running, since the poll is the
                // backstop.
                _ctx.Log.Warn("the activity poll failed: " + ex.GetType().Name);
            }
        }
    }

    /// <summary>Applies one remote change. Holds it while paused.</summary>
    public async Task HandleAsync(VaultEvent remote, CancellationToken ct)
    {
        // While the platform is down, changes are dropped and not held; the poll is the path that
        // picks them up later.
        if (remote is null || string.IsNullOrEmpty(remote.Path) || _ctx.PlatformDown) return;

        // Changes inside the drive's trash are never applied.
        if (SystemTrash.IsTrashPath(remote.Path)) return;

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Paused: hold the change, up to the limit.
            if (_paused)
            {
                // Example: with 5000 changes held, the 5001st is dropped and the overflow flag is
                // set.
                if (_held.Count < HeldLimit) _held.Add(remote);
                else _heldOverflow = true;
                return;
            }
            await ApplyOneAsync(remote, ct).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    private async Task ApplyOneAsync(VaultEvent remote, CancellationToken ct)
    {
        // Junk files are never applied.
        if (JunkFiles.IsJunkPath(remote.Path)) return;

        // The key is marked before the change is applied, so a change that fails is not tried
        // again by the other path.
        if (!MarkSeen(remote)) return;

        try
        {
            if (remote.Kind == VaultEventKind.Deleted)
            {
                ApplyDelete(remote.Path);
            }
            else
            {
                await ApplyWriteAsync(remote, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // A single failed change is logged and skipped, so the stream and the poll keep
            // running.
            _ctx.Log.Error("a remote change could not be applied: " + ex.GetType().Name);
        }
    }

    /// <summary>True when this change has not been seen before; false when it can be skipped.</summary>
    private bool MarkSeen(VaultEvent remote)
    {
        // An event id is preferred; without one, kind, path, size and modified time form the key,
        // and a missing time counts as zero.
        var key = !string.IsNullOrEmpty(remote.Id)
            ? "id|" + remote.Id
            : "sig|" + remote.Kind + "|" + remote.Path + "|" + remote.Size
                + "|" + (remote.ModifiedUtc?.Ticks ?? 0);

        // Past 4000 keys the whole set is dropped, so memory stays bounded; a change seen again
        // after that is applied again.
        if (_seen.Count > SeenLimit) _seen.Clear();
        return _seen.Add(key);
    }

    private async Task ApplyWriteAsync(VaultEvent remote, CancellationToken ct)
    {
        var vault = remote.Path;
        var mapped = VaultPathMapper.ToLocal(_ctx.SyncRoot, vault);
        // A path with no local home is recorded as skipped and never written.
        if (!mapped.Ok) { _ctx.NoteSkipped(vault); return; }
        var local = mapped.Path;

        // A folder keep-marker: the change belongs to its folder, which is claimed and created.
        if (VaultPathMapper.NameOf(vault) == ".keep")
        {
            var folder = VaultPathMapper.ParentOf(vault);
            // The folder is created only when this path can be claimed; the root has an empty
            // parent and is never claimed.
            if (folder.Length > 0 && _ctx.TryClaim(folder))
            {
                _ctx.Known.SetMarker(folder, 0);
                _writer.EnsureFolder(folder);
            }
            return;
        }

        var size = remote.Size;
        var modified = remote.ModifiedUtc;

        // The event carries no size. Ask the drive for it so the placeholder is real.
        if (size < 0)
        {
            var st = await _ctx.Api.StatAsync(vault, ct).ConfigureAwait(false);
            _ctx.ObservedOutcome(st.Outcome);
            // A failed stat, a missing entry or a folder ends the change here, without an update.
            if (!st.IsOk || st.Value is null || st.Value.IsFolder) return;
            size = st.Value.Size;
            modified = st.Value.ModifiedUtc ?? modified;
        }

        var exists = _ctx.Fs.FileExists(local);
        // Same size, with either time missing or both equal, counts as already in step, so nothing
        // is rewritten.
        if (exists && _ctx.Known.TryGet(vault, out var known)
            && !known.IsFolder && known.Size == size
            && (known.ModifiedUtc is null || modified is null || known.ModifiedUtc == modified))
        {
            // Fills in a modified time that was missing from the record, so later comparisons can
            // use it.
            if (known.ModifiedUtc is null && modified is not null) _ctx.Known.SetFile(vault, size, modified);
            return;  // our own download echoed back, or an event we did not need
        }

        var cloud = new VaultEntry { Path = vault, Size = size, ModifiedUtc = modified };

        // Checked after the echo test and before the state test, so a folder is never handed to
        // the placeholder calls.
        if (_ctx.Fs.DirectoryExists(local))
        {
            // A cloud file and a local folder with one name: skip it.
            _ctx.Log.Warn("a cloud file has the name of a local folder and was skipped");
            return;
        }

        if (!exists)
        {
            // Nothing is on disk, so a new placeholder is created with no progress callback.
            _writer.Apply(new[] { cloud }, null);
            return;
        }

        switch (_ctx.Platform.GetState(local))
        {
            case PlaceholderState.PlaceholderOnline:
            case PlaceholderState.PlaceholderHydratedInSync:
                // A plain placeholder is ours to update.
                var result = _ctx.Platform.UpdatePlaceholder(local, ToPlaceholder(cloud), contentChanged: true);
                // The record is updated only when the platform accepted the update.
                if (result.IsOk) _ctx.Known.SetFile(vault, size, modified);
                else if (result.Status == PlatformStatus.Unavailable) _ctx.ReportPlatform(result);
                else _ctx.RaiseOnce("update-refused", "A file changed in your drive could not be updated on this PC.");
                break;

            default:
                // Two sides have changed. Neither is overwritten: theirs becomes the file, ours is
                // kept as a conflict copy.
                ResolveConflict(vault, local, cloud);
                break;
        }
    }

    private static PlaceholderEntry ToPlaceholder(VaultEntry entry) => new()
    {
        Name = VaultPathMapper.NameOf(entry.Path),
        IsDirectory = false,
        Size = entry.Size,
        ModifiedUtc = entry.ModifiedUtc ?? DateTime.UtcNow,
        Identity = VaultPathMapper.EncodeIdentity(entry.Path),
    };

    private void ResolveConflict(string vault, string local, VaultEntry cloud)
    {
        var name = AdoptPlanner.ConflictNameFor(_ctx, vault);
        // Either a missing conflict name or a name with no local path ends the conflict handling.
        var keptPath = name is null ? null : _ctx.LocalOf(name);
        if (keptPath is null)
        {
            _ctx.Publish(new NeedsAttention("A file changed on two computers and could not be kept as a copy."));
            return;
        }

        // The move is announced before it happens, so the local watcher can tell this rename from
        // a user's.
        _ctx.ExpectMove(local, keptPath);
        try { _ctx.Fs.MoveFile(local, keptPath); }
        catch (Exception)
        {
            // The rename never happened. Dropping the expectation stops a later, unrelated
            // move landing on one of these keys and being swallowed.
            _ctx.CancelExpectedMove(local, keptPath);
            _ctx.Publish(new NeedsAttention("A file changed on two computers and could not be kept as a copy."));
            return;
        }
        // The conflict name is claimed only after the move succeeded.
        _ctx.TryClaim(name!);

        // The placeholder is created after the user's file moved away, so the original name is
        // free for it.
        _writer.Apply(new[] { cloud }, null);           // theirs takes the name
        // The user's copy goes up under its own conflict name, so both versions reach the drive.
        _queue.EnqueueUpload(keptPath, name!, forceConvert: true);
        _ctx.Publish(new NeedsAttention("A file changed on two computers. Your copy was kept as a separate file."));
    }

    private void ApplyDelete(string vault)
    {
        var mapped = VaultPathMapper.ToLocal(_ctx.SyncRoot, vault);
        if (!mapped.Ok) return;
        var local = mapped.Path;

        // The event names a path, not a kind. A path known as a folder, or a folder on disk,
        // is removed as a folder.
        if (_ctx.Known.IsFolder(vault) || _ctx.Fs.DirectoryExists(local))
        {
            RemoveFolder(vault, local);
            return;
        }

        // The record is forgotten even when the local file is kept.
        _ctx.Known.Remove(vault);
        // Nothing on disk means nothing more to do.
        if (!_ctx.Fs.FileExists(local)) return;

        // Only our own placeholders are deleted. Any other local file survives its remote
        // deletion, and the user is told.
        switch (_ctx.Platform.GetState(local))
        {
            case PlaceholderState.PlaceholderOnline:
            case PlaceholderState.PlaceholderHydratedInSync:
                _ctx.Fs.DeleteFile(local);
                break;
            default:
                _ctx.Publish(new NeedsAttention("A file you changed was deleted from your drive. It was kept on this PC."));
                break;
        }
    }

    /// <summary>
    /// Removes a folder the drive deleted, keeping anything the user still has in it.
    ///
    /// Anything that is not one of our placeholders (or an empty junk file) is KEPT, and the
    /// folders holding it are kept with it. Everything of ours still goes.
    /// </summary>
    private void RemoveFolder(string vault, string local)
    {
        // Forget the subtree, then check what is actually there.
        _ctx.Known.RemoveTree(vault);
        if (!_ctx.Fs.DirectoryExists(local)) return;

        var entries = _ctx.Fs.EnumerateTree(local);
        var keptBlocking = new List<string>();

        // Files first, so every kept file is known before any folder is removed.
        foreach (var entry in entries.Where(t => !t.IsDirectory))
        {
            // Separators are normalised before taking the name, so both slash styles work.
            var name = entry.FullPath.Replace('\\', '/');
            name = name[(name.LastIndexOf('/') + 1) ..];

            var state = _ctx.Platform.GetState(entry.FullPath);
            // A non-placeholder file is deleted only when it is a junk name.
            if (state is PlaceholderState.PlaceholderOnline or PlaceholderState.PlaceholderHydratedInSync
                || (state == PlaceholderState.NotPlaceholder && JunkFiles.IsJunkName(name)))
            {
                _ctx.Fs.DeleteFile(entry.FullPath);
            }
            else
            {
                keptBlocking.Add(entry.FullPath);
            }
        }

        // Longest path first puts children before parents, so each directory is empty when its
        // turn comes.
        foreach (var dir in entries.Where(t => t.IsDirectory).OrderByDescending(t => t.FullPath.Length))
        {
            // Deepest first. A directory with a kept file anywhere below it stays.
            var dirPrefix = dir.FullPath.TrimEnd('\\', '/');
            // The trailing slash stops a sibling such as "a/bc" from matching "a/b"; case is
            // ignored as on Windows paths.
            if (keptBlocking.Any(p => p.Replace('\\', '/').StartsWith(
                    dirPrefix.Replace('\\', '/') + "/", StringComparison.OrdinalIgnoreCase)))
            {
                continue;   // a kept descendant lives here; this directory STAYS
            }

            // Only an empty directory is removed; one the user filled meanwhile is not deleted.
            _ctx.Fs.DeleteEmptyDirectory(dir.FullPath);
        }

        if (keptBlocking.Count == 0)
        {
            _ctx.Fs.DeleteEmptyDirectory(local);   // the folder itself, now that nothing blocks it
        }
        else
        {
            // The folder stays, with the user's files in it.
            _ctx.Publish(new FolderKept(vault));
        }
    }
}
