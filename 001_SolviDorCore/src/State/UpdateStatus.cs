namespace SolviDor.Core.State;

/// <summary>
/// What the update service is doing with the newest release, or that it will not
/// act on one.
/// </summary>
public sealed class UpdateStatus
{
    /// <summary>The wire state verbatim.</summary>
    public string? State { get; set; }

    /// <summary>
    /// Null fields are written as JSON null under "update", never dropped.
    /// </summary>
    public string? Version { get; set; }
    /// <summary>
    /// Written as given, with no clamping.
    /// </summary>
    public long? SizeBytes { get; set; }

    /// <summary>0 to 100. Null when not applicable.</summary>
    public int? Percent { get; set; }

    /// <summary>A note from the server about the release.</summary>
    public string? Notes { get; set; }
}
