/*
 * Builds two read-only views over a flat list of vault entries: a storage snapshot that breaks
 * file bytes down by kind, top-level folder and age, and a local search that ranks files and
 * folders by how well their names match a query. Both public passes normalize each path to forward
 * slashes with no outer slashes, drop hidden entries through IsHiddenVaultPath, and apply an
 * optional folder prefix cleaned by NormalizePrefix. Folders are counted both from explicit folder
 * entries and from the ancestors of every file path. ClassifyPath maps extensions to kinds for
 * both passes, and OrderedKinds fixes the order of the kind rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolviDor.Core.Api;
using SolviDor.Core.Engine;

namespace SolviDor.Core.Studio;

/// <summary>
/// Builds storage breakdowns (by kind, folder and age) and ranks local path matches for the vault.
/// </summary>
public static class VaultAnalytics
{
    /// <summary>
    /// The extension sets are checked in ClassifyPath in declaration order, and the first set that
    /// contains the extension decides the kind; lookups ignore case.
    /// </summary>
    private static readonly HashSet<string> VideoExt = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".mov", ".mkv", ".webm", ".avi", ".m4v", ".wmv", ".mts", ".braw", ".r3d"
    };

    private static readonly HashSet<string> ImageExt = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".webp", ".gif", ".heic", ".svg", ".raw", ".cr2", ".cr3",
        ".nef", ".arw", ".dng", ".psd", ".tif", ".tiff", ".bmp"
    };

    private static readonly HashSet<string> AudioExt = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp3", ".wav", ".m4a", ".flac", ".aac", ".ogg", ".aiff", ".wma"
    };

    private static readonly HashSet<string> DocExt = new(StringComparer.OrdinalIgnoreCase)
    {
        ".pdf", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".txt", ".md", ".rtf",
        ".pages", ".numbers", ".key", ".epub"
    };

    private static readonly HashSet<string> ScriptExt = new(StringComparer.OrdinalIgnoreCase)
    {
        ".js", ".ts", ".jsx", ".tsx", ".py", ".swift", ".cs", ".go", ".rs", ".json",
        ".yaml", ".yml", ".sql", ".csv", ".xml", ".html", ".css", ".sh", ".ps1", ".toml"
    };

    private static readonly HashSet<string> ArchiveExt = new(StringComparer.OrdinalIgnoreCase)
    {
        ".zip", ".tar", ".gz", ".tgz", ".7z", ".rar", ".dmg", ".iso", ".pkg", ".msi", ".exe"
    };

    /// <summary>
    /// Every string ClassifyPath can return is listed here, so Build can index its pre-seeded
    /// per-kind dictionaries without a missing-key check.
    /// </summary>
    public static readonly string[] OrderedKinds =
    {
        "video", "images", "audio", "documents", "scripts", "archives", "other"
    };

    public static string ClassifyPath(string? path)
    {
        if (string.IsNullOrEmpty(path))
            return "other";

        // The extension must come after the last separator of either style; for example,
        // "a.b/file" has its dot at 1 and its slash at 3, so it returns "other" instead of
        // treating ".b/file" as an extension.
        var dot = path.LastIndexOf('.');
        var slash = Math.Max(path.LastIndexOf('/'), path.LastIndexOf('\\'));
        if (dot <= slash || dot < 0)
            return "other";

        // The extension keeps its leading dot, so "clip.MP4" looks up ".MP4" and matches ".mp4" as
        // video.
        var ext = path.Substring(dot);
        if (VideoExt.Contains(ext))
            return "video";
        if (ImageExt.Contains(ext))
            return "images";
        if (AudioExt.Contains(ext))
            return "audio";
        if (DocExt.Contains(ext))
            return "documents";
        if (ScriptExt.Contains(ext))
            return "scripts";
        if (ArchiveExt.Contains(ext))
            return "archives";
        return "other";
    }

    /// <summary>
    /// Any unknown value, including null, falls through to "Other".
    /// </summary>
    public static string KindLabel(string? kind) => kind switch
    {
        "video" => "Video",
        "images" => "Images",
        "audio" => "Audio",
        "documents" => "Documents",
        "scripts" => "Scripts & Data",
        "archives" => "Archives",
        _ => "Other",
    };

    /// <summary>
    /// Returns true for null, empty or root-only paths. The "_SYSTEM" match is case-sensitive and
    /// ".Trash" is not, and any ".keep" file is hidden. Paths that pass these checks go to
    /// JunkFiles.IsJunkPath.
    /// </summary>
    public static bool IsHiddenVaultPath(string? path)
    {
        if (string.IsNullOrEmpty(path))
            return true;

        // Normalizing first makes "\\_SYSTEM\\x" and "/_SYSTEM/x/" both become "_SYSTEM/x".
        var p = path.Replace('\\', '/').Trim('/');
        if (p.Length == 0)
            return true;
        if (p.StartsWith("_SYSTEM/", StringComparison.Ordinal) || string.Equals(p, "_SYSTEM", StringComparison.Ordinal))
            return true;
        if (p.StartsWith(".Trash/", StringComparison.OrdinalIgnoreCase) || string.Equals(p, ".Trash", StringComparison.OrdinalIgnoreCase))
            return true;
        if (p.EndsWith("/.keep", StringComparison.Ordinal) || string.Equals(p, ".keep", StringComparison.Ordinal))
            return true;
        return JunkFiles.IsJunkPath(p);
    }

    /// <summary>
    /// Runs a single pass over the entries that fills kind, folder and age accumulators, then
    /// shapes them into summary rows. filterKind narrows every section except the kind breakdown.
    /// drilldownPrefix limits the files counted to those under that folder, and it groups them by
    /// the child folders of that prefix.
    /// </summary>
    public static VaultAnalyticsSnapshot Build(
        IReadOnlyList<VaultEntry>? entries,
        DateTime nowUtc,
        string? filterKind = null,
        string? drilldownPrefix = null)
    {
        // An empty prefix means the whole vault is in scope.
        var prefix = NormalizePrefix(drilldownPrefix);
        var kindCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        var kindBytes = new Dictionary<string, long>(StringComparer.Ordinal);
        // Seeding every kind with zero makes each kind row appear even when no file has that kind.
        foreach (var kind in OrderedKinds)
        {
            kindCounts[kind] = 0;
            kindBytes[kind] = 0L;
        }

        var allFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var folderBytes = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        var folderFiles = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var folderSubfolders = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        var folderKindBytes = new Dictionary<string, Dictionary<string, long>>(StringComparer.OrdinalIgnoreCase);
        // The five slots match AgeBucketIndex results 0 to 4 and the five age labels built later.
        var ageCounts = new int[5];
        var ageBytes = new long[5];
        var filtered = new List<VaultEntry>();
        long totalAllKindsBytes = 0L;
        long totalFilteredBytes = 0L;

        if (entries != null)
        {
            foreach (var entry in entries)
            {
                if (entry is null || string.IsNullOrEmpty(entry.Path))
                    continue;

                var path = entry.Path.Replace('\\', '/').Trim('/');
                if (IsHiddenVaultPath(path))
                    continue;

                // Explicit folder entries only add to TotalFolders. They are recorded before the
                // prefix check, so they count even outside the drill-down.
                if (entry.IsFolder)
                {
                    allFolders.Add(path);
                    continue;
                }

                // Every ancestor of a file is a folder. For "a/b/c.txt", this adds "a" and then
                // "a/b". Because these are added before the prefix filter, TotalFolders covers the
                // whole vault.
                for (var slash = path.IndexOf('/'); slash > 0; slash = path.IndexOf('/', slash + 1))
                    allFolders.Add(path.Substring(0, slash));

                // The prefix test uses a trailing slash, so a prefix of "Pro" does not match
                // "Projects/x.mp4".
                if (!string.IsNullOrEmpty(prefix) &&
                    !path.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase))
                    continue;

                var kind = ClassifyPath(path);
                // Negative sizes count as zero everywhere below.
                var size = Math.Max(0L, entry.Size);
                kindCounts[kind] = kindCounts[kind] + 1;
                kindBytes[kind] = kindBytes[kind] + size;
                // The kind totals are taken before the kind filter. As a result, the kind rows
                // share out all bytes in the drill-down, while the totals, folders, ages and file
                // lists show only the filtered kind.
                totalAllKindsBytes += size;

                if (!string.IsNullOrEmpty(filterKind) &&
                    !string.Equals(filterKind, kind, StringComparison.OrdinalIgnoreCase))
                    continue;

                // The stored copy carries the normalized path and clamped size that LargestFiles
                // and RecentFiles return.
                filtered.Add(new VaultEntry
                {
                    Path = path,
                    Size = size,
                    ModifiedUtc = entry.ModifiedUtc,
                    IsFolder = false,
                });
                totalFilteredBytes += size;

                var age = AgeBucketIndex(entry.ModifiedUtc, nowUtc);
                ageCounts[age]++;
                ageBytes[age] += size;

                // Files are grouped by the first folder level under the prefix. With prefix
                // "Projects", the file "Projects/A/b/c.mp4" has relative path "A/b/c.mp4" and key
                // "Projects/A".
                var relative = string.IsNullOrEmpty(prefix) ? path : path.Substring(prefix.Length + 1);
                var firstSlash = relative.IndexOf('/');
                string folderKey;
                if (firstSlash > 0)
                {
                    folderKey = string.IsNullOrEmpty(prefix)
                        ? relative.Substring(0, firstSlash)
                        : prefix + "/" + relative.Substring(0, firstSlash);
                }
                else
                {
                    // Files that sit directly in the prefix fold into the prefix itself. At the
                    // vault root they go to the "(Root files)" sentinel.
                    folderKey = string.IsNullOrEmpty(prefix) ? "(Root files)" : prefix;
                }

                folderBytes[folderKey] = (folderBytes.TryGetValue(folderKey, out var existingBytes) ? existingBytes : 0L) + size;
                folderFiles[folderKey] = (folderFiles.TryGetValue(folderKey, out var existingFiles) ? existingFiles : 0) + 1;

                if (!folderKindBytes.TryGetValue(folderKey, out var byKind))
                {
                    byKind = new Dictionary<string, long>(StringComparer.Ordinal);
                    folderKindBytes[folderKey] = byKind;
                }
                byKind[kind] = (byKind.TryGetValue(kind, out var existingKindBytes) ? existingKindBytes : 0L) + size;

                // This counts the distinct child folders of each group. In the example above, rest
                // is "b/c.mp4", so "b" is added under "Projects/A". A file sitting directly in the
                // group adds nothing.
                if (firstSlash > 0)
                {
                    var rest = relative.Substring(firstSlash + 1);
                    var nextSlash = rest.IndexOf('/');
                    if (nextSlash > 0)
                    {
                        if (!folderSubfolders.TryGetValue(folderKey, out var subfolders))
                        {
                            subfolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            folderSubfolders[folderKey] = subfolders;
                        }
                        subfolders.Add(rest.Substring(0, nextSlash));
                    }
                }
            }
        }

        // Kind shares are measured against the unfiltered drill-down total and rounded to one
        // decimal; for example, 250 of 1000 bytes gives 25.0.
        var kinds = OrderedKinds
            .Select(k => new KindBucketSummary
            {
                Kind = k,
                Label = KindLabel(k),
                FileCount = kindCounts[k],
                Bytes = kindBytes[k],
                SharePercent = totalAllKindsBytes > 0L
                    ? Math.Round(kindBytes[k] * 100d / totalAllKindsBytes, 1)
                    : 0d,
            })
            .ToList();

        // Only the 20 largest groups by bytes are kept. The dominant kind is the one with the most
        // bytes inside that group.
        var folders = folderBytes.Keys
            .OrderByDescending(k => folderBytes[k])
            .Take(20)
            .Select(k =>
            {
                var dominant = "other";
                if (folderKindBytes.TryGetValue(k, out var byKind) && byKind.Count > 0)
                    dominant = byKind.OrderByDescending(kv => kv.Value).First().Key;

                var lastSlash = k.LastIndexOf('/');
                // The root sentinel is mapped to an empty path and a readable name. Other rows use
                // the text after the last slash as their name.
                var isRoot = k == "(Root files)";
                return new FolderAnalyticsRow
                {
                    Path = isRoot ? "" : k,
                    Name = isRoot ? "Root files" : lastSlash >= 0 ? k.Substring(lastSlash + 1) : k,
                    FileCount = folderFiles[k],
                    SubfolderCount = folderSubfolders.TryGetValue(k, out var subfolders) ? subfolders.Count : 0,
                    Bytes = folderBytes[k],
                    DominantKind = KindLabel(dominant),
                    SharePercent = totalFilteredBytes > 0L
                        ? Math.Round(folderBytes[k] * 100d / totalFilteredBytes, 1)
                        : 0d,
                };
            })
            .ToList();

        // These labels follow the day limits in AgeBucketIndex: up to 7, up to 30, up to 90, up to
        // 365, and beyond that or no date.
        var ageLabels = new[] { "Last 7 days", "8 to 30 days", "31 to 90 days", "3 to 12 months", "Older than 1 year" };
        var ages = new List<AgeBucketRow>();
        for (var i = 0; i < ageLabels.Length; i++)
        {
            ages.Add(new AgeBucketRow
            {
                Label = ageLabels[i],
                FileCount = ageCounts[i],
                Bytes = ageBytes[i],
            });
        }

        return new VaultAnalyticsSnapshot
        {
            TotalFiles = filtered.Count,
            TotalFolders = allFolders.Count,
            TotalBytes = totalFilteredBytes,
            FilterKind = filterKind ?? "",
            DrilldownPrefix = prefix ?? "",
            RebuiltUtc = nowUtc,
            Kinds = kinds,
            Folders = folders,
            Ages = ages,
            LargestFiles = filtered.OrderByDescending(f => f.Size).Take(20).ToList(),
            RecentFiles = filtered.OrderByDescending(f => f.ModifiedUtc ?? DateTime.MinValue).Take(20).ToList(),
        };
    }

    /// <summary>
    /// Scores file names and folder names against a trimmed query and returns the folders and files
    /// separately. Folder sizes and latest modification times come from summing the files beneath
    /// each folder. An optional scope keeps results strictly below that folder.
    /// </summary>
    public static GlobalSearchResults SearchLocalIndex(
        IReadOnlyList<VaultEntry>? entries,
        string? query,
        string? scopePrefix = null,
        int limit = 60)
    {
        var q = (query ?? "").Trim();
        var scope = NormalizePrefix(scopePrefix);
        // A blank query or null entries list returns empty results and leaves TotalMatched at its
        // default.
        if (q.Length == 0 || entries is null)
        {
            return new GlobalSearchResults
            {
                Query = q,
                ScopePrefix = scope ?? "",
                Folders = Array.Empty<SearchMatchItem>(),
                Files = Array.Empty<SearchMatchItem>(),
            };
        }

        // The keys of folderSizes double as the set of candidate folders, whether they came from
        // explicit folder entries or from file ancestors.
        var folderSizes = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        var folderModified = new Dictionary<string, DateTime?>(StringComparer.OrdinalIgnoreCase);
        var fileMatches = new List<(SearchMatchItem Item, int Score)>();

        foreach (var entry in entries)
        {
            if (entry is null || string.IsNullOrEmpty(entry.Path))
                continue;

            var path = entry.Path.Replace('\\', '/').Trim('/');
            if (IsHiddenVaultPath(path))
                continue;
            if (!string.IsNullOrEmpty(scope) &&
                !path.StartsWith(scope + "/", StringComparison.OrdinalIgnoreCase))
                continue;

            if (entry.IsFolder)
            {
                // An explicit folder entry only registers the folder. It never resets a size
                // already built up from files.
                if (!folderSizes.ContainsKey(path))
                    folderSizes[path] = 0L;
                continue;
            }

            // Each file adds its clamped size to every ancestor folder. For example, "A/b/c.txt"
            // at 5 bytes adds 5 to both "A" and "A/b".
            for (var slash = path.IndexOf('/'); slash > 0; slash = path.IndexOf('/', slash + 1))
            {
                var folder = path.Substring(0, slash);
                folderSizes[folder] = (folderSizes.TryGetValue(folder, out var existing) ? existing : 0L) + Math.Max(0L, entry.Size);

                // A file with no date still counts toward size but does not change its folders'
                // modification times.
                if (!entry.ModifiedUtc.HasValue)
                    continue;
                // Each folder keeps the newest modification time seen among the files beneath it.
                if (folderModified.TryGetValue(folder, out var known) && known.HasValue &&
                    !(entry.ModifiedUtc.Value > known.Value))
                    continue;
                folderModified[folder] = entry.ModifiedUtc;
            }

            // Files are scored against the full path, so a query can match a folder segment at a
            // lower score.
            var score = ScoreMatch(path, q);
            if (score > 0)
            {
                fileMatches.Add((new SearchMatchItem
                {
                    Path = path,
                    IsFolder = false,
                    Size = Math.Max(0L, entry.Size),
                    ModifiedUtc = entry.ModifiedUtc,
                    MimeType = ClassifyPath(path),
                }, score));
            }
        }

        var folderMatches = new List<(SearchMatchItem Item, int Score)>();
        foreach (var folder in folderSizes.Keys)
        {
            // The second scope check is needed because ancestor folders include the scope and its
            // parents. With scope "A", the file "A/b/c" adds "A" and "A/b", and only "A/b" passes.
            if (!string.IsNullOrEmpty(scope) &&
                !folder.StartsWith(scope + "/", StringComparison.OrdinalIgnoreCase))
                continue;

            var score = ScoreMatch(folder, q);
            if (score <= 0)
                continue;

            folderMatches.Add((new SearchMatchItem
            {
                Path = folder,
                IsFolder = true,
                Size = folderSizes[folder],
                ModifiedUtc = folderModified.TryGetValue(folder, out var modified) ? modified : null,
                MimeType = "folder",
            }, score));
        }

        // Up to max(10, limit/2) folders are returned: 30 for the default limit of 60, and 10 for
        // a limit of 5. When scores tie, shorter paths come first.
        var folders = folderMatches
            .OrderByDescending(x => x.Score)
            .ThenBy(x => x.Item.Path.Length)
            .Take(Math.Max(10, limit / 2))
            .Select(x => x.Item)
            .ToList();

        // Files tie-break on the newest modification time, and undated files come last.
        var files = fileMatches
            .OrderByDescending(x => x.Score)
            .ThenByDescending(x => x.Item.ModifiedUtc ?? DateTime.MinValue)
            .Take(limit)
            .Select(x => x.Item)
            .ToList();

        // HasMore is true when matches exist beyond the trimmed folder and file lists.
        var totalMatched = folderMatches.Count + fileMatches.Count;
        return new GlobalSearchResults
        {
            Query = q,
            ScopePrefix = scope ?? "",
            Folders = folders,
            Files = files,
            TotalMatched = totalMatched,
            HasMore = totalMatched > folders.Count + files.Count,
        };
    }

    /// <summary>
    /// Tiers compare case-insensitively: an exact name scores 100, a name prefix 85, a name
    /// substring 70, and a match elsewhere in the path 40. For example, "report" against
    /// "docs/_archive/report.pdf" matches the name prefix for 85, then loses 15 for "_archive" to
    /// end at 70.
    /// </summary>
    private static int ScoreMatch(string fullPath, string query)
    {
        var last = fullPath.LastIndexOf('/');
        var name = last >= 0 ? fullPath.Substring(last + 1) : fullPath;

        int score;
        if (string.Equals(name, query, StringComparison.OrdinalIgnoreCase))
            score = 100;
        else if (name.StartsWith(query, StringComparison.OrdinalIgnoreCase))
            score = 85;
        else if (name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
            score = 70;
        else if (fullPath.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
            score = 40;
        else
            return 0;

        if (fullPath.IndexOf("_archive", StringComparison.OrdinalIgnoreCase) >= 0 ||
            fullPath.IndexOf("/old/", StringComparison.OrdinalIgnoreCase) >= 0)
            score -= 15;

        return Math.Max(1, score);
    }

    /// <summary>
    /// A missing date goes to the oldest bucket. A future date gives negative days and lands in
    /// bucket 0. Limits are inclusive, so exactly 7.0 days is bucket 0 and 30.5 days is bucket 2.
    /// </summary>
    private static int AgeBucketIndex(DateTime? modifiedUtc, DateTime nowUtc)
    {
        if (!modifiedUtc.HasValue)
            return 4;

        var days = (nowUtc - modifiedUtc.Value).TotalDays;
        if (days <= 7d)
            return 0;
        if (days <= 30d)
            return 1;
        if (days <= 90d)
            return 2;
        if (days <= 365d)
            return 3;
        return 4;
    }

    /// <summary>
    /// Whitespace-only input becomes "". For example, " \\Projects\\A\\ " becomes "Projects/A".
    /// </summary>
    private static string NormalizePrefix(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return "";
        return raw.Replace('\\', '/').Trim().Trim('/');
    }
}
