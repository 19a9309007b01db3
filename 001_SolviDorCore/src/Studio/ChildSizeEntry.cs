/*
 * Holds one named child's size in bytes for a per-folder breakdown.
 */
using System.Text.Json;

namespace SolviDor.Core.Studio;

/// <summary>Per-folder size breakdown entry.</summary>
public sealed class ChildSizeEntry
{
    public string Name { get; set; }
    public long SizeBytes { get; set; }
}
