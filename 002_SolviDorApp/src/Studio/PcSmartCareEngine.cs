/*
 * Scans the user's profile and app data folders and reports what could be reclaimed, filling one
 * FullCheckupReport section by section, each followed by its byte total. The file helpers read
 * each folder listing inside a try block, so an unreadable folder yields nothing instead of
 * throwing. IsSafeReclaimTrashPath also filters the scan itself, so cache and leftover folders are
 * offered only if that same check accepts them. Only SyncSkillsTwoWay, through CopyTree, writes
 * anything, and it never overwrites an existing file.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using SolviDor.Core.Studio;

namespace SolviDor.App.Studio;

/// <summary>
/// The PC checkup behind Smart Care: known caches, duplicate downloads, old clutter on the
/// Desktop and in Downloads, dormant code repositories and their build output, leftovers of
/// uninstalled apps, broken startup entries and the _SKILLS alignment. It only reads; the Studio
/// recycles what the user approves, through <see cref="IsSafeReclaimTrashPath"/>.
/// </summary>
internal static class PcSmartCareEngine
{
    /// <summary>
    /// 20L &lt;&lt; 20 is 20 × 1,048,576 = 20,971,520 bytes; a cache measured below that is not
    /// reported.
    /// </summary>
    private const long JunkThreshold = 20L << 20;
    /// <summary>
    /// Names treated as rebuildable output: measured as a dormant repo's artifacts, ignored when
    /// finding a repo's last write, and accepted for recycling beside a .git folder. Matching is
    /// case-sensitive, because the array's Contains is used.
    /// </summary>
    private static readonly string[] ArtifactDirs = ["node_modules", "bin", "obj", "target", "dist", "build", ".venv", "venv", "__pycache__", ".gradle", ".next"];
    /// <summary>
    /// The lazy base keeps the shortest name whose copy suffix sits right before the last
    /// extension: "report (1).pdf" gives base "report" and ext ".pdf"; "a (1) (2).txt" gives base
    /// "a (1)"; "notes - Copy" gives base "notes" and no ext.
    /// </summary>
    private static readonly Regex CopySuffix = new(@"^(?<base>.+?)( \(\d+\)| - Copy)(?<ext>\.[^.]*)?$", RegexOptions.CultureInvariant);

    /// <summary>
    /// nowUtc is the single clock for every age test, so all sections of one report measure age
    /// from the same instant.
    /// </summary>
    public static FullCheckupReport RunCheckup(string syncRoot, string driveFolderName, string dataFolder, string agentWorkspace,
        long coldBytes, Func<IReadOnlyList<BrokenStartupItem>> scanStartup, Func<HashSet<string>> installedAppNames, DateTime nowUtc)
    {
        // A negative coldBytes is clamped to zero.
        var report = new FullCheckupReport { ScannedAtUtc = nowUtc.ToString("o"), ColdMovableBytes = Math.Max(0, coldBytes) };
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        // Caches that apps rebuild on their own.
        void Junk(string id, string label, string path, string category, string? app)
        {
            // The safety test runs before measuring, so a folder that could not be recycled later
            // is never timed or reported; a missing folder is skipped silently.
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path) || !IsSafeReclaimTrashPath(path, syncRoot, dataFolder)) return;
            // With an 800 ms budget and depth 40, a very large cache can be undercounted, which
            // may leave it under the threshold.
            var size = MeasureDirectoryFast(path, 800, 40);
            if (size < JunkThreshold) return;
            report.SafeJunkItems.Add(new StorageAuditItem
            {
                Id = id, Label = label, Path = path, SizeBytes = size, Category = category, Safety = "safe",
                ReclaimStrategy = "recycle", CanTrashDirectly = true, OpenAppName = app,
            });
        }

        // GetTempPath ends with a separator; trimming it gives the same form that the safety
        // check's normalization produces.
        Junk("junk_system_temp", "Temporary files", Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar), "system", null);
        Junk("junk_crash_dumps", "Crash dumps", Path.Combine(local, "CrashDumps"), "system", null);
        Junk("junk_inet_cache", "Internet cache", Path.Combine(local, "Microsoft", "Windows", "INetCache"), "system", null);
        Junk("junk_chrome_cache", "Chrome cache", Path.Combine(local, "Google", "Chrome", "User Data", "Default", "Cache"), "browser", "chrome");
        Junk("junk_edge_cache", "Edge cache", Path.Combine(local, "Microsoft", "Edge", "User Data", "Default", "Cache"), "browser", "msedge");
        Junk("junk_teams_cache", "Teams cache", Path.Combine(roaming, "Microsoft", "Teams", "Cache"), "app", "Teams");
        Junk("junk_slack_cache", "Slack cache", Path.Combine(roaming, "Slack", "Cache"), "app", "slack");
        Junk("junk_discord_cache", "Discord cache", Path.Combine(roaming, "discord", "Cache"), "app", "Discord");
        Junk("junk_vscode_cache", "VS Code cache", Path.Combine(roaming, "Code", "Cache"), "developer", "Code");
        Junk("junk_npm_cache", "npm cache", Path.Combine(local, "npm-cache"), "developer", null);
        Junk("junk_pip_cache", "pip cache", Path.Combine(local, "pip", "Cache"), "developer", null);
        Junk("junk_nuget_cache", "NuGet HTTP cache", Path.Combine(local, "NuGet", "v3-cache"), "developer", null);
        // The total is summed after every Junk call, so it covers only items that passed both the
        // safety and the size test.
        report.SafeJunkBytes = report.SafeJunkItems.Sum(i => i.SizeBytes);

        // Downloads: "name (1).ext" and "name - Copy.ext" next to a same-size, same-content original.
        var downloads = Path.Combine(home, "Downloads");
        // Only the top level of Downloads is read, at most its first 2000 files.
        foreach (var f in Files(downloads))
        {
            var m = CopySuffix.Match(f.Name);
            if (!m.Success) continue;
            // The original is the same name without the suffix, in the same folder: "setup
            // (2).exe" looks for "setup.exe".
            var original = new FileInfo(Path.Combine(downloads, m.Groups["base"].Value + m.Groups["ext"].Value));
            // Sizes are compared and cloud placeholders skipped before any file is read, so a
            // placeholder is never pulled down by hashing and only equal-size pairs get hashed.
            if (!original.Exists || original.Length != f.Length || IsCloudStubOrReparse(f) || IsCloudStubOrReparse(original)) continue;
            var digest = Digest(f.FullName);
            // Both files are hashed in full with SHA-256; if either read fails, the digest is null
            // and the pair is dropped.
            if (digest == null || digest != Digest(original.FullName)) continue;
            report.DuplicateDownloads.Add(new DuplicateDownloadItem
            {
                Name = f.Name, Path = f.FullName, OriginalPath = original.FullName, OriginalName = original.Name, SizeBytes = f.Length, Digest = digest,
            });
        }

        report.DuplicateDownloadsBytes = report.DuplicateDownloads.Sum(d => d.SizeBytes);

        // Clutter: files untouched for 30+ days on the Desktop and in Downloads.
        var duplicates = new HashSet<string>(report.DuplicateDownloads.Select(d => d.Path), StringComparer.OrdinalIgnoreCase);
        foreach (var folder in new[] { downloads, Path.Combine(home, "Desktop") })
        {
            foreach (var f in Files(folder))
            {
                // Whole days, truncated: 29.9 days becomes 29 and the file is not yet clutter.
                var age = (int)(nowUtc - f.LastWriteTimeUtc).TotalDays;
                // Empty files, duplicates and cloud placeholders are skipped whatever their age.
                if (age < 30 || f.Length == 0 || duplicates.Contains(f.FullName) || IsCloudStubOrReparse(f)) continue;
                var ext = f.Extension.ToLowerInvariant();
                // Shortcuts and folder settings files are never treated as clutter.
                if (ext is ".lnk" or ".url" or ".ini") continue;
                // Installers are proposed for the trash; every other file is proposed for the
                // vault folder that VaultFolderFor picks by extension.
                var installer = ext is ".exe" or ".msi" or ".msix" or ".appx";
                report.ClutterItems.Add(new ClutterRouteItem
                {
                    Id = "clutter_" + ShortHash(f.FullName), Name = f.Name, SourcePath = f.FullName, SourceFolder = Path.GetFileName(folder),
                    SizeBytes = f.Length, AgeDays = age, Action = installer ? "trash_installer" : "move_to_vault",
                    SuggestedVaultDestination = installer ? null! : VaultFolderFor(ext),
                    Reason = installer ? $"Installer not opened for {age} days" : $"Not opened for {age} days",
                });
            }
        }

        report.ClutterBytes = report.ClutterItems.Sum(c => c.SizeBytes);

        // Repositories nobody touched for 60+ days, with their rebuildable output.
        foreach (var parent in new[] { "source/repos", "repos", "code", "dev", "Projects", "src", "GitHub" }.Select(p => Path.Combine(home, p)).Where(Directory.Exists))
        {
            // A direct subfolder counts as a repository only if it holds a .git folder; at most
            // 200 are taken per parent, and nothing deeper is searched.
            foreach (var repo in SafeDirs(parent).Where(d => Directory.Exists(Path.Combine(d.FullName, ".git"))).Take(200))
            {
                var touched = LastTouchedUtc(repo);
                // Idle days are truncated like the clutter age; the cutoff is 60.
                var idle = (int)(nowUtc - touched).TotalDays;
                if (idle < 60) continue;
                var artifacts = ArtifactDirs.Select(a => Path.Combine(repo.FullName, a)).Where(Directory.Exists).ToList();
                // Each artifact folder is measured with a 300 ms budget, so the sum is a lower
                // bound for large outputs.
                var artifactBytes = artifacts.Sum(a => MeasureDirectoryFast(a, 300, 40));
                var git = Path.Combine(repo.FullName, ".git");
                var head = ReadText(Path.Combine(git, "HEAD"));
                // "ref: refs/heads/main" minus its first 16 characters gives "main"; a detached
                // HEAD holding a commit hash gives null.
                var branch = head.StartsWith("ref: refs/heads/", StringComparison.Ordinal) ? head.Substring(16).Trim() : null;
                // This is the loose ref file's commit hash; it is empty when there is no branch or
                // no such file.
                var localRef = branch == null ? "" : ReadText(Path.Combine(git, "refs", "heads", branch)).Trim();
                // A repo counts as unpushed when the local hash differs from the origin ref; if
                // that origin file is absent, ReadText gives "" and any local hash counts. With no
                // branch the result is false.
                var unpushed = localRef.Length > 0 && localRef != ReadText(Path.Combine(git, "refs", "remotes", "origin", branch!)).Trim();
                // Files written after the index last changed: work not yet committed.
                var dirty = File.Exists(Path.Combine(git, "index")) && File.GetLastWriteTimeUtc(Path.Combine(git, "index")) < touched.AddMinutes(-1);
                // IsCleanToArchive is true only when both flags are false; the whole repo is
                // measured with a larger budget, 600 ms and depth 60.
                report.DormantRepos.Add(new DormantRepoFinding
                {
                    Name = repo.Name, RepoPath = repo.FullName, LastTouchedDaysAgo = idle, TotalBytes = MeasureDirectoryFast(repo.FullName, 600, 60),
                    ArtifactBytes = artifactBytes, HasUncommittedChanges = dirty, HasUnpushedCommits = unpushed, BranchName = branch,
                    IsCleanToArchive = !dirty && !unpushed, ArtifactPaths = artifacts,
                });
            }
        }

        report.RepoArtifactBytes = report.DormantRepos.Sum(r => r.ArtifactBytes);

        // Leftovers: app data folders (90+ days idle, 50 MB+) that match no installed app.
        var installed = installedAppNames() ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // These folder names are never reported as leftovers, whatever their age or size; case is
        // ignored.
        var keep = new HashSet<string>(["Microsoft", "Packages", "Temp", "Programs", "Google", "Mozilla", "npm-cache", "pip", "NuGet", "CrashDumps", "D3DSCache", "SolviDor", "Apple", "Adobe"], StringComparer.OrdinalIgnoreCase);
        // Only direct subfolders of local and roaming app data are checked.
        foreach (var dir in new[] { local, roaming }.Where(Directory.Exists).SelectMany(SafeDirs))
        {
            if (keep.Contains(dir.Name) || dir.Name.StartsWith(".", StringComparison.Ordinal) || IsCloudStubOrReparse(dir)) continue;
            // A folder belongs to an installed app when either name contains the other, ignoring
            // case: "Zoom" matches "Zoom Workplace".
            if (installed.Any(n => n.IndexOf(dir.Name, StringComparison.OrdinalIgnoreCase) >= 0 || dir.Name.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0)) continue;
            // The age comes from the folder's own write time, which changes only when entries
            // directly inside it are added, removed or renamed.
            if ((nowUtc - dir.LastWriteTimeUtc).TotalDays < 90 || !IsSafeReclaimTrashPath(dir.FullName, syncRoot, dataFolder)) continue;
            var size = MeasureDirectoryFast(dir.FullName, 300, 30);
            // 50L << 20 is 52,428,800 bytes.
            if (size < 50L << 20) continue;
            report.OrphanedLeftovers.Add(new AppFootprintItem
            {
                Name = dir.Name, Path = dir.FullName, SupportAndCacheBytes = size, IsOrphanedLeftover = true, SupportPaths = [dir.FullName],
            });
        }

        report.OrphanedLeftoverBytes = report.OrphanedLeftovers.Sum(o => o.TotalBytes);

        // A null result from the startup scan becomes an empty list.
        report.BrokenStartupItems = (scanStartup() ?? Array.Empty<BrokenStartupItem>()).ToList();
        report.BrokenStartupBytes = report.BrokenStartupItems.Sum(b => b.FileSizeBytes);

        // winget counts as installed when it sits in any PATH folder or in the WindowsApps folder
        // under local app data.
        report.Toolchain = new ToolchainUpdateStatus { WingetInstalled = OnPath("winget.exe") || File.Exists(Path.Combine(local, "Microsoft", "WindowsApps", "winget.exe")) };

        // Skills in the vault's _SKILLS against the agent workspace; the vault's _SORT intake.
        var driveRoot = Path.Combine(syncRoot ?? "", driveFolderName ?? "");
        var cloud = SkillNames(Path.Combine(driveRoot, "_SKILLS"));
        var localSkills = SkillNames(Path.Combine(agentWorkspace ?? "", ".claude", "skills"));
        // Both name lists come from set differences that ignore case; SortIntakeCount counts the
        // files and folders directly in _SORT.
        report.SkillsAndRouting = new SkillsAndRoutingReport
        {
            LocalCustomSkillsCount = localSkills.Count,
            CloudSkillsCount = cloud.Count,
            UnsyncedToCloudNames = localSkills.Except(cloud, StringComparer.OrdinalIgnoreCase).ToList(),
            UnsyncedToLocalNames = cloud.Except(localSkills, StringComparer.OrdinalIgnoreCase).ToList(),
            SortIntakeCount = Directory.Exists(Path.Combine(driveRoot, "_SORT")) ? Directory.EnumerateFileSystemEntries(Path.Combine(driveRoot, "_SORT")).Count() : 0,
        };
        return report;
    }

    /// <summary>Running processes that hold the caches the user is about to clean, one entry per app.</summary>
    public static List<RunningAppMatch> DetectRunningApps(IEnumerable<StorageAuditItem> items)
    {
        var result = new List<RunningAppMatch>();
        // Items without OpenAppName are ignored, and the rest are grouped by that name ignoring
        // case, so each app yields at most one match.
        foreach (var group in (items ?? []).Where(i => !string.IsNullOrEmpty(i.OpenAppName)).GroupBy(i => i.OpenAppName!, StringComparer.OrdinalIgnoreCase))
        {
            Process[] procs;
            // Process names have no ".exe"; if the lookup fails for one app, only that app is
            // skipped.
            try { procs = Process.GetProcessesByName(group.Key); }
            catch (Exception) { continue; }
            if (procs.Length == 0) continue;
            result.Add(new RunningAppMatch
            {
                ProcessName = group.Key, AppName = group.First().Label?.Replace(" cache", "") ?? group.Key, Pid = procs[0].Id,
                AffectedItemCount = group.Count(), AffectedBytes = group.Sum(i => i.SizeBytes),
            });
            // Each Process holds a handle, so every one found is disposed once its data is read.
            foreach (var p in procs) p.Dispose();
        }

        return result;
    }

    /// <summary>
    /// Copies each skill folder (one with a SKILL.md) that only one side has to the other side:
    /// the vault's _SKILLS and the agent workspace's .claude/skills. Returns how many were copied.
    /// </summary>
    public static int SyncSkillsTwoWay(string driveRoot, string agentWorkspace)
    {
        var cloudDir = Path.Combine(driveRoot ?? "", "_SKILLS");
        var localDir = Path.Combine(agentWorkspace ?? "", ".claude", "skills");
        // It returns 0 when the vault root is missing or the workspace is empty. A missing skills
        // folder on either side just gives an empty list, and the other side's skills are then
        // copied into it.
        if (!Directory.Exists(driveRoot) || string.IsNullOrEmpty(agentWorkspace)) return 0;
        var cloud = SkillNames(cloudDir);
        var local = SkillNames(localDir);
        var copied = 0;
        // Both name lists are built before any copy, so a folder copied in the first loop is not
        // copied back in the second.
        foreach (var name in local.Except(cloud, StringComparer.OrdinalIgnoreCase))
            if (CopyTree(Path.Combine(localDir, name), Path.Combine(cloudDir, name))) copied++;
        foreach (var name in cloud.Except(local, StringComparer.OrdinalIgnoreCase))
            if (CopyTree(Path.Combine(cloudDir, name), Path.Combine(localDir, name))) copied++;
        // Only folders that copied without error are counted; a failed copy can still leave some
        // files behind.
        return copied;
    }

    /// <summary>
    /// Whether a path may go to the Recycle Bin: only where caches, temp files and app leftovers
    /// live, inside app data, local app data or temp (never one of those roots), or what the
    /// checkup's scans name under the user profile: a repository's build output beside its .git,
    /// a copy ("name (1).ext") or an installer lying in Downloads or on the Desktop. Never a user's
    /// own folder, nothing inside the SolviDor folder or the app's data, the system or program
    /// folders, and nothing through "..".
    /// </summary>
    public static bool IsSafeReclaimTrashPath(string? path, string? syncRoot, string? dataFolder)
    {
        // Any ".." substring is refused, even inside a name such as "a..b".
        if (string.IsNullOrWhiteSpace(path) || path!.Contains("..")) return false;
        string full;
        // A path that GetFullPath rejects is refused; Norm strips trailing separators so "C:\x\"
        // and "C:\x" compare equal.
        try { full = Norm(Path.GetFullPath(path)); }
        catch (Exception) { return false; }
        // UNC paths are refused, and so is a drive root: "C:\" normalizes to "C:", which equals
        // its own normalized root.
        if (full.StartsWith(@"\\", StringComparison.Ordinal) || Norm(Path.GetPathRoot(full) ?? "") == full) return false;
        static string F(Environment.SpecialFolder f) => Environment.GetFolderPath(f);
        // The path is refused if it is one of these folders or lies under one; null or empty
        // entries are skipped by Inside.
        foreach (var blocked in new[] { syncRoot, dataFolder, F(Environment.SpecialFolder.Windows), F(Environment.SpecialFolder.ProgramFiles), F(Environment.SpecialFolder.ProgramFilesX86), F(Environment.SpecialFolder.CommonApplicationData) })
            if (Inside(full, blocked, orEqual: true)) return false;
        // A path containing $Recycle.Bin anywhere is refused, ignoring case.
        if (full.IndexOf("$Recycle.Bin", StringComparison.OrdinalIgnoreCase) >= 0) return false;
        var roots = new[] { F(Environment.SpecialFolder.LocalApplicationData), F(Environment.SpecialFolder.ApplicationData), Path.GetTempPath() };
        // The three roots themselves are refused; only things beneath them can pass.
        if (roots.Any(r => !string.IsNullOrEmpty(r) && Norm(r) == full)) return false;
        var home = F(Environment.SpecialFolder.UserProfile);
        // A root that holds the whole profile (a profile in the temp folder) does not open the profile's own folders.
        if (roots.Any(r => Inside(full, r, orEqual: false) && !(Inside(full, home, orEqual: false) && Inside(Norm(home), r, orEqual: false)))) return true;
        string name = Path.GetFileName(full), parent = Path.GetDirectoryName(full) ?? "";
        // Outside the three roots, only paths inside the profile can still pass.
        if (!Inside(full, home, orEqual: false)) return false;
        // A build folder directly beside .git passes: "~\repos\app\bin" is accepted if
        // "~\repos\app\.git" exists.
        if (ArtifactDirs.Contains(name) && Directory.Exists(Path.Combine(parent, ".git"))) return true;
        // Beyond that, only an existing file lying directly in Downloads or Desktop passes, with a
        // copy suffix or an installer extension; a folder there never passes.
        return File.Exists(full) && new[] { "Downloads", "Desktop" }.Any(n => Norm(Path.Combine(home, n)) == parent)
            && (CopySuffix.IsMatch(name) || Path.GetExtension(name).ToLowerInvariant() is ".exe" or ".msi" or ".msix" or ".appx");
    }

    /// <summary>Cloud placeholders (offline or recall-on-access) and links, which a scan must not open or follow.</summary>
    public static bool IsCloudStubOrReparse(FileSystemInfo info)
    {
        try
        {
            // These are the Windows recall-on-open and recall-on-data-access attribute bits, named
            // here because FileAttributes has no members for them.
            const FileAttributes RecallOnOpen = (FileAttributes)0x40000, RecallOnDataAccess = (FileAttributes)0x400000;
            return (info.Attributes & (FileAttributes.ReparsePoint | FileAttributes.Offline | RecallOnOpen | RecallOnDataAccess)) != 0;
        }
        catch (Exception)
        {
            // Unreadable attributes count as a stub, so scans leave such an entry alone.
            return true;
        }
    }

    /// <summary>The bytes under a folder, counted within a time budget and a depth, skipping links and cloud stubs.</summary>
    public static long MeasureDirectoryFast(string path, int budgetMs, int maxDepth)
    {
        long total = 0;
        var sw = Stopwatch.StartNew();
        // An explicit stack walks the tree depth-first without recursion.
        var stack = new Stack<(DirectoryInfo Dir, int Depth)>();
        try { stack.Push((new DirectoryInfo(path), 0)); }
        catch (Exception) { return 0; }
        // The budget is checked once per folder, so one huge folder can overrun it; when time runs
        // out, the bytes counted so far are returned, a lower bound.
        while (stack.Count > 0 && sw.ElapsedMilliseconds < budgetMs)
        {
            var (dir, depth) = stack.Pop();
            try
            {
                // If an error hits partway through a folder, the bytes already counted from it
                // stay and the rest of it is skipped.
                foreach (var e in dir.EnumerateFileSystemInfos())
                {
                    if (IsCloudStubOrReparse(e)) continue;
                    // At maxDepth a folder's files are still counted, but its subfolders are not
                    // entered.
                    if (e is FileInfo f) total += f.Length;
                    else if (e is DirectoryInfo d && depth < maxDepth) stack.Push((d, depth + 1));
                }
            }
            catch (Exception)
            {
            }
        }

        return total;
    }

    /// <summary>A stable short id of the text, the same one the rest of the Studio uses.</summary>
    public static string ShortHash(string text) => StudioParityLogic.ShortHash(text);

    /// <summary>
    /// "C:/x/" becomes "C:\x" on Windows: slashes are converted and trailing separators trimmed.
    /// </summary>
    private static string Norm(string p) => p.Replace('/', Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar, '\\');

    /// <summary>
    /// This is a prefix test that adds a separator, so "C:\Apps" is not inside "C:\App"; case is
    /// ignored, orEqual also accepts the root itself, and full must already be normalized.
    /// </summary>
    private static bool Inside(string full, string? root, bool orEqual)
    {
        if (string.IsNullOrWhiteSpace(root)) return false;
        var r = Norm(root!);
        if (r.Length == 0) return false;
        return (orEqual && string.Equals(full, r, StringComparison.OrdinalIgnoreCase))
            || full.StartsWith(r + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    private static IEnumerable<FileInfo> Files(string folder)
    {
        // ToList runs the listing inside the try, so errors surface here rather than in the
        // caller's loop; at most 2000 files are returned.
        try { return Directory.Exists(folder) ? new DirectoryInfo(folder).EnumerateFiles().Take(2000).ToList() : []; }
        catch (Exception) { return []; }
    }

    private static IEnumerable<DirectoryInfo> SafeDirs(string folder)
    {
        // Listed eagerly for the same reason as Files, with no cap.
        try { return new DirectoryInfo(folder).EnumerateDirectories().ToList(); }
        catch (Exception) { return []; }
    }

    /// <summary>
    /// Only the repo folder and its top-level entries are read, skipping build output, so a rebuild
    /// alone does not make a repo look active.
    /// </summary>
    private static DateTime LastTouchedUtc(DirectoryInfo repo)
    {
        var latest = repo.LastWriteTimeUtc;
        foreach (var e in SafeDirs(repo.FullName).Cast<FileSystemInfo>().Concat(Files(repo.FullName)))
            if (!ArtifactDirs.Contains(e.Name) && e.LastWriteTimeUtc > latest) latest = e.LastWriteTimeUtc;
        return latest;
    }

    /// <summary>
    /// A missing or unreadable file gives "".
    /// </summary>
    private static string ReadText(string path)
    {
        try { return File.Exists(path) ? File.ReadAllText(path) : ""; }
        catch (Exception) { return ""; }
    }

    /// <summary>
    /// Returns the uppercase hex SHA-256 of the whole file, or null on any read failure.
    /// </summary>
    private static string? Digest(string path)
    {
        try
        {
            using var s = File.OpenRead(path);
            return Convert.ToHexString(SHA256.HashData(s));
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The extension arrives lowercased; unknown extensions go to the "_SORT" intake.
    /// </summary>
    private static string VaultFolderFor(string ext) => ext switch
    {
        ".jpg" or ".jpeg" or ".png" or ".gif" or ".heic" or ".webp" or ".bmp" => "Pictures",
        ".mp4" or ".mov" or ".mkv" or ".avi" or ".webm" => "Videos",
        ".mp3" or ".wav" or ".flac" or ".m4a" => "Music",
        ".zip" or ".7z" or ".rar" or ".tar" or ".gz" or ".iso" => "Archives",
        ".pdf" or ".doc" or ".docx" or ".xls" or ".xlsx" or ".ppt" or ".pptx" or ".txt" or ".md" or ".csv" => "Documents",
        _ => "_SORT",
    };

    /// <summary>
    /// PATH entries are trimmed, and one that makes Combine or Exists throw counts as no match.
    /// </summary>
    private static bool OnPath(string exe) =>
        (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator).Any(d => { try { return File.Exists(Path.Combine(d.Trim(), exe)); } catch (Exception) { return false; } });

    /// <summary>
    /// A skill is a direct subfolder holding SKILL.md; placeholders and links are excluded.
    /// </summary>
    private static List<string> SkillNames(string dir) =>
        SafeDirs(dir).Where(d => File.Exists(Path.Combine(d.FullName, "SKILL.md")) && !IsCloudStubOrReparse(d)).Select(d => d.Name).ToList();

    private static bool CopyTree(string from, string to)
    {
        try
        {
            // All files are copied recursively; empty subfolders are not recreated.
            foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
            {
                // from has no trailing separator, so the relative remainder starts with one, which
                // is trimmed before combining.
                var target = Path.Combine(to, file.Substring(from.Length).TrimStart(Path.DirectorySeparatorChar, '/'));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // A file that already exists at the target is left unchanged.
                if (!File.Exists(target)) File.Copy(file, target);
            }

            return true;
        }
        catch (Exception)
        {
            // Any error stops the copy and returns false; files already copied stay.
            return false;
        }
    }
}
