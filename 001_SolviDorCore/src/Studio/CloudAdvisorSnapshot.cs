/*
 * Defines plain-data advisor shapes: one candidate item with its provider, paths, sizes and
 * duplicate flag, plus a per-provider item count and logical size.
 */
namespace SolviDor.Core.Studio;

/// <summary>
/// Portable, presentation-free cloud-storage occupancy advisor models.
/// </summary>
public sealed class CloudAdvisorCandidate
{
    public string? Id { get; set; }
    public string? ProviderId { get; set; }
    public string? ProviderLabel { get; set; }
    public string? Name { get; set; }
    public string? DisplayPath { get; set; }
    public string? FullPath { get; set; }
    public long LogicalBytes { get; set; }
    public long AllocatedLocalBytes { get; set; }
    /// <summary>
    /// Kept as a string rather than a date type, so nothing here parses or checks it.
    /// </summary>
    public string? ModifiedIso { get; set; }
    public bool IsPossibleDuplicate { get; set; }
}

public sealed class CloudAdvisorProviderSummary
{
    public string? Id { get; set; }
    public string? Label { get; set; }
    public int ItemCount { get; set; }
    public long TotalLogicalBytes { get; set; }
}
