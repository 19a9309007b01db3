namespace SolviDor.Core.Setup;

/// <summary>
/// Everything setup reaches for. The runner never names a concrete API; a
/// device's helper implements this and app code stays unchanged.
///
/// Where the old setup treated a system call as a bare true or false, every
/// operation here returns what it did, and that is what later steps read.
/// </summary>
public interface ISetupSystem
{
    // Phase and foreground
    IDisposable AcquireSetupMutex();

    // Copying and removing product files
    /// <summary>Copies a file, and only accepts it when the size matches afterwards.</summary>
    OpResult CopyVerified(string source, string destinationFolder, string fileName);
    /// <summary>
    /// Returns an OpResult, so a later step reads what happened rather than a bare true or false.
    /// </summary>
    OpResult RenameFolder(string from, string to);
    bool FolderExists(string path);
    IReadOnlyList<string> ListFolderNames(string path);
    /// <summary>
    /// A failure here is reported in the result, and the caller decides whether setup goes on.
    /// </summary>
    OpResult DeleteFolderTree(string path);
    OpResult WriteTextFile(string path, string text);
    /// <summary>
    /// Reads the version setup last recorded, so a rerun can compare against it.
    /// </summary>
    string ReadInstalledVersion();

    // Uninstall record
    OpResult WriteUninstallEntry(IDictionary<string, object> values);
    /// <summary>
    /// Lets setup compare what is recorded with what it is about to write.
    /// </summary>
    IDictionary<string, object> ReadUninstallEntry();
    OpResult DeleteUninstallEntry();

    // Start when the user signs in
    OpResult WriteRunValue(string command);
    string ReadRunValue();
    OpResult DeleteRunValue();

    /// <summary>
    /// Backs up the sign-in entry only when it is missing or differs: rerunning
    /// setup must not replace the first backup with a later copy of itself.
    /// </summary>
    OpResult ExportRunValueIfDifferent(string folder, string command);

    // Navigation entry
    OpResult WriteNavigationPane(string route);
    /// <summary>
    /// Removing this entry is separate from removing the product files.
    /// </summary>
    OpResult DeleteNavigationPane();

    // Start menu shortcut
    bool ShortcutExists();
    OpResult CreateShortcut(string target, string arguments, string iconPath);
    OpResult DeleteShortcut();

    // Directory junctions. Paths a user already navigates must not be replaced.
    OpResult SetJunction(string linkPath, string targetPath);
    string ReadJunction(string linkPath);
    OpResult DeleteJunction(string linkPath);

    // State and restart
    QuitResult AskRunningAppToQuit(TimeSpan timeout);
    /// <summary>
    /// Returns the pipe name handed to the new process with StatePipeArgument.
    /// </summary>
    string CreateStatePipe();
    OpResult StartApp(string path, IReadOnlyList<string> arguments);
    /// <summary>
    /// False on timeout means the app did not report its state in time.
    /// </summary>
    bool WaitForStateReport(string pipeName, TimeSpan timeout);

    // Other processes of this user
    IReadOnlyList<UserProcess> ListUserProcesses();
    /// <summary>
    /// Only for processes of the same user, as ListUserProcesses returns them.
    /// </summary>
    OpResult StopProcess(int id);

    // Older beta scheduled task. Only ours may be considered for removal.
    /// <summary>
    /// Not found is not a failure: it means there is nothing to remove, and setup
    /// goes on. Access refused and an ambiguous query are different, and setup
    /// must not keep going past either.
    /// </summary>
    BetaTaskInfo FindBetaTask(string taskName);
    bool BetaSyncRootKeyExists(string keyName);
    /// <summary>
    /// Backs up the task before StopAndRemoveBetaTask, so the restore note can point to it.
    /// </summary>
    OpResult ExportBetaTask(string taskName, string folder);
    OpResult ExportBetaSyncRootKey(string keyName, string folder);
    OpResult StopAndRemoveBetaTask(string taskName);
    OpResult RemoveBetaSyncRootKey(string keyName);
}
