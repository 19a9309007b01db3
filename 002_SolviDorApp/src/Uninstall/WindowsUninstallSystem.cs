using System.Runtime.InteropServices;
using Microsoft.Win32;
using SolviDor.App.Host;
using SolviDor.App.Native;
using SolviDor.App.Platform;
using SolviDor.App.Setup;
using SolviDor.Core;
using SolviDor.Core.Platform;
using SolviDor.Core.Setup;
using SolviDor.Core.Uninstall;

namespace SolviDor.App.Uninstall;

// Windows operations for core's uninstall plan. Each removal says whether the thing was there
// and went, was not there, or stayed - with a name the user can read for what stayed.
internal sealed class WindowsUninstallSystem : IUninstallSystem
{
    private const int HrElementNotFound = unchecked((int)0x80070490);
    private const int HrNotACloudFile = unchecked((int)0x80070186);
    private const string ClassesClsid = @"Software\Classes\CLSID\";
    private const string DesktopNameSpace = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Desktop\NameSpace\";
    private const string HideDesktopIcons = @"Software\Microsoft\Windows\CurrentVersion\Explorer\HideDesktopIcons\NewStartPanel";

    private readonly AppIdentity _identity;
    private readonly ILog _log;
    private readonly string? _original;
    private readonly RegistryOps _registry;
    private bool _programLeftovers;

    // original: the program the uninstall was started from, inside the install folder; it is
    // still running (waiting for this copy), so it is left to the detached removal.
    public WindowsUninstallSystem(AppIdentity identity, ILog? log, string? original)
    {
        _identity = identity;
        _log = log ?? NullLog.Instance;
        _original = original;
        _registry = new RegistryOps(identity);
    }

    public int? QueryRunningPending() => SingleInstance.AskPendingChanges(_identity);

    // Setup asks the same question of the same app.
    public QuitResult AskRunningAppToQuit(TimeSpan timeout) => new WindowsSetupSystem(_identity, _log).AskRunningAppToQuit(timeout);

    // Files in the sync folder that hold changes made on this PC: anything not a placeholder,
    // and placeholders changed since they were last in sync. Null when the folder cannot be read.
    public int? ScanUnsavedChanges(string syncRoot)
    {
        try
        {
            if (!Directory.Exists(syncRoot)) return 0;
            WindowsCloudFilesPlatform platform = new(_identity, _log);
            int count = 0;
            foreach (string file in Directory.EnumerateFiles(syncRoot, "*", SearchOption.AllDirectories))
            {
                if (Path.GetFileName(file).StartsWith(".solvidor_", StringComparison.OrdinalIgnoreCase)) continue;
                PlaceholderState state = platform.GetState(file);
                if (state is PlaceholderState.NotPlaceholder or PlaceholderState.PlaceholderHydratedModified) count++;
            }
            return count;
        }
        catch (Exception ex)
        {
            _log.Warn("uninstall: the sync folder could not be scanned (" + ex.GetType().Name + ")");
            return null;
        }
    }

    // The shell's and Cloud Files' registrations of the sync folder. The folder and the
    // user's files in it stay.
    public RemoveResult UnregisterSyncRoot(string syncRoot)
    {
        const string thing = "SolviDor's place in File Explorer";
        try
        {
            PlatformResult result = new WindowsCloudFilesPlatform(_identity, _log).Unregister(syncRoot);
            if (result.IsOk) return RemoveResult.Gone;
            if (result.HResult != HrElementNotFound) return RemoveResult.Refusal(thing);
        }
        catch (Exception ex) when (ex is NotImplementedException or InvalidOperationException)
        {
            // The shell registration's id could not be made (no SID here); Cloud Files still can.
        }
        catch (Exception ex)
        {
            _log.Warn("uninstall: the sync root unregister stopped (" + ex.GetType().Name + ")");
            return RemoveResult.Refusal(thing);
        }
        try
        {
            // No shell registration: the Cloud Files one alone may still be there.
            int hr = CldApi.CfUnregisterSyncRoot(syncRoot);
            if (hr == 0) return RemoveResult.Gone;
            return hr == HrNotACloudFile || hr == HrElementNotFound ? RemoveResult.NothingThere : RemoveResult.Refusal(thing);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return RemoveResult.NothingThere;
        }
    }

