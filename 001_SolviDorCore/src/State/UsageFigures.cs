namespace SolviDor.Core.State;

/// <summary>What the drive holds against what it may. Both are in bytes.</summary>
public sealed class UsageFigures
{
    /// <summary>
    /// Written as given, with no check that used stays at or below quota.
    /// </summary>
    public long UsedBytes { get; set; }
    public long QuotaBytes { get; set; }
}
