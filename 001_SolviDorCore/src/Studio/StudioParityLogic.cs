/*
 * Static, stateless helpers for storage-management features, plus data classes that carry
 * analytics and search results. IsAllowedTrashPathShape works only on path strings: it applies
 * blocked-root rejections first and then a short allow-list, using EqualsOrInside for every
 * containment test. PackBubbles turns the largest nodes into circle positions on a canvas.
 * GroupAdvisorByFolder groups candidates by their parent folder, and SearchShadowPassages scores
 * passages by keyword hits. AssignDisambiguatedFolderNames builds names through SanitizeFolderName
 * and SafeSlug, so each account gets a folder name no earlier account took. EvaluateDetonationList
 * runs caller-supplied existence, verification and delete delegates over a queue and rewrites that
 * queue in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Text.Json;
using System.IO.Compression;

namespace SolviDor.Core.Studio
{
    /// <summary>Headless logic for named parity features (path safety, bubble packing, folder grouping, search ranking, scheduling).</summary>
    public static class StudioParityLogic
    {
        /// <summary>
        /// Takes the SHA-256 of the UTF-8 text, hex-encodes it, and keeps the first 12 characters
        /// in lower case; null is hashed as if it were empty text.
        /// </summary>
        public static string ShortHash(string text) =>
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text ?? "")))[..12].ToLowerInvariant();

        /// <summary>
        /// Leaf folder names that are allowed as trash targets wherever they sit, as long as the
        /// earlier reject checks in IsAllowedTrashPathShape passed; matching ignores case.
        /// </summary>
        private static readonly HashSet<string> RepoArtifactNames = new(StringComparer.OrdinalIgnoreCase)
        {
            "node_modules", ".next", ".turbo", ".build", "target", ".venv", "venv", "__pycache__", "dist", "bin", "obj"
        };

        /// <summary>
        /// Matches Explorer-style duplicate stems such as "report - Copy", "report copy" or "report
        /// (2)"; the bracket form needs no leading space, so "report(3)" also matches.
        /// </summary>
        public static bool HasCopySuffix(string stem)
        {
            // Null and empty stems are never treated as copies.
            if (string.IsNullOrEmpty(stem)) return false;
            return stem.EndsWith(" - Copy", StringComparison.OrdinalIgnoreCase)
                   || stem.EndsWith(" copy", StringComparison.OrdinalIgnoreCase)
                   || Regex.IsMatch(stem, @"\(\d+\)$");
        }

        /// <summary>
        /// Rejection rules run before any allow rule, so a blocked root always wins; for example a
        /// node_modules folder under Program Files is refused. A path that matches no allow rule is
        /// refused.
        /// </summary>
        public static bool IsAllowedTrashPathShape(
            string candidateFullPath,
            string syncRootPath,
            string solviDorDataFolder,
            string userProfilePath,
            string localAppDataPath,
            string roamingAppDataPath,
            string tempDirPath,
            string windowsDirPath,
            string programFilesPath,
            string programFilesX86Path)
        {
            if (string.IsNullOrWhiteSpace(candidateFullPath)) return false;
            // Any ".." substring is refused, including a harmless name like "a..b", so relative
            // traversal cannot slip past the prefix checks.
            if (candidateFullPath.Contains("..")) return false;

        // Normalises to backslashes without a trailing separator, which is the form EqualsOrInside
        // expects its candidate in.
        var c = candidateFullPath.Replace('/', '\\').TrimEnd('\\');
        // Drive roots end up at three characters or fewer ("C:\" becomes "C:"), so they are
        // refused.
        if (c.Length <= 3) return false;

        if (EqualsOrInside(c, windowsDirPath) || EqualsOrInside(c, programFilesPath) || EqualsOrInside(c, programFilesX86Path))
            return false;

        // Only the profile folder itself is refused here; its subfolders fall through to the allow
        // rules below.
        if (!string.IsNullOrWhiteSpace(userProfilePath) &&
            string.Equals(c, userProfilePath.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            return false;

        // The sync root and the app's own data folder are refused together with everything under
        // them.
        if (EqualsOrInside(c, syncRootPath) || EqualsOrInside(c, solviDorDataFolder))
            return false;

        // A recycle-bin segment anywhere in the path refuses it, whatever the root.
        if (c.IndexOf("$Recycle.Bin", StringComparison.OrdinalIgnoreCase) >= 0)
            return false;

        int lastSlash = c.LastIndexOf('\\');
        var leaf = lastSlash >= 0 ? c[(lastSlash + 1)..] : c;

        // Artifact folders pass on their leaf name alone, for example "D:\work\app\node_modules"
        // on any drive.
        if (RepoArtifactNames.Contains(leaf))
            return true;

        var temp = (tempDirPath ?? "").TrimEnd('\\');
        // Allows contents of the temp folder, but not the temp folder itself.
        if (temp.Length > 0 && EqualsOrInside(c, temp) && !string.Equals(c, temp, StringComparison.OrdinalIgnoreCase))
            return true;

        var profile = (userProfilePath ?? "").TrimEnd('\\');
        if (profile.Length > 0)
        {
            var downloads = profile + "\\Downloads";
            // Allows files and folders inside Downloads, but not Downloads itself.
            if (EqualsOrInside(c, downloads) && !string.Equals(c, downloads, StringComparison.OrdinalIgnoreCase))
                return true;

            // Unlike Downloads, each of these tool folders is allowed as a whole, including the
            // folder itself.
            string[] agentDotFolders = [".claude", ".codex", ".gemini", ".npm", ".bun", ".cargo", ".gradle", ".cache"];
            foreach (var name in agentDotFolders)
            {
                var sub = profile + "\\" + name;
                if (EqualsOrInside(c, sub))
                    return true;
            }
        }

        var local = (localAppDataPath ?? "").TrimEnd('\\');
        // Local and roaming app-data roots follow the same rule as temp: their contents are
        // allowed, the roots themselves are not.
        if (local.Length > 0 && EqualsOrInside(c, local) && !string.Equals(c, local, StringComparison.OrdinalIgnoreCase))
            return true;

        var roaming = (roamingAppDataPath ?? "").TrimEnd('\\');
        if (roaming.Length > 0 && EqualsOrInside(c, roaming) && !string.Equals(c, roaming, StringComparison.OrdinalIgnoreCase))
            return true;

        return false;
    }

        /// <summary>
        /// Case-insensitive containment test. Adding the separator keeps "C:\Temp2" from counting
        /// as inside "C:\Temp". Only the root is normalised here, so the candidate must already use
        /// backslashes with no trailing one.
        /// </summary>
        public static bool EqualsOrInside(string candidate, string root)
        {
            // A missing root never contains anything, so an unknown special folder simply turns
            // its rule off.
            if (string.IsNullOrWhiteSpace(root)) return false;
            var r = root.Replace('/', '\\').TrimEnd('\\');
            if (r.Length == 0) return false;
            return string.Equals(candidate, r, StringComparison.OrdinalIgnoreCase)
                   || candidate.StartsWith(r + "\\", StringComparison.OrdinalIgnoreCase);
        }

        // -------------------------------------------------------------
        // PARITY 2 — PACK BUBBLES
        // -------------------------------------------------------------
        public static List<PackedBubbleItem> PackBubbles(IEnumerable<SpaceLensNode> nodes, double width, double height)
        {
            // Keeps at most the 42 largest nodes with a positive size, largest first; index 0
            // becomes the central bubble.
            var items = (nodes ?? Enumerable.Empty<SpaceLensNode>()).Where(n => n != null && n.SizeBytes > 0).OrderByDescending(n => n.SizeBytes).Take(42).ToList();
            var placed = new List<PackedBubbleItem>();
            if (items.Count == 0) return placed;

            // The canvas is treated as at least 320x240, and 44% of its area is shared out among
            // the bubbles in proportion to their bytes.
            double usableArea = (Math.Max(320, width) * Math.Max(240, height)) * 0.44;
            // The floor of 1 avoids division by zero in Radius.
            double totalBytes = Math.Max(1, items.Sum(n => n.SizeBytes));
            double maxR = Math.Min(Math.Max(320, width), Math.Max(240, height)) * 0.34;

            // Turns an area share into a radius through sqrt(A/π), clamped to the range [18,
            // maxR]. For an 800x600 canvas, 25% of 211200 gives sqrt(52800/π), about 129.6, which
            // is under maxR = 204.
            double Radius(SpaceLensNode n)
            {
                double a = Math.Sqrt(usableArea * (n.SizeBytes / totalBytes) / Math.PI);
                return Math.Max(18, Math.Min(maxR, a));
            }

            var radii = items.Select(n => Radius(n)).ToArray();
            // This is the total circle area, despite its name; the minimum radii can push it above
            // the 44% target.
            double radiusSum = radii.Sum(r => Math.PI * r * r);
            double radiusBudget = Math.Max(320, width) * Math.Max(240, height) * 0.56;
            if (radiusSum > radiusBudget && radiusSum > 0)
            {
                // Scaling every radius by sqrt(budget/sum) scales the total area down to 56% of
                // the canvas. The 14-pixel floor can leave small bubbles slightly above that
                // share.
                var shrink = Math.Sqrt(radiusBudget / radiusSum);
                for (int i = 0; i < radii.Length; i++)
                    radii[i] = Math.Max(14, radii[i] * shrink);
            }

            double aspect = Math.Max(320, width) / Math.Max(240, height);
            for (int idx = 0; idx < items.Count; idx++)
            {
                var node = items[idx];
                double r = radii[idx];
                if (idx == 0)
                {
                    placed.Add(new() { Id = node.Id, Node = node, CenterX = 0, CenterY = 0, Radius = r });
                    continue;
                }

                // About 2.39996 rad is the golden angle, so successive bubbles start their search
                // in well-spread directions.
                double angle = idx * 2.39996;
                // The starting distance just clears the central bubble, with a 5-unit gap.
                double dist = placed[0].Radius + r + 5;
                // X is stretched by the canvas aspect ratio so the cluster fills wide canvases;
                // collision tests use these stretched coordinates.
                double x = Math.Cos(angle) * dist * aspect;
                double y = Math.Sin(angle) * dist;

                // Spirals outward by 0.34 rad and 0.85 units per attempt. If all 720 attempts
                // collide, the bubble keeps its first tried position even though it overlaps.
                for (int attempt = 0; attempt < 720; attempt++)
                {
                    double tryX = Math.Cos(angle) * dist * aspect;
                    double tryY = Math.Sin(angle) * dist;
                    bool collide = false;
                    for (int k = 0; k < placed.Count; k++)
                    {
                        var q = placed[k];
                        double dx = tryX - q.CenterX;
                        double dy = tryY - q.CenterY;
                        double minGap = r + q.Radius + 5;
                        // Compares squared distances, so no square root is needed per pair.
                        if (dx * dx + dy * dy < minGap * minGap)
                        {
                            collide = true;
                            break;
                        }
                    }
                    if (!collide)
                    {
                        x = tryX;
                        y = tryY;
                        break;
                    }
                    angle += 0.34;
                    dist += 0.85;
                }

                placed.Add(new() { Id = node.Id, Node = node, CenterX = x, CenterY = y, Radius = r });
            }

            double minX = placed.Min(b => b.CenterX - b.Radius);
            double maxX = placed.Max(b => b.CenterX + b.Radius);
            double minY = placed.Min(b => b.CenterY - b.Radius);
            double maxY = placed.Max(b => b.CenterY + b.Radius);
            double bw = Math.Max(1, maxX - minX), bh = Math.Max(1, maxY - minY);
            // The scale only ever shrinks (it is capped at 1.0) so the bounding box fits inside
            // the canvas with 12 units of margin on each side.
            double scale = Math.Min(1.0, Math.Min((Math.Max(320, width) - 24) / bw, (Math.Max(240, height) - 24) / bh));
            double cx = (minX + maxX) / 2.0, cy = (minY + maxY) / 2.0;

            foreach (var pb in placed)
            {
                // Recentres the bounding box on the canvas and rounds to 0.1.
                pb.CenterX = Math.Round((Math.Max(320, width) / 2.0) + (pb.CenterX - cx) * scale, 1);
                pb.CenterY = Math.Round((Math.Max(240, height) / 2.0) + (pb.CenterY - cy) * scale, 1);
                // The radius floor of 12 is applied after scaling, so very small bubbles may grow
                // slightly beyond their scaled size.
                pb.Radius = Math.Max(12, Math.Round(pb.Radius * scale, 1));
            }
            return placed;
        }

        // -------------------------------------------------------------
        // PARITY 3 — ADVISOR GROUP BY FOLDER
        // -------------------------------------------------------------
        public static List<AdvisorSubfolderGroup> GroupAdvisorByFolder(IEnumerable<AdvisorCandidateItem> items, string? userProfilePath = null)
        {
            // The profile is normalised once so the "~" display prefix can be tested against every
            // folder.
            var profile = (userProfilePath ?? "").Replace('/', '\\').TrimEnd('\\');
            return (items ?? Enumerable.Empty<AdvisorCandidateItem>())
                .Where(i => i != null && !string.IsNullOrEmpty(i.FullPath))
                .GroupBy(i =>
                {
                    // The key is the parent folder. Paths with no separator, or whose only
                    // separator is at index 0, get an empty key and are dropped by the next
                    // filter. Grouping ignores case, so the key keeps the spelling of the first
                    // item seen.
                    var p = i.FullPath.Replace('/', '\\');
                    var last = p.LastIndexOf('\\');
                    return last > 0 ? p[..last] : "";
                }, StringComparer.OrdinalIgnoreCase)
                .Where(g => !string.IsNullOrEmpty(g.Key))
                .Select(g =>
                {
                    var folderPath = g.Key;
                    // Folders under the profile show as "~\..."; for example, with profile
                    // "C:\Users\me", the folder "C:\Users\me\Docs" shows as "~\Docs".
                    var display = !string.IsNullOrEmpty(profile) && folderPath.StartsWith(profile + "\\", StringComparison.OrdinalIgnoreCase)
                        ? "~\\" + folderPath[(profile.Length + 1)..]
                        : folderPath;
                    // Items are sorted largest first within each group; the groups themselves are
                    // then ordered by total bytes.
                    var list = g.OrderByDescending(x => x.SizeBytes).ToList();
                    var last = folderPath.LastIndexOf('\\');
                    // The folder name is the last path segment; the full path is used if there is
                    // no separator.
                    var name = last >= 0 && last < folderPath.Length - 1 ? folderPath[(last + 1)..] : folderPath;
                    return new AdvisorSubfolderGroup
                    {
                        FolderName = name,
                        FolderPath = folderPath,
                        DisplayPath = display,
                        TotalBytes = list.Sum(x => x.SizeBytes),
                        FileCount = list.Count,
                        Items = list
                    };
                })
                .OrderByDescending(g => g.TotalBytes)
                .ToList();
        }

        // -------------------------------------------------------------
        // PARITY 4 — FOLDER NAME HELPERS
        // -------------------------------------------------------------
        public static string SanitizeFolderName(string? input)
        {
            // Null or whitespace-only input returns an empty string, which callers treat as "no
            // usable name".
            if (string.IsNullOrWhiteSpace(input)) return "";
            var sb = new StringBuilder();
            // Path-illegal characters plus both quote marks are dropped outright rather than
            // replaced.
            const string invalid = "/:\\\"'<>|?*";
            foreach (char ch in input)
            {
                // Tabs and newlines are control characters, so they are removed here before the
                // whitespace rule below can turn them into spaces.
                if (char.IsControl(ch) || invalid.IndexOf(ch) >= 0) continue;
                if (char.IsWhiteSpace(ch)) { sb.Append(' '); continue; }
                sb.Append(ch);
            }
            // Collapses runs of spaces and trims spaces and dots from both ends. For example, "
            // My: Vault.. " becomes "My Vault".
            var s = Regex.Replace(sb.ToString(), @"\s+", " ").Trim(' ', '.');
            // Cuts to 80 characters, then trims again so the cut cannot leave a trailing space or
            // dot.
            return s.Length <= 80 ? s : s[..80].Trim(' ', '.');
        }

        /// <summary>
        /// Keeps only ASCII lowercase letters and digits, up to maxLen. If nothing survives, it
        /// falls back to ShortHash, so the result is never empty.
        /// </summary>
        public static string SafeSlug(string? accountId, int maxLen = 16)
        {
            var sb = new StringBuilder();
            foreach (char ch in (accountId ?? "").ToLowerInvariant())
            {
                if (ch is >= 'a' and <= 'z' || ch is >= '0' and <= '9') sb.Append(ch);
                if (sb.Length >= maxLen) break;
            }
            if (sb.Length > 0) return sb.ToString();
            // A null id is hashed as "acct", so every null id gets the same slug.
            return ShortHash(accountId ?? "acct");
        }

        /// <summary>
        /// Names no account folder may take; they seed the used set in
        /// AssignDisambiguatedFolderNames.
        /// </summary>
        private static readonly HashSet<string> ReservedVaultNames = new(StringComparer.OrdinalIgnoreCase)
        {
            "my drive", "primary drive", "_system", ".trash", "con", "prn", "aux", "nul"
        };

        /// <summary>
        /// Order matters: accounts earlier in the list claim names first. The comparison ignores
        /// case, and each account's ResolvedFolderName is overwritten.
        /// </summary>
        public static void AssignDisambiguatedFolderNames(IList<SecondarySolviDorAccount>? accounts)
        {
            var used = new HashSet<string>(ReservedVaultNames, StringComparer.OrdinalIgnoreCase);
            foreach (var acct in accounts ?? Array.Empty<SecondarySolviDorAccount>())
            {
                // The base name comes from the label, then the email, then "Account " plus an
                // 8-character slug of the id.
                var baseName = SanitizeFolderName(!string.IsNullOrWhiteSpace(acct.Label) ? acct.Label :
                    !string.IsNullOrWhiteSpace(acct.Email) ? acct.Email :
                    "Account " + SafeSlug(acct.Id, 8));
                // Empty or reserved results fall back to one fixed name shared by all such
                // accounts, so the disambiguation below separates them.
                if (string.IsNullOrEmpty(baseName) || ReservedVaultNames.Contains(baseName)) baseName = "Secondary Vault";

                string? chosen = null;
                // Tried in order: the plain base, the base with the email, then the base with the
                // id slug. The email entry is null when there is no email and is skipped.
                string[] candidates =
                {
                    baseName,
                    !string.IsNullOrWhiteSpace(acct.Email) ? SanitizeFolderName(baseName + " - " + acct.Email) : null!,
                    SanitizeFolderName(baseName + " (" + SafeSlug(acct.Id, 8) + ")"),
                };
                foreach (var cand in candidates)
                {
                    if (!string.IsNullOrEmpty(cand) && !used.Contains(cand)) { chosen = cand; break; }
                }
                // The last resort appends 2, 3, ... until a name is free. These names are not
                // passed through SanitizeFolderName or the 80-character cap.
                int n = 2;
                while (chosen == null)
                {
                    var cand = baseName + " " + n;
                    if (!used.Contains(cand)) chosen = cand;
                    n++;
                }
                // Recording the choice is what stops later accounts in the list from reusing it.
                used.Add(chosen);
                acct.ResolvedFolderName = chosen;
            }
        }

        /// <summary>
        /// These patterns are anchored shape checks; they accept or reject a whole field, with no
        /// partial matches.
        /// </summary>
        private static readonly Regex IdShape = new(@"^[A-Za-z0-9._-]{1,128}$", RegexOptions.CultureInvariant);
        private static readonly Regex AccessKeyShape = new(@"^[A-Za-z0-9_-]{8,64}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Accepts only https with host characters, an optional port of up to 5 digits, and an
        /// optional simple path, so query strings and user-info parts fail.
        /// </summary>
        private static readonly Regex EndpointShape = new(@"^https://[A-Za-z0-9.-]+(:[0-9]{1,5})?(/[A-Za-z0-9._~/-]*)?$", RegexOptions.CultureInvariant);
        private static readonly Regex BucketPrefixShape = new(@"^[A-Za-z0-9._/-]{1,384}$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Throws ArgumentException naming the first field that fails, in the order id, key,
        /// endpoint, prefix. On success it rewrites BucketAndPrefix in trimmed form.
        /// </summary>
        public static void ValidateSecondaryAccountCandidate(SecondarySolviDorAccount? candidate, string? primaryAccountEmail)
        {
            if (candidate == null) throw new ArgumentException("Missing account details.");
            if (!IdShape.IsMatch(candidate.Id ?? "")) throw new ArgumentException("Invalid account identifier.");
            if (!AccessKeyShape.IsMatch(candidate.AccessKeyId ?? "")) throw new ArgumentException("Invalid access key identifier.");
            if (!EndpointShape.IsMatch(candidate.Endpoint ?? "")) throw new ArgumentException("Invalid storage endpoint.");
            // Leading and trailing spaces and slashes are removed before matching, so
            // "/bucket/dir/" is stored as "bucket/dir".
            var pref = (candidate.BucketAndPrefix ?? "").Trim(' ', '/');
            // The shape pattern allows dots, so ".." is rejected separately.
            if (pref.Contains("..") || !BucketPrefixShape.IsMatch(pref)) throw new ArgumentException("Invalid bucket prefix.");
            candidate.BucketAndPrefix = pref;

            // The primary-email clash is checked last and uses a different exception type, so
            // callers can tell it apart from a malformed-field error.
            if (!string.IsNullOrWhiteSpace(primaryAccountEmail) && !string.IsNullOrWhiteSpace(candidate.Email)
                && string.Equals(primaryAccountEmail.Trim(), candidate.Email.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("That SolviDor account is already signed in as your primary account.");
        }

        // -------------------------------------------------------------
        // PARITY 5 — CONNECTED SHADOW INDEX RANKING
        // -------------------------------------------------------------
        public static List<ShadowIndexPassage> SearchShadowPassages(IEnumerable<ShadowIndexPassage> passages, string? query, int limit = 15)
        {
            var q = (query ?? "").Trim().ToLowerInvariant();
            // Queries shorter than 2 characters after trimming return an empty list without
            // scanning.
            if (q.Length < 2) return new List<ShadowIndexPassage>();
            // Terms are runs of at least 2 ASCII letters or digits, de-duplicated; punctuation
            // splits terms, so "a-b" yields none.
            var terms = Regex.Matches(q, @"[a-z0-9]{2,}").Cast<Match>().Select(m => m.Value).Distinct().ToArray();
            if (terms.Length == 0) return new List<ShadowIndexPassage>();

            var scored = new List<Tuple<int, ShadowIndexPassage>>();
            foreach (var p in passages ?? Enumerable.Empty<ShadowIndexPassage>())
            {
                if (p == null) continue; 
                int score = 0;
                var t = (p.Title ?? "").ToLowerInvariant();
                var pp = (p.PathOrUrl ?? "").ToLowerInvariant();
                var s = (p.Snippet ?? "").ToLowerInvariant();
                // The whole query found in the title earns a bonus on top of the per-term scores.
                // For the query "tax form", a title "Tax Form 2" whose path contains "tax" scores
                // 40 + 15 + 15 + 8 = 78.
                if (t.Contains(q)) score += 40;
                foreach (var term in terms)
                {
                    if (t.Contains(term)) score += 15;
                    if (pp.Contains(term)) score += 8;
                    if (s.Contains(term)) score += 5;
                }
                // Passages that match nothing are excluded rather than listed with a zero score.
                if (score > 0) scored.Add(Tuple.Create(score, p));
            }
            // LINQ ordering is stable, so equal scores keep their input order; a limit below 1
            // still returns one result.
            return scored.OrderByDescending(x => x.Item1).Take(Math.Max(1, limit)).Select(x => x.Item2).ToList();
        }

        // -------------------------------------------------------------
        // PARITY — ROUTINE TEMPLATES
        // -------------------------------------------------------------
        public static IReadOnlyList<RoutineTemplateItem> StarterRoutineTemplates() => new[]
        {
            new RoutineTemplateItem { Id = "tpl_smart_checkup", Name = "Weekly PC Smart Checkup", Detail = "Audits browser/dev caches, duplicate downloads, and broken startup items.", Kind = "smart_checkup", Trigger = "weekly", DestinationSubfolder = "" },
            new RoutineTemplateItem { Id = "tpl_clear_cache", Name = "Clean Stale Temp & Read Cache", Detail = "Clears stale >24h temp files and clean caches when disk space runs low.", Kind = "clear_read_cache", Trigger = "low_free_disk", DestinationSubfolder = "" },
            new RoutineTemplateItem { Id = "tpl_skills_sync", Name = "Two-Way AI Skills Alignment", Detail = "Keeps custom SKILL.md folders aligned between .solvidor-agent and SolviDor _SKILLS.", Kind = "skills_two_way_sync", Trigger = "daily", DestinationSubfolder = "_SKILLS" },
            new RoutineTemplateItem { Id = "tpl_friday_reset", Name = "Friday Desktop & Downloads Reset", Detail = "Routes screenshots, PDFs, and recordings older than 7 days into organized vault folders.", Kind = "desktop_downloads_reset", Trigger = "weekly", DestinationSubfolder = "_SORT" },
            new RoutineTemplateItem { Id = "tpl_cold_footage", Name = "Cold Video & Render Offload", Detail = "Queues videos >25 MB untouched for 60+ days for verified SolviDor offload.", Kind = "cold_footage_offload", Trigger = "weekly", DestinationSubfolder = "Archive/Videos" },
            new RoutineTemplateItem { Id = "tpl_dormant_repos", Name = "Dormant Repo node_modules Prune", Detail = "Finds build folders (node_modules, target, bin/obj) in projects untouched for 30+ days.", Kind = "dormant_repo_prune", Trigger = "weekly", DestinationSubfolder = "" },
            new RoutineTemplateItem { Id = "tpl_connected_index", Name = "Connected Cloud & Notion Index Refresh", Detail = "Refreshes the zero-download shadow search index across local cloud folders.", Kind = "connected_index_sync", Trigger = "daily", DestinationSubfolder = "" }
        };

        // -------------------------------------------------------------
        // PARITY — CHRONO DETONATION QUEUE MODULE FUNCTIONS
        // -------------------------------------------------------------
        public static int EvaluateDetonationList(
            List<TimedDetonationItem> list,
            DateTime nowUtc,
            Func<string, bool> localExists,
            Func<string, long, bool> verifyCloudCopy,
            Func<string, bool, bool> deleteOrRecycle)
        {
            // Returns how many local paths were removed and rebuilds the caller's list in place.
            // Entries whose target has vanished are dropped without being counted, and a null
            // delegate counts as a failed check.
            if (list == null) return 0;
            int processed = 0;
            var survivors = new List<TimedDetonationItem>();

            foreach (var item in list)
            {
                // Entries whose FireAtUtc cannot be parsed, or that are not yet due, are kept
                // unchanged and will never fire while unparseable.
                if (!DateTime.TryParse(item.FireAtUtc, null, System.Globalization.DateTimeStyles.RoundtripKind, out var target) || target > nowUtc)
                {
                    survivors.Add(item);
                    continue;
                }

                // Detonation time reached
                if (localExists != null && !localExists(item.LocalPath))
                {
                    // Local target is already gone; drop the entry
                    continue;
                }

                // Cloud verification runs only for entries that name a vault path; a null verifier
                // always postpones them.
                if (!string.IsNullOrWhiteSpace(item.RequiredVerifiedVaultPath))
                {
                    bool verified = verifyCloudCopy != null && verifyCloudCopy(item.RequiredVerifiedVaultPath!, item.ExpectedMinBytes);
                    if (!verified)
                    {
                        // Postpone by 6 hours
                        item.FireAtUtc = nowUtc.AddHours(6).ToString("o");
                        item.StatusNote = "Postponed +6h (waiting for verified SolviDor cloud copy)";
                        survivors.Add(item);
                        continue;
                    }
                }

                // Only mode "vaporize" (any case) asks for permanent removal; every other mode
                // passes false to the delete delegate.
                bool doVaporize = string.Equals(item.Mode, "vaporize", StringComparison.OrdinalIgnoreCase);
                // A null delete delegate counts as a failure, which sends the entry down the
                // one-hour retry path.
                bool ok = deleteOrRecycle != null && deleteOrRecycle(item.LocalPath, doVaporize);
                if (ok)
                {
                    processed++;
                    // A watch rule keeps its past FireAtUtc, so the next evaluation finds it due
                    // again.
                    if (item.IsWatchFolderRule)
                    {
                        // Watch folder rules stay queued after running
                        survivors.Add(item);
                    }
                }
                else
                {
                    // Removal failed, postpone 1 hour
                    item.FireAtUtc = nowUtc.AddHours(1).ToString("o");
                    item.StatusNote = "Retry scheduled (item in use)";
                    survivors.Add(item);
                }
            }

            // Clearing and refilling the list keeps the same instance, so callers see dropped and
            // postponed entries without reassigning anything.
            list.Clear();
            list.AddRange(survivors);
            return processed;
        }
    }

    // -------------------------------------------------------------
    // PARITY 6 — VAULT ANALYTICS MODELS
    // -------------------------------------------------------------
    public sealed class KindBucketSummary
    {
        /// <summary>
        /// Settable data holder for one file-kind bucket. No value here is derived from another, so
        /// FileCount, Bytes and SharePercent must be kept consistent by whoever fills them in.
        /// </summary>
        public string? Kind { get; set; }
        public string? Label { get; set; }
        public int FileCount { get; set; }
        public long Bytes { get; set; }
        public double SharePercent { get; set; }
    }

    public sealed class FolderAnalyticsRow
    {
        /// <summary>
        /// One folder row for the analytics view; like the other model classes it has no
        /// validation, and Path and Name may be null.
        /// </summary>
        public string? Path { get; set; }
        public string? Name { get; set; }
        public int FileCount { get; set; }
        public int SubfolderCount { get; set; }
        public long Bytes { get; set; }
        public string? DominantKind { get; set; }
        public double SharePercent { get; set; }
    }

    public sealed class AgeBucketRow
    {
        /// <summary>
        /// One age-range bucket, holding a display label with its file count and byte total.
        /// </summary>
        public string? Label { get; set; }
        public int FileCount { get; set; }
        public long Bytes { get; set; }
    }

    public sealed class VaultAnalyticsSnapshot
    {
        /// <summary>
        /// The totals are stored fields and are not recomputed from the lists below.
        /// </summary>
        public int TotalFiles { get; set; }
        public int TotalFolders { get; set; }
        public long TotalBytes { get; set; }
        public string? FilterKind { get; set; }
        public string? DrilldownPrefix { get; set; }
        public DateTime RebuiltUtc { get; set; }
        /// <summary>
        /// The lists default to empty arrays, so readers can enumerate them without null checks
        /// unless a caller assigns null.
        /// </summary>
        public IReadOnlyList<KindBucketSummary> Kinds { get; set; } = Array.Empty<KindBucketSummary>();
        public IReadOnlyList<FolderAnalyticsRow> Folders { get; set; } = Array.Empty<FolderAnalyticsRow>();
        public IReadOnlyList<AgeBucketRow> Ages { get; set; } = Array.Empty<AgeBucketRow>();
        public IReadOnlyList<SolviDor.Core.Api.VaultEntry> LargestFiles { get; set; } = Array.Empty<SolviDor.Core.Api.VaultEntry>();
        public IReadOnlyList<SolviDor.Core.Api.VaultEntry> RecentFiles { get; set; } = Array.Empty<SolviDor.Core.Api.VaultEntry>();
    }

    // -------------------------------------------------------------
    // PARITY 7 — GLOBAL SEARCH RESULTS
    // -------------------------------------------------------------
    public sealed class GlobalSearchResults
    {
        /// <summary>
        /// Holds one search round. HasMore and TotalMatched are separate fields and need not equal
        /// the lengths of the Folders and Files lists.
        /// </summary>
        public string? Query { get; set; }
        public string? ScopePrefix { get; set; }
        /// <summary>
        /// Folder and file matches are kept in separate lists, each defaulting to an empty array.
        /// </summary>
        public IReadOnlyList<SolviDor.Core.Api.SearchMatchItem> Folders { get; set; } = Array.Empty<SolviDor.Core.Api.SearchMatchItem>();
        public IReadOnlyList<SolviDor.Core.Api.SearchMatchItem> Files { get; set; } = Array.Empty<SolviDor.Core.Api.SearchMatchItem>();
        public bool HasMore { get; set; }
        public int TotalMatched { get; set; }
    }
}
