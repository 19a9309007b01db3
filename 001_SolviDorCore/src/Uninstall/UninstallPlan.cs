/*
 * Drives an uninstall through IUninstallSystem. Inspect only reports the unsaved-change count and
 * asks for confirmation, while a confirmed Run closes the running app and then removes each part
 * in a fixed order. Every step's RemoveResult passes through Record, which adds successes to
 * Removed and failures to Failed, so later steps can depend on whether anything has failed so far.
 * Both entry points return exit code 64 without touching the system when the request is
 * incomplete.
 */
using System;
using System.IO;
using SolviDor.Core.Setup;

namespace SolviDor.Core.Uninstall;

/// Counts what is not saved, then removes every part of the installation in order.
public sealed class UninstallPlan
{
    private readonly IUninstallSystem _system;
    private readonly ILog _log;

    public UninstallPlan(IUninstallSystem system, ILog log)
    {
        _system = system;
        _log = log ?? NullLog.Instance;
    }

    public UninstallResult Inspect(UninstallRequest request)
    {
        if (!Valid(request))
        {
            return new UninstallResult { ExitCode = 64 };
        }
        var result = new UninstallResult { NeedsConfirmation = true };
        result.PendingFromApp = _system.QueryRunningPending();
        Count(request, result, false);
        return result;
    }

    /// <summary>
    /// Without Confirmed this returns the same report as Inspect and removes nothing.
    /// </summary>
    public UninstallResult Run(UninstallRequest request)
    {
        if (!Valid(request))
        {
            return new UninstallResult { ExitCode = 64 };
        }
        var result = new UninstallResult();
        result.PendingFromApp = _system.QueryRunningPending();
        if (!request.Confirmed)
        {
            result.NeedsConfirmation = true;
            Count(request, result, false);
            return result;
        }

        // If the app stays open past QuitSeconds, nothing is removed and the app name becomes the
        // failed thing.
        if (_system.AskRunningAppToQuit(TimeSpan.FromSeconds(request.QuitSeconds)) == QuitResult.StillRunning)
        {
            _log.Warn("uninstall: the running app could not be closed; nothing was removed");
            Refuse(result, request.RunningAppName);
            result.ExitCode = 1;
            return result;
        }

        // Scanning here even when the app reported a count lets a failed scan be logged; the app's
        // count still wins.
        Count(request, result, true);
        var syncRoot = _system.UnregisterSyncRoot(request.SyncRootFolder);
        Record(result, RemovedIds.SyncRoot, syncRoot);
        // If the sync root stays registered, the program files are kept, while the other entries
        // are still removed.
        var keepProgram = !syncRoot.Ok;
        Record(result, RemovedIds.NavigationPane, _system.DeleteNavigationPane());
        Record(result, RemovedIds.SyncRootKey, _system.DeleteSyncRootKey());
        Record(result, RemovedIds.RunValue, _system.DeleteRunValue());
        Record(result, RemovedIds.Shortcut, _system.DeleteShortcut());
        if (keepProgram)
        {
            _log.Warn("uninstall: the sync root could not be unregistered, so the program was left in place");
        }
        else
        {
            Record(result, RemovedIds.ProgramFiles, _system.DeleteProgramTree(request.InstallFolder));
        }
        foreach (var name in request.DataSubfolders)
        {
            Record(result, RemovedIds.DataSubfolder(name),
                _system.DeleteDataSubfolder(Path.Combine(request.DataFolder, name)));
        }
        Record(result, RemovedIds.ExtractionFolder, _system.DeleteExtractionFolder());
        Record(result, RemovedIds.SignIn, _system.DeleteSavedSignIn(request.SignInTarget));
        // The uninstall entry is removed only when every earlier step succeeded, so a partial
        // uninstall keeps its entry for the second run that FailureLine asks for.
        if (result.Failed.Count == 0)
        {
            Record(result, RemovedIds.UninstallEntry, _system.DeleteUninstallEntry());
        }
        else
        {
            result.KeptUninstallEntry = true;
        }
        // TempFolder is optional; failing to schedule its deletion only adds a warning and leaves
        // the exit code unchanged.
        if (!string.IsNullOrEmpty(request.TempFolder) &&
            !_system.ScheduleSelfDelete(request.TempFolder, result.Failed.Count == 0).Ok)
        {
            result.Warnings.Add("The temporary copy of the uninstaller could not be scheduled for removal.");
        }
        result.ExitCode = result.Failed.Count != 0 ? 1 : 0;
        // NothingRemains marks a run that found nothing installed: Removed holding only
        // extraction_folder still counts as nothing, but Removed holding shortcut does not.
        result.NothingRemains = result.Failed.Count == 0 && !AnythingRemoved(result);
        return result;
    }

    private static bool Valid(UninstallRequest request) =>
        request != null &&
        !string.IsNullOrEmpty(request.InstallFolder) &&
        !string.IsNullOrEmpty(request.DataFolder) &&
        !string.IsNullOrEmpty(request.SyncRootFolder) &&
        !string.IsNullOrEmpty(request.SignInTarget) &&
        request.DataSubfolders != null;

    /// <summary>
    /// Without alwaysScan, a count reported by the running app is used as is and no scan runs;
    /// otherwise the folder is scanned, and ScanFailed with a warning is set only when neither the
    /// app nor the scan gave a count.
    /// </summary>
    private void Count(UninstallRequest request, UninstallResult result, bool alwaysScan = false)
    {
        if (result.PendingFromApp.HasValue && !alwaysScan)
        {
            result.UnsavedChanges = result.PendingFromApp.Value;
            return;
        }
        var scanned = _system.ScanUnsavedChanges(request.SyncRootFolder);
        if (result.PendingFromApp.HasValue)
        {
            result.UnsavedChanges = result.PendingFromApp.Value;
            if (!scanned.HasValue)
            {
                _log.Warn("uninstall: the changes that are not saved could not be counted");
            }
            return;
        }
        if (scanned.HasValue)
        {
            result.UnsavedChanges = scanned.Value;
            return;
        }
        result.ScanFailed = true;
        result.Warnings.Add("The folder could not be checked for changes that are not saved.");
        _log.Warn("uninstall: the changes that are not saved could not be counted");
    }

    /// <summary>
    /// A null result and an Ok result that removed nothing both record nothing; a failure is named
    /// by its Thing, or by the step id when Thing is empty.
    /// </summary>
    private void Record(UninstallResult result, string id, RemoveResult op)
    {
        if (op == null)
        {
            return;
        }
        if (!op.Ok)
        {
            Refuse(result, string.IsNullOrEmpty(op.Thing) ? id : op.Thing);
            _log.Warn("uninstall: " + id + " could not be removed (" + op.Code + ")");
            return;
        }
        if (op.Removed)
        {
            result.Removed.Add(id);
        }
    }

    /// <summary>
    /// FailedThing keeps the first failure for FailureLine, while Failed collects every one.
    /// </summary>
    private static void Refuse(UninstallResult result, string thing)
    {
        if (result.FailedThing == null)
        {
            result.FailedThing = thing;
        }
        result.Failed.Add(thing);
    }

    private static bool AnythingRemoved(UninstallResult result)
    {
        foreach (var id in result.Removed)
        {
            if (id != RemovedIds.ExtractionFolder)
            {
                return true;
            }
        }
        return false;
    }
}
