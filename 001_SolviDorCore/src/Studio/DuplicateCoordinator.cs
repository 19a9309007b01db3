/*
 * Drives the duplicate-file flow against the vault API. RunFullScanAsync calls the scan-step
 * endpoint repeatedly, carrying forward the scan id from each reply, until the server reports done
 * or the step cap runs out, then gathers the result pages into one summary. The static helpers
 * turn groups plus the user's keep picks into removal choices. RemoveSelectedAsync sends those
 * choices in batches bounded by group and path counts and sums the counts the server reports. A
 * delete_now request is refused before any call unless the exact confirm word is given.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SolviDor.Core.Api;

namespace SolviDor.Core.Studio
{
    /// <summary>Studio Duplicates flow: worker step loop + paged candidate fetch + batched remove.</summary>
    public sealed class DuplicateCoordinator
    {
        /// <summary>
        /// Caps the number of step calls; once the cap is reached, whatever pages the scan has are
        /// read anyway.
        /// </summary>
        public const int MaxScanSteps = 600;
        public const int MaxGroupsPerRemoveRequest = 100;
        public const int MaxPathsPerRemoveRequest = 400;

        private readonly IStudioVaultApi _api;

        public DuplicateCoordinator(IStudioVaultApi api)
        {
            _api = api ?? throw new System.ArgumentNullException(nameof(api));
        }

        /// <summary>
        /// Maps each group key to the file marked SuggestedKeep, or to the first file when none is
        /// marked. Empty groups are skipped, and a later group with the same key overwrites an
        /// earlier one.
        /// </summary>
        public static Dictionary<string, string> DefaultKeeps(IReadOnlyList<DuplicateGroupItem> groups)
        {
            var map = new Dictionary<string, string>(System.StringComparer.Ordinal);
            if (groups == null)
                return map;
            foreach (var g in groups)
            {
                if (g == null || g.Files == null || g.Files.Count == 0)
                    continue;
                var pick = g.Files.FirstOrDefault(f => f.SuggestedKeep) ?? g.Files[0];
                map[g.Key ?? ""] = pick.Path;
            }
            return map;
        }

        public static IReadOnlyList<DuplicateRemovalChoice> BuildChoices(
            IReadOnlyList<DuplicateGroupItem> groups,
            IReadOnlyDictionary<string, string> keeps)
        {
            var list = new List<DuplicateRemovalChoice>();
            if (groups == null)
                return list;
            foreach (var g in groups)
            {
                if (g == null || g.Files == null || g.Files.Count < 2)
                    continue;
                string keep = null;
                // A stored pick is used only when it names a path inside this group; a stale or
                // unknown path falls back to the group's default.
                if (keeps != null && keeps.TryGetValue(g.Key ?? "", out var picked)
                    && g.Files.Any(f => string.Equals(f.Path, picked, System.StringComparison.Ordinal)))
                {
                    keep = picked;
                }
                else
                    // The group's own default, so groups that share a key never keep each
                    // other's file.
                    keep = DefaultKeeps([g])[g.Key ?? ""];
                if (string.IsNullOrEmpty(keep))
                    continue;
                var removeList = g.Files.Select(f => f.Path)
                    .Where(p => !string.Equals(p, keep, System.StringComparison.Ordinal))
                    .ToList();
                if (removeList.Count == 0)
                    continue;
                list.Add(new DuplicateRemovalChoice { GroupKey = g.Key, KeepPath = keep, RemovePaths = removeList });
            }
            return list;
        }

        /// <summary>
        /// Reads only offset 0, at most 100 groups, with no scan id, and does not follow later
        /// pages as a full scan does.
        /// </summary>
        public async Task<ApiResult<DuplicateScanSummary>> LoadLastScanAsync(CancellationToken ct)
        {
            return await _api.GetDuplicatesAsync(null, 0, MaxGroupsPerRemoveRequest, ct)
                .ConfigureAwait(false);
        }

        public async Task<ApiResult<DuplicateScanSummary>> RunFullScanAsync(
            string scopePath,
            System.Action<DuplicateScanSummary> onProgress,
            CancellationToken ct)
        {
            string scanId = null;
            for (var step = 0; step < MaxScanSteps; step++)
            {
                ct.ThrowIfCancellationRequested();
                // Only the first step sends the scope path; later steps identify the scan by the
                // id captured from earlier replies.
                var r = await _api.DuplicateScanStepAsync(step == 0 ? scopePath : null, scanId, ct)
                    .ConfigureAwait(false);
                if (!r.IsOk)
                    return r;
                var s = r.Value;
                if (!string.IsNullOrEmpty(s.ScanId))
                    scanId = s.ScanId;
                onProgress?.Invoke(s);
                if (s.Done)
                    return await ReadAllGroupPagesAsync(scanId, ct).ConfigureAwait(false);
                // A busy reply waits 900 ms before the next step, while a reply that is neither
                // busy nor done moves on at once.
                if (s.Busy)
                    await Task.Delay(900, ct).ConfigureAwait(false);
            }
            return await ReadAllGroupPagesAsync(scanId, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads at most 20 pages of 100 groups, so up to 2000 groups. It returns the first page's
        /// summary with its Groups replaced by every group collected; a failed page returns that
        /// failure.
        /// </summary>
        private async Task<ApiResult<DuplicateScanSummary>> ReadAllGroupPagesAsync(
            string scanId,
            CancellationToken ct)
        {
            var allGroups = new List<DuplicateGroupItem>();
            DuplicateScanSummary head = null;
            var offset = 0;
            for (var page = 0; page < 20; page++)
            {
                var r = await _api.GetDuplicatesAsync(scanId, offset, MaxGroupsPerRemoveRequest, ct)
                    .ConfigureAwait(false);
                if (!r.IsOk)
                    return r;
                if (head == null)
                    head = r.Value;
                if (r.Value.Groups != null)
                    allGroups.AddRange(r.Value.Groups);
                if (!r.Value.NextOffset.HasValue)
                    break;
                // A next offset that does not advance would fetch the same page again, so paging
                // stops there.
                if (r.Value.NextOffset.Value <= offset)
                    break;
                offset = r.Value.NextOffset.Value;
            }
            if (head != null)
                head.Groups = allGroups;
            return ApiResult<DuplicateScanSummary>.With(head);
        }

        public async Task<ApiResult<DuplicateRemovalOutcome>> RemoveSelectedAsync(
            string scanId,
            IReadOnlyList<DuplicateRemovalChoice> choices,
            string deleteMode,
            string confirmWord,
            CancellationToken ct)
        {
            // The mode is matched case-insensitively, but the confirm word must be exactly DELETE.
            // A refusal makes no API call.
            if (string.Equals(deleteMode, "delete_now", System.StringComparison.OrdinalIgnoreCase)
                && !string.Equals(confirmWord, "DELETE", System.StringComparison.Ordinal))
            {
                return ApiResult<DuplicateRemovalOutcome>.Fail(ApiOutcome.Refused);
            }

            var batch = new List<DuplicateRemovalChoice>();
            var batchPaths = 0;
            var totalRemoved = 0;
            var totalShared = 0;
            var lastMessage = "";
            var finalMode = deleteMode ?? "trash";

            async Task<ApiOutcome> FlushAsync()
            {
                if (batch.Count == 0)
                    return ApiOutcome.Ok;
                // The confirm word is sent with each batch only for delete_now; other modes send
                // null.
                var flushConfirm = string.Equals(deleteMode, "delete_now", System.StringComparison.OrdinalIgnoreCase)
                    ? "DELETE"
                    : null;
                var r = await _api.RemoveDuplicatesAsync(scanId, batch, flushConfirm, ct).ConfigureAwait(false);
                batch.Clear();
                batchPaths = 0;
                if (!r.IsOk)
                    return r.Outcome;
                totalRemoved += r.Value.Removed;
                totalShared += r.Value.SharedRemoved;
                lastMessage = r.Value.Message ?? lastMessage;
                finalMode = r.Value.Mode ?? finalMode;
                return ApiOutcome.Ok;
            }

            foreach (var c in (choices ?? new DuplicateRemovalChoice[0]))
            {
                // Each choice counts its keep path plus its remove paths toward the 400 limit.
                // Example: with 390 queued, a choice with 12 removes (13) forces a flush first. An
                // oversized choice still goes out alone, because flushing an empty batch is a
                // no-op.
                var pathsHere = 1 + (c.RemovePaths != null ? c.RemovePaths.Count : 0);
                if (batch.Count >= MaxGroupsPerRemoveRequest
                    || batchPaths + pathsHere > MaxPathsPerRemoveRequest)
                {
                    var o = await FlushAsync().ConfigureAwait(false);
                    if (o != ApiOutcome.Ok)
                        return ApiResult<DuplicateRemovalOutcome>.Fail(o);
                }
                batch.Add(c);
                batchPaths += pathsHere;
            }
            // Sends the remainder. With no choices there is no API call, and the result reports
            // zero removed.
            var finalOutcome = await FlushAsync().ConfigureAwait(false);
            if (finalOutcome != ApiOutcome.Ok)
                return ApiResult<DuplicateRemovalOutcome>.Fail(finalOutcome);
            // When no batch returned a message, the text is built from the summed count, for
            // example "Removed 7 duplicate files.".
            return ApiResult<DuplicateRemovalOutcome>.With(new DuplicateRemovalOutcome
            {
                Done = true,
                Mode = finalMode,
                Removed = totalRemoved,
                SharedRemoved = totalShared,
                Message = string.IsNullOrEmpty(lastMessage)
                    ? "Removed " + totalRemoved + " duplicate files."
                    : lastMessage,
            });
        }
    }
}
