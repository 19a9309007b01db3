namespace SolviDor.Core.State;

/// <summary>
/// One entry of recent activity.
/// </summary>
public sealed class RecentTransfer
{
    /// <summary>
    /// Every field here may be null and is then written as JSON null, never omitted.
    /// </summary>
    public string? Name { get; set; }

    /// <summary>"uploaded" or "downloaded".</summary>
    public string? Direction { get; set; }

    /// <summary>"done" or "failed".</summary>
    public string? Status { get; set; }

    /// <summary>"cancelled" for an upload that stopped itself.</summary>
    public string? Reason { get; set; }

    /// <summary>
    /// Written as given; unlike the live transfer's percent, it is not clamped to 0 to 100.
    /// </summary>
    public int? Percent { get; set; }

    /// <summary>The time the server recorded, exactly as it was sent.</summary>
    public string? At { get; set; }
}
