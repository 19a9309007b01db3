using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SolviDor.Core.Api;
using SolviDor.Core.Engine;

namespace SolviDor.Core.State
{
    /// <summary>
    /// The state of the client, as the platform must surface it.
    ///
    /// This machine owns every question the engine's own state cannot answer:
    /// whether the platform itself is usable, whether the account has a usable
    /// plan, whether the storage refused a write, what is waiting, moving or
    /// refused. The sync engine keeps its own view of its run, and nothing of that
    /// is re-derived here.
    ///
    /// The engine does answer the question of whether the API is reachable: it
    /// raises <see cref="Offline"/> and <see cref="Online"/> itself, because a
    /// transfer the engine attempts needs the API. Work that never touches the API
    /// - the update manifest, a version check - does none of that and cannot move
    /// the machine to <c>offline</c>; the runtime feeds those from its own checks.
    ///
    /// The moment a hold or a release of the uploads is needed it is applied to
    /// the engine at once, under this machine's own lock. The state change itself
    /// is raised on its own, throttled.
    /// </summary>
    public sealed class EngineStateMachine : IEngineEvents
    {
        /// <summary>
        /// Five or more crashes reported by the runtime turn the state to could_not_start; the
        /// count comes in whole from EngineCrashed, not as a running tally here.
        /// </summary>
        public const int CouldNotStartAfter = 5;
        /// <summary>
        /// The cannot_reach state needs this many API failures in a row; fewer leave the state
        /// where it was, so one lost reply does not change the tray.
        /// </summary>
        public const int CannotReachAfter = 3;
        /// <summary>
        /// At most one change is raised per 250 ms; anything arriving inside that window is merged
        /// into a single trailing raise.
        /// </summary>
        public const int ThrottleMilliseconds = 250;
        /// <summary>
        /// Only the newest 20 transfer rows are kept; the snapshot shows the first 3 of them.
        /// </summary>
        private const int RingSize = 20;

        /// <summary>Most to least important, for anyone choosing one line out of several.</summary>
        public static readonly string[] Precedence =
        {
            "cloud_files_unavailable", "could_not_start", "not_signed_in", "needs_sign_in",
            "no_plan", "read_only", "storage_full", "offline", "cannot_reach", "paused",
            "reading", "transferring", "connected",
        };

        private readonly IClock _clock;
        private readonly ILog _log;
        private readonly string _folder;
        private readonly string _version;

        private readonly object _lock = new object();
        /// <summary>
        /// Taken before _lock, never after it, in both the pause path and SyncHold; taking them the
        /// other way round could deadlock.
        /// </summary>
        private readonly object _applyLock = new object();
        private IEngineControl _control;

        private readonly List<ActiveTransfer> _active = new List<ActiveTransfer>();
        private readonly List<RecentTransfer> _recent = new List<RecentTransfer>();

        private bool _platformDown;
        private int _crashes;
        private bool _tokenMissing;
        private bool _unauthorized;
        private bool _planRequired;
        private bool _readOnlyRefused;
        private bool _quotaRefused;
        /// <summary>
        /// Starts at 1 so the quota check can never lift a refusal on a free space of zero bytes.
        /// </summary>
        private long _quotaNeed = 1;
        private bool _networkDown;
        private bool _apiFailing;
        private int _failures;
        private bool _paused;
        private bool _listingDone;
        private int _readingCount;

        private bool _haveUsage;
        private long _usedBytes;
        private long _quotaBytes;
        private bool _havePlan;
        private string _planName;
        private string _planStatus;
        private string _access;
        private string _email;
        private UpdateStatus _update;
        private StartupStatus _startup = new StartupStatus();
        private GateStatus _gates = new GateStatus();

        /// <summary>
        /// The hold last sent to the engine, null when the uploads are released; it is read and
        /// written only under _applyLock.
        /// </summary>
        private string _appliedHold;
        private DateTime? _lastRaise;
        /// <summary>
        /// True while a trailing raise is waiting, so a burst of inputs schedules only one delayed
        /// raise.
        /// </summary>
        private bool _deferred;
        /// <summary>
        /// The last JSON delivered; an identical snapshot is dropped rather than sent again.
        /// </summary>
        private string _lastJson;
        private string _lastLogged;

        public EngineStateMachine(IClock clock, ILog log, string folder, string version)
        {
            _clock = clock;
            _log = log ?? NullLog.Instance;
            _folder = folder;
            _version = version;
        }

