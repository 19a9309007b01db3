/*
 * Handles the Studio commands for brain corpora (save, delete, embed) and for media-transcript
 * links (load, save, delete, suggest, approve), plus a local import that writes transcript files
 * next to vault recordings. Most commands follow one pattern: under _brainV2Lock they set a busy
 * flag and clear the old error or notice, push a patch, await a StudioApi call with _stop.Token,
 * record the result or error under the lock, and then clear the busy flag in finally and push
 * again. Corpus state, link JSON, suggestions and status text are shared fields, read and written
 * only inside _brainV2Lock. Link mutations refresh the list through
 * LoadBrainMediaLinksInternalAsync, which leaves the loading flag to its caller.
 */
using System.Text.Json;
using SolviDor.App.Host;
using SolviDor.Core;
using SolviDor.Core.Api;
using SolviDor.Core.Studio;

namespace SolviDor.App.Studio;

/// <summary>
/// Studio surface host: brain corpus / media-link commands and RunItBack import orchestration.
/// </summary>
internal sealed partial class StudioService : IHostService
{
    /// <summary>
    /// Parses one corpus from the payload. A corpus without an Id is reported as an error and sends
    /// no request. Otherwise it sends a PUT to v1/brain/corpora/{id}, and
    /// ApplyCorpusMutationResponse folds the reply into the local list.
    /// </summary>
    private async Task UpdateBrainCorpusAsync(JsonElement payload)
    {
        var corpus = BrainCorpusLogic.ParseSingleCorpus(payload);
        if (corpus == null || string.IsNullOrWhiteSpace(corpus.Id))
        {
            lock (_brainV2Lock)
            {
                _corporaError = "Missing corpus ID.";
            }

            PushBrainV2Patch();
            return;
        }

        // Stale messages are cleared before the request, so the saving state never shows next to
        // an old error or notice.
        lock (_brainV2Lock)
        {
            _corporaSaving = true;
            _corporaError = "";
            _corporaNotice = "";
        }

        PushBrainV2Patch();

        try
        {
            var body = BrainCorpusLogic.BuildCorpusPayloadJson(corpus, false);
            // EscapeDataString keeps the id as one path segment; for example "a/b" becomes "a%2Fb"
            // instead of adding a segment.
            var path = "v1/brain/corpora/" + Uri.EscapeDataString(corpus.Id);
            var res = await _context!.Engine.StudioApi.SendStudioJsonAsync("PUT", path, body, _stop.Token).ConfigureAwait(false);
            // The fallback notice quotes the name on purpose: ApplyCorpusMutationResponse checks
            // for a quote mark before it replaces the name with the one the server returns.
            ApplyCorpusMutationResponse(res, $"Saved \"{corpus.Name}\".");
        }
        finally
        {
            // This runs even when the send throws or is cancelled, so the saving flag cannot stay
            // set.
            lock (_brainV2Lock)
            {
                _corporaSaving = false;
            }

            PushBrainV2Patch();
        }
    }

    /// <summary>
    /// A blank id is ignored without any message, unlike the update path. On success the id is
    /// passed as deletedId, so the entry leaves the local list even when the reply has no list in
    /// it.
    /// </summary>
    private async Task DeleteBrainCorpusAsync(JsonElement payload)
    {
        var id = (GetStr(payload, "id") ?? "").Trim();
        if (string.IsNullOrEmpty(id))
        {
            return;
        }

        lock (_brainV2Lock)
        {
            _corporaSaving = true;
            _corporaError = "";
            _corporaNotice = "";
        }

        PushBrainV2Patch();

        try
        {
            var path = "v1/brain/corpora/" + Uri.EscapeDataString(id);
            var res = await _context!.Engine.StudioApi.SendStudioJsonAsync("DELETE", path, null, _stop.Token).ConfigureAwait(false);
            if (res.IsOk)
            {
                ApplyCorpusMutationResponse(res, "Deleted corpus.", deletedId: id);
                return;
            }

            lock (_brainV2Lock)
            {
                // On failure this path shows only the outcome description, not a message from the
                // server body.
                _corporaError = DescribeBrainOutcome(res.Outcome);
            }
        }
        finally
        {
            lock (_brainV2Lock)
            {
                _corporaSaving = false;
            }

            PushBrainV2Patch();
        }
    }

