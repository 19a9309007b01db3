/*
 * Turns dropped or browsed paths into a deduplicated list of existing paths outside the sync root.
 * Paths inside the root are dropped, except entries under a _CONNECTED folder that are links: for
 * those, the link target is kept when it exists and lies outside the root. Paths that cannot be
 * resolved, are missing, or are the root itself are skipped. Duplicates are removed
 * case-insensitively, and the first occurrence keeps its position.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SolviDor.Core.Studio;

namespace SolviDor.App.Studio
{
    /// <summary>
    /// Universal drop & browse guard — folders and loose files.
    /// Never recursively descends into _CONNECTED or the sync root; only expands symlink targets.
    /// </summary>
    internal static class UniversalDropGuard
    {
        public static List<string> SanitizeDroppedPaths(IEnumerable<string> rawPaths, string syncRootPath)
        {
            var clean = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string rootNorm = string.IsNullOrWhiteSpace(syncRootPath)
                ? ""
                : MoveEngine.NormalizeWinPath(syncRootPath).TrimEnd('\\');

            foreach (var raw in rawPaths ?? Array.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                string full;
                try { full = Path.GetFullPath(raw).TrimEnd('\\'); }
                catch { continue; }

                if (!File.Exists(full) && !Directory.Exists(full)) continue;

                // The trailing backslash in the prefix stops a sibling such as "D:\SyncOld" from
                // matching a root of "D:\Sync".
                if (rootNorm.Length > 0 && full.StartsWith(rootNorm + "\\", StringComparison.OrdinalIgnoreCase))
                {
                    // For example, with a root of D:\Sync, dropping D:\Sync\_CONNECTED\Photos that
                    // links to E:\Photos adds E:\Photos. A non-link entry under _CONNECTED adds
                    // nothing.
                    if (full.IndexOf("\\_CONNECTED\\", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        try
                        {
                            FileSystemInfo entry = Directory.Exists(full)
                                ? new DirectoryInfo(full)
                                : new FileInfo(full);
                            if (entry.LinkTarget != null)
                            {
                                var desc = Path.GetFullPath(entry.LinkTarget).TrimEnd('\\');
                                // A link target inside the root, or equal to the root, is
                                // discarded so the result never points back into the sync tree.
                                if (!desc.StartsWith(rootNorm + "\\", StringComparison.OrdinalIgnoreCase) &&
                                    !string.Equals(desc, rootNorm, StringComparison.OrdinalIgnoreCase))
                                {
                                    if ((File.Exists(desc) || Directory.Exists(desc)) && seen.Add(desc))
                                        clean.Add(desc);
                                }
                            }
                        }
                        catch { }
                    }
                    // Every path under the root ends here, whether or not it produced a link
                    // target, so none of them is added as itself.
                    continue;
                }

                if (rootNorm.Length > 0 && string.Equals(full, rootNorm, StringComparison.OrdinalIgnoreCase))
                    continue;

                if (seen.Add(full))
                    clean.Add(full);
            }

            return clean;
        }
    }
}
