/*
 * Turns raw assistant configuration text supplied by an IStudioPlatform into preference objects,
 * model pick lists and MCP connection lists, and separately decides whether a folder path may be
 * recursively deleted by the reclaim scanner. Engine, mode and effort strings pass through the
 * Normalize methods on every load and save, so stored values collapse to a small fixed set. The
 * platform-taking overloads only fetch raw files by key and pass them to string-based overloads,
 * which do all parsing and ignore JSON errors by falling back to defaults. One line-based TOML
 * scanner serves both codex model and codex server discovery. The path check runs hard blocks
 * first and only then tries prefix and segment allowlists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SolviDor.Core.Studio
{
    /// <summary>
    /// Discovery helpers for the AI assistant. State file I/O is delegated to
    /// the platform (<see cref="IStudioPlatform.ReadAiDiscoveryFile"/> /
    /// <see cref="IStudioPlatform.ReadJsonState"/>) so this class stays pure and testable.
    /// </summary>
    public static class AiChatDiscovery
    {
        /// <summary>
        /// Id of the built-in local connection: discovery lists it first and enabled, and saving
        /// inserts it at the front of a non-null enabled list.
        /// </summary>
        public const string DefaultLocalMcpId = "solvidor-local";
        /// <summary>
        /// Enabled by discovery only when the caller passes no enabled-id collection at all;
        /// DisplayNameForServer gives it a friendly name.
        /// </summary>
        public const string DefaultCloudMcpId = "solvidor-cloud";
        /// <summary>
        /// Key passed to both ReadJsonState and WriteJsonState, so load and save address the same
        /// stored state.
        /// </summary>
        public const string PrefsStateFileName = "ai-prefs.json";

        /// <summary>
        /// Only a trimmed, case-insensitive "codex" yields "codex"; null, empty or any other text,
        /// e.g. "gpt", falls to "claude", so every caller branching on the result takes the claude
        /// path by default.
        /// </summary>
        public static string NormalizeEngine(string raw)
        {
            var e = (raw ?? string.Empty).Trim();
            return string.Equals(e, "codex", StringComparison.OrdinalIgnoreCase)
                ? "codex"
                : "claude";
        }

        /// <summary>
        /// Anything other than a trimmed, case-insensitive "plan", including null, becomes "act".
        /// </summary>
        public static string NormalizeMode(string raw)
        {
            var m = (raw ?? string.Empty).Trim();
            return string.Equals(m, "plan", StringComparison.OrdinalIgnoreCase) ? "plan" : "act";
        }

        public static string NormalizeEffort(string raw)
        {
            // Lowercasing after trimming makes " HIGH " become "high"; values outside low, medium,
            // high and auto, and null, become "auto".
            var v = (raw ?? string.Empty).Trim().ToLowerInvariant();
            return v == "low" || v == "medium" || v == "high" || v == "auto" ? v : "auto";
        }

        /// <summary>Load preferences from the platform, falling back to sane defaults.</summary>
        public static AiChatPreferences LoadPreferences(IStudioPlatform platform)
        {
            // Returned unchanged on a null platform, blank state, a JSON null or a JsonException,
            // so every return path yields a non-null object.
            var defaults = new AiChatPreferences();
            if (platform == null) return defaults;
            var json = platform.ReadJsonState(PrefsStateFileName);
            if (string.IsNullOrWhiteSpace(json)) return defaults;
            try
            {
                // Invalid JSON throws JsonException, caught below; the literal null deserializes
                // to null and is handled on the next line.
                var loaded = JsonSerializer.Deserialize<AiChatPreferences>(json);
                if (loaded == null) return defaults;
                // Stored strings may be stale or hand-edited, so each is folded back into its
                // allowed set before use.
                loaded.Engine = NormalizeEngine(loaded.Engine);
                loaded.Effort = NormalizeEffort(loaded.Effort);
                loaded.Mode = NormalizeMode(loaded.Mode);
                // Whatever comparer the deserialized dictionary carries, its entries are copied
                // into one using OrdinalIgnoreCase so lookups by engine key ignore case; a missing
                // map becomes an empty one instead of null.
                if (loaded.ModelByEngine == null)
                    loaded.ModelByEngine = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                else
                    loaded.ModelByEngine = new Dictionary<string, string>(
                        loaded.ModelByEngine,
                        StringComparer.OrdinalIgnoreCase);
                return loaded;
            }
            catch (JsonException)
            {
                return defaults;
            }
        }

        /// <summary>Persist preferences via the platform.</summary>
        public static void SavePreferences(IStudioPlatform platform, AiChatPreferences prefs)
        {
            // Null inputs make this a no-op; otherwise prefs is changed in place before writing,
            // so the caller's object ends up holding the normalized values too.
            if (platform == null || prefs == null) return;
            prefs.Engine = NormalizeEngine(prefs.Engine);
            prefs.Effort = NormalizeEffort(prefs.Effort);
            prefs.Mode = NormalizeMode(prefs.Mode);
            // The cast selects the LINQ Contains overload that takes a comparer; the check is
            // ordinal and case-sensitive. If the local id is absent it goes to index 0, e.g. ["x"]
            // is stored as ["solvidor-local","x"]; a null list stays null.
            if (prefs.EnabledConnections != null
                && !prefs.EnabledConnections.Contains(
                    DefaultLocalMcpId,
                    (IEqualityComparer<string>)StringComparer.Ordinal))
                prefs.EnabledConnections.Insert(0, DefaultLocalMcpId);
            // Serializes the whole object under the same key LoadPreferences reads.
            platform.WriteJsonState(PrefsStateFileName, JsonSerializer.Serialize(prefs));
        }

        /// <summary>Discover models for the active provider by asking the platform for raw config.</summary>
        public static List<AiModelOption> DiscoverModels(string provider, IStudioPlatform platform)
        {
            // Without a platform the built-in lists are still returned, because both parsers treat
            // null text as empty config.
            if (platform == null)
                return NormalizeEngine(provider) == "codex"
                    ? DiscoverCodexModels(null)
                    : DiscoverClaudeModels(null, null);
            // The string keys are opaque names resolved by the platform; any provider not
            // normalizing to "codex" reads the two claude files.
            if (NormalizeEngine(provider) == "codex")
                return DiscoverCodexModels(platform.ReadAiDiscoveryFile("codex_config"));
            return DiscoverClaudeModels(
                platform.ReadAiDiscoveryFile("claude_config"),
                platform.ReadAiDiscoveryFile("claude_settings"));
        }

        /// <summary>
        /// Builds the claude pick list: a Default entry, three fixed aliases, then extra options
        /// from the config cache in file order. The settings JSON only changes the Default
        /// subtitle. Parse errors in either input are ignored, so at least the fixed four entries
        /// come back.
        /// </summary>
        public static List<AiModelOption> DiscoverClaudeModels(
            string claudeConfigJson,
            string claudeSettingsJson)
        {
            // Stays null unless the settings root is an object with a non-blank string "model",
            // e.g. {"model":" opus "} gives "opus".
            string configuredModel = null;
            if (!string.IsNullOrWhiteSpace(claudeSettingsJson))
            {
                try
                {
                    using var doc = JsonDocument.Parse(claudeSettingsJson);
                    if (doc.RootElement.ValueKind == JsonValueKind.Object
                        && doc.RootElement.TryGetProperty("model", out var mEl)
                        && mEl.ValueKind == JsonValueKind.String)
                    {
                        var m = (mEl.GetString() ?? string.Empty).Trim();
                        if (m.Length > 0)
                            configuredModel = m;
                    }
                }
                catch (JsonException)
                {
                }
            }

            string defSubtitle = configuredModel != null
                ? "Claude default (" + configuredModel + ")"
                : "Use your Claude Code default";

            var list = new List<AiModelOption>
            {
                new AiModelOption
                {
                    // An empty id means no explicit model is chosen; ResolveModelLabel also maps
                    // an empty id to "Default".
                    Id = "",
                    Label = "Default",
                    Subtitle = defSubtitle,
                    IsDefault = true
                },
                new AiModelOption
                {
                    Id = "sonnet",
                    Label = "Sonnet",
                    Subtitle = "Balanced speed and reasoning",
                    IsDefault = false
                },
                new AiModelOption
                {
                    Id = "opus",
                    Label = "Opus",
                    Subtitle = "Deepest reasoning for complex tasks",
                    IsDefault = false
                },
                new AiModelOption
                {
                    Id = "haiku",
                    Label = "Haiku",
                    Subtitle = "Fastest for quick lookups",
                    IsDefault = false
                },
            };

            // Seeding with the fixed ids makes cache entries that reuse "sonnet" and the rest, or
            // repeat an earlier cache value, be skipped. The match is ordinal, so "Sonnet" would
            // still be added.
            var seenIds = new HashSet<string>(list.Select(o => o.Id), StringComparer.Ordinal);

            if (!string.IsNullOrWhiteSpace(claudeConfigJson))
            {
                try
                {
                    using var doc = JsonDocument.Parse(claudeConfigJson);
                    if (doc.RootElement.ValueKind == JsonValueKind.Object)
                    {
                        // Only an array under additionalModelOptionsCache is read; non-object
                        // items and items without a non-empty string "value" are skipped.
                        if (doc.RootElement.TryGetProperty("additionalModelOptionsCache", out var cache)
                            && cache.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var item in cache.EnumerateArray())
                            {
                                if (item.ValueKind != JsonValueKind.Object)
                                    continue;
                                var value = ReadJsonString(item, "value");
                                if (string.IsNullOrEmpty(value))
                                    continue;
                                // HashSet.Add returns false for a value already present, which
                                // drops the duplicate.
                                if (!seenIds.Add(value))
                                    continue;
                                var label = ReadJsonString(item, "label");
                                var desc = ReadJsonString(item, "description");
                                list.Add(new AiModelOption
                                {
                                    Id = value,
                                    Label = !string.IsNullOrEmpty(label) ? label : value,
                                    Subtitle = desc ?? string.Empty,
                                    IsDefault = false,
                                });
                            }
                        }
                    }
                }
                catch (JsonException)
                {
                }
            }

            return list;
        }

        public static List<AiModelOption> DiscoverCodexModels(string codexConfigToml)
        {
            // With null or blank text the summary is empty, leaving only the Default entry.
            var summary = ParseCodexConfigModelAndServers(codexConfigToml);
            string defSubtitle = !string.IsNullOrWhiteSpace(summary.DefaultModel)
                ? "Codex default (" + summary.DefaultModel + ")"
                : "Use your Codex default";
            var list = new List<AiModelOption>
            {
                new AiModelOption
                {
                    Id = "",
                    Label = "Default",
                    Subtitle = defSubtitle,
                    IsDefault = true
                },
            };
            // A top-level model in the TOML adds one entry whose id and label are that model name,
            // after Default.
            if (!string.IsNullOrWhiteSpace(summary.DefaultModel))
            {
                list.Add(new AiModelOption
                {
                    Id = summary.DefaultModel,
                    Label = summary.DefaultModel,
                    Subtitle = "Configured in ~/.codex/config.toml",
                    IsDefault = false
                });
            }
            return list;
        }

        public static string ResolveModelLabel(string modelId, IReadOnlyList<AiModelOption> models)
        {
            // Trims the id and returns "Default" when empty, else the label of the first
            // case-insensitive id match with a non-blank label, else the id itself; e.g. "OPUS"
            // against the claude list gives "Opus", and "x" gives "x".
            var id = (modelId ?? string.Empty).Trim();
            if (id.Length == 0)
                return "Default";
            if (models != null)
            {
                foreach (var o in models)
                {
                    if (string.Equals(o.Id, id, StringComparison.OrdinalIgnoreCase)
                        && !string.IsNullOrWhiteSpace(o.Label))
                        return o.Label;
                }
            }
            return id;
        }

        public static CodexConfigSummary ParseCodexConfigModelAndServers(string tomlText)
        {
            // Line-based scan rather than a full TOML parser: keys before the first table header
            // are checked for model, and each header naming mcp_servers.<name> adds a distinct
            // server name in file order.
            var result = new CodexConfigSummary();
            if (string.IsNullOrWhiteSpace(tomlText))
                return result;

            // Ordinal dedupe, so [mcp_servers.a] and [mcp_servers.a.env] both yield "a" once.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            bool beforeFirstSection = true;
            // CRLF and lone CR are both turned into LF so Split sees one line per entry.
            var lines = tomlText.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            foreach (var rawLine in lines)
            {
                // Comments are cut before trimming, so model = "m1" # note reduces to model =
                // "m1".
                var line = StripTomlComment(rawLine).Trim();
                if (line.Length == 0)
                    continue;

                // Matches both [table] and [[array-of-tables]] headers; the inner bracket pair is
                // peeled off second.
                if (line.StartsWith("[", StringComparison.Ordinal) &&
                    line.EndsWith("]", StringComparison.Ordinal))
                {
                    // Any header, including non-server ones, ends the top-level region where model
                    // may be read.
                    beforeFirstSection = false;
                    var inner = line.Substring(1, line.Length - 2).Trim();
                    if (inner.StartsWith("[", StringComparison.Ordinal) &&
                        inner.EndsWith("]", StringComparison.Ordinal))
                        inner = inner.Substring(1, inner.Length - 2).Trim();

                    // Tables outside mcp_servers are ignored apart from having closed the
                    // top-level region.
                    if (!inner.StartsWith("mcp_servers.", StringComparison.Ordinal))
                        continue;

                    var rest = inner.Substring("mcp_servers.".Length);
                    var serverName = ExtractTomlSectionServerName(rest);
                    if (string.IsNullOrEmpty(serverName))
                        continue;
                    if (seen.Add(serverName))
                        result.ServerNames.Add(serverName);
                    continue;
                }

                // A model key inside any table, e.g. under [profiles.x], is not the top-level
                // default and is skipped.
                if (!beforeFirstSection)
                    continue;
                // The first top-level model wins; later ones are ignored.
                if (result.DefaultModel != null)
                    continue;

                int eq = line.IndexOf('=');
                // eq <= 0 skips lines with no '=' and lines starting with it, which have no key.
                if (eq <= 0)
                    continue;
                var key = line.Substring(0, eq).Trim();
                // Only the bare key model counts; e.g. model = "m1" gives m1 after unquoting,
                // while an empty value leaves DefaultModel unset so a later line can still set it.
                if (key != "model")
                    continue;
                var valRaw = line.Substring(eq + 1).Trim();
                var unq = UnquoteTomlValue(valRaw);
                if (unq.Length > 0)
                    result.DefaultModel = unq;
            }
            return result;
        }

        /// <summary>
        /// Discover MCP connections. Servers from the workspace .mcp.json are listed first,
        /// followed by servers from the active provider's config (Claude or Codex).
        /// </summary>
        public static List<AiMcpConnectionInfo> DiscoverMcpConnections(
            string provider,
            IStudioPlatform platform,
            IReadOnlyCollection<string> enabledIds)
        {
            // All three files are fetched whatever the provider; a null platform passes nulls,
            // leaving only the built-in entry.
            string workspaceMcpJson = platform != null
                ? platform.ReadAiDiscoveryFile("workspace_mcp")
                : null;
            string claudeConfig = platform != null
                ? platform.ReadAiDiscoveryFile("claude_config")
                : null;
            string codexToml = platform != null
                ? platform.ReadAiDiscoveryFile("codex_config")
                : null;
            return DiscoverMcpConnections(
                provider, workspaceMcpJson, claudeConfig, codexToml, enabledIds);
        }

        /// <summary>
        /// Overload for tests and platform callers that supply raw JSON/TOML strings directly.
        /// </summary>
        public static List<AiMcpConnectionInfo> DiscoverMcpConnections(
            string provider,
            string workspaceMcpJson,
            string claudeConfigJson,
            string codexConfigToml,
            IReadOnlyCollection<string> enabledIds)
        {
            // A null collection enables both built-in ids; otherwise ids are trimmed, blanks
            // dropped and the local id forced on. Matching is ordinal, so " foo " enables server
            // foo but "Foo" does not.
            var enabled = new HashSet<string>(StringComparer.Ordinal);
            if (enabledIds == null)
            {
                enabled.Add(DefaultLocalMcpId);
                enabled.Add(DefaultCloudMcpId);
            }
            else
            {
                foreach (var id in enabledIds)
                {
                    if (!string.IsNullOrWhiteSpace(id))
                        enabled.Add(id.Trim());
                }
                enabled.Add(DefaultLocalMcpId);
            }

            // The local connection always heads the list and is always enabled, regardless of
            // enabledIds.
            var list = new List<AiMcpConnectionInfo>
            {
                new AiMcpConnectionInfo
                {
                    Id = DefaultLocalMcpId,
                    Name = "SolviDor Desktop",
                    Source = "SolviDor",
                    BuiltIn = true,
                    Enabled = true,
                },
            };

            // Pre-seeded aliases make servers named solvidor_local or solvidor-app be skipped
            // instead of listed beside the built-in entry.
            var seenIds = new HashSet<string>(StringComparer.Ordinal)
            {
                DefaultLocalMcpId,
                "solvidor_local",
                "solvidor-app",
            };

            // Workspace servers follow in JSON property order and carry the same source as the
            // built-in entry.
            foreach (var name in ReadJsonMcpServerNames(workspaceMcpJson))
            {
                if (!seenIds.Add(name))
                    continue;
                list.Add(new AiMcpConnectionInfo
                {
                    Id = name,
                    Name = DisplayNameForServer(name),
                    Source = "SolviDor",
                    BuiltIn = false,
                    Enabled = enabled.Contains(name),
                });
            }

            // Only the active provider's config contributes. Codex servers keep file order, claude
            // servers are sorted ordinally; a name already listed from the workspace is skipped,
            // so the workspace entry wins.
            if (NormalizeEngine(provider) == "codex")
            {
                var summary = ParseCodexConfigModelAndServers(codexConfigToml);
                foreach (var name in summary.ServerNames)
                {
                    if (!seenIds.Add(name))
                        continue;
                    list.Add(new AiMcpConnectionInfo
                    {
                        Id = name,
                        Name = DisplayNameForServer(name),
                        Source = "Codex",
                        BuiltIn = false,
                        Enabled = enabled.Contains(name),
                    });
                }
            }
            else
            {
                var ids = ReadJsonMcpServerNames(claudeConfigJson);
                ids.Sort(StringComparer.Ordinal);
                foreach (var name in ids)
                {
                    if (!seenIds.Add(name))
                        continue;
                    list.Add(new AiMcpConnectionInfo
                    {
                        Id = name,
                        Name = DisplayNameForServer(name),
                        Source = "Claude",
                        BuiltIn = false,
                        Enabled = enabled.Contains(name),
                    });
                }
            }

            return list;
        }

        #region Reclaim path safety

        // Stable known cache segments (case-insensitive). Keep this list small and unambiguous.
        private static readonly HashSet<string> SafeAppDataCacheSegments = new HashSet<string>(
            new[]
            {
                "Cache", "Caches", "Code Cache", "GPUCache",
                "DawnCache", "DawnGraphiteCache", "DawnWebGPUCache",
                "GrShaderCache", "ShaderCache",
                "CacheStorage", "CachedData", "Cache_Data", "Media Cache",
                "INetCache", "WebCache",
                "Temp", "tmp", "Logs", "Crashpad", "CrashDumps", "D3DSCache",
                "npm-cache", "pip-cache", "yarn-cache", "pnpm-cache", "v3-cache",
                "http-cache", "plugins-cache",
            },
            StringComparer.OrdinalIgnoreCase);

        // Stable relative cache targets under %USERPROFILE% the scanner is allowed to delete.
        private static readonly string[] KnownProfileCacheRelPaths = new[]
        {
            @".npm\_cacache", @".npm\_logs", @".npm\_npx",
            @".nuget\packages", @".nuget\v3-cache", @".nuget\http-cache",
            @".nuget\plugins-cache",
            @".gradle\caches", @".gradle\wrapper\dists",
            @".m2\repository",
            @".cargo\registry\cache", @".cargo\registry\src",
            @".bun\install\cache",
            @".pnpm-store", @".yarn\cache",
        };

        // Stable relative cache targets under LocalAppData / RoamingAppData.
        private static readonly string[] KnownAppDataCacheRelPaths = new[]
        {
            "npm-cache", @"pip\cache", @"NuGet\v3-cache", @"NuGet\Cache",
            @"NuGet\plugins-cache", @"Yarn\Cache", @"pnpm\store", @"pnpm-cache",
            "Temp", "CrashDumps", "D3DSCache",
            @"Microsoft\Windows\INetCache", @"Microsoft\Windows\WebCache",
        };

        /// <summary>
        /// Strict allowlist deciding whether a candidate folder may be recursively deleted by the
        /// folder reclaim scanner.
        /// </summary>
        public static bool IsSafeReclaimRecyclePath(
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
            // Order matters: blank, relative, UNC or drive-root inputs fail first, then hard
            // blocks for system, program, sync and data folders, then the broad roots themselves;
            // only after all of these can an allowlist rule return true, and a path matching no
            // rule returns false.
            if (string.IsNullOrWhiteSpace(candidateFullPath))
                return false;
            // Rejecting any ".." keeps a segment from climbing back above a root that the prefix
            // tests below have already matched.
            if (candidateFullPath.Contains("..")) return false;

            // Normalize backslashes and strip trailing slashes.
            string full = NormalizeWinPath(candidateFullPath);
            // Three characters or fewer is at most a drive root such as "C:\", which is never
            // allowed.
            if (full.Length <= 3) return false;
            // Paths starting with two backslashes, including ones written with forward slashes
            // before normalizing, are rejected as network or device paths.
            if (full.StartsWith(@"\\", StringComparison.Ordinal)) return false;

            // Must start with a drive-letter local path.
            if (!IsAsciiLetter(full[0]) || full[1] != ':' || full[2] != '\\') return false;

            // drive root, e.g. "C:\"
            string driveRoot = full.Substring(0, 3);

            // Hard blocks — never touch.
            if (EqualsOrInside(full, windowsDirPath)) return false;
            // Each block covers the folder and all its descendants; a null or blank root argument
            // matches nothing and so blocks nothing.
            if (EqualsOrInside(full, programFilesPath)) return false;
            if (EqualsOrInside(full, programFilesX86Path)) return false;
            // ProgramData is derived from the candidate's own drive, e.g. D:\ProgramData for a
            // path on D:.
            if (EqualsOrInside(full, driveRoot + "ProgramData")) return false;
            if (EqualsOrInside(full, syncRootPath)) return false;
            if (EqualsOrInside(full, solviDorDataFolder)) return false;
            // Substring tests catch these system folders at any depth and on any drive.
            if (full.IndexOf(@"$Recycle.Bin", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            if (full.IndexOf("System Volume Information", StringComparison.OrdinalIgnoreCase) >= 0) return false;

            // Roots are normalized the same way as the candidate, e.g. "C:/Users/a/" becomes
            // "C:\Users\a", so equality and prefix tests line up.
            string normUser = NormalizeWinPath(userProfilePath);
            string normLocal = NormalizeWinPath(localAppDataPath);
            string normRoam = NormalizeWinPath(roamingAppDataPath);
            string normTemp = NormalizeWinPath(tempDirPath);

            // Never delete broad roots themselves.
            if (string.Equals(full, normUser, StringComparison.OrdinalIgnoreCase)) return false;
            // Equality here is case-insensitive, matching how Windows compares paths.
            if (string.Equals(full, normLocal, StringComparison.OrdinalIgnoreCase)) return false;
            if (string.Equals(full, normRoam, StringComparison.OrdinalIgnoreCase)) return false;
            if (string.Equals(full, normTemp, StringComparison.OrdinalIgnoreCase)) return false;

            // %TEMP% children are always safe (strict inside, not the %TEMP% root itself).
            if (normTemp.Length > 3 && IsStrictlyInside(full, normTemp)) return true;

            // Profile caches / known caches under %USERPROFILE%.
            if (normUser.Length > 3 && IsStrictlyInside(full, normUser))
            {
                // Extra guard: SolviDor helper cache must never be file-deleted.
                if (EqualsOrInside(full, normUser + @"\.solvidor-agent")) return false;
                // .cache under the profile is allowed only for its children, not the .cache folder
                // itself.
                string userCache = normUser + @"\.cache";
                if (IsStrictlyInside(full, userCache)) return true;
                // Listed profile cache folders are allowed including the folder itself, e.g.
                // profile\.gradle\caches and everything under it.
                foreach (var rel in KnownProfileCacheRelPaths)
                {
                    if (EqualsOrInside(full, normUser + @"\" + rel))
                        return true;
                }
            }

            // Profile paths that match no profile rule are not rejected yet; they fall through to
            // the LocalAppData and roaming checks.
            if (IsSafeAppDataCachePath(full, normLocal)) return true;
            if (IsSafeAppDataCachePath(full, normRoam)) return true;

            return false;
        }

        private static bool IsSafeAppDataCachePath(string full, string appDataRoot)
        {
            // A missing root, or one of three characters or fewer, is refused so a drive root
            // cannot stand in as AppData.
            if (string.IsNullOrEmpty(appDataRoot) || appDataRoot.Length <= 3)
                return false;
            if (!IsStrictlyInside(full, appDataRoot))
                return false;

            // 1. Stable known relative cache paths.
            foreach (var rel in KnownAppDataCacheRelPaths)
            {
                string target = appDataRoot + @"\" + rel;
                // Temp is special-cased so the AppData Temp folder itself stays protected while
                // its children are allowed; every other listed path is allowed including itself.
                if (rel.Equals("Temp", StringComparison.OrdinalIgnoreCase))
                {
                    if (IsStrictlyInside(full, target)) return true;
                }
                else if (EqualsOrInside(full, target))
                {
                    return true;
                }
            }

            // 2. Segment-based: any path containing /Cache, /CachedData, GPUCache, ShaderCache,
            //    DawnCache, Code Cache, webcache-style folders, etc.
            string tail = full.Substring(appDataRoot.Length + 1);
            var parts = tail.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                // A match at any depth below the root approves the path, compared
                // case-insensitively against the segment set.
                if (SafeAppDataCacheSegments.Contains(parts[i]))
                {
                    // Bare %LOCALAPPDATA%\Temp stays protected; \Temp\<child> is safe.
                    if (i == 0 && parts.Length == 1
                        && parts[0].Equals("Temp", StringComparison.OrdinalIgnoreCase))
                        return false;
                    return true;
                }
            }
            return false;
        }

        #endregion

        #region Private helpers

        /// <summary>
        /// Returns the top-level keys of the mcpServers object, trimmed and non-empty, in document
        /// order; blank or invalid JSON, a non-object root, or a missing or non-object mcpServers
        /// gives an empty list.
        /// </summary>
        private static List<string> ReadJsonMcpServerNames(string rawJson)
        {
            var list = new List<string>();
            if (string.IsNullOrWhiteSpace(rawJson))
                return list;
            try
            {
                using var doc = JsonDocument.Parse(rawJson);
                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                    return list;
                if (!doc.RootElement.TryGetProperty("mcpServers", out var servers) ||
                    servers.ValueKind != JsonValueKind.Object)
                    return list;
                foreach (var prop in servers.EnumerateObject())
                {
                    var name = (prop.Name ?? string.Empty).Trim();
                    if (name.Length > 0)
                        list.Add(name);
                }
            }
            catch (JsonException)
            {
            }
            return list;
        }

        /// <summary>
        /// Only the built-in ids get friendly names, compared ordinally; every other id is shown
        /// as-is.
        /// </summary>
        private static string DisplayNameForServer(string id)
        {
            if (id == DefaultLocalMcpId || id == "solvidor-app")
                return "SolviDor Desktop";
            if (id == DefaultCloudMcpId)
                return "SolviDor Cloud";
            return id;
        }

        /// <summary>
        /// Returns the trimmed string, or null when the property is missing or not a string, so
        /// callers can tell absent from present.
        /// </summary>
        private static string ReadJsonString(JsonElement obj, string prop)
        {
            if (obj.ValueKind == JsonValueKind.Object &&
                obj.TryGetProperty(prop, out var el) &&
                el.ValueKind == JsonValueKind.String)
                return (el.GetString() ?? string.Empty).Trim();
            return null;
        }

        /// <summary>
        /// Cuts the line at the first # outside quotes. Double-quoted text honours backslash
        /// escapes, so \" does not end it; single-quoted text has none. E.g. model = "a#b" # x
        /// keeps "a#b".
        /// </summary>
        private static string StripTomlComment(string line)
        {
            bool inDouble = false;
            bool inSingle = false;
            bool escape = false;
            var sb = new StringBuilder(line.Length);
            foreach (var c in line)
            {
                if (escape)
                {
                    sb.Append(c);
                    escape = false;
                    continue;
                }
                if (c == '\\' && inDouble)
                {
                    sb.Append(c);
                    escape = true;
                    continue;
                }
                if (c == '"' && !inSingle) { inDouble = !inDouble; sb.Append(c); continue; }
                if (c == '\'' && !inDouble) { inSingle = !inSingle; sb.Append(c); continue; }
                if (c == '#' && !inDouble && !inSingle) break;
                sb.Append(c);
            }
            return sb.ToString();
        }

        private static string ExtractTomlSectionServerName(string remainder)
        {
            // Takes the text after mcp_servers.: a quoted name runs to its matching quote, e.g.
            // "my.server".env gives my.server; otherwise the text before the first dot, e.g.
            // foo.env gives foo.
            string r = (remainder ?? string.Empty).Trim();
            if (r.Length == 0) return null;
            if (r[0] == '"' || r[0] == '\'')
            {
                char q = r[0];
                int end = r.IndexOf(q, 1);
                if (end > 1) return r.Substring(1, end - 1).Trim();
            }
            int dot = r.IndexOf('.');
            return (dot >= 0 ? r.Substring(0, dot) : r).Trim();
        }

        private static string UnquoteTomlValue(string raw)
        {
            // Strips one matching pair of surrounding quotes and trims inside; a value with
            // mismatched quotes or under two characters is returned trimmed as-is.
            string t = (raw ?? string.Empty).Trim();
            if (t.Length >= 2)
            {
                if ((t[0] == '"' && t[t.Length - 1] == '"') ||
                    (t[0] == '\'' && t[t.Length - 1] == '\''))
                    return t.Substring(1, t.Length - 2).Trim();
            }
            return t;
        }

        private static string NormalizeWinPath(string raw)
        {
            // Trims, turns forward slashes into backslashes and drops trailing backslashes without
            // going below three characters, so "C:\\" stays "C:\" and "C:\a\\" becomes "C:\a";
            // blank input gives an empty string.
            if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
            string p = raw.Trim().Replace('/', '\\');
            while (p.Length > 3 && p.EndsWith("\\", StringComparison.Ordinal))
                p = p.Substring(0, p.Length - 1);
            return p;
        }

        private static bool EqualsOrInside(string candidate, string root)
        {
            // Only the root is normalized here; the candidate must already be normalized. An empty
            // root makes the result false.
            string r = NormalizeWinPath(root);
            if (r.Length == 0) return false;
            if (string.Equals(candidate, r, StringComparison.OrdinalIgnoreCase)) return true;
            // Appending the separator makes the prefix test respect folder boundaries, so C:\Temp
            // does not contain C:\Temporary.
            string rootSlash = r.EndsWith("\\", StringComparison.Ordinal) ? r : r + "\\";
            return candidate.StartsWith(rootSlash, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsStrictlyInside(string candidate, string root)
        {
            string r = NormalizeWinPath(root);
            if (r.Length == 0) return false;
            string rootSlash = r.EndsWith("\\", StringComparison.Ordinal) ? r : r + "\\";
            // Excludes the root itself: the candidate must be longer than root plus separator, so
            // C:\Temp\ alone does not count.
            return candidate.Length > rootSlash.Length &&
                   candidate.StartsWith(rootSlash, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsAsciiLetter(char c)
        {
            // Explicit ranges accept only A-Z and a-z as drive letters, unlike char.IsLetter,
            // which accepts letters from other scripts.
            return (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z');
        }

        #endregion
    }
}
