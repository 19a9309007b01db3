/*
 * Handles the AI side of the studio service: stdout lines from an AI run are parsed into the
 * assistant message and turn state under _aiLock. The same lines also persist any new provider
 * session id and push thread updates. The other methods call the engine's vault and studio APIs,
 * record outcomes in brain fields guarded by _brainLock or _brainV2Lock, and push patches so the
 * UI reflects busy, result and error states.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SolviDor.App.Host;
using SolviDor.Core.Api;
using SolviDor.Core.Studio;

namespace SolviDor.App.Studio;

internal sealed partial class StudioService : IHostService
{
    /// <summary>
    /// Called once per stdout line of an AI run; gen is the run generation captured when that run
    /// began.
    /// </summary>
    private void OnAiStreamLine(
        int gen,
        AiConversationThread active,
        List<AiConversationThread> threads,
        AiChatMessage assistantMsg,
        AiStreamTurnState turnState,
        string stdoutLine)
    {
        // When _aiRunGeneration no longer equals gen, the line belongs to an earlier run and is
        // dropped before it can touch the current message or threads.
        if (Volatile.Read(ref _aiRunGeneration) != gen)
        {
            return;
        }

        lock (_aiLock)
        {
            AiConversationStore.ApplyStreamJsonLine(stdoutLine, assistantMsg, turnState);
            // Only a non-blank label replaces _aiStepLabel, so lines without step information keep
            // the last label shown.
            if (!string.IsNullOrWhiteSpace(turnState.StepLabel))
            {
                _aiStepLabel = turnState.StepLabel;
            }

            // Threads are saved only when the session id actually differs, so repeated lines
            // carrying the same id do not rewrite the store every time.
            if (!string.IsNullOrWhiteSpace(turnState.SessionId)
                && !string.Equals(active.ProviderSessionId, turnState.SessionId, StringComparison.Ordinal))
            {
                active.ProviderSessionId = turnState.SessionId;
                // The "o" format gives an ISO 8601 round-trip timestamp.
                active.UpdatedUtc = DateTime.UtcNow.ToString("o");
                _conversations.SaveThreads(threads);
            }
        }

        // Runs outside the lock and for every accepted line, whether or not anything was saved.
        PushAiThreads(active.Id, true, threads);
    }

    /// <summary>
    /// Creates a vault folder by uploading a zero-length .solvidor_keep marker under the clean
    /// path, then reloads the vault and pushes parity state.
    /// </summary>
    private async Task CreateVaultFolderAsync(string clean)
    {
        try
        {
            using (var empty = new MemoryStream(Encoding.UTF8.GetBytes("")))
            {
                await _context.Engine.VaultApi.UploadAsync(clean + "/.solvidor_keep", empty, 0L, _stop.Token).ConfigureAwait(false);
            }
        }
        catch
        {
        }

        // Reached whether or not the upload succeeded, because the catch above ends the try.
        await EnsureVaultLoadedAsync(true).ConfigureAwait(false);
        PushStudioPatch(w => WriteParityState(w));
    }

    /// <summary>
    /// With a registered node id, the name is changed by PATCH on that node; without one, a fresh
    /// registration is sent carrying the new name.
    /// </summary>
    private async Task RenameNodeAsync(string effectiveName)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(_registeredNodeId))
            {
                var body = BuildJsonBody(w => w.WriteString("name", effectiveName));
                await _context.Engine.StudioApi.SendStudioJsonAsync(
                    "PATCH",
                    "v1/nodes/" + Uri.EscapeDataString(_registeredNodeId),
                    body,
                    _stop.Token).ConfigureAwait(false);
            }
            else
            {
                DesktopNodeRegistration registration = BuildNodeRegistration();
                registration.Name = effectiveName;
                await _context.Engine.StudioApi.RegisterDesktopNodeAsync(registration, _stop.Token).ConfigureAwait(false);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Both busy flags are set, each under its own lock, before the first push so the UI shows
    /// classification in progress.
    /// </summary>
    private async Task ClassifyBrainAsync()
    {
        lock (_brainV2Lock)
        {
            _brainClassifying = true;
        }

        lock (_brainLock)
        {
            _brainLoading = true;
            _brainError = "";
            _brainNotice = "";
        }

        PushBrainAndV2Patch();

        try
        {
            try
            {
                // Sends apply=false, so the response is read only for its suggestions and the
                // used_llm flag.
                var body = BuildJsonBody(w => w.WriteBoolean("apply", false));
                var result = await _context.Engine.StudioApi.SendStudioJsonAsync("POST", "v1/brain/classify", body, _stop.Token).ConfigureAwait(false);
                if (result.IsOk && !string.IsNullOrWhiteSpace(result.Value))
                {
                    // If the body is not valid JSON, the parse exception is caught and these stay
                    // 0 and null, giving the "No folder changes suggested" notice.
                    int total = 0;
                    int changed = 0;
                    bool? usedLlm = null;
                    try
                    {
                        using var doc = JsonDocument.Parse(result.Value);
                        var root = doc.RootElement;
                        if (root.TryGetProperty("used_llm", out var usedLlmElement))
                        {
                            // Only JSON true or false set the flag; any other kind leaves it null.
                            if (usedLlmElement.ValueKind == JsonValueKind.True)
                            {
                                usedLlm = true;
                            }
                            else if (usedLlmElement.ValueKind == JsonValueKind.False)
                            {
                                usedLlm = false;
                            }
                        }

                        if (root.TryGetProperty("suggestions", out var suggestions) && suggestions.ValueKind == JsonValueKind.Array)
                        {
                            total = suggestions.GetArrayLength();
                            foreach (var suggestion in suggestions.EnumerateArray())
                            {
                                if (GetBool(suggestion, "changed", false))
                                {
                                    changed++;
                                }
                            }
                        }
                    }
                    catch (JsonException)
                    {
                    }

                    // A null flag counts as false, so a response without used_llm is credited to
                    // "Heuristic rules".
                    string source = usedLlm.GetValueOrDefault() ? "Workers AI" : "Heuristic rules";

                    lock (_brainV2Lock)
                    {
                        _brainLastClassifyUsedLLM = usedLlm;
                    }

                    lock (_brainLock)
                    {
                        _brainClassifyJson = result.Value;
                        // For example, 5 suggestions with 2 marked changed via the LLM give "Found
                        // 5 folder suggestions (2 changed) via Workers AI."
                        _brainNotice = total == 0
                            ? "No folder changes suggested (" + source + ")."
                            : $"Found {total} folder suggestions ({changed} changed) via {source}.";
                        _brainLoading = false;
                    }
                }
                else
                {
                    lock (_brainLock)
                    {
                        _brainError = DescribeBrainOutcome(result.Outcome);
                        _brainLoading = false;
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }
        finally
        {
            // The finally block clears both flags and pushes again even after cancellation, so the
            // UI never stays stuck in the busy state.
            lock (_brainV2Lock)
            {
                _brainClassifying = false;
            }

            lock (_brainLock)
            {
                _brainLoading = false;
            }

            PushBrainAndV2Patch();
        }
    }

    private async Task LoadBrainCorporaAsync(bool includeStarters)
    {
        // Starters are requested only when asked for.
        string query = includeStarters ? "?include_starters=1" : "";
        var result = await _context.Engine.StudioApi.SendStudioJsonAsync("GET", "v1/brain/corpora" + query, null, _stop.Token).ConfigureAwait(false);
        if (result.IsOk && !string.IsNullOrWhiteSpace(result.Value))
        {
            List<BrainCorpus> corpora = BrainCorpusLogic.ParseBrainCorporaList(result.Value, out List<BrainCorpus> starters, out int embeddingCap);
            lock (_brainV2Lock)
            {
                _corporaList = corpora;
                _corporaEmbeddingCap = embeddingCap;
                // The starters list is replaced only when starters were requested and some came
                // back, so an earlier list survives other loads.
                if (includeStarters && starters.Count > 0)
                {
                    _corporaStarters = starters;
                }

                // Runs while _brainV2Lock is still held, after the new list and cap are in place.
                SyncDefaultBrainCorporaLocked();
                _corporaError = "";
            }
        }
        else
        {
            lock (_brainV2Lock)
            {
                // On failure the previous corpora list is kept and only the error text changes.
                _corporaError = DescribeBrainOutcome(result.Outcome);
            }
        }
    }
}
