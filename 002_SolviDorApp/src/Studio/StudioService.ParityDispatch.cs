/*
 * Turns named commands with a JSON payload into actions on the studio's state. It also hosts the
 * helpers several of those commands use: file and folder pickers, creating and listing vault
 * folders, the Space Lens scan, the full checkup and session revocation before sign-out. Most
 * commands follow one of two patterns. Either they change shared fields under _parityLock and then
 * push a patch built by WriteParityState, or they start a task whose result is discarded and which
 * pushes its own patches. The Space Lens scan and the checkup each keep a running flag so that a
 * second request made while one is in progress returns at once.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Windows.Storage;
using SolviDor.App.Host;
using SolviDor.Core;
using SolviDor.Core.Api;
using SolviDor.Core.Engine;
using SolviDor.Core.Studio;

namespace SolviDor.App.Studio;

internal sealed partial class StudioService : IHostService
{
    /// <summary>
    /// Arms one detonation for each preview that has a non-blank source path and skips the rest. A
    /// missing destination is passed as an empty string, a negative byte count is clamped to zero,
    /// and the last argument is always false. Nothing happens if the request, the routines manager
    /// or the preview list is null.
    /// </summary>
    private void ArmPostCopyDetonations(StagedTransferRequest? req, int hours, string mode)
    {
        if (req == null || _routines == null || req.Previews == null)
        {
            return;
        }

        foreach (var p in req.Previews)
        {
            if (!string.IsNullOrWhiteSpace(p.SourcePath))
            {
                _routines.ArmDetonation(
                    p.SourcePath,
                    hours,
                    mode,
                    p.DestinationVaultPath ?? "",
                    Math.Max(0L, p.Bytes),
                    false);
            }
        }
    }

    /// <summary>
    /// The routines and clouds handler sees each command first, and if it reports the command as
    /// handled the switch is skipped. Unknown commands fall through without effect. Cases written
    /// as `_ = ...Async(...)` return without awaiting, so failures in those tasks are not observed
    /// here.
    /// </summary>
    private void DispatchParityCommand(string cmd, JsonElement payload)
    {
        if (TryDispatchRoutinesCloudsCommand(cmd, payload)) return;
        switch (cmd)
        {
            case "close_stage_modal":
                // All three modal fields are reset in one locked block, so a reader holding the
                // same lock never sees the modal half closed.
                lock (_parityLock)
                {
                    _stageModalOpen = false;
                    _openStagedPaths.Clear();
                    _pendingStageModal = null;
                }
                // Runs after the lock is released, so the notification does not happen while
                // _parityLock is held.
                NotifyFlyoutTransferState();
                break;
            case "pick_move_any":
                // A missing kind becomes "folder", and any value other than "files"
                // (case-insensitive) opens the folder picker.
                PickMoveAnyDialog(GetStr(payload, "kind") ?? "folder",
                    GetBool(payload, "append", false));
                break;
            case "stage_move_entire_folder":
            {
                var dir = GetStr(payload, "folder_path");
                // A blank or non-existent folder path is ignored with no feedback.
                if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
                {
                    // Trailing separators are trimmed so that a path like "D:\Photos\" yields
                    // "Photos" rather than an empty name.
                    var display = Path.GetFileName(dir.TrimEnd('\\', '/')) ?? "Archive";
                    lock (_parityLock)
                    {
                        // The open-paths list is replaced and the modal marked open before staging
                        // starts.
                        _openStagedPaths = new List<string> { dir };
                        _stageModalOpen = true;
                    }
                    // isCopy false stages the folder as a move rather than a copy.
                    StagePathsAndOpenModal(new[] { dir }, display,
                        isCopy: false);
                }
                break;
            }
            case "create_vault_folder":
                CreateLiveVaultFolder(GetStr(payload, "folder_path"));
                break;
            case "scan_space_lens":
                _ = RunSpaceLensScanAsync(GetStr(payload, "scope_id"),
                    GetStr(payload, "target_path"));
                break;
            case "pick_space_lens_folder":
            {
                // ShowDialog is modal over _window, so this case blocks until the user closes the
                // picker, and cancelling starts no scan.
                using var picker = new FolderBrowserDialog
                {
                    Description = "Choose folder to inspect in Space Lens",
                    UseDescriptionForTitle = true,
                };
                if (picker.ShowDialog(_window) == DialogResult.OK &&
                    !string.IsNullOrWhiteSpace(picker.SelectedPath))
                {
                    _ = RunSpaceLensScanAsync("custom", picker.SelectedPath);
                }

                break;
            }
            case "run_checkup":
                _ = RunFullCheckupAsync();
                break;
            case "run_smart_care":
                // A missing resolution is sent as an empty string rather than null.
                _ = RunSmartCareAsync(GetStr(payload, "resolution") ?? "");
                break;
            case "dismiss_smart_care_prompt":
                // Clears the pending running-apps prompt and then pushes state so the prompt
                // disappears from the view.
                lock (_parityLock) { _runningAppsPrompt.Clear(); }
                PushStudioPatch(w => WriteParityState(w));
                break;
            case "dismiss_smart_care_log":
                lock (_parityLock) { _smartCareLog = null; }
                PushStudioPatch(w => WriteParityState(w));
                break;
            case "clean_junk_items":
                _ = CleanSelectedJunkAsync(GetStrArray(payload, "item_ids"));
                break;
            case "trash_duplicate_downloads":
                _ = TrashDuplicateDownloadsAsync(GetStrArray(payload, "paths"));
                break;
            case "remove_broken_startup":
                _ = RemoveBrokenStartupAsync(GetStrArray(payload, "ids"));
                break;
            case "trash_repo_deps":
                _ = TrashRepoArtifactsAsync(GetStr(payload, "repo_path"));
                break;
            case "trash_orphan_leftover":
                _ = TrashOrphanLeftoverAsync(GetStr(payload, "path"));
                break;
            case "sync_skills_now":
                // The two-way skill sync runs on the thread pool. Its count picks the notice: 3
                // gives "Aligned 3 custom skill folder(s).", and 0 gives the already-aligned text.
                // No patch is pushed here. The follow-up checkup pushes patches when it starts and
                // when it finishes, and it is skipped if a checkup is already running.
                _ = Task.Run(() =>
                {
                    var copied = PcSmartCareEngine.SyncSkillsTwoWay(
                        Path.Combine(_platform.SyncRootPath, _context.Identity.DriveFolderName),
                        _platform.AgentWorkspaceFolder);
                    lock (_parityLock)
                    {
                        _parityNotice = copied > 0
                            ? "Aligned " + copied + " custom skill folder(s)."
                            : "Custom skills are already aligned.";
                    }
                    _ = RunFullCheckupAsync();
                });
                break;
            case "route_clutter_items":
                RouteClutterItems(GetStrArray(payload, "ids"));
                break;
            case "save_routine":
                // Payload fields are passed through as read, including nulls, and enabled defaults
                // to true when absent.
                _routines.UpsertRoutine(
                    GetStr(payload, "id"),
                    GetStr(payload, "name"),
                    GetStr(payload, "detail"),
                    GetStr(payload, "kind"),
                    GetStr(payload, "trigger"),
                    GetStr(payload, "destination_subfolder"),
                    GetBool(payload, "enabled", true));
                PushStudioPatch(w => WriteParityState(w));
                break;
            case "delete_routine":
                _routines.DeleteRoutine(GetStr(payload, "id"));
                PushStudioPatch(w => WriteParityState(w));
                break;
            case "toggle_routine":
            {
                var id = GetStr(payload, "id");
                // An unknown id changes nothing and pushes no patch. A match is re-saved with
                // every field copied and only Enabled flipped.
                var r = _routines.Routines.FirstOrDefault(x => x.Id == id);
                if (r != null)
                {
                    _routines.UpsertRoutine(r.Id, r.Name, r.Detail, r.Kind, r.Trigger,
                        r.DestinationSubfolder, !r.Enabled);
                    PushStudioPatch(w => WriteParityState(w));
                }

                break;
            }
            case "apply_routine_template":
            {
                var tplId = GetStr(payload, "template_id");
                // A template id that matches no starter template is ignored. A match is saved with
                // a null id and enabled set to true.
                var tpl = RoutinesManager.StarterTemplates().FirstOrDefault(t => t.Id == tplId);
                if (tpl != null)
                {
                    _routines.UpsertRoutine(
                        null, tpl.Name, tpl.Detail, tpl.Kind, tpl.Trigger,
                        tpl.DestinationSubfolder, true);
                    PushStudioPatch(w => WriteParityState(w));
                }

                break;
            }
            case "run_routine_now":
                _ = ExecuteRoutineNowAsync(GetStr(payload, "id"));
                break;
            case "arm_detonation":
                // Hours default to 24 and mode to "trash" when the payload lacks them.
                PickAndArmDetonation(
                    GetInt(payload, "hours", 24),
                    GetStr(payload, "mode") ?? "trash");
                break;
            case "extend_detonation":
                // The extension also defaults to 24 hours.
                _routines.ExtendDetonation(GetStr(payload, "id"), GetInt(payload, "hours", 24));
                PushStudioPatch(w => WriteParityState(w));
                break;
            case "disarm_detonation":
                _routines.DisarmDetonation(GetStr(payload, "id"));
                PushStudioPatch(w => WriteParityState(w));
                break;
            case "toggle_source_index":
            {
                // Payload values are read before going to the thread pool, so the background work
                // never touches the payload after this call returns.
                var srcId = GetStr(payload, "source_id");
                var idxOn = GetBool(payload, "enabled", true);
                _ = Task.Run(() =>
                {
                    _connectedSources.SetSourceIndexEnabled(srcId, idxOn);
                    // Enabling a source also rebuilds the shadow index over the current drives.
                    // Disabling only records the setting.
                    if (idxOn)
                    {
                        _connectedSources.RebuildShadowIndex(_platform.GetDrives());
                    }

                    PushStudioPatch(w => WriteParityState(w));
                });
                break;
            }
            case "toggle_source_mirror":
            {
                var mSrcId = GetStr(payload, "source_id");
                var vis = GetBool(payload, "visible", true);
                _ = Task.Run(() =>
                {
                    // Sources are rediscovered from the current drives and matched by id. If none
                    // matches, only the state patch is pushed.
                    var src = _connectedSources.DiscoverLocalSources(_platform.GetDrives())
                        .FirstOrDefault(s => s.Id == mSrcId);
                    if (src != null)
                    {
                        _connectedSources.SetVisibleInsideSolviDor(src, vis);
                    }

                    PushStudioPatch(w => WriteParityState(w));
                });
                break;
            }
            case "rebuild_shadow_index":
                _ = Task.Run(() =>
                {
                    // The rebuild's item count goes into the notice, so 1200 gives "Indexed 1200
                    // searchable items across connected folders."
                    var n = _connectedSources.RebuildShadowIndex(_platform.GetDrives());
                    lock (_parityLock)
                    {
                        _parityNotice = "Indexed " + n + " searchable items across connected folders.";
                    }

                    PushStudioPatch(w => WriteParityState(w));
                });
                break;
            case "absorb_source":
            {
                var root = GetStr(payload, "root_path");
                // The label defaults to "Imported Cloud" and is sanitized before use. The existing
                // root is then staged as a copy into "Imported/<label>".
                var label = GetStr(payload, "label") ?? "Imported Cloud";
                if (!string.IsNullOrWhiteSpace(root) && Directory.Exists(root))
                {
                    StagePathsAndOpenModal(new[] { root },
                        "Imported/" + MultiAccountManager.SanitizeFolderName(label),
                        isCopy: true);
                }

                break;
            }
            case "refresh_clouds":
                _ = RefreshCloudsAsync();
                break;
            case "start_cloud_oauth":
                _ = StartCloudOAuthAsync(GetStr(payload, "provider"));
                break;
            case "disconnect_cloud":
                _ = DisconnectCloudAsync(GetStr(payload, "connection_id"));
                break;
            case "cloud_open_explorer":
                _ = OpenCloudExplorerAsync(GetStr(payload, "connection_id"),
                    GetStr(payload, "provider"), GetStr(payload, "title"));
                break;
            case "cloud_list":
                _ = ListCloudFolderAsync(
                    GetStr(payload, "connection_id") ?? _cloudActiveConnId,
                    GetStr(payload, "folder_id") ?? "root",
                    GetStr(payload, "folder_name"),
                    GetInt(payload, "crumb_index", -1));
                break;
            case "cloud_search":
                _ = SearchCloudConnectionAsync(
                    GetStr(payload, "connection_id") ?? _cloudActiveConnId,
                    GetStr(payload, "query"));
                break;
            case "cloud_scan":
                _ = ScanCloudStorageAsync(
                    GetStr(payload, "connection_id") ?? _cloudActiveConnId,
                    GetStr(payload, "folder_id") ?? _cloudCurrentFolderId);
                break;
            case "cloud_read":
                _ = ReadCloudDocumentAsync(
                    GetStr(payload, "connection_id") ?? _cloudActiveConnId,
                    GetStr(payload, "item_id"));
                break;
            case "cloud_close_doc":
                // Clearing the cached document JSON under the lock closes the open document in the
                // next pushed state.
                lock (_parityLock) { _cloudOpenDocJson = null; }
                PushStudioPatch(w => WriteParityState(w));
                break;
            case "cloud_write":
                _ = WriteCloudDocumentAsync(payload);
                break;
            case "cloud_mkdir":
                _ = CreateCloudFolderAsync(payload);
                break;
            case "cloud_rename":
                _ = RenameCloudItemAsync(payload);
                break;
            case "cloud_move":
                _ = MoveCloudItemAsync(payload);
                break;
            case "cloud_delete":
                _ = DeleteCloudItemAsync(payload);
                break;
            case "cloud_import":
                _ = ImportCloudItemAsync(payload);
                break;
            case "cloud_export":
                _ = ExportVaultItemToCloudAsync(payload);
                break;
            case "open_cloud_web_url":
                OpenCachedCloudWebUrl(GetStr(payload, "item_id"));
                break;
            case "link_account_browser":
                _ = LinkSecondaryBrowserAsync(GetStr(payload, "label"));
                break;
            case "link_account_key":
                _ = LinkSecondaryKeyAsync(GetStr(payload, "key_text"),
                    GetStr(payload, "label"));
                break;
            case "remove_linked_account":
                _ = RemoveSecondaryAccountAsync(GetStr(payload, "account_id"));
                break;
            case "open_linked_account_folder":
                OpenSecondaryAccountExplorer(GetStr(payload, "account_id"));
                break;
            case "open_ask_external_ai":
                OpenExternalAiAssistant(GetStr(payload, "provider") ?? "claude");
                break;
            case "set_hide_ask_ai_bar":
                // The preference is saved before the patch is pushed, so the pushed state matches
                // what was stored.
                _hideAskAiBar = GetBool(payload, "hidden", false);
                SaveUiPrefs();
                PushStudioPatch(w => WriteParityState(w));
                break;
            case "open_support_url":
                OpenSafeHttpsUrl("https://solvidor.example");
                break;
            case "revoke_before_signout":
                _ = RevokeSessionBeforeSignOutAsync();
                break;
        }
    }

    /// <summary>
    /// Cancels after three seconds or when _stop is cancelled, whichever comes first. Every
    /// exception, including cancellation, is swallowed. signoutRevokeDone is therefore pushed
    /// whether the revoke succeeded, failed or timed out, so sign-out can continue in every case.
    /// </summary>
    private async Task RevokeSessionBeforeSignOutAsync()
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
            cts.CancelAfter(TimeSpan.FromSeconds(3));
            await _context.Engine.StudioApi.SendStudioJsonAsync(
                "POST",
                "v1/me/tokens/revoke",
                "{}",
                cts.Token).ConfigureAwait(false);
        }
        catch
        {
        }

        PushStudioPatch(w => w.WriteBoolean("signoutRevokeDone", true));
    }

    /// <summary>
    /// "files" opens a multi-select file dialog and any other kind opens a single-folder picker.
    /// Cancelling either dialog leaves the list empty, so nothing is handed on.
    /// </summary>
    private void PickMoveAnyDialog(string kind, bool append)
    {
        var paths = new List<string>();
        if (string.Equals(kind, "files", StringComparison.OrdinalIgnoreCase))
        {
            using var dlg = new OpenFileDialog
            {
                Title = "Choose files for SolviDor",
                Multiselect = true,
            };
            if (dlg.ShowDialog(_window) == DialogResult.OK && dlg.FileNames != null)
            {
                paths.AddRange(dlg.FileNames);
            }
        }
        else
        {
            using var picker = new FolderBrowserDialog
            {
                Description = "Choose folder for SolviDor",
                UseDescriptionForTitle = true,
            };
            if (picker.ShowDialog(_window) == DialogResult.OK &&
                !string.IsNullOrWhiteSpace(picker.SelectedPath))
            {
                paths.Add(picker.SelectedPath);
            }
        }

        if (paths.Count > 0)
        {
            // The append flag is forwarded unchanged to the shared drop handler.
            HandleUniversalDrop(paths, append);
        }
    }

    /// <summary>
    /// The subpath is sanitized first, and an empty result aborts before any work is done. The
    /// folder is created locally under the synced drive folder with '/' converted to the platform
    /// separator, so "Archive/2020" becomes "&lt;sync root&gt;\&lt;drive folder&gt;\Archive\2020".
    /// A local failure is swallowed and does not stop the engine request.
    /// </summary>
    private void CreateLiveVaultFolder(string? rawSubpath)
    {
        var clean = MoveEngine.SanitizeVaultSubpath(rawSubpath);
        if (string.IsNullOrEmpty(clean))
        {
            return;
        }

        try
        {
            var driveRoot = Path.Combine(_platform.SyncRootPath, _context.Identity.DriveFolderName);
            var local = clean.Replace('/', Path.DirectorySeparatorChar);
            Directory.CreateDirectory(Path.Combine(driveRoot, local));
        }
        catch
        {
        }

        // The engine request is sent from the thread pool with the stop token, and any failure is
        // ignored, so the caller returns at once.
        _ = Task.Run(async () =>
        {
            try
            {
                await _context.Engine.SendAsync(new
                {
                    cmd = "vault_create_folder",
                    folder_path = clean,
                }, _stop.Token).ConfigureAwait(false);
            }
            catch
            {
            }
        });
    }

    /// <summary>
    /// Builds a case-insensitive set of first- and second-level vault folders, from the synced
    /// drive folder on disk and from the cached vault entries. Names starting with "." and
    /// "_SYSTEM" are left out. If both sources yield nothing, three default names are used. The
    /// result is sorted case-insensitively and capped at 120 entries.
    /// </summary>
    private List<string> ListLiveVaultFolders()
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var driveRoot = Path.Combine(_platform.SyncRootPath, _context.Identity.DriveFolderName);
            if (Directory.Exists(driveRoot))
            {
                foreach (var d in new DirectoryInfo(driveRoot).EnumerateDirectories())
                {
                    if (d.Name.StartsWith(".") ||
                        string.Equals(d.Name, "_SYSTEM", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    set.Add(d.Name);
                    try
                    {
                        // At most 25 subfolders per top-level folder are read from disk. A failure
                        // reading one folder's children skips only that folder.
                        foreach (var c in d.EnumerateDirectories().Take(25))
                        {
                            if (!c.Name.StartsWith("."))
                            {
                                set.Add(d.Name + "/" + c.Name);
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }
        catch
        {
        }

        // Cached entries are read under _vaultCacheLock, so the list is not changed while it is
        // being walked.
        lock (_vaultCacheLock)
        {
            foreach (var e in _vaultEntries)
            {
                if (string.IsNullOrEmpty(e.Path))
                {
                    continue;
                }

                // i <= 0 skips paths with no '/' and paths that begin with one. For
                // "Docs/Tax/a.pdf", i is 4, so "Docs" is added, and j is 8, so "Docs/Tax" is added
                // too. "Docs/a.txt" has no second '/' and adds only "Docs".
                var i = e.Path.IndexOf('/');
                if (i <= 0)
                {
                    continue;
                }

                var top = e.Path.Substring(0, i);
                if (top.StartsWith(".") ||
                    string.Equals(top, "_SYSTEM", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                set.Add(top);
                var j = e.Path.IndexOf('/', i + 1);
                // j > i + 1 also rejects an empty second segment such as "Docs//x".
                if (j > i + 1)
                {
                    set.Add(e.Path.Substring(0, j));
                }
            }
        }

        if (set.Count == 0)
        {
            set.Add("Archive");
            set.Add("Documents");
            set.Add("Videos");
        }

        return set.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).Take(120).ToList();
    }

    /// <summary>
    /// Returns at once while a scan is in progress. Otherwise it pushes the scanning flag, runs the
    /// scan on the thread pool and stores the snapshot under _parityLock. The finally block clears
    /// the flag and pushes it together with full state even if the scan throws. In that case the
    /// previous _spaceLens is kept.
    /// </summary>
    private async Task RunSpaceLensScanAsync(string? scopeId, string? targetPath)
    {
        if (_spaceLensScanning)
        {
            return;
        }

        _spaceLensScanning = true;
        PushStudioPatch(w => w.WriteBoolean("spaceLensScanning", true));
        try
        {
            // The scan receives both the optional target path and the scope id, and "custom" is
            // the scope used for a folder the user picks.
            var snapshot = await Task.Run(() => SpaceLensEngine.Scan(
                targetPath,
                scopeId,
                _platform.SyncRootPath,
                _context.Identity.DriveFolderName,
                _context.Identity.DataFolder,
                _platform.GetDrives(),
                720d,
                420d)).ConfigureAwait(false);
            lock (_parityLock)
            {
                _spaceLens = snapshot;
            }
        }
        finally
        {
            _spaceLensScanning = false;
            PushStudioPatch(w =>
            {
                w.WriteBoolean("spaceLensScanning", false);
                WriteParityState(w);
            });
        }
    }

    /// <summary>
    /// Returns at once while a checkup is running. The cold byte count comes from the last advisor
    /// scan, or 0 if there was none. The startup-entry scan and the installed-app lookup are passed
    /// as callbacks, and the current UTC time is passed as the reference time. The report is stored
    /// under _parityLock, and the finally block clears the running flag and pushes state whether or
    /// not the checkup threw.
    /// </summary>
    private async Task RunFullCheckupAsync()
    {
        if (_checkupRunning)
        {
            return;
        }

        _checkupRunning = true;
        PushStudioPatch(w => WriteParityState(w));
        try
        {
            var scan = _lastAdvisor;
            var cold = scan?.ColdBytes ?? 0L;
            var report = await Task.Run(() => PcSmartCareEngine.RunCheckup(
                _platform.SyncRootPath,
                _context.Identity.DriveFolderName,
                _context.Identity.DataFolder,
                _platform.AgentWorkspaceFolder,
                cold,
                ScanBrokenStartupEntries,
                GetInstalledApplicationNames,
                DateTime.UtcNow)).ConfigureAwait(false);
            lock (_parityLock)
            {
                _lastCheckup = report;
            }
        }
        finally
        {
            _checkupRunning = false;
            PushStudioPatch(w => WriteParityState(w));
        }
    }
}
