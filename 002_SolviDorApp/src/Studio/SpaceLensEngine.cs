/*
 * Builds the SpaceLens view of disk use for one folder. It lists candidate scan scopes, sizes the
 * folder's direct files and the subfolders beneath it under entry, depth and time limits, labels
 * each item with a category, and lets StudioParityLogic pack the items into bubbles. Scan is the
 * entry point: it resolves the scope, picks the path to scan, decides whether that path counts as
 * cloud, calls ScanFolderNodes, and wraps the nodes and bubbles in a snapshot. ScanFolderNodes in
 * turn uses MeasureSubfolderNonHydrating for the size of each subfolder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using SolviDor.Core.Studio;

namespace SolviDor.App.Studio
{
    /// <summary>
    /// SpaceLens — discovers scan scopes, measures folder contents without hydrating
    /// cloud stubs, categorizes items and packs them into bubbles.
    /// </summary>
    internal static class SpaceLensEngine
    {
        /// <summary>
        /// Subfolders with these names, compared case-insensitively, are labelled "safe_cache"
        /// unless the scope or entry is cloud.
        /// </summary>
        private static readonly HashSet<string> BuildBloatNames = new(StringComparer.OrdinalIgnoreCase)
        {
            "node_modules", ".next", ".turbo", ".build", "target", ".venv", "venv",
            "__pycache__", "dist", "Cache", "Code Cache", "GPUCache"
        };

        /// <summary>
        /// Adds at most three fixed scopes, for the user profile, LocalApplicationData and
        /// syncRoot\driveFolderName, and only those that exist. It then adds one scope per existing
        /// non-system drive, with an Id derived from a hash of its root path.
        /// </summary>
        public static List<SpaceLensScopeTarget> DiscoverScopes(string syncRootPath, string driveFolderName, IEnumerable<LocalDriveSnapshot> drives)
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var solviDor = Path.Combine(syncRootPath ?? "", driveFolderName ?? "Primary Drive");

            var scopes = new List<SpaceLensScopeTarget>();
            if (!string.IsNullOrEmpty(home) && Directory.Exists(home))
                scopes.Add(new SpaceLensScopeTarget { Id = "home", Title = "This PC (User Folder)", RootPath = home, IsCloud = false });
            if (!string.IsNullOrEmpty(local) && Directory.Exists(local))
                scopes.Add(new SpaceLensScopeTarget { Id = "caches", Title = "App & System Caches", RootPath = local, IsCloud = false });
            if (!string.IsNullOrEmpty(solviDor) && Directory.Exists(solviDor))
                scopes.Add(new SpaceLensScopeTarget { Id = "solvidor", Title = "SolviDor Cloud", RootPath = solviDor, IsCloud = true });

            if (drives != null)
            {
                foreach (var d in drives)
                {
                    if (d.IsSystemDrive || string.IsNullOrWhiteSpace(d.RootPath) || !Directory.Exists(d.RootPath)) continue;
                    scopes.Add(new SpaceLensScopeTarget
                    {
                        Id = "drv_" + StudioParityLogic.ShortHash(d.RootPath),
                        Title = d.Name,
                        RootPath = d.RootPath,
                        IsCloud = false
                    });
                }
            }
            return scopes;
        }

        public static SpaceLensSnapshot Scan(
            string targetPath,
            string scopeId,
            string syncRootPath,
            string driveFolderName,
            string solviDorDataFolder,
            IEnumerable<LocalDriveSnapshot> drives,
            double canvasWidth = 720,
            double canvasHeight = 420)
        {
            // An unknown scopeId falls back to the first discovered scope. With no scopes at all,
            // the root falls back to the user profile and ScopeId reports "home".
            var scopes = DiscoverScopes(syncRootPath, driveFolderName, drives);
            var current = scopes.FirstOrDefault(s => s.Id == scopeId) ?? scopes.FirstOrDefault();
            var root = current?.RootPath ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // targetPath is used only if it names an existing directory. Otherwise the scope root
            // is scanned.
            var scanPath = !string.IsNullOrWhiteSpace(targetPath) && Directory.Exists(targetPath)
                ? Path.GetFullPath(targetPath)
                : root;
            bool isCloud = current?.IsCloud == true;
            // This is a plain prefix test on the path string, so any path starting with
            // syncRootPath is treated as cloud even when its scope is not.
            if (!string.IsNullOrWhiteSpace(syncRootPath) && scanPath.StartsWith(syncRootPath, StringComparison.OrdinalIgnoreCase))
                isCloud = true;

            var nodes = ScanFolderNodes(scanPath, isCloud, syncRootPath, solviDorDataFolder, DateTime.UtcNow);
            var bubbles = StudioParityLogic.PackBubbles(nodes, canvasWidth, canvasHeight);

            return new SpaceLensSnapshot
            {
                ScopeId = current?.Id ?? "home",
                CurrentPath = scanPath,
                RootPath = root,
                IsCloud = isCloud,
                TotalBytes = nodes.Sum(n => n.SizeBytes),
                TotalItems = nodes.Count,
                Scopes = scopes,
                Bubbles = bubbles,
                TopItems = nodes.OrderByDescending(n => n.SizeBytes).Take(30).ToList()
            };
        }

        /// <summary>
        /// Returns one node per non-hidden, non-empty direct file and one per subfolder with a
        /// measured size above zero, sorted largest first. Blank or missing folders give an empty
        /// list. If an exception occurs, the nodes gathered so far are kept.
        /// </summary>
        public static List<SpaceLensNode> ScanFolderNodes(
            string folderPath,
            bool isCloudScope,
            string syncRootPath,
            string solviDorDataFolder,
            DateTime nowUtc)
        {
            var nodes = new List<SpaceLensNode>();
            if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
                return nodes;

            // A single stopwatch covers both loops, so slow file enumeration leaves less of the
            // 2200 ms budget for subfolders.
            var sw = Stopwatch.StartNew();
            var di = new DirectoryInfo(folderPath);
            try
            {
                int filesEmitted = 0;
                foreach (var fi in di.EnumerateFiles())
                {
                    // The counter is incremented before the skip checks, so dot-files and empty
                    // files also count toward the 2000-file cap.
                    if (filesEmitted++ >= 2000 || sw.ElapsedMilliseconds > 2200) break;
                    if (fi.Name.StartsWith(".")) continue;
                    bool isStub = PcSmartCareEngine.IsCloudStubOrReparse(fi);
                    long size = fi.Length;
                    if (size <= 0) continue;
                    int age = Math.Max(0, (int)(nowUtc - fi.LastWriteTimeUtc).TotalDays);
                    // 26214400 bytes is 25 MiB. For example, a 30 MB file last written 90 days ago
                    // outside a cloud scope becomes "cold_movable", while the same file at 30 days
                    // stays "file".
                    string cat = (isCloudScope || isStub) ? "cloud"
                        : (age >= 60 && size >= 26214400) ? "cold_movable"
                        : "file";
                    nodes.Add(new SpaceLensNode
                    {
                        Id = "node_" + StudioParityLogic.ShortHash(fi.FullName),
                        Name = fi.Name,
                        Path = fi.FullName,
                        SizeBytes = size,
                        IsDir = false,
                        IsCloudStub = isStub,
                        Category = cat,
                        ChildCount = 0,
                        ModifiedIso = fi.LastWriteTimeUtc.ToString("o")
                    });
                }

                int dirsEmitted = 0;
                foreach (var sd in di.EnumerateDirectories())
                {
                    // At most 140 subfolders are measured. Names starting with "$" and System
                    // Volume Information are skipped, but they still count toward that cap.
                    if (dirsEmitted++ >= 140 || sw.ElapsedMilliseconds > 2200) break;
                    if (sd.Name.StartsWith("$") || string.Equals(sd.Name, "System Volume Information", StringComparison.OrdinalIgnoreCase))
                        continue;

                    bool isStub = PcSmartCareEngine.IsCloudStubOrReparse(sd);
                    // Cloud scopes get a smaller entry budget, 1500 instead of 6000. Each
                    // subfolder also gets at most 90 ms, so sizes can be partial totals.
                    int maxE = isCloudScope ? 1500 : 6000;
                    long sub = MeasureSubfolderNonHydrating(sd, maxE, 90, out int childCount);

                    if (sub > 0)
                    {
                        string cat;
                        // The checks apply in order, so "cloud" beats "safe_cache", which beats
                        // the age-and-size "cold_movable" test. A stale node_modules folder is
                        // therefore "safe_cache".
                        if (isCloudScope || isStub) cat = "cloud";
                        else if (BuildBloatNames.Contains(sd.Name) || PcSmartCareEngine.IsSafeReclaimTrashPath(sd.FullName, syncRootPath, solviDorDataFolder))
                            cat = "safe_cache";
                        else if ((nowUtc - sd.LastWriteTimeUtc).TotalDays >= 60 && sub >= 26214400)
                            cat = "cold_movable";
                        else cat = "folder";

                        nodes.Add(new SpaceLensNode
                        {
                            Id = "node_" + StudioParityLogic.ShortHash(sd.FullName),
                            Name = sd.Name,
                            Path = sd.FullName,
                            SizeBytes = sub,
                            IsDir = true,
                            IsCloudStub = isStub,
                            Category = cat,
                            ChildCount = childCount,
                            ModifiedIso = sd.LastWriteTimeUtc.ToString("o")
                        });
                    }
                }
            }
            catch { }

            return nodes.OrderByDescending(x => x.SizeBytes).ToList();
        }

        /// <summary>
        /// Walks the tree depth-first with a stack and sums file lengths read from the enumeration
        /// metadata. It descends at most five levels below root, does not enter reparse-point
        /// directories, and stops at maxEntries files or maxMs milliseconds, returning whatever
        /// total it has reached by then.
        /// </summary>
        private static long MeasureSubfolderNonHydrating(DirectoryInfo root, int maxEntries, int maxMs, out int immediateChildren)
        {
            immediateChildren = 0;
            long total = 0;
            int entries = 0;
            var sw = Stopwatch.StartNew();
            var queue = new Stack<Tuple<DirectoryInfo, int>>();
            queue.Push(Tuple.Create(root, 0));

            while (queue.Count > 0 && entries < maxEntries && sw.ElapsedMilliseconds < maxMs)
            {
                var pair = queue.Pop();
                try
                {
                    foreach (var fi in pair.Item1.EnumerateFiles())
                    {
                        entries++;
                        // Only depth-0 files and directories count as immediate children. When the
                        // file cap breaks the loop early, this count is partial.
                        if (pair.Item2 == 0) immediateChildren++;
                        total += fi.Length;
                        // Only files count as entries. Directories are pushed without counting
                        // toward maxEntries.
                        if (entries >= maxEntries) break;
                    }
                    foreach (var di in pair.Item1.EnumerateDirectories())
                    {
                        if (pair.Item2 == 0) immediateChildren++;
                        if ((di.Attributes & FileAttributes.ReparsePoint) == 0 && pair.Item2 < 5)
                            queue.Push(Tuple.Create(di, pair.Item2 + 1));
                    }
                }
                catch { }
            }
            return total;
        }

        public static List<AdvisorSubfolderGroup> GroupAdvisorByFolder(IEnumerable<AdvisorCandidateItem> items)
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // Uses the user profile folder as the home path for grouping.
            return StudioParityLogic.GroupAdvisorByFolder(items, home);
        }
    }
}
