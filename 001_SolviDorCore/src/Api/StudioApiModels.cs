namespace SolviDor.Core.Api;

/// <summary>The server's summary of the vault (counts and bytes), as v1/vault-map returns it.</summary>
public sealed class VaultMapSummary
{
    public long FileCount { get; set; }
    public long FolderCount { get; set; }
    public long TotalBytes { get; set; }
    public string? GeneratedAt { get; set; }
    /// <summary>The raw body, for callers that show more than these figures.</summary>
    public string? RawJson { get; set; }
}

/// <summary>One step (or one page) of a server-side duplicate scan.</summary>
public sealed class DuplicateScanSummary
{
    public string? ScanId { get; set; }
    public bool Done { get; set; }
    public bool Busy { get; set; }
    public int? NextOffset { get; set; }
    public IReadOnlyList<DuplicateGroupItem>? Groups { get; set; }
    public long WastedBytes { get; set; }
    public int DuplicateGroups { get; set; }
    public int DuplicateFiles { get; set; }
    /// <summary>How many files the scan has to hash, and has hashed so far.</summary>
    public int ToHash { get; set; }
    public int Hashed { get; set; }
}

public sealed class DuplicateGroupItem
{
    public string Key { get; set; } = "";
    public long Size { get; set; }
    public long Wasted { get; set; }
    public IReadOnlyList<DuplicateFileItem>? Files { get; set; }
}

public sealed class DuplicateFileItem
{
    public string Path { get; set; } = "";
    public bool SuggestedKeep { get; set; }
}

public sealed class DuplicateRemovalChoice
{
    public string GroupKey { get; set; } = "";
    public string KeepPath { get; set; } = "";
    public IReadOnlyList<string> RemovePaths { get; set; } = [];
}

public sealed class DuplicateRemovalOutcome
{
    public bool Done { get; set; }
    public string? Mode { get; set; }
    public int Removed { get; set; }
    public int SharedRemoved { get; set; }
    public string? Message { get; set; }
}

/// <summary>One device from v1/nodes.</summary>
public sealed class ConnectedNodeItem
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    public string? Os { get; set; }
    public string? Kind { get; set; }
    public string? MountStatus { get; set; }
    public bool IsOnline { get; set; }
    public bool IsCurrentPc { get; set; }
    public string? TransferTelemetryJson { get; set; }
    public string? LastSeen { get; set; }
    public long LastSeenUnix { get; set; }
}

/// <summary>What this PC tells the server about itself when it registers and on each heartbeat.</summary>
public sealed class DesktopNodeRegistration
{
    public string? MachineId { get; set; }
    public string? Name { get; set; }
    public string? Hostname { get; set; }
    public string? Os { get; set; }
    public string? Arch { get; set; }
    public string? MountStatus { get; set; }
    public long FreeBytes { get; set; }
    public long TotalBytes { get; set; }
    public string? AppVersion { get; set; }
    public string? ActiveTransferJson { get; set; }
}

public sealed class PairingCodeInfo
{
    public string? Code { get; set; }
    public string? ExpiresAt { get; set; }
    public string? Label { get; set; }
}
