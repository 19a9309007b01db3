/*
 * Data shapes for cloud drive entries and the outcome of changing one, with no behavior of their
 * own.
 */
namespace SolviDor.Core.Studio;

public sealed class CloudDriveItem
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    /// <summary>
    /// A new item starts as "active", with "partition" provisioning, a "this_pc" target and a free
    /// price label unless these are overwritten.
    /// </summary>
    public string Status { get; set; } = "active";
    public double QuotaGB { get; set; }
    public bool IsDefault { get; set; }
    public string ProvisioningMode { get; set; } = "partition";
    public string TargetLocation { get; set; } = "this_pc";
    public string PriceLabel { get; set; } = "Free (Included)";
    public string? CreatedAtUtc { get; set; }
}

public sealed class CloudDriveMutationResult
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public CloudDriveItem? Drive { get; set; }
}
