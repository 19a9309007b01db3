/*
 * Runs one Ask Brain chat turn from a UI payload. It applies any settings in the payload and
 * records the user question plus an empty assistant reply in the active conversation. It then
 * queries each selected corpus, or the general query endpoint when none exist, for matching
 * sources and merges them. Finally it streams a synthesized answer from the Claude or Codex CLI
 * into that reply. Shared state lives in StudioService fields guarded by _brainV2Lock, and
 * PushBrainV2Patch is called outside the lock after each group of changes. A generation counter
 * and a linked cancellation source let a newer turn supersede this one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SolviDor.App.Host;
using SolviDor.Core;
using SolviDor.Core.Api;
using SolviDor.Core.Studio;

namespace SolviDor.App.Studio;

internal sealed partial class StudioService : IHostService
{
    private async Task StartBrainChatV2Async(JsonElement payload)
    {
        var question = (GetStr(payload, "question") ?? "").Trim();
        // A blank question returns before any payload settings are applied, so settings change
        // only together with a real question.
        if (string.IsNullOrEmpty(question)) return;

        if (payload.ValueKind == JsonValueKind.Object)
        {
            // Payload settings are written to shared fields and stay in effect for later turns. A
            // property that is missing or not a JSON boolean leaves the previous value.
            lock (_brainV2Lock)
            {
                if (payload.TryGetProperty("web_fallback", out var wf))
                {
                    // _brainUserOverrodeWeb is set for an explicit choice in either direction, not
                    // only when enabling.
                    if (wf.ValueKind == JsonValueKind.True) { _brainWebFallback = true; _brainUserOverrodeWeb = true; }
                    else if (wf.ValueKind == JsonValueKind.False) { _brainWebFallback = false; _brainUserOverrodeWeb = true; }
                }
                if (payload.TryGetProperty("deep_research", out var d))
                {
                    if (d.ValueKind == JsonValueKind.True) _brainDeepResearch = true;
                    else if (d.ValueKind == JsonValueKind.False) _brainDeepResearch = false;
                }
                var prov = GetStr(payload, "provider");
                if (!string.IsNullOrWhiteSpace(prov)) _brainChatProvider = prov.Trim().ToLowerInvariant();
                // Any string model_id is applied, even an empty one, which clears the chosen
                // model. A non-string value leaves it unchanged.
                if (payload.TryGetProperty("model_id", out var mid) && mid.ValueKind == JsonValueKind.String)
                    _brainChatModelId = (mid.GetString() ?? "").Trim();
            }
        }

        // Each turn takes a new generation number. Comparing _brainChatGeneration to gen later
        // tells this turn whether a newer turn has started since.
        var gen = Interlocked.Increment(ref _brainChatGeneration);
        // Linking to _stop means a service shutdown cancels the turn as well as a newer turn's
        // Cancel call.
        var turnCts = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
        var now = DateTime.UtcNow;

        // The workspace folder is passed as the project folder to the provider CLI.
        var workspaceRoot = EnsureBrainWorkspaceFolder();
        string? priorSessionId = null;

        List<BrainCorpus> selectedCorpora;
        bool webFallback;
        bool isDeep;
        string provider;
        string modelId;
        BrainConversation? activeConv;
        BrainChatMessage assistantMsg;

        lock (_brainV2Lock)
        {
            // Cancels the previous turn's token before taking ownership of the shared field. The
            // catch covers a source that turn has already disposed.
            try { _brainChatCts?.Cancel(); } catch (ObjectDisposedException) { /* ignore */ }
            _brainChatCts = turnCts;

            // Matched corpora keep the order of _corporaList, and unknown ids are dropped. If
            // nothing matches but corpora exist, the first corpus is used and the stored selection
            // is rewritten to it. With no corpora at all, the list stays empty and the general
            // query path below runs.
            var idSet = new HashSet<string>(_brainSelectedCorpusIds, StringComparer.Ordinal);
            selectedCorpora = _corporaList.Where(c => idSet.Contains(c.Id)).ToList();
            if (selectedCorpora.Count == 0 && _corporaList.Count > 0)
            {
                selectedCorpora.Add(_corporaList[0]);
                _brainSelectedCorpusIds = new List<string> { _corporaList[0].Id };
            }
            var resolvedSelectedIds = selectedCorpora.Select(c => c.Id).ToList();

            webFallback = _brainWebFallback;
            isDeep = _brainDeepResearch;
            provider = string.Equals(_brainChatProvider, "codex", StringComparison.OrdinalIgnoreCase) ? "codex" : "claude";
            modelId = _brainChatModelId ?? "";
            activeConv = !string.IsNullOrWhiteSpace(_brainActiveConvId)
                ? _brainConversations.FirstOrDefault(x => string.Equals(x.Id, _brainActiveConvId, StringComparison.Ordinal))
                : null;

            // A new conversation is created when there is no active id or the id matches no stored
            // conversation. It goes to the front of the list and becomes active.
            if (activeConv is null)
            {
                activeConv = new BrainConversation
                {
                    Id = "bconv_" + Guid.NewGuid().ToString("N").Substring(0, 12),
                    Title = BrainConversationStore.AutoTitle(question),
                    CreatedAt = now.ToString("o"),
                    UpdatedAt = now.ToString("o"),
                    SelectedCorpusIds = resolvedSelectedIds,
                    WebFallback = webFallback,
                    DeepResearch = isDeep,
                    Provider = provider,
                    ModelId = string.IsNullOrEmpty(modelId) ? null : modelId,
                    Messages = new List<BrainChatMessage>()
                };
                _brainConversations.Insert(0, activeConv);
                _brainActiveConvId = activeConv.Id;
            }
            else
            {
                activeConv.SelectedCorpusIds = resolvedSelectedIds;
                activeConv.WebFallback = webFallback;
                activeConv.DeepResearch = isDeep;
                // The stored provider session is resumed only when the provider is unchanged.
                // Switching provider drops the session id, since it belongs to the other CLI.
                if (string.Equals(activeConv.Provider, provider, StringComparison.OrdinalIgnoreCase))
                    priorSessionId = activeConv.ProviderSessionId;
                else
                {
                    activeConv.Provider = provider;
                    activeConv.ProviderSessionId = null;
                }
                activeConv.ModelId = string.IsNullOrEmpty(modelId) ? null : modelId;
                // Moves the reused conversation to the front so the list stays ordered by most
                // recent turn.
                var idx = _brainConversations.IndexOf(activeConv);
                if (idx > 0)
                {
                    _brainConversations.RemoveAt(idx);
                    _brainConversations.Insert(0, activeConv);
                }
            }

            activeConv.Messages.Add(new BrainChatMessage
            {
                Id = "bm_" + Guid.NewGuid().ToString("N").Substring(0, 10),
                Role = "user",
                Text = question,
                Timestamp = now.ToString("o"),
                CorpusIds = new List<string>(resolvedSelectedIds),
                WebFallbackUsed = webFallback,
                DeepResearch = isDeep
            });

            // For provider "codex" with no model this gives "Codex · Default". For "claude" with
            // model "x" it gives "Claude · x".
            var assistantModelLabel = string.IsNullOrEmpty(modelId)
                ? (provider == "codex" ? "Codex · Default" : "Claude · Default")
                : $"{(provider == "codex" ? "Codex" : "Claude")} · {modelId}";

            // The assistant reply starts empty. Prefetch steps, sources and the streamed answer
            // are filled into this same object as the turn proceeds.
            assistantMsg = new BrainChatMessage
            {
                Id = "bm_" + Guid.NewGuid().ToString("N").Substring(0, 10),
                Role = "assistant",
                Text = "",
                Timestamp = now.ToString("o"),
                CorpusIds = new List<string>(resolvedSelectedIds),
                WebFallbackUsed = webFallback,
                DeepResearch = isDeep,
                ModelLabel = assistantModelLabel
            };
            activeConv.Messages.Add(assistantMsg);
            activeConv.UpdatedAt = now.ToString("o");

            // _brainChatGrounding marks the retrieval phase and is cleared once sources are
            // merged.
            _brainChatGrounding = true;
            _brainChatRunning = true;
            _brainChatError = "";
            _brainChatStepLabel = selectedCorpora.Count == 0 ? "Searching Knowledge Brain..." : $"Searching {string.Join(", ", selectedCorpora.Select(c => c.Name))}...";

            // Saving before any network call keeps the question stored even if the rest of the
            // turn fails.
            _brainConvStore?.Save(_brainConversations);
        }
        PushBrainV2Patch();

        try
        {
            var hybridPairs = new List<Tuple<string, List<BrainHybridSource>>>();
            string? advisorRules = null;
            string rulesSourceName = "_SYSTEM/advisor-rules.md";

            if (selectedCorpora.Count > 0)
            {
                foreach (var corpus in selectedCorpora)
                {
                    // A superseded or cancelled turn stops before the next corpus query. The
                    // finally block then decides whether the running flags are reset.
                    if (Volatile.Read(ref _brainChatGeneration) != gen || turnCts.IsCancellationRequested)
                        return;

                    var pfStart = DateTime.UtcNow;
                    var pfStepId = "prefetch_" + corpus.Id;

                    lock (_brainV2Lock)
                    {
                        _brainChatStepLabel = $"Searched {corpus.Name}...";
                        assistantMsg.ResearchSteps.Add(new BrainResearchStep
                        {
                            Id = pfStepId,
                            Title = $"Searched {corpus.Name}...",
                            Detail = question,
                            StartedAt = pfStart.ToString("o"),
                            IsFinished = false
                        });
                    }
                    PushBrainV2Patch();

                    // Requests 20 passages per corpus in deep research mode and 10 otherwise.
                    var json = BuildJsonBody(w => { w.WriteString("q", question); w.WriteNumber("k", isDeep ? 20 : 10); });
                    var pf = await _context.Engine.StudioApi.SendStudioJsonAsync("POST", $"v1/brain/corpora/{Uri.EscapeDataString(corpus.Id)}/query", json, turnCts.Token).ConfigureAwait(false);

                    // Checked again after the await, because a newer turn may have started while
                    // the query was in flight.
                    if (Volatile.Read(ref _brainChatGeneration) != gen || turnCts.IsCancellationRequested) return;

                    // A failed query adds an empty source list for that corpus, and its step is
                    // marked as an error below.
                    var sources = pf.IsOk ? BrainCorpusLogic.ParseHybridSources(pf.Value!, corpus.Id) : new List<BrainHybridSource>();

                    // Get advisor rules from the first corpus that has them
                    if (pf.IsOk && advisorRules is null)
                    {
                        advisorRules = BrainCorpusLogic.ExtractAdvisorRulesFromQueryResponse(pf.Value!, out var rs);
                        if (!string.IsNullOrWhiteSpace(rs)) rulesSourceName = rs;
                    }

                    // Each source list is paired with its corpus id so the merge can tell the
                    // corpora apart.
                    hybridPairs.Add(Tuple.Create<string, List<BrainHybridSource>>(corpus.Id, sources));

                    var pfEnd = DateTime.UtcNow;
                    lock (_brainV2Lock)
                    {
                        var step = assistantMsg.ResearchSteps.FirstOrDefault(x => x.Id == pfStepId);
                        if (step != null)
                        {
                            step.IsFinished = true;
                            step.EndedAt = pfEnd.ToString("o");
                            // Math.Max keeps the duration from going negative if the clock moves
                            // backwards.
                            step.DurationSeconds = Math.Max(0, (pfEnd - pfStart).TotalSeconds);
                            step.IsError = !pf.IsOk;
                            // For example, 1 source shows "1 matching source" and 3 show "3
                            // matching sources". A failure shows the described outcome instead.
                            step.OutputPreview = pf.IsOk
                                ? (sources.Count == 1 ? "1 matching source" : $"{sources.Count} matching sources")
                                : DescribeBrainOutcome(pf.Outcome);
                        }
                    }
                }
            }
            else
            {
                // Without corpora, a single query goes to the general endpoint. Here a failure
                // yields zero sources, no advisor rules are read, and the step is not marked as an
                // error.
                var pfStart = DateTime.UtcNow;
                var pfStepId = "prefetch_vault";

                lock (_brainV2Lock)
                {
                    assistantMsg.ResearchSteps.Add(new BrainResearchStep
                    {
                        Id = pfStepId,
                        Title = "Searched Knowledge Brain...",
                        Detail = question,
                        StartedAt = pfStart.ToString("o"),
                        IsFinished = false
                    });
                }
                PushBrainV2Patch();

                var json = BuildJsonBody(w => { w.WriteString("q", question); w.WriteNumber("k", isDeep ? 20 : 10); });
                var pf = await _context.Engine.StudioApi.SendStudioJsonAsync("POST", "v1/query", json, turnCts.Token).ConfigureAwait(false);

                var sources = pf.IsOk ? BrainCorpusLogic.ParseHybridSources(pf.Value!, null) : new List<BrainHybridSource>();
                // An empty corpus id stands for the general query in the merge.
                hybridPairs.Add(Tuple.Create<string, List<BrainHybridSource>>("", sources));

                var pfEnd = DateTime.UtcNow;
                lock (_brainV2Lock)
                {
                    var step = assistantMsg.ResearchSteps.FirstOrDefault(x => x.Id == pfStepId);
                    if (step != null)
                    {
                        step.IsFinished = true;
                        step.EndedAt = pfEnd.ToString("o");
                        step.DurationSeconds = Math.Max(0, (pfEnd - pfStart).TotalSeconds);
                        step.OutputPreview = sources.Count == 1 ? "1 matching source" : $"{sources.Count} matching sources";
                    }
                }
            }

            // The per-corpus lists are combined and renumbered into a single list before being
            // attached to the reply and passed into the prompt.
            var mergedSources = BrainCorpusLogic.MergeAndRenumberSources(hybridPairs);

            lock (_brainV2Lock)
            {
                assistantMsg.Sources = mergedSources;
                _brainChatGrounding = false;
                _brainChatStepLabel = $"Synthesizing with {(provider == "codex" ? "Codex" : "Claude")}...";
                _brainConvStore?.Save(_brainConversations);
            }
            PushBrainV2Patch();

            // The prompt combines the question, corpora, merged sources, any advisor rules with
            // their source name, and the web fallback and deep research flags.
            var agenticPrompt = BrainCorpusLogic.BuildAgenticResearchPrompt(
                question, selectedCorpora, mergedSources, advisorRules, rulesSourceName, webFallback, isDeep);

            var errLines = new List<string>();
            // scratchMsg collects the streamed reply, and turnState receives the session id the
            // provider reports.
            var scratchMsg = new AiChatMessage { Role = "assistant", Text = "", Blocks = new List<AiChatBlock>() };
            var turnState = new AiStreamTurnState { SessionId = priorSessionId };
            int baseStepCount;
            lock (_brainV2Lock)
            {
                // The prefetch steps already on the reply are counted so that steps from the
                // provider stream are synced after them.
                baseStepCount = assistantMsg.ResearchSteps.Count;
            }

            // RunBrainProvider captures scratchMsg, turnState and errLines as variables. The retry
            // therefore uses the fresh objects assigned at the reset below.
            var exit = await RunBrainProvider(priorSessionId).ConfigureAwait(false);

            // Retries only when all of these hold: a resumed session failed, nothing was streamed,
            // the turn is neither cancelled nor superseded, and the collected error lines look
            // like a stale-session error.
            if (exit != 0 && !string.IsNullOrWhiteSpace(priorSessionId) && string.IsNullOrWhiteSpace(scratchMsg.Text) && !turnCts.IsCancellationRequested &&
                Volatile.Read(ref _brainChatGeneration) == gen && AiConversationStore.IsStaleSessionError(string.Join("\n", errLines)))
            {
                lock (_brainV2Lock)
                {
                    // Clears the stored session so it is not resumed again if the retry reports no
                    // new one.
                    activeConv.ProviderSessionId = null;
                    errLines.Clear();
                    scratchMsg = new AiChatMessage { Role = "assistant", Text = "", Blocks = new List<AiChatBlock>() };
                    turnState = new AiStreamTurnState();
                }

                exit = await RunBrainProvider(resumeSessionId: null).ConfigureAwait(false);
            }

            var tEnd = DateTime.UtcNow;
            lock (_brainV2Lock)
            {
                // Copies the finalized scratch content into the stored reply, including provider
                // steps added after baseStepCount.
                AiConversationStore.FinalizeMessageBlocks(scratchMsg);
                SyncScratchToBrainMessageLocked(scratchMsg, assistantMsg, baseStepCount);

                // Steps still open, for example ones left by an interrupted stream, get an end
                // time but no duration.
                foreach (var step in assistantMsg.ResearchSteps)
                {
                    if (!step.IsFinished)
                    {
                        step.IsFinished = true;
                        step.EndedAt = tEnd.ToString("o");
                    }
                }

                // The duration covers the whole turn from when it started, with a minimum of 1 ms.
                assistantMsg.DurationMs = Math.Max(1, (int)Math.Round((tEnd - now).TotalMilliseconds));

                if (string.IsNullOrWhiteSpace(assistantMsg.Text))
                {
                    // Exit code 127 is treated here as no provider CLI being available. The
                    // retrieved passages are then summarized directly instead of leaving the reply
                    // empty.
                    if (exit == 127 && mergedSources.Count > 0)
                    {
                        assistantMsg.Text = BuildFallbackPassageSummary(question, mergedSources);
                        assistantMsg.ErrorMessage = "Install Claude CLI or Codex CLI on this PC to synthesize full research answers automatically.";
                    }
                    else if (errLines.Count > 0)
                    {
                        // At most the first four error lines are shown.
                        assistantMsg.ErrorMessage = string.Join("\n", errLines.Take(4));
                    }
                }

                activeConv.UpdatedAt = tEnd.ToString("o");
                // Keeps the provider's session id so the next turn in this conversation can resume
                // it.
                if (!string.IsNullOrWhiteSpace(turnState.SessionId))
                    activeConv.ProviderSessionId = turnState.SessionId;
            }

            async Task<int> RunBrainProvider(string? resumeSessionId)
            {
                // An empty built prompt returns 2 without launching any process.
                string? localBuiltPrompt = BrainCorpusLogic.BuildProviderPrompt(agenticPrompt, resumeSessionId);
                if (string.IsNullOrEmpty(localBuiltPrompt)) return 2;

                // Codex gets the prompt directly, its own network allowlist and a pre-provisioned
                // proxy. Claude gets the prompt through a file, forced stream-JSON output and its
                // own allowlist.
                if (string.Equals(provider, "codex", StringComparison.OrdinalIgnoreCase))
                {
                    // The spawned process is recorded in _brainChatProc under the lock. Output
                    // lines starting with "!" are collected as error lines for stale-session
                    // detection and the error message.
                    return await RunAiProviderChatAsync(
                        provider: "codex", modelId: modelId, prompt: localBuiltPrompt, projectFolder: workspaceRoot,
                        resumeSessionId: resumeSessionId, scratch: scratchMsg, state: turnState, ct: turnCts.Token,
                        invalidate: () => PushBrainV2Patch(),
                        options: new CliToolSpawnOptions(
                            AllowedNetworkDomains: BrainCodexNetworkAllowlist,
                            PreprovisionNetworkProxy: true),
                        onSpawn: p => { lock (_brainV2Lock) _brainChatProc = p; },
                        onLine: (s, _) => { if (s.StartsWith("!", StringComparison.Ordinal)) lock (_brainV2Lock) errLines.Add(s); }).ConfigureAwait(false);
                }

                return await RunAiProviderChatViaPromptFileAsync(
                    provider: "claude", modelId: modelId, promptBody: localBuiltPrompt, projectFolder: workspaceRoot,
                    resumeSessionId: resumeSessionId, scratch: scratchMsg, state: turnState, ct: turnCts.Token,
                    invalidate: () => PushBrainV2Patch(), onSpawn: p => { lock (_brainV2Lock) _brainChatProc = p; },
                    forceClaudeStreamJson: true,
                    options: new CliToolSpawnOptions(
                        AllowedNetworkDomains: BrainClaudeNetworkAllowlist,
                        SuppressRootChildPidFallback: true),
                    onLine: (s, _) => { if (s.StartsWith("!", StringComparison.Ordinal)) lock (_brainV2Lock) errLines.Add(s); }).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // On cancellation, "Stopped." is shown only if nothing was streamed, so a partial
            // answer is kept.
            lock (_brainV2Lock) { if (string.IsNullOrWhiteSpace(assistantMsg.Text)) assistantMsg.Text = "Stopped."; }
        }
        catch (Exception ex)
        {
            lock (_brainV2Lock)
            {
                // Only the exception's type name reaches the UI and the stored reply.
                _brainChatError = "Ask Brain encountered an error (" + ex.GetType().Name + ").";
                assistantMsg.ErrorMessage = _brainChatError;
            }
        }
        finally
        {
            // ok is false when a newer turn has started. That turn owns the running flags and step
            // label, so they are left alone here.
            bool ok = Volatile.Read(ref _brainChatGeneration) == gen;
            lock (_brainV2Lock)
            {
                // The shared field is cleared only if it still holds this turn's source, not a
                // newer turn's.
                if (ReferenceEquals(_brainChatCts, turnCts)) _brainChatCts = null;
                if (ok)
                {
                    _brainChatRunning = false;
                    _brainChatGrounding = false;
                    _brainChatStepLabel = "Done";
                    _brainConvStore?.Save(_brainConversations);
                }
            }
            // Disposed after being removed from the shared field, so a later turn does not pick it
            // up.
            turnCts.Dispose();
            if (ok) PushBrainV2Patch();
        }
    }
}