    /// <summary>
    /// Reconciles _corporaList with a mutation reply, all under the lock. A "corpora" array
    /// replaces the whole list. A "corpus" object is upserted by ordinal Id. Any other or
    /// unparseable body removes deletedId, when one was given. On failure it only sets the error
    /// and leaves the list and notice untouched.
    /// </summary>
    private void ApplyCorpusMutationResponse(ApiResult<string> res, string fallbackNotice, string? deletedId = null)
    {
        if (!res.IsOk)
        {
            lock (_brainV2Lock)
            {
                // The server's own message is preferred; the generic outcome text is used only
                // when no message can be extracted.
                _corporaError = ExtractServerErrorMessage(res.Value) ?? DescribeBrainOutcome(res.Outcome);
            }

            return;
        }

        lock (_brainV2Lock)
        {
            _corporaError = "";
            var notice = fallbackNotice;

            if (!string.IsNullOrWhiteSpace(res.Value))
            {
                try
                {
                    using var doc = JsonDocument.Parse(res.Value);
                    var root = doc.RootElement;

                    // A full list replaces the local one. Items that fail to parse are dropped
                    // instead of being kept in their old form.
                    if (root.TryGetProperty("corpora", out var cp) && cp.ValueKind == JsonValueKind.Array)
                    {
                        var list = new List<BrainCorpus>();
                        foreach (var item in cp.EnumerateArray())
                        {
                            var parsed = BrainCorpusLogic.ParseSingleCorpus(item);
                            if (parsed != null)
                            {
                                list.Add(parsed);
                            }
                        }

                        _corporaList = list;
                    }
                    else if (root.TryGetProperty("corpus", out var ocp) && ocp.ValueKind == JsonValueKind.Object)
                    {
                        var parsed = BrainCorpusLogic.ParseSingleCorpus(ocp);
                        if (parsed != null)
                        {
                            // This needs _corporaList to be loaded already. The comparison is
                            // ordinal, so ids that differ only in case count as separate entries
                            // and the upsert appends.
                            var idx = _corporaList!.FindIndex(x => string.Equals(x.Id, parsed.Id, StringComparison.Ordinal));
                            if (idx >= 0)
                            {
                                _corporaList[idx] = parsed;
                            }
                            else
                            {
                                _corporaList.Add(parsed);
                            }

                            if (!string.IsNullOrWhiteSpace(parsed.Name))
                            {
                                // The name is swapped only for quoted save notices: "Saved
                                // \"Draft\"." becomes "Saved \"Final\"." when the server returns
                                // Final, while "Deleted corpus." has no quote and stays as it is.
                                notice = fallbackNotice.Contains('"') ? $"Saved \"{parsed.Name}\"." : fallbackNotice;
                            }
                        }
                    }
                    else if (!string.IsNullOrEmpty(deletedId))
                    {
                        _corporaList!.RemoveAll(x => string.Equals(x.Id, deletedId, StringComparison.Ordinal));
                    }
                }
                catch (JsonException)
                {
                    // For a delete, a reply that is not JSON still removes the entry locally. For
                    // a save, the list stays as it was, but the success notice is still shown.
                    if (!string.IsNullOrEmpty(deletedId))
                    {
                        _corporaList!.RemoveAll(x => string.Equals(x.Id, deletedId, StringComparison.Ordinal));
                    }
                }
            }
            else if (!string.IsNullOrEmpty(deletedId))
            {
                // An empty success body on a delete likewise removes the id locally.
                _corporaList!.RemoveAll(x => string.Equals(x.Id, deletedId, StringComparison.Ordinal));
            }

            // Runs inside the lock after every successful change to the list, before the notice is
            // published.
            SyncDefaultBrainCorporaLocked();
            _corporaNotice = notice;
        }
    }