        /// <summary>The engine to act on. Attaching raises nothing.</summary>
        public void AttachControl(IEngineControl control)
        {
            _control = control;
        }

        /// <summary>
        /// Fires on the throttled change. Called without the lock held.
        /// </summary>
        public event Action<StateSnapshot> Changed;

        /// <summary>
        /// Fires once each time an engine event reports a refusal. The runtime uses
        /// it to route the announcement; the state machine itself never speaks.
        /// </summary>
        public event Action RefusalObserved;

        /// <summary>An event from the engine.</summary>
        public void Publish(EngineEvent engineEvent)
        {
            if (engineEvent == null) return;
            var refusal = false;

            lock (_lock)
            {
                switch (engineEvent)
                {
                    case ListingProgress progress:
                        _readingCount = progress.Count;
                        if (progress.Done) _listingDone = true;
                        // A listing reply is proof that the API answered, so the failure streak is
                        // cleared.
                        ApiReached();
                        break;

                    case TransferQueued queued:
                        Upsert(queued.Name, queued.Direction, "waiting", null, null);
                        break;

                    case TransferStarted started:
                        _active.Add(new ActiveTransfer
                        {
                            Name = started.Name, Direction = started.Direction, Bytes = started.Bytes,
                        });
                        Upsert(started.Name, started.Direction, "active", null, 0);
                        break;

                    case TransferProgress progress:
                        var tracked = FindActive(progress.Name, progress.Direction);
                        if (tracked != null)
                            tracked.Percent = Math.Max(0, Math.Min(100, progress.Percent));
                        Upsert(progress.Name, progress.Direction, "active", null, progress.Percent);
                        break;

                    case TransferFinished finished:
                        RemoveActive(finished.Name, finished.Direction);
                        Upsert(finished.Name, finished.Direction, "done", null, null);
                        ApiReached();
                        // A completed upload proves the account can still write.
                        if (finished.Direction == TransferDirection.Up)
                        {
                            // Any upload that completes clears all four write refusals together,
                            // and the hold is then released in AfterInput.
                            _unauthorized = false;
                            _planRequired = false;
                            _readOnlyRefused = false;
                            _quotaRefused = false;
                        }
                        break;

                    case TransferFailed failed:
                        RemoveActive(failed.Name, failed.Direction);
                        var reason = failed.Outcome == ApiOutcome.QuotaExceeded ? "storage"
                                   : failed.Outcome == ApiOutcome.ReadOnly ? "read_only" : "other";
                        Upsert(failed.Name, failed.Direction, "failed", reason, null);
                        if (failed.Outcome == ApiOutcome.QuotaExceeded)
                            _quotaNeed = Math.Max(1, failed.Bytes);
                        break;

                    case Offline:
                        _apiFailing = true;
                        // Capped at 1000 so that a long outage cannot overflow the counter.
                        _failures = Math.Min(_failures + 1, 1000);
                        break;

                    case Online:
                        ApiReached();
                        break;

                    case Unauthorized:
                        _unauthorized = true;
                        refusal = true;
                        break;

                    case PlanRequired:
                        _planRequired = true;
                        refusal = true;
                        break;

                    case ReadOnlyRefused:
                        _readOnlyRefused = true;
                        refusal = true;
                        break;

                    case QuotaRefused:
                        _quotaRefused = true;
                        refusal = true;
                        break;

                    case PlatformUnavailable:
                        _platformDown = true;
                        break;
                }
            }

            // The hold is synced and the change raised outside _lock, so that subscribers and the
            // engine are never called with it held.
            AfterInput(refusal);
        }

        /// <summary>
        /// Reachability from something that is not a transfer - the manifest check,
        /// a version query.
        /// </summary>
        public void NetworkChanged(bool up)
        {
            lock (_lock)
            {
                _networkDown = !up;
            }

            AfterInput(false);
        }

        /// <summary>There is no saved token: nothing of the account's can be touched.</summary>
        public void TokenMissing()
        {
            lock (_lock)
            {
                _tokenMissing = true;
            }

            AfterInput(false);
        }

        public void EngineCrashed(int count)
        {
            lock (_lock)
            {
                // A negative count is treated as zero.
                _crashes = Math.Max(0, count);
            }

            AfterInput(false);
        }

        public void EngineRestarting()
        {
            lock (_lock)
            {
                // A restart clears the refusals tied to the run, but keeps read-only, quota,
                // pause, network and plan state, which the next answers have to clear.
                _platformDown = false;
                _tokenMissing = false;
                _unauthorized = false;
                _planRequired = false;
                _apiFailing = false;
                _failures = 0;
                _listingDone = false;
                _readingCount = 0;
                _active.Clear();
            }

            AfterInput(false);
        }

