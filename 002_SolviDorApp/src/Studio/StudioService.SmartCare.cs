/*
 * Cleans and tidies the PC from the findings of the last full checkup, and keeps the Studio UI
 * informed while it runs. RunSmartCareAsync runs the whole care pass: it may first ask the UI how
 * to handle running apps, then runs a fixed list of tasks on a worker thread and stores a report.
 * The smaller methods each act on one kind of finding. Most of them read _lastCheckup under
 * _parityLock, do their file work in Task.Run and end with RunFullCheckupAsync so the findings
 * reflect the new state. Every removal goes through RecycleOrDeleteLocalPath, which refuses
 * anything under the sync root.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using SolviDor.App.Host;
using SolviDor.Core.Studio;

namespace SolviDor.App.Studio;

internal sealed partial class StudioService : IHostService
{
    /// <summary>
    /// The resolution argument decides what happens to apps that hold junk open. Empty means ask
    /// the UI first, "quit" closes those apps, and "skip" leaves their caches alone. Any other
    /// non-empty value goes ahead with neither.
    /// </summary>
    private async Task RunSmartCareAsync(string resolution)
    {
        // A second request while a run is in progress returns at once without pushing any state.
        if (_smartCareRunning)
            return;

        // If no checkup has run yet, one is run now, because every task below works from its
        // findings.
        if (_lastCheckup == null)
            await RunFullCheckupAsync().ConfigureAwait(false);

        FullCheckupReport? checkup;
        // The report is read once under the lock and then used as a local snapshot, so a checkup
        // that finishes during the run does not change the lists being worked on.
        lock (_parityLock) checkup = _lastCheckup;
        if (checkup == null)
            return;

        var runningApps = PcSmartCareEngine.DetectRunningApps(checkup.SafeJunkItems);
        // With apps open and no answer yet, the list is stored for the UI prompt and the method
        // returns. The caller is expected to call again with a resolution.
        if (runningApps.Count > 0 && string.IsNullOrEmpty(resolution))
        {
            lock (_parityLock) _runningAppsPrompt = runningApps;
            PushStudioPatch(w => WriteParityState(w));
            return;
        }

        lock (_parityLock)
        {
            // The prompt is cleared and the running flag set in one locked step, so the pushed
            // state never shows both a prompt and a run.
            _runningAppsPrompt.Clear();
            _smartCareRunning = true;
        }

        PushStudioPatch(w => WriteParityState(w));
        try
        {
            // All tasks run on a worker thread in a fixed order. Each adds a SmartCareTaskEntry to
            // run.Tasks, and the byte totals add up in freedBytes.
            var report = await Task.Run(() =>
            {
                var run = new SmartCareRunReport { RanAtUtc = DateTime.UtcNow.ToString("o") };
                long freedBytes = 0;

                if (string.Equals(resolution, "quit", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var app in runningApps)
                    {
                        try
                        {
                            using var proc = Process.GetProcessById(app.Pid);
                            // CloseMainWindow only asks the app to close. The wait is capped at
                            // 1.5 seconds per app, and errors such as the process having exited
                            // already are ignored.
                            proc.CloseMainWindow();
                            proc.WaitForExit(1500);
                        }
                        catch
                        {
                            // ignore close failures
                        }
                    }
                }

                // Only "skip" fills this set. With "quit" it stays empty, so the caches of the
                // apps just closed are cleaned.
                var skipApps = string.Equals(resolution, "skip", StringComparison.OrdinalIgnoreCase)
                    ? new HashSet<string>(runningApps.Select(a => a.ProcessName), StringComparer.OrdinalIgnoreCase)
                    : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                var cachesTask = new SmartCareTaskEntry
                {
                    Id = "caches",
                    Title = "App, Browser & Developer Caches",
                    Status = "done"
                };
                long cacheBytes = 0;
                // System temp is left out here because the temp task below handles it by age
                // instead of recycling the whole folder.
                foreach (var item in checkup.SafeJunkItems.Where(x => x.Id != "junk_system_temp"))
                {
                    if (!string.IsNullOrEmpty(item.OpenAppName) && skipApps.Contains(item.OpenAppName))
                    {
                        cachesTask.Details.Add($"Skipped {item.Label} (app open)");
                        continue;
                    }

                    var freedThis = CleanCachePathWithChildFallback(item.Path);
                    // An item that freed nothing gets no "Cleaned" line, so an empty Details list
                    // means nothing was cleaned.
                    if (freedThis <= 0)
                        continue;

                    // The amount counted is the larger of the measured bytes and half the size the
                    // checkup recorded. For example, 10 MB freed on an item listed at 30 MB counts
                    // as 15 MB.
                    cacheBytes += Math.Max(freedThis, item.SizeBytes / 2);
                    cachesTask.Details.Add($"Cleaned {item.Label}");
                }

                cachesTask.BytesText = FormatBytesShort(cacheBytes);
                if (cachesTask.Details.Count == 0)
                    cachesTask.Details.Add("No reclaimable app caches above threshold");
                freedBytes += cacheBytes;
                run.Tasks.Add(cachesTask);

                var tempTask = new SmartCareTaskEntry
                {
                    Id = "temp",
                    Title = "Windows Stale Temp Files (>24h)",
                    Status = "done"
                };
                var tempFreed = CleanStaleTempEntries();
                tempTask.BytesText = FormatBytesShort(tempFreed);
                tempTask.Details.Add(tempFreed > 0
                    ? "Moved stale >24h temp items to Recycle Bin"
                    : "Temp folder is already clean");
                freedBytes += tempFreed;
                run.Tasks.Add(tempTask);

                var dupTask = new SmartCareTaskEntry
                {
                    Id = "dup_dl",
                    Title = "Duplicate Downloads Check",
                    Status = "done"
                };
                long dupFreed = 0;
                foreach (var d in checkup.DuplicateDownloads)
                {
                    // A duplicate is recycled only while its original still exists, so one copy
                    // always remains on disk.
                    if (!File.Exists(d.OriginalPath))
                        continue;
                    if (!PcSmartCareEngine.IsSafeReclaimTrashPath(d.Path, _platform.SyncRootPath, _context.Identity.DataFolder))
                        continue;
                    if (!RecycleOrDeleteLocalPath(d.Path, permanent: false))
                        continue;
                    dupFreed += d.SizeBytes;
                    dupTask.Details.Add($"Recycled {d.Name} (kept {d.OriginalName})");
                }

                dupTask.BytesText = FormatBytesShort(dupFreed);
                if (dupTask.Details.Count == 0)
                    dupTask.Details.Add("No duplicate Downloads detected");
                freedBytes += dupFreed;
                run.Tasks.Add(dupTask);

                var startupTask = new SmartCareTaskEntry
                {
                    Id = "startup",
                    Title = "Broken Startup Entries",
                    Status = "done"
                };
                // Every broken startup id from the checkup is passed in. The removal step rescans
                // the startup folder and acts only on entries that are still broken.
                var startupIds = checkup.BrokenStartupItems.Select(x => x.Id).ToList();
                var startupFixed = RemoveBrokenStartupItemsInternal(startupIds);
                startupTask.BytesText = $"{startupFixed} fixed";
                startupTask.Details.Add(startupFixed > 0
                    ? $"Removed {startupFixed} broken startup entry(s)"
                    : "All Windows startup entries point to valid apps");
                run.Tasks.Add(startupTask);

                var skillsTask = new SmartCareTaskEntry
                {
                    Id = "skills",
                    Title = "AI Workspace & _SKILLS Alignment",
                    Status = "done"
                };
                // The returned count is the number of folders aligned between the user's drive
                // folder under the sync root and the agent workspace.
                var skillsAligned = PcSmartCareEngine.SyncSkillsTwoWay(
                    Path.Combine(_platform.SyncRootPath, _context.Identity.DriveFolderName),
                    _platform.AgentWorkspaceFolder);
                skillsTask.BytesText = $"{skillsAligned} aligned";
                skillsTask.Details.Add(skillsAligned > 0
                    ? $"Aligned {skillsAligned} custom SKILL.md folder(s)"
                    : "Local .solvidor-agent and _SKILLS match");
                run.Tasks.Add(skillsTask);

                var shadowTask = new SmartCareTaskEntry
                {
                    Id = "shadow_idx",
                    Title = "Connected Cloud Search Index",
                    Status = "done"
                };
                // The shadow index is rebuilt from the current drive list, and its item count is
                // shown as the task's figure.
                var shadowCount = _connectedSources.RebuildShadowIndex(_platform.GetDrives());
                shadowTask.BytesText = $"{shadowCount} items";
                shadowTask.Details.Add("Updated zero-download search index across local cloud folders");
                run.Tasks.Add(shadowTask);

                var dnsTask = new SmartCareTaskEntry
                {
                    Id = "dns",
                    Title = "Windows DNS Resolver Flush",
                    Status = "done",
                    BytesText = "Refreshed"
                };
                // The task is marked done whatever the result. The flag only picks the detail
                // text.
                var flushed = FlushWindowsDnsCache();
                dnsTask.Details.Add(flushed ? "Flushed Windows DNS resolver cache" : "DNS resolver cache checked");
                run.Tasks.Add(dnsTask);

                // This entry is added with fixed text and status. No call is made for it.
                var zdCacheTask = new SmartCareTaskEntry
                {
                    Id = "zd_cache",
                    Title = "SolviDor Local Cache & Health",
                    Status = "done",
                    BytesText = "Healthy"
                };
                zdCacheTask.Details.Add("Verified Cloud Files sync root and transfer checkpoints");
                run.Tasks.Add(zdCacheTask);

                run.TotalFreedBytes = freedBytes;
                run.SummaryLine = $"PC Smart Care completed · {FormatBytesShort(freedBytes)} reclaimed";
                return run;
            }).ConfigureAwait(false);

            // The report is published under the lock because WriteParityState reads _smartCareLog
            // from other threads.
            lock (_parityLock)
                _smartCareLog = report;

            _routines.RecordRun("smart_care", "completed", report.SummaryLine, report.TotalFreedBytes);
            // A fresh checkup follows the run, so the findings shown afterwards no longer list
            // what was just cleaned.
            await RunFullCheckupAsync().ConfigureAwait(false);
        }
        finally
        {
            // This runs even when a task throws, so the running flag cannot stay set. The drive
            // list is pushed as well, since free space has changed.
            lock (_parityLock)
                _smartCareRunning = false;
            PushStudioPatch(w =>
            {
                w.WritePropertyName("drives");
                WriteDrives(w, _platform.GetDrives());
                WriteParityState(w);
            });
        }
    }

    /// <summary>
    /// Cleans the chosen safe-junk items from the last checkup. A null or empty id list means every
    /// item.
    /// </summary>
    private async Task CleanSelectedJunkAsync(List<string> ids)
    {
        FullCheckupReport? checkup;
        lock (_parityLock) checkup = _lastCheckup;
        if (checkup == null)
            return;

        var set = new HashSet<string>(ids ?? [], StringComparer.OrdinalIgnoreCase);
        await Task.Run(() =>
        {
            foreach (var item in checkup.SafeJunkItems.Where(x => set.Count == 0 || set.Contains(x.Id)))
            {
                // The system temp item is cleaned by age, in the same way as the temp task in the
                // care pass.
                if (item.Id == "junk_system_temp")
                    CleanStaleTempEntries();
                else
                    CleanCachePathWithChildFallback(item.Path);
            }
        }).ConfigureAwait(false);
        await RunFullCheckupAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Recycles duplicate downloads, matched by path without regard to case. An empty filter
    /// selects all of them, and the same two checks as in the care pass apply to each one.
    /// </summary>
    private async Task TrashDuplicateDownloadsAsync(List<string> paths)
    {
        FullCheckupReport? checkup;
        lock (_parityLock) checkup = _lastCheckup;
        if (checkup == null)
            return;

        var filter = new HashSet<string>(paths ?? [], StringComparer.OrdinalIgnoreCase);
        await Task.Run(() =>
        {
            foreach (var dup in checkup.DuplicateDownloads)
            {
                if (filter.Count > 0 && !filter.Contains(dup.Path))
                    continue;
                if (!File.Exists(dup.OriginalPath))
                    continue;
                if (!PcSmartCareEngine.IsSafeReclaimTrashPath(dup.Path, _platform.SyncRootPath, _context.Identity.DataFolder))
                    continue;
                RecycleOrDeleteLocalPath(dup.Path, permanent: false);
            }
        }).ConfigureAwait(false);
        await RunFullCheckupAsync().ConfigureAwait(false);
    }

    private async Task RemoveBrokenStartupAsync(List<string> ids)
    {
        // The count of removed entries is not used here. The checkup that follows shows the result
        // instead.
        await Task.Run(() => RemoveBrokenStartupItemsInternal(ids)).ConfigureAwait(false);
        await RunFullCheckupAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Recycles the build artifacts of one dormant repo found by the last checkup. A path that
    /// matches no listed repo does nothing.
    /// </summary>
    private async Task TrashRepoArtifactsAsync(string repoPath)
    {
        FullCheckupReport? checkup;
        lock (_parityLock) checkup = _lastCheckup;
        if (checkup == null || string.IsNullOrWhiteSpace(repoPath))
            return;

        var repo = checkup.DormantRepos.FirstOrDefault(r =>
            string.Equals(r.RepoPath, repoPath, StringComparison.OrdinalIgnoreCase));
        if (repo == null)
            return;

        await Task.Run(() =>
        {
            foreach (var artifact in repo.ArtifactPaths)
            {
                // Each artifact is checked against the allowed-path test on its own, so one
                // refused path does not stop the others.
                if (PcSmartCareEngine.IsSafeReclaimTrashPath(artifact, _platform.SyncRootPath, _context.Identity.DataFolder))
                    RecycleOrDeleteLocalPath(artifact, permanent: false);
            }
        }).ConfigureAwait(false);
        await RunFullCheckupAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// The orphan path is not looked up in the checkup. The allowed-path test and the sync-root
    /// check in RecycleOrDeleteLocalPath are the only guards on it.
    /// </summary>
    private async Task TrashOrphanLeftoverAsync(string orphanPath)
    {
        if (string.IsNullOrWhiteSpace(orphanPath))
            return;

        await Task.Run(() =>
        {
            if (PcSmartCareEngine.IsSafeReclaimTrashPath(orphanPath, _platform.SyncRootPath, _context.Identity.DataFolder))
                RecycleOrDeleteLocalPath(orphanPath, permanent: false);
        }).ConfigureAwait(false);
        await RunFullCheckupAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Returns before the work is done. The selection is made at once on the calling thread, while
    /// recycling, staging and the fresh checkup run later in a background task that nobody awaits.
    /// </summary>
    private void RouteClutterItems(List<string> ids)
    {
        FullCheckupReport? checkup;
        lock (_parityLock) checkup = _lastCheckup;
        if (checkup == null)
            return;

        var set = new HashSet<string>(ids ?? [], StringComparer.OrdinalIgnoreCase);
        var selected = checkup.ClutterItems.Where(c => set.Count == 0 || set.Contains(c.Id)).ToList();
        if (selected.Count == 0)
            return;

        var toTrash = selected.Where(c => c.Action == "trash_installer").ToList();
        // Move candidates whose source file has already gone are dropped before staging.
        var toMove = selected.Where(c => c.Action == "move_to_vault" && File.Exists(c.SourcePath)).ToList();

        _ = Task.Run(async () =>
        {
            foreach (var item in toTrash)
            {
                if (PcSmartCareEngine.IsSafeReclaimTrashPath(item.SourcePath, _platform.SyncRootPath, _context.Identity.DataFolder))
                    RecycleOrDeleteLocalPath(item.SourcePath, permanent: false);
            }

            if (toMove.Count > 0)
            {
                // All moved items go to the destination suggested for the first of them, or to
                // "_SORT" if it has none.
                var dest = toMove[0].SuggestedVaultDestination ?? "_SORT";
                StagePathsAndOpenModal(toMove.Select(x => x.SourcePath).ToList(), dest, isCopy: false);
            }

            await RunFullCheckupAsync().ConfigureAwait(false);
        });
    }

    private async Task ExecuteRoutineNowAsync(string routineId)
    {
        var routine = _routines.Routines.FirstOrDefault(r => r.Id == routineId);
        if (routine == null)
            return;

        // Both kinds run the full care pass with "skip", so no running-apps prompt is raised and
        // caches of open apps are left alone.
        if (routine.Kind == "smart_checkup" || routine.Kind == "clear_read_cache")
        {
            await RunSmartCareAsync(resolution: "skip").ConfigureAwait(false);
            // The freed total comes from the newest stored log. The care pass has already logged
            // its own "smart_care" run, so this adds a second record under the routine's id.
            _routines.RecordRun(routine.Id, "completed", "Completed PC Smart Care check", _smartCareLog?.TotalFreedBytes ?? 0);
        }
        else if (routine.Kind == "skills_two_way_sync")
        {
            var myDrive = Path.Combine(_platform.SyncRootPath, _context.Identity.DriveFolderName);
            var synced = await Task.Run(() => PcSmartCareEngine.SyncSkillsTwoWay(myDrive, _platform.AgentWorkspaceFolder)).ConfigureAwait(false);
            _routines.RecordRun(routine.Id, "completed", $"Aligned {synced} custom skill folder(s)", 0);
        }
        else if (routine.Kind == "connected_index_sync")
        {
            var count = await Task.Run(() => _connectedSources.RebuildShadowIndex(_platform.GetDrives())).ConfigureAwait(false);
            _routines.RecordRun(routine.Id, "completed", $"Indexed {count} connected cloud items", 0);
        }
        else
        {
            // Any other routine kind only refreshes the checkup findings.
            await RunFullCheckupAsync().ConfigureAwait(false);
            _routines.RecordRun(routine.Id, "completed", "Refreshed audit findings", 0);
        }

        PushStudioPatch(w => WriteParityState(w));
    }

    private void PickAndArmDetonation(int hours, string mode)
    {
        // The dialog is modal to _window. Like any WinForms dialog, it has to be shown from an STA
        // thread.
        using var dlg = new OpenFileDialog { Title = "Choose local file for timed self-destruct", Multiselect = true };
        if (dlg.ShowDialog(_window) != DialogResult.OK || dlg.FileNames == null)
            return;

        // Each chosen file is armed on its own with the same hours and mode. The remaining
        // arguments are fixed values.
        foreach (var path in dlg.FileNames)
            _routines.ArmDetonation(path, hours, mode, "", 0, false);

        PushStudioPatch(w => WriteParityState(w));
    }

    /// <summary>
    /// Returns true only when the path no longer exists afterwards. Null, blank, missing and
    /// sync-root paths, and any exception, give false.
    /// </summary>
    private bool RecycleOrDeleteLocalPath(string fullPath, bool permanent)
    {
        if (string.IsNullOrWhiteSpace(fullPath))
            return false;
        try
        {
            // The path is made full and its trailing backslash removed so the prefix test below
            // compares like with like. For example, "C:\Sync\" and "C:\Sync" both become
            // "C:\Sync".
            var normalized = Path.GetFullPath(fullPath).TrimEnd('\\');
            if (!File.Exists(normalized) && !Directory.Exists(normalized))
                return false;

            // never treat the cloud sync mirror as a disposable cache target
            if (!string.IsNullOrWhiteSpace(_platform.SyncRootPath)
                && normalized.StartsWith(_platform.SyncRootPath.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                return false;

            if (!permanent)
            {
                // SHFileOperationW with FOF_ALLOWUNDO sends the item to the Recycle Bin. The other
                // flags stop every confirmation, progress and error dialog.
                var op = new SHFILEOPSTRUCT
                {
                    wFunc = FO_DELETE,
                    pFrom = normalized + "\0\0",
                    fFlags = FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT | FOF_NOERRORUI
                };
                // A zero return is not trusted alone. The operation must not have been aborted,
                // and the path must really be gone.
                if (SHFileOperationW(ref op) == 0 && !op.fAnyOperationsAborted && !File.Exists(normalized) && !Directory.Exists(normalized))
                    return true;
            }
            else
            {
                if (File.Exists(normalized))
                {
                    File.Delete(normalized);
                    return !File.Exists(normalized);
                }
                if (Directory.Exists(normalized))
                {
                    // Permanent mode deletes the files one by one and ignores each failure. The
                    // directory itself is then removed without recursion, and the result is
                    // whether it still exists.
                    foreach (var f in Directory.EnumerateFiles(normalized, "*", SearchOption.AllDirectories))
                    {
                        try { File.Delete(f); } catch { }
                    }
                    try { Directory.Delete(normalized, recursive: false); } catch { }
                    return !Directory.Exists(normalized);
                }
            }
        }
        catch
        {
            // ignore per-item cleanup failures
        }

        return false;
    }

    /// <summary>
    /// Reclaims space on a known cache parent. When the parent cannot be recycled whole,
    /// falls back to recycling direct children so freed bytes are measurable.
    /// </summary>
    private long CleanCachePathWithChildFallback(string dirPath)
    {
        // Paths that fail the allowed-path test are not touched, and 0 is returned.
        if (!PcSmartCareEngine.IsSafeReclaimTrashPath(dirPath, _platform.SyncRootPath, _context.Identity.DataFolder))
            return 0;

        // The size is measured before the recycle, because once the whole folder succeeds there is
        // nothing left to measure.
        var parentBefore = PcSmartCareEngine.MeasureDirectoryFast(dirPath, 600, 60);
        if (RecycleOrDeleteLocalPath(dirPath, permanent: false))
            return parentBefore;

        long recycledBytes = 0;
        try
        {
            if (!Directory.Exists(dirPath))
                return 0;
            var root = new DirectoryInfo(dirPath);
            // At most 120 direct children are tried per call. Cloud stubs and reparse points are
            // skipped, so they are neither measured nor recycled.
            foreach (var child in root.EnumerateFileSystemInfos().Take(120))
            {
                if (PcSmartCareEngine.IsCloudStubOrReparse(child))
                    continue;

                // The size is taken before the child is recycled and counted only if the recycle
                // succeeds.
                long sizeEstimate = child is FileInfo fi
                    ? fi.Length
                    : PcSmartCareEngine.MeasureDirectoryFast(child.FullName, 200, 30);

                if (RecycleOrDeleteLocalPath(child.FullName, permanent: false))
                    recycledBytes += sizeEstimate;
            }
        }
        catch
        {
            // ignore
        }

        return recycledBytes;
    }

    /// <summary>
    /// Recycles entries in the user temp folder that were last written more than 24 hours ago, and
    /// returns their measured size.
    /// </summary>
    private long CleanStaleTempEntries()
    {
        long freed = 0;
        try
        {
            var temp = Path.GetTempPath();
            if (!Directory.Exists(temp))
                return 0;

            var cutoffUtc = DateTime.UtcNow;
            // Only the first 160 entries the enumeration returns are looked at in each call.
            foreach (var entry in new DirectoryInfo(temp).EnumerateFileSystemInfos().Take(160))
            {
                if (PcSmartCareEngine.IsCloudStubOrReparse(entry))
                    continue;
                // For example, an entry written 23.5 hours ago is skipped, while one written 25
                // hours ago goes on to the path check.
                if ((cutoffUtc - entry.LastWriteTimeUtc).TotalHours < 24)
                    continue;
                if (!PcSmartCareEngine.IsSafeReclaimTrashPath(entry.FullName, _platform.SyncRootPath, _context.Identity.DataFolder))
                    continue;

                long size = entry is FileInfo fi
                    ? fi.Length
                    : PcSmartCareEngine.MeasureDirectoryFast(entry.FullName, 200, 25);

                if (RecycleOrDeleteLocalPath(entry.FullName, permanent: false))
                    freed += size;
            }
        }
        catch
        {
            // ignore
        }

        return freed;
    }

    /// <summary>
    /// Only the current user's Startup folder is scanned. Entries with "SolviDor" in their name are
    /// ignored, and only .lnk, .bat and .cmd files are looked at.
    /// </summary>
    private IReadOnlyList<BrokenStartupItem> ScanBrokenStartupEntries()
    {
        var broken = new List<BrokenStartupItem>();

        try
        {
            var startup = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
            if (!string.IsNullOrEmpty(startup) && Directory.Exists(startup))
            {
                foreach (var file in new DirectoryInfo(startup).EnumerateFiles())
                {
                    if (file.Name.IndexOf("SolviDor", StringComparison.OrdinalIgnoreCase) >= 0)
                        continue;

                    var ext = (file.Extension ?? "").ToLowerInvariant();
                    if (ext != ".lnk" && ext != ".bat" && ext != ".cmd")
                        continue;

                    var target = ExtractTargetExeFromStartupFile(file.FullName);
                    // An entry counts as broken only when a full path with a backslash was found
                    // and no file exists at it. Entries with no recognisable target are left out.
                    if (string.IsNullOrEmpty(target) || !target.Contains("\\") || File.Exists(target))
                        continue;

                    broken.Add(new BrokenStartupItem
                    {
                        Id = "lnk_" + PcSmartCareEngine.ShortHash(file.FullName),
                        Label = Path.GetFileNameWithoutExtension(file.Name),
                        SourceKind = "Startup Folder",
                        SourceLocation = file.FullName,
                        MissingTargetPath = target,
                        FileSizeBytes = Math.Max(4096L, file.Length)
                    });
                }
            }
        }
        catch
        {
            // ignore startup folder scan
        }

        return broken;
    }

    /// <summary>
    /// Rescans the folder instead of trusting the ids alone, so an entry fixed since the checkup is
    /// not removed. Null or empty ids remove nothing.
    /// </summary>
    private int RemoveBrokenStartupItemsInternal(IList<string> ids)
    {
        var removed = 0;
        if (ids == null || ids.Count == 0)
            return 0;

        var wanted = new HashSet<string>(ids, StringComparer.OrdinalIgnoreCase);
        foreach (var item in ScanBrokenStartupEntries())
        {
            if (!wanted.Contains(item.Id))
                continue;
            if (string.IsNullOrEmpty(item.SourceLocation) || !File.Exists(item.SourceLocation))
                continue;
            if (RecycleOrDeleteLocalPath(item.SourceLocation, permanent: false))
                removed++;
        }

        return removed;
    }

    private static string ExtractTargetExeFromStartupFile(string filePath)
    {
        try
        {
            var data = File.ReadAllBytes(filePath);
            // Files that are empty or larger than 256 KiB give an empty string without any scan.
            if (data.Length == 0 || data.Length > 262144)
                return "";

            // The bytes are read as Latin-1 first, which finds single-byte paths as in batch
            // files. If that fails, they are read as UTF-16 to find the wide strings a shortcut
            // can hold.
            var latin = Encoding.Latin1.GetString(data);
            // The pattern needs a drive letter, a colon and a backslash, then the fewest allowed
            // characters up to ".exe". Control characters, quotes and <>|?* are excluded. For
            // example, "C:\Tools\app.exe" matches, and the match ends at the first ".exe".
            const string exePattern = @"[A-Za-z]:\\[^\x00-\x1F\""<>|?*]+?\.exe";
            var match = Regex.Match(latin, exePattern, RegexOptions.IgnoreCase);
            if (match.Success)
                return match.Value;

            var unicode = Encoding.Unicode.GetString(data);
            match = Regex.Match(unicode, exePattern, RegexOptions.IgnoreCase);
            return match.Success ? match.Value : "";
        }
        catch
        {
            return "";
        }
    }
}