    /// <summary>
    /// Starts embedding for one corpus with a POST to v1/brain/corpora/{id}/embed. Only one embed
    /// runs at a time. On success it builds a notice from the returned counts, keeps the raw JSON
    /// and reloads the corpora, and the embedding flag is cleared only after that reload.
    /// </summary>
    private async Task EmbedBrainCorpusAsync(JsonElement payload)
    {
        var id = (GetStr(payload, "id") ?? "").Trim();
        if (string.IsNullOrEmpty(id))
        {
            return;
        }

        // Only a positive JSON integer overrides the default: 50 gives 50, while 0, -5 or the
        // string "50" keep 200.
        var maxPassages = 200;
        if (payload.ValueKind == JsonValueKind.Object &&
            payload.TryGetProperty("max_passages", out var mp) &&
            mp.TryGetInt32(out var mpv) &&
            mpv > 0)
        {
            maxPassages = mpv;
        }

        var reset = GetBool(payload, "reset", false);

        lock (_brainV2Lock)
        {
            // The check and the set happen in one locked section, so two calls made at once cannot
            // both start. The later one returns without any message.
            if (_corporaEmbedding)
            {
                return;
            }

            _corporaEmbedding = true;
            _corporaEmbeddingId = id;
            _corporaError = "";
            _corporaNotice = "";
        }

        PushBrainV2Patch();

        try
        {
            var body = BuildJsonBody(w =>
            {
                w.WriteNumber("max_passages", maxPassages);
                w.WriteBoolean("reset", reset);
            });
            var path = "v1/brain/corpora/" + Uri.EscapeDataString(id) + "/embed";
            var res = await _context!.Engine.StudioApi.SendStudioJsonAsync("POST", path, body, _stop.Token).ConfigureAwait(false);
            if (res.IsOk && !string.IsNullOrWhiteSpace(res.Value))
            {
                var notice = "Corpus embeddings updated.";
                try
                {
                    using var doc = JsonDocument.Parse(res.Value);
                    var root = doc.RootElement;
                    // A field that is missing or not an integer counts as 0 in the notice.
                    var added = root.TryGetProperty("added_this_run", out var ar) && ar.TryGetInt32(out var ai) ? ai : 0;
                    var total = root.TryGetProperty("embedded_total", out var et) && et.TryGetInt32(out var eti) ? eti : 0;
                    var pending = root.TryGetProperty("pending_passages", out var pp) && pp.TryGetInt32(out var ppi) ? ppi : 0;
                    // The cap message takes precedence over pending. For example, added 40, total
                    // 1240 and pending 300 without a cap gives "Embedded +40 passages (1,240
                    // total, 300 remaining)." The separators come from the current culture's N0
                    // format.
                    if (GetBool(root, "capped", false))
                    {
                        notice = $"Embedded +{added} passages ({total:N0} total; plan cap reached).";
                    }
                    else if (pending > 0)
                    {
                        notice = $"Embedded +{added} passages ({total:N0} total, {pending:N0} remaining).";
                    }
                    else
                    {
                        notice = $"Corpus embeddings up to date ({total:N0} passages).";
                    }
                }
                catch (JsonException)
                {
                }

                // A body that fails to parse keeps the generic notice, but it is still stored and
                // the corpora are still reloaded.
                lock (_brainV2Lock)
                {
                    _lastEmbedResultJson = res.Value;
                    _corporaNotice = notice;
                }

                // The reload is awaited inside try, so _corporaEmbedding and _corporaEmbeddingId
                // stay set until it finishes.
                await LoadBrainCorporaAsync(includeStarters: false).ConfigureAwait(false);
                return;
            }

            // Reached on failure, and also on an OK reply with a blank body; both set
            // _corporaError from the same message sources.
            lock (_brainV2Lock)
            {
                _corporaError = ExtractServerErrorMessage(res.Value) ?? DescribeBrainOutcome(res.Outcome);
            }
        }
        finally
        {
            lock (_brainV2Lock)
            {
                _corporaEmbedding = false;
                _corporaEmbeddingId = "";
            }

            PushBrainV2Patch();
        }
    }

