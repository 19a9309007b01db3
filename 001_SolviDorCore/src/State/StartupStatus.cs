namespace SolviDor.Core.State;

/// <summary>Whether the app starts when its user signs in, and whether that is refused.</summary>
public sealed class StartupStatus
{
    /// <summary>
    /// Both flags are always written under "startup", even when false.
    /// </summary>
    public bool Enabled { get; set; }
    public bool BlockedByWindows { get; set; }
}
