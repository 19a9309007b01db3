/*
 * Mutable data classes that carry scan findings, checkup and care-run reports, routine and timer
 * settings, and space-lens views between parts of the program. The classes hold no logic. The only
 * exceptions are two read-only totals that add stored byte counts each time they are read.
 * Collection properties start as empty lists, so callers can add items without creating the list
 * first. String properties without an initializer start as null until assigned.
 */
using System;
using System.Collections.Generic;

namespace SolviDor.Core.Studio
{
    public sealed class StorageAuditItem
    {
        public string Id { get; set; }
        public string Label { get; set; }
        public string Path { get; set; }
        public long SizeBytes { get; set; }
        public string Category { get; set; }
        public string Safety { get; set; }
        public string ReclaimStrategy { get; set; }
        public bool CanTrashDirectly { get; set; }
        public string? OpenAppName { get; set; }
        /// <summary>
        /// Starts empty rather than null, so an item built without children can still be enumerated
        /// safely.
        /// </summary>
        public List<ChildSizeEntry> TopChildren { get; set; } = new List<ChildSizeEntry>();
    }

    public sealed class DuplicateDownloadItem
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public string OriginalPath { get; set; }
        public string OriginalName { get; set; }
        public long SizeBytes { get; set; }
        /// <summary>
        /// Nullable because a duplicate can be recorded without a computed digest. Consumers must
        /// handle null before comparing digests.
        /// </summary>
        public string? Digest { get; set; }
    }

    public sealed class ClutterRouteItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string SourcePath { get; set; }
        public string SourceFolder { get; set; }
        public long SizeBytes { get; set; }
        public int AgeDays { get; set; }
        public string Action { get; set; }
        public string SuggestedVaultDestination { get; set; }
        public string Reason { get; set; }
    }

    public sealed class DormantRepoFinding
    {
        public string Name { get; set; }
        public string RepoPath { get; set; }
        public int LastTouchedDaysAgo { get; set; }
        public long TotalBytes { get; set; }
        public long ArtifactBytes { get; set; }
        public bool HasUncommittedChanges { get; set; }
        public bool HasUnpushedCommits { get; set; }
        public string? BranchName { get; set; }
        /// <summary>
        /// A stored flag that is set independently. Nothing here derives it from the
        /// uncommitted-changes or unpushed-commits fields, so whoever fills the finding must keep
        /// the three consistent.
        /// </summary>
        public bool IsCleanToArchive { get; set; }
        public List<string> ArtifactPaths { get; set; } = new List<string>();
    }

    public sealed class AppFootprintItem
    {
        public string Name { get; set; }
        public string? BundleId { get; set; }
        public string Path { get; set; }
        public long AppBundleBytes { get; set; }
        public long SupportAndCacheBytes { get; set; }
        public bool IsOrphanedLeftover { get; set; }
        public List<string> SupportPaths { get; set; } = new List<string>();
        /// <summary>
        /// Recomputed on every read from the two stored sizes. For example, a 300 MB bundle with 50
        /// MB of support data gives 350 MB. Changing either field changes this total immediately.
        /// </summary>
        public long TotalBytes => AppBundleBytes + SupportAndCacheBytes;
    }

    public sealed class BrokenStartupItem
    {
        public string Id { get; set; }
        public string Label { get; set; }
        public string SourceKind { get; set; }
        public string SourceLocation { get; set; }
        public string MissingTargetPath { get; set; }
        public long FileSizeBytes { get; set; }
    }

    public sealed class ToolchainUpdateStatus
    {
        public bool WingetInstalled { get; set; }
        public string? ClaudeVersion { get; set; }
        public string? CodexVersion { get; set; }
    }

    /// <summary>
    /// Each byte total is stored separately from its matching item list. Adding or removing list
    /// entries does not update the corresponding Bytes field, so the producer must set both.
    /// </summary>
    public sealed class FullCheckupReport
    {
        public string ScannedAtUtc { get; set; }
        public long SafeJunkBytes { get; set; }
        public long DuplicateDownloadsBytes { get; set; }
        public long BrokenStartupBytes { get; set; }
        public long ClutterBytes { get; set; }
        public long RepoArtifactBytes { get; set; }
        public long OrphanedLeftoverBytes { get; set; }
        public long ColdMovableBytes { get; set; }
        public List<StorageAuditItem> SafeJunkItems { get; set; } = new List<StorageAuditItem>();
        public List<DuplicateDownloadItem> DuplicateDownloads { get; set; } = new List<DuplicateDownloadItem>();
        public List<ClutterRouteItem> ClutterItems { get; set; } = new List<ClutterRouteItem>();
        public List<DormantRepoFinding> DormantRepos { get; set; } = new List<DormantRepoFinding>();
        public List<AppFootprintItem> OrphanedLeftovers { get; set; } = new List<AppFootprintItem>();
        public List<BrokenStartupItem> BrokenStartupItems { get; set; } = new List<BrokenStartupItem>();
        /// <summary>
        /// Initialized to empty instances so a report always has a toolchain and skills section to
        /// read, even before anything fills them.
        /// </summary>
        public ToolchainUpdateStatus Toolchain { get; set; } = new ToolchainUpdateStatus();
        public SkillsAndRoutingReport SkillsAndRouting { get; set; } = new SkillsAndRoutingReport();
        /// <summary>
        /// Sum of the seven stored byte totals, evaluated on each access. For example, safe junk
        /// 1,000 plus duplicates 500 plus clutter 250, with the rest zero, yields 1,750. The list
        /// contents are not consulted.
        /// </summary>
        public long TotalHeroBytes =>
            SafeJunkBytes +
            DuplicateDownloadsBytes +
            BrokenStartupBytes +
            ClutterBytes +
            RepoArtifactBytes +
            OrphanedLeftoverBytes +
            ColdMovableBytes;
    }

    public sealed class RunningAppMatch
    {
        public string ProcessName { get; set; }
        public string AppName { get; set; }
        public int Pid { get; set; }
        public int AffectedItemCount { get; set; }
        public long AffectedBytes { get; set; }
    }

    public sealed class SmartCareTaskEntry
    {
        public string Id { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// Holds already-formatted text rather than a number. The report's numeric freed total is
        /// kept in its own field and is not derived from these entries.
        /// </summary>
        public string BytesText { get; set; }
        public string Status { get; set; }
        public List<string> Details { get; set; } = new List<string>();
    }

    public sealed class SmartCareRunReport
    {
        /// <summary>
        /// Kept as a string, so the type itself enforces no timestamp format. Parsing and
        /// formatting are up to the code that reads and writes it.
        /// </summary>
        public string RanAtUtc { get; set; }
        public long TotalFreedBytes { get; set; }
        public string SummaryLine { get; set; }
        public List<SmartCareTaskEntry> Tasks { get; set; } = new List<SmartCareTaskEntry>();
    }

    public sealed class RoutineItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Detail { get; set; }
        public string Kind { get; set; }
        public string Trigger { get; set; }
        public int MinAgeDays { get; set; }
        /// <summary>
        /// Defaults to 25 when not set, so a routine created without an explicit threshold still
        /// has a non-zero value.
        /// </summary>
        public int ThresholdGB { get; set; } = 25;
        public List<string> SourcePaths { get; set; } = new List<string>();
        /// <summary>
        /// Defaults to empty strings rather than null, unlike the status fields below. Callers can
        /// concatenate or test length without a null check.
        /// </summary>
        public string DestinationSubfolder { get; set; } = "";
        public string SkillPrompt { get; set; } = "";
        public bool AutoExecuteDeterministic { get; set; }
        public bool Enabled { get; set; }
        /// <summary>
        /// These last-run fields stay null on a new routine until a run records its results.
        /// Readers must treat null as never run.
        /// </summary>
        public string LastRunAtUtc { get; set; }
        public string LastStatus { get; set; }
        public string LastSummary { get; set; }
        public long LastBytesAffected { get; set; }
    }

    public sealed class RoutineHistoryEntry
    {
        public string Id { get; set; }
        public string RoutineId { get; set; }
        public string RoutineName { get; set; }
        public string RanAtUtc { get; set; }
        public string Status { get; set; }
        public string Summary { get; set; }
        /// <summary>
        /// Signed 64-bit, matching the other byte counts in these models, so sizes beyond the
        /// 32-bit range fit.
        /// </summary>
        public long BytesAffected { get; set; }
    }

    public sealed class TimedDetonationItem
    {
        public string Id { get; set; }
        public string LocalPath { get; set; }
        public string DisplayName { get; set; }
        /// <summary>
        /// Defaults to the string trash when no mode is given. The value is free text, and this
        /// class does not restrict it to a fixed set.
        /// </summary>
        public string Mode { get; set; } = "trash";
        public string FireAtUtc { get; set; }
        /// <summary>
        /// Defaults to 168 hours, which is seven days, when not set.
        /// </summary>
        public int WatchHours { get; set; } = 168;
        public bool IsWatchFolderRule { get; set; }
        /// <summary>
        /// Nullable. Null means no vault path is attached to this item, and consumers must check
        /// for it before use.
        /// </summary>
        public string? RequiredVerifiedVaultPath { get; set; }
        public long ExpectedMinBytes { get; set; }
        public string? StatusNote { get; set; }
    }

    public sealed class SpaceLensScopeTarget
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string RootPath { get; set; }
        /// <summary>
        /// Flags a root as cloud-backed. The snapshot copies the same flag for the scope it
        /// describes.
        /// </summary>
        public bool IsCloud { get; set; }
    }

    public sealed class SpaceLensSnapshot
    {
        public string ScopeId { get; set; }
        public string CurrentPath { get; set; }
        public string RootPath { get; set; }
        public bool IsCloud { get; set; }
        public long TotalBytes { get; set; }
        public int TotalItems { get; set; }
        public List<SpaceLensScopeTarget> Scopes { get; set; } = new List<SpaceLensScopeTarget>();
        public List<PackedBubbleItem> Bubbles { get; set; } = new List<PackedBubbleItem>();
        /// <summary>
        /// The bubbles and top items are separate lists. Filling one does not populate the other.
        /// </summary>
        public List<SpaceLensNode> TopItems { get; set; } = new List<SpaceLensNode>();
    }

    public sealed class AdvisorSubfolderGroup
    {
        public string FolderName { get; set; }
        public string FolderPath { get; set; }
        public string DisplayPath { get; set; }
        public long TotalBytes { get; set; }
        public int FileCount { get; set; }
        /// <summary>
        /// FileCount and TotalBytes are stored, not computed from this list, so the producer must
        /// keep them in step with the items added.
        /// </summary>
        public List<AdvisorCandidateItem> Items { get; set; } = new List<AdvisorCandidateItem>();
    }
}
