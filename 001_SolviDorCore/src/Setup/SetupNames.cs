namespace SolviDor.Core.Setup;

/// <summary>
/// Exit codes a repeat run must meaningfully report: a second copy is busy,
/// not failed, so a launcher can tell the two apart.
/// </summary>
public static class SetupExit
{
    public const int Done = 0;
    public const int Failed = 1;
    /// <summary>
    /// A second copy returns this and not Failed, so a launcher does not treat a busy setup as
    /// broken.
    /// </summary>
    public const int AnotherSetupRunning = 2;
    /// <summary>
    /// Returned for bad command line arguments, kept apart from a failed run.
    /// </summary>
    public const int Usage = 64;
}

/// <summary>Op codes safe to show and record. Never a raw error string.</summary>
public static class OpCodes
{
    /// <summary>
    /// Codes are fixed strings that are safe to show and record; a raw system message never goes
    /// here.
    /// </summary>
    public const string DiskFull = "disk_full";     // not enough space
    public const string AccessDenied = "access_denied";
    public const string Other = "other";
}

/// <summary>Outcome of asking the running app to stop itself.</summary>
public enum QuitResult { NotRunning, Quit, StillRunning }

// `const`, never `static readonly`: a `static readonly` reference in another
// assembly is a runtime link, so a helper built against an older Core would
// deploy this name as blank. These boundaries live on disk and cross to
// another build, and `const` is what guarantees the value is compiled in.
public static class InstallLayout
{
    /// <summary>
    /// Install folder names that another build reads from disk, so changing any of them breaks
    /// older helpers.
    /// </summary>
    public const string AppFolder = "app";
    public const string CurrentFolder = "current";
    /// <summary>
    /// Suffixes for the staged, replaced and rejected copies of the current folder.
    /// </summary>
    public const string NewSuffix = ".new";
    public const string OldSuffix = ".old";
    public const string FailedSuffix = ".failed";

    /// <summary>Launch form of the background process: no window, no flashing.</summary>
    public const string BackgroundArgument = "--background";

    /// <summary>Launch form that hands the process its state-report pipe.</summary>
    public const string StatePipeArgument = "--expect-state-pipe";
}
