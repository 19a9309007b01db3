/*
 * Routes commands from the studio UI to their handlers and runs a background loop that registers
 * this desktop node, sends heartbeats and starts due scheduled backups. Most handlers hand their
 * work to the thread pool or to unawaited tasks and end by pushing a partial patch or the full
 * studio state back to the UI. Shared state is split by lock: the vault cache under
 * _vaultCacheLock, staging modal fields under _parityLock, brain fields under _brainLock and the
 * last staged request under _aiLock. The vault listing is cached and reused unless a caller forces
 * a reload, which transfers and duplicate removal do once they finish.
 */
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;
using System.Net.Http;
using System.Net.Sockets;
using SolviDor.App.Host;
using SolviDor.Core.Api;
using SolviDor.Core.State;
using SolviDor.Core.Studio;

namespace SolviDor.App.Studio;

internal sealed partial class StudioService : IHostService
{
    // Emits heartbeats, registers once per process, and runs scheduled backups.
    private async Task BackgroundLoopsAsync(CancellationToken ct)
    {
        // The first pass waits 8 seconds. Cancellation during this delay, or during the delay at
        // the end of the loop, throws out of the method rather than reaching the catch below.
        await Task.Delay(8000, ct).ConfigureAwait(false);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var eng = _context!.Engine;
                var snap = eng.Snapshot();
                // Nothing is registered, heartbeated or backed up unless the engine snapshot
                // reports "connected"; otherwise the loop only waits for the next pass.
                if (snap != null && snap.State == "connected")
                {
                    // The registration payload is rebuilt on every pass, so each heartbeat carries
                    // current node data.
                    var reg = BuildNodeRegistration();
                    // Until a registration returns a non-empty id, each pass tries to register
                    // again. After that, the stored id switches the loop to heartbeats for the
                    // rest of the process.
                    if (_registeredNodeId == null)
                    {
                        var reg0 = await eng.StudioApi.RegisterDesktopNodeAsync(reg, ct).ConfigureAwait(false);
                        if (reg0.IsOk && !string.IsNullOrEmpty(reg0.Value))
                        {
                            _registeredNodeId = reg0.Value;
                        }
                    }
                    else
                    {
                        await eng.StudioApi.SendNodeHeartbeatAsync(_registeredNodeId, reg, ct).ConfigureAwait(false);
                    }

                    // Due profiles are run one after another inside this loop, so a long backup
                    // pushes back the next heartbeat by its own duration.
                    foreach (var due in _backups!.DueScheduledProfiles(DateTime.UtcNow))
                    {
                        await _backups.RunBackupNowAsync(due.Id, ct).ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception) { }

            await Task.Delay(TimeSpan.FromMinutes(3), ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Dispatch order matters: the AI chat handler sees every command first, then this switch, then
    /// the media, brain, account settings and workspace handlers in turn, with the parity handler
    /// as the final fallback. A command claimed earlier never reaches a later handler.
    /// </summary>
    private void DispatchStudioCommand(string cmd, JsonElement payload)
    {
        if (TryDispatchAiChatCommand(cmd, payload))
        {
            return;
        }

        switch (cmd)
        {
            case "studio_init":
                PushFullStudioState();
                // These tasks are started without awaiting so the dispatcher returns at once; each
                // one pushes its own state when it completes.
                _ = EnsureVaultLoadedAsync(force: false);
                _ = RefreshNodesAndDuplicatesQuietAsync();
                break;
            case "pick_move_folders":
                PickFoldersAndStage();
                break;
            case "pick_move_files":
                PickFilesAndStage();
                break;
            case "stage_transfer":
                StageFromPayload(payload);
                break;
            case "start_transfer":
                StartTransferFromPayload(payload);
                break;
            case "cancel_transfer":
                // The transfer state shown in the flyout is refreshed right after cancelling, so
                // the UI reflects the cancelled job.
                _moveEngine!.CancelCurrentJob();
                NotifyFlyoutTransferState();
                break;
            case "resume_unfinished":
                ResumeUnfinished(GetStr(payload, "job_id"));
                break;
            case "dismiss_unfinished":
                _moveEngine!.DismissUnfinished(GetStr(payload, "job_id"));
                NotifyFlyoutTransferState();
                PushFullStudioState();
                break;
            case "refresh_dashboard":
                _ = EnsureVaultLoadedAsync(force: true);
                break;
            case "filter_dashboard":
                // A missing kind falls back to "all", which PushDashboardAnalytics turns into no
                // kind filter; a missing folder becomes an empty string.
                _dashKind = GetStr(payload, "kind") ?? "all";
                _dashFolder = GetStr(payload, "folder") ?? "";
                PushDashboardAnalytics();
                break;
            case "search_vault":
                _ = RunVaultSearchAsync(GetStr(payload, "query"), GetStr(payload, "scope_folder"));
                break;
            case "scan_advisor":
                _ = RunAdvisorScanAsync();
                break;
            case "scan_duplicates":
                _ = RunDuplicateScanAsync();
                break;
            case "remove_duplicates":
                _ = RunDuplicateRemoveAsync(payload);
                break;
            case "refresh_nodes":
                _ = RefreshNodesAndDuplicatesQuietAsync();
                break;
            case "pair_node":
                _ = PairNodeAsync(payload);
                break;
            case "pick_backup_folder":
                PickBackupFolder();
                break;
            case "save_backup":
                _backups!.SaveProfile(
                    GetStr(payload, "id"),
                    GetStr(payload, "name"),
                    GetStr(payload, "source_path"),
                    GetStr(payload, "destination_vault_path"),
                    GetStr(payload, "schedule"),
                    enabled: true);
                PushFullStudioState();
                break;
            case "delete_backup":
                _backups!.DeleteProfile(GetStr(payload, "profile_id"));
                PushFullStudioState();
                break;
            case "run_backup":
                // The profile id is read before Task.Run, so the background task does not touch
                // the payload element.
                var pid = GetStr(payload, "profile_id");
                _ = Task.Run(async () =>
                {
                    // The service-wide stop token cancels the backup on shutdown, and the full
                    // state is pushed only after the backup returns.
                    await _backups!.RunBackupNowAsync(pid, _stop.Token).ConfigureAwait(false);
                    PushFullStudioState();
                });
                break;
            case "repair_agent_workspace":
                _ = Task.Run(() =>
                {
                    // Workspace sync runs on the thread pool with the bundled files and the MCP
                    // server endpoint and bridge key.
                    _platform!.SyncAgentWorkspace(
                        AgentWorkspaceLogic.BuildBundledFiles(),
                        _mcpServer!.Endpoint,
                        _mcpServer.BridgeKey);
                    PushFullStudioState();
                });
                break;
            case "save_provider_key":
                _platform!.SaveByoProviderKey(GetStr(payload, "provider"), GetStr(payload, "key_text"));
                PushFullStudioState();
                break;
            case "clear_provider_key":
                _platform!.ClearByoProviderKey(GetStr(payload, "provider"));
                PushFullStudioState();
                break;
            case "brain_load":
                LoadBrainOverviewAsync(GetBool(payload, "refresh", false));
                break;
            case "brain_demo_plan":
                _ = SwitchDemoPlanAsync(payload);
                break;
            case "brain_load_advisor_rules":
                _ = LoadAdvisorRulesAsync();
                break;
            case "brain_save_advisor_rules":
                _ = SaveAdvisorRulesAsync(payload);
                break;
            case "brain_save_rules":
                _ = SaveBrainRulesAsync(payload);
                break;
            case "brain_classify":
                ClassifyBrainAsync(payload);
                break;
            case "brain_dismiss_classify":
                // The classification result is cleared under the same lock used for the other
                // brain fields before the patch is sent.
                lock (_brainLock) { _brainClassifyJson = null; }
                PushBrainPatch();
                break;
            case "brain_query":
                QueryBrainAsync(payload);
                break;
            case "brains_load":
                LoadWhiteLabelBrainsAsync();
                break;
            case "brains_create":
                CreateWhiteLabelBrainAsync(payload);
                break;
            case "brains_update":
                UpdateWhiteLabelBrainAsync(payload);
                break;
            case "brains_delete":
                DeleteWhiteLabelBrainAsync(payload);
                break;
            case "brains_add_client":
                CreateBrainClientAsync(payload);
                break;
            case "brains_mint_key":
                MintBrainClientKeyAsync(payload);
                break;
            case "brains_test_query":
                TestWhiteLabelBrainQueryAsync(payload);
                break;
            case "brains_revoke_client":
                RevokeBrainClientAsync(payload);
                break;
            case "brains_dismiss_key":
                // Resets every field describing the last created brain, client and access key
                // together, so the next patch carries none of them.
                lock (_brainLock)
                {
                    _brainCreatedBrainName = "";
                    _brainCreatedClientName = "";
                    _brainCreatedAccessKey = "";
                    _brainCreatedMcpUrl = "";
                    _brainCreatedAllowWrite = false;
                    _brainCreatedCustomDomains = new List<string>();
                    _brainCreatedSetupKit = "";
                }
                PushBrainPatch();
                break;
            case "reveal_in_explorer":
                RevealInExplorer(GetStr(payload, "vault_path"));
                break;
            default:
                // Each TryDispatch call returns true when it handled the command, which stops the
                // chain.
                if (!TryDispatchMediaCommand(cmd, payload)
                    && !TryDispatchBrainCommand(cmd, payload)
                    && !TryDispatchAccountSettingsCommand(cmd, payload)
                    && !TryDispatchWorkspaceCommand(cmd, payload))
                {
                    DispatchParityCommand(cmd, payload);
                }
                break;
        }
    }

    private void PickFoldersAndStage()
    {
        // The dialog is modal to the studio window and disposed when the method returns.
        using var dlg = new FolderBrowserDialog
        {
            Description = "Choose folder to move to SolviDor",
            UseDescriptionForTitle = true,
        };
        if (dlg.ShowDialog(_window) != DialogResult.OK || string.IsNullOrWhiteSpace(dlg.SelectedPath))
        {
            return;
        }

        // A picked folder is staged as a move, not a copy, into the "Archive" destination.
        StagePathsAndOpenModal(new[] { dlg.SelectedPath }, "Archive", false);
    }

    private void PickFilesAndStage()
    {
        using var dlg = new OpenFileDialog
        {
            Title = "Choose files to move to SolviDor",
            Multiselect = true,
        };
        // A cancelled dialog or an empty selection stages nothing.
        if (dlg.ShowDialog(_window) != DialogResult.OK || dlg.FileNames == null || dlg.FileNames.Length == 0)
        {
            return;
        }

        StagePathsAndOpenModal(dlg.FileNames, "Archive", false);
    }

    private void PickBackupFolder()
    {
        using var dlg = new FolderBrowserDialog
        {
            Description = "Choose local folder to back up (copy-only)",
            UseDescriptionForTitle = true,
        };
        if (dlg.ShowDialog(_window) != DialogResult.OK || string.IsNullOrWhiteSpace(dlg.SelectedPath))
        {
            return;
        }

        // Only reports the chosen path to the UI; no backup profile is created until a later
        // save_backup command.
        PushStudioPatch(w => w.WriteString("picked_backup_folder", dlg.SelectedPath));
    }

    private void StageFromPayload(JsonElement payload)
    {
        var paths = GetStrArray(payload, "source_paths");
        // An empty or missing source_paths array stages nothing and opens no modal.
        if (paths.Count == 0)
        {
            return;
        }

        // Destination defaults to "Archive" and the operation defaults to a move.
        var dest = GetStr(payload, "destination_vault_path") ?? "Archive";
        var isCopy = GetBool(payload, "is_copy", false);
        StagePathsAndOpenModal(paths, dest, isCopy);
    }

    private void StagePathsAndOpenModal(IReadOnlyList<string> paths, string dest, bool isCopy)
    {
        // Staging runs on the thread pool with no preserve_from value, and the modal is opened
        // only after it completes.
        _ = Task.Run(() =>
        {
            var staged = _moveEngine!.Stage(paths, dest, null, isCopy);
            // The three modal fields are set together under _parityLock; StartTransferFromPayload
            // clears the same three under the same lock.
            lock (_parityLock)
            {
                _openStagedPaths = staged.SourcePaths?.ToList() ?? new List<string>();
                _stageModalOpen = true;
                _pendingStageModal = staged;
            }

            NotifyFlyoutTransferState();
            // One patch opens the stage modal, carries the staged request and includes the parity
            // state.
            PushStudioPatch(w =>
            {
                w.WriteBoolean("open_stage", true);
                w.WritePropertyName("staged");
                WriteStaged(w, staged);
                WriteParityState(w);
            });
        });
    }

    private void StartTransferFromPayload(JsonElement payload)
    {
        var paths = GetStrArray(payload, "source_paths");
        if (paths.Count == 0)
        {
            return;
        }

        // Starting a transfer closes any open stage modal and drops the pending staged request
        // before the job begins.
        lock (_parityLock)
        {
            _stageModalOpen = false;
            _openStagedPaths.Clear();
            _pendingStageModal = null;
        }

        lock (_aiLock) { _lastStaged = null; }
        NotifyFlyoutTransferState();
        var dest = GetStr(payload, "destination_vault_path") ?? "";
        var keep = GetBool(payload, "keep_single_folder_wrapper", true);
        // With a single folder source and keep_single_folder_wrapper on, which it is by default,
        // the folder name is appended to the destination. Source "C:\Photos\Trip" with destination
        // "Archive" gives "Archive/Trip", and an empty destination gives "Trip". A destination
        // already ending in "Trip" (case-insensitive suffix match) is left as it is.
        if (paths.Count == 1 && Directory.Exists(paths[0]) && keep)
        {
            // Trailing separators are trimmed first so that "C:\Photos\Trip\" yields "Trip" rather
            // than an empty name.
            var name = Path.GetFileName(paths[0].TrimEnd('\\', '/'));
            if (!string.IsNullOrEmpty(name) && !dest.TrimEnd('/', '\\').EndsWith(name, StringComparison.OrdinalIgnoreCase))
            {
                dest = string.IsNullOrWhiteSpace(dest) ? name : $"{dest.TrimEnd('/', '\\')}/{name}";
            }
        }

        var preserve = GetStr(payload, "preserve_from");
        // A blank preserve_from becomes null, so it is passed to Stage the same way as an absent
        // one.
        if (string.IsNullOrWhiteSpace(preserve))
        {
            preserve = null;
        }

        var isCopy = GetBool(payload, "is_copy", false);
        // Shortcuts default to on; a detonation period of 0 days, the default, schedules nothing,
        // and the mode defaults to "trash".
        var shortcut = GetBool(payload, "leave_shortcut", true);
        var detonationDays = GetInt(payload, "post_copy_detonation_days", 0);
        var detonationMode = GetStr(payload, "post_copy_detonation_mode") ?? "trash";

        _ = Task.Run(async () =>
        {
            // The request is staged again here, this time with preserve_from and the shortcut
            // flag, which the modal staging path does not pass.
            var req = _moveEngine!.Stage(paths, dest, preserve, isCopy, shortcut);
            await _moveEngine.ExecuteAsync(req, externalCt: _stop.Token).ConfigureAwait(false);
            // Only copies with a positive period are armed, and days are converted to hours: 7
            // days becomes 168.
            if (isCopy && detonationDays > 0)
            {
                ArmPostCopyDetonations(req, detonationDays * 24, detonationMode);
            }

            // The vault is reloaded before state is pushed, so the dashboard includes the
            // transferred files.
            await EnsureVaultLoadedAsync(force: true).ConfigureAwait(false);
            NotifyFlyoutTransferState();
            PushFullStudioState();
        });
    }

    private void ResumeUnfinished(string? jobId)
    {
        // A null job id or an id with no matching unfinished record does nothing.
        var rec = _moveEngine!.LoadUnfinished()
            .FirstOrDefault(x => x.Id == jobId);
        if (rec == null)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            var req = _moveEngine.Stage(
                rec.SourcePaths,
                rec.DestSubfolder,
                rec.PreserveFrom,
                rec.IsCopy,
                rec.LeaveShortcut);
            // Reusing the recorded id keeps the resumed run tied to the same job record rather
            // than a fresh one.
            req.Id = rec.Id;
            // Completed files are matched case-insensitively so already finished files are
            // skipped; with no recorded completions, null is passed and nothing is skipped.
            HashSet<string>? skip = rec.CompletedFiles != null
                ? new HashSet<string>(rec.CompletedFiles, StringComparer.OrdinalIgnoreCase)
                : null;
            await _moveEngine.ExecuteAsync(req, skip, _stop.Token).ConfigureAwait(false);
            await EnsureVaultLoadedAsync(force: true).ConfigureAwait(false);
            NotifyFlyoutTransferState();
            PushFullStudioState();
        });
    }

    /// <summary>
    /// Returns cached analytics unless forced or nothing has loaded yet. Otherwise it pages through
    /// the vault listing, at most 40 pages, stopping at a failed call, a null page or an empty
    /// cursor.
    /// </summary>
    private async Task EnsureVaultLoadedAsync(bool force)
    {
        if (_vaultLoaded && !force)
        {
            PushDashboardAnalytics();
            return;
        }

        var collected = new List<VaultEntry>();
        string? cursor = null;
        for (var page = 0; page < 40; page++)
        {
            var res = await _context!.Engine.VaultApi.ListPageAsync(cursor, _stop.Token).ConfigureAwait(false);
            if (!res.IsOk || res.Value == null)
            {
                // A failed page ends paging but keeps the entries already collected; those still
                // replace the cache below.
                break;
            }

            if (res.Value.Entries != null)
            {
                collected.AddRange(res.Value.Entries);
            }

            cursor = res.Value.NextCursor;
            if (string.IsNullOrEmpty(cursor))
            {
                break;
            }
        }

        lock (_vaultCacheLock)
        {
            _vaultEntries = collected;
            // The loaded flag is set only when at least one entry arrived, so an empty vault or a
            // failed first page leads to another fetch on the next unforced call.
            _vaultLoaded = collected.Count > 0;
        }

        PushDashboardAnalytics();
    }

    private void PushDashboardAnalytics()
    {
        List<VaultEntry> snapshot;
        lock (_vaultCacheLock)
        {
            // The cache is copied under the lock and analytics are built outside it, so a reload
            // can swap the list without affecting this build.
            snapshot = _vaultEntries.ToList();
        }

        string? kind = _dashKind == "all" ? null : _dashKind;
        var built = VaultAnalytics.Build(snapshot, DateTime.UtcNow, kind, _dashFolder);
        PushStudioPatch(w =>
        {
            w.WritePropertyName("drives");
            // Drive information is read fresh from the platform on every dashboard push.
            WriteDrives(w, _platform!.GetDrives());
            w.WritePropertyName("analytics");
            WriteAnalytics(w, built);
        });
    }

    private async Task RunVaultSearchAsync(string? query, string? scope)
    {
        // The local index is always searched; the remote search runs only for a non-empty trimmed
        // query.
        var q = (query ?? "").Trim();
        List<VaultEntry> snapshot;
        lock (_vaultCacheLock)
        {
            snapshot = _vaultEntries.ToList();
        }

        var local = VaultAnalytics.SearchLocalIndex(snapshot, q, scope);
        if (!string.IsNullOrEmpty(q))
        {
            var api = await _context!.Engine.StudioApi.SearchAsync(q, scope, _stop.Token).ConfigureAwait(false);
            // The remote results win only when their total count, folders included, exceeds the
            // local file count. Folders are then dropped: 3 local files against 5 remote entries
            // with 1 folder gives 4 files.
            if (api.IsOk && api.Value != null && api.Value.Count > local.Files.Count)
            {
                local.Files = api.Value.Where(x => !x.IsFolder).ToList();
            }
        }

        PushStudioPatch(w =>
        {
            w.WritePropertyName("search");
            WriteSearch(w, local);
            WriteSearchShadowMatches(w, q);
        });
    }

    private async Task RunAdvisorScanAsync()
    {
        // The scanning flag makes a second request during a scan return immediately.
        if (_advisorScanning)
        {
            return;
        }

        _advisorScanning = true;
        PushStudioPatch(w => w.WriteBoolean("advisorScanning", true));
        try
        {
            // The scan runs on the thread pool with the current UTC time.
            var report = await Task.Run(() => _advisor!.Scan(DateTime.UtcNow)).ConfigureAwait(false);
            _lastAdvisor = report;
        }
        finally
        {
            // The finally block always clears the flag and pushes a report; if the scan threw, the
            // previous report is sent again.
            _advisorScanning = false;
            PushStudioPatch(w =>
            {
                w.WriteBoolean("advisorScanning", false);
                w.WritePropertyName("advisor");
                WriteAdvisor(w, _lastAdvisor);
            });
        }
    }

    private async Task RunDuplicateScanAsync()
    {
        if (_dupScanning)
        {
            return;
        }

        _dupScanning = true;
        // Progress starts at 5 percent so the UI shows activity before hashing reports in.
        _dupPct = 5;
        PushStudioPatch(w =>
        {
            w.WriteBoolean("dupScanning", true);
            w.WriteNumber("dupProgressPct", _dupPct);
        });
        try
        {
            var res = await _duplicates!.RunFullScanAsync(null, prog =>
            {
                // Progress is hashed over total files to hash, rounded and clamped to 5 through
                // 98. 30 of 200 gives 15, 1 of 200 rounds to 0 and is raised to 5, and 100 is
                // never shown while running. An unknown total of 0 shows 50.
                _dupPct = prog.ToHash > 0
                    ? Math.Min(98, Math.Max(5, (int)Math.Round(prog.Hashed * 100d / prog.ToHash)))
                    : 50;
                PushStudioPatch(w => w.WriteNumber("dupProgressPct", _dupPct));
            }, _stop.Token).ConfigureAwait(false);
            if (res.IsOk && res.Value != null)
            {
                // A failed or empty scan keeps the previous duplicate result.
                _lastDuplicates = res.Value;
            }
        }
        finally
        {
            _dupScanning = false;
            PushStudioPatch(w =>
            {
                w.WriteBoolean("dupScanning", false);
                w.WritePropertyName("duplicates");
                WriteDuplicates(w, _lastDuplicates);
            });
        }
    }

    private async Task RunDuplicateRemoveAsync(JsonElement payload)
    {
        // With no earlier scan result there is nothing to remove, and no patch is sent.
        if (_lastDuplicates?.Groups == null)
        {
            return;
        }

        var deleteMode = GetStr(payload, "delete_mode") ?? "trash";
        var confirm = GetStr(payload, "confirm_word");
        var keeps = new Dictionary<string, string>(StringComparer.Ordinal);
        // keep_by_group maps each group key to the kept entry; it is read only when both the
        // payload and the property are JSON objects.
        if (payload.ValueKind == JsonValueKind.Object
            && payload.TryGetProperty("keep_by_group", out var kb)
            && kb.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in kb.EnumerateObject())
            {
                keeps[prop.Name] = prop.Value.GetString() ?? "";
            }
        }

        // Groups the user kept are excluded from the removal choices together with the per-group
        // picks above.
        var choices = WorkspaceParityLogic.BuildChoicesExcludingKeptGroups(_lastDuplicates.Groups, keeps, KeptDuplicateGroups());
        var rm = await _duplicates!.RemoveSelectedAsync(
            _lastDuplicates.ScanId,
            choices,
            deleteMode,
            confirm,
            _stop.Token).ConfigureAwait(false);
        if (rm.IsOk)
        {
            // After a successful removal the last stored scan is reloaded and the vault listing
            // forced to refresh. The duplicates patch below is sent whether or not removal
            // succeeded.
            var rescan = await _duplicates.LoadLastScanAsync(_stop.Token).ConfigureAwait(false);
            if (rescan.IsOk)
            {
                _lastDuplicates = rescan.Value;
            }

            await EnsureVaultLoadedAsync(force: true).ConfigureAwait(false);
        }

        PushStudioPatch(w =>
        {
            w.WritePropertyName("duplicates");
            WriteDuplicates(w, _lastDuplicates);
        });
    }

