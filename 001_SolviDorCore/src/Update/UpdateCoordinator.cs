/*
 * Moves an update through named states held in an UpdateSnapshot: a check asks IUpdateFeed for an
 * offer, InstallNowAsync downloads it to a .part file, UpdateVerifier checks it, IUpdateRunner
 * runs it, and the result becomes a failed_* or updated state. The snapshot, offer, notes,
 * deferral and pause flags and the live download source are shared under _lock. _checking and
 * _installing are interlocked flags that keep checks and installs from overlapping, and no check
 * starts during an install. Every change goes through Publish, which raises Changed outside the
 * lock and only when the snapshot key differs from the last one published.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SolviDor.Core.Engine;

namespace SolviDor.Core.Update;

/// Runs the update state machine: scheduled and manual checks, download with
/// pause and cancel, verification, running the installer and its outcome.
public sealed class UpdateCoordinator
{
    public const int DefaultFirstCheckMilliseconds = 5000;
    /// <summary>
    /// Four hours, 14,400,000 ms, between scheduled checks.
    /// </summary>
    public const int DefaultIntervalMilliseconds = 4 * 60 * 60 * 1000;

    private readonly IUpdateFeed _feed;
    private readonly IUpdateDownloader _downloader;
    private readonly UpdateVerifier _verifier;
    private readonly IUpdateRunner _runner;
    private readonly IUpdateFiles _files;
    private readonly IClock _clock;
    private readonly ILog _log;
    private readonly string _current;
    private readonly string _folder;
    private readonly Func<int> _pending;
    private readonly object _lock = new object();

    private UpdateSnapshot _snapshot;
    private UpdateOffer _offer;
    private IReadOnlyList<ReleaseNote> _earlierNotes;
    /// <summary>
    /// Set by Later to hide a kept offer, so a failed check then shows none instead of available.
    /// </summary>
    private bool _deferred;
    /// <summary>
    /// Tells InstallAsync that a cancelled download was a pause rather than a cancel.
    /// </summary>
    private bool _pausing;
    private int _checking;
    private int _installing;
    /// <summary>
    /// Token source of the running download; null whenever no download is in progress.
    /// </summary>
    private CancellationTokenSource _download;
    /// <summary>
    /// Key of the last published snapshot, which Publish compares against to drop repeats.
    /// </summary>
    private string _lastKey;

    public int FirstCheckMilliseconds { get; set; }

    public int IntervalMilliseconds { get; set; }

    public string LastFailure { get; private set; }

    public event Action<UpdateSnapshot> Changed;

    public UpdateCoordinator(IUpdateFeed feed, IUpdateDownloader downloader, UpdateVerifier verifier, IUpdateRunner runner,
        IUpdateFiles files, IClock clock, ILog log, string currentVersion, string updatesFolder, Func<int> pendingChanges)
    {
        _feed = feed;
        _downloader = downloader;
        _verifier = verifier;
        _runner = runner;
        _files = files;
        _clock = clock;
        _log = log ?? NullLog.Instance;
        _current = currentVersion;
        _folder = updatesFolder;
        // A missing pending-changes callback counts as zero changes.
        _pending = pendingChanges ?? (() => 0);
        FirstCheckMilliseconds = DefaultFirstCheckMilliseconds;
        IntervalMilliseconds = DefaultIntervalMilliseconds;
        _snapshot = Build("none", null, null, null, null);
    }

    /// <summary>
    /// Returns the stored snapshot with PendingChanges refreshed from the callback at read time.
    /// </summary>
    public UpdateSnapshot Snapshot
    {
        get
        {
            lock (_lock)
            {
                return Rebuild(_snapshot);
            }
        }
    }

    /// <summary>
    /// Waits FirstCheckMilliseconds, then alternates a check with an IntervalMilliseconds wait;
    /// cancelling the token ends the loop quietly, including a cancellation rethrown by CheckAsync.
    /// </summary>
    public async Task RunScheduleAsync(CancellationToken ct)
    {
        try
        {
            await _clock.DelayAsync(FirstCheckMilliseconds, ct).ConfigureAwait(false);
            while (!ct.IsCancellationRequested)
            {
                await CheckAsync(ct, false).ConfigureAwait(false);
                await _clock.DelayAsync(IntervalMilliseconds, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// These states record how the last install attempt ended; a scheduled check leaves them
    /// showing, and a manual check replaces them.
    /// </summary>
    private static bool IsOutcome(string state) =>
        state == "updated" || state == "failed_checks" || state == "failed_download" ||
        state == "failed_start" || state == "failed_install";

    /// <summary>
    /// Returns at once while an install runs or another check holds the flag. Unless an outcome is
    /// being kept, checking is published first with any known offer.
    /// </summary>
    public async Task CheckAsync(CancellationToken ct, bool manual = false)
    {
        if (Volatile.Read(ref _installing) != 0)
        {
            return;
        }
        if (Interlocked.CompareExchange(ref _checking, 1, 0) != 0)
        {
            return;
        }
        try
        {
            UpdateOffer known;
            bool keepOutcome;
            lock (_lock)
            {
                known = _offer;
                keepOutcome = !manual && IsOutcome(_snapshot.State);
            }
            if (!keepOutcome)
            {
                Publish(Build("checking", known, null, null, null));
            }

            FeedResult result;
            try
            {
                result = await _feed.CheckAsync(_current, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                // Any feed exception other than cancellation is handled as a failed check.
                result = FeedResult.Failed();
            }

            lock (_lock)
            {
                // Earlier notes are only replaced by a non-empty list, so a reply without them
                // keeps the last ones.
                if (result.EarlierNotes != null && result.EarlierNotes.Count > 0)
                {
                    _earlierNotes = result.EarlierNotes;
                }

                // A new offer always wins, even over a kept outcome, and clears any deferral.
                if (result.Outcome == FeedOutcome.Offer)
                {
                    _offer = result.Offer;
                    _deferred = false;
                    _snapshot = Build("available", _offer, null, null, null);
                }
                else if (keepOutcome)
                {
                    if (result.Outcome == FeedOutcome.Failed)
                    {
                        LastFailure = "check_failed";
                    }
                }
                else if (result.Outcome == FeedOutcome.None)
                {
                    _offer = null;
                    _deferred = false;
                    _snapshot = Build("none", null, null, null, null);
                }
                else if (_offer != null)
                {
                    _snapshot = _deferred
                        ? Build("none", null, null, null, null)
                        : Build("available", _offer, null, null, null);
                    LastFailure = "check_failed";
                }
                else
                {
                    _snapshot = Build("check_failed", null, null, null, null);
                    LastFailure = "check_failed";
                }
            }
            Publish(null);
        }
        finally
        {
            Volatile.Write(ref _checking, 0);
        }
    }

    /// <summary>
    /// Defers a stored offer from available or any failed_* state by showing none; the offer stays
    /// stored, and the next check that returns an offer shows it as available again.
    /// </summary>
    public void Later()
    {
        lock (_lock)
        {
            if (_offer == null)
            {
                return;
            }
            var state = _snapshot.State;
            if (state != "available" && state != "failed_checks" && state != "failed_download" &&
                state != "failed_start" && state != "failed_install")
            {
                return;
            }
            _deferred = true;
            _snapshot = Build("none", null, null, null, null);
        }
        Publish(null);
    }

    /// <summary>
    /// Acts only while downloading: marks the cancel as a pause and cancels outside the lock, and
    /// InstallAsync then builds paused with the last percent.
    /// </summary>
    public void PauseDownload()
    {
        CancellationTokenSource download;
        lock (_lock)
        {
            if (_snapshot.State != "downloading")
            {
                return;
            }
            _pausing = true;
            download = _download;
        }
        download?.Cancel();
    }

    /// <summary>
    /// A running download is cancelled and, with _pausing cleared, InstallAsync returns to
    /// available; a paused download with no running source goes straight back to available here.
    /// </summary>
    public void CancelDownload()
    {
        CancellationTokenSource download;
        var changed = false;
        lock (_lock)
        {
            _pausing = false;
            download = _download;
            if (download == null && _snapshot.State == "paused" && _offer != null)
            {
                changed = true;
                _snapshot = Build("available", _offer, null, null, null);
            }
        }
        if (download != null)
        {
            download.Cancel();
            return;
        }
        if (changed)
        {
            Publish(null);
        }
    }

    /// <summary>
    /// Shows an outcome recorded elsewhere, accepting only updated, failed_start and
    /// failed_install. The snapshot carries no offer, so its version comes from the arguments;
    /// failure states also set LastFailure.
    /// </summary>
    public void ShowRecorded(string state, string previous, string version, IReadOnlyList<ReleaseNote> notes)
    {
        if (state != "updated" && state != "failed_start" && state != "failed_install")
        {
            return;
        }
        lock (_lock)
        {
            _snapshot = Build(state, null, version, previous, null);
            _snapshot.Notes = notes ?? new List<ReleaseNote>();
            if (state != "updated")
            {
                LastFailure = state;
            }
        }
        Publish(null);
    }

    /// <summary>
    /// Starts only from available, paused or a failed_* state with a stored offer, and only when no
    /// other install holds _installing; the flag is cleared however InstallAsync ends.
    /// </summary>
    public async Task InstallNowAsync(CancellationToken ct)
    {
        UpdateOffer offer;
        lock (_lock)
        {
            offer = _offer;
            var state = _snapshot.State;
            if (state != "available" && state != "paused" && state != "failed_checks" && state != "failed_download" &&
                state != "failed_start" && state != "failed_install")
            {
                return;
            }
        }
        if (offer == null)
        {
            return;
        }
        if (Interlocked.CompareExchange(ref _installing, 1, 0) != 0)
        {
            return;
        }
        try
        {
            await InstallAsync(offer, ct).ConfigureAwait(false);
        }
        finally
        {
            Volatile.Write(ref _installing, 0);
        }
    }

    private async Task InstallAsync(UpdateOffer offer, CancellationToken ct)
    {
        // A Problem already attached to the offer fails the checks without downloading.
        if (offer.Problem != null)
        {
            Fail("failed_checks", offer, offer.Problem);
            return;
        }

        // The download lands in FileName.part and only gets the final name after it has finished.
        var part = Path.Combine(_folder, offer.FileName + ".part");
        var file = Path.Combine(_folder, offer.FileName);
        // The linked source lets both the caller's token and PauseDownload or CancelDownload stop
        // the download.
        var source = CancellationTokenSource.CreateLinkedTokenSource(ct);
        lock (_lock)
        {
            _download = source;
            _snapshot = Build("downloading", offer, null, null, 0);
        }
        Publish(null);

        DownloadOutcome downloaded;
        try
        {
            downloaded = await _downloader.DownloadAsync(offer, part, held => ReportProgress(offer, held), source.Token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            downloaded = DownloadOutcome.Cancelled;
        }
        catch (Exception)
        {
            downloaded = DownloadOutcome.Stopped;
        }
        finally
        {
            // _download is cleared under the lock before the source is disposed, so later Pause
            // and Cancel calls find no source.
            lock (_lock)
            {
                _download = null;
            }
            source.Dispose();
        }

        // Every cancellation lands here: a pause keeps the last percent in paused, and anything
        // else returns to available.
        if (downloaded == DownloadOutcome.Cancelled)
        {
            lock (_lock)
            {
                if (_pausing)
                {
                    _pausing = false;
                    _snapshot = Build("paused", offer, null, null, _snapshot.Percent ?? 0);
                }
                else
                {
                    _snapshot = Build("available", offer, null, null, null);
                }
            }
            Publish(null);
            return;
        }
        if (downloaded == DownloadOutcome.Stopped)
        {
            Fail("failed_download", offer, "stopped");
            return;
        }
        // TooLarge discards the partial file and fails the size check.
        if (downloaded == DownloadOutcome.TooLarge)
        {
            TryDelete(part);
            Fail("failed_checks", offer, "bad_size");
            return;
        }

        lock (_lock)
        {
            // checking_file is shown at 100 percent while the file is moved and verified.
            _snapshot = Build("checking_file", offer, null, null, 100);
        }
        Publish(null);

        VerifyOutcome verified;
        try
        {
            // Any older file with the final name is removed so Move can take its place; an IO or
            // access error during the move or verification counts as BadSize.
            TryDelete(file);
            _files.Move(part, file);
            verified = _verifier.Verify(file, new ExpectedArtifact
            {
                Version = offer.Version,
                Size = offer.Size,
                Sha256 = offer.Sha256,
                Signature = offer.Signature,
            }, _files);
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            verified = VerifyOutcome.BadSize;
        }
        // Both names are deleted because the file may sit under either, depending on whether Move
        // ran. BadHash and BadSize keep their own reasons, and every other outcome reports
        // bad_signature.
        if (verified != VerifyOutcome.Ok)
        {
            TryDelete(file);
            TryDelete(part);
            string reason;
            switch (verified)
            {
                case VerifyOutcome.BadHash:
                    reason = "bad_hash";
                    break;
                case VerifyOutcome.BadSize:
                    reason = "bad_size";
                    break;
                default:
                    reason = "bad_signature";
                    break;
            }
            Fail("failed_checks", offer, reason);
            return;
        }

        lock (_lock)
        {
            _snapshot = Build("installing", offer, null, null, null);
        }
        Publish(null);

        UpdateRunResult run;
        try
        {
            // The installer runs on the thread pool with no cancellation token, so ct cannot stop
            // it once started. An exception or null result counts as exit 1 at the copying step,
            // which ends as failed_install with reason other.
            run = await Task.Run(() => _runner.Run(file), CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception)
        {
            run = new UpdateRunResult { ExitCode = 1, Step = "copying", Reason = "other" };
        }
        if (run == null)
        {
            run = new UpdateRunResult { ExitCode = 1, Step = "copying", Reason = "other" };
        }
        // The installer file is deleted whatever the exit code.
        TryDelete(file);

        // Exit 0 publishes starting and then updated, records the current version as previous and
        // drops the offer so it cannot be installed again.
        if (run.ExitCode == 0)
        {
            lock (_lock)
            {
                _snapshot = Build("starting", offer, null, null, null);
            }
            Publish(null);
            lock (_lock)
            {
                _snapshot = Build("updated", offer, offer.Version, _current, null);
                _offer = null;
            }
            Publish(null);
            return;
        }
        // Exit 1 at the starting step becomes failed_start; exit 2 becomes failed_install with
        // another_setup_running, and any other code uses the runner's reason, or other when it is
        // null.
        if (run.ExitCode == 1 && string.Equals(run.Step, "starting", StringComparison.Ordinal))
        {
            Fail("failed_start", offer, "did_not_start");
            return;
        }
        Fail("failed_install", offer, run.ExitCode == 2 ? "another_setup_running" : run.Reason ?? "other");
    }

    private void ReportProgress(UpdateOffer offer, long held)
    {
        // Held bytes times 100 over the offer size, capped at 100, or 0 for an unknown size:
        // 262,144 of 1,048,576 bytes gives 25. Reports that arrive after the state has left
        // downloading, such as after a pause, are ignored.
        var percent = offer.Size > 0 ? (int)Math.Min(100L, held * 100L / offer.Size) : 0;
        lock (_lock)
        {
            if (_snapshot.State != "downloading")
            {
                return;
            }
            _snapshot = Build("downloading", offer, null, null, percent);
        }
        Publish(null);
    }

    /// <summary>
    /// Keeps the offer in the failed snapshot so InstallNowAsync can retry from any failed_* state.
    /// </summary>
    private void Fail(string state, UpdateOffer offer, string reason)
    {
        LastFailure = reason;
        _log.Warn("update: " + state + " (" + reason + ")");
        lock (_lock)
        {
            _snapshot = Build(state, offer, null, null, null);
        }
        Publish(null);
    }

    /// <summary>
    /// IO and access errors on delete are ignored, so cleanup never changes the reported outcome.
    /// </summary>
    private void TryDelete(string path)
    {
        try
        {
            _files.Delete(path);
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Version prefers the explicit argument over the offer's, SizeBytes is null without a positive
    /// offer size, and PendingChanges starts at 0 until Rebuild fills it. Earlier notes come from
    /// the offer when it has some, otherwise from the last list the feed returned.
    /// </summary>
    private UpdateSnapshot Build(string state, UpdateOffer offer, string version, string previous, int? percent)
    {
        var snapshot = new UpdateSnapshot { State = state };
        snapshot.Version = version ?? offer?.Version;
        snapshot.Current = _current;
        snapshot.Previous = previous;
        if (offer == null || offer.Size <= 0)
        {
            snapshot.SizeBytes = null;
        }
        else
        {
            snapshot.SizeBytes = offer.Size;
        }
        snapshot.Percent = percent;
        snapshot.PendingChanges = 0;

        IReadOnlyList<ReleaseNote> notes;
        if (offer != null)
        {
            notes = offer.Notes ?? new List<ReleaseNote>();
        }
        else
        {
            notes = new List<ReleaseNote>();
        }
        snapshot.Notes = notes;

        IReadOnlyList<ReleaseNote> earlierNotes;
        if (offer == null || offer.EarlierNotes == null || offer.EarlierNotes.Count <= 0)
        {
            earlierNotes = _earlierNotes ?? new List<ReleaseNote>();
        }
        else
        {
            earlierNotes = offer.EarlierNotes;
        }
        snapshot.EarlierNotes = earlierNotes;
        return snapshot;
    }

    /// <summary>
    /// Edits the given snapshot in place, clamping a negative count to 0; a throwing callback
    /// counts as 0.
    /// </summary>
    private UpdateSnapshot Rebuild(UpdateSnapshot snapshot)
    {
        snapshot.PendingChanges = Math.Max(0, SafePending());
        return snapshot;
    }

    private int SafePending()
    {
        try
        {
            return _pending();
        }
        catch (Exception)
        {
            return 0;
        }
    }

    /// <summary>
    /// An optional replacement becomes the stored snapshot first. The key is compared and stored
    /// under the lock, and Changed is raised after the lock is released, so handlers never run
    /// while it is held.
    /// </summary>
    private void Publish(UpdateSnapshot replace)
    {
        UpdateSnapshot snapshot;
        lock (_lock)
        {
            if (replace != null)
            {
                _snapshot = replace;
            }
            snapshot = Rebuild(_snapshot);
            var key = snapshot.Key();
            if (key == _lastKey)
            {
                return;
            }
            _lastKey = key;
        }
        Changed?.Invoke(snapshot);
    }
}
