/*
 * Stages and runs transfers of local files and folders into the vault, either moving them (upload,
 * verify, delete the local copy) or copying them. Stage works out each source's vault destination,
 * including an ancestor folder whose layout is kept, and sums file counts and bytes for a preview.
 * ExecuteAsync inspects the sources again, uploads small files a few at a time and heavy ones one
 * by one, and counts a file as done only after the vault reports a matching size. Progress goes to
 * subscribers through TelemetryChanged. A checkpoint, the history and the shortcut records are
 * kept as JSON state through the platform, so a run that stops can be resumed from its list of
 * completed files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SolviDor.Core.Api;

namespace SolviDor.Core.Studio
{
    /// <summary>
    /// Moves or copies local files into the vault: upload-first-then-delete, small-batch concurrency,
    /// heavy media and large files uploaded one at a time, /_SYSTEM never persisted, and checkpoint/resume.
    /// </summary>
    public sealed class MoveEngine
    {
        /// <summary>
        /// Files of at least 25 MiB with a video extension are uploaded one at a time; at this size
        /// each finished file also triggers a checkpoint save.
        /// </summary>
        public const long HeavyVideoThresholdBytes = 25L * 1024 * 1024;
        /// <summary>
        /// Files of at least 250 MiB are uploaded one at a time, whatever their extension.
        /// </summary>
        public const long HeavyFileThresholdBytes = 250L * 1024 * 1024;
        /// <summary>
        /// Most small-batch uploads that can be in flight at once; ExecuteAsync enforces it with a
        /// semaphore.
        /// </summary>
        public const int ParallelSmallBatchConcurrency = 6;

        /// <summary>
        /// Matched against the text from a path's last dot onward, including the dot, with case
        /// ignored.
        /// </summary>
        private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".mp4", ".mov", ".mkv", ".avi", ".webm", ".m4v", ".wmv", ".mts", ".braw", ".r3d",
        };

        private readonly IStudioPlatform _platform;
        private readonly IVaultApi _vaultApi;
        private readonly IStudioVaultApi _studioApi;
        private readonly IStoragePolicySource _policySource;
        private readonly BandwidthPacer _pacer;

        /// <summary>
        /// Set while ExecuteAsync runs and cleared in its finally block; a non-null value is what
        /// blocks a second transfer, and CancelCurrentJob cancels through it.
        /// </summary>
        private CancellationTokenSource? _activeCts;
        private readonly object _gate = new();
        /// <summary>
        /// Holds the last published snapshot. PublishTelemetry replaces the reference under _gate,
        /// so readers always see one whole snapshot.
        /// </summary>
        private MoveProgressTelemetry _telemetry = new() { StatusMessage = "Ready" };

        /// <summary>
        /// Raised on whichever thread published. During uploads that is a worker thread still
        /// holding the counters lock, so a slow handler holds up the bookkeeping of the other
        /// uploads.
        /// </summary>
        public event Action<MoveProgressTelemetry>? TelemetryChanged;

        public MoveEngine(
            IStudioPlatform platform,
            IVaultApi vaultApi,
            IStudioVaultApi studioApi,
            IStoragePolicySource? policySource = null,
            BandwidthPacer? pacer = null)
        {
            _platform = platform ?? throw new ArgumentNullException(nameof(platform));
            _vaultApi = vaultApi ?? throw new ArgumentNullException(nameof(vaultApi));
            // May be null; ExecuteAsync checks for null before refreshing the vault map.
            _studioApi = studioApi;
            _policySource = policySource ?? NullStoragePolicySource.Instance;
            _pacer = pacer ?? new BandwidthPacer();
        }

        /// <summary>
        /// Returns the most recent snapshot, or the initial "Ready" one if nothing has been
        /// published yet.
        /// </summary>
        public MoveProgressTelemetry CurrentTelemetry
        {
            get { lock (_gate) { return _telemetry; } }
        }

        /// <summary>
        /// Returns "" for null or whitespace. Otherwise it trims, turns '/' into '\' and strips
        /// trailing backslashes while the text is longer than three characters, so "C:/Users/x/"
        /// becomes "C:\Users\x" and a drive root "C:\" keeps its slash.
        /// </summary>
        public static string NormalizeWinPath(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "";
            var t = raw!.Trim().Replace('/', '\\');
            while (t.Length > 3 && t.EndsWith("\\", StringComparison.Ordinal)) t = t[..^1];
            return t;
        }

        /// <summary>
        /// Lists the folders that enclose every source's parent, deepest first and stopping before
        /// the drive root. For "C:\Work\Photos\2023\a.jpg" and "C:\Work\Photos\2024\b.jpg" the
        /// parents share three segments, so the result is ["C:\Work\Photos", "C:\Work"].
        /// </summary>
        public static IReadOnlyList<string> CommonAncestorChain(IReadOnlyList<string> sourcePaths)
        {
            if (sourcePaths == null || sourcePaths.Count == 0) return Array.Empty<string>();
            var parents = new List<string[]>();
            foreach (var raw in sourcePaths)
            {
                var p = NormalizeWinPath(raw);
                var idx = p.LastIndexOf('\\');
                // A last separator at index 2 or earlier means the item sits directly in a drive
                // root such as "C:\foo". No shared ancestor below the root exists then, so the
                // whole chain is empty.
                if (idx <= 2) return Array.Empty<string>();
                var parent = p[..idx];
                var segments = parent.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                // The first segment keeps the path's leading separators ("\tmp", "\\server"), so
                // each ancestor in the chain still encloses the items.
                if (segments.Length > 0) segments[0] = parent[..parent.IndexOf(segments[0], StringComparison.Ordinal)] + segments[0];
                parents.Add(segments);
            }
            if (parents.Count == 0) return Array.Empty<string>();
            var first = parents[0];
            var matchLen = first.Length;
            // Shrinks matchLen to the case-insensitive common prefix of the segments of each
            // parent in turn, compared against the first parent.
            for (var i = 1; i < parents.Count; i++)
            {
                var p = parents[i];
                var n = Math.Min(matchLen, p.Length);
                var m = 0;
                while (m < n && string.Equals(first[m], p[m], StringComparison.OrdinalIgnoreCase)) m++;
                matchLen = m;
            }
            // One shared segment is only the drive or share root, which is never offered as an
            // ancestor.
            if (matchLen < 2) return Array.Empty<string>();
            var chain = new List<string>();
            for (var len = matchLen; len >= 2; len--)
                chain.Add(string.Join("\\", first.Take(len)));
            return chain;
        }

        /// <summary>
        /// Picks the deepest common ancestor whose folder name matches the last segment of the
        /// destination. With the chain ["C:\Work\Photos", "C:\Work"] and the destination
        /// "Archive/Photos", it returns "C:\Work\Photos". It returns "" when nothing matches.
        /// </summary>
        public static string SuggestedPreserveAncestor(IReadOnlyList<string> sourcePaths, string destSubfolder)
        {
            var chain = CommonAncestorChain(sourcePaths);
            if (chain.Count == 0 || string.IsNullOrWhiteSpace(destSubfolder)) return "";
            // Accepts either separator and ignores leading and trailing slashes, so
            // "Archive\Photos\" still yields "Photos".
            var seg = destSubfolder.Replace('\\', '/').Trim('/');
            var slash = seg.LastIndexOf('/');
            var last = slash >= 0 ? seg[(slash + 1)..] : seg;
            if (string.IsNullOrWhiteSpace(last)) return "";
            foreach (var ancestor in chain)
            {
                var idx = ancestor.LastIndexOf('\\');
                var leaf = idx >= 0 ? ancestor[(idx + 1)..] : ancestor;
                if (string.Equals(leaf, last, StringComparison.OrdinalIgnoreCase))
                    return ancestor;
            }
            return "";
        }

        /// <summary>
        /// Without preserveFrom the item lands under destSubfolder by its leaf name, or at
        /// destSubfolder itself when that already ends with the leaf name ("Archive/Photos" for
        /// "C:\Photos", a backup's "_Backups/Photos"). With it, the path relative to that ancestor
        /// is kept; an ancestor that does not enclose the item, or any ".." in either path, throws.
        /// </summary>
        public static string PreservedDestination(string sourceItemPath, string destSubfolder, string? preserveFrom)
        {
            var src = NormalizeWinPath(sourceItemPath);
            var slash = src.LastIndexOf('\\');
            var leaf = slash >= 0 ? src[(slash + 1)..] : src;
            var clean = SanitizeVaultSubpath(destSubfolder);
            if (string.IsNullOrWhiteSpace(preserveFrom))
                return string.Equals(clean[(clean.LastIndexOf('/') + 1)..], leaf, StringComparison.OrdinalIgnoreCase) ? clean : CombineVault(clean, leaf);
            var anc = NormalizeWinPath(preserveFrom);
            if (anc.IndexOf("..", StringComparison.Ordinal) >= 0)
                throw new ArgumentException("Ancestor path cannot contain traversal segments.");
            // Adding the separator keeps "C:\Work\Photo" from matching the item
            // "C:\Work\Photos\2023". With preserveFrom "C:\Work\Photos", that item gives rel
            // "2023" and lands at "Archive/Photos/2023".
            var ancPrefix = anc.EndsWith("\\", StringComparison.Ordinal) ? anc : anc + "\\";
            if (!src.StartsWith(ancPrefix, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Selected preserveFrom folder is not an ancestor of the source item.");
            var rel = src[ancPrefix.Length..].Replace('\\', '/').Trim('/');
            if (rel.Length == 0 || rel.Contains(".."))
                throw new ArgumentException("Invalid relative path from ancestor.");
            return CombineVault(clean, rel);
        }

        /// <summary>
        /// Drops empty, ".", ".." and "_SYSTEM" segments (case ignored) and trims each kept one, so
        /// "..\_system/ Photos /./2023" becomes "Photos/2023".
        /// </summary>
        public static string SanitizeVaultSubpath(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "";
            var parts = raw!.Replace('\\', '/')
                .Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            var kept = new List<string>();
            foreach (var p in parts)
            {
                var t = p.Trim();
                if (t.Length == 0 || t == "." || t == "..") continue;
                if (string.Equals(t, "_SYSTEM", StringComparison.OrdinalIgnoreCase)) continue;
                kept.Add(t);
            }
            return string.Join("/", kept);
        }

        /// <summary>
        /// True for any file of 250 MiB or more, and for a file of 25 MiB or more whose path has a
        /// video extension. A 30 MiB ".MOV" counts as heavy; a 30 MiB ".zip" does not.
        /// </summary>
        public static bool IsHeavySequentialFile(string? path, long sizeBytes)
        {
            if (sizeBytes >= HeavyFileThresholdBytes) return true;
            if (sizeBytes >= HeavyVideoThresholdBytes && !string.IsNullOrEmpty(path))
            {
                var dot = path!.LastIndexOf('.');
                if (dot >= 0 && VideoExtensions.Contains(path[dot..])) return true;
            }
            return false;
        }

        /// <summary>
        /// Builds a preview of a transfer without changing anything. Each source is inspected with
        /// the same skip flags that ExecuteAsync later uses, and its destination is resolved the
        /// way the run resolves it.
        /// </summary>
        public StagedTransferRequest Stage(
            IReadOnlyList<string> sourcePaths,
            string destSubfolder,
            string? preserveFrom = null,
            bool isCopy = false,
            bool leaveShortcut = true,
            bool skipVcs = true,
            bool skipConfigs = true,
            bool skipEnvKeys = true,
            string? originLabel = null)
        {
            // Entries shorter than three characters after normalizing (empty, or a bare "C:") are
            // dropped. Duplicates differing only in case or separators are removed, keeping the
            // first.
            var normalized = (sourcePaths ?? Array.Empty<string>())
                .Select(NormalizeWinPath)
                .Where(p => p.Length >= 3)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            var clean = SanitizeVaultSubpath(destSubfolder);
            // An empty or fully stripped destination falls back to this fixed folder name.
            if (clean.Length == 0) clean = "Moved from PC";

            var chain = CommonAncestorChain(normalized);
            var suggested = SuggestedPreserveAncestor(normalized, clean);
            // Only a null preserveFrom takes the suggestion; an explicit "" means "don't preserve"
            // and stays empty.
            var chosenPreserve = preserveFrom;
            if (chosenPreserve == null && !string.IsNullOrEmpty(suggested))
                chosenPreserve = suggested;
            // Only trust preserveFrom when it is one of the common ancestors of this selection.
            if (!string.IsNullOrEmpty(chosenPreserve)
                && !chain.Any(c => string.Equals(c, NormalizeWinPath(chosenPreserve), StringComparison.OrdinalIgnoreCase)))
                chosenPreserve = "";
            int totalFiles = 0;
            long totalBytes = 0;
            int skippedStubs = 0;
            var previews = new List<StagedTransferItemPreview>();
            foreach (var src in normalized)
            {
                // The platform reports how many stubs it skipped and whether the source is a
                // folder; negative file sizes are counted as zero in the totals.
                var files = _platform.InspectSourcePath(src, skipVcs, skipConfigs, skipEnvKeys, out var stubs, out var isDirectory);
                skippedStubs += stubs;
                long bytes = 0;
                foreach (var f in files) bytes += Math.Max(0, f.SizeBytes);
                totalFiles += files.Count;
                totalBytes += bytes;
                var sep = src.LastIndexOf('\\');
                var leafName = sep >= 0 && sep < src.Length - 1 ? src[(sep + 1)..] : src;
                var dest = PreservedDestination(src, clean, chosenPreserve);
                previews.Add(new StagedTransferItemPreview
                {
                    SourcePath = src,
                    DisplayName = leafName,
                    DestinationVaultPath = dest,
                    FileCount = files.Count,
                    Bytes = bytes,
                    IsFolder = isDirectory,
                });
            }
            // Both the suggested ancestor and the full chain are returned so a caller can offer
            // other choices. For copies LeaveShortcut is forced off, because no local files are
            // removed.
            return new StagedTransferRequest
            {
                Id = "trf_" + Guid.NewGuid().ToString("N")[..12],
                SourcePaths = normalized,
                DestSubfolder = clean,
                PreserveFrom = chosenPreserve ?? "",
                IsCopy = isCopy,
                LeaveShortcut = !isCopy && leaveShortcut,
                SkipVcs = skipVcs,
                SkipConfigs = skipConfigs,
                SkipEnvKeys = skipEnvKeys,
                OriginLabel = originLabel ?? "Studio",
                TotalFiles = totalFiles,
                TotalBytes = totalBytes,
                SkippedStubs = skippedStubs,
                AncestorChain = chain,
                SuggestedAncestor = suggested,
                Previews = previews,
            };
        }

        /// <summary>
        /// Cancels the linked source, so the run stops at its next token check and ends in the
        /// paused branch of ExecuteAsync.
        /// </summary>
        public void CancelCurrentJob()
        {
            lock (_gate) { _activeCts?.Cancel(); }
        }

        /// <summary>Executes a staged request with checkpoint/resume semantics.</summary>
        public async Task<MoveProgressTelemetry> ExecuteAsync(
            StagedTransferRequest request,
            HashSet<string>? alreadyDone = null,
            CancellationToken externalCt = default)
        {
            // A request with no sources starts nothing and returns the current snapshot unchanged.
            if (request == null || request.SourcePaths == null || request.SourcePaths.Count == 0)
                return CurrentTelemetry;

            // Linking means either the caller's token or CancelCurrentJob can stop the run.
            var cts = CancellationTokenSource.CreateLinkedTokenSource(externalCt);
            lock (_gate)
            {
                // Only one transfer runs per engine. This check happens before the try, so a
                // rejected call leaves the running job's state untouched.
                if (_activeCts != null) throw new InvalidOperationException("Another transfer is already running.");
                _activeCts = cts;
            }

            try
            {
                // The sources are inspected again here rather than reusing Stage's previews, so
                // the plan reflects what is on disk when the run starts.
                var planItems = new List<(LocalCandidateFile File, string DestVault, string SourceItemPath, bool IsFolderSource)>();
                foreach (var src in request.SourcePaths)
                {
                    var files = _platform.InspectSourcePath(
                        src, request.SkipVcs, request.SkipConfigs, request.SkipEnvKeys, out _, out var isDirectory);
                    var destRoot = PreservedDestination(src, request.DestSubfolder, request.PreserveFrom);
                    foreach (var f in files)
                    {
                        string destVault;
                        if (isDirectory)
                        {
                            // A file inside a folder source keeps its path relative to that folder
                            // under destRoot: "C:\Work\Photos\2023\a.jpg" from the source
                            // "C:\Work\Photos\2023" with destRoot "Archive/Photos/2023" becomes
                            // "Archive/Photos/2023/a.jpg". A path outside the prefix falls back to
                            // its leaf name.
                            var srcPrefix = src.EndsWith("\\", StringComparison.Ordinal) ? src : src + "\\";
                            var rel = f.FullPath.StartsWith(srcPrefix, StringComparison.OrdinalIgnoreCase)
                                ? f.FullPath[srcPrefix.Length..].Replace('\\', '/').Trim('/')
                                : GetLeafName(f.FullPath);
                            destVault = CombineVault(destRoot, rel);
                        }
                        else
                        {
                            // For a single-file source, PreservedDestination already ends in the
                            // file's own name.
                            destVault = destRoot;
                        }
                        planItems.Add((f, destVault, src, isDirectory));
                    }
                }

                long totalBytes = planItems.Sum(x => Math.Max(0, x.File.SizeBytes));
                int totalFiles = planItems.Count;
                // The caller's set is copied, so adding completed paths during the run does not
                // change it. Entries are local full paths compared without case.
                var completedSet = alreadyDone != null
                    ? new HashSet<string>(alreadyDone, StringComparer.OrdinalIgnoreCase)
                    : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // The checkpoint is saved before any upload so that a run interrupted early can
                // still be found by LoadUnfinished.
                var checkpoint = new UnfinishedTransferCheckpoint
                {
                    Id = request.Id ?? ("trf_" + Guid.NewGuid().ToString("N")[..12]),
                    SourcePaths = request.SourcePaths.ToList(),
                    DestSubfolder = request.DestSubfolder,
                    PreserveFrom = request.PreserveFrom ?? "",
                    IsCopy = request.IsCopy,
                    LeaveShortcut = request.LeaveShortcut,
                    OriginLabel = request.OriginLabel ?? "Studio",
                    CompletedFiles = completedSet.ToList(),
                    TotalFiles = totalFiles,
                    TotalBytes = totalBytes,
                    StartedAt = DateTime.UtcNow.ToString("o"),
                };
                SaveCheckpoint(checkpoint);

                var startedUtc = DateTime.UtcNow;
                int movedFiles = 0;
                long movedBytes = 0L;
                long reclaimedBytes = 0L;
                var failedCount = 0;
                var countersLock = new object();

                PublishTelemetry(new MoveProgressTelemetry
                {
                    JobId = checkpoint.Id,
                    SpaceName = request.DestSubfolder,
                    IsRunning = true,
                    IsComplete = false,
                    IsCopy = request.IsCopy,
                    TotalFiles = totalFiles,
                    TotalBytes = totalBytes,
                    StatusMessage = request.IsCopy ? "Copying files to SolviDor" : "Moving files and freeing PC space",
                    DestLocation = request.DestSubfolder,
                    OriginLabel = request.OriginLabel,
                });

                // Files already completed are left out. The rest are split by
                // IsHeavySequentialFile into the parallel batch and the one-at-a-time list.
                var smallBatch = planItems.Where(x => !completedSet.Contains(x.File.FullPath)
                                                      && !IsHeavySequentialFile(x.File.FullPath, x.File.SizeBytes)).ToList();
                var heavyItems = planItems.Where(x => !completedSet.Contains(x.File.FullPath)
                                                      && IsHeavySequentialFile(x.File.FullPath, x.File.SizeBytes)).ToList();
                // Resumed files count toward progress from the start, which also feeds their bytes
                // into the speed figure below.
                foreach (var x in planItems.Where(x => completedSet.Contains(x.File.FullPath)))
                {
                    movedFiles++;
                    movedBytes += Math.Max(0, x.File.SizeBytes);
                }

                // Each small file waits for one of the semaphore slots. A cancellation during the
                // wait throws from WaitAsync, and Task.WhenAll then carries that exception to the
                // paused branch.
                using (var sem = new SemaphoreSlim(ParallelSmallBatchConcurrency))
                {
                    var tasks = smallBatch.Select(async item =>
                    {
                        await sem.WaitAsync(cts.Token).ConfigureAwait(false);
                        try { await ResumableUploadDeleteAsync(item).ConfigureAwait(false); }
                        finally { sem.Release(); }
                    });
                    await Task.WhenAll(tasks.ToArray()).ConfigureAwait(false);
                }

                // Heavy files go only after the whole small batch has finished, one at a time.
                foreach (var item in heavyItems)
                    await ResumableUploadDeleteAsync(item).ConfigureAwait(false);

                // Folders are pruned and shortcuts left only for a move in which no file failed; a
                // copy leaves the local side untouched.
                if (!request.IsCopy && failedCount == 0)
                {
                    // Every planned file is passed, including ones finished in an earlier run, so
                    // their emptied folders are pruned too.
                    PruneEmptyDirectoriesBottomUp(
                        planItems.Select(p => p.File.FullPath),
                        request.SourcePaths);

                    if (request.LeaveShortcut)
                    {
                        foreach (var src in request.SourcePaths)
                        {
                            var destRoot = PreservedDestination(src, request.DestSubfolder, request.PreserveFrom);
                            // The shortcut points into the local sync root at the same relative
                            // location as the vault destination.
                            var cloudAbsWin = CombineWin(_platform.SyncRootPath, destRoot.Replace('/', '\\'));
                            var shortcutPath = src + " - SolviDor.lnk";
                            // A record is stored only when the platform reports the shortcut was
                            // created. The saved bytes are the sum of the planned file sizes for
                            // that source.
                            if (_platform.CreateShortcut(shortcutPath, cloudAbsWin))
                            {
                                AppendShortcut(new ShortcutRecord
                                {
                                    FolderName = GetLeafName(src),
                                    OriginalPath = src,
                                    CloudTargetPath = destRoot,
                                    BytesSaved = planItems.Where(p => string.Equals(p.SourceItemPath, src, StringComparison.OrdinalIgnoreCase))
                                        .Sum(p => p.File.SizeBytes),
                                    CreatedAtUtc = DateTime.UtcNow.ToString("o"),
                                });
                            }
                        }
                    }
                }

                // Complete needs no failures and every planned file counted. Otherwise the
                // checkpoint is saved again with the current completed list, so a later call can
                // pass that list as alreadyDone.
                bool complete = failedCount == 0 && movedFiles == totalFiles;
                if (complete)
                    RemoveCheckpoint(checkpoint.Id);
                else
                    SaveCheckpoint(checkpoint);

                // Each run adds one history entry, named by the single source's leaf or by the
                // source count, and marked "Partial" whenever the run was incomplete.
                AppendHistoryEvent(new TransferHistoryEvent
                {
                    Id = checkpoint.Id,
                    Filename = request.SourcePaths.Count == 1
                        ? GetLeafName(request.SourcePaths[0])
                        : request.SourcePaths.Count + " items",
                    SpaceOrFolder = request.DestSubfolder,
                    SizeBytes = movedBytes,
                    TimestampUtc = DateTime.UtcNow.ToString("o"),
                    Status = complete
                        ? (request.IsCopy ? "Copied" : "Moved")
                        : "Partial",
                    OriginLabel = request.OriginLabel ?? "Studio",
                });

                // The refresh runs only if something was transferred, uses no cancellation token,
                // and any failure is ignored so it cannot change the result.
                if (_studioApi != null && movedFiles > 0)
                {
                    try { await _studioApi.RefreshVaultMapAsync(CancellationToken.None).ConfigureAwait(false); }
                    catch (Exception) { }
                }

                var final = new MoveProgressTelemetry
                {
                    JobId = checkpoint.Id,
                    SpaceName = request.DestSubfolder,
                    IsRunning = false,
                    IsComplete = complete,
                    IsCopy = request.IsCopy,
                    Percent = complete ? 100 : (totalFiles > 0 ? Math.Round(movedFiles * 100.0 / totalFiles, 1) : 0),
                    MovedFiles = movedFiles,
                    TotalFiles = totalFiles,
                    MovedBytes = movedBytes,
                    TotalBytes = totalBytes,
                    ReclaimedBytes = reclaimedBytes,
                    StatusMessage = complete
                        ? (request.IsCopy ? "Copy finished" : "Move finished and PC space freed")
                        : $"Stopped with {totalFiles - movedFiles} remaining",
                    DestLocation = request.DestSubfolder,
                    OriginLabel = request.OriginLabel,
                };
                PublishTelemetry(final);
                return final;

                // This local function captures the run's token, counters, completed set and
                // checkpoint. A file counts as moved only after upload succeeds and the vault
                // reports the same size.
                async Task ResumableUploadDeleteAsync((LocalCandidateFile File, string DestVault, string SourceItemPath, bool IsFolderSource) work)
                {
                    cts.Token.ThrowIfCancellationRequested();
                    var leaf = GetLeafName(work.File.FullPath);
                    ApiResult upload;
                    try
                    {
                        // The read stream is wrapped so the upload is paced by the bandwidth pacer
                        // under the storage policy.
                        using (var underlying = _platform.OpenLocalRead(work.File.FullPath))
                        using (var paced = new PacedReadStream(underlying, _policySource, _pacer, true))
                        {
                            upload = await _vaultApi.UploadAsync(work.DestVault, paced, work.File.SizeBytes, cts.Token)
                                .ConfigureAwait(false);
                        }
                    }
                    catch (System.IO.IOException)
                    {
                        Interlocked.Increment(ref failedCount);
                        return;
                    }
                    if (!upload.IsOk)
                    {
                        Interlocked.Increment(ref failedCount);
                        return;
                    }

                    // Checking the stored size against the local size is the verification step; a
                    // missing or mismatched entry is counted as a failure, and the local file is
                    // kept.
                    var stat = await _vaultApi.StatAsync(work.DestVault, cts.Token).ConfigureAwait(false);
                    if (!stat.IsOk || stat.Value == null || stat.Value.Size != work.File.SizeBytes)
                    {
                        Interlocked.Increment(ref failedCount);
                        return;
                    }

                    long reclaim = 0;
                    // The local file is deleted only for a move. Reclaimed bytes grow only when
                    // the platform confirms the deletion, though the file is counted as moved
                    // either way.
                    if (!request.IsCopy && _platform.DeleteVerifiedLocalFile(work.File.FullPath, work.File.SizeBytes))
                        reclaim = work.File.SizeBytes;

                    lock (countersLock)
                    {
                        // Every counter update, checkpoint save and progress publish happens under
                        // one lock, so parallel uploads don't interleave their bookkeeping.
                        movedFiles++;
                        movedBytes += work.File.SizeBytes;
                        reclaimedBytes += reclaim;
                        completedSet.Add(work.File.FullPath);
                        checkpoint.CompletedFiles = completedSet.ToList();
                        // Saves happen every tenth counted file (resumed ones included) and after
                        // any file of 25 MiB or more, which limits disk writes on batches of small
                        // files.
                        if (movedFiles % 10 == 0 || work.File.SizeBytes >= HeavyVideoThresholdBytes)
                            SaveCheckpoint(checkpoint);

                        // Elapsed time has a floor of 0.2 s so the first files cannot produce a
                        // huge speed or a division by zero. For 50 MiB moved in 10 s, speed is 5.0
                        // MiB/s.
                        var elapsed = Math.Max(0.2, (DateTime.UtcNow - startedUtc).TotalSeconds);
                        var speed = Math.Round((movedBytes / 1048576.0) / elapsed, 1);
                        // Percent is by bytes and capped at 100. With no bytes it falls back to
                        // the file count, and to 100 with no files. Moving 50 of 200 MiB gives 25.
                        var pct = totalBytes > 0
                            ? Math.Min(100, Math.Round(movedBytes * 100.0 / totalBytes, 1))
                            : (totalFiles > 0 ? Math.Round(movedFiles * 100.0 / totalFiles, 1) : 100);
                        var etaBytes = Math.Max(0, totalBytes - movedBytes);
                        // ETA is remaining MiB divided by speed, rounded up: 150 MiB at 5.0 MiB/s
                        // gives 30 s. It shows 0 while speed is 0.05 or less.
                        var etaSec = speed > 0.05 ? (int)Math.Ceiling((etaBytes / 1048576.0) / speed) : 0;
                        PublishTelemetry(new MoveProgressTelemetry
                        {
                            JobId = checkpoint.Id,
                            SpaceName = request.DestSubfolder,
                            IsRunning = true,
                            IsComplete = false,
                            IsCopy = request.IsCopy,
                            SpeedMBps = speed,
                            Percent = pct,
                            MovedFiles = movedFiles,
                            TotalFiles = totalFiles,
                            MovedBytes = movedBytes,
                            TotalBytes = totalBytes,
                            ReclaimedBytes = reclaimedBytes,
                            EtaSeconds = etaSec,
                            StatusMessage = request.IsCopy ? $"Copying {leaf}" : $"Moving {leaf}",
                            CurrentItem = leaf,
                            DestLocation = request.DestSubfolder,
                            OriginLabel = request.OriginLabel,
                        });
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // A paused run publishes no counts and keeps whatever checkpoint was saved last.
                var stopped = new MoveProgressTelemetry
                {
                    JobId = request.Id,
                    SpaceName = request.DestSubfolder,
                    IsRunning = false,
                    IsComplete = false,
                    IsCopy = request.IsCopy,
                    StatusMessage = "Transfer paused. You can resume from Activity.",
                    DestLocation = request.DestSubfolder,
                    OriginLabel = request.OriginLabel,
                };
                PublishTelemetry(stopped);
                return stopped;
            }
            finally
            {
                // Clearing the active source lets the next transfer start; this runs whether the
                // job finished, paused or threw.
                lock (_gate) { _activeCts = null; }
                cts.Dispose();
            }
        }

        /// <summary>
        /// A missing or blank file, or JSON that fails to parse, gives an empty list instead of an
        /// error.
        /// </summary>
        public IReadOnlyList<UnfinishedTransferCheckpoint> LoadUnfinished()
        {
            var raw = _platform.ReadJsonState("unfinished-transfers.json");
            if (string.IsNullOrWhiteSpace(raw)) return Array.Empty<UnfinishedTransferCheckpoint>();
            try
            {
                return JsonSerializer.Deserialize<List<UnfinishedTransferCheckpoint>>(raw)
                    ?? new List<UnfinishedTransferCheckpoint>();
            }
            catch (JsonException) { return Array.Empty<UnfinishedTransferCheckpoint>(); }
        }

        /// <summary>
        /// Removes the checkpoint with this exact Id; an unknown Id just rewrites the list
        /// unchanged.
        /// </summary>
        public void DismissUnfinished(string id) => RemoveCheckpoint(id);

        public IReadOnlyList<TransferHistoryEvent> LoadHistory()
        {
            var raw = _platform.ReadJsonState("session-activity.json");
            if (string.IsNullOrWhiteSpace(raw)) return Array.Empty<TransferHistoryEvent>();
            try
            {
                return JsonSerializer.Deserialize<List<TransferHistoryEvent>>(raw)
                    ?? new List<TransferHistoryEvent>();
            }
            catch (JsonException) { return Array.Empty<TransferHistoryEvent>(); }
        }

        public IReadOnlyList<ShortcutRecord> LoadShortcuts()
        {
            var raw = _platform.ReadJsonState("shortcuts.json");
            if (string.IsNullOrWhiteSpace(raw)) return Array.Empty<ShortcutRecord>();
            try
            {
                return JsonSerializer.Deserialize<List<ShortcutRecord>>(raw)
                    ?? new List<ShortcutRecord>();
            }
            catch (JsonException) { return Array.Empty<ShortcutRecord>(); }
        }

        /// <summary>
        /// Replaces any checkpoint with the same Id (exact case) and puts this one first. The whole
        /// file is read and rewritten on each call.
        /// </summary>
        private void SaveCheckpoint(UnfinishedTransferCheckpoint cp)
        {
            var list = LoadUnfinished().Where(x => !string.Equals(x.Id, cp.Id, StringComparison.Ordinal)).ToList();
            list.Insert(0, cp);
            _platform.WriteJsonState("unfinished-transfers.json", JsonSerializer.Serialize(list));
        }

        private void RemoveCheckpoint(string id)
        {
            var list = LoadUnfinished().Where(x => !string.Equals(x.Id, id, StringComparison.Ordinal)).ToList();
            _platform.WriteJsonState("unfinished-transfers.json", JsonSerializer.Serialize(list));
        }

        /// <summary>
        /// Newest entries come first, and only the 200 most recent are kept.
        /// </summary>
        private void AppendHistoryEvent(TransferHistoryEvent ev)
        {
            var list = LoadHistory().ToList();
            list.Insert(0, ev);
            if (list.Count > 200) list = list.Take(200).ToList();
            _platform.WriteJsonState("session-activity.json", JsonSerializer.Serialize(list));
        }

        /// <summary>
        /// Keeps one record per original path (case ignored), newest first, and at most 200.
        /// </summary>
        private void AppendShortcut(ShortcutRecord rec)
        {
            var list = LoadShortcuts().Where(x => !string.Equals(x.OriginalPath, rec.OriginalPath, StringComparison.OrdinalIgnoreCase)).ToList();
            list.Insert(0, rec);
            if (list.Count > 200) list = list.Take(200).ToList();
            _platform.WriteJsonState("shortcuts.json", JsonSerializer.Serialize(list));
        }

        /// <summary>
        /// Gathers every ancestor folder of each planned file that starts with a source path, then
        /// asks the platform to remove them longest path first, so children go before parents. A
        /// source folder itself qualifies, because it starts with itself.
        /// </summary>
        private void PruneEmptyDirectoriesBottomUp(IEnumerable<string> movedFilePaths, IReadOnlyList<string> rootSources)
        {
            var dirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var fp in movedFilePaths)
            {
                var cur = NormalizeWinPath(fp);
                var p = cur.LastIndexOf('\\');
                // The walk stops once the last separator is at index 2 or earlier, so a drive root
                // such as "C:\" is never collected.
                while (p > 2)
                {
                    cur = cur[..p];
                    if (rootSources.Any(r => cur.StartsWith(NormalizeWinPath(r), StringComparison.OrdinalIgnoreCase)))
                        dirs.Add(cur);
                    p = cur.LastIndexOf('\\');
                }
            }
            foreach (var d in dirs.OrderByDescending(x => x.Length))
                _platform.TryDeleteEmptyOrJunkFolder(d);
        }

        /// <summary>
        /// The snapshot is stored under _gate but the event fires outside it, so a handler that
        /// reads CurrentTelemetry cannot deadlock on _gate.
        /// </summary>
        private void PublishTelemetry(MoveProgressTelemetry next)
        {
            lock (_gate) { _telemetry = next; }
            TelemetryChanged?.Invoke(next);
        }

        /// <summary>
        /// Joins two vault paths with '/' after trimming slashes from both; if either side is
        /// empty, the other is returned as is.
        /// </summary>
        private static string CombineVault(string left, string right)
        {
            var a = (left ?? "").Replace('\\', '/').Trim('/');
            var b = (right ?? "").Replace('\\', '/').Trim('/');
            if (a.Length == 0) return b;
            if (b.Length == 0) return a;
            return a + "/" + b;
        }

        /// <summary>
        /// Joins with '\' after normalizing the left side and trimming separators from the right;
        /// if either side is empty, the other is returned.
        /// </summary>
        private static string CombineWin(string left, string right)
        {
            var a = NormalizeWinPath(left);
            var b = (right ?? "").Replace('/', '\\').Trim('\\');
            if (a.Length == 0) return b;
            if (b.Length == 0) return a;
            return a + "\\" + b;
        }

        /// <summary>
        /// Returns the last segment of the normalized path. With no separator, or one at the very
        /// end, it returns the whole path: "C:\" stays "C:\".
        /// </summary>
        private static string GetLeafName(string path)
        {
            var n = NormalizeWinPath(path);
            var i = n.LastIndexOf('\\');
            if (i < 0 || i >= n.Length - 1) return n;
            return n[(i + 1)..];
        }
    }
}
