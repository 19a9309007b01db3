/*
 * Builds the JSON state for the routines, clouds and workspace views and keeps transfer telemetry
 * in sync with JSON files under the user's rclone config folder. It also loads and saves workspace
 * preferences, sends cloud import and export requests, and routes workspace UI commands to their
 * handlers. Shared fields are guarded by four locks: _rcLock for routine and cloud lists,
 * _workspaceLock for workspace preferences and notices, _parityLock for cloud busy, error and
 * notice text, and _telemetryIoLock for the write throttle. StartWorkspaceServices must run first:
 * it loads preferences before the device name is resolved, then starts a five-second polling loop
 * that pushes a workspace patch only when remote telemetry changes.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SolviDor.App.Host;
using SolviDor.Core.Api;
using SolviDor.Core.State;
using SolviDor.Core.Studio;
namespace SolviDor.App.Studio;

internal sealed partial class StudioService : IHostService
{
    /// <summary>
    /// Writes two properties, "routinesParity" and "cloudsParity", so the caller must already have
    /// a JSON object open on w. Shared lists are copied under _rcLock first, so the slow JSON
    /// writing happens outside the lock and later edits to the lists cannot change the output
    /// midway.
    /// </summary>
    private void WriteRoutinesCloudsState(Utf8JsonWriter w)
    {
        List<SolviDor.Core.Studio.RoutineReviewBatch> reviewDto;
        List<SolviDor.Core.Studio.InstalledWindowsApp> appsDto;
        WingetUpdateReport? wingetDto;
        bool wingetChecking;
        List<CloudDriveItem> cloudDrivesDto;
        List<DirectServerNodeConfig> directNodesDto;
        string customDeviceNameDto;
        string? lastPairingCodeJsonLocal;
        bool pairingBusyDto;
        string pairingErrorDto;
        string nodeActionFeedbackDto;
        // ToList takes a snapshot of each list, and null strings become "" here so that every
        // string written later is non-null.
        lock (_rcLock)
        {
            reviewDto = _reviewQueue.ToList();
            appsDto = _installedApps.ToList();
            wingetDto = _wingetReport;
            wingetChecking = _wingetChecking;
            cloudDrivesDto = _cloudDrives.ToList();
            directNodesDto = _directNodes.ToList();
            customDeviceNameDto = _customDeviceName ?? "";
            lastPairingCodeJsonLocal = _lastPairingCodeJson;
            pairingBusyDto = _pairingBusy;
            pairingErrorDto = _pairingError ?? "";
            nodeActionFeedbackDto = _nodeActionFeedback ?? "";
        }

        w.WriteStartObject("routinesParity");
        w.WriteStartArray("items");
        // When _routines is null the "items" array is still written, only empty, so the UI always
        // gets an array.
        if (_routines is not null)
        {
            foreach (var r in _routines.Routines)
            {
                w.WriteStartObject();
                w.WriteString("id", r.Id ?? "");
                w.WriteString("name", r.Name ?? "");
                w.WriteString("detail", r.Detail ?? "");
                // Missing kind and trigger fall back to "smart_checkup" and "manual".
                w.WriteString("kind", r.Kind ?? "smart_checkup");
                w.WriteString("trigger", r.Trigger ?? "manual");
                // The trigger summary receives the raw ThresholdGB, not the defaulted value
                // written on the next line.
                w.WriteString("trigger_summary", RoutinesCloudsParityLogic.FormatTriggerSummary(r.Trigger, r.ThresholdGB));
                // A zero or negative threshold is written as 25, so 0 becomes 25 and 40 stays 40.
                w.WriteNumber("threshold_gb", r.ThresholdGB > 0 ? r.ThresholdGB : 25);
                w.WriteStartArray("source_paths");
                foreach (var p in r.SourcePaths ?? new List<string>())
                {
                    w.WriteStringValue(p);
                }

                w.WriteEndArray();
                w.WriteString("destination_subfolder", r.DestinationSubfolder ?? "");
                w.WriteNumber("min_age_days", r.MinAgeDays);
                w.WriteString("skill_prompt", r.SkillPrompt ?? "");
                w.WriteBoolean("auto_execute_deterministic", r.AutoExecuteDeterministic);
                w.WriteBoolean("enabled", r.Enabled);
                w.WriteString("last_status", r.LastStatus ?? "Ready");
                w.WriteString("last_summary", r.LastSummary ?? "");
                w.WriteEndObject();
            }
        }

        w.WriteEndArray();

        w.WriteStartArray("reviewQueue");
        foreach (var batch in reviewDto)
        {
            w.WriteStartObject();
            w.WriteString("id", batch.Id ?? "");
            w.WriteString("routine_id", batch.RoutineId ?? "");
            w.WriteString("routine_name", batch.RoutineName ?? "");
            w.WriteString("created_at", batch.CreatedAtUtc ?? "");
            w.WriteString("summary", batch.Summary ?? "");
            w.WriteNumber("total_bytes", batch.TotalBytes);
            w.WriteStartArray("actions");
            foreach (var a in batch.Actions ?? new List<RoutineReviewAction>())
            {
                w.WriteStartObject();
                // An action id falls back to its source path, then to "", so an action with no id
                // but a path of C:\a.txt gets "C:\a.txt" as its id.
                w.WriteString("id", a.Id ?? a.SourcePath ?? "");
                w.WriteString("label", a.Label ?? "");
                w.WriteString("source_path", a.SourcePath ?? "");
                w.WriteString("action_kind", a.ActionKind ?? "move_to_vault");
                w.WriteString("destination_subfolder", a.DestinationSubfolder ?? "");
                w.WriteNumber("size_bytes", a.SizeBytes);
                w.WriteEndObject();
            }

            w.WriteEndArray();
            w.WriteEndObject();
        }

        w.WriteEndArray();

        w.WriteStartArray("watchFolders");
        if (_routines is not null)
        {
            // Only detonations flagged as watch-folder rules appear here. A watch_hours value of
            // zero or less is written as 168.
            foreach (var d in _routines.Detonations.Where(d => d.IsWatchFolderRule))
            {
                w.WriteStartObject();
                w.WriteString("id", d.Id ?? "");
                w.WriteString("display_name", d.DisplayName ?? "");
                w.WriteString("local_path", d.LocalPath ?? "");
                w.WriteNumber("watch_hours", d.WatchHours > 0 ? d.WatchHours : 168);
                w.WriteString("mode", d.Mode ?? "trash");
                w.WriteString("status_note", d.StatusNote ?? "Active");
                w.WriteEndObject();
            }
        }

        w.WriteEndArray();

        w.WriteStartArray("installedApps");
        foreach (var a in appsDto)
        {
            w.WriteStartObject();
            w.WriteString("id", a.Id ?? "");
            w.WriteString("display_name", a.DisplayName ?? "");
            w.WriteString("publisher", a.Publisher ?? "");
            w.WriteString("version", a.DisplayVersion ?? "");
            w.WriteString("install_location", a.InstallLocation ?? "");
            w.WriteNumber("size_bytes", a.EstimatedSizeBytes);
            w.WriteBoolean("is_protected", a.IsProtected);
            w.WriteEndObject();
        }

        w.WriteEndArray();

        // wingetChecking is always written. wingetReport becomes an explicit null when no report
        // exists, so the key is never missing.
        w.WriteBoolean("wingetChecking", wingetChecking);
        if (wingetDto is not null)
        {
            w.WriteStartObject("wingetReport");
            w.WriteString("checked_at", wingetDto.CheckedAtUtc ?? "");
            w.WriteBoolean("winget_available", wingetDto.WingetAvailable);
            w.WriteString("status_note", wingetDto.StatusNote ?? "");
            w.WriteStartArray("upgrades");
            foreach (var u in wingetDto.Upgrades ?? new List<WingetUpgradeItem>())
            {
                w.WriteStartObject();
                w.WriteString("name", u.Name ?? "");
                w.WriteString("package_id", u.PackageId ?? "");
                w.WriteString("installed_version", u.InstalledVersion ?? "");
                w.WriteString("available_version", u.AvailableVersion ?? "");
                w.WriteString("source", u.Source ?? "winget");
                w.WriteEndObject();
            }

            w.WriteEndArray();
            w.WriteEndObject();
        }
        else
        {
            w.WriteNull("wingetReport");
        }

        w.WriteEndObject();

        w.WriteStartObject("cloudsParity");
        // The canonical name is computed outside _rcLock. The customDeviceName snapshot taken
        // under the lock is written separately.
        w.WriteString("deviceDisplayName", GetCanonicalDeviceDisplayName());
        w.WriteString("defaultMachineName", _platform?.MachineName ?? "Windows PC");
        w.WriteString("customDeviceName", customDeviceNameDto);
        w.WriteString("nodeActionFeedback", nodeActionFeedbackDto);
        w.WriteBoolean("pairingBusy", pairingBusyDto);
        w.WriteString("pairingError", pairingErrorDto);
        // The property name is written before the helper runs, so the helper has to write exactly
        // one value, parsed JSON or null, or the writer ends up in an invalid state.
        w.WritePropertyName("pairingCode");
        WriteParsedJsonOrNull(w, lastPairingCodeJsonLocal, null);
        w.WriteStartArray("cloudDrives");
        foreach (var d in cloudDrivesDto)
        {
            w.WriteStartObject();
            w.WriteString("id", d.Id ?? "");
            w.WriteString("name", d.Name ?? "");
            w.WriteNumber("quota_gb", d.QuotaGB);
            w.WriteBoolean("is_default", d.IsDefault);
            w.WriteString("status", d.Status ?? "active");
            w.WriteString("provisioning_mode", d.ProvisioningMode ?? "partition");
            w.WriteString("price_label", d.PriceLabel ?? "");
            w.WriteEndObject();
        }

        w.WriteEndArray();
        w.WriteStartArray("directNodes");
        foreach (var n in directNodesDto)
        {
            w.WriteStartObject();
            w.WriteString("id", n.Id ?? "");
            w.WriteString("name", n.Name ?? "");
            w.WriteString("server_kind", n.ServerKind ?? "direct");
            w.WriteString("base_url", n.BaseUrl ?? "");
            w.WriteString("smb_share_path", n.SmbSharePath ?? "");
            w.WriteEndObject();
        }

        w.WriteEndArray();

        w.WriteEndObject();
    }

    /// <summary>
    /// Returns the fallback unless obj is an object whose property is a JSON number that fits a
    /// double. For example, {"x":"5"} with name "x" returns the fallback, because the value is a
    /// string.
    /// </summary>
    private static double GetDouble(JsonElement obj, string name, double fallback)
    {
        if (obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var p) &&
            p.ValueKind == JsonValueKind.Number && p.TryGetDouble(out var d))
        {
            return d;
        }

        return fallback;
    }

    /// <summary>
    /// The comparison and the store happen together under _workspaceLock, and null is stored like
    /// any other value. The patch is pushed after the lock is released and only when the value
    /// differs, so repeated identical polls do not send UI updates.
    /// </summary>
    internal void SetRemoteTransferTelemetry(RemoteTransferTelemetry? telemetry)
    {
        bool changed;
        lock (_workspaceLock)
        {
            changed = !WorkspaceParityLogic.RemoteTransferTelemetryEquals(_remoteTransfer, telemetry);
            _remoteTransfer = telemetry;
        }

        if (changed)
        {
            PushWorkspacePatch();
        }
    }

    /// <summary>
    /// The order matters here. Preferences load first, and GetCanonicalDeviceDisplayName is then
    /// called only for its side effects, with its result discarded. The migration flag is read and
    /// cleared in one lock so that each migration triggers one save.
    /// </summary>
    private void StartWorkspaceServices()
    {
        LoadWorkspacePrefs();
        _ = GetCanonicalDeviceDisplayName();
        bool migrated;
        lock (_rcLock)
        {
            migrated = _migratedLegacyDeviceName;
            _migratedLegacyDeviceName = false;
        }

        if (migrated)
        {
            SaveWorkspacePrefs();
        }

        // The test identity skips the polling loop. The loop ends when _stop is cancelled.
        if (!_context.Identity.IsTest)
        {
            _ = Task.Run(() => PollRemoteTransferLoopAsync(_stop.Token));
        }
    }

    /// <summary>
    /// Reads _liveTransfer once into a local, so the checks and the copy see the same object even
    /// if the field is replaced at the same time.
    /// </summary>
    private void StopWorkspaceServices()
    {
        var lt = _liveTransfer;
        if (lt is { IsRunning: true, IsComplete: false })
        {
            // The snapshot is terminal, with IsRunning false and IsComplete false, and it zeroes
            // speed and ETA while keeping the progress counts. Readers of the file therefore see a
            // stopped transfer instead of one still running.
            var interrupted = new MoveProgressTelemetry
            {
                JobId = lt.JobId,
                SpaceName = lt.SpaceName,
                IsRunning = false,
                IsComplete = false,
                IsCopy = lt.IsCopy,
                SpeedMBps = 0,
                Percent = lt.Percent,
                MovedFiles = lt.MovedFiles,
                TotalFiles = lt.TotalFiles,
                MovedBytes = lt.MovedBytes,
                TotalBytes = lt.TotalBytes,
                ReclaimedBytes = lt.ReclaimedBytes,
                EtaSeconds = 0,
                StatusMessage = "Transfer stopped when SolviDor closed.",
                CurrentItem = lt.CurrentItem,
                DestLocation = lt.DestLocation,
                OriginLabel = lt.OriginLabel
            };
            // force: true bypasses the 250 ms throttle in PersistLocalMigrationTelemetry.
            PersistLocalMigrationTelemetry(interrupted, force: true);
        }
    }

    /// <summary>
    /// Builds a path of the form &lt;UserProfile&gt;\.config\rclone\&lt;fileName&gt;, which is used
    /// for both the local and the remote telemetry files.
    /// </summary>
    private static string GetRcloneConfigFilePath(string fileName)
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".config",
            "rclone",
            fileName);
    }

    /// <summary>
    /// Nothing is written for the test identity, without a context, or when telemetry is null.
    /// Terminal updates (stopped or complete) and forced updates are always written. Running
    /// updates are skipped if the previous write came less than 250 ms earlier.
    /// </summary>
    private void PersistLocalMigrationTelemetry(MoveProgressTelemetry telemetry, bool force = false)
    {
        if (_context is null || _context.Identity.IsTest || telemetry is null)
        {
            return;
        }

        var terminal = !telemetry.IsRunning || telemetry.IsComplete;
        var nowUtc = DateTime.UtcNow;
        lock (_telemetryIoLock)
        {
            // Example: writes at 0 ms and 100 ms while running mean the second is dropped, and one
            // at 300 ms is written. The timestamp is updated before the file write, so a failed
            // write still counts toward the throttle.
            if (!force && !terminal && (nowUtc - _lastLocalTelemetryWriteUtc).TotalMilliseconds < 250)
            {
                return;
            }

            _lastLocalTelemetryWriteUtc = nowUtc;
        }

        try
        {
            long freeBytes = 0;
            if (_platform is not null)
            {
                var drives = _platform.GetDrives();
                // Free space comes from the system drive, or from the first drive if none is
                // marked as the system drive, and stays 0 when there are no drives or no platform.
                var syncVolume = drives.FirstOrDefault(d => d.IsSystemDrive) ?? drives.FirstOrDefault();
                if (syncVolume is not null)
                {
                    freeBytes = syncVolume.FreeBytes;
                }
            }

            var json = WorkspaceParityLogic.SerializeMacCompatibleMigrationTelemetry(
                telemetry,
                GetCanonicalDeviceDisplayName(),
                _platform is not null ? _platform.MachineId : "",
                freeBytes,
                nowUtc);

            var telemetryPath = GetRcloneConfigFilePath("migration-telemetry.json");
            var dir = Path.GetDirectoryName(telemetryPath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // Writing to a .tmp file and then moving it over the target means a reader never opens
            // a half-written telemetry file.
            var tmp = telemetryPath + ".tmp";
            File.WriteAllText(tmp, json, Encoding.UTF8);
            File.Move(tmp, telemetryPath, overwrite: true);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Polls every five seconds, but only while the window exists, is not disposed and is visible.
    /// tick advances only on real polls, so tick % 6 in the callee counts visible polls, not
    /// elapsed time.
    /// </summary>
    private async Task PollRemoteTransferLoopAsync(CancellationToken ct)
    {
        var tick = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (_window is not null && !_window.IsDisposed && _window.Visible)
                {
                    await PollRemoteTransferTelemetryOnceAsync(tick, ct).ConfigureAwait(false);
                    tick++;
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception)
            {
            }

            try
            {
                await Task.Delay(TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Telemetry read from the remote file takes priority. The node list is used only when the file
    /// is missing, cannot be read, or parses to null.
    /// </summary>
    private async Task PollRemoteTransferTelemetryOnceAsync(int tick, CancellationToken ct)
    {
        var nowUtc = DateTime.UtcNow;
        var localMachineId = _platform is not null ? _platform.MachineId : "";
        var localMachineName = _platform is not null ? _platform.MachineName : "";
        var localDisplayName = GetCanonicalDeviceDisplayName();

        RemoteTransferTelemetry? parsed = null;
        try
        {
            var path = GetRcloneConfigFilePath("remote-migration-telemetry.json");
            if (File.Exists(path))
            {
                var modifiedUtc = File.GetLastWriteTimeUtc(path);
                parsed = WorkspaceParityLogic.ParseRemoteTransferTelemetry(
                    File.ReadAllText(path, Encoding.UTF8),
                    modifiedUtc,
                    nowUtc,
                    localMachineId,
                    localMachineName,
                    localDisplayName);
            }
        }
        catch (Exception)
        {
        }

        // The node list is refreshed only on ticks 0, 6, 12 and so on, and only when the engine
        // state is "connected". Otherwise the cached _nodes is reused, and a failed refresh keeps
        // the old list.
        if (parsed is null)
        {
            if (tick % 6 == 0)
            {
                var snapshot = _context.Engine.Snapshot();
                if (snapshot is not null && snapshot.State == "connected")
                {
                    // An exception thrown here is not caught in this method. It reaches the
                    // polling loop, which drops it, so SetRemoteTransferTelemetry is skipped for
                    // that tick.
                    var nodesResult = await _context.Engine.StudioApi.ListNodesAsync(ct).ConfigureAwait(false);
                    if (nodesResult.IsOk && nodesResult.Value is not null)
                    {
                        _nodes = nodesResult.Value;
                    }
                }
            }

            parsed = WorkspaceParityLogic.SelectRemoteTransferFromNodes(
                _nodes,
                nowUtc,
                _registeredNodeId,
                localMachineId,
                localMachineName,
                localDisplayName);
        }

        // Passing null clears remote telemetry. A patch is pushed only when the stored value
        // actually changes.
        SetRemoteTransferTelemetry(parsed);
    }

    /// <summary>
    /// A blank or missing preferences file leaves every field as it is. A parse error is swallowed
    /// with the same effect.
    /// </summary>
    private void LoadWorkspacePrefs()
    {
        var raw = _platform.ReadJsonState("workspace-prefs.json");
        if (string.IsNullOrWhiteSpace(raw))
        {
            return;
        }

        try
        {
            using var doc = JsonDocument.Parse(raw);
            var o = doc.RootElement;
            lock (_workspaceLock)
            {
                // A missing boolean key reads as true. A blank advisor_cloud_dest keeps the
                // current destination.
                _advisorUseCloudImports = GetBool(o, "advisor_use_cloud_imports", true);
                _advisorKeepCloudStructure = GetBool(o, "advisor_keep_cloud_structure", true);
                var dest = GetStr(o, "advisor_cloud_dest");
                if (!string.IsNullOrWhiteSpace(dest))
                {
                    _advisorCloudDest = dest;
                }

                // Node names are merged into the existing dictionary, and blank names are skipped.
                // GetString throws on a non-string value, which aborts the remaining entries, but
                // entries already applied stay in place.
                if (o.TryGetProperty("node_names", out var names) && names.ValueKind == JsonValueKind.Object)
                {
                    foreach (var p in names.EnumerateObject())
                    {
                        var nameVal = p.Value.GetString();
                        if (!string.IsNullOrWhiteSpace(nameVal))
                        {
                            _nodeCustomNames[p.Name] = nameVal;
                        }
                    }
                }
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Values are copied under _workspaceLock and the file is written outside the lock. A null
    /// cloud destination is saved as "Cloud Imports".
    /// </summary>
    private void SaveWorkspacePrefs()
    {
        bool useCloudImports;
        bool keepCloudStructure;
        string cloudDest;
        Dictionary<string, string> namesCopy;
        lock (_workspaceLock)
        {
            useCloudImports = _advisorUseCloudImports;
            keepCloudStructure = _advisorKeepCloudStructure;
            cloudDest = _advisorCloudDest ?? "Cloud Imports";
            namesCopy = new Dictionary<string, string>(_nodeCustomNames, StringComparer.OrdinalIgnoreCase);
        }

        var json = BuildJsonBody(w =>
        {
            w.WriteBoolean("advisor_use_cloud_imports", useCloudImports);
            w.WriteBoolean("advisor_keep_cloud_structure", keepCloudStructure);
            w.WriteString("advisor_cloud_dest", cloudDest);
            w.WriteStartObject("node_names");
            foreach (var kv in namesCopy)
            {
                w.WriteString(kv.Key, kv.Value);
            }

            w.WriteEndObject();
        });
        _platform.WriteJsonState("workspace-prefs.json", json);
    }


    /// <summary>
    /// Imports a cloud item into a SolviDor drive. It does nothing without a connection id (from
    /// the payload or the active one) and an item id.
    /// </summary>
    private async Task ImportCloudItemWithDriveAsync(JsonElement payload)
    {
        var connId = GetStr(payload, "connection_id") ?? _cloudActiveConnId;
        var itemId = GetStr(payload, "item_id");
        var targetDriveSelection = GetStr(payload, "target_drive_id");
        var targetPath = (GetStr(payload, "target_path") ?? "").Trim();
        if (string.IsNullOrWhiteSpace(connId) || string.IsNullOrWhiteSpace(itemId))
        {
            return;
        }

        // The user's drive selection is mapped to a concrete drive id under _rcLock, because
        // ResolveCloudDriveId reads _cloudDrives.
        string resolvedDriveId;
        lock (_rcLock)
        {
            resolvedDriveId = RoutinesCloudsParityLogic.ResolveCloudDriveId(_cloudDrives, targetDriveSelection);
        }

        // The busy flag is set and pushed before the request, so the UI shows progress while the
        // request is in flight.
        lock (_parityLock)
        {
            _cloudBusy = true;
            _cloudError = "";
        }

        PushStudioPatch(w => WriteParityState(w));
        var body = BuildJsonBody(w =>
        {
            w.WriteString("item_id", itemId);
            w.WriteString("target_drive_id", resolvedDriveId);
            // target_path is omitted when it is blank after trimming.
            if (!string.IsNullOrEmpty(targetPath))
            {
                w.WriteString("target_path", targetPath);
            }
        });
        var importResult = await _context.Engine.StudioApi.SendStudioJsonAsync(
                "POST",
                "v1/clouds/connections/" + Uri.EscapeDataString(connId) + "/import",
                body,
                _stop.Token)
            .ConfigureAwait(false);

        // Busy is cleared whatever the result. A failure sets _cloudError and leaves any earlier
        // _parityNotice in place.
        lock (_parityLock)
        {
            _cloudBusy = false;
            if (importResult.IsOk)
            {
                _parityNotice = "Imported item into SolviDor (" + resolvedDriveId + ").";
            }
            else
            {
                _cloudError = "Import into SolviDor failed.";
            }
        }

        // The vault is reloaded and parity state pushed after both success and failure.
        await EnsureVaultLoadedAsync(true).ConfigureAwait(false);
        PushStudioPatch(w => WriteParityState(w));
    }

    /// <summary>
    /// Needs a connection id, from the payload or the active connection, and a non-empty trimmed
    /// source path. No busy flag is set for exports.
    /// </summary>
    private async Task ExportVaultItemWithDriveAsync(JsonElement payload)
    {
        var connId = GetStr(payload, "connection_id") ?? _cloudActiveConnId;
        var sourcePath = (GetStr(payload, "source_path") ?? "").Trim();
        var sourceDriveSelection = GetStr(payload, "source_drive_id");
        if (string.IsNullOrWhiteSpace(connId) || string.IsNullOrEmpty(sourcePath))
        {
            return;
        }

        string resolvedDriveId;
        lock (_rcLock)
        {
            resolvedDriveId = RoutinesCloudsParityLogic.ResolveCloudDriveId(_cloudDrives, sourceDriveSelection);
        }

        var body = BuildJsonBody(w =>
        {
            w.WriteString("source_drive_id", resolvedDriveId);
            w.WriteString("source_path", sourcePath);
            // parent_id falls back to the folder currently open in the cloud browser.
            w.WriteString("parent_id", GetStr(payload, "parent_id") ?? _cloudCurrentFolderId);
            var destName = GetStr(payload, "name");
            if (!string.IsNullOrEmpty(destName))
            {
                w.WriteString("name", destName);
            }
        });
        var exportResult = await _context.Engine.StudioApi.SendStudioJsonAsync(
                "POST",
                "v1/clouds/connections/" + Uri.EscapeDataString(connId) + "/export",
                body,
                _stop.Token)
            .ConfigureAwait(false);

        lock (_parityLock)
        {
            if (exportResult.IsOk)
            {
                // The notice names the active cloud title, or "cloud" when that title is null.
                _parityNotice = "Sent vault file from " + resolvedDriveId + " to " + (_cloudActiveTitle ?? "cloud") + ".";
            }
            else
            {
                _cloudError = "Export to cloud failed.";
            }
        }

        // The current cloud folder is relisted after both success and failure, so a newly exported
        // item can appear.
        await ListCloudFolderAsync(connId, _cloudCurrentFolderId, null, -1).ConfigureAwait(false);
    }

    /// <summary>
    /// The starting folder name comes from the identity and is replaced by the name of a cloud
    /// drive whose id matches driveId, ignoring case. It falls back to "Primary Drive" when null.
    /// </summary>
    private void PickCloudExportFileDialog(string driveId)
    {
        var folderName = _context.Identity.DriveFolderName;
        lock (_rcLock)
        {
            var match = _cloudDrives.FirstOrDefault(d => string.Equals(d.Id, driveId, StringComparison.OrdinalIgnoreCase));
            if (match is not null && !string.IsNullOrWhiteSpace(match.Name))
            {
                folderName = match.Name;
            }
        }

        var driveRoot = Path.Combine(_platform.SyncRootPath ?? "", folderName ?? "Primary Drive");
        using var dialog = new OpenFileDialog
        {
            Title = "Choose SolviDor file to send",
            Multiselect = false
        };
        if (Directory.Exists(driveRoot))
        {
            dialog.InitialDirectory = driveRoot;
        }

        if (dialog.ShowDialog(_window) == DialogResult.OK && !string.IsNullOrWhiteSpace(dialog.FileName))
        {
            var full = dialog.FileName;
            // TrimEnd followed by adding a single backslash makes the prefix check work whether or
            // not the root ends with a separator.
            var prefix = driveRoot.TrimEnd('\\') + "\\";
            var rel = full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                ? full[prefix.Length..].Replace('\\', '/')
                : Path.GetFileName(full);
            PushStudioPatch(w => w.WriteString("picked_cloud_export_path", rel));
        }
    }

    /// <summary>
    /// Returns true for every command handled here and false otherwise, so the caller can try other
    /// dispatchers. Async handlers are started without awaiting, so true means the command was
    /// started, not that it finished.
    /// </summary>
    private bool TryDispatchWorkspaceCommand(string cmd, JsonElement payload)
    {
        switch (cmd)
        {
            case "workspace_rename_device":
                _ = RenameDeviceAsync(GetStr(payload, "node_id"), GetStr(payload, "display_name"));
                return true;
            // The test identity skips opening the browser but still sets the notice.
            case "workspace_open_setup":
                if (!_context.Identity.IsTest)
                {
                    OpenSafeHttpsUrl("https://studio-help.example/docs");
                }

                SetWorkspaceNotice("Opened setup guide.");
                return true;
            case "workspace_switch_account":
                if (!_context.Identity.IsTest)
                {
                    OpenSafeHttpsUrl("https://studio-help.example/app");
                }

                SetWorkspaceNotice("Sign in with another account or link a secondary account under Account.");
                return true;
            case "workspace_add_drive":
                AddCloudDriveFromPayload(payload);
                return true;
            case "workspace_search_vault":
                _ = RunWorkspaceSearchAsync(payload);
                return true;
            case "workspace_refresh_search_index":
                _ = RefreshSearchIndexAsync();
                return true;
            case "workspace_open_vault_item":
                OpenVaultItemInShell(GetStr(payload, "vault_path"), GetBool(payload, "is_folder", false));
                return true;
            case "workspace_copy_path":
                CopyVaultOrLocalPath(GetStr(payload, "vault_path"), GetStr(payload, "local_path"));
                return true;

            // is_copy defaults to true, so a payload without it copies rather than moves.
            case "workspace_copy_move_vault_item":
                _ = CopyOrMoveVaultItemAsync(
                    GetStr(payload, "source_vault_path"),
                    GetStr(payload, "destination_folder"),
                    GetBool(payload, "is_copy", true));
                return true;

            case "workspace_resume_all_unfinished":
                ResumeAllUnfinishedTransfers();
                return true;

            case "workspace_remove_queued_transfer":
                RemoveQueuedTransfer(GetStr(payload, "queue_id"));
                return true;

            case "workspace_cancel_transfer":
                CancelActiveAndClearQueue();
                return true;

            case "workspace_advisor_scan_clouds":
                _ = RunAdvisorCloudScanAsync();
                return true;

            case "workspace_advisor_cloud_prefs":
                UpdateAdvisorCloudPrefs(payload);
                return true;

            case "workspace_advisor_transfer_cloud":
                _ = TransferCloudAdvisorSelectionAsync(payload);
                return true;

            case "workspace_open_storage_settings":
                OpenWindowsStorageSettings();
                return true;

            case "workspace_remove_duplicate_group":
                _ = RunSingleGroupDuplicateRemoveAsync(payload);
                return true;

            // Keep and restore share one method and differ only in the keep flag.
            case "workspace_dup_keep_group":
                SetDuplicateGroupKept(GetStr(payload, "group_key"), keep: true);
                return true;

            case "workspace_dup_restore_group":
                SetDuplicateGroupKept(GetStr(payload, "group_key"), keep: false);
                return true;

            // An empty notice dismisses the banner. SetWorkspaceNotice still pushes a patch.
            case "workspace_dismiss_notice":
                SetWorkspaceNotice("");
                return true;
        }

        return false;
    }

    /// <summary>
    /// A null message is stored as "". The patch is pushed after the lock is released.
    /// </summary>
    private void SetWorkspaceNotice(string message)
    {
        lock (_workspaceLock)
        {
            _workspaceNotice = message ?? "";
        }

        PushWorkspacePatch();
    }


    /// <summary>
    /// Pushes the whole workspace state rather than a single field, so each caller only needs to
    /// update fields before calling it.
    /// </summary>
    private void PushWorkspacePatch()
    {
        PushStudioPatch(w => WriteWorkspaceState(w));
    }
}
