/*
 * Mirrors the staged request's fields and adds a record of completed files and a start time.
 */
using System.Collections.Generic;

namespace SolviDor.Core.Studio;

public sealed class UnfinishedTransferCheckpoint
{
    public string Id { get; set; }
    public List<string> SourcePaths { get; set; }
    public string DestSubfolder { get; set; }
    public string PreserveFrom { get; set; }
    public bool IsCopy { get; set; }
    public bool LeaveShortcut { get; set; }
    public string OriginLabel { get; set; }
    /// <summary>
    /// Plain List, unlike the request's read-only lists, so entries can be appended in place.
    /// </summary>
    public List<string> CompletedFiles { get; set; }
    public int TotalFiles { get; set; }
    public long TotalBytes { get; set; }
    public string StartedAt { get; set; }
}
