/*
 * Runs the engine's work function and restarts it after unexpected exceptions, until it returns
 * normally, cancellation is requested or a crash limit is reached. Each crash is logged and passed
 * to the crashed callback with the running count. If the limit has not been reached, the
 * supervisor waits the configured period and calls the restarting callback before the next
 * attempt.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SolviDor.Core.Engine;

public sealed class EngineSupervisor
{
    private readonly IClock _clock;
    private readonly ILog _log;
    private readonly int _maxCrashes;
    private readonly int _periodSeconds;
    private readonly Action<int> _crashed;
    private readonly Action _restarting;

    public EngineSupervisor(
        IClock clock,
        ILog? log,
        int maxCrashes,
        int periodSeconds,
        Action<int> crashed,
        Action restarting)
    {
        _clock = clock;
        _log = log ?? NullLog.Instance;
        _maxCrashes = maxCrashes;
        _periodSeconds = periodSeconds;
        _crashed = crashed;
        _restarting = restarting;
    }

    public int Crashes { get; private set; }

    public async Task RunAsync(Func<CancellationToken, Task> runOnce, CancellationToken ct)
    {
        // The count starts at zero for each RunAsync call and never drops after a quiet spell.
        // With maxCrashes 3, the third crash ends supervision however far apart the crashes were.
        Crashes = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await runOnce(ct).ConfigureAwait(false);
                break;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception error)
            {
                Crashes++;
                _log.Error("the engine stopped (" + error.GetType().Name + "), crash " + Crashes + " of " + _maxCrashes);
                _crashed(Crashes);

                // The limit is checked after the callback, so the last crash is still reported and
                // no restart follows it.
                if (Crashes >= _maxCrashes)
                {
                    break;
                }

                try
                {
                    // periodSeconds is converted to milliseconds with int arithmetic. A
                    // cancellation during the wait ends supervision without calling restarting.
                    await _clock.DelayAsync(_periodSeconds * 1000, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                _restarting();
            }
        }
    }
}
