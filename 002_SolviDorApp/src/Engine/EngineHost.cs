using SolviDor.App.Credentials;
using SolviDor.App.Platform;
using SolviDor.Core;
using SolviDor.Core.Api;
using SolviDor.Core.Engine;
using SolviDor.Core.Logging;
using SolviDor.Core.SignIn;
using SolviDor.Core.State;
using SolviDor.Core.Studio;

namespace SolviDor.App.Engine;

/// <summary>
/// Owns the engine lifecycle from the app shell. The engine runs on a supervised
/// task: a failure the engine did not handle reaches the supervisor, which backs
/// off and gives up rather than spinning.
/// </summary>
public sealed class EngineHost : IDisposable
{
    public const int MaxRestarts = 5;
    public const int RestartPeriodSeconds = 60;

    private readonly AppIdentity _identity;
    private readonly ICredentialStore _store;
    private readonly CredentialTokenSource _tokens;
    private readonly IClock _clock;
    private readonly ILog _log;
    private readonly VaultApiClient _api;
    private readonly EngineStateMachine _machine;
    private readonly NetworkProbe _network;
    private readonly WindowsStoragePolicySource _storagePolicy;
    private readonly BandwidthPacer _bandwidthPacer;
    private CancellationTokenSource _cts;
    private Task _supervised;
    private readonly object _lock = new();

    public EngineHost(AppIdentity identity, ICredentialStore store,
        IClock clock = null, ILog log = null)
    {
        _identity = identity;
        _store = store;
        _clock = clock ?? new SystemClock();
        _log = log ?? new LogScrubber(new RotatingFileLog(identity.LogFolder));
        _tokens = new CredentialTokenSource(store);
        _api = new VaultApiClient(identity.ApiBase, _tokens);
        _storagePolicy = new WindowsStoragePolicySource(identity, _log);
        _bandwidthPacer = new BandwidthPacer();

        _machine = new EngineStateMachine(_clock, _log, identity.SyncRootFolder, "3.8.0");
        _machine.Changed += s => StateChanged?.Invoke(s);

        _network = new NetworkProbe(up => _machine.NetworkChanged(up));
    }

    /// <summary>The state every surface reads.</summary>
    public event Action<StateSnapshot> StateChanged;

    public StateSnapshot Snapshot() => _machine.Snapshot();

    /// <summary>
    /// The account's credentials, for surfaces that make their own
    /// authenticated calls outside the engine.
    /// </summary>
    public CredentialTokenSource Tokens => _tokens;

    public IVaultApi VaultApi => _api;
    public IStudioVaultApi StudioApi => _api;
    public ILog Log => _log;

    /// <summary>
    /// The user's Studio storage policy source wired into the sync engine.
    /// <see cref="UpdateStorageSettings"/> republishes it after every change;
    /// each engine run reloads it from the settings file on disk.
    /// </summary>
    public IStoragePolicySource StoragePolicy => _storagePolicy;

    public BandwidthPacer BandwidthPacer => _bandwidthPacer;

    public void UpdateStorageSettings(StudioStorageSettings settings)
    {
        _storagePolicy.UpdateFromSettings(settings);
    }

    /// <summary>Start the engine. Idempotent; running and starting do nothing.</summary>
    public void Start()
    {
        lock (_lock)
        {
            // A completed task means the last run ended or gave up, so a fresh start is allowed;
            // only a live task blocks it.
            if (_supervised != null && !_supervised.IsCompleted) return;
            // Each start gets its own token source so a stop cancels only the run it began.
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            _network.Start();
            // The supervisor is rebuilt per start, so its restart count begins at zero each time.
            var supervisor = new EngineSupervisor(_clock, _log, MaxRestarts,
                RestartPeriodSeconds,
                count => _machine.EngineCrashed(count),
                () => _machine.EngineRestarting());
            // Task.Run keeps Start from blocking the caller while the supervisor's first run
            // begins.
            _supervised = Task.Run(() => supervisor.RunAsync(RunOnceAsync, ct));
        }
    }

    /// <summary>Stop the engine and wait for it to let go of the files.</summary>
    public void Stop()
    {
        Task task;
        CancellationTokenSource source;
        // Both fields are read together under the lock, then cancellation and waiting happen
        // outside it so a concurrent Start is not held up for the wait.
        lock (_lock) { task = _supervised; source = _cts; }
        source?.Cancel();
        if (task != null)
        {
            // The wait is capped at 20 seconds; after that Stop returns even if the run has not
            // let go, and a faulted run's exception is swallowed here.
            try { task.Wait(TimeSpan.FromSeconds(20)); }
            catch (AggregateException) { }
        }
        // The probe stops only after the engine has, so no availability change reaches the machine
        // mid-shutdown from a run still winding down.
        _network.Stop();
    }

    /// <summary>
    /// Restart the engine with its failure count reset. Tokens are invalidated
    /// so the next run reads them fresh.
    /// </summary>
    public void Restart()
    {
        Stop();
        // Invalidating after Stop and before Start means the new run cannot reuse a token cached
        // by the old one.
        _tokens.Invalidate();
        // A count of 0 clears the crash display before the restarting state is shown.
        _machine.EngineCrashed(0);
        _machine.EngineRestarting();
        Start();
    }

    /// <summary>Signed out: stop and say so. Restarting would just find nothing.</summary>
    public void SignOutStop()
    {
        Stop();
        _tokens.Invalidate();
        _machine.TokenMissing();
    }

