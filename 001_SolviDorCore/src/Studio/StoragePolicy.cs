using System.Diagnostics;

namespace SolviDor.Core.Studio;

/// <summary>
/// Point-in-time view of the storage constraints. Sizes are BYTES (converted from the settings' GB
/// at build time); <c>0</c> means unlimited.
/// </summary>
public sealed class StoragePolicySnapshot
{
    public const long BytesPerGiB = 1024L * 1024 * 1024;

    public long MinFreeSpaceBytes { get; }
    public long MaxCacheBytes { get; }
    public long BandwidthLimitBytesPerSec { get; }

    public StoragePolicySnapshot(long minFreeSpaceBytes, long maxCacheBytes, long bandwidthLimitBytesPerSec)
    {
        // Zero or negative inputs all mean unlimited and are stored as 0.
        MinFreeSpaceBytes = minFreeSpaceBytes > 0 ? minFreeSpaceBytes : 0;
        MaxCacheBytes = maxCacheBytes > 0 ? maxCacheBytes : 0;
        BandwidthLimitBytesPerSec = bandwidthLimitBytesPerSec > 0 ? bandwidthLimitBytesPerSec : 0;
    }

    /// <summary>
    /// The persisted "Sync Bandwidth Limit" tiers as round bytes/sec (1 "M" = 1,000,000
    /// bytes/sec). Anything unrecognized = no limit → 0.
    /// </summary>
    public static long ParseBandwidthLimitBytesPerSec(string? effectiveLimit) => (effectiveLimit ?? "").Trim() switch
    {
        "50M" => 50_000_000L,
        "15M" => 15_000_000L,
        "3M" => 3_000_000L,
        _ => 0L,
    };

    /// <summary>
    /// Snapshot of the policy for one <see cref="StudioStorageSettings"/>, normalized through
    /// <see cref="AccountSettingsParityLogic"/> first; the bandwidth tier comes from its effective limit.
    /// </summary>
    public static StoragePolicySnapshot FromSettings(StudioStorageSettings settings)
    {
        var normalized = AccountSettingsParityLogic.NormalizeStorageSettings(settings);
        // Gigabyte settings are treated as binary units, so 10 GB becomes 10,737,418,240 bytes.
        var minFree = normalized.MinFreeSpaceGb > 0 ? normalized.MinFreeSpaceGb * BytesPerGiB : 0;
        var cache = normalized.MaxCacheGb > 0 ? normalized.MaxCacheGb * BytesPerGiB : 0;
        // Bandwidth tiers are decimal, unlike the GiB sizes: "15M" means 15,000,000 bytes per
        // second.
        var bandwidth = ParseBandwidthLimitBytesPerSec(AccountSettingsParityLogic.EffectiveBandwidthLimit(normalized));
        return new StoragePolicySnapshot(minFree, cache, bandwidth);
    }

    /// <summary>Everything unlimited — the fail-open shape when nothing gave us a policy.</summary>
    public static readonly StoragePolicySnapshot Unlimited = new(0, 0, 0);
}

/// <summary>
/// Fail-open default: no policy → unlimited, nothing observable, nothing evictable.
/// </summary>
public sealed class NullStoragePolicySource : IStoragePolicySource
{
    public static readonly NullStoragePolicySource Instance = new();
    private NullStoragePolicySource() { }

    public StoragePolicySnapshot CurrentPolicy => StoragePolicySnapshot.Unlimited;
    public long? GetSyncDriveFreeBytes() => null;
    public long? GetHydratedCacheBytes() => null;
    public int EvictOldestCachePlaceholders(long targetBytesToFree) => 0;
}

/// <summary>
/// Stateful, monotonic-clock-driven byte-rate limiter. Every call reserves its slice of a
/// per-limiter timeline: under sustained load the delays come out proportional to bytes transferred
/// (the average throughput converges on the limit), while the first chunk or two after an idle gap
/// pass immediately (a ~2 s idle resets the schedule). Thread-safe.
/// </summary>
public sealed class BandwidthPacer
{
    /// <summary>Idle longer than this and the schedule restarts: the next bytes move unthrottled.</summary>
    private const double IdleResetWindowMs = 2000;