    private async Task RefreshNodesAndDuplicatesQuietAsync()
    {
        // Nodes are fetched on every call. The duplicate scan, brain overview and cloud data are
        // fetched only while their cached value is still null, so a failed fetch is retried on the
        // next call.
        var nodesRes = await _context!.Engine.StudioApi.ListNodesAsync(_stop.Token).ConfigureAwait(false);
        if (nodesRes.IsOk && nodesRes.Value != null)
        {
            _nodes = nodesRes.Value;
        }

        if (_lastDuplicates == null)
        {
            var dup = await _duplicates!.LoadLastScanAsync(_stop.Token).ConfigureAwait(false);
            if (dup.IsOk && dup.Value != null)
            {
                _lastDuplicates = dup.Value;
            }
        }

        if (_brainOverviewJson == null)
        {
            var brainRes = await _context.Engine.StudioApi.SendStudioJsonAsync("GET", "v1/brain/overview", null, _stop.Token).ConfigureAwait(false);
            if (brainRes.IsOk && !string.IsNullOrWhiteSpace(brainRes.Value))
            {
                lock (_brainLock)
                {
                    _brainOverviewJson = brainRes.Value;
                }
            }
        }

        if (_cloudProvidersJson == null)
        {
            // Providers and connections are fetched together, but only when providers are missing.
            // Each is stored under _parityLock only if its response succeeded and is not blank.
            var provRes = await _context.Engine.StudioApi.SendStudioJsonAsync("GET", "v1/clouds/providers", null, _stop.Token).ConfigureAwait(false);
            var connRes = await _context.Engine.StudioApi.SendStudioJsonAsync("GET", "v1/clouds/connections", null, _stop.Token).ConfigureAwait(false);
            lock (_parityLock)
            {
                if (provRes.IsOk && !string.IsNullOrWhiteSpace(provRes.Value))
                {
                    _cloudProvidersJson = provRes.Value;
                }

                if (connRes.IsOk && !string.IsNullOrWhiteSpace(connRes.Value))
                {
                    _cloudConnectionsJson = connRes.Value;
                }
            }
        }

        // The full state is pushed whether or not any fetch succeeded.
        PushFullStudioState();
    }