        /// <summary>The pause is applied to the engine before the state is raised.</summary>
        public void PauseRequested()
        {
            lock (_applyLock)
            {
                lock (_lock)
                {
                    _paused = true;
                }

                // The engine is called inside _applyLock so that a concurrent SyncHold cannot
                // interleave its own call with this one.
                _control?.Pause();
            }

            AfterInput(false);
        }

        public void ResumeRequested()
        {
            lock (_applyLock)
            {
                lock (_lock)
                {
                    _paused = false;
                }

                _control?.Resume();
            }

            AfterInput(false);
        }

        /// <summary>What the caller last learned about the account.</summary>
        public void UsageAnswer(ApiOutcome outcome, UsageInfo info)
        {
            lock (_lock)
            {
                switch (outcome)
                {
                    case ApiOutcome.Ok:
                        // A successful reply with no body changes nothing, not even the failure
                        // streak.
                        if (info != null) ApplyUsage(info);
                        break;
                    case ApiOutcome.Unauthorized:
                        _unauthorized = true;
                        break;
                    case ApiOutcome.PlanRequired:
                        _planRequired = true;
                        break;
                    case ApiOutcome.Offline:
                        _apiFailing = true;
                        _failures = Math.Min(_failures + 1, 1000);
                        break;
                }
            }

            AfterInput(false);
        }

        /// <summary>The update to surface, or none. The engine is never told.</summary>
        public void UpdateInfo(UpdateStatus update)
        {
            lock (_lock)
            {
                _update = update;
            }

            AfterInput(false);
        }

        public void SetStartup(StartupStatus startup)
        {
            lock (_lock)
            {
                _startup = startup ?? new StartupStatus();
            }

            AfterInput(false);
        }

        public void SetGates(GateStatus gates)
        {
            lock (_lock)
            {
                _gates = gates ?? new GateStatus();
            }

            AfterInput(false);
        }

        /// <summary>The snapshot as it stands. The pending count is the engine's own.</summary>
        public StateSnapshot Snapshot()
        {
            // The engine is asked outside _lock so that its own locking can never nest inside this
            // one.
            var pending = _control?.PendingCount ?? 0;

            lock (_lock)
            {
                return Build(pending);
            }
        }

        private StateSnapshot Build(int pending)
        {
            var uploading = _active.Count(a => a.Direction == TransferDirection.Up);
            var downloading = _active.Count(a => a.Direction == TransferDirection.Down);
            // The engine's queue counts an in-flight upload too.
            var waiting = Math.Max(0, pending - uploading);
            var work = uploading + downloading + waiting;

            long sizedTotal = 0, sizedDone = 0;
            foreach (var active in _active)
            {
                if (active.Bytes <= 0) continue;
                sizedTotal += active.Bytes;
                // Only transfers of known size count. Example: 1000 bytes at 40% plus 500 bytes at
                // 100% gives 900 of 1500, which is 60%.
                sizedDone += active.Bytes * active.Percent / 100;
            }

            var state = Derive(work);

            return new StateSnapshot
            {
                State = state,
                ReadingCount = state == "reading" && _readingCount > 0 ? (int?)_readingCount : null,
                Transfers = new TransferCounts
                {
                    Uploading = uploading,
                    Downloading = downloading,
                    Waiting = waiting,
                    Percent = sizedTotal > 0 ? (int?)(sizedDone * 100 / sizedTotal) : null,
                    BytesDone = sizedTotal > 0 ? (long?)sizedDone : null,
                    BytesTotal = sizedTotal > 0 ? (long?)sizedTotal : null,
                },
                PendingChanges = pending,
                Paused = _paused,
                Usage = _haveUsage ? new UsageFigures { UsedBytes = _usedBytes, QuotaBytes = _quotaBytes } : null,
                Plan = _havePlan ? new PlanInfo { Name = _planName, Status = _planStatus, Access = _access } : null,
                Email = _email,
                Recent = _recent.Take(3).Select(Copy).ToList(),
                Folder = _folder,
                Version = _version,
                Update = _update,
                Startup = _startup,
                Gates = _gates,
            };
        }

