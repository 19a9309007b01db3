/*
 * Plain mutable data holders for routines, review batches, watched-folder snapshots, installed
 * apps and winget updates; they hold no logic, so every rule about their values lives in the code
 * that fills them. All reference-typed properties are nullable except the two lists, which start
 * empty.
 */
using System;
using System.Collections.Generic;

namespace SolviDor.Core.Studio;

public sealed class RoutineKindOption
{
    public string? Id { get; set; }
    public string? Label { get; set; }
    public bool SupportsSourceFolders { get; set; }
    public bool SupportsSkillPrompt { get; set; }
    public bool SupportsAutoExecute { get; set; }
    public bool SupportsMinAge { get; set; }
}

public sealed class RoutineTriggerOption
{
    public string? Id { get; set; }
    public string? Label { get; set; }
    public bool NeedsThreshold { get; set; }
}

public sealed class RoutineReviewAction
{
    public string? Id { get; set; }
    public string? Label { get; set; }
    public string? SourcePath { get; set; }
    public string? ActionKind { get; set; }
    public string? DestinationSubfolder { get; set; }
    public long SizeBytes { get; set; }
}

/// <summary>
/// TotalBytes is set on its own; nothing here keeps it equal to the sum of the actions' SizeBytes.
/// </summary>
public sealed class RoutineReviewBatch
{
    public string? Id { get; set; }
    public string? RoutineId { get; set; }
    public string? RoutineName { get; set; }
    /// <summary>
    /// The creation time is kept as a string, not a DateTime, so no format is checked or parsed
    /// here.
    /// </summary>
    public string? CreatedAtUtc { get; set; }
    public string? Summary { get; set; }
    public long TotalBytes { get; set; }
    /// <summary>
    /// Starts as an empty list, so a new batch can be appended to without a null check.
    /// </summary>
    public List<RoutineReviewAction> Actions { get; set; } = new();
}

public sealed class WatchFolderChildSnapshot
{
    public string? FullPath { get; set; }
    public string? Name { get; set; }
    public DateTime LastWriteUtc { get; set; }
    public bool IsCloudStub { get; set; }
}

public sealed class InstalledWindowsApp
{
    public string? Id { get; set; }
    public string? DisplayName { get; set; }
    public string? Publisher { get; set; }
    public string? DisplayVersion { get; set; }
    public string? InstallLocation { get; set; }
    public string? UninstallCommand { get; set; }
    public long EstimatedSizeBytes { get; set; }
    public bool IsProtected { get; set; }
}

public sealed class ParsedUninstallCommand
{
    public string? Executable { get; set; }
    public string? Arguments { get; set; }
    /// <summary>
    /// IsValid is a separate flag; nothing here ties it to Executable or Arguments being set.
    /// </summary>
    public bool IsValid { get; set; }
}

public sealed class WingetUpgradeItem
{
    public string? Name { get; set; }
    public string? PackageId { get; set; }
    public string? InstalledVersion { get; set; }
    public string? AvailableVersion { get; set; }
    public string? Source { get; set; }
}

public sealed class WingetUpdateReport
{
    public string? CheckedAtUtc { get; set; }
    public bool WingetAvailable { get; set; }
    public string? StatusNote { get; set; }
    /// <summary>
    /// Starts empty, so a report with no upgrades holds an empty list rather than null.
    /// </summary>
    public List<WingetUpgradeItem> Upgrades { get; set; } = new();
}
