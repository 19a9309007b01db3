using System.Collections.Generic;

namespace SolviDor.Core.Studio;

/// <summary>
/// Portable, presentation-free snapshot of one file/folder copy queued for later transfer to an
/// unreachable destination. A distinct, plain-data shape kept separate from
/// <see cref="RemoteTransferTelemetry"/> so queued rows can be rendered alongside the live in-flight row.
/// </summary>
public sealed class QueuedTransferEntry
{
    /// <summary>The queue's stable per-entry identifier, minted by the caller.</summary>
    public string? QueueId { get; set; }

    /// <summary>Plaintext display name (basename) of the queued item.</summary>
    public string? Name { get; set; }

    /// <summary>Vault-relative path where the item should land (e.g. <c>SolviDor/Shared/team/x.bin</c>).</summary>
    public string? DestinationVaultPath { get; set; }

    /// <summary>The absolute source paths this entry will transfer when flushed.</summary>
    public IReadOnlyList<string>? SourcePaths { get; set; }

    /// <summary>Source directory to preserve relative structure from; null otherwise.</summary>
    public string? PreserveFrom { get; set; }

    /// <summary>True when this entry is a copy rather than a move.</summary>
    public bool IsCopy { get; set; }

    /// <summary>When true, a shortcut is left back at the file's origin after the transfer.</summary>
    public bool LeaveShortcut { get; set; }

    /// <summary>Sum of the queued sources' file lengths in bytes.</summary>
    public long TotalBytes { get; set; }

    /// <summary>Total number of files the queued transfer encompasses.</summary>
    public int TotalFiles { get; set; }

    /// <summary>UTC timestamp of when this entry was queued.</summary>
    public string? EnqueuedUtc { get; set; }
}
