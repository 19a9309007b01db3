namespace SolviDor.Core.Studio;

/// <summary>
/// Result of resolving an authoritative device-prefs blob against the legacy plaintext machine name
/// for the same device.
/// </summary>
public sealed class CanonicalDevicePrefsResolution
{
    /// <summary>User rename from the authoritative blob, or null if none set.</summary>
    public string? CustomDisplayName { get; set; }

    /// <summary>The display name a caller should actually show.</summary>
    public string? EffectiveDisplayName { get; set; }

    /// <summary>True when the authoritative blob's name was promoted over a legacy plaintext value.</summary>
    public bool MigratedFromLegacy { get; set; }
}
