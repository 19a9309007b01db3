/*
 * Keeps the studio's routines, their run history and the timed deletion rules in memory, and
 * persists all three to a single routines.json file in the studio data folder. The constructor
 * loads that file, and every public mutator changes the lists under one lock and then rewrites the
 * whole file. Read and write errors are swallowed, so a damaged file loads as empty lists and the
 * four starter routines are seeded in their place. Rules whose time has come are handed to
 * StudioParityLogic, together with callbacks that check the local path and the verified vault copy
 * on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using SolviDor.Core.Studio;

namespace SolviDor.App.Studio
{
    internal sealed class RoutinesManager
    {
        /// <summary>
        /// These lists are replaced, not cleared, on load and when history is trimmed, so a
        /// reference a caller held earlier can go stale.
        /// </summary>
        public List<RoutineItem> Routines { get; private set; } = new();
        public List<RoutineHistoryEntry> History { get; private set; } = new();
        public List<TimedDetonationItem> Detonations { get; private set; } = new();

        private readonly string _routinesFile;
        private readonly string _syncRootPath;
        private readonly string _driveFolderName;
        /// <summary>
        /// Guards the three lists and the file write. Every public mutator takes it for the whole
        /// read, change and save.
        /// </summary>
        private readonly object _lock = new();

        public RoutinesManager(string studioDataFolder, string syncRootPath, string driveFolderName)
        {
            Directory.CreateDirectory(studioDataFolder);
            _routinesFile = Path.Combine(studioDataFolder, "routines.json");
            _syncRootPath = syncRootPath ?? "";
            _driveFolderName = driveFolderName ?? "Primary Drive";
            // Load must run after the fields above are set, because it reads _routinesFile and may
            // save.
            Load();
        }

        public static IReadOnlyList<RoutineTemplateItem> StarterTemplates() => StudioParityLogic.StarterRoutineTemplates();

        private void Load()
        {
            lock (_lock)
            {
                if (File.Exists(_routinesFile))
                {
                    try
                    {
                        using var doc = JsonDocument.Parse(File.ReadAllText(_routinesFile));
                        var root = doc.RootElement;
                        // Each array is read only when present and of array type, so a file
                        // missing one section keeps the empty default for that section.
                        if (root.TryGetProperty("routines", out var routinesProp) && routinesProp.ValueKind == JsonValueKind.Array)
                            Routines = JsonSerializer.Deserialize<List<RoutineItem>>(routinesProp.GetRawText()) ?? new List<RoutineItem>();
                        if (root.TryGetProperty("history", out var histProp) && histProp.ValueKind == JsonValueKind.Array)
                            History = JsonSerializer.Deserialize<List<RoutineHistoryEntry>>(histProp.GetRawText()) ?? new List<RoutineHistoryEntry>();
                        if (root.TryGetProperty("detonations", out var detProp) && detProp.ValueKind == JsonValueKind.Array)
                            Detonations = JsonSerializer.Deserialize<List<TimedDetonationItem>>(detProp.GetRawText()) ?? new List<TimedDetonationItem>();
                    }
                    catch { }
                }

                // This runs both when no file exists and when the stored routines array is empty.
                // If the user deletes every routine, the next construction seeds these four again.
                if (Routines.Count == 0)
                {
                    Routines = new List<RoutineItem>
                    {
                        new RoutineItem { Id = "rtn_clear_cache", Name = "Low Disk Cache Guard", Detail = "Flags browser and temp caches when free PC space drops below 25 GB.", Kind = "clear_read_cache", Trigger = "low_free_disk", ThresholdGB = 25, Enabled = true },
                        new RoutineItem { Id = "rtn_skills_sync", Name = "Daily AI Skills Alignment", Detail = "Matches custom SKILL.md folders between .solvidor-agent and _SKILLS.", Kind = "skills_two_way_sync", Trigger = "daily", Enabled = true },
                        new RoutineItem { Id = "rtn_connected_idx", Name = "Connected Cloud Search Index", Detail = "Updates local OneDrive, Dropbox, Google Drive, and iCloud search metadata without downloading files.", Kind = "connected_index_sync", Trigger = "daily", Enabled = true },
                        new RoutineItem { Id = "rtn_friday_reset", Name = "Friday Desktop & Downloads Triage", Detail = "Organizes older Desktop and Downloads clutter into SolviDor.", Kind = "desktop_downloads_reset", Trigger = "weekly", DestinationSubfolder = "_SORT", MinAgeDays = 7, Enabled = false }
                    };
                    // Called inside the lock Load already holds. SaveUnlocked takes no lock of its
                    // own.
                    SaveUnlocked();
                }
            }
        }

        /// <summary>
        /// Callers must hold _lock. It writes all three lists in one indented JSON object and
        /// ignores I/O and serialization failures.
        /// </summary>
        private void SaveUnlocked()
        {
            try
            {
                // New runs are inserted at index 0, so Take(80) keeps the 80 newest runs in the
                // file.
                var payload = new { routines = Routines, history = History.Take(80).ToList(), detonations = Detonations };
                File.WriteAllText(_routinesFile, JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { }
        }

        /// <summary>
        /// Updates the routine whose Id matches. A null, empty or unknown id creates a new routine
        /// with a generated Id at the front of the list; a supplied but unmatched id is not reused.
        /// Fields not passed here, such as ThresholdGB and MinAgeDays, keep their current values.
        /// </summary>
        public RoutineItem UpsertRoutine(string? id, string name, string detail, string kind, string trigger, string destSubfolder, bool enabled)
        {
            lock (_lock)
            {
                var existing = !string.IsNullOrEmpty(id) ? Routines.FirstOrDefault(r => r.Id == id) : null;
                if (existing == null)
                {
                    // "N" formats the GUID as 32 hex digits without hyphens, and the first 10 are
                    // kept, giving for example "rtn_" followed by 10 hex characters.
                    existing = new RoutineItem { Id = "rtn_" + Guid.NewGuid().ToString("N")[..10] };
                    Routines.Insert(0, existing);
                }
                // Blank inputs fall back to "Custom Routine", "smart_checkup" and "manual". Detail
                // and the subfolder fall back to an empty string.
                existing.Name = string.IsNullOrWhiteSpace(name) ? "Custom Routine" : name.Trim();
                existing.Detail = (detail ?? "").Trim();
                existing.Kind = string.IsNullOrWhiteSpace(kind) ? "smart_checkup" : kind.Trim();
                existing.Trigger = string.IsNullOrWhiteSpace(trigger) ? "manual" : trigger.Trim();
                existing.DestinationSubfolder = (destSubfolder ?? "").Trim();
                existing.Enabled = enabled;
                SaveUnlocked();
                return existing;
            }
        }

        public void DeleteRoutine(string id)
        {
            lock (_lock)
            {
                Routines.RemoveAll(r => r.Id == id);
                SaveUnlocked();
            }
        }

        /// <summary>
        /// A history entry is written even when routineId matches no routine. In that case it is
        /// named "Routine" and no routine fields are updated.
        /// </summary>
        public void RecordRun(string routineId, string status, string summary, long bytesAffected)
        {
            lock (_lock)
            {
                var r = Routines.FirstOrDefault(x => x.Id == routineId);
                // One round-trip ISO 8601 UTC timestamp is shared by the routine and its history
                // entry, so the two match exactly.
                string now = DateTime.UtcNow.ToString("o");
                if (r != null)
                {
                    r.LastRunAtUtc = now;
                    r.LastStatus = status;
                    r.LastSummary = summary;
                    r.LastBytesAffected = bytesAffected;
                }
                History.Insert(0, new RoutineHistoryEntry
                {
                    Id = "run_" + Guid.NewGuid().ToString("N")[..10],
                    RoutineId = routineId,
                    RoutineName = r?.Name ?? "Routine",
                    RanAtUtc = now,
                    Status = status,
                    Summary = summary,
                    BytesAffected = bytesAffected
                });
                if (History.Count > 80) History = History.Take(80).ToList();
                SaveUnlocked();
            }
        }

        /// <summary>
        /// Returns null for a blank path without touching the lists. Otherwise it replaces any
        /// existing rule for the same path, comparing case-insensitively, so each path has at most
        /// one rule.
        /// </summary>
        public TimedDetonationItem? ArmDetonation(string localPath, int hours, string mode, string requiredVaultPath, long expectedMinBytes, bool isWatchFolder)
        {
            if (string.IsNullOrWhiteSpace(localPath)) return null;
            lock (_lock)
            {
                Detonations.RemoveAll(d => string.Equals(d.LocalPath, localPath, StringComparison.OrdinalIgnoreCase));
                // Hours below 1 are raised to 1, so hours = 0 fires one hour from now. Any mode
                // other than "vaporize" becomes "trash". Trailing separators are trimmed first, so
                // "C:\Temp\Old\" shows as "Old".
                var rule = new TimedDetonationItem
                {
                    Id = "burn_" + Guid.NewGuid().ToString("N")[..10],
                    LocalPath = localPath,
                    DisplayName = Path.GetFileName(localPath.TrimEnd('\\', '/')),
                    FireAtUtc = DateTime.UtcNow.AddHours(Math.Max(1, hours)).ToString("o"),
                    Mode = string.Equals(mode, "vaporize", StringComparison.OrdinalIgnoreCase) ? "vaporize" : "trash",
                    IsWatchFolderRule = isWatchFolder,
                    WatchHours = Math.Max(1, hours),
                    RequiredVerifiedVaultPath = requiredVaultPath ?? "",
                    ExpectedMinBytes = Math.Max(0L, expectedMinBytes),
                    StatusNote = "Armed"
                };
                Detonations.Insert(0, rule);
                SaveUnlocked();
                return rule;
            }
        }

        /// <summary>
        /// An unknown id does nothing. extraHours is added as given, so a negative value moves the
        /// firing time earlier.
        /// </summary>
        public void ExtendDetonation(string id, int extraHours)
        {
            lock (_lock)
            {
                var d = Detonations.FirstOrDefault(x => x.Id == id);
                if (d == null) return;
                // RoundtripKind keeps the UTC kind of the stored "o" string. If the stored value
                // cannot be parsed, the extension counts from now.
                if (!DateTime.TryParse(d.FireAtUtc, null, System.Globalization.DateTimeStyles.RoundtripKind, out var at))
                    at = DateTime.UtcNow;
                d.FireAtUtc = at.AddHours(extraHours).ToString("o");
                d.StatusNote = "Extended";
                SaveUnlocked();
            }
        }

        public void DisarmDetonation(string id)
        {
            lock (_lock)
            {
                Detonations.RemoveAll(x => x.Id == id);
                SaveUnlocked();
            }
        }

        /// <summary>
        /// Returns the count reported by StudioParityLogic. The caller's deleteOrRecycle callback
        /// is passed through unchanged, and the file is saved afterwards so that whatever the
        /// evaluation did to the rules is persisted.
        /// </summary>
        public int EvaluateExpiredDetonations(DateTime nowUtc, Func<string, bool, bool> deleteOrRecycle)
        {
            lock (_lock)
            {
                string myDrive = Path.Combine(_syncRootPath, _driveFolderName);
                int processed = StudioParityLogic.EvaluateDetonationList(
                    Detonations,
                    nowUtc,
                    path => File.Exists(path) || Directory.Exists(path),
                    (vaultRel, minBytes) =>
                    {
                        // The vault path is relative to syncRoot\driveFolderName. Slashes become
                        // backslashes, and leading backslashes are stripped so Path.Combine does
                        // not treat the path as rooted and drop myDrive.
                        string full = Path.Combine(myDrive, vaultRel.Replace('/', '\\').TrimStart('\\'));
                        // A file counts as verified only if it is at least minBytes long. A
                        // directory only needs at least one entry, and minBytes is not checked for
                        // it.
                        if (File.Exists(full)) return new FileInfo(full).Length >= minBytes;
                        if (Directory.Exists(full)) return Directory.EnumerateFileSystemEntries(full).Any();
                        return false;
                    },
                    deleteOrRecycle);
                SaveUnlocked();
                return processed;
            }
        }
    }
}
