/*
 * Handles workspace actions for the studio service: renaming devices, searching the cached vault
 * listing, opening, copying and moving vault items on disk, running a serial transfer queue, and
 * scanning cloud-sync folders for large files to offer as transfers. Most actions change fields
 * under _workspaceLock and then push a state patch through PushStudioPatch or PushWorkspacePatch.
 * Vault entries are read as a snapshot taken under _vaultCacheLock. The transfer queue is drained
 * by one background pump guarded by _queuePumpRunning. A cloud scan stores its report in
 * _lastCloudAdvisor, and the transfer action looks up item ids in that report, so a scan must run
 * before a transfer can find anything.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Windows.Forms;
using SolviDor.App.Host;
using SolviDor.Core.Api;
using SolviDor.Core.Studio;

namespace SolviDor.App.Studio;

internal sealed partial class StudioService : IHostService
{
    /// <summary>
    /// Queue id of the entry the pump has taken off _transferQueue and is executing, or null when
    /// the pump is idle; it is written under _workspaceLock and lets ResumeAllUnfinishedTransfers
    /// skip the running checkpoint.
    /// </summary>
    private string? _activeTransferQueueId;

    /// <summary>
    /// Treats an empty id, "this_pc" or the registered node id as this PC, whose name goes through
    /// the canonical save and a server sync; any other node gets an entry in _nodeCustomNames. A
    /// blank name acts as a reset in both branches.
    /// </summary>
    private async Task RenameDeviceAsync(string nodeId, string requestedName)
    {
        // The machine name is used only as the normalization fallback in the other-node branch.
        var fallback = _platform.MachineName;
        // A null requested name becomes empty, which is the reset signal checked below.
        var trimmed = (requestedName ?? "").Trim();
        if (string.IsNullOrWhiteSpace(nodeId) ||
            string.Equals(nodeId, "this_pc", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(nodeId, _registeredNodeId, StringComparison.OrdinalIgnoreCase))
        {
            // The returned value is the name actually stored, and both messages report it rather
            // than the raw input.
            var resolved = SaveCanonicalDeviceDisplayName(trimmed);
            lock (_rcLock)
                _nodeActionFeedback = string.IsNullOrEmpty(trimmed)
                    ? "Reset device name to " + resolved + "."
                    : "Renamed this PC to " + resolved + ".";
            lock (_workspaceLock)
                _workspaceNotice = "Device display name saved as " + resolved + ".";
            SaveWorkspacePrefs();
            SyncThisPcNameToServerAsync(resolved);
        }
        else
        {
            // The resolved name is what gets stored locally and sent to the server below.
            var resolved = WorkspaceParityLogic.NormalizeDeviceDisplayName(trimmed, fallback);
            lock (_workspaceLock)
            {
                // A blank name removes the override instead of storing one, so the node falls back
                // to its default name.
                if (string.IsNullOrWhiteSpace(trimmed))
                    _nodeCustomNames.Remove(nodeId);
                else
                    _nodeCustomNames[nodeId] = resolved;
                _workspaceNotice = "Device display name saved as " + resolved + ".";
            }
            SaveWorkspacePrefs();
            // Remote rename is attempted only outside test identities and for a non-blank name;
            // failures are swallowed, so the local name stays saved even if the server call fails.
            if (!_context.Identity.IsTest && !string.IsNullOrWhiteSpace(nodeId) && !string.IsNullOrWhiteSpace(trimmed))
            {
                try
                {
                    // Sends a body of the form {"name": resolved}; the node id is escaped so that
                    // an id containing '/' stays a single path segment.
                    var body = BuildJsonBody(w => w.WriteString("name", resolved));
                    await _context.Engine.StudioApi.SendStudioJsonAsync("PATCH", "v1/nodes/" + Uri.EscapeDataString(nodeId), body, _stop.Token).ConfigureAwait(false);
                }
                catch (Exception) { }
            }
        }

        // Pushed in both branches and after a swallowed server failure, with machineName re-read
        // from the canonical store.
        PushStudioPatch(w =>
        {
            w.WriteString("machineName", GetCanonicalDeviceDisplayName());
            WriteWorkspaceState(w);
            WriteParityState(w);
        });
    }

    /// <summary>
    /// Records the query, scope and options as the last search, so RefreshSearchIndexAsync can run
    /// the same search again later.
    /// </summary>
    private async Task RunWorkspaceSearchAsync(JsonElement payload)
    {
        var query = (GetStr(payload, "query") ?? "").Trim();
        var scope = (GetStr(payload, "scope_folder") ?? "").Trim();
        var opts = new SearchFilterOptions
        {
            Kind = GetStr(payload, "kind") ?? "all",
            Extension = GetStr(payload, "extension") ?? "",
            SizeBucket = GetStr(payload, "size_filter") ?? "any",
            DateBucket = GetStr(payload, "date_filter") ?? "any",
            SortBy = GetStr(payload, "sort_by") ?? "relevance",
            NameOnly = GetBool(payload, "name_only", false)
        };
        // Clamps the requested limit to 40..400, for example 10 becomes 40, 1000 becomes 400, and
        // a missing value gives 80.
        var limit = Math.Max(40, Math.Min(400, GetInt(payload, "limit", 80)));

        lock (_workspaceLock)
        {
            _lastSearchQuery = query;
            _lastSearchScope = scope;
            _lastSearchOptions = opts;
        }

        List<VaultEntry> snapshot;
        // The copy lets filtering run without holding the vault cache lock.
        lock (_vaultCacheLock) snapshot = _vaultEntries.ToList();

        var res = WorkspaceParityLogic.FilterAndSortSearchEntries(
            snapshot, query, scope, opts, DateTime.UtcNow, limit, 40);

        // Queries the server only when the query is non-empty and the local cache holds no entries
        // at all; a cache with entries but no matches never triggers this call.
        if (!string.IsNullOrEmpty(query) && res.Files.Count == 0 && snapshot.Count == 0)
        {
            var api = await _context.Engine.StudioApi.SearchAsync(query, scope, _stop.Token).ConfigureAwait(false);
            // On a failed call or an empty answer, the empty local result is kept.
            if (api.IsOk && api.Value is { Count: > 0 })
            {
                // Server matches are mapped to VaultEntry and filtered again, so they obey the
                // same options and limit as local results.
                var mapped = api.Value.Select(m => new VaultEntry
                {
                    Path = m.Path,
                    IsFolder = m.IsFolder,
                    Size = m.Size,
                    ModifiedUtc = m.ModifiedUtc
                }).ToList();
                res = WorkspaceParityLogic.FilterAndSortSearchEntries(mapped, query, scope, opts, DateTime.UtcNow, limit, 40);
            }
        }

        // Stored so that later patches and the refresh path can rewrite the same result.
        lock (_workspaceLock)
            _lastWorkspaceSearch = res;

        PushStudioPatch(w =>
        {
            w.WritePropertyName("search");
            WriteWorkspaceSearchAsLegacy(w, res);
            WriteSearchShadowMatches(w, query);
            WriteWorkspaceState(w);
        });
    }

    /// <summary>
    /// A second call while indexing is underway returns at once and does nothing; the flag is
    /// pushed first so the UI can show indexing.
    /// </summary>
    private async Task RefreshSearchIndexAsync()
    {
        lock (_workspaceLock)
        {
            if (_searchIndexing) return;
            _searchIndexing = true;
        }
        PushWorkspacePatch();
        try
        {
            await EnsureVaultLoadedAsync(force: true).ConfigureAwait(false);
            if (!_context.Identity.IsTest && _connectedSources != null)
            {
                // Failures while rebuilding the shadow index are ignored, so the vault reload
                // still counts as a refresh.
                try { _connectedSources.RebuildShadowIndex(_platform.GetDrives()); } catch (Exception) { }
            }

            string q;
            string sc;
            SearchFilterOptions opts;
            lock (_workspaceLock)
            {
                // Repeats the last search with a fixed limit of 80, not the limit used by that
                // search.
                q = _lastSearchQuery;
                sc = _lastSearchScope;
                // Before any search has run the options are null, and defaults are used instead.
                opts = _lastSearchOptions ?? new SearchFilterOptions();
            }

            List<VaultEntry> snapshot;
            lock (_vaultCacheLock) snapshot = _vaultEntries.ToList();

            var res = WorkspaceParityLogic.FilterAndSortSearchEntries(
                snapshot, q, sc, opts, DateTime.UtcNow, 80, 40);

            lock (_workspaceLock)
            {
                _lastWorkspaceSearch = res;
                // The count in the notice is the size of the whole snapshot, not the number of
                // matches.
                _workspaceNotice = "File list updated (" + snapshot.Count.ToString() + " indexed items).";
            }
        }
        finally
        {
            // The flag is cleared even when the reload throws; the exception still propagates
            // after this patch.
            lock (_workspaceLock) _searchIndexing = false;
            PushStudioPatch(w =>
            {
                if (_lastWorkspaceSearch != null)
                {
                    w.WritePropertyName("search");
                    WriteWorkspaceSearchAsLegacy(w, _lastWorkspaceSearch);
                }
                WriteWorkspaceState(w);
            });
        }
    }

    /// <summary>
    /// Maps a vault path to disk. It first tries the drive folder inside the sync root and uses
    /// that path only if it exists; otherwise it returns the path directly under the sync root
    /// whether or not it exists. For example, "Docs/a.txt" with root C:\S and drive folder D tries
    /// C:\S\D\Docs\a.txt and then C:\S\Docs\a.txt. The result is null for an empty path, a path
    /// containing "..", or a result that does not start with the root.
    /// </summary>
    private string? ResolveSafeLocalVaultPath(string vaultPath)
    {
        var norm = WorkspaceParityLogic.NormalizeVaultPrefix(vaultPath);
        if (norm.Length == 0 || norm.Contains("..", StringComparison.Ordinal)) return null;
        var rel = norm.Replace('/', System.IO.Path.DirectorySeparatorChar);

        var vaultBase = System.IO.Path.GetFullPath(_platform.SyncRootPath);
        var tryArchive = System.IO.Path.GetFullPath(System.IO.Path.Combine(vaultBase, _context.Identity.DriveFolderName, rel));
        if (tryArchive.StartsWith(vaultBase, StringComparison.OrdinalIgnoreCase) &&
            (System.IO.File.Exists(tryArchive) || System.IO.Directory.Exists(tryArchive)))
        {
            return tryArchive;
        }

        // This fallback is returned even when nothing exists there, so callers check existence
        // themselves.
        var tryFull = System.IO.Path.GetFullPath(System.IO.Path.Combine(vaultBase, rel));
        if (!tryFull.StartsWith(vaultBase, StringComparison.OrdinalIgnoreCase))
            return null;
        return tryFull;
    }

    /// <summary>
    /// Does nothing for test identities or blank paths, and swallows every exception.
    /// </summary>
    private void OpenVaultItemInShell(string vaultPath, bool isFolder)
    {
        if (_context.Identity.IsTest || string.IsNullOrWhiteSpace(vaultPath)) return;
        try
        {
            var local = ResolveSafeLocalVaultPath(vaultPath);
            if (string.IsNullOrEmpty(local)) return;

            // With isFolder set, explorer opens even when the folder does not exist on disk.
            if (isFolder || System.IO.Directory.Exists(local))
            {
                using var p = Process.Start(new ProcessStartInfo("explorer.exe", local) { UseShellExecute = false });
                return;
            }
            if (System.IO.File.Exists(local))
            {
                // Shell execute opens the file with its default associated application; the using
                // only releases the process handle and does not wait.
                using var p = Process.Start(new ProcessStartInfo(local) { UseShellExecute = true });
                return;
            }
            // Reached only when the resolved path is neither a folder nor a file; it passes the
            // original vault path on.
            RevealInExplorer(vaultPath);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Chooses text in this order: an explicit local path, then a resolved local path, then a
    /// display path.
    /// </summary>
    private void CopyVaultOrLocalPath(string vaultPath, string? localPath)
    {
        var text = !string.IsNullOrWhiteSpace(localPath) ? localPath! : "";
        if (string.IsNullOrEmpty(text) && !string.IsNullOrWhiteSpace(vaultPath))
        {
            var local = ResolveSafeLocalVaultPath(vaultPath);
            // When no local path resolves, shows a display path under "SolviDor\" with
            // backslashes; it is not a real file system path.
            text = !string.IsNullOrEmpty(local) ? local : "SolviDor\\" + vaultPath.Replace('/', '\\');
        }
        if (string.IsNullOrEmpty(text)) return;

        if (!_context.Identity.IsTest)
        {
            try
            {
                // The WinForms clipboard needs an STA thread, so a dedicated thread with that
                // apartment state does the write.
                var t = new System.Threading.Thread(() =>
                {
                    try { System.Windows.Forms.Clipboard.SetText(text); }
                    catch (Exception) { }
                });
                t.SetApartmentState(System.Threading.ApartmentState.STA);
                t.Start();
                // Waits at most one second; the notice below is shown even if the write fails,
                // times out, or is skipped for a test identity.
                t.Join(1000);
            }
            catch (Exception) { }
        }
        SetWorkspaceNotice("Copied path to clipboard.");
    }

    /// <summary>
    /// Resolves both ends to disk, copies or moves a file or folder, then reloads the vault and
    /// reports the outcome through the workspace notice.
    /// </summary>
    private async Task CopyOrMoveVaultItemAsync(string sourceVaultPath, string destinationFolder, bool isCopy)
    {
        var srcNorm = WorkspaceParityLogic.NormalizeVaultPrefix(sourceVaultPath);
        var newFull = WorkspaceParityLogic.BuildVaultCopyMoveDestination(srcNorm, destinationFolder);
        // Either path normalizing to empty ends the call silently, with no notice.
        if (string.IsNullOrEmpty(srcNorm) || string.IsNullOrEmpty(newFull))
            return;
        // The comparison ignores case, so "Docs/A.txt" and "docs/a.txt" count as the same place.
        if (string.Equals(srcNorm, newFull, StringComparison.OrdinalIgnoreCase))
        {
            SetWorkspaceNotice("Item is already in that folder.");
            return;
        }

        // Test identities get the success message only; the disk is not touched.
        if (_context.Identity.IsTest)
        {
            SetWorkspaceNotice((isCopy ? "Copied " : "Moved ") + WorkspaceParityLogic.LeafName(srcNorm) +
                               " to SolviDor\\" + newFull.Replace('/', '\\') + ".");
            return;
        }

        try
        {
            var localSrc = ResolveSafeLocalVaultPath(srcNorm);
            var localDest = ResolveSafeLocalVaultPath(newFull);
            // A source under the drive folder keeps its destination under the drive folder too.
            var archiveBase = System.IO.Path.GetFullPath(System.IO.Path.Combine(_platform.SyncRootPath, _context.Identity.DriveFolderName));
            if (!string.IsNullOrEmpty(localSrc) && !string.IsNullOrEmpty(localDest) &&
                localSrc.StartsWith(archiveBase + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
                !localDest.StartsWith(archiveBase + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                // Example: source C:\S\D\Docs\a.txt with destination "Other/a.txt" first resolves
                // to C:\S\Other\a.txt, because nothing exists yet under D; this rebuilds it as
                // C:\S\D\Other\a.txt.
                var archiveDest = System.IO.Path.GetFullPath(System.IO.Path.Combine(archiveBase,
                    WorkspaceParityLogic.NormalizeVaultPrefix(newFull).Replace('/', System.IO.Path.DirectorySeparatorChar)));
                // The redirect applies only if the rebuilt path still lies inside the drive
                // folder.
                if (archiveDest.StartsWith(archiveBase + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    localDest = archiveDest;
            }
            if (!string.IsNullOrEmpty(localSrc) && !string.IsNullOrEmpty(localDest))
            {
                var parentDir = System.IO.Path.GetDirectoryName(localDest);
                // Creates any missing parent folders before the copy or move.
                if (!string.IsNullOrEmpty(parentDir)) System.IO.Directory.CreateDirectory(parentDir);

                if (System.IO.File.Exists(localSrc))
                {
                    // A copy overwrites an existing file; File.Move and Directory.Move throw when
                    // the destination exists, which ends in the catch below with a failure notice.
                    if (isCopy) System.IO.File.Copy(localSrc, localDest, true);
                    else System.IO.File.Move(localSrc, localDest);
                }
                else if (System.IO.Directory.Exists(localSrc) && !isCopy)
                {
                    System.IO.Directory.Move(localSrc, localDest);
                }
                else if (System.IO.Directory.Exists(localSrc) && isCopy)
                {
                    CopyDirectoryTree(localSrc, localDest);
                }
            }

            // A forced reload makes the cached vault listing reflect the change on disk.
            await EnsureVaultLoadedAsync(force: true).ConfigureAwait(false);
            SetWorkspaceNotice((isCopy ? "Copied " : "Moved ") + WorkspaceParityLogic.LeafName(srcNorm) +
                               " to " + (string.IsNullOrWhiteSpace(destinationFolder) ? "SolviDor top level" : destinationFolder) + ".");
        }
        catch (Exception ex)
        {
            // The notice reports only the exception type name, for example "IOException".
            SetWorkspaceNotice("Could not " + (isCopy ? "copy" : "move") + " item (" + ex.GetType().Name + ").");
        }
    }

    /// <summary>
    /// Both listings are taken before anything is created, so folders made under the destination
    /// are never walked, even when it lies inside the source. Empty folders are recreated and
    /// existing files are overwritten.
    /// </summary>
    private static void CopyDirectoryTree(string sourceDir, string destDir)
    {
        var dirs = System.IO.Directory.GetDirectories(sourceDir, "*", System.IO.SearchOption.AllDirectories);
        var files = System.IO.Directory.GetFiles(sourceDir, "*", System.IO.SearchOption.AllDirectories);
        System.IO.Directory.CreateDirectory(destDir);
        foreach (var dir in dirs)
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(destDir, System.IO.Path.GetRelativePath(sourceDir, dir)));
        foreach (var file in files)
            System.IO.File.Copy(file, System.IO.Path.Combine(destDir, System.IO.Path.GetRelativePath(sourceDir, file)), true);
    }

    /// <summary>
    /// Turns checkpoints left by the move engine into queue entries, then pushes the queue and
    /// starts the pump.
    /// </summary>
    private void ResumeAllUnfinishedTransfers()
    {
        var pending = _moveEngine.LoadUnfinished();
        if (pending == null || pending.Count == 0) return;
        lock (_workspaceLock)
        {
            foreach (var cp in pending)
            {
                // Skips checkpoints that are already queued or running, so calling this twice does
                // not duplicate a transfer.
                if (cp == null || _transferQueue.Any(q => string.Equals(q.QueueId, cp.Id, StringComparison.Ordinal))) continue;
                // Also skips the checkpoint that the pump is running right now.
                if (cp.Id != null && string.Equals(_activeTransferQueueId, cp.Id, StringComparison.Ordinal)) continue;
                _transferQueue.Add(new QueuedTransferEntry
                {
                    QueueId = cp.Id ?? ("q_" + Guid.NewGuid().ToString("N").Substring(0, 10)),
                    Name = string.IsNullOrWhiteSpace(cp.DestSubfolder) ? "Unfinished transfer" : cp.DestSubfolder,
                    DestinationVaultPath = cp.DestSubfolder ?? "",
                    SourcePaths = cp.SourcePaths ?? new List<string>(),
                    PreserveFrom = cp.PreserveFrom ?? "",
                    IsCopy = cp.IsCopy,
                    LeaveShortcut = cp.LeaveShortcut,
                    TotalFiles = cp.TotalFiles,
                    TotalBytes = cp.TotalBytes,
                    EnqueuedUtc = DateTime.UtcNow.ToString("o")
                });
            }
        }
        PushWorkspacePatch();
        EnsureQueuePumpRunning();
    }

    /// <summary>
    /// Affects only entries still waiting, since the pump has already taken the active entry off
    /// the list; the notice is set whether or not the id was found.
    /// </summary>
    private void RemoveQueuedTransfer(string queueId)
    {
        if (string.IsNullOrWhiteSpace(queueId)) return;
        lock (_workspaceLock)
        {
            _transferQueue = WorkspaceParityLogic.RemoveQueuedItem(_transferQueue, queueId);
            _workspaceNotice = "Removed item from transfer queue.";
        }
        PushWorkspacePatch();
    }

    /// <summary>
    /// Clearing the queue before cancelling means that the pump's next dequeue finds nothing and
    /// the pump stops, instead of starting the next entry.
    /// </summary>
    private void CancelActiveAndClearQueue()
    {
        lock (_workspaceLock) _transferQueue.Clear();
        _moveEngine.CancelCurrentJob();
        PushWorkspacePatch();
    }

    /// <summary>
    /// Starts at most one pump; a call made while a pump is running returns, and that pump picks up
    /// entries added earlier.
    /// </summary>
    private void EnsureQueuePumpRunning()
    {
        lock (_workspaceLock)
        {
            if (_queuePumpRunning) return;
            _queuePumpRunning = true;
        }

        _ = Task.Run(async () =>
        {
            // True once the loop has cleared _queuePumpRunning itself under the lock; finally then
            // leaves the flags alone, because a new pump may already own them.
            var released = false;
            try
            {
                while (!_stop.IsCancellationRequested)
                {
                    QueuedTransferEntry? next = null;
                    lock (_workspaceLock)
                    {
                        if (_transferQueue.Count > 0)
                        {
                            next = _transferQueue[0];
                            _transferQueue.RemoveAt(0);
                        }
                        else
                        {
                            // Clearing the flag in the same lock as the empty check means a
                            // concurrent EnsureQueuePumpRunning either sees true and leaves its
                            // entries to this loop, or sees false and starts a new pump.
                            _queuePumpRunning = false;
                            released = true;
                        }
                        _activeTransferQueueId = next?.QueueId;
                    }
                    if (next == null) break;
                    PushWorkspacePatch();
                    try
                    {
                        // Finds the saved checkpoint by queue id and passes its completed files to
                        // ExecuteAsync as a case-insensitive set; with no checkpoint the set is
                        // null.
                        var cp = _moveEngine.LoadUnfinished().FirstOrDefault(x => string.Equals(x.Id, next.QueueId, StringComparison.Ordinal));
                        HashSet<string>? done = cp?.CompletedFiles != null
                            ? new HashSet<string>(cp.CompletedFiles, StringComparer.OrdinalIgnoreCase)
                            : null;
                        var staged = _moveEngine.Stage(
                            next.SourcePaths ?? Array.Empty<string>(),
                            next.DestinationVaultPath,
                            string.IsNullOrWhiteSpace(next.PreserveFrom) ? null : next.PreserveFrom,
                            next.IsCopy,
                            next.LeaveShortcut);
                        // Overwrites the staged id with the queue id, so the engine's checkpoint
                        // can be matched by a later resume.
                        staged.Id = next.QueueId;
                        await _moveEngine.ExecuteAsync(staged, done, _stop.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation ends the whole loop; any other exception drops only that
                        // entry, and the loop moves on.
                        break;
                    }
                    catch (Exception) { }
                }
                // Runs after the queue empties or after cancellation, with a forced reload and a
                // full state push.
                await EnsureVaultLoadedAsync(force: true).ConfigureAwait(false);
                PushFullStudioState();
            }
            finally
            {
                lock (_workspaceLock)
                {
                    if (!released)
                    {
                        _queuePumpRunning = false;
                        _activeTransferQueueId = null;
                    }
                }
                PushWorkspacePatch();
            }
        });
    }

    /// <summary>
    /// Updates only the keys present in the payload and keeps the rest. A payload that is not an
    /// object changes nothing but is still saved and pushed.
    /// </summary>
    private void UpdateAdvisorCloudPrefs(JsonElement payload)
    {
        lock (_workspaceLock)
        {
            if (payload.ValueKind == JsonValueKind.Object)
            {
                if (payload.TryGetProperty("use_cloud_imports", out _))
                    _advisorUseCloudImports = GetBool(payload, "use_cloud_imports", _advisorUseCloudImports);
                if (payload.TryGetProperty("keep_cloud_structure", out _))
                    _advisorKeepCloudStructure = GetBool(payload, "keep_cloud_structure", _advisorKeepCloudStructure);
                var dest = GetStr(payload, "destination_folder");
                if (dest != null) _advisorCloudDest = dest;
            }
        }
        SaveWorkspacePrefs();
        PushWorkspacePatch();
    }

    /// <summary>
    /// Uses the same in-progress guard as the index refresh; the report is replaced only after a
    /// successful scan, and on an exception the previous report stays.
    /// </summary>
    private async Task RunAdvisorCloudScanAsync()
    {
        lock (_workspaceLock)
        {
            if (_advisorCloudScanning) return;
            _advisorCloudScanning = true;
        }
        PushWorkspacePatch();
        try
        {
            // The scan walks directories synchronously, so it runs on the thread pool.
            var candidates = await Task.Run(() => ScanConnectedCloudFolders()).ConfigureAwait(false);
            var report = WorkspaceParityLogic.BuildCloudAdvisorReport(candidates);
            lock (_workspaceLock)
                _lastCloudAdvisor = report;
        }
        finally
        {
            lock (_workspaceLock) _advisorCloudScanning = false;
            PushWorkspacePatch();
        }
    }

    /// <summary>
    /// Collects files of at least 5 MiB from fixed cloud folder names under the user profile plus
    /// any sources that the connected-sources service discovers; test identities get an empty list.
    /// </summary>
    private List<CloudAdvisorCandidate> ScanConnectedCloudFolders()
    {
        var results = new List<CloudAdvisorCandidate>();
        if (_context.Identity.IsTest) return results;

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var cloudRoots = new List<(string Id, string Label, string Path)>();
        void TryRoot(string id, string label, string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !System.IO.Directory.Exists(path)) return;
            // Roots are deduplicated by path, ignoring case; the first id and label win, so the
            // fixed names take precedence over discovered sources.
            if (cloudRoots.Any(x => string.Equals(x.Path, path, StringComparison.OrdinalIgnoreCase))) return;
            cloudRoots.Add((id, label, path));
        }

        TryRoot("onedrive", "OneDrive", System.IO.Path.Combine(home, "OneDrive"));
        TryRoot("dropbox", "Dropbox", System.IO.Path.Combine(home, "Dropbox"));
        TryRoot("google_drive", "Google Drive", System.IO.Path.Combine(home, "Google Drive"));
        TryRoot("icloud", "iCloud Drive", System.IO.Path.Combine(home, "iCloudDrive"));
        if (_connectedSources != null)
        {
            foreach (var s in _connectedSources.DiscoverLocalSources(_platform.GetDrives()))
            {
                if (s == null || string.IsNullOrWhiteSpace(s.RootPath) || !System.IO.Directory.Exists(s.RootPath)) continue;
                TryRoot(s.Kind ?? s.Id ?? "cloud", s.DisplayName ?? "Connected Cloud", s.RootPath);
            }
        }

        foreach (var root in cloudRoots)
        {
            var count = 0;
            var stack = new Stack<System.IO.DirectoryInfo>();
            stack.Push(new System.IO.DirectoryInfo(root.Path));
            // The count covers every file seen in this root, large or not, and is checked only
            // between folders, so a folder is always finished. For example, 3990 files seen and
            // then a folder of 50 gives 4040, and the walk stops.
            while (stack.Count > 0 && count < 4000)
            {
                var dir = stack.Pop();
                try
                {
                    foreach (var child in dir.EnumerateDirectories())
                    {
                        // Only folders whose names start with "." are skipped; files with such
                        // names are still counted.
                        if (child.Name.StartsWith(".", StringComparison.Ordinal)) continue;
                        stack.Push(child);
                    }
                    foreach (var file in dir.EnumerateFiles())
                    {
                        count++;
                        // 5L * 1024 * 1024 is 5,242,880 bytes, so smaller files are counted but
                        // not reported.
                        if (file.Length < 5L * 1024 * 1024) continue;
                        // An Offline file reports zero local bytes; for example, a 10 MiB offline
                        // file gives LogicalBytes 10485760 and AllocatedLocalBytes 0.
                        var offline = (file.Attributes & System.IO.FileAttributes.Offline) != 0;
                        var rel = file.FullName.StartsWith(root.Path, StringComparison.OrdinalIgnoreCase)
                            ? file.FullName.Substring(root.Path.Length).TrimStart('\\', '/').Replace('\\', '/')
                            : file.Name;
                        results.Add(new CloudAdvisorCandidate
                        {
                            Id = root.Id + ":" + rel,
                            ProviderId = root.Id,
                            ProviderLabel = root.Label,
                            Name = file.Name,
                            DisplayPath = root.Label + "/" + rel,
                            FullPath = file.FullName,
                            LogicalBytes = file.Length,
                            AllocatedLocalBytes = offline ? 0 : file.Length,
                            ModifiedIso = file.LastWriteTimeUtc.ToString("o")
                        });
                    }
                }
                catch (Exception) { }
            }
        }
        return results;
    }

    /// <summary>
    /// Resolves the selected ids against the last cloud report and stages a transfer that opens the
    /// stage modal; it does not run the transfer. Copy is the default, and the other options
    /// default to the saved advisor preferences.
    /// </summary>
    private async Task TransferCloudAdvisorSelectionAsync(JsonElement payload)
    {
        var ids = GetStrArray(payload, "item_ids");
        var isCopy = GetBool(payload, "is_copy", true);
        var useImports = GetBool(payload, "use_cloud_imports", _advisorUseCloudImports);
        var keepStructure = GetBool(payload, "keep_cloud_structure", _advisorKeepCloudStructure);
        var destRaw = GetStr(payload, "destination_folder") ?? "";
        var dest = WorkspaceParityLogic.ResolveCloudDestination(destRaw, useImports);

        var localPaths = new List<string>();
        lock (_workspaceLock)
        {
            if (_lastCloudAdvisor?.Items != null)
            {
                // Ids that are not in the report are ignored without notice.
                var wanted = new HashSet<string>(ids, StringComparer.Ordinal);
                foreach (var it in _lastCloudAdvisor.Items)
                {
                    if (wanted.Contains(it.Id) && !string.IsNullOrWhiteSpace(it.FullPath))
                        localPaths.Add(it.FullPath);
                }
            }
        }
        if (localPaths.Count == 0)
        {
            SetWorkspaceNotice("Select at least one cloud item to transfer.");
            return;
        }

        string? preserveFrom = null;
        // Structure is kept only for two or more paths, taking the first element of the common
        // ancestor chain as the preserve root.
        if (keepStructure && localPaths.Count > 1)
        {
            var chain = MoveEngine.CommonAncestorChain(localPaths);
            if (chain.Count > 0) preserveFrom = chain[0];
        }

        await Task.Run(() =>
        {
            var staged = _moveEngine.Stage(localPaths, dest, preserveFrom, isCopy, false);
            // The modal flag, the staged job and its paths are set together under _parityLock.
            lock (_parityLock)
            {
                _openStagedPaths = staged.SourcePaths != null
                    ? staged.SourcePaths.ToList()
                    : new List<string>();
                _stageModalOpen = true;
                _pendingStageModal = staged;
            }
            NotifyFlyoutTransferState();
            PushStudioPatch(w =>
            {
                w.WriteBoolean("open_stage", true);
                w.WritePropertyName("staged"); WriteStaged(w, staged);
                WriteParityState(w);
                WriteWorkspaceState(w);
            });
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Uses shell execute on the ms-settings URI; test identities get the notice only, and a
    /// successful launch sets no notice.
    /// </summary>
    private void OpenWindowsStorageSettings()
    {
        if (_context.Identity.IsTest)
        {
            SetWorkspaceNotice("Opened Windows Storage Settings.");
            return;
        }
        try
        {
            using var p = Process.Start(new ProcessStartInfo("ms-settings:storagesense") { UseShellExecute = true });
        }
        catch (Exception) { SetWorkspaceNotice("Could not open Windows Storage Settings."); }
    }
}
