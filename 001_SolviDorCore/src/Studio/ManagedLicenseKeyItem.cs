/*
 * Describes one license key as a row of settable values: its id, full and masked key, tier,
 * status, customer email, quota, device limit and creation time.
 */
namespace SolviDor.Core.Studio;

public sealed class ManagedLicenseKeyItem
{
    public string KeyId { get; set; }

    public string LicenseKey { get; set; }

    public string MaskedKey { get; set; }

    public string Tier { get; set; }

    public string TierName { get; set; }

    public string Status { get; set; }

    public string CustomerEmail { get; set; }

    public double QuotaTb { get; set; }

    public int MaxDevices { get; set; }

    public string CreatedAt { get; set; }
}