    /// <summary>When work resumes, up to this much missed pacing time is forgiven.</summary>
    private const double MaxActiveSlackMs = 250;

    private readonly Func<long> _nowMs;
    private readonly Func<int, CancellationToken, Task> _delayAsync;
    private readonly object _gate = new();
    private bool _initialized;
    private double _scheduledUntilMs; // managed by _gate

    public BandwidthPacer() : this(DefaultNowMs, DefaultDelayAsync) { }

    public BandwidthPacer(Func<long> nowMsProvider, Func<int, CancellationToken, Task>? delayAsync = null)
    {
        _nowMs = nowMsProvider ?? DefaultNowMs;
        _delayAsync = delayAsync ?? DefaultDelayAsync;
    }

    /// <summary>
    /// Delay a chunk of <paramref name="bytesTransferred"/> bytes must take at
    /// <paramref name="bytesPerSecond"/> — <c>ceil(bytes * 1000 / rate)</c>, clamped at
    /// <c>int.MaxValue</c>; <c>0</c> when either arg is non-positive (no pacing).
    /// </summary>
    public static int ComputeChunkDelayMs(long bytesTransferred, long bytesPerSecond)
    {
        if (bytesTransferred <= 0 || bytesPerSecond <= 0)
        {
            return 0;
        }

        // Example: 64,000 bytes at 3,000,000 B/s is 21.33 ms, which rounds up to 22 ms.
        var ms = bytesTransferred * 1000.0 / bytesPerSecond;
        if (ms <= 0) return 0;
        return ms >= int.MaxValue ? int.MaxValue : (int)Math.Ceiling(ms);
    }

    /// <summary>
    /// Reserve this chunk's slice of the timeline and wait it out (0 delay when no limit or the
    /// transfer is keeping up).
    /// </summary>
    public Task PaceAsync(long bytesTransferred, long bytesPerSecond, CancellationToken ct)
    {
        if (bytesTransferred <= 0 || bytesPerSecond <= 0)
        {
            return Task.CompletedTask;
        }

        ct.ThrowIfCancellationRequested();
        var slotMs = bytesTransferred * 1000.0 / bytesPerSecond;

        int waitMs;
        lock (_gate)
        {
            var now = _nowMs();
            // The first call, or any call more than 2 s after the schedule ran out, restarts the
            // schedule at now, so that chunk passes without delay.
            if (!_initialized || now - _scheduledUntilMs > IdleResetWindowMs)
            {
                _initialized = true;
                _scheduledUntilMs = now;
            }
            else if (_scheduledUntilMs < now - MaxActiveSlackMs)
            {
                _scheduledUntilMs = now - MaxActiveSlackMs;
            }

            // The slot is reserved inside the lock, so concurrent callers queue one after another
            // on the same timeline.
            _scheduledUntilMs += slotMs;
            var wait = _scheduledUntilMs - now;
            if (wait <= 0)
            {
                waitMs = 0;
            }
            else
            {
                // The wait is taken from the schedule after this chunk was added, so each caller
                // also waits out chunks reserved before it.
                waitMs = wait >= int.MaxValue ? int.MaxValue : (int)Math.Ceiling(wait);
            }
        }

        // The delay runs outside the lock, so waiting never blocks other callers from reserving
        // slots.
        return waitMs > 0 ? _delayAsync(waitMs, ct) : Task.CompletedTask;
    }

    /// <summary>
    /// Milliseconds since process start, MONOTONIC (<see cref="Stopwatch"/>-backed): pacing is a
    /// rate rule, and scheduling against the wall clock (NTP steps / manual changes) would create
    /// or destroy long gaps.
    /// </summary>
    private static long DefaultNowMs() =>
        (long)(Stopwatch.GetTimestamp() * (1000.0 / Stopwatch.Frequency));

    private static Task DefaultDelayAsync(int milliseconds, CancellationToken ct) =>
        Task.Delay(milliseconds, ct);
}