    /// <summary>No plan. Retry is sign-in, not this.</summary>
    public void SetNoPlan()
    {
        Stop();
        _tokens.Invalidate();
        // The restarting state is set before the no-plan answer so that answer is the last state
        // surfaces see.
        _machine.EngineRestarting();
        _machine.UsageAnswer(ApiOutcome.NoPlan, null);
    }

    /// <summary>
    /// The platform layer refused to start. Rather than let the supervisor spin,
    /// this stops the engine and reports it as having used up its restarts.
    /// </summary>
    public void RefuseStart()
    {
        Stop();
        // Reporting MaxRestarts makes the machine show the same exhausted state the supervisor
        // reaches after its last retry.
        _machine.EngineCrashed(MaxRestarts);
    }

    public void SetStartup(StartupStatus startup) => _machine.SetStartup(startup);
    public void SetGates(GateStatus gates) => _machine.SetGates(gates);
    public void SetUpdate(UpdateStatus update) => _machine.UpdateInfo(update);

    /// <summary>
    /// A command from another surface, as an object with a "cmd": vault_create_folder makes the
    /// folder given by folder_path in the vault. Other commands are ignored.
    /// </summary>
    public async Task SendAsync(object message, CancellationToken ct)
    {
        using var doc = System.Text.Json.JsonDocument.Parse(System.Text.Json.JsonSerializer.Serialize(message));
        var root = doc.RootElement;
        if (!root.TryGetProperty("cmd", out var cmd) || cmd.GetString() != "vault_create_folder") return;
        var folder = root.TryGetProperty("folder_path", out var f) ? f.GetString()?.Trim('/') : null;
        if (string.IsNullOrEmpty(folder)) return;
        // A zero-length keep file is how the vault makes a folder.
        using var empty = new MemoryStream();
        await _api.UploadAsync(folder + "/.solvidor_keep", empty, 0, ct).ConfigureAwait(false);
    }

    public void Pause() => _machine.PauseRequested();
    public void Resume() => _machine.ResumeRequested();

    public void Dispose() => Stop();

    // ---- one engine run ------------------------------------------------------

    private async Task RunOnceAsync(CancellationToken ct)
    {
        // Credentials are read at the start of every run, so a sign-in between restarts is picked
        // up without rebuilding the host.
        var store = _store.Read();
        if (store.Outcome != ReadOutcome.Found)
        {
            // No readable credentials: report the missing token and end this run
            // instead of starting an engine that would fail at once.
            if (store.Outcome != ReadOutcome.NotFound)
                _log.Warn($"host: Credential Manager could not be reached (code {store.Code})");
            _machine.TokenMissing();
            return;
        }

        var root = _identity.SyncRootFolder;
        // Reloading per run lets a settings file edited while the engine was stopped take effect.
        _storagePolicy.ReloadFromDisk();

        var platform = new WindowsCloudFilesPlatform(_identity, _log);
        var source = new LocalChangeSource(root);
        // Wrapping the machine means an Unauthorized event clears the cached token before the
        // machine hears of it.
        var events = new TokenAwareEvents(_machine, _tokens);

        var engine = new SyncEngine(platform, new LocalFileSystem(), _api, events, _log,
            syncRoot: root,
            changes: source,
            clock: _clock,
            options: new EngineOptions { StoragePolicy = _storagePolicy, BandwidthPacer = _bandwidthPacer });

        _machine.AttachControl(engine);
        var monitor = new UsageMonitor(_api, _clock, _machine, _log);
        // Refusals seen by the machine prompt an early usage check; the handler is removed in
        // finally so a dead monitor from an earlier run is never nudged.
        _machine.RefusalObserved += monitor.Nudge;
        // A linked source lets the finally block cancel the usage task even when the run ends by
        // an engine fault rather than by the host's token.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        Task usage = null;
        try
        {
            // The usage task shares the engine's lifetime so sign-out stops it too.
            usage = Task.Run(() => monitor.RunAsync(linked.Token));
            await engine.StartAsync(linked.Token).ConfigureAwait(false);
            // The run stays alive until cancelled; returning here would let the supervisor treat
            // the run as finished.
            await Task.Delay(Timeout.Infinite, linked.Token).ConfigureAwait(false);
        }
        finally
        {
            _machine.RefusalObserved -= monitor.Nudge;
            // Cancelled before StopAsync so the usage task winds down in parallel with the engine.
            linked.Cancel();
            try { await engine.StopAsync().ConfigureAwait(false); }
            catch (Exception e) { _log.Warn($"host: the engine did not stop cleanly ({e.GetType().Name})"); }
            if (usage != null)
            {
                // Only cancellation is swallowed; any other usage fault propagates to the
                // supervisor after the engine has stopped.
                try { await usage.ConfigureAwait(false); }
                catch (OperationCanceledException) { }
            }
        }
    }

    /// <summary>
    /// Passes engine events on, clearing the cached token on every rejected one
    /// so the next attempt reads fresh.
    /// </summary>
    private sealed class TokenAwareEvents : IEngineEvents
    {
        private readonly IEngineEvents _inner;
        private readonly CredentialTokenSource _source;

        public TokenAwareEvents(IEngineEvents inner, CredentialTokenSource source)
        {
            _inner = inner;
            _source = source;
        }

        public void Publish(EngineEvent engineEvent)
        {
            if (engineEvent is Unauthorized) _source.Invalidate();
            _inner.Publish(engineEvent);
        }
    }
}
