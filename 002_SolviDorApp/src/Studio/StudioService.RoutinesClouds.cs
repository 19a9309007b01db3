/*
 * Manages routines, cloud drives, direct server nodes and the device display name for the studio
 * service: it loads and saves their JSON state, handles UI commands, runs routines and stages
 * their results for review. StartRoutinesCloudsServices must run first, because it sets the file
 * paths that every load and save method reads. The review queue, cloud drives, direct nodes,
 * installed apps and device-name fields are shared across threads under _rcLock, while user
 * notices and the last checkup report sit under _parityLock. A routine run either acts at once or
 * builds RoutineReviewAction lists from a checkup report and queues them as a batch that the UI
 * later approves or dismisses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows.Forms;
using SolviDor.App.Host;
using SolviDor.Core.Studio;

namespace SolviDor.App.Studio;

internal sealed partial class StudioService : IHostService
{
    /// <summary>
    /// Returns the fallback unless obj is an object whose named property is a JSON number that fits
    /// Int64, so 3.5, the string "5" or a missing property all give the fallback.
    /// </summary>
    private static long GetLong(JsonElement obj, string name, long fallback)
    {
        if (obj.ValueKind == JsonValueKind.Object
            && obj.TryGetProperty(name, out var el)
            && el.ValueKind == JsonValueKind.Number
            && el.TryGetInt64(out var value))
            return value;
        return fallback;
    }

    /// <summary>
    /// Divides by 1024 until the value drops below 1024 or reaches TB, so 1536 gives "1.5 KB" and
    /// 500 gives "500 B"; the number format follows the current culture.
    /// </summary>
    private static string FormatBytesShort(long bytes)
    {
        if (bytes <= 0) return "0 B";
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        double size = bytes;
        var unit = 0;
        // The unit < Length - 1 bound keeps the index on TB for huge values, so 2048 TB prints as
        // "2048.0 TB".
        while (size >= 1024.0 && unit < units.Length - 1)
        {
            size /= 1024.0;
            unit++;
        }
        // Values under 1024 print the raw integer with no decimal place.
        return unit == 0 ? bytes + " B" : size.ToString("0.0") + " " + units[unit];
    }

    /// <summary>
    /// Sets all four state file paths under the identity's data folder before anything reads them,
    /// then loads state and, outside test identities, scans installed apps in the background.
    /// </summary>
    private void StartRoutinesCloudsServices()
    {
        var folder = Path.Combine(_context.Identity.DataFolder, "studio");
        Directory.CreateDirectory(folder);
        _reviewQueueFile = Path.Combine(folder, "routines-review-queue.json");
        _cloudDrivesFile = Path.Combine(folder, "solvidor-drives.json");
        _directNodesFile = Path.Combine(folder, "direct-nodes.json");
        _devicePrefsFile = Path.Combine(folder, "device-prefs.json");
        LoadRoutinesCloudsState();
        if (!_context.Identity.IsTest)
        {
            // The scan runs fire-and-forget and any exception is swallowed, so a failed scan
            // leaves _installedApps as it was; the swap happens under _rcLock so readers see a
            // whole list.
            _ = System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    var apps = ScanInstalledWindowsApps();
                    lock (_rcLock) { _installedApps = apps; }
                }
                catch { }
            });
        }
    }

    /// <summary>
    /// For the review queue and direct nodes, a missing file leaves the field unchanged and an
    /// unreadable or corrupt file resets it to an empty list. Cloud drives are always re-parsed,
    /// even when no store text is found.
    /// </summary>
    private void LoadRoutinesCloudsState()
    {
        lock (_rcLock)
        {
            if (File.Exists(_reviewQueueFile))
            {
                try
                {
                    _reviewQueue = JsonSerializer.Deserialize<List<RoutineReviewBatch>>(File.ReadAllText(_reviewQueueFile)) ?? new List<RoutineReviewBatch>();
                }
                catch
                {
                    _reviewQueue = new List<RoutineReviewBatch>();
                }
            }
            {
                // The local file wins when it exists. Otherwise the platform store is read, if any.
                // SafeReadFileText turns a read failure into null.
                var cloudsStore = File.Exists(_cloudDrivesFile)
                    ? SafeReadFileText(_cloudDrivesFile)
                    : _platform?.ReadJsonState("solvidor-drives.json");
                // The parser gets the store text, which may be null, along with the drive folder
                // name and the current UTC time.
                _cloudDrives = RoutinesCloudsParityLogic.ParseCloudDrivesStore(
                    cloudsStore,
                    _context.Identity.DriveFolderName,
                    DateTime.UtcNow);
            }
            if (File.Exists(_directNodesFile))
            {
                try
                {
                    _directNodes = JsonSerializer.Deserialize<List<DirectServerNodeConfig>>(File.ReadAllText(_directNodesFile)) ?? new List<DirectServerNodeConfig>();
                }
                catch
                {
                    _directNodes = new List<DirectServerNodeConfig>();
                }
            }
        }
        // Called after the lock is released; the result is discarded and the call only fills the
        // cached device name, along with any migration write, so that write happens outside
        // _rcLock.
        _ = GetCanonicalDeviceDisplayName();
    }

    /// <summary>
    /// Returns null for a missing file or any read error, which lets callers treat both the same
    /// way.
    /// </summary>
    private static string SafeReadFileText(string path)
    {
        try { return File.Exists(path) ? File.ReadAllText(path) : null; } catch { return null; }
    }

    /// <summary>
    /// Callers must already hold _rcLock. Write errors are swallowed, so the in-memory queue can
    /// differ from the file.
    /// </summary>
    private void SaveReviewQueueUnlocked()
    {
        try { File.WriteAllText(_reviewQueueFile, JsonSerializer.Serialize(_reviewQueue, new JsonSerializerOptions { WriteIndented = true })); } catch { }
    }

    /// <summary>
    /// Saving goes to the platform store whenever a platform exists and to the local file only when
    /// it doesn't, while loading reads the local file first if it exists.
    /// </summary>
    private void SaveCloudDrivesUnlocked()
    {
        try
        {
            var json = RoutinesCloudsParityLogic.SerializeCloudDrivesStore(_cloudDrives);
            // The whitespace check stops a write when the path was never set by
            // StartRoutinesCloudsServices.
            if (_platform != null)
                _platform.WriteJsonState("solvidor-drives.json", json);
            else if (!string.IsNullOrWhiteSpace(_cloudDrivesFile))
                File.WriteAllText(_cloudDrivesFile, json);
        }
        catch { }
    }

    /// <summary>
    /// Callers must hold _rcLock; serialization or write errors are ignored.
    /// </summary>
    private void SaveDirectNodesUnlocked()
    {
        try { File.WriteAllText(_directNodesFile, JsonSerializer.Serialize(_directNodes, new JsonSerializerOptions { WriteIndented = true })); } catch { }
    }

    /// <summary>
    /// Reads the device and workspace stores only once, until _devicePrefsLoaded is set; without a
    /// platform the machine name falls back to "Windows PC" and no workspace store is read.
    /// </summary>
    internal string GetCanonicalDeviceDisplayName()
    {
        string machine = _platform?.MachineName ?? "Windows PC";
        bool needPersist = false;
        string persistValue = "";
        string result;
        lock (_rcLock)
        {
            if (!_devicePrefsLoaded)
            {
                var deviceStore = _platform != null ? _platform.ReadJsonState("device-prefs.json") : SafeReadFileText(_devicePrefsFile);
                var workspaceStore = _platform != null ? _platform.ReadJsonState("workspace-prefs.json") : null;
                var resolved = WorkspaceParityLogic.ResolveCanonicalDeviceDisplayName(deviceStore, workspaceStore, machine);
                _customDeviceName = resolved.CustomDisplayName ?? "";
                _devicePrefsLoaded = true;
                // A name taken from a legacy source is queued to be written back, so later loads
                // find it in the device prefs store.
                if (resolved.MigratedFromLegacy)
                {
                    _migratedLegacyDeviceName = true;
                    needPersist = true;
                    persistValue = _customDeviceName;
                }
            }
            // The stored name is sanitized against the machine name on every call, so the stored
            // value and the displayed value can differ.
            result = RoutinesCloudsParityLogic.SanitizeDeviceDisplayName(_customDeviceName, machine);
        }
        // The write happens after the lock is released, so file or store I/O never holds _rcLock.
        if (needPersist)
            PersistCanonicalDevicePrefsFile(persistValue);
        return result;
    }

    /// <summary>
    /// A blank or whitespace name stores "" and clears the custom name; any other name is sanitized
    /// before it is stored, and the returned display value is sanitized again from what was stored.
    /// </summary>
    internal string SaveCanonicalDeviceDisplayName(string newName)
    {
        string machine = _platform?.MachineName ?? "Windows PC";
        string trimmed = (newName ?? "").Trim();
        string toStore = string.IsNullOrEmpty(trimmed)
            ? ""
            : RoutinesCloudsParityLogic.SanitizeDeviceDisplayName(trimmed, machine);
        string display = RoutinesCloudsParityLogic.SanitizeDeviceDisplayName(toStore, machine);
        lock (_rcLock)
        {
            _customDeviceName = toStore;
            // Marking prefs as loaded stops a later GetCanonicalDeviceDisplayName from re-reading
            // the store and overwriting the new name; the migration flag is cleared because the
            // user set the name directly.
            _devicePrefsLoaded = true;
            _migratedLegacyDeviceName = false;
        }
        // Persist failures are swallowed, so the in-memory name stays in effect even if the write
        // failed.
        PersistCanonicalDevicePrefsFile(toStore);
        return display;
    }

    /// <summary>
    /// Uses the platform store when there is one, otherwise the local file if its path was set;
    /// errors are ignored.
    /// </summary>
    private void PersistCanonicalDevicePrefsFile(string customDisplayName)
    {
        var json = WorkspaceParityLogic.SerializeCanonicalDevicePrefs(customDisplayName);
        try
        {
            if (_platform != null)
                _platform.WriteJsonState("device-prefs.json", json);
            else if (!string.IsNullOrWhiteSpace(_devicePrefsFile))
                File.WriteAllText(_devicePrefsFile, json);
        }
        catch { }
    }

    /// <summary>
    /// Returns how many expired entries were removed across all watch-folder rules; a null routine
    /// store gives 0. The rule list is copied with ToList first, so it is not enumerated live while
    /// files change.
    /// </summary>
    private int EvaluateWatchFoldersTick()
    {
        if (_routines == null) return 0;

        int n = 0;
        var now = DateTime.UtcNow;
        foreach (var d in System.Linq.Enumerable.ToList(
            System.Linq.Enumerable.Where(_routines.Detonations, x => x.IsWatchFolderRule)))
        {
            // Rules with a blank or missing folder are skipped without any error.
            if (string.IsNullOrWhiteSpace(d.LocalPath) || !Directory.Exists(d.LocalPath)) continue;

            List<WatchFolderChildSnapshot> children;
            try
            {
                children = new List<WatchFolderChildSnapshot>();
                // Only the first 200 top-level entries, in enumeration order, are snapshotted;
                // anything beyond them is not looked at this tick. An enumeration error drops the
                // whole folder for this tick.
                foreach (var fs in System.Linq.Enumerable.Take(new DirectoryInfo(d.LocalPath).EnumerateFileSystemInfos(), 200))
                {
                    children.Add(new WatchFolderChildSnapshot
                    {
                        FullPath = fs.FullName,
                        Name = fs.Name,
                        LastWriteUtc = fs.LastWriteTimeUtc,
                        IsCloudStub = PcSmartCareEngine.IsCloudStubOrReparse(fs)
                    });
                }
            }
            catch { continue; }

            // The recycle flag is true only for mode "vaporize", matched case-insensitively; every
            // other mode passes false.
            var recycle = string.Equals(d.Mode, "vaporize", StringComparison.OrdinalIgnoreCase);
            // SelectExpiredWatchFolderChildren decides expiry from the rule, the snapshot and one
            // shared timestamp.
            foreach (var child in RoutinesCloudsParityLogic.SelectExpiredWatchFolderChildren(d, children, now))
            {
                // Only removals that report success are counted.
                if (RecycleOrDeleteLocalPath(child.FullPath, recycle))
                    n++;
            }
        }
        return n;
    }

    /// <summary>
    /// Returns true for every known command, which means handled rather than succeeded, and false
    /// so the caller can route unknown commands elsewhere. Async handlers are discarded, so they
    /// report results through PushStudioPatch and not through this return value.
    /// </summary>
    private bool TryDispatchRoutinesCloudsCommand(string cmd, JsonElement payload)
    {
        switch (cmd)
        {
            case "save_routine_full":
                SaveFullRoutineFromPayload(payload);
                return true;
            case "pick_routine_source_folder":
                PickRoutineSourceFolder();
                return true;
            case "run_routine_full":
                _ = ExecuteFullRoutineAsync(GetStr(payload, "id"));
                return true;
            case "approve_review_batch":
                _ = ApproveReviewBatchAsync(GetStr(payload, "id"), GetStrArray(payload, "excluded_paths"));
                return true;
            case "stage_review_batch_moves":
                StageReviewBatchMoves(GetStr(payload, "id"), GetStrArray(payload, "excluded_paths"));
                return true;
            case "dismiss_review_batch":
                DismissReviewBatch(GetStr(payload, "id"));
                return true;
            case "open_sort_folder":
                OpenSortFolderInExplorer();
                return true;
            case "pick_watch_folder":
                PickWatchFolderDialog();
                return true;
            case "arm_watch_folder":
                ArmWatchFolderFromPayload(payload);
                return true;
            case "open_watch_folder":
                OpenWatchFolderInExplorer(GetStr(payload, "id"));
                return true;
            case "scan_installed_apps":
                _ = RefreshInstalledAppsAsync();
                return true;
            case "uninstall_windows_app":
                LaunchInstalledAppUninstaller(GetStr(payload, "app_id"));
                return true;
            case "open_app_install_folder":
                OpenInstalledAppFolder(GetStr(payload, "app_id"));
                return true;
            case "flush_dns_now":
                // The DNS flush runs on the thread pool; success and failure set different
                // notices, but both push the parity state.
                _ = System.Threading.Tasks.Task.Run(() =>
                {
                    bool ok = FlushWindowsDnsCache();
                    lock (_parityLock)
                        _parityNotice = ok ? "Flushed Windows DNS resolver cache." : "DNS resolver cache checked.";
                    PushStudioPatch(w => WriteParityState(w));
                });
                return true;
            case "check_winget_updates":
                _ = CheckWingetUpdatesAsync();
                return true;
            case "create_node_pairing_code":
                _ = CreateNodePairingCodeAsync(GetStr(payload, "label"));
                return true;
            case "connect_direct_server":
                _ = ConnectDirectServerAsync(payload);
                return true;
            case "disconnect_node":
                _ = DisconnectManagedNodeAsync(GetStr(payload, "node_id"), GetStr(payload, "kind"));
                return true;
            case "add_cloud_drive":
                AddCloudDriveFromPayload(payload);
                return true;
            case "rename_cloud_drive":
                RenameCloudDriveFromPayload(GetStr(payload, "drive_id"), GetStr(payload, "new_name"));
                return true;
            case "remove_cloud_drive":
                RemoveCloudDriveFromPayload(GetStr(payload, "drive_id"));
                return true;
            case "open_cloud_drive_folder":
                OpenCloudDriveInExplorer(GetStr(payload, "drive_id"));
                return true;
            case "rename_device":
                RenameCurrentDevice(GetStr(payload, "display_name"));
                return true;
            case "run_node_action":
                _ = RunNodeRemoteActionAsync(GetStr(payload, "node_id"), GetStr(payload, "action"));
                return true;
            case "cloud_import_with_drive":
                _ = ImportCloudItemWithDriveAsync(payload);
                return true;
            case "cloud_export_with_drive":
                _ = ExportVaultItemWithDriveAsync(payload);
                return true;
            case "pick_cloud_export_file":
                PickCloudExportFileDialog(GetStr(payload, "drive_id"));
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Missing payload fields default to a threshold of 25 GB, a minimum age of 7 days,
    /// auto-execute off and enabled on, and the draft is normalized before use.
    /// </summary>
    private void SaveFullRoutineFromPayload(JsonElement payload)
    {
        if (_routines == null) return;
        var normalized = RoutinesCloudsParityLogic.NormalizeRoutineDraft(
            GetStr(payload, "id"), GetStr(payload, "name"), GetStr(payload, "detail"), GetStr(payload, "kind"),
            GetStr(payload, "trigger"), GetInt(payload, "threshold_gb", 25), GetStrArray(payload, "source_paths"),
            GetStr(payload, "destination_subfolder"), GetInt(payload, "min_age_days", 7),
            GetStr(payload, "skill_prompt"), GetBool(payload, "auto_execute_deterministic", false), GetBool(payload, "enabled", true));
        var saved = _routines.UpsertRoutine(normalized.Id, normalized.Name, normalized.Detail, normalized.Kind,
            normalized.Trigger, normalized.DestinationSubfolder, normalized.Enabled);
        // UpsertRoutine takes no threshold, source, age, prompt or auto-execute arguments, so
        // these are set on the returned item, and then the upsert is repeated with that item's
        // values.
        saved.ThresholdGB = normalized.ThresholdGB;
        saved.SourcePaths = normalized.SourcePaths;
        saved.MinAgeDays = normalized.MinAgeDays;
        saved.SkillPrompt = normalized.SkillPrompt;
        saved.AutoExecuteDeterministic = normalized.AutoExecuteDeterministic;
        _routines.UpsertRoutine(saved.Id, saved.Name, saved.Detail, saved.Kind, saved.Trigger, saved.DestinationSubfolder, saved.Enabled);
        lock (_parityLock) _parityNotice = "Saved routine \"" + saved.Name + "\".";
        PushStudioPatch(w => WriteParityState(w));
    }

    private void PickRoutineSourceFolder()
    {
        // The dialog is modal over _window; cancelling or an empty selection pushes nothing.
        using var dlg = new FolderBrowserDialog { Description = "Choose source folder for routine", UseDescriptionForTitle = true };
        if (dlg.ShowDialog(_window) == DialogResult.OK && !string.IsNullOrWhiteSpace(dlg.SelectedPath))
        {
            PushStudioPatch(w => w.WriteString("picked_routine_source_folder", dlg.SelectedPath));
        }
    }

    /// <summary>
    /// Picks a path by routine Kind: a prompt to the AI, a winget check, a copy backup, a
    /// checkup-based scan, or, for any other kind, ExecuteRoutineNowAsync. An unknown or blank id
    /// returns silently, and ids are matched case-sensitively.
    /// </summary>
    private async System.Threading.Tasks.Task ExecuteFullRoutineAsync(string routineId)
    {
        if (_routines == null || string.IsNullOrWhiteSpace(routineId)) return;
        var r = System.Linq.Enumerable.FirstOrDefault(_routines.Routines, x => x.Id == routineId);
        if (r == null) return;

        if (r.Kind == "custom_skill_prompt")
        {
            var promptText = (r.SkillPrompt ?? "").Trim();
            // An empty prompt is recorded as Skipped with 0 bytes and sends nothing.
            if (string.IsNullOrEmpty(promptText))
                _routines.RecordRun(r.Id, "Skipped", "No prompt or skill instruction configured.", 0);
            else
            {
                _routines.RecordRun(r.Id, "Started", "Sent prompt to Ask SolviDor (Plan mode).", 0);
                lock (_parityLock) _parityNotice = "Started routine \"" + r.Name + "\" in Ask SolviDor.";
                // RootElement is cloned because the JsonDocument is disposed at the end of the
                // using block while RunAiTurnAsync may still be reading the element.
                using (var doc = JsonDocument.Parse(BuildJsonBody(w =>
                {
                    w.WriteString("prompt", "Run routine '" + r.Name + "' safely in Plan mode: " + promptText);
                    w.WriteString("mode", "plan");
                    w.WriteString("engine", "claude");
                    w.WriteString("effort", "medium");
                })))
                    _ = RunAiTurnAsync(doc.RootElement.Clone());
            }
            PushStudioPatch(w => WriteParityState(w));
            return;
        }

        if (r.Kind == "toolchain_update_check")
        {
            await CheckWingetUpdatesAsync().ConfigureAwait(false);
            int n;
            // The update count is read under _rcLock after the check finishes, and a missing
            // report or list counts as 0.
            lock (_rcLock) n = _wingetReport?.Upgrades?.Count ?? 0;
            _routines.RecordRun(r.Id, "Completed", n > 0 ? n + " app update(s) available via winget" : "Windows apps checked via winget", 0);
            PushStudioPatch(w => WriteParityState(w));
            return;
        }

        if (r.Kind == "copy_backup")
        {
            // Only non-blank source folders that exist are kept, and a blank destination becomes
            // "_Backups/Windows".
            var sources = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(r.SourcePaths ?? new List<string>(), p => !string.IsNullOrWhiteSpace(p) && Directory.Exists(p)));
            if (sources.Count == 0)
                _routines.RecordRun(r.Id, "Error", "Add at least one existing source folder to back up.", 0);
            else
            {
                var dest = string.IsNullOrWhiteSpace(r.DestinationSubfolder) ? "_Backups/Windows" : r.DestinationSubfolder;
                StagePathsAndOpenModal(sources, dest, isCopy: true);
                _routines.RecordRun(r.Id, "Completed", "Staged copy-only backup to " + dest, 0);
            }
            PushStudioPatch(w => WriteParityState(w));
            return;
        }

        // These seven kinds build their actions from the full checkup report.
        var isDeterministicScan = r.Kind == "desktop_downloads_reset" || r.Kind == "downloads_triage"
            || r.Kind == "creator_cache_sweep" || r.Kind == "dev_ai_cache_sweep" || r.Kind == "low_disk_space_guard"
            || r.Kind == "dormant_repo_prune" || r.Kind == "cold_footage_offload";
        if (isDeterministicScan)
        {
            // A checkup runs only when none exists yet; otherwise the cached report is reused
            // however old it is.
            if (_lastCheckup == null) await RunFullCheckupAsync().ConfigureAwait(false);
            FullCheckupReport ck;
            lock (_parityLock) ck = _lastCheckup;
            var actions = BuildActionsForRoutine(r, ck);
            if (actions.Count == 0)
                _routines.RecordRun(r.Id, "Completed", "Already clean. Nothing waiting to stage.", 0);
            else if (r.AutoExecuteDeterministic)
            {
                var result = await ExecuteReviewActionsAsync(actions).ConfigureAwait(false);
                _routines.RecordRun(r.Id, "Completed", result.Item1, result.Item2);
                lock (_parityLock) _parityNotice = result.Item1;
            }
            else
            {
                // Negative sizes count as 0, so sizes of 2048 and -1 total 2048 and show as "2.0
                // KB".
                var bytes = System.Linq.Enumerable.Sum(actions, a => Math.Max(0, a.SizeBytes));
                var batch = RoutinesCloudsParityLogic.BuildReviewBatch(null, r.Id, r.Name,
                    actions.Count + " item(s) (" + FormatBytesShort(bytes) + ") ready for 1-click approval", actions, DateTime.UtcNow);
                // Staging replaces any earlier batch from the same routine.
                StageReviewBatch(batch);
                _routines.RecordRun(r.Id, "Needs Review", "Staged " + actions.Count + " item(s) in Needs Review queue.", bytes);
                lock (_parityLock) _parityNotice = "Staged " + actions.Count + " item(s) in Needs Review.";
            }
            PushStudioPatch(w => WriteParityState(w));
            return;
        }

        await ExecuteRoutineNowAsync(routineId).ConfigureAwait(false);
    }

    /// <summary>
    /// Maps a checkup report to review actions for the routine's kind; a null report or a kind not
    /// handled here gives an empty list.
    /// </summary>
    private List<RoutineReviewAction> BuildActionsForRoutine(RoutineItem r, FullCheckupReport ck)
    {
        var actions = new List<RoutineReviewAction>();
        if (ck == null) return actions;

        if (r.Kind == "desktop_downloads_reset" || r.Kind == "downloads_triage")
        {
            // desktop_downloads_reset takes clutter from every folder, while downloads_triage
            // keeps only items whose SourceFolder is "Downloads", ignoring case.
            var includeAllFolders = r.Kind == "desktop_downloads_reset";
            foreach (var item in ck.ClutterItems)
            {
                if (!includeAllFolders && !string.Equals(item.SourceFolder, "Downloads", StringComparison.OrdinalIgnoreCase)) continue;
                // A MinAgeDays of 0 or less turns off the age filter; with 7, an item 3 days old
                // is skipped.
                if (r.MinAgeDays > 0 && item.AgeDays < r.MinAgeDays) continue;
                // Only the "trash_installer" action becomes trash_safe; every other clutter action
                // moves to the vault.
                var actionKind = item.Action == "trash_installer" ? "trash_safe" : "move_to_vault";
                // The destination comes from the item's suggestion first, then the routine's
                // subfolder, then "_SORT"; trash actions get an empty destination.
                var dest = string.IsNullOrWhiteSpace(item.SuggestedVaultDestination)
                    ? (string.IsNullOrWhiteSpace(r.DestinationSubfolder) ? "_SORT" : r.DestinationSubfolder)
                    : item.SuggestedVaultDestination;
                actions.Add(new RoutineReviewAction
                {
                    Id = item.Id,
                    Label = item.SourceFolder + "/" + item.Name + " -> " + (actionKind == "trash_safe" ? "Recycle Bin" : dest),
                    SourcePath = item.SourcePath,
                    ActionKind = actionKind,
                    DestinationSubfolder = actionKind == "trash_safe" ? "" : dest,
                    SizeBytes = item.SizeBytes
                });
            }
        }
        else if (r.Kind == "creator_cache_sweep" || r.Kind == "dev_ai_cache_sweep" || r.Kind == "low_disk_space_guard")
        {
            foreach (var item in ck.SafeJunkItems)
            {
                // Only creator_cache_sweep filters by category, so dev_ai_cache_sweep and
                // low_disk_space_guard take every safe junk item and produce the same list from
                // the same report.
                if (r.Kind == "creator_cache_sweep" && !string.Equals(item.Category, "creator_cache", StringComparison.OrdinalIgnoreCase)) continue;
                actions.Add(new RoutineReviewAction
                {
                    Id = item.Id,
                    Label = item.Label + " -> Recycle Bin",
                    SourcePath = item.Path,
                    ActionKind = "trash_safe",
                    DestinationSubfolder = "",
                    SizeBytes = item.SizeBytes
                });
            }
        }
        else if (r.Kind == "dormant_repo_prune")
        {
            foreach (var rp in ck.DormantRepos)
            foreach (var ap in rp.ArtifactPaths)
            {
                // The id hashes the artifact path, so reruns give stable ids. The repo's bytes are
                // split evenly with integer division, so 301 bytes over 3 paths gives 100 each.
                actions.Add(new RoutineReviewAction
                {
                    Id = "art_" + StudioParityLogic.ShortHash(ap),
                    Label = rp.Name + "/" + Path.GetFileName(ap) + " (" + rp.LastTouchedDaysAgo + "d untouched)",
                    SourcePath = ap,
                    ActionKind = "trash_safe",
                    DestinationSubfolder = "",
                    SizeBytes = rp.ArtifactBytes / Math.Max(1, rp.ArtifactPaths.Count)
                });
            }
        }
        else if (r.Kind == "cold_footage_offload")
        {
            // Without source paths, the user's Videos folder is scanned, and a blank destination
            // becomes "_CAPTURES/Offloaded".
            var dest = string.IsNullOrWhiteSpace(r.DestinationSubfolder) ? "_CAPTURES/Offloaded" : r.DestinationSubfolder;
            var roots = r.SourcePaths != null && r.SourcePaths.Count > 0
                ? r.SourcePaths
                : new List<string> { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Videos") };
            // A MinAgeDays below 1 is treated as 1 day.
            var cutoff = DateTime.UtcNow.AddDays(-Math.Max(1, r.MinAgeDays));
            foreach (var root in roots)
            {
                if (!Directory.Exists(root)) continue;
                try
                {
                    // Only the first 80 top-level files of each root are examined, with no
                    // recursion.
                    foreach (var f in System.Linq.Enumerable.Take(new DirectoryInfo(root).EnumerateFiles(), 80))
                    {
                        if (f.Name.StartsWith(".") || PcSmartCareEngine.IsCloudStubOrReparse(f)) continue;
                        // A file qualifies only if it was last written before the cutoff and is at
                        // least 15,000,000 bytes; a 20 MB file untouched for 10 days passes with
                        // MinAgeDays 7.
                        if (f.LastWriteTimeUtc >= cutoff || f.Length < 15000000L) continue;
                        actions.Add(new RoutineReviewAction
                        {
                            Id = "cold_" + StudioParityLogic.ShortHash(f.FullName),
                            Label = f.Name + " -> " + dest,
                            SourcePath = f.FullName,
                            ActionKind = "move_to_vault",
                            DestinationSubfolder = dest,
                            SizeBytes = f.Length
                        });
                    }
                }
                catch { /* skip */ }
            }
        }
        return actions;
    }

    /// <summary>
    /// Keeps at most one batch per routine by removing batches with the same RoutineId, ignoring
    /// case, and putting the new one first; the caller pushes the UI patch.
    /// </summary>
    private void StageReviewBatch(RoutineReviewBatch batch)
    {
        if (batch == null) return;
        lock (_rcLock)
        {
            _reviewQueue.RemoveAll(b => string.Equals(b.RoutineId, batch.RoutineId, StringComparison.OrdinalIgnoreCase));
            _reviewQueue.Insert(0, batch);
            SaveReviewQueueUnlocked();
        }
    }

    /// <summary>
    /// A blank id is ignored; an unknown id removes nothing but still saves the queue and pushes
    /// the state.
    /// </summary>
    private void DismissReviewBatch(string batchId)
    {
        if (string.IsNullOrWhiteSpace(batchId)) return;
        lock (_rcLock)
        {
            _reviewQueue.RemoveAll(b => string.Equals(b.Id, batchId, StringComparison.OrdinalIgnoreCase));
            SaveReviewQueueUnlocked();
        }
        PushStudioPatch(w => WriteParityState(w));
    }
}
