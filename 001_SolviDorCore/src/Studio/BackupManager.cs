/*
 * Stores backup profiles as one JSON list in platform state under "backup-profiles.json", and
 * every operation reloads the whole list, changes it in memory and writes the whole list back.
 * Nothing is cached between calls. SaveProfile creates or updates an entry and DeleteProfile
 * filters one out. RunBackupNowAsync hands a profile's source and destination to the move engine,
 * awaits the outcome and records counts and status on the profile. DueScheduledProfiles compares
 * each profile's last run time with its schedule interval to pick the profiles a caller should
 * run.
 */
using System.Text.Json;

namespace SolviDor.Core.Studio;

/// <summary>Persisted backup profile stored in backup-profiles.json via IStudioPlatform.</summary>
public sealed class BackupProfileItem
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string SourcePath { get; set; }
    public string DestSubfolder { get; set; }
    public string Schedule { get; set; } // manual | hourly | daily | weekly
    public bool Enabled { get; set; }
    public string? LastRunUtc { get; set; }
    public string LastStatus { get; set; }
    public int LastFilesCopied { get; set; }
    public long LastBytesCopied { get; set; }
}

/// <summary>Manages backup profiles: copies a PC folder into the vault.</summary>
public sealed class BackupManager
{
    private readonly IStudioPlatform _platform;
    private readonly MoveEngine _moveEngine;

    public BackupManager(IStudioPlatform platform, MoveEngine moveEngine)
    {
        _platform = platform ?? throw new ArgumentNullException(nameof(platform));
        _moveEngine = moveEngine ?? throw new ArgumentNullException(nameof(moveEngine));
    }

    /// <summary>
    /// Empty or whitespace state and malformed JSON both read as no profiles, so the next save
    /// writes a list without the unreadable entries.
    /// </summary>
    public IReadOnlyList<BackupProfileItem> LoadProfiles()
    {
        var raw = _platform.ReadJsonState("backup-profiles.json");
        if (string.IsNullOrWhiteSpace(raw)) return Array.Empty<BackupProfileItem>();
        try
        {
            // A stored literal "null" deserializes to null, which becomes an empty list.
            return JsonSerializer.Deserialize<List<BackupProfileItem>>(raw) ?? new List<BackupProfileItem>();
        }
        catch (JsonException)
        {
            return Array.Empty<BackupProfileItem>();
        }
    }