    // Setup's route "B" writes no navigation pane entry; one written by an earlier build is
    // removed: its CLSID, its desktop namespace entry and its hidden-icon value.
    public RemoveResult DeleteNavigationPane()
    {
        string clsid = _identity.NavigationPaneClsid.ToString("B");
        try
        {
            RegistryKey user = Registry.CurrentUser;
            bool there = Exists(ClassesClsid + clsid) || Exists(DesktopNameSpace + clsid);
            using (RegistryKey? hide = user.OpenSubKey(HideDesktopIcons, true))
            {
                if (hide?.GetValue(clsid) is not null)
                {
                    there = true;
                    hide.DeleteValue(clsid, false);
                }
            }
            if (!there) return RemoveResult.NothingThere;
            user.DeleteSubKeyTree(ClassesClsid + clsid, false);
            user.DeleteSubKeyTree(DesktopNameSpace + clsid, false);
            return Exists(ClassesClsid + clsid) || Exists(DesktopNameSpace + clsid)
                ? RemoveResult.Refusal("SolviDor's entry in File Explorer's sidebar")
                : RemoveResult.Gone;
        }
        catch (Exception) { return RemoveResult.Refusal("SolviDor's entry in File Explorer's sidebar"); }
    }

    public RemoveResult DeleteSyncRootKey()
    {
        string name = _identity.BetaSyncRootKeyName;
        if (!_registry.SyncRootKeyExists(name)) return RemoveResult.NothingThere;
        return _registry.RemoveSyncRootKey(name) ? RemoveResult.Gone : RemoveResult.Refusal("SolviDor's sync folder entry in the registry");
    }

    public RemoveResult DeleteRunValue()
    {
        if (_registry.ReadRun() is null) return RemoveResult.NothingThere;
        return _registry.DeleteRun() ? RemoveResult.Gone : RemoveResult.Refusal("its startup entry");
    }

    public RemoveResult DeleteUninstallEntry()
    {
        if (_registry.ReadUninstall() is null) return RemoveResult.NothingThere;
        return _registry.DeleteUninstall() ? RemoveResult.Gone : RemoveResult.Refusal("its entry in Installed apps");
    }

    public RemoveResult DeleteShortcut()
    {
        string path = _identity.StartMenuShortcutPath;
        try
        {
            if (!File.Exists(path)) return RemoveResult.NothingThere;
            File.Delete(path);
            return RemoveResult.Gone;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return RemoveResult.Refusal("its Start menu shortcut", RemoveCodes.Locked);
        }
    }

    public RemoveResult DeleteSavedSignIn(string target)
    {
        try
        {
            if (Advapi32.CredDeleteW(target, Advapi32.CRED_TYPE_GENERIC, 0)) return RemoveResult.Gone;
            return Marshal.GetLastWin32Error() == Advapi32.ErrorNotFound
                ? RemoveResult.NothingThere
                : RemoveResult.Refusal("your saved sign-in");
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return RemoveResult.Refusal("your saved sign-in");
        }
    }

    // The whole install folder. The `current` junction goes first, so nothing is removed
    // through it; the running original, if any, stays for the detached removal.
    public RemoveResult DeleteProgramTree(string installFolder)
    {
        const string thing = "the program files";
        try
        {
            if (!Directory.Exists(installFolder)) return RemoveResult.NothingThere;
            string current = Path.Combine(installFolder, InstallLayout.CurrentFolder);
            if (Junction.Read(current) is not null && !Junction.Delete(current))
                return RemoveResult.Refusal(thing);
            bool kept = false;
            if (!DeleteTree(new DirectoryInfo(installFolder), ref kept)) return RemoveResult.Refusal(thing, RemoveCodes.Locked);
            if (kept) _programLeftovers = true;
            return RemoveResult.Gone;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return RemoveResult.Refusal(thing, RemoveCodes.Locked);
        }
    }

