/*
 * Holds the values an upgrade view reads: tier state, two plan-level flags, two state labels and
 * the tier selected first.
 */
namespace SolviDor.Core.Studio;

public sealed class UpgradePlanPresentation
{
    public string TierState { get; set; }

    public bool OnMaxPlan { get; set; }

    public bool HasProOrHigher { get; set; }

    public string ProStateLabel { get; set; }

    public string AgencyStateLabel { get; set; }

    public string DefaultSelectedTier { get; set; }
}
