using SolviDor.Core.Api;
using SolviDor.Core.Engine;

namespace SolviDor.Core.State;

/// <summary>
/// Keeps the engine's usage figures and storage flag current.
/// </summary>
/// <remarks>
/// A once-a-minute poll, and a nudge when the engine reports a refusal. The nudge is
/// best-effort and never the loop: the poll alone shows a freed quota within a minute
/// even if the nudge never fires.
/// </remarks>
public sealed class UsageMonitor
{
    /// <summary>One poll a minute.</summary>
    public const int PeriodMilliseconds = 60_000;

    /// <summary>
    /// Several nudges in a burst collapse to one poll, not one per nudge.
    /// </summary>
    public const int NudgeSpacingMilliseconds = 15_000;

    private readonly IVaultApi _api;
    private readonly IClock _clock;
    private readonly EngineStateMachine _machine;
    private readonly ILog _log;

    private DateTime? _lastNudgePoll;
    /// <summary>
    /// Starts at zero, so a wait only ends early after a Nudge release.
    /// </summary>
    private readonly SemaphoreSlim _nudge = new(0);

    public UsageMonitor(IVaultApi api, IClock clock, EngineStateMachine machine, ILog log)
    {
        _api = api;
        _clock = clock;
        _machine = machine;
        _log = log ?? NullLog.Instance;

        // The subscription is never removed, so the machine keeps this monitor alive for as long
        // as the machine lives.
        _machine.RefusalObserved += Nudge;
    }

    /// <summary>Ask for a poll now, subject to the spacing rule.</summary>
    public void Nudge() => _nudge.Release();

    /// <summary>One poll, now.</summary>
    public async Task PollAsync(CancellationToken ct)
    {
        ApiResult<UsageInfo> result;
        try
        {
            result = await _api.GetUsageAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation through ct is rethrown so RunAsync can stop; every other failure is
            // logged and skips this poll.
            throw;
        }
        catch (Exception ex)
        {
            // Only the exception type is logged, not its message.
            _log.Warn($"the usage poll failed: {ex.GetType().Name}");
            return;
        }

        // Reached only when the call returns, so a failed call leaves the engine's figures as they
        // were.
        _machine.UsageAnswer(result.Outcome, result.Value);
    }

    /// <summary>
    /// The poll loop: one poll now, then one a minute, with nudges collapsed to one
    /// poll per NudgeSpacingMilliseconds.
    /// </summary>
    public async Task RunAsync(CancellationToken ct)
    {
        try
        {
            // The first poll runs at once, with no wait before it.
            await PollAsync(ct).ConfigureAwait(false);

            while (!ct.IsCancellationRequested)
            {
                await WaitForNextAsync(ct).ConfigureAwait(false);
                await PollAsync(ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // The loop ends when asked to.
        }
    }

    /// <summary>
    /// Wait for the next minute, or for a nudge. A nudge inside the spacing window
    /// waits the remainder out: a burst of refusals is one poll.
    /// </summary>
    private async Task WaitForNextAsync(CancellationToken ct)
    {
        var started = _clock.UtcNow;

        while (true)
        {
            // The elapsed time is recomputed on each pass, so a nudge that is ignored does not
            // restart the minute.
            var wait = PeriodMilliseconds - (int)Math.Min(int.MaxValue, (_clock.UtcNow - started).TotalMilliseconds);
            if (wait <= 0) return;   // A minute has passed, nudged or not.

            // Linked to ct so the wait that lost the race can be cancelled without cancelling the
            // caller.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var timer = _clock.DelayAsync(wait, linked.Token);
            var nudged = _nudge.WaitAsync(linked.Token);

            var first = await Task.WhenAny(timer, nudged).ConfigureAwait(false);

            // A nudge counts only if its wait completed; a cancelled wait does not count.
            var nudgeField = ReferenceEquals(first, nudged) && nudged.Status == TaskStatus.RanToCompletion;

            // Whatever is still waiting is called off: this round is decided.
            linked.Cancel();
            // Both tasks are awaited so neither is left running past this round; their
            // cancellation is expected.
            try { await Task.WhenAll(timer, nudged).ConfigureAwait(false); }
            catch (OperationCanceledException) { }

            // If the caller cancelled, stop here rather than go on to poll.
            ct.ThrowIfCancellationRequested();

            if (!nudgeField) continue;   // Not nudged: check the minute again.

            // Semaphore signals raise one waiter. Remove any timer-straddling signals before
            // taking the spacing decision, otherwise the next full-period wait could inherit
            // a stale nudge and break the one-minute cadence.
            while (_nudge.Wait(0)) { }

            // A nudge: burst-collapsed. The first in a window earns one poll now; the
            // rest wait out the remainder of the window.
            var now = _clock.UtcNow;
            // Before any nudge poll, the time since the last one counts as unlimited, so the first
            // nudge polls at once.
            var sinceLast = _lastNudgePoll is { } last
                ? (now - last).TotalMilliseconds
                : double.MaxValue;

            if (sinceLast >= NudgeSpacingMilliseconds)
            {
                _lastNudgePoll = now;
                return;
            }

            // For example, a nudge 5 s after the last nudge poll waits 10 s, then polls.
            await _clock.DelayAsync(
                (int)Math.Ceiling(NudgeSpacingMilliseconds - sinceLast), ct).ConfigureAwait(false);
            _lastNudgePoll = _clock.UtcNow;
            return;
        }
    }
}