    /// <summary>
    /// Wraps the internal fetch with the loading flag. The mutating methods call the internal
    /// version directly, because they already hold their own loading flag.
    /// </summary>
    private async Task LoadBrainMediaLinksAsync(string? corpusId)
    {
        lock (_brainV2Lock)
        {
            _mediaLinksLoading = true;
        }

        PushBrainV2Patch();

        try
        {
            await LoadBrainMediaLinksInternalAsync(corpusId).ConfigureAwait(false);
        }
        finally
        {
            lock (_brainV2Lock)
            {
                _mediaLinksLoading = false;
            }

            PushBrainV2Patch();
        }
    }

    /// <summary>
    /// GETs the links, filtered by a trimmed, escaped corpus_id when one is given. A failed or
    /// empty reply leaves the previous _mediaLinksJson and count unchanged and sets no error. The
    /// raw JSON is stored as it came, and only unlinked_media_count is read from it, defaulting to
    /// 0.
    /// </summary>
    private async Task LoadBrainMediaLinksInternalAsync(string? corpusId)
    {
        var path = "v1/brain/media-links";
        if (!string.IsNullOrWhiteSpace(corpusId))
        {
            path += "?corpus_id=" + Uri.EscapeDataString(corpusId.Trim());
        }

        var res = await _context!.Engine.StudioApi.SendStudioJsonAsync("GET", path, null, _stop.Token).ConfigureAwait(false);
        if (res.IsOk && !string.IsNullOrWhiteSpace(res.Value))
        {
            var unlinked = 0;
            try
            {
                using var doc = JsonDocument.Parse(res.Value);
                if (doc.RootElement.TryGetProperty("unlinked_media_count", out var uc) && uc.TryGetInt32(out var u))
                {
                    unlinked = u;
                }
            }
            catch (JsonException)
            {
            }

            lock (_brainV2Lock)
            {
                _mediaLinksJson = res.Value;
                _unlinkedMediaCount = unlinked;
            }
        }
    }

    private async Task SaveBrainMediaLinkAsync(JsonElement payload)
    {
        // Both paths pass through the vault-relative normalizer, and an empty result from it
        // counts as missing. That triggers the error below, and no request is sent.
        var mediaPath = BrainCorpusLogic.NormalizeVaultRelativePath(GetStr(payload, "media_path"));
        var transcriptPath = BrainCorpusLogic.NormalizeVaultRelativePath(GetStr(payload, "transcript_path"));
        if (string.IsNullOrEmpty(mediaPath) || string.IsNullOrEmpty(transcriptPath))
        {
            lock (_brainV2Lock)
            {
                _corporaError = "Choose both a media file and a transcript file inside My Drive.";
            }

            PushBrainV2Patch();
            return;
        }

        lock (_brainV2Lock)
        {
            _mediaLinksLoading = true;
            _corporaError = "";
        }

        PushBrainV2Patch();

        try
        {
            var body = BuildJsonBody(w =>
            {
                w.WriteString("media_path", mediaPath);
                w.WriteString("transcript_path", transcriptPath);
                w.WriteString("source", "manual");
            });
            var res = await _context!.Engine.StudioApi.SendStudioJsonAsync("POST", "v1/brain/media-links", body, _stop.Token).ConfigureAwait(false);
            if (res.IsOk)
            {
                // Before the notice is set, the unfiltered list is reloaded; a failed reload
                // leaves the old JSON in place but still shows the success notice.
                await LoadBrainMediaLinksInternalAsync(corpusId: null).ConfigureAwait(false);
                lock (_brainV2Lock)
                {
                    _corporaNotice = "Linked transcript to media file.";
                }
            }
            else
            {
                lock (_brainV2Lock)
                {
                    _corporaError = ExtractServerErrorMessage(res.Value) ?? DescribeBrainOutcome(res.Outcome);
                }
            }
        }
        finally
        {
            lock (_brainV2Lock)
            {
                _mediaLinksLoading = false;
            }

            PushBrainV2Patch();
        }
    }

