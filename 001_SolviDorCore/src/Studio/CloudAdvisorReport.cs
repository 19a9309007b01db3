/*
 * Holds one advisor result as settable data: overall totals, per-provider summaries, candidate
 * items and a status message.
 */
using System.Collections.Generic;

namespace SolviDor.Core.Studio;

public sealed class CloudAdvisorReport
{
    public long TotalLogicalBytes { get; set; }
    public int TotalItems { get; set; }
    public int PossibleDuplicateCount { get; set; }
    /// <summary>
    /// Both lists may be null, and nothing here ties them to the totals above.
    /// </summary>
    public IReadOnlyList<CloudAdvisorProviderSummary>? Providers { get; set; }
    public IReadOnlyList<CloudAdvisorCandidate>? Items { get; set; }
    /// <summary>Banner/status message for the UI.</summary>
    public string? StatusMessage { get; set; }
}
