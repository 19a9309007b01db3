/*
 * Plain data shapes for the vault verbs. VaultEntry, VaultPage, UsageInfo and SearchMatchItem are
 * read from snake_case JSON replies. VaultEvent and ActivityPage are built by hand from event
 * payloads.
 */
namespace SolviDor.Core.Api;

/// <summary>One file or folder in the vault; paths are relative, '/'-separated.</summary>
public sealed class VaultEntry
{
    public string Path { get; init; } = "";
    public bool IsFolder { get; init; }
    public long Size { get; init; }
    public DateTime? ModifiedUtc { get; init; }
}

public sealed class VaultPage
{
    public IReadOnlyList<VaultEntry> Entries { get; init; } = [];
    /// <summary>Null or empty on the last page.</summary>
    public string? NextCursor { get; init; }
}

public sealed class VaultEvent
{
    public string Id { get; init; } = "";
    public VaultEventKind Kind { get; init; }
    public string Path { get; init; } = "";
    /// <summary>-1 when the server does not know it.</summary>
    public long Size { get; init; } = -1;
    public DateTime? ModifiedUtc { get; init; }
}

public sealed class ActivityPage
{
    public IReadOnlyList<VaultEvent> Events { get; init; } = [];
    public string? LastId { get; init; }
}

public sealed class UsageInfo
{
    public string? Email { get; init; }
    public string? PlanName { get; init; }
    /// <summary>
    /// Read from "plan_status" instead of the "plan_state" the snake_case policy would give.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("plan_status")]
    public string? PlanState { get; init; }
    public string? Access { get; init; }
    public long UsedBytes { get; init; }
    public long LimitBytes { get; init; }
}

public sealed class SearchMatchItem
{
    public string Path { get; init; } = "";
    public bool IsFolder { get; init; }
    public long Size { get; init; }
    public DateTime? ModifiedUtc { get; init; }
    public string? MimeType { get; init; }
}
