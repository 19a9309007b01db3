/*
 * Scans the platform's advisor roots for large files outside the sync root and returns a read-only
 * report. Each root below the sync root is skipped. Files under 5 MiB, duplicate paths and paths
 * inside other cloud-sync folders are dropped. Each remaining file gets an age from its later
 * access or modify time, a cold flag and an advisor category. Only the 300 largest candidates are
 * kept, and every total and category summary in the report is computed from those 300.
 */
namespace SolviDor.Core.Studio;

public sealed class AdvisorCandidateItem
{
    public string FullPath { get; set; }
    public string Name { get; set; }
    public string RootLabel { get; set; }
    public string Category { get; set; }
    public long SizeBytes { get; set; }
    /// <summary>
    /// Whole days since the later of last access and last modification, never negative.
    /// </summary>
    public int AgeDays { get; set; }
    public bool IsCold { get; set; }
    public string ModifiedIso { get; set; }
}

public sealed class AdvisorCategorySummary
{
    public string Category { get; set; }
    public string Title { get; set; }
    public int Count { get; set; }
    public int ColdCount { get; set; }
    /// <summary>
    /// Bytes and counts cover only candidates that survived the 300-item cap.
    /// </summary>
    public long Bytes { get; set; }
}

public sealed class StorageAdvisorReport
{
    public DateTime ScannedUtc { get; set; }
    /// <summary>
    /// Sums every kept candidate, cold or not.
    /// </summary>
    public long ReclaimableBytes { get; set; }
    public long ColdBytes { get; set; }
    public int TotalCandidates { get; set; }
    public IReadOnlyList<LocalDriveSnapshot> Drives { get; set; }
    public IReadOnlyList<AdvisorCategorySummary> Categories { get; set; }
    public IReadOnlyList<AdvisorCandidateItem> Items { get; set; }
}

/// <summary>
/// Deterministic, on-device Storage Advisor: walks this PC's folder roots for local-only bulky
/// files, classifies them (reusing the Vault category vocabulary), and flags "cold" ones (untouched
/// for <see cref="ColdThresholdDays"/> days). Read-only — never moves or deletes anything itself.
/// Pure logic over <see cref="IStudioPlatform"/>.
/// </summary>
public sealed class StorageAdvisorEngine
{
    /// <summary>
    /// 5 MiB is 5,242,880 bytes; smaller files never become candidates.
    /// </summary>
    public const long MinAdvisorFileBytes = 5L * 1024 * 1024;
    /// <summary>
    /// The threshold is inclusive: an age of exactly 90 days counts as cold.
    /// </summary>
    public const int ColdThresholdDays = 90;

    private readonly IStudioPlatform _platform;

    public StorageAdvisorEngine(IStudioPlatform platform)
    {
        _platform = platform ?? throw new ArgumentNullException(nameof(platform));
    }

    public StorageAdvisorReport Scan(DateTime nowUtc)
    {
        var drives = _platform.GetDrives();
        var roots = _platform.GetAdvisorRoots();
        // An empty normalized sync root disables the exclusion check below.
        var syncRoot = MoveEngine.NormalizeWinPath(_platform.SyncRootPath);
        var items = new List<AdvisorCandidateItem>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var root in roots)
        {
            if (root == null || string.IsNullOrWhiteSpace(root.FullPath)) continue;
            var normW = MoveEngine.NormalizeWinPath(root.FullPath);
            // A root whose normalized path starts with the sync root, case-insensitively, is
            // skipped entirely, files and all.
            if (syncRoot.Length > 0 && normW.StartsWith(syncRoot, StringComparison.OrdinalIgnoreCase)) continue;
            var files = _platform.InspectSourcePath(
                normW, skipVcs: true, skipConfigs: true, skipEnvKeys: true,
                out _, out _);
            foreach (var f in files)
            {
                if (f.SizeBytes < MinAdvisorFileBytes) continue;
                if (!seen.Add(f.FullPath)) continue; // dedupe when scanned roots overlap
                if (IsOtherCloudSyncPath(f.FullPath)) continue; // never surface another app's sync folder as reclaimable
                // The later of the two timestamps counts as last use. A future timestamp yields a
                // negative span, which is clamped to 0. The cast truncates, so 89.9 days becomes
                // 89 and the file is not cold.
                var lastUse = f.AccessedUtc > f.ModifiedUtc ? f.AccessedUtc : f.ModifiedUtc;
                var age = Math.Max(0, (int)(nowUtc - lastUse).TotalDays);
                var cold = age >= ColdThresholdDays;
                var cat = ClassifyAdvisorCategory(f.FullPath);
                // The name is the text after the last backslash. A path without a backslash uses
                // the whole path as its name.
                var li = f.FullPath.LastIndexOf('\\');
                var name = li >= 0 ? f.FullPath[(li + 1)..] : f.FullPath;
                items.Add(new AdvisorCandidateItem
                {
                    FullPath = f.FullPath, Name = name, RootLabel = root.Label ?? "This PC",
                    Category = cat, SizeBytes = f.SizeBytes, AgeDays = age, IsCold = cold,
                    ModifiedIso = f.ModifiedUtc.ToString("o"),
                });
            }
        }

