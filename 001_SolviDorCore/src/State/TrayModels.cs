namespace SolviDor.Core.State;

/// <summary>The state ids the tray shows.</summary>
public static class StateIds
{
    /// <summary>
    /// Ids the tray maps to its own icons and text; renaming one breaks that mapping.
    /// </summary>
    public const string Reading = "reading";
    public const string Connected = "connected";
    public const string Transferring = "transferring";
    public const string Paused = "paused";
    public const string Offline = "offline";
    /// <summary>
    /// Cannot reach is a server that did not answer, while offline is the device having no network.
    /// </summary>
    public const string CannotReach = "cannot_reach";
    public const string NeedsSignIn = "needs_sign_in";
    public const string NotSignedIn = "not_signed_in";
    public const string NoPlan = "no_plan";
    public const string ReadOnly = "read_only";
    public const string StorageFull = "storage_full";
    public const string CouldNotStart = "could_not_start";

    /// <summary>On-demand support was not switched on for this device.</summary>
    public const string CloudFilesUnavailable = "cloud_files_unavailable";
}

/// <summary>The shape drawn over the tray icon.</summary>
public enum OverlayKind { Polygon, Ring, Disc, Bars, Square }

/// <summary>Which side the taskbar is docked on, so the flyout is placed against it.</summary>
public enum TaskbarEdge { Bottom, Top, Left, Right }