        /// <summary>First true one, in order of precedence.</summary>
        private string Derive(int work)
        {
            if (_platformDown) return "cloud_files_unavailable";
            if (_crashes >= CouldNotStartAfter) return "could_not_start";
            if (_tokenMissing) return "not_signed_in";
            if (_unauthorized) return "needs_sign_in";
            // A plan reported with access none counts the same as a refusal, so the state persists
            // until a usage reply grants access again.
            if (_planRequired || (_havePlan && _access == "none")) return "no_plan";
            if (_readOnlyRefused || (_havePlan && _access == "ro")) return "read_only";
            if (_quotaRefused) return "storage_full";
            if (_networkDown) return "offline";
            if (_apiFailing && _failures >= CannotReachAfter) return "cannot_reach";
            if (_paused) return "paused";
            if (!_listingDone) return "reading";
            if (work > 0) return "transferring";
            return "connected";
        }

        /// <summary>Why the uploads should be held, or none.</summary>
        private string DesiredHold()
        {
            // The same conditions as no_plan and needs_sign_in in Derive, in the same order, so
            // the hold and the state shown always agree.
            if (_unauthorized || _planRequired || (_havePlan && _access == "none")) return "sign_in";
            if (_readOnlyRefused || (_havePlan && _access == "ro")) return "read_only";
            if (_quotaRefused) return "quota";
            return null;
        }

        private void ApplyUsage(UsageInfo info)
        {
            _haveUsage = true;
            _usedBytes = Math.Max(0, info.UsedBytes);
            _quotaBytes = Math.Max(0, info.LimitBytes);
            _email = string.IsNullOrEmpty(info.Email) ? null : info.Email;
            ApiReached();
            // A usage answer that succeeds proves the token works.
            _unauthorized = false;

            if (info.PlanState != null || info.Access != null)
            {
                var status = PlanStatusOf(info.PlanState);
                var access = AccessOf(info.Access, status);

                _havePlan = true;
                _planName = PlanInfo.NameToShow(info.PlanName);
                _planStatus = status;
                _access = access;

                // Any access except none means a plan exists, so the plan refusal is cleared even
                // when the access is read-only.
                if (access != "none") _planRequired = false;
                // Only a full grant says reading and writing are both back. A paid
                // plan the account has lapsed on is read-only, and its writes would
                // be refused all over again - so a reading of that kind must not
                // switch the refusal off.
                if (access == "rw") _readOnlyRefused = false;
            }

            // A raised quota of at least what last did not fit lifts the refusal.
            if (_quotaRefused && _quotaBytes > 0 && _usedBytes < _quotaBytes && _quotaBytes - _usedBytes >= _quotaNeed)
                _quotaRefused = false;
        }

        // A usage reply that carries no access of its own gets one derived from
        // the plan's state.
        private static string PlanStatusOf(string state)
        {
            // Any unknown or null plan state maps to none.
            return state is "active" or "past_due" or "canceled" or "disputed" ? state : "none";
        }

        private static string AccessOf(string access, string status)
        {
            // An explicit access value wins; any other value falls back to the plan status.
            if (access is "rw" or "ro" or "none") return access;
            if (status is "active" or "past_due") return "rw";
            if (status is "canceled" or "disputed") return "ro";
            return "none";
        }

        private void ApiReached()
        {
            _apiFailing = false;
            _failures = 0;
        }

        private ActiveTransfer FindActive(string name, TransferDirection direction)
            => _active.FirstOrDefault(a => a.Name == name && a.Direction == direction);

        private void RemoveActive(string name, TransferDirection direction)
        {
            var tracked = FindActive(name, direction);
            if (tracked != null) _active.Remove(tracked);
        }

        /// <summary>
        /// The row for this name and way: the queued or in-progress one it already
        /// is, else a new row at once. A finished row is never turned back into one
        /// still waiting.
        /// </summary>
        private void Upsert(string name, TransferDirection direction, string status, string reason, int? percent)
        {
            var way = direction == TransferDirection.Up ? "up" : "down";
            // Only rows still waiting or active are reused, so a name that comes round again after
            // finishing gets a new row.
            var afterQueued = new[] { "waiting", "active" };

            var row = _recent.FirstOrDefault(r =>
                r.Name == name && r.Direction == way && afterQueued.Contains(r.Status));

            // A fixed invariant format, so the row time does not depend on the machine's culture.
            var now = _clock.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

            if (row == null)
            {
                row = new RecentTransfer { Name = name, Direction = way };
                _recent.Insert(0, row);
                while (_recent.Count > RingSize) _recent.RemoveAt(_recent.Count - 1);
            }

            row.Status = status;
            row.Reason = reason;
            // The percent is kept only while a row is active; other states clear it.
            row.Percent = status == "active" ? percent : null;
            row.At = now;
        }

