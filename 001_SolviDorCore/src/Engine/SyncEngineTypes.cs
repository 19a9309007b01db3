using SolviDor.Core.Api;
using SolviDor.Core.Platform;
using SolviDor.Core.Studio;

namespace SolviDor.Core.Engine;

/// <summary>Production clock.</summary>
public sealed class SystemClock : IClock
{
    public DateTime UtcNow => DateTime.UtcNow;
    /// <summary>
    /// The delay throws when ct is cancelled, which the callers rely on to stop their loops.
    /// </summary>
    public Task DelayAsync(int milliseconds, CancellationToken ct) => Task.Delay(milliseconds, ct);
}

/// <summary>One local change.</summary>
public sealed class LocalChange
{
    public LocalChangeKind Kind { get; set; }
    /// <summary>
    /// Assumed to be set by whoever creates the change; it has no default.
    /// </summary>
    public string Path { get; set; }
    public string? OldPath { get; set; }
}

/// <summary>
/// Engine tunables.
/// </summary>
public sealed class EngineOptions
{
    /// <summary>Listen for remote changes while running.</summary>
    public bool EnableRemoteFollow { get; set; } = true;

    /// <summary>
    /// Storage policy source; may be null.
    /// </summary>
    public IStoragePolicySource? StoragePolicy { get; set; }

    /// <summary>
    /// Shared bandwidth pacer; may be null.
    /// </summary>
    public BandwidthPacer? BandwidthPacer { get; set; }
}

/// <summary>What the engine keeps recorded per entry in its durable state.</summary>
public sealed class KnownEntry
{
    public string Path { get; set; }
    public bool IsFolder { get; set; }
    /// <summary>
    /// True for a folder that was recorded through its keep-marker.
    /// </summary>
    public bool IsMarker { get; set; }
    public long Size { get; set; }
    /// <summary>
    /// Null when the drive reported no time; comparisons then go by size alone.
    /// </summary>
    public DateTime? ModifiedUtc { get; set; }
}
