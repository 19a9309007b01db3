/*
 * Implements the setup workflow's system operations against the file system, registry, mutexes,
 * pipes and processes. Write and delete operations on folders check their paths with StrictlyUnder
 * against the app folder (install\app), the install folder or the data folder before touching
 * anything. Exceptions become reason words through FromException. Registry work goes to
 * RegistryOps, and beta clean-up work goes to Migration. The state pipe depends on call order:
 * CreateStatePipe makes it and returns its name, and WaitForStateReport then waits only on that
 * same pipe.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Threading;
using SolviDor.App.Host;
using SolviDor.Core;
using SolviDor.Core.Setup;

namespace SolviDor.App.Setup;

// Windows operations for core's setup workflow. Every answer is a result with a reason word;
// paths that are written are first checked to lie strictly under the app, install or data
// folder.
internal sealed class WindowsSetupSystem : ISetupSystem
{
    private readonly AppIdentity _identity;
    private readonly ILog _log;
    private readonly RegistryOps _registry;
    /// <summary>
    /// Replaced on each CreateStatePipe call; only the newest pipe can be waited on.
    /// </summary>
    private SetupPipe _pipe;

    public WindowsSetupSystem(AppIdentity identity, ILog log)
    {
        _identity = identity;
        // A null log is replaced, so later _log calls need no null checks.
        _log = log ?? NullLog.Instance;
        _registry = new RegistryOps(identity);
    }

    /// <summary>
    /// Normalizes a path and drops trailing separators, so "C:\x\" and "C:\x" compare equal.
    /// </summary>
    private static string Full(string path) =>
        Path.GetFullPath(path).TrimEnd('\\', '/');

    private static bool StrictlyUnder(string path, string root)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        string fullPath = Full(path);
        // Appending the separator keeps a sibling such as "...\SolviDorX" from matching the root
        // "...\SolviDor".
        string fullRoot = Full(root) + Path.DirectorySeparatorChar;
        // The root itself fails the length test, so only a deeper path passes. Any ".." still
        // present after normalizing is also rejected, and case is ignored.
        return fullPath.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase)
            && fullPath.Length > fullRoot.Length
            && fullPath.IndexOf("..", StringComparison.Ordinal) < 0;
    }

    private string AppFolder => Path.Combine(_identity.InstallFolder, "app");
    private bool InApp(string path) => StrictlyUnder(path, AppFolder);
    private bool InInstall(string path) => StrictlyUnder(path, _identity.InstallFolder);
    private bool InData(string path) => StrictlyUnder(path, _identity.DataFolder);

    /// <summary>
    /// For IOException, the low 16 bits of HResult hold the Win32 error code, which is matched
    /// against the two lists; every other code becomes "other".
    /// </summary>
    private static OpResult FromException(Exception ex) =>
        ex switch
        {
            UnauthorizedAccessException => OpResult.Fail("access_denied"),
            IOException when (ex.HResult & 0xFFFF) is 112 or 39 => OpResult.Fail("disk_full"),
            IOException when (ex.HResult & 0xFFFF) is 5 or 32 or 33 or 19 or 108 => OpResult.Fail("access_denied"),
            _ => OpResult.Fail("other"),
        };

    public IDisposable AcquireSetupMutex()
    {
        string sid = AppIdentity.CurrentUserSid();
        // The name combines the provider and the user's SID in the Global namespace. The
        // constructor requests initial ownership, so created == true means this thread already
        // holds the mutex.
        Mutex mutex = new(true, $@"Global\{_identity.ProviderName}-setup-{sid}", out bool created);
        if (!created)
        {
            bool acquired;
            // A zero-timeout wait only tries once. An AbandonedMutexException still grants
            // ownership, so it counts as acquired.
            try { acquired = mutex.WaitOne(0); }
            catch (AbandonedMutexException) { acquired = true; }
            if (!acquired)
            {
                mutex.Dispose();
                // A null return means another setup for this user holds the mutex.
                return null;
            }
        }
        return new HeldMutex(mutex);
    }

    private sealed class HeldMutex : IDisposable
    {
        private Mutex _mutex;
        public HeldMutex(Mutex mutex) => _mutex = mutex;

        public void Dispose()
        {
            if (_mutex is null) return;
            // ReleaseMutex throws ApplicationException when the calling thread does not own the
            // mutex; that is ignored so the handle is still disposed.
            try { _mutex.ReleaseMutex(); }
            catch (ApplicationException) { }
            _mutex.Dispose();
            // Clearing the field makes a second Dispose a no-op.
            _mutex = null;
        }
    }

    public OpResult CopyVerified(string source, string destinationFolder, string fileName)
    {
        // The destination must lie under the app folder, and fileName must be a bare name without
        // separators.
        if (!InApp(destinationFolder) || string.IsNullOrWhiteSpace(fileName)
            || fileName.IndexOfAny(['\\', '/']) >= 0)
            return OpResult.Fail("other");
        string destination = Path.Combine(destinationFolder, fileName);
        try
        {
            Directory.CreateDirectory(destinationFolder);
            // One read pass copies and hashes, so the verification below is a second read of
            // the written file alone.
            long length;
            byte[] sourceHash;
            // The source is shared for read, write and delete so that other open handles don't
            // block the copy.
            using (FileStream input = new(source, FileMode.Open, FileAccess.Read,
                       FileShare.ReadWrite | FileShare.Delete, 1024 * 1024))
            using (FileStream output = new(destination, FileMode.CreateNew, FileAccess.Write,
                       FileShare.None, 1024 * 1024))
            using (IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                byte[] buffer = new byte[1024 * 1024];
                long copied = 0;
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    output.Write(buffer, 0, read);
                    hash.AppendData(buffer, 0, read);
                    copied += read;
                }
                // Flushing to disk before re-reading means the check reads the written bytes and
                // not only the cache.
                output.Flush(true);
                length = copied;
                sourceHash = hash.GetHashAndReset();
            }
            bool matches;
            using (FileStream check = new(destination, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024))
                matches = check.Length == length && sourceHash.AsSpan().SequenceEqual(SHA256.HashData(check));
            if (!matches)
            {
                _log.Error("setup: the copied file does not match its source");
                // A mismatched copy is deleted; a failure to delete it is ignored, and the result
                // is still a failure.
                try { File.Delete(destination); }
                catch (Exception) { }
                return OpResult.Fail("other");
            }
            // Number carries the copied byte count.
            return new OpResult { Ok = true, Number = length };
        }
        catch (Exception ex) { return FromException(ex); }
    }

    public OpResult RenameFolder(string from, string to)
    {
        // Both the old and the new name must lie under the app folder.
        if (!InApp(from) || !InApp(to)) return OpResult.Fail("other");
        try
        {
            Directory.Move(from, to);
            return OpResult.Success;
        }
        catch (Exception ex) { return FromException(ex); }
    }

    /// <summary>
    /// Read-only queries have no path guard, and any error reads as false.
    /// </summary>
    public bool FolderExists(string path)
    {
        try { return Directory.Exists(path); }
        catch (Exception) { return false; }
    }
    public IReadOnlyList<string> ListFolderNames(string path)
    {
        try
        {
            if (!Directory.Exists(path)) return Array.Empty<string>();
            // Only folder names are returned, not full paths; a missing or unreadable folder gives
            // an empty list.
            return Directory.GetDirectories(path).Select(d => Path.GetFileName(d)).ToList();
        }
        catch (Exception) { return Array.Empty<string>(); }
    }

    public OpResult DeleteFolderTree(string path)
    {
        if (!InApp(path)) return OpResult.Fail("other");
        try
        {
            // A folder that is already gone counts as deleted.
            if (!Directory.Exists(path)) return OpResult.Success;
            // Only the top folder is checked: a top folder that is itself a reparse point is
            // refused instead of being deleted.
            if ((new DirectoryInfo(path).Attributes & FileAttributes.ReparsePoint) != 0)
                return OpResult.Fail("other");
            Directory.Delete(path, true);
            return OpResult.Success;
        }
        catch (Exception ex) { return FromException(ex); }
    }

    public OpResult WriteTextFile(string path, string text)
    {
        if (!InData(path)) return OpResult.Fail("other");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Text is written as UTF-8 without a byte order mark, and null is written as an empty
            // string.
            byte[] bytes = new System.Text.UTF8Encoding(false).GetBytes(text ?? "");
            File.WriteAllBytes(path, bytes);
            long length = new FileInfo(path).Length;
            // The write succeeds only when the file's size equals the byte count and that count is
            // not zero, so empty text always fails.
            return length != bytes.Length || bytes.Length == 0
                ? OpResult.Fail("other")
                : new OpResult { Ok = true, Value = path };
        }
        catch (Exception ex) { return FromException(ex); }
    }

    // The name of the application folder the install link points at, or the registry checkpoint's
    // version when no link says otherwise; null when nothing installed is readable.
    public string ReadInstalledVersion()
    {
        // Example: if "current" points at "...\app\1.4.0\", the trimmed target gives "1.4.0".
        string linked = Junction.Read(Path.Combine(_identity.InstallFolder, "current"));
        if (linked is not null && Directory.Exists(linked))
            return Path.GetFileName(linked.TrimEnd('\\', '/'));
        IDictionary<string, object> entry = _registry.ReadUninstall();
        // A DisplayVersion that is not a string gives null.
        return entry is not null && entry.TryGetValue("DisplayVersion", out object version)
            ? version as string
            : null;
    }

    /// <summary>
    /// The registry wrappers turn RegistryOps' true or false into Success or a failure with
    /// "other".
    /// </summary>
    public OpResult WriteUninstallEntry(IDictionary<string, object> values) =>
        _registry.WriteUninstall(values) ? OpResult.Success : OpResult.Fail("other");

    public IDictionary<string, object> ReadUninstallEntry() => _registry.ReadUninstall();

    public OpResult DeleteUninstallEntry() =>
        _registry.DeleteUninstall() ? OpResult.Success : OpResult.Fail("other");

    public OpResult WriteRunValue(string command) =>
        _registry.WriteRun(command) ? OpResult.Success : OpResult.Fail("other");

    public string ReadRunValue() => _registry.ReadRun();

    public OpResult DeleteRunValue() =>
        _registry.DeleteRun() ? OpResult.Success : OpResult.Fail("other");

    // An unreadable run value fails; otherwise the result carries the path of the exported
    // backup, if one was written.
    public OpResult ExportRunValueIfDifferent(string folder, string command)
    {
        // The backup folder must lie under the data folder.
        if (!InData(folder)) return OpResult.Fail("other");
        string path = _registry.ExportRunValueIfDifferent(folder, command, out bool unreadable);
        return unreadable
            ? OpResult.Fail("other")
            : new OpResult { Ok = true, Value = path };
    }

    /// <summary>
    /// Writes nothing: only the route "B" succeeds, and any other route, null included, fails.
    /// </summary>
    public OpResult WriteNavigationPane(string route) =>
        string.Equals(route, "B", StringComparison.Ordinal)
            ? OpResult.Success
            : OpResult.Fail("other");

    /// <summary>
    /// Removes nothing and always succeeds.
    /// </summary>
    public OpResult DeleteNavigationPane() => OpResult.Success;

    public bool ShortcutExists() => File.Exists(_identity.StartMenuShortcutPath);

    /// <summary>
    /// The link's working folder is the install folder, and its description is the provider name.
    /// </summary>
    public OpResult CreateShortcut(string target, string arguments, string iconPath) =>
        ShellLink.Create(_identity.StartMenuShortcutPath, target, arguments,
                _identity.InstallFolder, iconPath, _identity.ProviderName)
            ? OpResult.Success
            : OpResult.Fail("other");

    public OpResult DeleteShortcut()
    {
        try
        {
            // File.Delete does not throw for a missing file, so an absent shortcut counts as
            // deleted.
            File.Delete(_identity.StartMenuShortcutPath);
            return OpResult.Success;
        }
        catch (Exception ex) { return FromException(ex); }
    }

    public OpResult SetJunction(string linkPath, string targetPath)
    {
        // The link must lie under the install folder and its target under the app folder.
        if (!InInstall(linkPath) || !InApp(targetPath)) return OpResult.Fail("other");
        return Junction.Set(linkPath, targetPath) ? OpResult.Success : OpResult.Fail("other");
    }

    public string ReadJunction(string linkPath) => Junction.Read(linkPath);

    public OpResult DeleteJunction(string linkPath)
    {
        if (!InInstall(linkPath)) return OpResult.Fail("other");
        return Junction.Delete(linkPath) ? OpResult.Success : OpResult.Fail("other");
    }
    public QuitResult AskRunningAppToQuit(TimeSpan timeout)
    {
        if (!AppIsRunning()) return QuitResult.NotRunning;
        // The quit request is sent once, and the loop below only polls.
        SingleInstance.AskRunningInstance(_identity, "quit");
        DateTime deadline = DateTime.UtcNow + timeout;
        // Polls every 200 ms; a 5-second timeout gives about 25 checks.
        while (DateTime.UtcNow < deadline)
        {
            if (!AppIsRunning()) return QuitResult.Quit;
            Thread.Sleep(200);
        }
        // One last check after the deadline means an app that quits right at the deadline still
        // counts as quit.
        if (!AppIsRunning()) return QuitResult.Quit;
        return QuitResult.StillRunning;
    }

    // the running app holds its installation mutex for its whole life, so opening it is how
    // "is an app from this installed copy still running" is answered.
    private bool AppIsRunning()
    {
        try
        {
            using (Mutex.OpenExisting(_identity.MutexName))
                return true;
        }
        catch (WaitHandleCannotBeOpenedException)
        {
            // Where named mutexes do not reach across processes (Mono), the app's pipe answering
            // is what tells.
            return SingleInstance.AskPendingChanges(_identity) is not null;
        }
        catch (Exception)
        {
            // Any other failure, such as access being refused to an existing mutex, is read as
            // running.
            return true;
        }
    }

    public string CreateStatePipe()
    {
        // The earlier pipe is disposed before the new one is made.
        _pipe?.Dispose();
        _pipe = SetupPipe.Create(_identity);
        return _pipe.Name;
    }

    public OpResult StartApp(string path, IReadOnlyList<string> arguments)
    {
        try
        {
            // ArgumentList passes each argument separately, so no quoting is built by hand here.
            var startInfo = new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = false };
            // The working folder is set only when the install folder exists.
            if (Directory.Exists(_identity.InstallFolder))
                startInfo.WorkingDirectory = _identity.InstallFolder;
            foreach (string argument in arguments) startInfo.ArgumentList.Add(argument);
            // Disposing the Process object releases only its handle; the started app keeps
            // running.
            using var process = System.Diagnostics.Process.Start(startInfo);
            return process is null ? OpResult.Fail("other") : OpResult.Success;
        }
        catch (Exception ex) { return FromException(ex); }
    }

    public bool WaitForStateReport(string pipeName, TimeSpan timeout)
    {
        // A missing pipe or a name from an older pipe returns false at once, without waiting.
        if (_pipe is null || !string.Equals(_pipe.Name, pipeName, StringComparison.Ordinal))
            return false;
        return _pipe.WaitForState(timeout);
    }

    /// <summary>
    /// The beta migration calls are passed to Migration and RegistryOps.
    /// </summary>
    public IReadOnlyList<UserProcess> ListUserProcesses() => Migration.ListUserProcesses();

    public OpResult StopProcess(int id) =>
        Migration.StopProcess(id) ? OpResult.Success : OpResult.Fail("other");

    public BetaTaskInfo FindBetaTask(string taskName) => Migration.FindTask(taskName);

    public bool BetaSyncRootKeyExists(string keyName) => _registry.SyncRootKeyExists(keyName);

    public OpResult ExportBetaTask(string taskName, string folder)
    {
        // The export must go into a folder under the data folder, and a null path from Migration
        // means failure.
        if (!InData(folder)) return OpResult.Fail("other");
        string path = Migration.ExportTask(taskName, folder);
        return path is not null ? new OpResult { Ok = true, Value = path } : OpResult.Fail("other");
    }

    public OpResult ExportBetaSyncRootKey(string keyName, string folder)
    {
        // Uses the same data-folder guard and null-means-failure rule as the task export.
        if (!InData(folder)) return OpResult.Fail("other");
        string path = _registry.ExportSyncRootKey(keyName, folder);
        return path is not null ? new OpResult { Ok = true, Value = path } : OpResult.Fail("other");
    }

    public OpResult StopAndRemoveBetaTask(string taskName) =>
        Migration.StopAndRemoveTask(taskName) ? OpResult.Success : OpResult.Fail("other");

    public OpResult RemoveBetaSyncRootKey(string keyName) =>
        _registry.RemoveSyncRootKey(keyName) ? OpResult.Success : OpResult.Fail("other");
}