    /// <summary>
    /// Removes one media-transcript pair, sent as a JSON body on DELETE. Unlike the save, missing
    /// paths end the call silently with no error.
    /// </summary>
    private async Task DeleteBrainMediaLinkAsync(JsonElement payload)
    {
        var mediaPath = BrainCorpusLogic.NormalizeVaultRelativePath(GetStr(payload, "media_path"));
        var transcriptPath = BrainCorpusLogic.NormalizeVaultRelativePath(GetStr(payload, "transcript_path"));
        if (string.IsNullOrEmpty(mediaPath) || string.IsNullOrEmpty(transcriptPath))
        {
            return;
        }

        lock (_brainV2Lock)
        {
            _mediaLinksLoading = true;
            _corporaError = "";
        }

        PushBrainV2Patch();

        try
        {
            var body = BuildJsonBody(w =>
            {
                w.WriteString("media_path", mediaPath);
                w.WriteString("transcript_path", transcriptPath);
            });
            var res = await _context!.Engine.StudioApi.SendStudioJsonAsync("DELETE", "v1/brain/media-links", body, _stop.Token).ConfigureAwait(false);
            if (res.IsOk)
            {
                await LoadBrainMediaLinksInternalAsync(corpusId: null).ConfigureAwait(false);
                lock (_brainV2Lock)
                {
                    _corporaNotice = "Removed media-transcript link.";
                }
            }
            else
            {
                lock (_brainV2Lock)
                {
                    _corporaError = ExtractServerErrorMessage(res.Value) ?? DescribeBrainOutcome(res.Outcome);
                }
            }
        }
        finally
        {
            lock (_brainV2Lock)
            {
                _mediaLinksLoading = false;
            }

            PushBrainV2Patch();
        }
    }

    /// <summary>
    /// Asks the server for up to 30 link suggestions, scoped to corpus_id only when it is not
    /// blank. The raw reply is stored for display, and the notice reports the number of entries in
    /// its suggestions array.
    /// </summary>
    private async Task SuggestBrainMediaLinksAsync(JsonElement payload)
    {
        var corpusId = (GetStr(payload, "corpus_id") ?? "").Trim();
        lock (_brainV2Lock)
        {
            _mediaLinksLoading = true;
            _corporaError = "";
        }

        PushBrainV2Patch();

        try
        {
            var body = BuildJsonBody(w =>
            {
                w.WriteNumber("limit", 30);
                if (!string.IsNullOrEmpty(corpusId))
                {
                    w.WriteString("corpus_id", corpusId);
                }
            });
            var res = await _context!.Engine.StudioApi.SendStudioJsonAsync("POST", "v1/brain/media-links/suggest", body, _stop.Token).ConfigureAwait(false);
            if (res.IsOk && !string.IsNullOrWhiteSpace(res.Value))
            {
                var count = 0;
                try
                {
                    using var doc = JsonDocument.Parse(res.Value);
                    if (doc.RootElement.TryGetProperty("suggestions", out var sg) && sg.ValueKind == JsonValueKind.Array)
                    {
                        // The count stays 0 when the array is missing or the body fails to parse,
                        // so those cases also read as "No new cross-folder transcript matches
                        // found."
                        count = sg.GetArrayLength();
                    }
                }
                catch (JsonException)
                {
                }

                lock (_brainV2Lock)
                {
                    _mediaSuggestionsJson = res.Value;
                    _corporaNotice = count == 0
                        ? "No new cross-folder transcript matches found."
                        : $"Found {count} suggested media-transcript match(es).";
                }
            }
            else
            {
                lock (_brainV2Lock)
                {
                    _corporaError = ExtractServerErrorMessage(res.Value) ?? DescribeBrainOutcome(res.Outcome);
                }
            }
        }
        finally
        {
            lock (_brainV2Lock)
            {
                _mediaLinksLoading = false;
            }

            PushBrainV2Patch();
        }
    }

