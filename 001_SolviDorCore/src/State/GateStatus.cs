namespace SolviDor.Core.State;

/// <summary>Whether each diagnostic action is allowed on this machine.</summary>
public sealed class GateStatus
{
    /// <summary>
    /// All five flags are always written under "gates", so a reader never sees a missing key here.
    /// </summary>
    public bool CloudFiles { get; set; }
    public bool Install { get; set; }
    public bool Rollback { get; set; }
    public bool Uninstall { get; set; }
    public bool Roundtrip { get; set; }
}
