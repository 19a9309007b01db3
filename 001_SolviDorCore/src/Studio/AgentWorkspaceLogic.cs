/*
 * Builds the default agent workspace files as a map from forward-slash relative path to file text,
 * and supplies the pure logic for keeping those files on disk. ShouldOverwriteExisting hashes the
 * current and new text with ComputeSha256Hex and compares them against a baseline hash from the
 * caller, so files the user has edited are not replaced. BuildWorkspaceEntries merges the bundled,
 * on-disk and staged-update maps into one list for display. It filters paths through
 * NormalizeWorkspaceRelPath, labels each entry with ClassifyWorkspaceEntry and orders them by
 * kind. The remaining types hold AI chat preferences and summaries, and AiChatPreferences keys its
 * per-engine models through AiChatDiscovery.NormalizeEngine.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace SolviDor.Core.Studio
{
    /// <summary>
    /// Stateless: every member is static and reads only its arguments, so calls can happen in any
    /// order and from any thread.
    /// </summary>
    public static class AgentWorkspaceLogic
    {
        public const string DefaultsVersion = "1.1.0";

        /// <summary>
        /// A new dictionary is built on each call with an Ordinal comparer, so lookups by path are
        /// case-sensitive and callers may change the result freely.
        /// </summary>
        public static IReadOnlyDictionary<string, string> BuildBundledFiles()
        {
            return new Dictionary<string, string>(StringComparer.Ordinal)
            {
                {
                    "AGENTS.md",
                    "# SolviDor Desktop Agent Workspace (Windows)\n\n" +
                    "You are operating inside the user's SolviDor Desktop Agent Workspace on Windows.\n" +
                    "Follow these safety and navigation rules at all times:\n\n" +
                    "1. **Read the Vault Map first**: Call `get_vault_map` (cloud MCP) or `zd_get_status` (desktop MCP) before broad folder scans. Read root `ROUTER.md` if present.\n" +
                    "2. **Four-Tier Safety Contract**:\n" +
                    "   - **Tier 1 (Read-only)**: Vault searches, local storage scans (`zd_scan_storage_advisor`, `zd_audit_system_storage`), and diagnostics run directly.\n" +
                    "   - **Tier 2 (Copy-only Backups)**: `zd_run_backup` copies files to SolviDor without deleting local files.\n" +
                    "   - **Tier 3 (Moves & Space Reclamation)**: Always call `zd_stage_transfer` (with optional `preserve_from` ancestor path). Never delete local files directly; `zd_stage_transfer` opens the user's Transfer Confirmation sheet so SolviDor verifies remote bytes before reclaiming PC space.\n" +
                    "   - **Tier 4 (Deletes)**: Zero local delete tools exist. Cloud deletions follow the user's 30-day Trash setting and require explicit user confirmation.\n"
                },
                { "CLAUDE.md", "@AGENTS.md\n" },
                {
                    ".claude/settings.json",
                    "{\n" +
                    "  \"showThinkingSummaries\": true,\n" +
                    "  \"permissions\": {\n" +
                    "    \"allow\": [\n" +
                    "      \"mcp__solvidor-app__zd_get_status\",\n" +
                    "      \"mcp__solvidor-app__zd_list_local_folder\",\n" +
                    "      \"mcp__solvidor-app__zd_list_vault\",\n" +
                    "      \"mcp__solvidor-app__zd_list_devices\",\n" +
                    "      \"mcp__solvidor-app__zd_get_backups\",\n" +
                    "      \"mcp__solvidor-app__zd_scan_storage_advisor\",\n" +
                    "      \"mcp__solvidor-app__zd_scan_duplicates\",\n" +
                    "      \"mcp__solvidor-app__zd_get_activity\",\n" +
                    "      \"mcp__solvidor-app__zd_audit_system_storage\",\n" +
                    "      \"mcp__solvidor-app__zd_get_setup_diagnostics\",\n" +
                    "      \"mcp__solvidor-app__zd_stage_transfer\",\n" +
                    "      \"mcp__solvidor-app__zd_run_backup\",\n" +
                    "      \"mcp__solvidor-app__zd_stage_optimization_preview\"\n" +
                    "    ]\n" +
                    "  }\n" +
                    "}\n"
                },
                {
                    ".claude/skills/move-files/SKILL.md",
                    "---\n" +
                    "name: move-files\n" +
                    "description: Stage verified local-to-SolviDor moves or copies with optional folder hierarchy preservation\n" +
                    "---\n" +
                    "# Move Files to SolviDor\n\n" +
                    "1. Inspect the source folder with `zd_list_local_folder` to confirm counts and sizes without hydrating cloud stubs.\n" +
                    "2. When moving nested folders (e.g. `C:\\Projects\\2026\\11`), pass `preserve_from` to `zd_stage_transfer` so the nested structure is preserved under the destination folder.\n" +
                    "3. Call `zd_stage_transfer` and tell the user to review and click Confirm in the SolviDor Transfer Confirmation sheet.\n"
                },
                {
                    ".claude/skills/clean-storage/SKILL.md",
                    "---\n" +
                    "name: clean-storage\n" +
                    "description: Find large or cold files on this Windows PC and stage space-reclaiming moves to SolviDor\n" +
                    "---\n" +
                    "# Clean PC Storage\n\n" +
                    "1. Call `zd_scan_storage_advisor` and `zd_audit_system_storage` to measure free SSD space and top movable candidates.\n" +
                    "2. Present a clear summary of reclaimable space by category (Videos, Archives, Cold >90d files).\n" +
                    "3. Call `zd_stage_optimization_preview` or `zd_stage_transfer` so the user can review and confirm in one click.\n"
                },
                {
                    ".claude/skills/run-backup/SKILL.md",
                    "---\n" +
                    "name: run-backup\n" +
                    "description: View or trigger copy-only local-to-SolviDor backup profiles\n" +
                    "---\n" +
                    "# Run Copy-Only Backup\n\n" +
                    "1. Call `zd_get_backups` to list configured backup profiles.\n" +
                    "2. Call `zd_run_backup` with the profile ID to start a verified copy-only backup (never deletes local files).\n"
                },
                {
                    ".claude/skills/check-devices/SKILL.md",
                    "---\n" +
                    "name: check-devices\n" +
                    "description: Check this PC and connected Mac/Linux/server nodes\n" +
                    "---\n" +
                    "# Check Connected Devices\n\n" +
                    "1. Call `zd_list_devices` to inspect online status, mount health, and free disk space across all connected machines.\n" +
                    "2. Use `zd_run_node_action` (`status_refresh`, `doctor`, `run_backup`) when requested by the user.\n"
                },
                {
                    ".claude/skills/organize-vault/SKILL.md",
                    "---\n" +
                    "name: organize-vault\n" +
                    "description: Inspect the live Vault Map and organize SolviDor folders without losing share links\n" +
                    "---\n" +
                    "# Organize Cloud Vault\n\n" +
                    "1. Read `_SYSTEM/vault-index.md` via `get_vault_map` or `zd_list_vault` first.\n" +
                    "2. Ask the user before moving or renaming cloud folders; cloud moves preserve share links and record move history.\n"
                }
            };
        }

        /// <summary>
        /// Null is hashed as the empty string, so null and "" give the same digest. The result is
        /// always 64 lowercase hex characters, because SHA-256 gives 32 bytes and each byte becomes
        /// two digits.
        /// </summary>
        public static string ComputeSha256Hex(string content)
        {
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(content ?? string.Empty));
            var sb = new StringBuilder(64);
            for (int i = 0; i < hash.Length; i++)
            {
                // "x2" pads every byte to two lowercase digits, e.g. 10 becomes "0a"; without the
                // padding, digests would vary in length and would not match hex stored elsewhere.
                sb.Append(hash[i].ToString("x2"));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns true when the file is missing (null). Returns false when it already equals the
        /// new text. Returns true when it still matches the baseline hash. Returns false in every
        /// other case, so text that differs from both the baseline and the new version is kept. A
        /// null or empty baseline can never match, so an existing file that differs from the new
        /// text is then never overwritten. A null new text is hashed as "".
        /// </summary>
        public static bool ShouldOverwriteExisting(string currentContent, string baselineSha256, string newBundledContent)
        {
            if (currentContent == null)
            {
                return true;
            }

            string currentHash = ComputeSha256Hex(currentContent);
            string newHash = ComputeSha256Hex(newBundledContent);

            // Checked before the baseline so a file that already holds the new text returns false
            // even when it also matches the baseline. Hex is compared ignoring case, so an
            // uppercase stored hash still matches.
            if (string.Equals(currentHash, newHash, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (!string.IsNullOrEmpty(baselineSha256) && string.Equals(currentHash, baselineSha256, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the canonical path or null when the input is rejected. Example: "
        /// .claude\\skills\\x\\SKILL.md " becomes ".claude/skills/x/SKILL.md". Empty segments are
        /// dropped ("a//b" becomes "a/b") and each segment is trimmed ("a/ b /c" becomes "a/b/c").
        /// </summary>
        public static string NormalizeWorkspaceRelPath(string rawRelPath)
        {
            if (string.IsNullOrWhiteSpace(rawRelPath))
            {
                return null;
            }

            string normalized = rawRelPath.Trim().Replace('\\', '/');
            // Runs after the backslash replacement, so "\\dir" is also caught as rooted. Any colon
            // is rejected, which covers drive letters such as "C:" as well as colons inside names.
            if (normalized.StartsWith("/", StringComparison.Ordinal) || normalized.IndexOf(':') >= 0)
            {
                return null;
            }

            string[] rawParts = normalized.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            // Caps depth at six segments; ".claude/skills/move-files/SKILL.md" uses four.
            if (rawParts.Length == 0 || rawParts.Length > 6)
            {
                return null;
            }

            for (int i = 0; i < rawParts.Length; i++)
            {
                string part = rawParts[i].Trim();
                // A segment made only of spaces trims to length 0 here and rejects the whole path,
                // and "." or ".." reject it too, so no result can step outside the workspace root.
                if (part.Length == 0 || part == "." || part == "..")
                {
                    return null;
                }
                if (part.IndexOfAny(new[] { '<', '>', '"', '|', '?', '*' }) >= 0)
                {
                    return null;
                }
                rawParts[i] = part;
            }

            string result = string.Join("/", rawParts);
            // The reserved names are checked after joining so the matches apply to the normalized
            // form. Files the app manages itself (".solvidor-*", ".mcp.json" and the bridge
            // script) are never exposed as workspace entries.
            if (result.StartsWith(".solvidor-", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(result, ".mcp.json", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(result, ".claude/solvidor-mcp-bridge.mjs", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return result;
        }

        /// <summary>
        /// Matching ignores case and tolerates backslashes and leading or trailing slashes. The
        /// kind it sets decides the sort rank in BuildWorkspaceEntries.
        /// </summary>
        public static void ClassifyWorkspaceEntry(string relPath, out string title, out string kind)
        {
            string path = (relPath ?? "").Replace('\\', '/').Trim('/');
            if (string.Equals(path, "AGENTS.md", StringComparison.OrdinalIgnoreCase))
            {
                title = "Workspace Instructions (AGENTS.md)";
                kind = "instructions";
                return;
            }
            if (string.Equals(path, "CLAUDE.md", StringComparison.OrdinalIgnoreCase))
            {
                title = "Claude Pointer (CLAUDE.md)";
                kind = "instructions";
                return;
            }
            if (string.Equals(path, ".claude/settings.json", StringComparison.OrdinalIgnoreCase))
            {
                title = "Claude Permissions & Settings";
                kind = "settings";
                return;
            }
            if (path.StartsWith(".claude/skills/", StringComparison.OrdinalIgnoreCase))
            {
                string tail = path.Substring(".claude/skills/".Length);
                int slash = tail.IndexOf('/');
                // The skill title comes from the folder name: ".claude/skills/move-files/SKILL.md"
                // gives "Move Files". With no further slash, the whole tail is used, so
                // ".claude/skills/notes.md" gives "Notes.md".
                string slug = slash > 0 ? tail.Substring(0, slash) : tail;
                title = HumanizeSlug(slug);
                kind = "skill";
                return;
            }
            if (path.StartsWith(".claude/agents/", StringComparison.OrdinalIgnoreCase))
            {
                string tail = path.Substring(".claude/agents/".Length);
                if (tail.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
                {
                    tail = tail.Substring(0, tail.Length - 3);
                }
                // ".claude/agents/code-review.md" gives "Code Review". Deeper paths keep their
                // slash, e.g. "a/b.md" gives "A/b", because HumanizeSlug splits only on '-' and
                // '_'.
                title = HumanizeSlug(tail);
                kind = "agent";
                return;
            }

            int lastSlash = path.LastIndexOf('/');
            // Any other path is titled by its last segment, e.g. "docs/readme.txt" gives
            // "readme.txt".
            title = lastSlash >= 0 ? path.Substring(lastSlash + 1) : path;
            kind = "file";
        }

        /// <summary>
        /// One entry is made per normalized path that appears in the bundled or disk map. Paths
        /// only in stagedUpdateFiles create no entry; they only set HasUpdate. Keys that fail
        /// normalization, such as ".mcp.json", are dropped. Null maps are treated as empty.
        /// </summary>
        public static List<AgentWorkspaceEntry> BuildWorkspaceEntries(
            IReadOnlyDictionary<string, string> bundledFiles,
            IReadOnlyDictionary<string, string> diskFiles,
            IReadOnlyDictionary<string, string> stagedUpdateFiles)
        {
            // Because the set ignores case, "agents.md" on disk and "AGENTS.md" bundled merge into
            // one entry. HashSet.Add keeps the first spelling, and bundled keys are added before
            // disk keys.
            var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (bundledFiles != null)
            {
                foreach (string key in bundledFiles.Keys)
                {
                    string norm = NormalizeWorkspaceRelPath(key);
                    if (norm != null)
                    {
                        keys.Add(norm);
                    }
                }
            }
            if (diskFiles != null)
            {
                foreach (string key in diskFiles.Keys)
                {
                    string norm = NormalizeWorkspaceRelPath(key);
                    if (norm != null)
                    {
                        keys.Add(norm);
                    }
                }
            }

            var list = new List<AgentWorkspaceEntry>();
            foreach (string rel in keys)
            {
                string bundled = null;
                if (bundledFiles != null)
                {
                    // The lookup uses the normalized key and each map's own comparer. If a map's
                    // raw key was spelled differently (backslashes, or other case under the
                    // Ordinal bundled map), the value is null here.
                    bundledFiles.TryGetValue(rel, out bundled);
                }
                string disk = null;
                if (diskFiles != null)
                {
                    diskFiles.TryGetValue(rel, out disk);
                }
                string staged = null;
                // A staged entry whose value is null counts as no update.
                bool hasUpdate = stagedUpdateFiles != null && stagedUpdateFiles.TryGetValue(rel, out staged) && staged != null;
                // Disk text wins over bundled text. A bundled file not yet on disk shows its
                // bundled text and so reads as unmodified.
                string content = disk ?? bundled ?? "";
                // Line endings are unified before comparing, so disk "a\r\nb" against bundled
                // "a\nb" is not marked modified.
                bool modified = bundled != null && !string.Equals(NormalizeNewlines(content), NormalizeNewlines(bundled), StringComparison.Ordinal);
                // A path with no bundled version is always modified, including user-added files.
                if (bundled == null)
                {
                    modified = true;
                }

                string title;
                string kind;
                ClassifyWorkspaceEntry(rel, out title, out kind);
                // The Id lowercases the path and turns slashes into underscores:
                // ".claude/settings.json" becomes ".claude_settings.json". BundledContent prefers
                // the staged text, so the reference text shown is the pending version when one
                // exists.
                list.Add(new AgentWorkspaceEntry
                {
                    Id = rel.ToLowerInvariant().Replace('/', '_'),
                    RelPath = rel,
                    Title = title,
                    Kind = kind,
                    Modified = modified,
                    HasUpdate = hasUpdate,
                    Content = content,
                    BundledContent = staged ?? bundled ?? ""
                });
            }

            // The order is instructions, skills, agents, settings and then other files, each group
            // sorted by path ignoring case. Paths are unique ignoring case, so the unstable
            // List.Sort never meets a real tie.
            list.Sort((a, b) =>
            {
                int rankCompare = KindSortRank(a.Kind).CompareTo(KindSortRank(b.Kind));
                if (rankCompare != 0)
                {
                    return rankCompare;
                }
                return StringComparer.OrdinalIgnoreCase.Compare(a.RelPath, b.RelPath);
            });
            return list;
        }

        /// <summary>
        /// "file" and any unknown kind fall to rank 4 and sort last.
        /// </summary>
        private static int KindSortRank(string kind)
        {
            switch (kind)
            {
                case "instructions": return 0;
                case "skill": return 1;
                case "agent": return 2;
                case "settings": return 3;
                default: return 4;
            }
        }

        /// <summary>
        /// Splits on '-' and '_', uppercases the first character of each piece and joins them with
        /// spaces. "clean-storage" and "run_backup" give "Clean Storage" and "Run Backup". The rest
        /// of each piece is unchanged, so "mcpTools" gives "McpTools".
        /// </summary>
        private static string HumanizeSlug(string slug)
        {
            string[] parts = (slug ?? "").Split(new[] { '-', '_' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                // Reached when no pieces remain, e.g. "" or "--", which are returned as given;
                // "Skill" is used only for a null slug.
                return slug ?? "Skill";
            }
            var sb = new StringBuilder();
            for (int i = 0; i < parts.Length; i++)
            {
                if (i > 0)
                {
                    sb.Append(' ');
                }
                string part = parts[i];
                sb.Append(char.ToUpperInvariant(part[0]));
                if (part.Length > 1)
                {
                    sb.Append(part.Substring(1));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Only CRLF pairs are changed; a lone '\r' stays, so old Mac line endings still count as
        /// different.
        /// </summary>
        private static string NormalizeNewlines(string text)
        {
            return (text ?? "").Replace("\r\n", "\n");
        }
    }

    public sealed class AiModelOption
    {
        public string Id { get; set; }
        public string Label { get; set; }
        public string Subtitle { get; set; }
        public bool IsDefault { get; set; }
    }

    public sealed class AiMcpConnectionInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Source { get; set; }
        public bool BuiltIn { get; set; }
        public bool Enabled { get; set; }
    }

    public sealed class AiChatPreferences
    {
        /// <summary>
        /// Defaults apply when a new instance is created. ModelByEngine starts empty and matches
        /// engine names ignoring case.
        /// </summary>
        public string Engine { get; set; } = "claude";
        public string Effort { get; set; } = "auto";
        public string Mode { get; set; } = "act";
        public Dictionary<string, string> ModelByEngine { get; set; } =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public List<string> EnabledConnections { get; set; }

        public string GetActiveModel()
        {
            return GetModelForEngine(Engine);
        }

        /// <summary>
        /// The engine name goes through the same NormalizeEngine call as SetModelForEngine, so
        /// reads and writes use the same key. A null map, a missing key or a whitespace-only model
        /// all give "", and a found model is returned trimmed.
        /// </summary>
        public string GetModelForEngine(string engine)
        {
            string normalized = AiChatDiscovery.NormalizeEngine(engine);
            string model;
            if (ModelByEngine != null && ModelByEngine.TryGetValue(normalized, out model) && !string.IsNullOrWhiteSpace(model))
            {
                return model.Trim();
            }
            return "";
        }

        /// <summary>
        /// The map is recreated if it was set to null. A null modelId is stored as "", which
        /// GetModelForEngine reads back as no model.
        /// </summary>
        public void SetModelForEngine(string engine, string modelId)
        {
            if (ModelByEngine == null)
            {
                ModelByEngine = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
            string normalized = AiChatDiscovery.NormalizeEngine(engine);
            ModelByEngine[normalized] = (modelId ?? "").Trim();
        }

        /// <summary>
        /// When EnabledConnections is null (never set), both built-in connections are on. Once a
        /// list exists, "solvidor-local" is always added back, but "solvidor-cloud" is included
        /// only if it is listed. The ids are trimmed and compared case-sensitively.
        /// </summary>
        public HashSet<string> GetEnabledConnectionSet()
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            if (EnabledConnections == null)
            {
                set.Add("solvidor-local");
                set.Add("solvidor-cloud");
            }
            else
            {
                foreach (string id in EnabledConnections)
                {
                    if (!string.IsNullOrWhiteSpace(id))
                    {
                        set.Add(id.Trim());
                    }
                }
                set.Add("solvidor-local");
            }
            return set;
        }
    }

    public sealed class CodexConfigSummary
    {
        public string DefaultModel { get; set; }
        /// <summary>
        /// Starts as an empty list, so callers can append server names without a null check.
        /// </summary>
        public List<string> ServerNames { get; set; } = new List<string>();
    }
}