    // Depth first; a reparse point is removed as a link and never followed. False when anything
    // but the running original stays.
    private bool DeleteTree(DirectoryInfo folder, ref bool kept)
    {
        bool ok = true;
        foreach (FileSystemInfo entry in folder.EnumerateFileSystemInfos())
        {
            try
            {
                if (entry is DirectoryInfo sub)
                {
                    if ((sub.Attributes & FileAttributes.ReparsePoint) != 0)
                    {
                        if (!Junction.Delete(sub.FullName)) sub.Delete();
                    }
                    else if (!DeleteTree(sub, ref kept)) ok = false;
                }
                else if (_original is not null && string.Equals(Path.GetFullPath(entry.FullName), _original, StringComparison.OrdinalIgnoreCase))
                {
                    // Windows refuses to delete a running exe; the detached removal takes it.
                    try { entry.Delete(); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { kept = true; }
                }
                else
                {
                    entry.Attributes = FileAttributes.Normal;
                    entry.Delete();
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _log.Warn("uninstall: a program file could not be removed (" + ex.GetType().Name + ")");
                ok = false;
            }
        }
        if (!ok) return false;
        try { folder.Delete(false); }
        catch (IOException) when (kept) { }
        return true;
    }

    public RemoveResult DeleteDataSubfolder(string path)
    {
        try
        {
            string full = Path.GetFullPath(path);
            string data = Path.GetFullPath(_identity.DataFolder).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            if (!full.StartsWith(data, StringComparison.OrdinalIgnoreCase)) return RemoveResult.Refusal(Path.GetFileName(path) + " folder");
            if (!Directory.Exists(full)) return RemoveResult.NothingThere;
            Directory.Delete(full, true);
            return RemoveResult.Gone;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return RemoveResult.Refusal("the " + Path.GetFileName(path) + " folder in SolviDor's data", RemoveCodes.Locked);
        }
    }

    // The folder this helper's own assemblies were unpacked into, when they were unpacked to
    // disk at all; while it is in use, the detached removal takes it.
    public RemoveResult DeleteExtractionFolder()
    {
        string? folder = ExtractionFolder();
        if (folder is null || !Directory.Exists(folder)) return RemoveResult.NothingThere;
        try
        {
            Directory.Delete(folder, true);
            return RemoveResult.Gone;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Info("uninstall: the extraction folder is in use and is left to the detached removal");
            return RemoveResult.NothingThere;
        }
    }

    // Only a copy unpacked by the single-file loader (Costura, under TEMP\Costura) counts, never
    // a folder the assemblies were merely loaded from.
    private static string? ExtractionFolder()
    {
        try
        {
            string location = typeof(ILog).Assembly.Location;
            if (string.IsNullOrEmpty(location)) return null;
            string folder = Path.GetDirectoryName(Path.GetFullPath(location))!;
            string root = Path.Combine(Path.GetFullPath(Path.GetTempPath()), "Costura") + Path.DirectorySeparatorChar;
            if (!folder.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return null;
            // The unpacked set's own folder: the first level under TEMP\Costura.
            string rest = folder.Substring(root.Length);
            int cut = rest.IndexOfAny(['\\', '/']);
            return root + (cut < 0 ? rest : rest.Substring(0, cut));
        }
        catch (Exception) { return null; }
    }

    public RemoveResult ScheduleSelfDelete(string tempFolder, bool programLeftovers)
    {
        string? own = SelfDelete.TemporaryFolderOfThisProcess();
        if (own is null || !string.Equals(Path.GetFullPath(tempFolder).TrimEnd('\\', '/'), own.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
            return RemoveResult.Refusal("the temporary copy of the uninstaller");
        // The install folder is left to the detached removal only when the plan removed all else
        // and something of it (the running original) stayed.
        _programLeftovers = programLeftovers && (_programLeftovers || Directory.Exists(_identity.InstallFolder));
        return RemoveResult.Gone;
    }

    // Starts the detached step that removes the temporary copy (and what it was asked to take
    // along) once this process has exited.
    public bool StartDetachedRemoval(string tempFolder) =>
        SelfDelete.Start(_identity, tempFolder, ExtractionFolder(), _programLeftovers, _log);

    private static bool Exists(string subKey)
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(subKey);
        return key is not null;
    }
}
