/*
 * Carries a staged transfer's inputs: source paths, a destination subfolder, copy, shortcut and
 * skip options, file and byte totals, an ancestor chain with a suggested ancestor, and per-item
 * previews.
 */
using System.Collections.Generic;

namespace SolviDor.Core.Studio;

public sealed class StagedTransferRequest
{
    public string Id { get; set; }
    /// <summary>
    /// Read-only list, so callers cannot add paths through this type.
    /// </summary>
    public IReadOnlyList<string> SourcePaths { get; set; }
    public string DestSubfolder { get; set; }
    public string PreserveFrom { get; set; }
    public bool IsCopy { get; set; }
    public bool LeaveShortcut { get; set; }
    public bool SkipVcs { get; set; }
    public bool SkipConfigs { get; set; }
    public bool SkipEnvKeys { get; set; }
    public string OriginLabel { get; set; }
    public int TotalFiles { get; set; }
    public long TotalBytes { get; set; }
    public int SkippedStubs { get; set; }
    public IReadOnlyList<string> AncestorChain { get; set; }
    public string SuggestedAncestor { get; set; }
    public IReadOnlyList<StagedTransferItemPreview> Previews { get; set; }
}
