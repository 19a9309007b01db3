/*
 * Carries one result with an Ok flag and Error text beside the license key, masked key, tier
 * names, customer email and quota.
 */
namespace SolviDor.Core.Studio;

public sealed class LicenseGenerateParsed
{
    public bool Ok { get; set; }

    public string LicenseKey { get; set; }

    public string MaskedKey { get; set; }

    public string Tier { get; set; }

    public string TierName { get; set; }

    public string CustomerEmail { get; set; }

    public double QuotaTb { get; set; }

    public string Error { get; set; }
}