        private static RecentTransfer Copy(RecentTransfer row) => new RecentTransfer
        {
            Name = row.Name, Direction = row.Direction, Status = row.Status,
            Reason = row.Reason, Percent = row.Percent, At = row.At,
        };

        /// <summary>Apply the hold, a refusal's subscribers, then the change itself.</summary>
        private void AfterInput(bool refusal)
        {
            SyncHold();

            if (refusal)
            {
                try
                {
                    RefusalObserved?.Invoke();
                }
                catch (Exception ex)
                {
                    // Only the type of the exception is logged, and the failure does not stop the
                    // change being raised.
                    _log.Error("a refusal subscriber failed: " + ex.GetType().Name);
                }
            }

            Touch();
        }

        /// <summary>
        /// Puts the engine's uploads in the state the account calls for. Serialised
        /// on its own lock, taken before any of the controls', so a pause and a
        /// write-time refusal can never cross.
        /// </summary>
        private void SyncHold()
        {
            lock (_applyLock)
            {
                string desired;
                lock (_lock)
                {
                    desired = DesiredHold();
                }

                // Nothing is sent when the hold is unchanged, so repeated inputs do not call the
                // engine again.
                if (desired == _appliedHold) return;
                _appliedHold = desired;

                // With no engine attached, the hold is still recorded, so attaching later sends
                // nothing until the desired hold changes.
                if (_control == null) return;

                if (desired == null)
                    _control.ReleaseUploads();
                else
                    _control.HoldUploads(desired);

                _log.Info(desired == null ? "uploads released" : "uploads held: " + desired);
            }
        }

        /// <summary>The change, raised at once or held to the trailing edge.</summary>
        private void Touch()
        {
            // With no subscribers, no time is recorded and nothing is deferred.
            if (Changed == null) return;

            var send = false;
            var defer = false;
            var waitMs = 0;

            lock (_lock)
            {
                var now = _clock.UtcNow;
                // With no earlier raise the elapsed time counts as unbounded, so the first change
                // goes out at once.
                var elapsed = _lastRaise.HasValue ? (now - _lastRaise.Value).TotalMilliseconds : double.MaxValue;

                if (elapsed >= ThrottleMilliseconds)
                {
                    _lastRaise = now;
                    send = true;
                }
                else if (!_deferred)
                {
                    _deferred = true;
                    defer = true;
                    // Example: 90 ms after the last raise, the deferred raise waits 160 ms.
                    waitMs = (int)Math.Ceiling(ThrottleMilliseconds - elapsed);
                }
            }

            if (send)
            {
                Raise();
                return;
            }

            if (defer)
            {
                _ = Task.Run(async () =>
                {
                    try { await _clock.DelayAsync(waitMs, CancellationToken.None).ConfigureAwait(false); }
                    catch (OperationCanceledException) { }

                    lock (_lock)
                    {
                        _deferred = false;
                        // The trailing raise counts as a raise, so the next window starts from it.
                        _lastRaise = _clock.UtcNow;
                    }

                    Raise();
                });
            }
        }

        /// <summary>
        /// Delivers what the snapshot is now, unless nothing the caller could see has
        /// changed since the last delivery. The previous snapshot is kept whatever the
        /// subscriber does.
        /// </summary>
        private void Raise()
        {
            var subscribers = Changed;
            // A fresh snapshot is taken, so a deferred raise delivers the state at the time it
            // fires rather than the state when it was scheduled.
            var snapshot = Snapshot();
            string json = snapshot.ToJson();
            string logLine;

            lock (_lock)
            {
                // The comparison and the update happen under the lock, so two raises running at
                // once cannot both deliver the same JSON.
                if (json == _lastJson) return;
                _lastJson = json;

                logLine = "state: " + snapshot.State + ", " + snapshot.PendingChanges + " changes waiting";
                // Only a change of state name is logged; changes to progress alone are delivered
                // but not logged.
                if (_lastLogged != snapshot.State)
                {
                    _lastLogged = snapshot.State;
                    _log.Info(logLine);
                }
            }

            if (subscribers == null) return;

            try
            {
                subscribers(snapshot);
            }
            catch (Exception ex)
            {
                _log.Error("a state subscriber failed: " + ex.GetType().Name);
            }
        }

        private sealed class ActiveTransfer
        {
            public string Name;
            public TransferDirection Direction;
            public long Bytes;
            public int Percent;
        }
    }
}
