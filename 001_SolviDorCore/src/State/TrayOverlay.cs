namespace SolviDor.Core.State;

/// <summary>
/// The looks the tray icon can have.
/// </summary>
public static class TrayOverlay
{
    public const string None = "none";
    public const string Attention = "attention";
    public const string Offline = "offline";
    public const string Paused = "paused";
    public const string Working = "working";
    public const string Update = "update";

    /// <summary>
    /// From highest to lowest priority, the same ranking OverlayFor applies.
    /// </summary>
    public static readonly string[] Order = [Attention, Offline, Paused, Working, Update, None];
}
