/*
 * Covers several Studio areas, each of which changes shared fields under its own lock and then
 * pushes a patch to the UI. The workspace section is written from a snapshot taken under
 * _workspaceLock. Duplicate removal works on one group of the last scan, followed by a rescan and
 * a vault reload. Review batches are filtered, executed as recycles and vault moves, recorded and
 * dropped. Watch-folder rules are armed after path checks. Installed programs are read from the
 * registry Uninstall keys. winget and the pairing-code API run asynchronously, with busy flags
 * that guard against overlapping runs and show progress.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Win32;
using SolviDor.App.Host;
using SolviDor.Core.Api;
using SolviDor.Core.Studio;

namespace SolviDor.App.Studio;

/// <summary>
/// The workspace state section, duplicate groups kept aside, the Brain graph arguments and the
/// single folder rule, review batches, watch folders, installed apps and winget updates, and node
/// pairing codes.
/// </summary>
internal sealed partial class StudioService : IHostService
{
    /// <summary>Duplicate groups the user chose to keep; full removal leaves them alone.</summary>
    private readonly HashSet<string> _dupKeptGroups = new(StringComparer.Ordinal);

    /// <summary>Item ids of the last cloud listing or search and their https web pages.</summary>
    private readonly Dictionary<string, string> _cloudWebUrls = new(StringComparer.Ordinal);

    // ----- Workspace state -----

    /// <summary>The "workspace" section: notice, device names, search index, transfer queue, remote transfer, cloud advisor, kept duplicate groups.</summary>
    private void WriteWorkspaceState(Utf8JsonWriter w)
    {
        // The values are copied into locals under the lock and the JSON is written after it is
        // released. Collections are copied, so later changes do not alter what is written.
        string notice;
        Dictionary<string, string> names;
        bool indexing, pumping, cloudScanning, useImports, keepStructure;
        string cloudDest;
        List<QueuedTransferEntry> queue;
        RemoteTransferTelemetry? remote;
        CloudAdvisorReport? cloud;
        List<string> kept;
        lock (_workspaceLock)
        {
            notice = _workspaceNotice ?? "";
            names = new Dictionary<string, string>(_nodeCustomNames, StringComparer.OrdinalIgnoreCase);
            indexing = _searchIndexing;
            pumping = _queuePumpRunning;
            cloudScanning = _advisorCloudScanning;
            useImports = _advisorUseCloudImports;
            keepStructure = _advisorKeepCloudStructure;
            // A null destination is shown as "Cloud Imports".
            cloudDest = _advisorCloudDest ?? "Cloud Imports";
            queue = _transferQueue.ToList();
            remote = _remoteTransfer;
            cloud = _lastCloudAdvisor;
            kept = _dupKeptGroups.ToList();
        }

        w.WriteStartObject("workspace");
        w.WriteString("notice", notice);
        w.WriteStartObject("node_names");
        // Device ids become the object's keys, and custom names are their values.
        foreach (var kv in names) w.WriteString(kv.Key, kv.Value);
        w.WriteEndObject();
        w.WriteBoolean("search_indexing", indexing);
        w.WriteBoolean("queue_running", pumping);
        w.WriteStartArray("queue");
        foreach (var q in queue)
        {
            w.WriteStartObject();
            w.WriteString("queue_id", q.QueueId ?? "");
            w.WriteString("name", q.Name ?? "");
            w.WriteString("destination", q.DestinationVaultPath ?? "");
            w.WriteBoolean("is_copy", q.IsCopy);
            w.WriteNumber("total_bytes", q.TotalBytes);
            w.WriteNumber("total_files", q.TotalFiles);
            w.WriteString("enqueued_utc", q.EnqueuedUtc ?? "");
            w.WriteEndObject();
        }

        w.WriteEndArray();
        // The value is null when no remote transfer is running.
        w.WritePropertyName("remote_transfer");
        if (remote is null) w.WriteNullValue();
        else
        {
            w.WriteStartObject();
            w.WriteString("device_name", remote.DeviceName ?? "");
            w.WriteString("space_name", remote.SpaceName ?? "");
            w.WriteString("dest_location", remote.DestLocation ?? "");
            w.WriteBoolean("is_running", remote.IsRunning);
            w.WriteNumber("speed_mbps", remote.SpeedMBps);
            w.WriteNumber("percent", remote.Percent);
            w.WriteNumber("moved_files", remote.MovedFiles);
            w.WriteNumber("total_files", remote.TotalFiles);
            w.WriteNumber("moved_bytes", remote.MovedBytes);
            w.WriteNumber("total_bytes", remote.TotalBytes);
            w.WriteString("eta", WorkspaceParityLogic.FormatEta(remote.EtaSeconds));
            w.WriteEndObject();
        }

        w.WriteStartObject("advisor_cloud");
        w.WriteBoolean("scanning", cloudScanning);
        w.WriteBoolean("use_cloud_imports", useImports);
        w.WriteBoolean("keep_cloud_structure", keepStructure);
        w.WriteString("destination", cloudDest);
        w.WritePropertyName("report");
        if (cloud is null) w.WriteNullValue();
        else JsonSerializer.Serialize(w, cloud);
        w.WriteEndObject();
        w.WriteStartArray("dup_kept_groups");
        foreach (var k in kept) w.WriteStringValue(k);
        w.WriteEndArray();
        w.WriteEndObject();
    }

    /// <summary>A workspace search in the shape of the dashboard's "search" section, with the extra columns the workspace shows.</summary>
    private static void WriteWorkspaceSearchAsLegacy(Utf8JsonWriter w, WorkspaceSearchResult? r)
    {
        // The caller has already written the property name, so null is written as the value
        // itself.
        if (r is null)
        {
            w.WriteNullValue();
            return;
        }

        w.WriteStartObject();
        w.WriteString("query", r.Query ?? "");
        w.WriteString("scope_folder", r.ScopeFolder ?? "");
        w.WriteBoolean("has_more", r.HasMore);
        w.WriteNumber("indexed_count", r.IndexedCount);
        w.WriteNumber("total_folders", r.TotalFolders);
        w.WriteNumber("total_files", r.TotalFiles);
        w.WriteStartArray("folders");
        foreach (var f in r.Folders ?? Array.Empty<WorkspaceSearchItem>())
        {
            w.WriteStartObject();
            // Without a name, the leaf of the path is used, for example "Photos" for
            // "C:\Data\Photos".
            w.WriteString("name", f.Name ?? WorkspaceParityLogic.LeafName(f.Path));
            w.WriteString("path", f.Path ?? "");
            // The count is at least 1, so a ChildCount of 0 is shown as 1.
            w.WriteNumber("count", Math.Max(1, f.ChildCount));
            w.WriteEndObject();
        }

        w.WriteEndArray();
        w.WriteStartArray("files");
        foreach (var f in r.Files ?? Array.Empty<WorkspaceSearchItem>())
        {
            w.WriteStartObject();
            w.WriteString("name", f.Name ?? WorkspaceParityLogic.LeafName(f.Path));
            w.WriteString("path", f.Path ?? "");
            w.WriteNumber("bytes", f.SizeBytes);
            w.WriteString("kind", f.Kind ?? "");
            w.WriteString("extension", f.Extension ?? "");
            // A missing modified time is written as "".
            w.WriteString("modified_utc", f.ModifiedUtc?.ToString("o") ?? "");
            w.WriteEndObject();
        }

        w.WriteEndArray();
        w.WriteEndObject();
    }

    // ----- Duplicates, one group at a time -----

    private async Task RunSingleGroupDuplicateRemoveAsync(JsonElement payload)
    {
        // _lastDuplicates is read once, so the choice and the removal use the same scan even if
        // the field is replaced meanwhile.
        var scan = _lastDuplicates;
        // The choice is null when the group key or the kept path no longer matches the scan.
        var choice = WorkspaceParityLogic.BuildSingleGroupRemovalChoice(scan?.Groups, GetStr(payload, "group_key"), GetStr(payload, "keep_path"));
        if (scan is null || choice is null)
        {
            SetWorkspaceNotice("That duplicate group is no longer in the last scan.");
            return;
        }

        // The delete mode defaults to "trash". The confirm word is passed on unchanged.
        var rm = await _duplicates!.RemoveSelectedAsync(scan.ScanId, new[] { choice }, GetStr(payload, "delete_mode") ?? "trash",
            GetStr(payload, "confirm_word"), _stop.Token).ConfigureAwait(false);
        if (rm.IsOk)
        {
            // After a removal, the last scan is reloaded and the vault is reloaded with force:
            // true, so both views match the disk.
            var rescan = await _duplicates.LoadLastScanAsync(_stop.Token).ConfigureAwait(false);
            if (rescan.IsOk) _lastDuplicates = rescan.Value;
            await EnsureVaultLoadedAsync(force: true).ConfigureAwait(false);
        }

        // For example, two removed paths give "Removed 2 duplicate copy(ies); kept <path>."
        lock (_workspaceLock)
            _workspaceNotice = rm.IsOk ? "Removed " + choice.RemovePaths.Count + " duplicate copy(ies); kept " + choice.KeepPath + "." : "Could not remove that duplicate group.";
        PushStudioPatch(w =>
        {
            w.WritePropertyName("duplicates");
            WriteDuplicates(w, _lastDuplicates);
            WriteWorkspaceState(w);
        });
    }

    private void SetDuplicateGroupKept(string? groupKey, bool keep)
    {
        // A null or empty key is ignored. Adding a key that is already there, or removing one that
        // is absent, changes nothing.
        if (string.IsNullOrEmpty(groupKey)) return;
        lock (_workspaceLock)
        {
            if (keep) _dupKeptGroups.Add(groupKey!);
            else _dupKeptGroups.Remove(groupKey!);
        }

        PushWorkspacePatch();
    }

    private List<string> KeptDuplicateGroups()
    {
        // Returns a copy, so callers can enumerate it without holding the lock.
        lock (_workspaceLock) return _dupKeptGroups.ToList();
    }

    // ----- Brain -----

    private static int GetBrainGraphInt(JsonElement payload, string name, int fallback) =>
        (int)Math.Round(GetBrainGraphDouble(payload, name, fallback));

    /// <summary>A number, or a numeric string, from the payload; the fallback otherwise.</summary>
    private static double GetBrainGraphDouble(JsonElement payload, string name, double fallback) =>
        payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
        && double.TryParse(v.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d)
            ? d : GetDouble(payload, name, fallback);

    /// <summary>The server's error text from a graph response body, read as the graph's own parser reads it.</summary>
    private static string? ExtractBrainGraphError(string? body) => BrainGraphLogic.Parse(body)?.Error;

    /// <summary>Sets or clears the manual rule of one folder (prefix, bucket, client) and saves all folder rules.</summary>
    private async Task SaveSingleFolderRuleAsync(JsonElement payload)
    {
        // The saving flag is pushed before any network call, and the finally block always clears
        // and pushes it again.
        lock (_brainV2Lock) _brainSavingRule = true;
        PushBrainAndV2Patch();
        try
        {
            string? overview;
            // The cached overview is used when there is one. Otherwise it is fetched once; if that
            // fetch fails, overview stays null.
            lock (_brainLock) overview = _brainOverviewJson;
            if (overview is null && await FetchBrainOverviewAsync().ConfigureAwait(false))
                lock (_brainLock) overview = _brainOverviewJson;
            // "prefix" is preferred and "folder" is the fallback key. When the build fails, the
            // error is shown and nothing is sent.
            if (!BrainCorpusLogic.BuildFolderRuleUpdate(overview, GetStr(payload, "prefix") ?? GetStr(payload, "folder"), GetStr(payload, "bucket"),
                    GetStr(payload, "client_id"), GetStr(payload, "fallback_bucket"), out var body, out var status, out var error))
            {
                lock (_brainLock) _brainError = error ?? "Could not build the folder rule.";
                return;
            }

            var r = await _context.Engine.StudioApi.SendStudioJsonAsync("PUT", "v1/brain/rules", body, _stop.Token).ConfigureAwait(false);
            // The overview is refetched only after a successful PUT, so it reflects the saved
            // rule.
            if (r.IsOk) await FetchBrainOverviewAsync().ConfigureAwait(false);
            lock (_brainLock)
            {
                // Success clears the error with "" and failure clears the notice, so only one of
                // the two is shown.
                _brainError = r.IsOk ? "" : DescribeBrainOutcome(r.Outcome);
                _brainNotice = r.IsOk ? status ?? "Folder rule saved." : "";
            }
        }
        finally
        {
            lock (_brainV2Lock) _brainSavingRule = false;
            PushBrainAndV2Patch();
        }
    }

    // ----- Review batches -----

    /// <summary>Runs the approved actions of a batch (recycle or move), records the run and drops the batch.</summary>
    private async Task ApproveReviewBatchAsync(string? batchId, List<string> excludedPaths)
    {
        RoutineReviewBatch? batch;
        // The batch id is matched case-insensitively.
        lock (_rcLock) batch = _reviewQueue.FirstOrDefault(b => string.Equals(b.Id, batchId, StringComparison.OrdinalIgnoreCase));
        if (batch is null) return;
        var result = await ExecuteReviewActionsAsync(RoutinesCloudsParityLogic.FilterApprovedActions(batch, excludedPaths)).ConfigureAwait(false);
        lock (_rcLock)
        {
            // The batch is removed by reference, so only this exact batch object goes, and the
            // queue is saved.
            _reviewQueue.RemoveAll(b => ReferenceEquals(b, batch));
            SaveReviewQueueUnlocked();
        }

        // The run is recorded with the summary text and the byte total from
        // ExecuteReviewActionsAsync.
        _routines?.RecordRun(batch.RoutineId ?? "", "Completed", result.Item1, result.Item2);
        lock (_parityLock) _parityNotice = result.Item1;
        PushStudioPatch(w => WriteParityState(w));
    }

    /// <summary>Opens the staging dialog for the batch's approved moves (the largest destination first).</summary>
    private void StageReviewBatchMoves(string? batchId, List<string> excludedPaths)
    {
        RoutineReviewBatch? batch;
        lock (_rcLock) batch = _reviewQueue.FirstOrDefault(b => string.Equals(b.Id, batchId, StringComparison.OrdinalIgnoreCase));
        var groups = RoutinesCloudsParityLogic.GroupMoveActionsByDestination(RoutinesCloudsParityLogic.FilterApprovedActions(batch, excludedPaths));
        // When there are no move groups, only a notice is shown.
        if (groups.Count == 0)
        {
            lock (_parityLock) _parityNotice = "No moves to stage in that batch.";
            PushStudioPatch(w => WriteParityState(w));
            return;
        }

        // The destination with the most bytes is staged. For example, with 10 MB to A and 30 MB to
        // B, B is staged and the notice says 1 other destination stays in the batch.
        var first = groups.OrderByDescending(g => g.Value.Sum(a => a.SizeBytes)).First();
        if (groups.Count > 1)
            lock (_parityLock) _parityNotice = "Staged the moves to " + first.Key + "; " + (groups.Count - 1) + " other destination(s) stay in the batch.";
        StagePathsAndOpenModal(first.Value.Select(a => a.SourcePath!).ToList(), first.Key, false);
    }

    /// <summary>Recycles the trash actions (only safe paths) and moves the rest into the vault, one job per destination.</summary>
    private async Task<Tuple<string, long>> ExecuteReviewActionsAsync(List<RoutineReviewAction> actions)
    {
        int trashed = 0, moved = 0, skipped = 0;
        long bytes = 0;
        // Only "trash_safe" actions are recycled here. Each path must pass IsSafeReclaimTrashPath
        // for the sync root and the data folder, and the recycle is never permanent.
        foreach (var a in actions.Where(a => string.Equals(a.ActionKind, "trash_safe", StringComparison.OrdinalIgnoreCase)))
        {
            // A negative size adds 0 bytes, and any action that is not recycled counts as skipped.
            if (PcSmartCareEngine.IsSafeReclaimTrashPath(a.SourcePath, _platform.SyncRootPath, _context.Identity.DataFolder)
                && RecycleOrDeleteLocalPath(a.SourcePath!, permanent: false)) { trashed++; bytes += Math.Max(0, a.SizeBytes); }
            else skipped++;
        }

        foreach (var group in RoutinesCloudsParityLogic.GroupMoveActionsByDestination(actions))
        {
            // Paths that no longer exist are dropped and counted as skipped. A group with none
            // left is passed over.
            var paths = group.Value.Select(a => a.SourcePath!).Where(p => File.Exists(p) || Directory.Exists(p)).ToList();
            skipped += group.Value.Count - paths.Count;
            if (paths.Count == 0) continue;
            // Staging runs on the thread pool, and then the move engine runs one job per
            // destination.
            var staged = await Task.Run(() => _moveEngine.Stage(paths, group.Key, null, false)).ConfigureAwait(false);
            var t = await _moveEngine.ExecuteAsync(staged, null, _stop.Token).ConfigureAwait(false);
            moved += paths.Count;
            // The moved bytes come from the engine's result when there is one, and from the
            // actions' sizes otherwise.
            bytes += t?.MovedBytes ?? group.Value.Sum(a => Math.Max(0, a.SizeBytes));
        }

        // For example, 3 recycled, 2 moved and 1 skipped gives "Recycled 3 and moved 2 item(s)
        // (<size>); skipped 1."
        var text = $"Recycled {trashed} and moved {moved} item(s) ({FormatBytesShort(bytes)})" + (skipped > 0 ? $"; skipped {skipped}." : ".");
        return Tuple.Create(text, bytes);
    }

    // ----- Sort and watch folders -----

    private void OpenSortFolderInExplorer()
    {
        // Test identities and a missing sync root open nothing. The _SORT folder is created if it
        // is absent.
        if (_context.Identity.IsTest || string.IsNullOrWhiteSpace(_platform.SyncRootPath)) return;
        OpenFolderInExplorer(Path.Combine(_platform.SyncRootPath, _context.Identity.DriveFolderName, "_SORT"), create: true);
    }

    private void PickWatchFolderDialog()
    {
        using var dlg = new FolderBrowserDialog { Description = "Choose a folder to watch", UseDescriptionForTitle = true };
        // The path is pushed only when the user confirms and the selection is not blank.
        if (dlg.ShowDialog(_window) == DialogResult.OK && !string.IsNullOrWhiteSpace(dlg.SelectedPath))
            PushStudioPatch(w => w.WriteString("picked_watch_folder", dlg.SelectedPath));
    }

    /// <summary>Arms a watch-folder rule: items in the folder untouched for the given hours are recycled (or deleted with "vaporize").</summary>
    private void ArmWatchFolderFromPayload(JsonElement payload)
    {
        // "path" is preferred over "local_path", and surrounding spaces are trimmed.
        var path = (GetStr(payload, "path") ?? GetStr(payload, "local_path") ?? "").Trim();
        static string F(Environment.SpecialFolder f) => Environment.GetFolderPath(f);
        // The folder must exist and pass IsValidWatchFolderPath against the user profile, the sync
        // root, the Windows folder and both Program Files folders.
        var ok = _routines is not null && Directory.Exists(path) && RoutinesCloudsParityLogic.IsValidWatchFolderPath(path, F(Environment.SpecialFolder.UserProfile),
            _platform.SyncRootPath, F(Environment.SpecialFolder.Windows), F(Environment.SpecialFolder.ProgramFiles), F(Environment.SpecialFolder.ProgramFilesX86));
        // The defaults are 168 hours (7 × 24, one week) and mode "trash".
        if (ok) _routines!.ArmDetonation(path, GetInt(payload, "hours", 168), GetStr(payload, "mode") ?? "trash", "", 0, true);
        // Trailing slashes are trimmed first, so "C:\Temp\" is shown as "Temp".
        lock (_parityLock) _parityNotice = ok ? "Watching " + Path.GetFileName(path.TrimEnd('\\', '/')) + "." : "Choose an existing folder outside system folders and your SolviDor folder.";
        PushStudioPatch(w => WriteParityState(w));
    }

    private void OpenWatchFolderInExplorer(string? id)
    {
        if (_context.Identity.IsTest || _routines is null) return;
        // Only watch-folder rules with a matching id are opened.
        var rule = _routines.Detonations.FirstOrDefault(d => d.IsWatchFolderRule && d.Id == id);
        if (rule is not null) OpenFolderInExplorer(rule.LocalPath, create: false);
    }

    private static void OpenFolderInExplorer(string? path, bool create)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        try
        {
            if (create) Directory.CreateDirectory(path);
            // With create false, a missing folder opens nothing.
            if (!Directory.Exists(path)) return;
            // ArgumentList passes the path as one argument, so spaces in it need no manual
            // quoting.
            var psi = new ProcessStartInfo("explorer.exe") { UseShellExecute = false };
            psi.ArgumentList.Add(path!);
            // Disposing the Process object releases only the handle; Explorer keeps running.
            using var _ = Process.Start(psi);
        }
        catch (Exception)
        {
        }
    }

    // ----- Installed apps and winget -----

    private async Task RefreshInstalledAppsAsync()
    {
        // The registry scan runs on the thread pool, off the calling thread.
        var apps = await Task.Run(ScanInstalledWindowsApps).ConfigureAwait(false);
        lock (_rcLock) _installedApps = apps;
        PushStudioPatch(w => WriteParityState(w));
    }

    /// <summary>The programs under the Uninstall keys (machine and user, 64- and 32-bit), without system components and updates.</summary>
    private static List<InstalledWindowsApp> ScanInstalledWindowsApps()
    {
        // Keys are "name|version", compared case-insensitively, so the same program listed in
        // several hives appears once.
        var apps = new Dictionary<string, InstalledWindowsApp>(StringComparer.OrdinalIgnoreCase);
        // Two hives times two Uninstall paths make four roots.
        foreach (var (hive, hiveName) in new[] { (Registry.LocalMachine, "HKLM"), (Registry.CurrentUser, "HKCU") })
        {
            foreach (var keyPath in new[] { @"Software\Microsoft\Windows\CurrentVersion\Uninstall", @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" })
            {
                try
                {
                    using var root = hive.OpenSubKey(keyPath);
                    // A root that does not exist is skipped.
                    if (root is null) continue;
                    foreach (var sub in root.GetSubKeyNames())
                    {
                        using var k = root.OpenSubKey(sub);
                        if (k?.GetValue("DisplayName") is not string name || string.IsNullOrWhiteSpace(name)) continue;
                        // Entries marked SystemComponent = 1 are skipped, and so are those with a
                        // ParentKeyName.
                        if (k.GetValue("SystemComponent") is int sc && sc == 1 || k.GetValue("ParentKeyName") is string) continue;
                        var publisher = k.GetValue("Publisher") as string;
                        var app = new InstalledWindowsApp
                        {
                            Id = "app_" + StudioParityLogic.ShortHash(hiveName + "\\" + keyPath + "\\" + sub),
                            DisplayName = name.Trim(),
                            Publisher = publisher,
                            DisplayVersion = k.GetValue("DisplayVersion") as string,
                            InstallLocation = (k.GetValue("InstallLocation") as string)?.Trim().Trim('"'),
                            UninstallCommand = k.GetValue("QuietUninstallString") as string ?? k.GetValue("UninstallString") as string,
                            EstimatedSizeBytes = k.GetValue("EstimatedSize") is int kb ? kb * 1024L : 0,
                            IsProtected = RoutinesCloudsParityLogic.IsProtectedWindowsApp(name, publisher),
                        };
                        var key = app.DisplayName + "|" + app.DisplayVersion;
                        // The first root wins, in the order HKLM 64-bit, HKLM 32-bit, HKCU 64-bit,
                        // HKCU 32-bit.
                        if (!apps.ContainsKey(key)) apps[key] = app;
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        // Sorted by display name, case-insensitively.
        return apps.Values.OrderBy(a => a.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private InstalledWindowsApp? FindInstalledApp(string? appId)
    {
        lock (_rcLock) return _installedApps.FirstOrDefault(a => string.Equals(a.Id, appId, StringComparison.Ordinal));
    }

    /// <summary>Starts the app's own uninstaller; protected system apps and test identities never start one.</summary>
    private void LaunchInstalledAppUninstaller(string? appId)
    {
        var app = FindInstalledApp(appId);
        string notice;
        // The checks run in order: missing app, protected app, test identity. Only when all of
        // them pass is the uninstaller started.
        if (app is null) notice = "That app is no longer in the list.";
        else if (app.IsProtected) notice = app.DisplayName + " is part of Windows and is kept.";
        else if (_context.Identity.IsTest) notice = "Uninstall of " + app.DisplayName + " skipped under test mode.";
        else
        {
            var parsed = RoutinesCloudsParityLogic.ParseUninstallCommand(app.UninstallCommand);
            try
            {
                // An empty executable throws so that it gets the same "Could not start" notice as
                // a failed start.
                if (string.IsNullOrWhiteSpace(parsed.Executable)) throw new InvalidOperationException();
                // UseShellExecute lets the shell start the program.
                using var p = Process.Start(new ProcessStartInfo(parsed.Executable!, parsed.Arguments ?? "") { UseShellExecute = true });
                notice = "Started the uninstaller of " + app.DisplayName + ".";
            }
            catch (Exception)
            {
                notice = "Could not start the uninstaller of " + app.DisplayName + ".";
            }
        }

        lock (_parityLock) _parityNotice = notice;
        PushStudioPatch(w => WriteParityState(w));
    }

    private void OpenInstalledAppFolder(string? appId)
    {
        // Test identities open nothing.
        if (_context.Identity.IsTest) return;
        OpenFolderInExplorer(FindInstalledApp(appId)?.InstallLocation, create: false);
    }

    /// <summary>Runs "winget upgrade" and keeps the parsed list of available updates.</summary>
    private async Task CheckWingetUpdatesAsync()
    {
        lock (_rcLock)
        {
            // A check already in progress makes this call return without doing anything.
            if (_wingetChecking) return;
            _wingetChecking = true;
        }

        PushStudioPatch(w => WriteParityState(w));
        var report = new WingetUpdateReport { CheckedAtUtc = DateTime.UtcNow.ToString("o") };
        try
        {
            var output = await Task.Run(() =>
            {
                var psi = new ProcessStartInfo("winget", "upgrade --include-unknown --accept-source-agreements")
                {
                    UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = System.Text.Encoding.UTF8,
                };
                using var p = Process.Start(psi)!;
                // Both streams are read asynchronously so that neither pipe can fill up and stall
                // winget. The error text is discarded.
                var read = p.StandardOutput.ReadToEndAsync();
                _ = p.StandardError.ReadToEndAsync();
                // The wait is at most 120,000 ms (two minutes), after which the process is killed
                // and whatever output was read is used.
                if (!p.WaitForExit(120_000)) { try { p.Kill(); } catch (Exception) { } }
                return read.Result;
            }).ConfigureAwait(false);
            // Reaching this point means winget ran. Any exception, such as winget not being
            // installed, marks it as unavailable.
            report.WingetAvailable = true;
            report.Upgrades = RoutinesCloudsParityLogic.ParseWingetUpgradeOutput(output);
            report.StatusNote = report.Upgrades.Count == 0 ? "All apps are up to date." : report.Upgrades.Count + " update(s) available.";
        }
        catch (Exception)
        {
            report.WingetAvailable = false;
            report.StatusNote = "winget is not available on this PC.";
        }

        lock (_rcLock)
        {
            // The report is stored and the busy flag cleared together under the lock.
            _wingetReport = report;
            _wingetChecking = false;
        }

        PushStudioPatch(w => WriteParityState(w));
    }

    // ----- Nodes -----

    /// <summary>Asks the server for a short-lived pairing code that another device types in to join.</summary>
    private async Task CreateNodePairingCodeAsync(string? label)
    {
        lock (_rcLock)
        {
            // Marks the request as busy and clears the last error before the request is sent.
            _pairingBusy = true;
            _pairingError = "";
        }

        PushStudioPatch(w => WriteParityState(w));
        // A blank label is normalized with the default "New device".
        var res = await _context.Engine.StudioApi.CreatePairingCodeAsync(RoutinesCloudsParityLogic.NormalizeNodeLabel(label, "New device"), _stop.Token).ConfigureAwait(false);
        lock (_rcLock)
        {
            _pairingBusy = false;
            // On success, the code, expiry and label are kept as JSON. On failure, only the error
            // text changes and the previous code's JSON stays.
            if (res.IsOk && res.Value is { } code)
                _lastPairingCodeJson = BuildJsonBody(w =>
                {
                    w.WriteString("code", code.Code ?? "");
                    w.WriteString("expires_at", code.ExpiresAt ?? "");
                    w.WriteString("label", code.Label ?? "");
                });
            else _pairingError = "Could not create a pairing code (" + res.Outcome + ").";
        }

        PushStudioPatch(w => WriteParityState(w));
    }
}
