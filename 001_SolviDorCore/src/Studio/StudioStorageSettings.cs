/*
 * Holds storage settings with defaults: StreamGuard off, 15 minimum free space, 50 cache cap,
 * bandwidth "off", plus engine preference and display name.
 */
namespace SolviDor.Core.Studio;

public sealed class StudioStorageSettings
{
    public bool StreamGuardActive { get; set; }

    public int MinFreeSpaceGb { get; set; } = 15;

    public int MaxCacheGb { get; set; } = 50;

    public string BandwidthLimit { get; set; } = "off";

    public string AiEnginePref { get; set; } = "claude";

    public string DriveDisplayName { get; set; } = "SolviDor";
}