    /// <summary>
    /// Forwards the "pairs" array to the approve endpoint exactly as received, through WriteTo,
    /// without checking its entries. A missing, non-array or empty array returns silently.
    /// </summary>
    private async Task ApproveBrainMediaLinksAsync(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object ||
            !payload.TryGetProperty("pairs", out var pairsEl) ||
            pairsEl.ValueKind != JsonValueKind.Array ||
            pairsEl.GetArrayLength() == 0)
        {
            return;
        }

        // This counts the pairs sent, not the pairs the server accepted, and the notice uses this
        // count.
        var count = pairsEl.GetArrayLength();
        lock (_brainV2Lock)
        {
            _mediaLinksLoading = true;
            _corporaError = "";
        }

        PushBrainV2Patch();

        try
        {
            var body = BuildJsonBody(w =>
            {
                w.WritePropertyName("pairs");
                pairsEl.WriteTo(w);
            });
            var res = await _context!.Engine.StudioApi.SendStudioJsonAsync("POST", "v1/brain/media-links/approve", body, _stop.Token).ConfigureAwait(false);
            if (res.IsOk)
            {
                lock (_brainV2Lock)
                {
                    // Suggestions are cleared on success so approved pairs are not offered again.
                    // The unfiltered link list is then reloaded.
                    _mediaSuggestionsJson = null;
                    _corporaNotice = $"Approved {count} media-transcript link(s).";
                }

                await LoadBrainMediaLinksInternalAsync(corpusId: null).ConfigureAwait(false);
            }
            else
            {
                lock (_brainV2Lock)
                {
                    _corporaError = ExtractServerErrorMessage(res.Value) ?? DescribeBrainOutcome(res.Outcome);
                }
            }
        }
        finally
        {
            lock (_brainV2Lock)
            {
                _mediaLinksLoading = false;
            }

            PushBrainV2Patch();
        }
    }

    /// <summary>
    /// Runs locally against the vault and ~/.runitback/runitback.db, and the only server call is
    /// the final link reload. It has its own single-run guard. For each vault recording without a
    /// .vtt beside it, it looks for a database row in a time window and writes a .vtt and a
    /// .transcript.md next to the media.
    /// </summary>
    private async Task RunRunItBackImportAsync()
    {
        lock (_brainV2Lock)
        {
            if (_runItBackRunning)
            {
                return;
            }

            _runItBackRunning = true;
            _runItBackSummary = "Matching RunItBack recordings to vault media...";
        }

        PushBrainV2Patch();

        try
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var dbPath = Path.Combine(home, ".runitback", "runitback.db");
            // A missing database ends the run with the path in the summary; the finally block
            // still clears the running flag.
            if (!File.Exists(dbPath))
            {
                lock (_brainV2Lock)
                {
                    _runItBackSummary = "RunItBack database was not found at " + dbPath + ".";
                }

                return;
            }

            var vaultRoot = GetPreferredVaultRootDirectory();
            if (string.IsNullOrWhiteSpace(vaultRoot) || !Directory.Exists(vaultRoot))
            {
                lock (_brainV2Lock)
                {
                    _runItBackSummary = "SolviDor vault folder is not mounted yet.";
                }

                return;
            }

            // Each tuple holds the full path and the vault-relative path with forward slashes, as
            // built by DiscoverVaultMediaFiles.
            var recordings = DiscoverVaultMediaFiles(vaultRoot);
            if (recordings.Count == 0)
            {
                lock (_brainV2Lock)
                {
                    _runItBackSummary = "RunItBack check finished: no media recordings found in vault.";
                }

                return;
            }

            var matched = 0;
            var exported = 0;
            foreach (var item in recordings)
            {
                var mediaPath = item.Item1;
                var relPath = item.Item2;
                var baseNoExt = Path.Combine(Path.GetDirectoryName(mediaPath) ?? "", Path.GetFileNameWithoutExtension(mediaPath));
                var vttPath = baseNoExt + ".vtt";
                var mdPath = baseNoExt + ".transcript.md";
                // An existing .vtt is the only check that skips a recording; a .transcript.md
                // alone does not stop both files from being written.
                if (File.Exists(vttPath))
                {
                    continue;
                }

                // The window starts at the date parsed from the file name, or else at the file's
                // UTC creation time, and lasts 30 minutes: a start of 14:05 searches 14:05 to
                // 14:35.
                var fromName = RunItBackLogic.ParseDateFromFilename(Path.GetFileNameWithoutExtension(mediaPath));
                var lower = fromName ?? File.GetCreationTimeUtc(mediaPath);
                var upper = lower.AddMinutes(30);
                var matchedRow = await QueryRunItBackReadOnlyAsync(dbPath, Path.GetFileName(mediaPath), relPath, lower, upper, _stop.Token).ConfigureAwait(false);
                if (matchedRow == null)
                {
                    continue;
                }

                // matched and exported rise together here; a write failure throws into the general
                // catch rather than being counted.
                matched++;
                File.WriteAllText(vttPath, RunItBackLogic.RenderWebVTT(matchedRow), System.Text.Encoding.UTF8);
                File.WriteAllText(mdPath, RunItBackLogic.RenderMarkdown(matchedRow), System.Text.Encoding.UTF8);
                exported++;
            }

            // Reloads the links so the newly written transcripts show up before the summary is
            // set.
            await LoadBrainMediaLinksInternalAsync(corpusId: null).ConfigureAwait(false);
            lock (_brainV2Lock)
            {
                _runItBackSummary = $"RunItBack check finished: matched {matched} of {recordings.Count} vault recordings, exported {exported} new transcript(s).";
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            // Any other exception, including a failed file write, replaces the summary with the
            // database message, and the partial counts are lost. Cancellation is caught separately
            // and keeps whichever summary was last set.
            lock (_brainV2Lock)
            {
                _runItBackSummary = "RunItBack import could not read the local RunItBack database.";
            }
        }
        finally
        {
            lock (_brainV2Lock)
            {
                _runItBackRunning = false;
            }

            PushBrainV2Patch();
        }
    }

    /// <summary>
    /// Walks the vault depth-first with an explicit stack instead of recursion, so deep trees add
    /// no call depth. It returns media files as (full path, vault-relative path) in traversal
    /// order, unsorted.
    /// </summary>
    private static List<Tuple<string, string>> DiscoverVaultMediaFiles(string vaultRoot)
    {
        var files = new List<Tuple<string, string>>();
        var stack = new Stack<string>();
        stack.Push(vaultRoot);
        while (stack.Count > 0)
        {
            var dir = stack.Pop();
            string[] childDirs;
            try
            {
                childDirs = Directory.GetDirectories(dir);
            }
            catch (Exception)
            {
                // When a directory cannot be listed, its files are skipped as well, since the loop
                // moves on to the next popped directory.
                continue;
            }

            foreach (var sub in childDirs)
            {
                var name = Path.GetFileName(sub);
                // Skips folders with empty names, folders whose names start with a dot, and _TRASH
                // and _ARCHIVE-VAULT in any letter case. Their whole subtrees are never visited.
                if (string.IsNullOrEmpty(name) || name.StartsWith(".", StringComparison.Ordinal) ||
                    string.Equals(name, "_TRASH", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, "_ARCHIVE-VAULT", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                stack.Push(sub);
            }

            string[] childFiles;
            try
            {
                childFiles = Directory.GetFiles(dir);
            }
            catch (Exception)
            {
                continue;
            }

            foreach (var file in childFiles)
            {
                if (!RunItBackLogic.IsMediaExtension(Path.GetExtension(file)))
                {
                    continue;
                }

                // For example, root C:\Vault and file C:\Vault\Calls\a.mp4 give "Calls/a.mp4".
                // TrimStart handles a root given with or without a trailing separator.
                var rel = file.Substring(vaultRoot.Length).TrimStart('\\', '/').Replace('\\', '/');
                files.Add(Tuple.Create(file, rel));
            }
        }

        return files;
    }
}
