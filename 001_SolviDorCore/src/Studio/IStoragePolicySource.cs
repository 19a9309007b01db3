namespace SolviDor.Core.Studio;

/// <summary>The storage policy in force and what the sync drive has left.</summary>
public interface IStoragePolicySource
{
    /// <summary>
    /// The policy that applies now, read again on each access rather than held.
    /// </summary>
    StoragePolicySnapshot CurrentPolicy { get; }

    /// <summary>
    /// Null when the free space on the sync drive cannot be read.
    /// </summary>
    long? GetSyncDriveFreeBytes();

    long? GetHydratedCacheBytes();

    /// <summary>
    /// Frees space by turning the oldest hydrated files back into online placeholders, and returns
    /// how many it changed.
    /// </summary>
    int EvictOldestCachePlaceholders(long targetBytesToFree);
}
