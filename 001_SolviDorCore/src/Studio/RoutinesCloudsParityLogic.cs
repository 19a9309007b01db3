/*
 * Pure, stateless rules behind the Studio's Routines and Clouds screens: they normalise routine
 * drafts and review batches, screen watch-folder paths, uninstall commands, server URLs and SMB
 * shares, parse `winget upgrade` console output, and validate, rename, remove and persist a
 * cloud-drive list. Routine drafts are checked against the option catalogues from RoutineKinds and
 * RoutineTriggers, whose capability flags decide which draft fields survive. Review batches built
 * by BuildReviewBatch are later narrowed by FilterApprovedActions and grouped by
 * GroupMoveActionsByDestination. Drive methods share ReservedDriveSlugs and SlugifyDriveName, and
 * ParseCloudDrivesStore and SerializeCloudDrivesStore round-trip the list as JSON. Only
 * RenameCloudDrive and RemoveCloudDrive change caller-owned data; the other methods return new
 * values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SolviDor.Core.Studio
{
    /// <summary>
    /// Every member is static and keeps no per-call state; the only shared data are the read-only
    /// sets and regex declared further down.
    /// </summary>
    public static class RoutinesCloudsParityLogic
    {
        /// <summary>Where this PC's display label is sent (PATCH {node_id, display_name}); relative to the API base.</summary>
        public const string ThisPcNamePath = "v1/nodes/local-workspace";

        /// <summary>
        /// Builds a new array on each call, so callers may hold the result without sharing it. The
        /// Supports* flags are what NormalizeRoutineDraft uses to keep or clear source folders,
        /// minimum age, skill prompt and auto-execute for a kind.
        /// </summary>
        public static IReadOnlyList<RoutineKindOption> RoutineKinds()
        {
            // Order matters: element 0 (smart_checkup) is the fallback that NormalizeRoutineDraft
            // picks for any unknown or missing kind.
            return new[]
            {
                new RoutineKindOption { Id = "smart_checkup", Label = "Full Smart Checkup (6 pillars)" },
                new RoutineKindOption { Id = "clear_read_cache", Label = "Clear SolviDor Read Cache" },
                new RoutineKindOption { Id = "desktop_downloads_reset", Label = "Clean & Route Desktop + Downloads", SupportsSourceFolders = true, SupportsAutoExecute = true, SupportsMinAge = true },
                new RoutineKindOption { Id = "downloads_triage", Label = "Smart Downloads Triage", SupportsSourceFolders = true, SupportsAutoExecute = true, SupportsMinAge = true },
                new RoutineKindOption { Id = "vault_librarian", Label = "Vault Librarian & ROUTER.md Audit" },
                new RoutineKindOption { Id = "sort_vault_intake", Label = "Sort Primary Drive/_SORT Intake" },
                new RoutineKindOption { Id = "creator_cache_sweep", Label = "Creator Render & Proxy Cache Sweep" },
                new RoutineKindOption { Id = "cold_footage_offload", Label = "Cold Footage & Screen Recording Offload", SupportsSourceFolders = true, SupportsAutoExecute = true, SupportsMinAge = true },
                new RoutineKindOption { Id = "dormant_repo_prune", Label = "Dormant Git Repo & node_modules Pruner", SupportsMinAge = true },
                new RoutineKindOption { Id = "uninstalled_leftovers", Label = "Uninstalled App Leftovers Audit" },
                new RoutineKindOption { Id = "dev_ai_cache_sweep", Label = "AI & Dev Cache Sweep" },
                new RoutineKindOption { Id = "skills_two_way_sync", Label = "Two-Way _SKILLS/ Sync" },
                new RoutineKindOption { Id = "toolchain_update_check", Label = "SolviDor, Winget & CLI Update Check" },
                new RoutineKindOption { Id = "low_disk_space_guard", Label = "Low-Disk Emergency Space Guard" },
                new RoutineKindOption { Id = "connected_index_sync", Label = "Notion & Connected Drives Search Sync" },
                new RoutineKindOption { Id = "copy_backup", Label = "Copy-Only Backup to SolviDor", SupportsSourceFolders = true },
                new RoutineKindOption { Id = "custom_skill_prompt", Label = "Custom Agent / Skill Prompt", SupportsSkillPrompt = true }
            };
        }

        /// <summary>
        /// Trigger catalogue; NeedsThreshold marks the two triggers whose ThresholdGB value is
        /// shown by FormatTriggerSummary.
        /// </summary>
        public static IReadOnlyList<RoutineTriggerOption> RoutineTriggers()
        {
            // Element 0 (manual) is the fallback trigger for unknown input, matching the default
            // branch of FormatTriggerSummary.
            return new[]
            {
                new RoutineTriggerOption { Id = "manual", Label = "Manual Only" },
                new RoutineTriggerOption { Id = "at_launch", Label = "At App Launch" },
                new RoutineTriggerOption { Id = "hourly", Label = "Every Hour" },
                new RoutineTriggerOption { Id = "daily", Label = "Every Day" },
                new RoutineTriggerOption { Id = "weekly", Label = "Every Week" },
                new RoutineTriggerOption { Id = "low_free_disk", Label = "When Free Disk Drops Below Threshold", NeedsThreshold = true },
                new RoutineTriggerOption { Id = "cache_exceeds_gb", Label = "When SolviDor Cache Exceeds Threshold", NeedsThreshold = true }
            };
        }

        /// <summary>
        /// Turns raw editor input into a RoutineItem whose Kind and Trigger are always catalogue
        /// ids, and whose kind-specific fields are emptied when the chosen kind does not support
        /// them.
        /// </summary>
        public static RoutineItem NormalizeRoutineDraft(
            string? id,
            string? name,
            string? detail,
            string? kind,
            string? trigger,
            int thresholdGb,
            IEnumerable<string>? sourcePaths,
            string? destinationSubfolder,
            int minAgeDays,
            string? skillPrompt,
            bool autoExecuteDeterministic,
            bool enabled)
        {
            // Kind and trigger are matched trimmed and case-insensitively, and the canonical
            // catalogue id is stored, so " Daily " becomes "daily" and "bogus" becomes "manual".
            var kinds = RoutineKinds();
            var selectedKind = kinds.FirstOrDefault(k => string.Equals(k.Id, (kind ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                ?? kinds[0];
            var triggers = RoutineTriggers();
            var selectedTrigger = triggers.FirstOrDefault(t => string.Equals(t.Id, (trigger ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                ?? triggers[0];

            // Source paths are trimmed, blanks are dropped, and case-insensitive duplicates are
            // removed, with the first spelling kept in input order; e.g. ["C:\\A", " c:\\a ", ""]
            // gives ["C:\\A"].
            var paths = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in sourcePaths ?? Enumerable.Empty<string>())
            {
                var p = (raw ?? "").Trim();
                if (p.Length > 0 && seen.Add(p))
                    paths.Add(p);
            }

            // An empty Id is kept as "" so that a caller can tell a new routine from an edited
            // one.
            return new RoutineItem
            {
                Id = string.IsNullOrWhiteSpace(id) ? "" : id.Trim(),
                Name = string.IsNullOrWhiteSpace(name) ? "Custom Routine" : name.Trim(),
                Detail = (detail ?? "").Trim(),
                Kind = selectedKind.Id,
                Trigger = selectedTrigger.Id,
                ThresholdGB = Math.Max(5, Math.Min(250, thresholdGb <= 0 ? 25 : thresholdGb)),
                SourcePaths = selectedKind.SupportsSourceFolders ? paths : new List<string>(),
                DestinationSubfolder = (destinationSubfolder ?? "").Trim(),
                MinAgeDays = selectedKind.SupportsMinAge ? Math.Max(0, Math.Min(365, minAgeDays)) : 0,
                SkillPrompt = selectedKind.SupportsSkillPrompt ? (skillPrompt ?? "").Trim() : "",
                AutoExecuteDeterministic = selectedKind.SupportsAutoExecute && autoExecuteDeterministic,
                Enabled = enabled
            };
        }

        /// <summary>
        /// Short label for routine lists. The threshold gets the same 25 default and 5 floor as
        /// NormalizeRoutineDraft but no upper cap, so 300 is shown as "Free disk &lt; 300 GB".
        /// </summary>
        public static string FormatTriggerSummary(string? trigger, int thresholdGb)
        {
            var t = (trigger ?? "").Trim().ToLowerInvariant();
            var gb = Math.Max(5, thresholdGb <= 0 ? 25 : thresholdGb);
            return t switch
            {
                "manual" => "Manual",
                "at_launch" => "At Launch",
                "hourly" => "Hourly",
                "daily" => "Daily",
                "weekly" => "Weekly",
                "low_free_disk" => $"Free disk < {gb} GB",
                "cache_exceeds_gb" => $"Cache > {gb} GB",
                _ => "Manual"
            };
        }

        /// <summary>
        /// Packs the actions one routine run proposes into a batch awaiting user approval; actions
        /// that are null or have a blank SourcePath are discarded first.
        /// </summary>
        public static RoutineReviewBatch BuildReviewBatch(
            string? batchId,
            string? routineId,
            string? routineName,
            string? summary,
            IEnumerable<RoutineReviewAction>? actions,
            DateTime createdAtUtc)
        {
            var list = (actions ?? Enumerable.Empty<RoutineReviewAction>())
                .Where(a => a != null && !string.IsNullOrWhiteSpace(a.SourcePath))
                .ToList();
            // Negative sizes add zero instead of reducing the total; e.g. sizes 100, -5 and 50
            // give TotalBytes 150.
            var total = list.Sum(a => Math.Max(0, a.SizeBytes));
            // With no batch id, the id is derived from the routine id and the ISO-8601 round-trip
            // timestamp, so the same routine and the same createdAtUtc always yield the same
            // "rev_" id.
            return new RoutineReviewBatch
            {
                Id = string.IsNullOrWhiteSpace(batchId)
                    ? "rev_" + StudioParityLogic.ShortHash((routineId ?? "") + "|" + createdAtUtc.ToString("o"))
                    : batchId.Trim(),
                RoutineId = routineId ?? "",
                RoutineName = string.IsNullOrWhiteSpace(routineName) ? "Routine" : routineName.Trim(),
                CreatedAtUtc = createdAtUtc.ToString("o"),
                Summary = string.IsNullOrWhiteSpace(summary)
                    ? $"{list.Count} item(s) waiting for approval"
                    : summary.Trim(),
                TotalBytes = total,
                Actions = list
            };
        }

        /// <summary>
        /// Returns the batch actions that remain after the user unticks paths. Exclusions are
        /// compared case-insensitively against SourcePath exactly as stored, without any slash or
        /// trailing-separator normalisation.
        /// </summary>
        public static List<RoutineReviewAction> FilterApprovedActions(
            RoutineReviewBatch? batch,
            IEnumerable<string>? excludedPaths)
        {
            if (batch == null || batch.Actions == null)
                return new List<RoutineReviewAction>();
            var excluded = new HashSet<string>(excludedPaths ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            return batch.Actions
                .Where(a => a != null && !string.IsNullOrWhiteSpace(a.SourcePath) && !excluded.Contains(a.SourcePath))
                .ToList();
        }

        /// <summary>
        /// Buckets only "move_to_vault" actions by destination subfolder; all other action kinds
        /// are skipped, so the groups can hold fewer actions than the input.
        /// </summary>
        public static Dictionary<string, List<RoutineReviewAction>> GroupMoveActionsByDestination(IEnumerable<RoutineReviewAction>? actions)
        {
            var groups = new Dictionary<string, List<RoutineReviewAction>>(StringComparer.OrdinalIgnoreCase);
            foreach (var a in actions ?? Enumerable.Empty<RoutineReviewAction>())
            {
                if (a == null || !string.Equals(a.ActionKind, "move_to_vault", StringComparison.OrdinalIgnoreCase))
                    continue;
                // A blank destination is sent to "_SORT". Keys compare case-insensitively, so
                // "Photos" and "photos" share one list, keyed by whichever spelling came first.
                var dest = string.IsNullOrWhiteSpace(a.DestinationSubfolder) ? "_SORT" : a.DestinationSubfolder.Trim();
                if (!groups.TryGetValue(dest, out var list))
                {
                    list = new List<RoutineReviewAction>();
                    groups[dest] = list;
                }
                list.Add(a);
            }
            return groups;
        }

        /// <summary>
        /// Decides whether a folder may be watched. It rejects relative-escape segments, drive
        /// roots, the bare user profile, system and program folders, the sync root (or anything the
        /// EqualsOrInside check matches against them), and recycle-bin paths.
        /// </summary>
        public static bool IsValidWatchFolderPath(
            string? candidatePath,
            string userProfilePath,
            string syncRootPath,
            string windowsDir,
            string programFiles,
            string programFilesX86)
        {
            if (string.IsNullOrWhiteSpace(candidatePath))
                return false;
            // Any ".." substring is refused before normalisation, including a folder name such as
            // "a..b".
            if (candidatePath.Contains(".."))
                return false;
            // Forward slashes become backslashes and trailing separators are removed, so "C:/"
            // becomes "C:" and fails the length check that follows; "C:\\x" (4 characters) passes
            // it.
            var normalized = candidatePath.Trim().Replace('/', '\\').TrimEnd('\\');
            if (normalized.Length <= 3)
                return false;
            // Only an exact match with the profile root is refused; subfolders such as the
            // profile's Downloads remain allowed.
            var userRoot = (userProfilePath ?? "").Replace('/', '\\').TrimEnd('\\');
            if (userRoot.Length > 0 && string.Equals(normalized, userRoot, StringComparison.OrdinalIgnoreCase))
                return false;
            if (StudioParityLogic.EqualsOrInside(normalized, windowsDir)
                || StudioParityLogic.EqualsOrInside(normalized, programFiles)
                || StudioParityLogic.EqualsOrInside(normalized, programFilesX86)
                || StudioParityLogic.EqualsOrInside(normalized, syncRootPath))
                return false;
            if (normalized.IndexOf("$Recycle.Bin", StringComparison.OrdinalIgnoreCase) >= 0)
                return false;
            return true;
        }

        /// <summary>
        /// Returns the children of a watch folder whose last write is at or before now minus the
        /// rule's hours. A null rule, or a rule that is not a watch-folder rule, yields an empty
        /// list.
        /// </summary>
        public static List<WatchFolderChildSnapshot> SelectExpiredWatchFolderChildren(
            TimedDetonationItem? watchRule,
            IEnumerable<WatchFolderChildSnapshot>? children,
            DateTime nowUtc)
        {
            var expired = new List<WatchFolderChildSnapshot>();
            if (watchRule == null || !watchRule.IsWatchFolderRule)
                return expired;
            // WatchHours below 1 is raised to 1. With 24 hours and nowUtc at 12:00, the cutoff is
            // 12:00 the previous day, and a child written exactly then counts as expired because
            // the test is <=.
            var hours = Math.Max(1, watchRule.WatchHours);
            var cutoff = nowUtc.AddHours(-hours);
            foreach (var child in children ?? Enumerable.Empty<WatchFolderChildSnapshot>())
            {
                if (child == null || string.IsNullOrWhiteSpace(child.FullPath))
                    continue;
                // Cloud placeholder stubs and dot-prefixed names are never selected, however old
                // they are.
                if (child.IsCloudStub)
                    continue;
                if (!string.IsNullOrEmpty(child.Name) && child.Name.StartsWith("."))
                    continue;
                if (child.LastWriteUtc <= cutoff)
                    expired.Add(child);
            }
            return expired;
        }

        /// <summary>
        /// Returns true for apps that must not be offered for removal. A blank display name counts
        /// as protected, so entries without a name are never listed as removable.
        /// </summary>
        public static bool IsProtectedWindowsApp(string? displayName, string? publisher)
        {
            var name = (displayName ?? "").Trim();
            var pub = (publisher ?? "").Trim();
            if (name.Length == 0)
                return true;
            if (name.IndexOf("SolviDor", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            if (name.IndexOf("Microsoft Visual C++", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            if (name.IndexOf("Windows Software Development Kit", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            // ".NET" is protected only when the publisher also contains "Microsoft"; a third-party
            // app with ".NET" in its name is not protected by this rule.
            if (name.IndexOf(".NET", StringComparison.OrdinalIgnoreCase) >= 0
                && pub.IndexOf("Microsoft", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            if (name.IndexOf("WebView2 Runtime", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            return false;
        }

        /// <summary>
        /// Splits a registry-style uninstall string into an executable and its arguments. The
        /// result has IsValid false when the input is empty, a quote is unbalanced, or no
        /// executable text is left.
        /// </summary>
        public static ParsedUninstallCommand ParseUninstallCommand(string? rawCommand)
        {
            var raw = (rawCommand ?? "").Trim();
            if (raw.Length == 0)
                return new ParsedUninstallCommand { Executable = "", Arguments = "", IsValid = false };

            string exe;
            string args;
            if (raw.StartsWith("\"", StringComparison.Ordinal))
            {
                var closingQuote = raw.IndexOf('"', 1);
                if (closingQuote <= 1)
                    return new ParsedUninstallCommand { Executable = "", Arguments = "", IsValid = false };
                exe = raw.Substring(1, closingQuote - 1).Trim();
                args = raw.Substring(closingQuote + 1).Trim();
            }
            else
            {
                var exeEnd = raw.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                if (exeEnd > 0)
                {
                    var end = exeEnd + 4;
                    exe = raw.Substring(0, end).Trim();
                    args = raw.Length > end ? raw.Substring(end).Trim() : "";
                }
                else
                {
                    var firstSpace = raw.IndexOf(' ');
                    if (firstSpace > 0)
                    {
                        exe = raw.Substring(0, firstSpace).Trim();
                        args = raw.Substring(firstSpace + 1).Trim();
                    }
                    else
                    {
                        exe = raw;
                        args = "";
                    }
                }
            }

            if (string.IsNullOrWhiteSpace(exe))
                return new ParsedUninstallCommand { Executable = "", Arguments = "", IsValid = false };

            // For msiexec, an install switch "/I" that comes directly before a product-code brace
            // is turned into the uninstall switch: "/I{GUID}" becomes "/X{GUID}". "/i" matches too
            // because of IgnoreCase, while "/I " followed by a space is left unchanged.
            if (exe.EndsWith("msiexec.exe", StringComparison.OrdinalIgnoreCase)
                || string.Equals(exe, "msiexec", StringComparison.OrdinalIgnoreCase))
            {
                args = Regex.Replace(args, @"(^|\s)/I(?=\{)", "$1/X", RegexOptions.IgnoreCase);
            }

            return new ParsedUninstallCommand { Executable = exe, Arguments = args, IsValid = true };
        }

        /// <summary>
        /// Reads the table printed by `winget upgrade`. The header is the line just above the first
        /// all-dash line of 10 or more characters, and column start positions are taken from that
        /// header's words.
        /// </summary>
        public static List<WingetUpgradeItem> ParseWingetUpgradeOutput(string? stdoutText)
        {
            var items = new List<WingetUpgradeItem>();
            if (string.IsNullOrWhiteSpace(stdoutText))
                return items;

            var normalized = stdoutText.Replace("\r\n", "\n").Replace("\r", "\n");
            var lines = normalized.Split('\n');
            var headerIndex = -1;
            var separatorIndex = -1;
            for (var i = 0; i < lines.Length; i++)
            {
                var trimmed = lines[i].Trim();
                // Short lines are skipped here so that a brief run of dashes, or the spinner
                // characters some consoles print, cannot be taken for the separator.
                if (trimmed.Length < 10)
                    continue;
                if (trimmed.All(ch => ch == '-'))
                {
                    separatorIndex = i;
                    headerIndex = i - 1;
                    break;
                }
            }
            // Without a separator, or when the separator is the very first line (header index -1),
            // there is no table and the result is empty.
            if (headerIndex < 0 || separatorIndex < 0)
                return items;

            var header = lines[headerIndex];
            int idStart = header.IndexOf("Id", StringComparison.OrdinalIgnoreCase);
            int versionStart = header.IndexOf("Version", StringComparison.OrdinalIgnoreCase);
            int availableStart = header.IndexOf("Available", StringComparison.OrdinalIgnoreCase);
            int sourceStart = header.IndexOf("Source", StringComparison.OrdinalIgnoreCase);

            for (var i = separatorIndex + 1; i < lines.Length; i++)
            {
                var line = lines[i];
                var trimmed = line.Trim();
                if (trimmed.Length == 0)
                    continue;
                // The footer ("N upgrades available" or "The following packages...") ends the
                // table, so any rows listed below it are never parsed.
                if (Regex.IsMatch(trimmed, @"^\d+\s+upgrades?\s+available", RegexOptions.IgnoreCase) ||
                    trimmed.StartsWith("The following packages", StringComparison.OrdinalIgnoreCase))
                    break;

                WingetUpgradeItem? item = null;
                // Fixed-width parsing needs Id, Version and Available in increasing order with Id
                // not at column 0, and the row must extend past the Available column. With Id at
                // 20 and Version at 45, characters 20..44 of a row become the package id.
                if (idStart > 0 && versionStart > idStart && availableStart > versionStart && line.Length > availableStart)
                {
                    var name = SliceSafe(line, 0, idStart).Trim();
                    var packageId = SliceSafe(line, idStart, versionStart).Trim();
                    var installed = SliceSafe(line, versionStart, availableStart).Trim();
                    // If there is no Source column after Available, the available version runs to
                    // the end of the line and the source defaults to "winget".
                    var available = sourceStart > availableStart
                        ? SliceSafe(line, availableStart, sourceStart).Trim()
                        : line.Substring(availableStart).Trim();
                    var source = sourceStart > availableStart && line.Length > sourceStart
                        ? line.Substring(sourceStart).Trim()
                        : "winget";
                    if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(packageId) && !string.IsNullOrEmpty(available))
                    {
                        item = new WingetUpgradeItem
                        {
                            Name = name,
                            PackageId = packageId,
                            InstalledVersion = installed,
                            AvailableVersion = available,
                            Source = string.IsNullOrEmpty(source) ? "winget" : source
                        };
                    }
                }
                else
                {
                    // Fallback for rows the column layout cannot cover: split on runs of two or
                    // more spaces, which keeps single spaces inside names; fewer than four fields
                    // gives no item.
                    var parts = Regex.Split(trimmed, @"\s{2,}");
                    if (parts.Length >= 4)
                    {
                        item = new WingetUpgradeItem
                        {
                            Name = parts[0].Trim(),
                            PackageId = parts[1].Trim(),
                            InstalledVersion = parts[2].Trim(),
                            AvailableVersion = parts[3].Trim(),
                            Source = parts.Length >= 5 ? parts[4].Trim() : "winget"
                        };
                    }
                }

                if (item != null && !string.IsNullOrWhiteSpace(item.PackageId))
                    items.Add(item);
            }
            return items;
        }

        /// <summary>
        /// Substring that tolerates out-of-range bounds: end is clipped to the text length, and a
        /// start past the end or an empty span gives "". For "abc", (1, 10) gives "bc" and (5, 9)
        /// gives "".
        /// </summary>
        private static string SliceSafe(string text, int start, int end)
        {
            if (string.IsNullOrEmpty(text) || start >= text.Length)
                return "";
            var len = Math.Min(text.Length, end) - start;
            if (len <= 0)
                return "";
            return text.Substring(start, len);
        }

        /// <summary>
        /// Accepts an absolute URL only when it is HTTPS to any host, or plain HTTP to a loopback
        /// host; anything else, including relative or host-less URIs, yields null.
        /// </summary>
        public static Uri? ValidateDirectServerUrl(string? rawUrl)
        {
            if (string.IsNullOrWhiteSpace(rawUrl))
                return null;
            if (!Uri.TryCreate(rawUrl.Trim().TrimEnd('/'), UriKind.Absolute, out var uri))
                return null;
            var scheme = (uri.Scheme ?? "").ToLowerInvariant();
            var host = (uri.Host ?? "").ToLowerInvariant();
            if (string.IsNullOrEmpty(host))
                return null;
            // Both "::1" and the bracketed "[::1]" are checked, because Uri.Host returns IPv6
            // literals in bracketed form.
            var isLoopback = host == "127.0.0.1" || host == "localhost" || host == "::1" || host == "[::1]";
            if (scheme == "https" || (scheme == "http" && isLoopback))
                return uri;
            return null;
        }

        /// <summary>
        /// Normalises and checks a UNC share path; returns the cleaned path, or null if it contains
        /// ".." or is not of the form \\\\server\\share[\\more]. For example, "//nas/media/"
        /// becomes "\\\\nas\\media".
        /// </summary>
        public static string? ValidateSmbSharePath(string? rawPath)
        {
            if (string.IsNullOrWhiteSpace(rawPath))
                return null;
            var normalized = rawPath.Trim().Replace('/', '\\').TrimEnd('\\');
            if (normalized.Contains(".."))
                return null;
            if (!UncShareShape.IsMatch(normalized))
                return null;
            return normalized;
        }

        /// <summary>
        /// Node labels use the same cleaning as device display names; the fallback passed in is
        /// what SanitizeDeviceDisplayName returns for blank input.
        /// </summary>
        public static string NormalizeNodeLabel(string? rawLabel, string? fallback)
        {
            var cleaned = SanitizeDeviceDisplayName(rawLabel, fallback);
            if (!string.IsNullOrWhiteSpace(cleaned))
                return cleaned;
            return fallback ?? "Node";
        }

        /// <summary>
        /// Lower-cases the name, keeps only ASCII letters and digits, and turns each run of other
        /// characters into one dash. "  My Photos!! 2024 " becomes "my-photos-2024", and a name
        /// with no ASCII letters or digits becomes "".
        /// </summary>
        public static string SlugifyDriveName(string? rawName)
        {
            var lower = (rawName ?? "").Trim().ToLowerInvariant();
            var builder = new StringBuilder(lower.Length);
            // Starting as if a dash had just been written stops leading separators from producing
            // a leading dash.
            var lastWasDash = true;
            foreach (var ch in lower)
            {
                if ((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9'))
                {
                    builder.Append(ch);
                    lastWasDash = false;
                }
                else if (!lastWasDash)
                {
                    builder.Append('-');
                    lastWasDash = true;
                }
            }
            var slug = builder.ToString().Trim('-');
            // Slugs are capped at 40 characters, and a dash left at the cut point is trimmed off.
            if (slug.Length <= 40)
                return slug;
            return slug.Substring(0, 40).TrimEnd('-');
        }

        /// <summary>
        /// Checks a requested drive and builds it, but does not add it to `existing`; the caller
        /// must insert Drive when Ok is true. Errors come back in Error rather than as exceptions.
        /// </summary>
        public static CloudDriveMutationResult ValidateNewCloudDrive(
            IReadOnlyList<CloudDriveItem> existing,
            string? rawName,
            double quotaGb,
            string? provisioningMode,
            string? priceLabel,
            DateTime nowUtc)
        {
            var cleanName = StudioParityLogic.SanitizeFolderName(rawName);
            if (string.IsNullOrWhiteSpace(cleanName))
                return new CloudDriveMutationResult { Ok = false, Error = "Drive name cannot be empty." };

            var slug = SlugifyDriveName(cleanName);
            // Names that slugify to "" (for example all non-ASCII) get an id of "drive-" plus the
            // first six characters of the name's ShortHash.
            if (string.IsNullOrEmpty(slug))
                slug = "drive-" + StudioParityLogic.ShortHash(cleanName).Substring(0, 6);
            if (ReservedDriveSlugs.Contains(slug))
                return new CloudDriveMutationResult { Ok = false, Error = "Choose a different name for this drive." };

            // A duplicate is either an existing id equal to the new slug or an existing name equal
            // to the cleaned name, both compared case-insensitively.
            if ((existing ?? Array.Empty<CloudDriveItem>()).Any(d =>
                    string.Equals(d.Id, slug, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(d.Name, cleanName, StringComparison.OrdinalIgnoreCase)))
            {
                return new CloudDriveMutationResult { Ok = false, Error = $"A drive named '{cleanName}' already exists." };
            }

            var mode = string.Equals(provisioningMode, "dedicated", StringComparison.OrdinalIgnoreCase)
                ? "dedicated"
                : "partition";
            // Quota is clamped to 25..10,000 GB, and zero or negative means 250: 0 gives 250, 5
            // gives 25, and 20,000 gives 10,000.
            var quota = Math.Max(25, Math.Min(10_000, quotaGb <= 0 ? 250 : quotaGb));
            var price = !string.IsNullOrWhiteSpace(priceLabel)
                ? priceLabel.Trim()
                : mode == "partition" ? "Free (Included)" : "$25/mo";

            return new CloudDriveMutationResult
            {
                Ok = true,
                Drive = new CloudDriveItem
                {
                    Id = slug,
                    Name = cleanName,
                    QuotaGB = quota,
                    IsDefault = false,
                    Status = "active",
                    CreatedAtUtc = nowUtc.ToString("o"),
                    ProvisioningMode = mode,
                    TargetLocation = "this_pc",
                    PriceLabel = price
                }
            };
        }

        /// <summary>
        /// Renames a non-default drive in place by mutating the item inside `drives`. Only Name
        /// changes; Id stays the slug it was created with, so references by id keep working.
        /// </summary>
        public static CloudDriveMutationResult RenameCloudDrive(
            IList<CloudDriveItem> drives,
            string? driveId,
            string? rawNewName)
        {
            if (drives == null || string.IsNullOrWhiteSpace(driveId))
                return new CloudDriveMutationResult { Ok = false, Error = "Drive not found." };

            var target = drives.FirstOrDefault(d => string.Equals(d.Id, driveId, StringComparison.OrdinalIgnoreCase));
            if (target == null)
                return new CloudDriveMutationResult { Ok = false, Error = "Drive not found." };
            if (target.IsDefault)
                return new CloudDriveMutationResult { Ok = false, Error = "Rename the Primary Drive from Studio Settings." };

            var cleanName = StudioParityLogic.SanitizeFolderName(rawNewName);
            if (string.IsNullOrWhiteSpace(cleanName))
                return new CloudDriveMutationResult { Ok = false, Error = "Drive name cannot be empty." };
            // The new slug is computed only for the reserved-name check; it is not stored.
            var newSlug = SlugifyDriveName(cleanName);
            if (ReservedDriveSlugs.Contains(newSlug))
                return new CloudDriveMutationResult { Ok = false, Error = "Choose a different drive name." };
            // The duplicate check compares names only and skips the drive being renamed, so
            // changing only the case of its own name is allowed.
            if (drives.Any(d => !ReferenceEquals(d, target)
                    && string.Equals(d.Name, cleanName, StringComparison.OrdinalIgnoreCase)))
            {
                return new CloudDriveMutationResult { Ok = false, Error = $"A drive named '{cleanName}' already exists." };
            }

            target.Name = cleanName;
            return new CloudDriveMutationResult { Ok = true, Drive = target };
        }

        /// <summary>
        /// Removes a non-default drive from the caller's list and returns the removed item; the
        /// default (Primary) drive can never be removed this way.
        /// </summary>
        public static CloudDriveMutationResult RemoveCloudDrive(IList<CloudDriveItem> drives, string? driveId)
        {
            if (drives == null || string.IsNullOrWhiteSpace(driveId))
                return new CloudDriveMutationResult { Ok = false, Error = "Drive not found." };
            var target = drives.FirstOrDefault(d => string.Equals(d.Id, driveId, StringComparison.OrdinalIgnoreCase));
            if (target == null)
                return new CloudDriveMutationResult { Ok = false, Error = "Drive not found." };
            if (target.IsDefault)
                return new CloudDriveMutationResult { Ok = false, Error = "Cannot remove the Primary Drive." };
            drives.Remove(target);
            return new CloudDriveMutationResult { Ok = true, Drive = target };
        }

        /// <summary>
        /// Loads the stored drive list. Missing or malformed JSON, and entries without an Id or
        /// Name, are discarded, and an empty result is seeded with a single default "primary"
        /// drive, so callers always get at least one drive.
        /// </summary>
        public static List<CloudDriveItem> ParseCloudDrivesStore(string? json, string defaultPrimaryName, DateTime nowUtc)
        {
            List<CloudDriveItem>? items = null;
            if (!string.IsNullOrWhiteSpace(json))
            {
                try
                {
                    // Only JsonException is caught; deserialisation uses System.Text.Json
                    // defaults, so property names must match CloudDriveItem exactly, as
                    // SerializeCloudDrivesStore writes them.
                    items = JsonSerializer.Deserialize<List<CloudDriveItem>>(json);
                }
                catch (JsonException)
                {
                    items = null;
                }
            }
            if (items == null)
                items = new List<CloudDriveItem>();

            items = items.Where(d => d != null && !string.IsNullOrWhiteSpace(d.Id) && !string.IsNullOrWhiteSpace(d.Name)).ToList();
            if (items.Count == 0)
            {
                items.Add(new CloudDriveItem
                {
                    Id = "primary",
                    Name = string.IsNullOrWhiteSpace(defaultPrimaryName) ? "Primary Drive" : defaultPrimaryName.Trim(),
                    QuotaGB = 1000d,
                    IsDefault = true,
                    Status = "active",
                    CreatedAtUtc = nowUtc.ToString("o"),
                    ProvisioningMode = "partition",
                    TargetLocation = "this_pc",
                    PriceLabel = "Included"
                });
            }
            return items;
        }

        /// <summary>
        /// Writes the list as indented JSON with default naming, which is the format
        /// ParseCloudDrivesStore reads back; a null list is written as [].
        /// </summary>
        public static string SerializeCloudDrivesStore(IReadOnlyList<CloudDriveItem> drives)
        {
            return JsonSerializer.Serialize(drives ?? Array.Empty<CloudDriveItem>(), new JsonSerializerOptions { WriteIndented = true });
        }

        /// <summary>
        /// Cleans a user-entered device name: control characters are removed, other whitespace
        /// becomes single spaces, and the result is capped at 64 characters. Blank input, or input
        /// that is blank after cleaning, returns the trimmed fallback, or "Windows PC".
        /// </summary>
        public static string SanitizeDeviceDisplayName(string? rawName, string? fallbackMachineName)
        {
            var raw = (rawName ?? "").Trim();
            if (raw.Length == 0)
                return (fallbackMachineName ?? "Windows PC").Trim();

            var builder = new StringBuilder(raw.Length);
            foreach (var ch in raw)
            {
                // Tabs and newlines are control characters and are removed here rather than turned
                // into spaces, so "Office\\tPC" becomes "OfficePC".
                if (char.IsControl(ch))
                    continue;
                builder.Append(char.IsWhiteSpace(ch) ? ' ' : ch);
            }
            var collapsed = Regex.Replace(builder.ToString(), @"\s+", " ").Trim();
            if (collapsed.Length > 64)
                collapsed = collapsed.Substring(0, 64).Trim();
            if (collapsed.Length <= 0)
                return (fallbackMachineName ?? "Windows PC").Trim();
            return collapsed;
        }

        /// <summary>
        /// Allowlist of remote node actions, matched case-insensitively after trimming by
        /// IsAllowedNodeAction; any other action name is refused.
        /// </summary>
        private static readonly HashSet<string> AllowedNodeActions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "status_refresh",
            "doctor",
            "list_folder",
            "run_backup"
        };

        public static bool IsAllowedNodeAction(string? action)
        {
            return !string.IsNullOrWhiteSpace(action) && AllowedNodeActions.Contains(action.Trim());
        }

        /// <summary>
        /// Folders and databases can be opened from any provider, while pages can be opened only
        /// when the provider is "notion".
        /// </summary>
        public static bool CanBrowseSubpages(string? provider, string? itemKind)
        {
            var kind = (itemKind ?? "").Trim().ToLowerInvariant();
            if (kind == "folder" || kind == "database")
                return true;
            return string.Equals(provider, "notion", StringComparison.OrdinalIgnoreCase) && kind == "page";
        }

        /// <summary>
        /// Slugs a user-created drive may not take: the ids used for the built-in primary drive, a
        /// few system words, and Windows reserved device names such as con and nul.
        /// </summary>
        private static readonly HashSet<string> ReservedDriveSlugs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "primary",
            "my-drive",
            "primary-drive",
            "system",
            "trash",
            "con",
            "prn",
            "aux",
            "nul"
        };

        /// <summary>
        /// Server part: 1..128 of letters, digits, dot, underscore or dash. Share part: 1..128
        /// characters with no backslash, slash, colon, *, ?, quote, angle bracket or pipe. Further
        /// segments follow the same rules without a length cap.
        /// </summary>
        private static readonly Regex UncShareShape = new Regex(
            @"^\\\\[A-Za-z0-9._-]{1,128}\\[^\\/:*?""<>|]{1,128}(\\[^/:*?""<>|]+)*$",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Maps a requested drive id to a drive that exists: an exact case-insensitive match
        /// returns that drive's stored id; otherwise the default drive's id is used, then the first
        /// drive's.
        /// </summary>
        public static string ResolveCloudDriveId(IReadOnlyList<CloudDriveItem> drives, string? requestedDriveId)
        {
            var req = (requestedDriveId ?? "").Trim();
            if (drives != null && drives.Count > 0)
            {
                if (!string.IsNullOrEmpty(req))
                {
                    var requested = drives.FirstOrDefault(d => string.Equals(d.Id, req, StringComparison.OrdinalIgnoreCase));
                    if (requested != null)
                        return requested.Id;
                }
                var primary = drives.FirstOrDefault(d => d.IsDefault) ?? drives[0];
                if (primary != null && !string.IsNullOrEmpty(primary.Id))
                    return primary.Id;
            }
            // With no usable drives, the request is passed through as given, and "primary" is used
            // only when nothing was requested.
            if (!string.IsNullOrEmpty(req))
                return req;
            return "primary";
        }
    }
}
