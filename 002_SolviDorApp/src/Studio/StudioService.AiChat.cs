/*
 * Runs chat turns against the local agent CLIs. Commands from the UI come in through
 * TryDispatchAiChatCommand. Preferences, discovered models and connections are cached under
 * _aiLock. RunAiTurnAsync adds a user message and an empty assistant message to a thread, saves
 * it, grounds the prompt, runs the CLI through the platform and streams its output into the
 * assistant message. A generation counter decides which turn still owns the shared streaming
 * state. Two helpers run one-off CLI turns in a project folder, one of them passing a long prompt
 * through a file.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using SolviDor.App.Host;
using SolviDor.Core.Studio;

namespace SolviDor.App.Studio;

/// <summary>
/// Ask SolviDor: chat turns with the local Claude or Codex CLI in the agent workspace, grounded in
/// the Knowledge Brain, their threads, preferences, attachments and the actions an answer offers.
/// </summary>
internal sealed partial class StudioService : IHostService
{
    private void StartAiChat()
    {
        // Forcing a reload at start replaces any cache left from an earlier run.
        lock (_aiLock) EnsureAiPrefsAndDiscoveryLocked(true);
    }

    /// <summary>
    /// Loads the preferences and discovers the models and MCP connections of the chosen engine.
    /// The caller holds _aiLock. Without force, a filled cache is kept.
    /// </summary>
    private void EnsureAiPrefsAndDiscoveryLocked(bool force)
    {
        // The cache counts as filled only when all three parts are non-null.
        if (!force && _aiPrefs is not null && _aiModels is not null && _aiConnections is not null) return;
        _aiPrefs = AiChatDiscovery.LoadPreferences(_platform);
        var engine = AiChatDiscovery.NormalizeEngine(_aiPrefs.Engine);
        // Null discovery results become empty lists, so later reads such as _aiModels! always find
        // a list.
        _aiModels = AiChatDiscovery.DiscoverModels(engine, _platform) ?? new List<AiModelOption>();
        _aiConnections = AiChatDiscovery.DiscoverMcpConnections(engine, _platform, _aiPrefs.EnabledConnections) ?? new List<AiMcpConnectionInfo>();
    }

    /// <summary>The chat's own commands; false for any other name.</summary>
    private bool TryDispatchAiChatCommand(string cmd, JsonElement payload)
    {
        // Each known name is handled and returns true. An unknown name falls through to false so
        // another dispatcher can try it.
        switch (cmd)
        {
            case "ai_send":
                // Clone detaches the element from its document so the background turn can still
                // read it after this call returns.
                _ = Task.Run(() => RunAiTurnAsync(payload.Clone()));
                return true;
            case "ai_stop":
                CancellationTokenSource? cts;
                // The token source is read under the lock but cancelled outside it. The turn's
                // finally block may already have disposed it, hence the ObjectDisposedException
                // catch.
                lock (_aiLock) { cts = _aiCts; _aiStepLabel = "Stopping..."; }
                try { cts?.Cancel(); } catch (ObjectDisposedException) { }
                return true;
            case "ai_new_thread":
                // Suppressing auto-select means the next ai_send without a thread_id starts a
                // fresh thread instead of reusing the last active one (see the wanted lookup in
                // RunAiTurnAsync).
                lock (_aiLock) { _aiSuppressAutoSelectThread = true; _activeThreadId = null; }
                PushStudioPatch(WriteAiFullState);
                return true;
            case "ai_select_thread":
                lock (_aiLock) { _aiSuppressAutoSelectThread = false; _activeThreadId = GetStr(payload, "thread_id"); }
                PushStudioPatch(WriteAiFullState);
                return true;
            case "ai_delete_thread":
                DeleteAiThread(GetStr(payload, "thread_id"));
                return true;
            case "ai_set_prefs":
                SetAiPrefs(payload);
                return true;
            case "ai_pick_attachments":
                PickAiAttachments(GetStr(payload, "kind") ?? "");
                return true;
            case "ai_drop_attachments":
                HandleDropAiAttachments(GetStrArray(payload, "paths"));
                return true;
            case "ai_stage_preview_moves":
                StagePreviewMoves(payload);
                return true;
            case "ai_trash_preview_caches":
                TrashPreviewCaches(GetStrArray(payload, "paths"));
                return true;
            case "ai_reveal_path":
                RevealLocalPath(GetStr(payload, "path") ?? "");
                return true;
            case "ai_clear_staged":
                ClearStagedTransfer();
                return true;
            case "agent_workspace_open":
                OpenAgentWorkspaceFolder();
                return true;
            case "agent_workspace_refresh":
                PushAgentWorkspaceEntries();
                return true;
            case "agent_workspace_save":
                SaveAgentWorkspaceFile(GetStr(payload, "rel_path") ?? "", GetStr(payload, "content") ?? "");
                return true;
            case "agent_workspace_reset":
                ResetAgentWorkspaceFile(GetStr(payload, "rel_path") ?? "");
                return true;
            case "agent_workspace_keep":
                KeepAgentWorkspaceFile(GetStr(payload, "rel_path") ?? "");
                return true;
        }

        return false;
    }

    private void DeleteAiThread(string? threadId)
    {
        if (string.IsNullOrEmpty(threadId)) return;
        lock (_aiLock)
        {
            // While a turn is running, its live list is edited, so the turn's later save does not
            // bring the thread back. Otherwise the threads are loaded from the store. The store is
            // written only when a thread was actually removed.
            var threads = _aiLiveThreads ?? _conversations!.LoadThreads();
            if (threads.RemoveAll(t => t.Id == threadId) > 0) _conversations!.SaveThreads(threads);
            if (_activeThreadId == threadId) _activeThreadId = null;
        }

        PushStudioPatch(WriteAiFullState);
    }

    /// <summary>Engine, model, effort, mode and enabled connections; saved to ai-prefs.json, then the engine's models are discovered again.</summary>
    private void SetAiPrefs(JsonElement payload)
    {
        lock (_aiLock)
        {
            // Fills _aiPrefs first so it can be changed in place below.
            EnsureAiPrefsAndDiscoveryLocked(false);
            var p = _aiPrefs!;
            // Each field changes only when the payload carries it, and every value goes through
            // its normalizer.
            if (GetStr(payload, "engine") is { } engine) p.Engine = AiChatDiscovery.NormalizeEngine(engine);
            if (GetStr(payload, "model") is { } model) p.SetModelForEngine(p.Engine, model.Trim());
            if (GetStr(payload, "effort") is { } effort) p.Effort = AiChatDiscovery.NormalizeEffort(effort);
            if (GetStr(payload, "mode") is { } mode) p.Mode = AiChatDiscovery.NormalizeMode(mode);
            // Only a JSON array replaces the enabled connections, so an empty array clears them
            // and a missing key leaves them as they are.
            if (payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("enabled_connections", out var ec) && ec.ValueKind == JsonValueKind.Array)
                p.EnabledConnections = GetStrArray(payload, "enabled_connections");
            AiChatDiscovery.SavePreferences(_platform, p);
            // Discovery runs again because the engine or the enabled connections may have changed.
            EnsureAiPrefsAndDiscoveryLocked(true);
        }

        PushStudioPatch(WriteAiFullState);
    }

    /// <summary>
    /// One Ask SolviDor turn: records the user's message and an empty answer in the thread, grounds
    /// the prompt in the Brain scope, runs the CLI and streams its lines into the answer. A stale
    /// resumed session is retried once without resuming. A newer turn supersedes this one.
    /// </summary>
    private async Task RunAiTurnAsync(JsonElement payload)
    {
        var prompt = (GetStr(payload, "prompt") ?? "").Trim();
        // An empty or whitespace prompt is dropped without any message.
        if (prompt.Length == 0) return;
        AiChatPreferences prefs;
        List<AiModelOption> models;
        // The preferences and models are captured under the lock, so the rest of the turn works
        // from one consistent set even if SetAiPrefs runs meanwhile.
        lock (_aiLock)
        {
            EnsureAiPrefsAndDiscoveryLocked(false);
            prefs = ClonePrefs(_aiPrefs!);
            models = _aiModels!.ToList();
        }

        // A value in the payload overrides the saved preference for that field only.
        var engine = AiChatDiscovery.NormalizeEngine(GetStr(payload, "engine") ?? prefs.Engine);
        var mode = AiChatDiscovery.NormalizeMode(GetStr(payload, "mode") ?? prefs.Mode);
        var effort = AiChatDiscovery.NormalizeEffort(GetStr(payload, "effort") ?? prefs.Effort);
        var model = (GetStr(payload, "model") ?? prefs.GetModelForEngine(engine)).Trim();
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // A leading tilde is expanded to the user profile, and attachments that expand to "" are
        // dropped.
        var attachments = GetStrArray(payload, "attachments").Select(a => AiConversationStore.ExpandLeadingTilde(a, home)).Where(a => a.Length > 0).ToList();
        // Only a JSON true or false overrides the web fallback; any other value leaves it null.
        bool? webOverride = payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("web_fallback", out var wf) && wf.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? wf.GetBoolean() : null;

        // Every turn takes a new generation number. Later comparisons against _aiRunGeneration
        // tell whether a newer turn has started since.
        var gen = Interlocked.Increment(ref _aiRunGeneration);
        // Linking to _stop means shutting the service down also cancels the turn.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
        var now = DateTime.UtcNow;
        List<AiConversationThread> threads;
        AiConversationThread active;
        AiChatMessage assistant;
        string? resume;
        lock (_aiLock)
        {
            // Starting a turn cancels the previous one and takes over _aiCts.
            try { _aiCts?.Cancel(); } catch (ObjectDisposedException) { }
            _aiCts = cts;
            // The list is published as _aiLiveThreads, so deletes and pushes during the turn work
            // on this same list.
            threads = _aiLiveThreads ?? _conversations!.LoadThreads();
            _aiLiveThreads = threads;
            // An explicit thread_id wins. Otherwise the active thread is reused unless
            // ai_new_thread suppressed it, and a missing match creates a thread whose id is "t_"
            // plus 12 hex characters.
            var wanted = GetStr(payload, "thread_id") ?? (_aiSuppressAutoSelectThread ? null : _activeThreadId);
            active = threads.FirstOrDefault(t => t.Id == wanted) ?? new AiConversationThread
            {
                Id = "t_" + Guid.NewGuid().ToString("N").Substring(0, 12),
                Title = BrainConversationStore.AutoTitle(prompt),
                Provider = engine,
                Messages = new List<AiChatMessage>(),
            };
            // The thread moves to the front, so the list stays ordered with the most recent thread
            // first.
            threads.Remove(active);
            threads.Insert(0, active);
            // A provider session belongs to one engine; switching engines starts a new one.
            if (!string.Equals(active.Provider, engine, StringComparison.OrdinalIgnoreCase)) active.ProviderSessionId = null;
            active.Provider = engine;
            active.ModelId = model;
            resume = active.ProviderSessionId;
            active.Messages ??= new List<AiChatMessage>();
            active.Messages.Add(new AiChatMessage
            {
                Id = "m_" + Guid.NewGuid().ToString("N").Substring(0, 10), Role = "user", Text = prompt, Provider = engine, Model = model,
                Mode = mode, Effort = effort, CreatedUtc = now.ToString("o"), Attachments = attachments, Blocks = new List<AiChatBlock>(),
            });
            // Any engine other than "codex" is labelled Claude. For example, engine "codex" with
            // model "" gives "Codex · Default".
            assistant = new AiChatMessage
            {
                Id = "m_" + Guid.NewGuid().ToString("N").Substring(0, 10), Role = "assistant", Text = "", Provider = engine, Model = model,
                ModelLabel = (engine == "codex" ? "Codex · " : "Claude · ") + (model.Length == 0 ? "Default" : AiChatDiscovery.ResolveModelLabel(model, models)),
                Mode = mode, Effort = effort, CreatedUtc = now.ToString("o"), Blocks = new List<AiChatBlock>(),
            };
            active.Messages.Add(assistant);
            active.UpdatedUtc = now.ToString("o");
            _activeThreadId = active.Id;
            _aiSuppressAutoSelectThread = false;
            // These ids mark which thread and message the stream writes into.
            _aiActiveTargetThreadId = active.Id;
            _aiActiveTargetMessageId = assistant.Id;
            _aiStreaming = true;
            _aiGroundingBrain = true;
            _aiStepLabel = "Searching Knowledge Brain...";
            // The thread is saved before the CLI starts, so the user's message persists even if
            // the turn fails.
            _conversations!.SaveThreads(threads);
        }

        PushAiThreads(active.Id, true, threads);
        var errLines = new List<string>();
        var exit = -1;
        try
        {
            var wire = await GroundAskPromptWithBrainScopeAsync(prompt, mode, GetStr(payload, "brain_scope"), webOverride, cts.Token).ConfigureAwait(false);
            lock (_aiLock)
            {
                _aiGroundingBrain = false;
                _aiStepLabel = "Starting " + (engine == "codex" ? "Codex" : "Claude") + "...";
            }

            PushAiThreads(active.Id, true, threads);
            var state = new AiStreamTurnState { SessionId = resume };
            // Run builds the same options every time and varies only the session id. Output lines
            // go to OnAiStreamLine tagged with gen, and error lines are collected under the lock
            // for the stale-session check.
            Task<int> Run(string? sessionId) => _platform.RunAgentTurnAsync(
                new AgentRunOptions
                {
                    Provider = engine, Mode = mode, Model = model, Effort = effort, SessionId = sessionId, Prompt = wire,
                    Attachments = attachments, EnabledMcpServers = prefs.EnabledConnections, WorkingDirectory = _platform.AgentWorkspaceFolder,
                },
                line => OnAiStreamLine((int)gen, active, threads, assistant, state, line),
                err => { lock (_aiLock) errLines.Add(err); },
                cts.Token);
            exit = await Run(resume).ConfigureAwait(false);
            // The retry needs all of these: a failed exit, a session that was resumed, no answer
            // text yet, no cancellation, this turn still current, and error output that reads as a
            // stale session.
            if (exit != 0 && !string.IsNullOrWhiteSpace(resume) && string.IsNullOrWhiteSpace(assistant.Text) && !cts.IsCancellationRequested
                && Volatile.Read(ref _aiRunGeneration) == gen && AiConversationStore.IsStaleSessionError(string.Join("\n", errLines)))
            {
                lock (_aiLock)
                {
                    active.ProviderSessionId = null;
                    assistant.Blocks.Clear();
                    errLines.Clear();
                    // Run's lambda captures the variable state, so the new state is the one the
                    // second run streams into.
                    state = new AiStreamTurnState();
                }

                exit = await Run(null).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // A turn cancelled before any text arrived shows "Stopped."; partial text is kept.
            lock (_aiLock) if (string.IsNullOrWhiteSpace(assistant.Text)) assistant.Text = "Stopped.";
        }
        catch (Exception ex)
        {
            lock (_aiLock) assistant.ErrorMessage = "Ask SolviDor hit an error (" + ex.GetType().Name + ").";
        }
        finally
        {
            // This is checked once, before the cleanup, and decides whether this turn may reset
            // the shared streaming state.
            var current = Volatile.Read(ref _aiRunGeneration) == gen;
            var end = DateTime.UtcNow;
            lock (_aiLock)
            {
                AiConversationStore.FinalizeMessageBlocks(assistant);
                // A failed turn with no text and no error shows up to four error lines, or for
                // example "The agent stopped without an answer (exit 1)." when there were none.
                if (string.IsNullOrWhiteSpace(assistant.Text) && string.IsNullOrWhiteSpace(assistant.ErrorMessage) && exit != 0)
                    assistant.ErrorMessage = errLines.Count > 0 ? string.Join("\n", errLines.Take(4)) : "The agent stopped without an answer (exit " + exit + ").";
                // The duration is filled in only when the stream did not set it, with a minimum of
                // 1 ms. For example, 2500 ms gives DurationSec 2.5.
                if (assistant.DurationMs <= 0)
                {
                    assistant.DurationMs = Math.Max(1, (long)(end - now).TotalMilliseconds);
                    assistant.DurationSec = assistant.DurationMs / 1000.0;
                }

                active.UpdatedUtc = end.ToString("o");
                // The thread is saved even for a superseded turn, so its partial answer is kept.
                _conversations!.SaveThreads(threads);
                // A newer turn may already have put its own source here, and that one must not be
                // cleared.
                if (ReferenceEquals(_aiCts, cts)) _aiCts = null;
                // Only the current turn clears the streaming flags. A superseded turn leaves the
                // newer turn's state alone.
                if (current)
                {
                    _aiStreaming = false;
                    _aiGroundingBrain = false;
                    _aiStepLabel = "";
                    _aiLiveThreads = null;
                    _aiActiveTargetThreadId = null;
                    _aiActiveTargetMessageId = null;
                }
            }

            // The source is disposed here, which is why ai_stop and later turns catch
            // ObjectDisposedException.
            cts.Dispose();
            if (current) PushAiThreads(active.Id, false, threads);
        }
    }

    /// <summary>
    /// Runs one provider CLI turn in a project folder, reading its streamed lines into the scratch
    /// message. Standard error lines reach onLine with a leading "!". Returns the exit code (127
    /// when the CLI is missing).
    /// </summary>
    private Task<int> RunAiProviderChatAsync(string provider, string modelId, string prompt, string projectFolder, string? resumeSessionId,
        AiChatMessage scratch, AiStreamTurnState state, CancellationToken ct, Action? invalidate = null, CliToolSpawnOptions? options = null,
        Action<Process>? onSpawn = null, Action<string, bool>? onLine = null)
    {
        // The project's .mcp.json is passed only when the file exists. Mode "act" and effort
        // "auto" are fixed for these turns.
        var mcp = Path.Combine(projectFolder, ".mcp.json");
        return _platform.RunAgentTurnAsync(
            new AgentRunOptions
            {
                Provider = provider, Mode = "act", Model = modelId, Effort = "auto", SessionId = resumeSessionId, Prompt = prompt,
                WorkingDirectory = projectFolder, McpConfigPath = File.Exists(mcp) ? mcp : null,
            },
            line =>
            {
                // Locking on scratch orders each line's update against any other code that locks
                // the same message. onLine gets false for output lines and, below, true for error
                // lines.
                lock (scratch) AiConversationStore.ApplyStreamJsonLine(line, scratch, state);
                onLine?.Invoke(line, false);
                invalidate?.Invoke();
            },
            err => onLine?.Invoke("!" + err, true),
            ct, options, onSpawn);
    }

    /// <summary>
    /// The same turn with a long prompt: the body goes to a file in the project folder and the CLI
    /// is told to read it, so the command line stays short (a .cmd shim passes it through cmd.exe).
    /// Claude always streams JSON here (BuildCliArguments asks for stream-json); the flag states it.
    /// </summary>
    private async Task<int> RunAiProviderChatViaPromptFileAsync(string provider, string modelId, string promptBody, string projectFolder,
        string? resumeSessionId, AiChatMessage scratch, AiStreamTurnState state, CancellationToken ct, Action? invalidate = null,
        Action<Process>? onSpawn = null, bool forceClaudeStreamJson = true, CliToolSpawnOptions? options = null, Action<string, bool>? onLine = null)
    {
        // The folder is created on every call; CreateDirectory does nothing when it already
        // exists.
        var folder = Path.Combine(projectFolder, ".solvidor-prompts");
        Directory.CreateDirectory(folder);
        // The file name is "prompt-" plus 12 hex characters plus ".md", so concurrent turns do not
        // overwrite each other's prompt.
        var file = Path.Combine(folder, "prompt-" + Guid.NewGuid().ToString("N").Substring(0, 12) + ".md");
        File.WriteAllText(file, promptBody ?? "", Encoding.UTF8);
        try
        {
            // With forceClaudeStreamJson false, the short prompt also asks for a plain-text
            // answer.
            var shortPrompt = "Read the file .solvidor-prompts/" + Path.GetFileName(file) + " in this folder: it holds the whole task. Follow it exactly and answer here"
                + (forceClaudeStreamJson ? "." : ", in plain text.");
            return await RunAiProviderChatAsync(provider, modelId, shortPrompt, projectFolder, resumeSessionId, scratch, state, ct, invalidate, options, onSpawn, onLine).ConfigureAwait(false);
        }
        finally
        {
            // The prompt file is deleted whether the run succeeded or threw, and a failed delete
            // is ignored.
            try { File.Delete(file); } catch (Exception) { }
        }
    }
}