    private async Task PairNodeAsync(JsonElement payload)
    {
        // The pairing phrase falls back to the endpoint value and then to "Node", and is trimmed.
        var phrase = (GetStr(payload, "phrase") ?? GetStr(payload, "endpoint") ?? "Node").Trim();
        // The pairing result is not inspected; the refresh that follows picks up whatever nodes
        // the server now lists.
        await _context!.Engine.StudioApi.CreatePairingCodeAsync(phrase, _stop.Token).ConfigureAwait(false);
        await RefreshNodesAndDuplicatesQuietAsync().ConfigureAwait(false);
    }

    private void RevealInExplorer(string? vaultPath)
    {
        // Test identities and blank paths open nothing.
        if (_context!.Identity.IsTest || string.IsNullOrWhiteSpace(vaultPath))
        {
            return;
        }

        try
        {
            var root = _platform!.SyncRootPath;
            // Vault paths use forward slashes and are mapped under the sync root: "Docs/a.txt"
            // becomes root\Docs\a.txt.
            var local = Path.Combine(root, vaultPath.Replace('/', Path.DirectorySeparatorChar));
            var psi = new ProcessStartInfo("explorer.exe")
            {
                UseShellExecute = false,
            };
            // An existing file or folder is selected in Explorer; otherwise Explorer opens the
            // sync root.
            if (File.Exists(local) || Directory.Exists(local))
            {
                psi.ArgumentList.Add($"/select,{local}");
            }
            else
            {
                psi.ArgumentList.Add(root);
            }

            // The process handle is disposed at once without waiting for Explorer, and any failure
            // to launch is ignored.
            using (Process.Start(psi))
            {
            }
        }
        catch (Exception)
        {
        }
    }
}
