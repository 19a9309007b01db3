/*
 * Declares the vault contract for folder listing, ranged reads, uploads, deletes, moves, stats,
 * live events, activity polling and usage. Every call except the event feed returns an ApiResult,
 * so callers check an outcome rather than relying on the raw response.
 */
using System.Net.Http.Headers;
using System.Text.Json;

namespace SolviDor.Core.Api;

/// <summary>
/// The vault folder endpoints (/api/v1/folders/list, /content, /move,
/// /delete, /download, /events, /activity/pull, /usage).
/// </summary>
public interface IVaultApi
{
    Task<ApiResult<VaultPage>> ListPageAsync(string? cursor, CancellationToken ct,
        string? folder = null);
    Task<ApiResult<Stream>> ReadRangeAsync(string vaultPath, long offset, long length,
        CancellationToken ct);
    Task<ApiResult> UploadAsync(string vaultPath, Stream content, long length,
        CancellationToken ct);
    Task<ApiResult> DeleteAsync(string vaultPath, CancellationToken ct);
    Task<ApiResult> MoveAsync(string from, string to, CancellationToken ct);
    Task<ApiResult<VaultEntry>> StatAsync(string vaultPath, CancellationToken ct);
    /// <summary>
    /// Unlike the other members, events arrive as an async stream with no ApiResult wrapper, so no
    /// ApiOutcome accompanies each item and ct is the only way to end it.
    /// </summary>
    IAsyncEnumerable<VaultEvent> OpenEventsAsync(CancellationToken ct);
    Task<ApiResult<ActivityPage>> PollActivityAsync(string? sinceId, CancellationToken ct);
    Task<ApiResult<UsageInfo>> GetUsageAsync(CancellationToken ct);
}

public enum VaultEventKind { Written, Created, Deleted }
