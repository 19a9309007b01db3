/*
 * Serves platform hydration requests by downloading part or all of a file from the drive and
 * handing the bytes to the platform in chunks. Hydrator.Plan widens the requested span to 4 KiB
 * boundaries and splits it into ranges of at most 4 MiB. HydrationRunner decodes the vault path
 * from the placeholder identity, applies the storage policy's cache cap and free-space floor, and
 * reads each range through the API, paced when a bandwidth limit is set. It passes each range to
 * the platform and publishes start, progress, finish or failure events. Requests in flight are
 * tracked by transfer key, so Cancel can stop one through its linked token.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SolviDor.Core.Api;
using SolviDor.Core.Platform;
using SolviDor.Core.Studio;

namespace SolviDor.Core.Engine;

public struct HydrationRange
{
    public long Offset;

    public long Length;

    public HydrationRange(long offset, long length)
    {
        Offset = offset;
        Length = length;
    }
}

public static class Hydrator
{
    public const int ChunkAlignment = 4 * 1024;

    public const int MaxChunkBytes = 4 * 1024 * 1024;

    /// <summary>
    /// A negative offset is clamped to zero, a non-positive length means "to the end of the file",
    /// and an end past the file or an overflowing end is clipped to the file size. A file size of
    /// zero or less, or a start at or past the end, yields an empty plan.
    /// </summary>
    public static IReadOnlyList<HydrationRange> Plan(long requiredOffset, long requiredLength, long fileSize)
    {
        List<HydrationRange> plan = new();
        if (fileSize <= 0)
        {
            return plan;
        }

        long start = requiredOffset < 0 ? 0 : requiredOffset;
        if (start >= fileSize)
        {
            return plan;
        }

        long wanted = requiredLength <= 0 ? fileSize - start : requiredLength;
        long end = start + wanted;
        if (end > fileSize || end < start)
        {
            end = fileSize;
        }

        // Example with a 10,000-byte file, offset 5,000 and length 100: the start rounds down to
        // 4,096 and the end of 5,100 rounds up to 8,192, giving one range of 4,096 bytes at 4,096.
        long alignedStart = start - start % ChunkAlignment;
        long alignedEnd = (end + ChunkAlignment - 1) / ChunkAlignment * ChunkAlignment;
        // Without this clip, an end of 9,000 in a 9,000-byte file would round up to 12,288.
        if (alignedEnd > fileSize)
        {
            alignedEnd = fileSize;
        }

        // A 10 MiB span yields ranges of 4, 4 and 2 MiB.
        for (long offset = alignedStart; offset < alignedEnd; offset += MaxChunkBytes)
        {
            long length = Math.Min(MaxChunkBytes, alignedEnd - offset);
            plan.Add(new HydrationRange(offset, length));
        }
        return plan;
    }
}

internal sealed class HydrationRunner
{
    private readonly EngineContext _ctx;
    private readonly object _lock = new();
    /// <summary>
    /// Maps each transfer key to the linked token source of its running request. It is guarded by
    /// _lock because Cancel and RunAsync both touch it.
    /// </summary>
    private readonly Dictionary<long, CancellationTokenSource> _running = new();

    public HydrationRunner(EngineContext ctx)
    {
        _ctx = ctx;
    }

    /// <summary>
    /// An unknown or already finished key is ignored.
    /// </summary>
    public void Cancel(long transferKey)
    {
        lock (_lock)
        {
            if (_running.TryGetValue(transferKey, out CancellationTokenSource? cts))
            {
                cts.Cancel();
            }
        }
    }

    /// <summary>
    /// The linked token source stops the request either when the engine token is cancelled or when
    /// Cancel is called for this transfer key.
    /// </summary>
    public async Task RunAsync(HydrationRequest request, CancellationToken engineToken)
    {
        using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(engineToken);
        lock (_lock)
        {
            // Registering by key lets Cancel find this request. The finally block removes the
            // entry however the run ends.
            _running[request.TransferKey] = cts;
        }

        try
        {
            // A cancelled run ends here without publishing a TransferFailed event.
            await RunCoreAsync(request, cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            lock (_lock)
            {
                _running.Remove(request.TransferKey);
            }
        }
    }

    private async Task RunCoreAsync(HydrationRequest request, CancellationToken ct)
    {
        string? vaultPath = VaultPathMapper.DecodeIdentity(request.Identity);
        if (vaultPath is null)
        {
            // Without a readable identity there is no name or size to report, so the failure
            // carries an empty name and 0 bytes.
            Fail(request, "", 0, ApiOutcome.Refused, "unreadable identity");
            return;
        }

        string name = VaultPathMapper.NameOf(vaultPath);
        long size = request.FileSize;

        if (_ctx.PlatformDown)
        {
            Fail(request, name, size, ApiOutcome.Refused, "platform unavailable");
            return;
        }

        IReadOnlyList<HydrationRange> ranges = Hydrator.Plan(request.RequiredOffset, request.RequiredLength, size);
        // Sums the aligned range lengths, which can exceed the requested length, for the policy
        // checks.
        long incomingBytes = 0;
        foreach (var r in ranges)
        {
            incomingBytes += r.Length;
        }
        // The policy is consulted only when something will be downloaded. On refusal it has
        // already failed the request itself.
        if (ranges.Count > 0 && incomingBytes > 0 && !EnforceStoragePolicyBeforeHydration(request, name, incomingBytes))
        {
            return;
        }

        _ctx.Publish(new TransferStarted(name, TransferDirection.Down, size));

        // With nothing to fetch (an empty file or an offset past the end), one empty final
        // transfer completes the request.
        if (ranges.Count == 0)
        {
            if (!_ctx.Platform.TransferData(request, 0, ReadOnlyMemory<byte>.Empty, final: true).IsOk)
            {
                Fail(request, name, size, ApiOutcome.Refused, "transfer refused");
                return;
            }
            _ctx.Publish(new TransferFinished(name, TransferDirection.Down, 0));
            return;
        }

        long longest = 0;
        foreach (var range in ranges)
        {
            longest = Math.Max(longest, range.Length);
        }

        // One pooled buffer sized for the longest range is reused for every range. Rent can return
        // a larger array, so writes always pass read as the length.
        byte[] buffer = ArrayPool<byte>.Shared.Rent((int)longest);
        try
        {
            long transferred = 0;
            for (int i = 0; i < ranges.Count; i++)
            {
                HydrationRange range = ranges[i];
                ApiResult<Stream> opened = await _ctx.Api.ReadRangeAsync(vaultPath, range.Offset, range.Length, ct).ConfigureAwait(false);
                // Every outcome, including success, is reported to the context before it is
                // checked.
                _ctx.ObservedOutcome(opened.Outcome);

                if (!opened.IsOk)
                {
                    // Refusal outcomes also get their own event in addition to TransferFailed.
                    if (_ctx.IsRefusal(opened.Outcome))
                    {
                        _ctx.PublishRefusal(opened.Outcome);
                    }
                    Fail(request, name, size, opened.Outcome, "range refused");
                    return;
                }

                // An int is enough because a range never exceeds MaxChunkBytes.
                int read = 0;
                using (Stream body = opened.Value!)
                {
                    while (read < range.Length)
                    {
                        StoragePolicySnapshot? rsPol = _ctx.Policy?.CurrentPolicy;
                        long bwLimit = rsPol?.BandwidthLimitBytesPerSec ?? 0L;
                        int want = (int)(range.Length - read);
                        // The policy is re-read on every pass, so a changed limit takes effect
                        // during a transfer. With a limit set, each read asks for at most 64 KiB
                        // so pacing happens in small steps. Without one, each read asks for the
                        // rest of the range.
                        int chunkSize = bwLimit > 0 ? Math.Min(want, 64 * 1024) : want;
                        int got = await body.ReadAsync(buffer, read, chunkSize, ct).ConfigureAwait(false);
                        if (got <= 0)
                        {
                            // A body that ends early leaves read below the range length, and the
                            // check after the loop fails the request.
                            break;
                        }
                        read += got;
                        // Throttle after successful read. Only delay (no
                        // retry, no replay) so the bytes already read are
                        // handed to TransferData below with the right offset.
                        if (bwLimit > 0 && _ctx.Pacer is not null)
                        {
                            await _ctx.Pacer.PaceAsync(got, bwLimit, ct).ConfigureAwait(false);
                        }
                    }
                }

                // A range that arrives incomplete fails the whole request. None of its bytes are
                // handed to the platform.
                if (read < range.Length)
                {
                    Fail(request, name, size, ApiOutcome.Refused, "short read");
                    return;
                }

                // Only the last range is marked final.
                bool finalChunk = i == ranges.Count - 1;
                PlatformResult wrote = _ctx.Platform.TransferData(request, range.Offset, new ReadOnlyMemory<byte>(buffer, 0, read), finalChunk);
                if (!wrote.IsOk)
                {
                    if (wrote.Status == PlatformStatus.Unavailable)
                    {
                        _ctx.ReportPlatform(wrote);
                    }
                    Fail(request, name, size, ApiOutcome.Refused, "transfer refused");
                    return;
                }

                transferred += read;
                // Progress reflects the position reached in the file. For a 10,000-byte file,
                // 4,096 bytes read at offset 4,096 give 8,192 × 100 / 10,000 = 81.
                int percent = size <= 0 ? 100 : (int)Math.Min(100, (range.Offset + read) * 100 / size);
                _ctx.Publish(new TransferProgress(name, TransferDirection.Down, percent));
            }

            _ctx.Publish(new TransferFinished(name, TransferDirection.Down, transferred));
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Returns false only when the free-space floor cannot be met. The cache cap can trigger
    /// eviction but never refuses. A missing policy source means no limits, and a missing snapshot
    /// is treated as Unlimited.
    /// </summary>
    private bool EnforceStoragePolicyBeforeHydration(HydrationRequest request, string name, long incomingBytes)
    {
        IStoragePolicySource? policy = _ctx.Policy;
        if (policy is null)
        {
            return true;
        }
        StoragePolicySnapshot s = policy.CurrentPolicy ?? StoragePolicySnapshot.Unlimited;

        // 1. Cache cap enforcement. If the on-disk hydrated bytes would
        //    exceed the cap after this file lands, dehydrate the oldest
        //    placeholders to make room. If the policy source can't measure
        //    the cache we skip the cap silently rather than refusing the
        //    hydration.
        if (s.MaxCacheBytes > 0)
        {
            long? current = policy.GetHydratedCacheBytes();
            if (current is not null && current.Value + incomingBytes > s.MaxCacheBytes)
            {
                // Example: 900 bytes cached, 200 incoming and a cap of 1,000 give needFree = 100.
                long needFree = (current.Value + incomingBytes) - s.MaxCacheBytes;
                int changed = policy.EvictOldestCachePlaceholders(needFree);
                _ctx.Log.Info("storage-policy: cache cap exceeded; dehydrated " + changed + " placeholder(s) to reclaim " + needFree + " byte(s)");
            }
        }

        // 2. Min free space floor. Probe the volume; if hydration of this
        //    file would drop us under the floor and evicting placeholders
        //    does not free enough, refuse with NeedsAttention so the user knows.
        if (s.MinFreeSpaceBytes > 0)
        {
            long? freeBytes = policy.GetSyncDriveFreeBytes();
            if (freeBytes is not null && freeBytes.Value - incomingBytes < s.MinFreeSpaceBytes)
            {
                // Example: 1,000 bytes free, 300 incoming and a floor of 800 leave 700, so
                // needFree = 100.
                long needFree = s.MinFreeSpaceBytes - (freeBytes.Value - incomingBytes);
                int changed = policy.EvictOldestCachePlaceholders(needFree);
                _ctx.Log.Info("storage-policy: free space floor reached; dehydrated " + changed + " placeholder(s) to reclaim " + needFree + " byte(s)");
                // Re-check after eviction.
                freeBytes = policy.GetSyncDriveFreeBytes();
                // If free space cannot be measured after eviction, the hydration goes ahead.
                if (freeBytes is not null && freeBytes.Value - incomingBytes < s.MinFreeSpaceBytes)
                {
                    _ctx.Log.Warn("storage-policy: hydration refused because local drive would fall below minimum free space floor");
                    _ctx.Publish(new NeedsAttention("This PC is below your minimum free disk space setting, so a file was not downloaded."));
                    Fail(request, name, request.FileSize, ApiOutcome.Refused, "low disk space");
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Reports the failure both to the platform, which receives the detail text, and to subscribers
    /// as a TransferFailed event.
    /// </summary>
    private void Fail(HydrationRequest request, string name, long size, ApiOutcome outcome, string detail)
    {
        _ctx.Platform.FailHydration(request, detail);
        _ctx.Publish(new TransferFailed(name, TransferDirection.Down, size, outcome, detail));
    }
}
