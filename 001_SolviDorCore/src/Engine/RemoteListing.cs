using SolviDor.Core.Api;

namespace SolviDor.Core.Engine;

/// <summary>
/// Reads the complete remote listing across its bounded pages, without walking
/// a paging model into every consumer.
///
/// A cursor that does not advance is reported as a listing failure rather than retried
/// forever: a live server is expected to advance the cursor, and a garbage one
/// must not be able to wedge the reconcile.
/// </summary>
public static class RemoteListing
{
    /// <summary>Upper bound on pages followed, so a misbehaving server cannot loop us forever.</summary>
    private const int MaxPages = 100_000;

    /// <returns>Ok when every page was read or the caller stopped early; otherwise the failure outcome.</returns>
    public static async Task<ApiOutcome> ReadAllAsync(
        IVaultApi api, string? folder, Func<VaultPage, bool> onPage, CancellationToken ct)
    {
        // Null asks for the first page.
        string? cursor = null;
        for (var page = 0; page < MaxPages; page++)
        {
            var result = await api.ListPageAsync(cursor, ct, folder).ConfigureAwait(false);
            if (!result.IsOk) return result.Outcome;

            // A successful call with no page counts as an empty page.
            var p = result.Value ?? new VaultPage { Entries = Array.Empty<VaultEntry>() };

            // Recycle Bin content is out of scope for every consumer, regardless of page size.
            if (p.Entries is not null && p.Entries.Any(e => e is not null && SystemTrash.IsTrashPath(e.Path)))
            {
                p = new VaultPage
                {
                    Entries = p.Entries.Where(e => e is null || !SystemTrash.IsTrashPath(e.Path)).ToList(),
                    NextCursor = p.NextCursor,
                };
            }

            // A callback returning false stops reading early, and that counts as success.
            if (!onPage(p)) return ApiOutcome.Ok;  // the caller wants nothing further, not an error
            if (string.IsNullOrEmpty(p.NextCursor)) return ApiOutcome.Ok;
            // The same cursor twice would ask for the same page forever.
            if (p.NextCursor == cursor) return ApiOutcome.ServerError;  // no progress - bail rather than spin
            cursor = p.NextCursor;
        }
        // Reaching 100000 pages without an end counts as a server failure.
        return ApiOutcome.ServerError;
    }
}