        // Sorts by size, largest first, and keeps 300. Files beyond the cap vanish from every
        // count and byte total in the report.
        var sorted = items.OrderByDescending(c => c.SizeBytes).Take(300).ToList();
        // Categories are listed in this fixed order, and categories with no kept items are
        // omitted.
        var cats = new[] { "videos", "installers", "images", "audio", "documents", "other" }
            .Select(cat =>
            {
                var inCat = sorted.Where(x => x.Category == cat).ToList();
                return new AdvisorCategorySummary
                {
                    Category = cat, Title = CategoryTitle(cat), Count = inCat.Count,
                    ColdCount = inCat.Count(x => x.IsCold), Bytes = inCat.Sum(x => x.SizeBytes),
                };
            })
            .Where(c => c.Count > 0)
            .ToList();

        return new StorageAdvisorReport
        {
            ScannedUtc = nowUtc,
            ReclaimableBytes = sorted.Sum(x => x.SizeBytes),
            ColdBytes = sorted.Where(x => x.IsCold).Sum(x => x.SizeBytes),
            TotalCandidates = sorted.Count,
            Drives = drives,
            Categories = cats,
            Items = sorted,
        };
    }

    /// <summary>
    /// Maps the vault vocabulary onto advisor categories. "archives" becomes "installers", and any
    /// other or unknown vault category becomes "other".
    /// </summary>
    private static string ClassifyAdvisorCategory(string path)
    {
        var vaultCat = VaultAnalytics.ClassifyPath(path);
        if (vaultCat == "video") return "videos";
        if (vaultCat == "archives") return "installers";
        if (vaultCat == "images") return "images";
        if (vaultCat == "audio") return "audio";
        if (vaultCat == "documents") return "documents";
        return "other";
    }

    /// <summary>
    /// Any unrecognized category gets the "Other Large Files" title.
    /// </summary>
    public static string CategoryTitle(string category) => category switch
    {
        "videos" => "Large Videos & Renders",
        "installers" => "Archives & Installers",
        "images" => "Photos & Design Files",
        "audio" => "Audio & Stems",
        "documents" => "Documents & Decks",
        _ => "Other Large Files",
    };

    // Fast, path-only detection of a different cloud-sync app's folder (OneDrive / Dropbox /
    // Google Drive / iCloud Drive).
    private static bool IsOtherCloudSyncPath(string fullPath)
    {
        // Forward slashes are turned into backslashes first. Each folder name then matches only as
        // a complete path segment, case-insensitively, anywhere in the path.
        var n = fullPath.Replace('/', '\\');
        return n.IndexOf(@"\OneDrive\", StringComparison.OrdinalIgnoreCase) >= 0
            || n.IndexOf(@"\Dropbox\", StringComparison.OrdinalIgnoreCase) >= 0
            || n.IndexOf(@"\Google Drive\", StringComparison.OrdinalIgnoreCase) >= 0
            || n.IndexOf(@"\iCloudDrive\", StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