    /// <summary>
    /// A null, empty or unknown id creates a new profile with a fresh Id; a matching id updates the
    /// editable fields in place and keeps Id and the Last* run history.
    /// </summary>
    public BackupProfileItem SaveProfile(string? id, string name, string sourcePath, string destSubfolder, string schedule, bool enabled)
    {
        var src = MoveEngine.NormalizeWinPath(sourcePath);
        // The check is made on the normalized path, so any path that normalizes to fewer than 3
        // characters is rejected before anything is loaded or written.
        if (src.Length < 3) throw new ArgumentException("Choose a valid folder to back up.");

        var slash = src.LastIndexOf('\\');
        // The folder name is the text after the last backslash, e.g. "C:\Users\Docs" gives "Docs";
        // a path with no backslash falls back to "PC Folder".
        var folderName = slash >= 0 ? src.Substring(slash + 1) : "PC Folder";

        var displayName = string.IsNullOrWhiteSpace(name) ? folderName : name.Trim();
        // A blank destination defaults to "_Backups/" plus the folder name, and both defaulted and
        // supplied values go through the vault subpath sanitizer.
        var dest = MoveEngine.SanitizeVaultSubpath(string.IsNullOrWhiteSpace(destSubfolder) ? $"_Backups/{folderName}" : destSubfolder);
        var sched = NormalizeSchedule(schedule);

        var profiles = LoadProfiles().ToList();
        var existing = !string.IsNullOrEmpty(id) ? profiles.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.Ordinal)) : null;

        if (existing is null)
        {
            existing = new BackupProfileItem
            {
                Id = "bkp_" + Guid.NewGuid().ToString("N")[..10],
                Name = displayName,
                SourcePath = src,
                DestSubfolder = dest,
                Schedule = sched,
                Enabled = enabled,
                LastStatus = "Never run"
            };
            profiles.Add(existing);
        }
        else
        {
            existing.Name = displayName;
            existing.SourcePath = src;
            existing.DestSubfolder = dest;
            existing.Schedule = sched;
            existing.Enabled = enabled;
        }

        _platform.WriteJsonState("backup-profiles.json", JsonSerializer.Serialize(profiles));
        return existing;
    }

    public void DeleteProfile(string id)
    {
        // Matching is ordinal, and an id that matches nothing still rewrites the unchanged list.
        var profiles = LoadProfiles().Where(p => !string.Equals(p.Id, id, StringComparison.Ordinal)).ToList();
        _platform.WriteJsonState("backup-profiles.json", JsonSerializer.Serialize(profiles));
    }

    /// <summary>Runs a backup now: stages the profile's folder into the vault and records the outcome.</summary>
    public async Task<BackupProfileItem?> RunBackupNowAsync(string id, CancellationToken ct)
    {
        var profiles = LoadProfiles().ToList();
        // The profile comes from the freshly loaded list, so writing that list back stores the
        // updated run fields together with every other profile.
        var profile = profiles.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.Ordinal));
        if (profile is null) return null;

        var plan = _moveEngine.Stage(
            new[] { profile.SourcePath },
            profile.DestSubfolder,
            null,
            true,
            false,
            true,
            true,
            true,
            "Backup: " + profile.Name);

        var outcome = await _moveEngine.ExecuteAsync(plan, null, ct).ConfigureAwait(false);

        // The "o" round-trip format is what DueScheduledProfiles later parses back into a time.
        profile.LastRunUtc = DateTime.UtcNow.ToString("o");
        profile.LastFilesCopied = outcome.MovedFiles;
        profile.LastBytesCopied = outcome.MovedBytes;
        // Only a complete outcome is recorded as "Completed"; otherwise the engine's status
        // message becomes the stored status.
        profile.LastStatus = outcome.IsComplete ? "Completed" : outcome.StatusMessage;

        _platform.WriteJsonState("backup-profiles.json", JsonSerializer.Serialize(profiles));
        return profile;
    }

    /// <summary>Profiles that are due to run now per their schedule; returns those to run.</summary>
    public IReadOnlyList<BackupProfileItem> DueScheduledProfiles(DateTime nowUtc)
    {
        var profiles = LoadProfiles();
        var due = new List<BackupProfileItem>();

        foreach (var p in profiles)
        {
            // Disabled profiles and "manual" ones are never due; any schedule other than hourly or
            // weekly uses the daily interval.
            if (!p.Enabled || p.Schedule == "manual") continue;

            var interval = p.Schedule switch
            {
                "hourly" => TimeSpan.FromHours(1),
                "weekly" => TimeSpan.FromDays(7),
                _ => TimeSpan.FromDays(1)
            };

            // A profile that has never run, or whose stored time cannot be parsed, is due
            // immediately.
            if (string.IsNullOrEmpty(p.LastRunUtc) || !DateTime.TryParse(p.LastRunUtc, out var last))
            {
                due.Add(p);
                continue;
            }

            // nowUtc must already be UTC. For example, an hourly profile last run at 10:00Z is not
            // due at 10:59:59 (3599 s) but is due at 11:00:00 (3600 s).
            if ((nowUtc - last.ToUniversalTime()).TotalSeconds >= interval.TotalSeconds)
                due.Add(p);
        }

        return due;
    }

    /// <summary>
    /// Input is trimmed and compared case-insensitively, e.g. " Weekly " gives "weekly"; null and
    /// unknown values become "manual".
    /// </summary>
    private static string NormalizeSchedule(string raw)
        => (raw ?? "").Trim().ToLowerInvariant() switch
        {
            "hourly" => "hourly",
            "daily" => "daily",
            "weekly" => "weekly",
            _ => "manual"
        };
}
