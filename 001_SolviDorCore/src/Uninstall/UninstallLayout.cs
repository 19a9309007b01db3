namespace SolviDor.Core.Uninstall;

/// <summary>Outcomes safe to show and record: never a raw error string.</summary>
public static class RemoveCodes
{
    /// <summary>
    /// Fixed strings that are safe to show and record; a raw system error never goes here.
    /// </summary>
    public const string Refused = "refused";
    public const string Locked = "locked";
    public const string Other = "other";
}

/// <summary>
/// The seam between the removal flow and the operating system, so the flow can be
/// exercised without registering a real sync root or putting a pipe in use.
/// </summary>
public interface IUninstallSystem
{
    /// <summary>The running app's pending-change count, or null when it is not running.</summary>
    int? QueryRunningPending();
    /// <summary>Asks the running app to stop itself and waits for it to be gone.</summary>
    Setup.QuitResult AskRunningAppToQuit(TimeSpan timeout);
    /// <summary>
    /// Changes in the sync folder that came from this device rather than the
    /// cloud, or null when they cannot be told. Scanned after the app has
    /// stopped, so the count is stable, and it gates removal: device changes
    /// are the only thing a sign-out can still lose.
    /// </summary>
    int? ScanUnsavedChanges(string syncRoot);

    /// <summary>Device removal: the product's own entry, window, and library integration.</summary>
    RemoveResult UnregisterSyncRoot(string syncRoot);
    /// <summary>
    /// Each removal step returns its own result, so one failing step can be reported without hiding
    /// the others.
    /// </summary>
    RemoveResult DeleteNavigationPane();
    RemoveResult DeleteSyncRootKey();

    /// <summary>User preference material: the sign-in entry and its uninstall record.</summary>
    RemoveResult DeleteRunValue();
    /// <summary>
    /// Removes the record that lists the product for uninstall.
    /// </summary>
    RemoveResult DeleteUninstallEntry();
    /// <summary>
    /// Removes the Start menu shortcut.
    /// </summary>
    RemoveResult DeleteShortcut();
    /// <summary>The device's own sign-in choice of the given kind: "own-key" or "api-key-action".</summary>
    RemoveResult DeleteSavedSignIn(string target);

    /// <summary>Product-owned code and working space: files and folders.</summary>
    RemoveResult DeleteProgramTree(string installFolder);
    /// <summary>
    /// Removes only the data subfolder named by the path.
    /// </summary>
    RemoveResult DeleteDataSubfolder(string path);
    /// <summary>
    /// Removes the folder the helper was unpacked into.
    /// </summary>
    RemoveResult DeleteExtractionFolder();

    /// <summary>
    /// The helper removes itself and, when asked, the newer program that
    /// started it, so it happens only after the process that launched it stops.
    /// </summary>
    RemoveResult ScheduleSelfDelete(string tempFolder, bool programLeftovers);
}

public static class UninstallExit
{
    /// <summary>
    /// The same numbers as SetupExit, so a launcher reads both helpers alike.
    /// </summary>
    public const int Done = 0;
    public const int Failed = 1;
    public const int Usage = 64;
}
