/*
 * Backs the Knowledge Brain side of the studio. It reads transcript rows for Run It Back from a
 * local SQLite file, prepares a per-user workspace folder with MCP and agent config files, and
 * manages brain chat threads and settings. It also folds agent transcript blocks into chat
 * messages, writes brain state into studio patches, and loads the knowledge graph. Chat and corpus
 * state is guarded by _brainV2Lock, and graph state by _brainGraphLock. Most mutators change
 * fields inside the lock and push a patch after releasing it. Graph loads carry a sequence number,
 * so only the newest request may write its result.
 */
using System.Text;
using System.Text.Json;
using SolviDor.App.Host;
using SolviDor.App.Media;
using SolviDor.Core.Api;
using SolviDor.Core.Studio;

namespace SolviDor.App.Studio;

internal sealed partial class StudioService : IHostService
{
    // -- Run It Back (read-only transcript query) --------------------------

    private static Task<RunItBackMatchedRecording?> QueryRunItBackReadOnlyAsync(
        string dbPath, string fileName, string relPath,
        DateTime startUtc, DateTime endUtc, CancellationToken ct)
    {
        // Task.Run moves the blocking SQLite read off the caller's thread. Passing ct to Task.Run
        // means a token already cancelled skips the work entirely, and the check inside covers
        // cancellation that happens before the query starts.
        return Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            // The window is widened by 120 seconds on each side. For example, 10:00:00–10:05:00 is
            // queried as 09:58:00–10:07:00. BuildMatchedRecording still receives the unwidened
            // bounds.
            var startIso = RunItBackLogic.FormatQueryIso(startUtc.AddSeconds(-120));
            var endIso = RunItBackLogic.FormatQueryIso(endUtc.AddSeconds(120));
            // This is an overlap test: a segment matches when it starts before the window ends and
            // ends after the window starts. Ordering by segment start and then by offset keeps the
            // rows in chronological order.
            const string sql =
                "SELECT t.id, t.audio_segment_id, a.start_time, t.start_offset_ms, t.end_offset_ms, t.text, " +
                "t.speaker_id, COALESCE(s.name, '') AS speaker_name " +
                "FROM transcripts t INNER JOIN audio_segments a ON t.audio_segment_id = a.id " +
                "LEFT JOIN speakers s ON t.speaker_id = s.id " +
                "WHERE a.start_time <= ? AND a.end_time >= ? " +
                "ORDER BY a.start_time ASC, t.start_offset_ms ASC;";
            // Parameters bind by position, so endIso must come first (for start_time <= ?) and
            // startIso second (for end_time >= ?). Swapping them would select the wrong segments.
            var rows = WinSqlite3Reader.QueryReadOnly(dbPath, sql, endIso, startIso);
            if (rows == null || rows.Count == 0) return null;
            var raw = new List<RunItBackRawRow>(rows.Count);
            foreach (var row in rows)
            {
                var start = ReadSqliteInt(row, "start_offset_ms", 0);
                // When end_offset_ms is missing or null, the end falls back to two seconds after
                // the start. For example, a start of 1500 gives an end of 3500.
                var end = ReadSqliteInt(row, "end_offset_ms", start + 2000);
                raw.Add(new RunItBackRawRow
                {
                    Id = ReadSqliteString(row, "id"),
                    AudioSegmentId = ReadSqliteString(row, "audio_segment_id"),
                    StartTime = ReadSqliteString(row, "start_time"),
                    StartOffsetMs = start,
                    EndOffsetMs = end,
                    Text = ReadSqliteString(row, "text"),
                    SpeakerId = ReadSqliteString(row, "speaker_id"),
                    SpeakerName = ReadSqliteString(row, "speaker_name"),
                });
            }
            return RunItBackLogic.BuildMatchedRecording(fileName, relPath, startUtc, endUtc, raw);
        }, ct);
    }

    /// <summary>
    /// A null row, a missing column or a null value all yield an empty string. Invariant culture
    /// keeps numeric columns formatted the same regardless of the user's locale.
    /// </summary>
    private static string ReadSqliteString(Dictionary<string, object?> row, string column)
    {
        if (row == null || !row.TryGetValue(column, out var value) || value == null) return "";
        return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "";
    }

    private static int ReadSqliteInt(Dictionary<string, object?> row, string column, int fallback)
    {
        if (row == null || !row.TryGetValue(column, out var value) || value == null) return fallback;
        // Integer types are checked before double. A double is rounded with Math.Round, which
        // rounds halves to even (2.5 becomes 2). Any other type is parsed as invariant text, and a
        // parse failure returns the fallback.
        if (value is long l) return (int)l;
        if (value is int i) return i;
        if (value is double d) return (int)Math.Round(d);
        return int.TryParse(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture),
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var parsed) ? parsed : fallback;
    }


    /// <summary>
    /// Runs on each call and overwrites every config file. The empty catch swallows any I/O
    /// failure, so the folder path is returned even if some or all of the writes did not happen.
    /// </summary>
    private string EnsureBrainWorkspaceFolder()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".solvidor-brain");
        try
        {
            Directory.CreateDirectory(folder);
            Directory.CreateDirectory(Path.Combine(folder, ".claude"));
            Directory.CreateDirectory(Path.Combine(folder, ".codex"));
            // The same resolved command and arguments go into both the MCP JSON and the Codex
            // TOML, so both agents launch the same server.
            var brainCmd = ResolveBrainCloudMcpCommand(out var brainArgs);
            File.WriteAllText(Path.Combine(folder, ".mcp.json"), BrainCorpusLogic.BuildBrainMcpJson(brainCmd, brainArgs), Encoding.UTF8);
            File.WriteAllText(Path.Combine(folder, ".codex", "config.toml"), BrainCorpusLogic.BuildBrainCodexToml(brainCmd, brainArgs), Encoding.UTF8);
            File.WriteAllText(Path.Combine(folder, ".claude", "settings.json"), BrainCorpusLogic.BuildBrainClaudeSettingsJson(), Encoding.UTF8);
            var instructions = BrainCorpusLogic.BuildBrainWorkspaceInstructions();
            // Both agent instruction files receive identical text from a single build call.
            File.WriteAllText(Path.Combine(folder, "CLAUDE.md"), instructions, Encoding.UTF8);
            File.WriteAllText(Path.Combine(folder, "AGENTS.md"), instructions, Encoding.UTF8);
        }
        catch { }

        return folder;
    }

    /// <summary>
    /// Probes ~/.local/bin in this order: .cmd, then .exe, then an extensionless script. The script
    /// is run through node, with its path as the only argument. If none exist, the bare name is
    /// returned for a PATH lookup. args stays empty except in the node case.
    /// </summary>
    private static string ResolveBrainCloudMcpCommand(out List<string> args)
    {
        args = new List<string>();
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var cmdPath = Path.Combine(profile, ".local", "bin", "solvidor-mcp.cmd");
        if (File.Exists(cmdPath)) return cmdPath;
        var exePath = Path.Combine(profile, ".local", "bin", "solvidor-mcp.exe");
        if (File.Exists(exePath)) return exePath;
        var jsPath = Path.Combine(profile, ".local", "bin", "solvidor-mcp");
        if (File.Exists(jsPath))
        {
            args.Add(jsPath);
            return "node";
        }

        return "solvidor-mcp";
    }

    private void StopBrainChatTurn()
    {
        // Interlocked makes the increment atomic with respect to other threads. It happens before
        // the running state is cleared.
        Interlocked.Increment(ref _brainChatGeneration);
        CancellationTokenSource? cts;
        // The token source is detached inside the lock but cancelled after the lock is released.
        // Cancel runs registered callbacks synchronously, so doing it here keeps those callbacks
        // from running while _brainV2Lock is held.
        lock (_brainV2Lock)
        {
            cts = _brainChatCts;
            _brainChatCts = null;
            _brainChatRunning = false;
            _brainChatGrounding = false;
            _brainChatStepLabel = "";
        }

        if (cts != null)
        {
            // A source that has already been disposed is ignored; the turn is treated as stopped
            // either way.
            try { cts.Cancel(); } catch (ObjectDisposedException) { }
        }

        PushBrainV2Patch();
    }

    private void StartNewBrainChatThread()
    {
        // Stopping first pushes its own patch. An empty _brainActiveConvId then stands for an
        // unsaved new thread.
        StopBrainChatTurn();
        lock (_brainV2Lock)
        {
            _brainActiveConvId = "";
            _brainChatError = "";
            _brainChatStepLabel = "";
            // Clearing the override lets ApplyCorpusWebDefaultLocked recompute web fallback from
            // the currently selected corpora.
            _brainUserOverrodeWeb = false;
            ApplyCorpusWebDefaultLocked();
        }

        PushBrainV2Patch();
    }

    private void SelectBrainChatThread(string convId)
    {
        // The running turn is stopped even when no conversation matches the id. In that case the
        // method returns without its own patch, leaving only the one pushed by StopBrainChatTurn.
        if (string.IsNullOrWhiteSpace(convId)) return;
        StopBrainChatTurn();
        lock (_brainV2Lock)
        {
            var conv = _brainConversations.FirstOrDefault(c =>
                string.Equals(c.Id, convId, StringComparison.Ordinal));
            if (conv == null) return;
            _brainActiveConvId = conv.Id;
            // The corpus selection is replaced only when the stored list is non-empty; otherwise
            // the current selection stays.
            if (conv.SelectedCorpusIds is { Count: > 0 })
                _brainSelectedCorpusIds = new List<string>(conv.SelectedCorpusIds);
            _brainWebFallback = conv.WebFallback;
            // Marking the setting as user-chosen keeps later corpus changes from overwriting the
            // conversation's stored web fallback.
            _brainUserOverrodeWeb = true;
            _brainDeepResearch = conv.DeepResearch;

            // A blank stored provider keeps the current one. The model id, however, is always
            // taken, with null becoming an empty string.
            if (!string.IsNullOrWhiteSpace(conv.Provider))
                _brainChatProvider = conv.Provider;
            _brainChatModelId = conv.ModelId ?? "";
            _brainChatError = "";
            _brainChatStepLabel = "";
        }

        PushBrainV2Patch();
    }

    private void DeleteBrainChatThread(string convId)
    {
        if (string.IsNullOrWhiteSpace(convId)) return;
        lock (_brainV2Lock)
        {
            // This does not stop a running turn. It removes every conversation with the id and
            // saves the list while still holding the lock, if a store exists.
            _brainConversations.RemoveAll(c =>
                string.Equals(c.Id, convId, StringComparison.Ordinal));
            if (string.Equals(_brainActiveConvId, convId, StringComparison.Ordinal))
            {
                _brainActiveConvId = "";
                _brainChatError = "";
                _brainChatStepLabel = "";
            }

            _brainConvStore?.Save(_brainConversations);
        }

        PushBrainV2Patch();
    }

    private void UpdateBrainChatConfig(JsonElement payload)
    {
        lock (_brainV2Lock)
        {
            // Each key is applied independently, and any key that is absent or of the wrong type
            // leaves its field untouched.
            if (payload.ValueKind == JsonValueKind.Object &&
                payload.TryGetProperty("selected_corpus_ids", out var ids) &&
                ids.ValueKind == JsonValueKind.Array)
            {
                var picked = new List<string>();
                foreach (var el in ids.EnumerateArray())
                {
                    if (el.ValueKind != JsonValueKind.String) continue;
                    var id = el.GetString();
                    if (!string.IsNullOrWhiteSpace(id)) picked.Add(id.Trim());
                }

                // An empty or all-blank array does not clear the selection. For example, ["", " a
                // "] becomes ["a"], while [""] keeps the previous list.
                if (picked.Count > 0)
                {
                    _brainSelectedCorpusIds = picked;
                    ApplyCorpusWebDefaultLocked();
                }
            }

            if (payload.ValueKind == JsonValueKind.Object &&
                payload.TryGetProperty("web_fallback", out var wf))
            {
                // Only JSON true or false count. Null, strings or numbers change nothing. Any
                // explicit boolean pins the choice against later corpus defaults.
                if (wf.ValueKind == JsonValueKind.True)
                {
                    _brainWebFallback = true;
                    _brainUserOverrodeWeb = true;
                }
                else if (wf.ValueKind == JsonValueKind.False)
                {
                    _brainWebFallback = false;
                    _brainUserOverrodeWeb = true;
                }
            }

            if (payload.ValueKind == JsonValueKind.Object &&
                payload.TryGetProperty("deep_research", out var dr))
            {
                if (dr.ValueKind == JsonValueKind.True) _brainDeepResearch = true;
                else if (dr.ValueKind == JsonValueKind.False) _brainDeepResearch = false;
            }

            var provider = GetStr(payload, "provider");
            if (!string.IsNullOrWhiteSpace(provider))
                _brainChatProvider = provider.Trim().ToLowerInvariant();
            if (payload.ValueKind == JsonValueKind.Object &&
                payload.TryGetProperty("model_id", out var midEl) && midEl.ValueKind == JsonValueKind.String)
                _brainChatModelId = (midEl.GetString() ?? "").Trim();
        }

        PushBrainV2Patch();
    }

    private void ApplyCorpusWebDefaultLocked()
    {
        // The caller must hold _brainV2Lock. A user's explicit web choice is never replaced here.
        if (_brainUserOverrodeWeb) return;
        var selected = new HashSet<string>(_brainSelectedCorpusIds, StringComparer.Ordinal);
        var picked = _corporaList.Where(c => selected.Contains(c.Id)).ToList();
        // Web fallback turns on if any selected corpus allows web by default. Selected ids not
        // found in _corporaList are ignored, and if none match, the current value stays.
        if (picked.Count > 0)
            _brainWebFallback = picked.Any(c => c.AllowsWebByDefault);
    }

    // -- Ask Brain about a node in the knowledge graph --------------------

    private void AskBrainAboutGraphNode(JsonElement payload)
    {
        var label = (GetStr(payload, "label") ?? "").Trim();
        var path = (GetStr(payload, "path") ?? "").Trim();
        var corpusId = (GetStr(payload, "corpus_id") ?? "").Trim();
        // A label is required; path and corpus id are optional.
        if (string.IsNullOrEmpty(label)) return;

        StopBrainChatTurn();
        lock (_brainV2Lock)
        {
            // A given corpus id narrows the selection to that single corpus and resets the
            // override, so its own web default applies.
            if (!string.IsNullOrEmpty(corpusId))
            {
                _brainSelectedCorpusIds = new List<string> { corpusId };
                _brainUserOverrodeWeb = false;
                ApplyCorpusWebDefaultLocked();
            }
            _brainActiveConvId = "";
            _brainChatError = "";
        }

        var question = !string.IsNullOrEmpty(path)
            ? $"What are the key ideas, claims, and connections around \"{label}\" ({path})?"
            : $"Synthesize everything in the selected knowledge base connected to \"{label}\".";

        // The question is round-tripped through JSON. Clone gives an element that outlives doc,
        // which is disposed when this method returns, possibly before the background task reads
        // it.
        var body = BuildJsonBody(w => w.WriteString("question", question));
        using var doc = JsonDocument.Parse(body);
        var cloned = doc.RootElement.Clone();
        _ = Task.Run(() => StartBrainChatV2Async(cloned));
    }

    /// <summary>Sync agent transcript into the brain thread message.</summary>
    private void SyncScratchToBrainMessageLocked(AiChatMessage scratch, BrainChatMessage target, int baseStepCount)
    {
        // The caller must hold _brainV2Lock because _brainChatStepLabel is written. Text is copied
        // even when there are no blocks.
        if (scratch == null || target == null)
            return;
        target.Text = scratch.Text ?? "";

        if (scratch.Blocks == null)
            return;

        // Thinking and tool steps are rebuilt from all blocks on every call, so syncing the same
        // scratch twice gives the same result.
        var thinkingParts = new List<string>();
        var toolSteps = new List<BrainResearchStep>();
        var toolIndex = 0;

        foreach (var block in scratch.Blocks)
        {
            if (string.Equals(block.Kind, "thinking", StringComparison.Ordinal))
            {
                if (!string.IsNullOrWhiteSpace(block.Content))
                {
                    thinkingParts.Add(block.Content);
                    // Each unfinished block overwrites the step label in order, so the last
                    // unfinished thinking or tool block decides what is shown.
                    if (!block.Finished)
                        _brainChatStepLabel = "Reasoning...";
                }
            }
            else if (string.Equals(block.Kind, "tool", StringComparison.Ordinal))
            {
                // Tool ids count from 1 by position among tool blocks (cli_tool_1, cli_tool_2, …),
                // so an id stays the same across syncs while the block order holds.
                toolIndex++;
                var stepTitle = BrainCorpusLogic.FriendlyBrainStepTitle(
                    block.Title, block.ToolInput, null);
                if (!block.Finished)
                    _brainChatStepLabel = stepTitle;
                // Output longer than 260 characters is cut to 260 plus "...". For example, 300
                // characters become 263.
                var outputPreview = !string.IsNullOrWhiteSpace(block.ToolOutput)
                    ? (block.ToolOutput.Length > 260
                        ? block.ToolOutput.Substring(0, 260) + "..."
                        : block.ToolOutput)
                    : "";
                toolSteps.Add(new BrainResearchStep
                {
                    Id = "cli_tool_" + toolIndex,
                    Title = stepTitle,
                    Detail = block.ToolInput ?? "",
                    OutputPreview = outputPreview,
                    IsFinished = block.Finished,
                    IsError = false,
                });
                if (!string.IsNullOrWhiteSpace(block.ToolOutput))
                {
                    // Sources only accumulate across syncs through AppendUniqueSources; they are
                    // never trimmed back when output changes.
                    var fromOutput = BrainCorpusLogic.ExtractSourcesFromToolOutput(block.ToolOutput);
                    if (fromOutput.Count > 0)
                        target.Sources =
                            BrainCorpusLogic.AppendUniqueSources(target.Sources, fromOutput);
                }
            }
        }

        target.ThinkingText = string.Join("\n\n", thinkingParts);
        // Steps up to baseStepCount are kept. Everything after them is removed and replaced by
        // this sync's tool steps, so repeated syncs do not duplicate entries.
        while (target.ResearchSteps.Count > baseStepCount)
            target.ResearchSteps.RemoveAt(target.ResearchSteps.Count - 1);
        target.ResearchSteps.AddRange(toolSteps);
    }


    private static string BuildFallbackPassageSummary(string question, List<BrainHybridSource> sources)
    {
        var sb = new StringBuilder();
        // The header counts all sources, but at most six are listed. With 9 sources, the header
        // says 9 and six bullets follow.
        sb.AppendLine($"Found {sources.Count} relevant passage(s) in your Knowledge Brain for \"{question}\":");
        sb.AppendLine();
        foreach (var s in sources.Take(6))
        {
            var loc = s.LocationSummary;
            var relPath = s.PreferredVaultRelativePath;
            sb.AppendLine($"- {s.Citation} **{s.DisplayTitle}** ({relPath}{(string.IsNullOrWhiteSpace(loc) ? "" : " — " + loc)})");
            var excerpt = s.BestExcerpt;
            if (!string.IsNullOrWhiteSpace(excerpt))
                sb.AppendLine("  " + (excerpt.Length > 260 ? excerpt.Substring(0, 260) + "..." : excerpt));
        }

        return sb.ToString().Trim();
    }

    private static string? ExtractServerErrorMessage(string json)
    {
        // "message" wins over "error". Blank input, a non-object root or invalid JSON all yield
        // null.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                var message = GetStr(doc.RootElement, "message");
                if (!string.IsNullOrWhiteSpace(message)) return message;
                var err = GetStr(doc.RootElement, "error");
                if (!string.IsNullOrWhiteSpace(err)) return err;
            }
        }
        catch (JsonException) { }
        return null;
    }

    /// <summary>
    /// Sends the legacy brain object together with the brain v2 and parity state in one patch.
    /// </summary>
    private void PushBrainAndV2Patch() => PushStudioPatch(w =>
    {
        w.WritePropertyName("brain"); WriteBrain(w);
        WriteBrainV2State(w);
        WriteParityState(w);
    });

    private void PushBrainV2Patch() => PushStudioPatch(w => WriteBrainV2State(w));

    /// <summary>
    /// Every field, including copies of the lists, is snapshotted under the lock, and JSON is
    /// written afterwards, so serialization does not hold _brainV2Lock. Null values fall back to
    /// defaults such as "claude" for the provider and "auto" for scope.
    /// </summary>
    private void WriteBrainV2State(Utf8JsonWriter w)
    {
        bool corporaLoading, corporaSaving, corporaEmbedding, mediaLoading;
        string embedCorpusId, corporaError, corporaNotice;
        int embeddingCap, unlinkedMediaCount;
        List<BrainCorpus> corporaList, corporaStarters;
        string? mediaLinksJson, mediaSuggestionsJson, lastEmbedResultJson;
        bool brainReindexing, brainClassifying, brainSavingRule;
        bool? lastClassifyUsedLLM;
        string pickedFolder, pickedFolderTarget, pickedFilePath, pickedFileTarget;
        bool runItBackRunning;
        string runItBackSummary;
        bool chatRunning, chatGrounding;
        string chatStep, chatError, activeId;
        List<string> selectedIds;
        bool webFallback, deepResearch;
        string chatProvider, chatModelId;
        List<BrainConversation> conversations;
        string scopeMode;
        bool askWeb;

        lock (_brainV2Lock)
        {
            corporaLoading = _corporaLoading; corporaSaving = _corporaSaving;
            corporaEmbedding = _corporaEmbedding; embedCorpusId = _corporaEmbeddingId ?? "";
            mediaLoading = _mediaLinksLoading; corporaError = _corporaError ?? "";
            corporaNotice = _corporaNotice ?? "";
            embeddingCap = _corporaEmbeddingCap;
            corporaList = _corporaList.ToList();
            corporaStarters = _corporaStarters.ToList();
            mediaLinksJson = _mediaLinksJson;
            unlinkedMediaCount = _unlinkedMediaCount;
            mediaSuggestionsJson = _mediaSuggestionsJson;
            lastEmbedResultJson = _lastEmbedResultJson;
            brainReindexing = _brainReindexing; brainClassifying = _brainClassifying;
            brainSavingRule = _brainSavingRule;
            lastClassifyUsedLLM = _brainLastClassifyUsedLLM;
            pickedFolder = _brainPickedFolder ?? ""; pickedFolderTarget = _brainPickedFolderTarget ?? "";
            pickedFilePath = _brainPickedFilePath ?? ""; pickedFileTarget = _brainPickedFileTarget ?? "";
            runItBackRunning = _runItBackRunning;
            runItBackSummary = _runItBackSummary ?? "";
            chatRunning = _brainChatRunning; chatGrounding = _brainChatGrounding;
            chatStep = _brainChatStepLabel ?? ""; chatError = _brainChatError ?? "";
            activeId = _brainActiveConvId ?? ""; selectedIds = _brainSelectedCorpusIds.ToList();
            webFallback = _brainWebFallback; deepResearch = _brainDeepResearch;
            chatProvider = _brainChatProvider ?? "claude";
            chatModelId = _brainChatModelId ?? "";
            conversations = _brainConversations.ToList();
            scopeMode = _askBrainScope ?? "auto"; askWeb = _askBrainWebFallback;
        }

        w.WriteStartObject("brainCorpora");
        w.WriteBoolean("loading", corporaLoading); w.WriteBoolean("saving", corporaSaving);
        w.WriteBoolean("embedding", corporaEmbedding);
        w.WriteString("embeddingCorpusId", embedCorpusId); w.WriteBoolean("loadingMedia", mediaLoading);
        w.WriteString("error", corporaError); w.WriteString("notice", corporaNotice);
        w.WriteNumber("embeddingCap", embeddingCap); w.WriteNumber("unlinkedMediaCount", unlinkedMediaCount);
        w.WritePropertyName("corpora"); JsonSerializer.Serialize(w, corporaList);
        w.WritePropertyName("starterTemplates"); JsonSerializer.Serialize(w, corporaStarters);
        w.WritePropertyName("mediaLinks");
        WriteParsedJsonOrNull(w, mediaLinksJson, "links", true);
        w.WritePropertyName("mediaSuggestions");
        WriteParsedJsonOrNull(w, mediaSuggestionsJson, "suggestions", true);
        w.WritePropertyName("lastEmbedResult");
        WriteParsedJsonOrNull(w, lastEmbedResultJson, null);
        w.WriteEndObject();

        w.WriteStartObject("brainChat");
        w.WriteBoolean("running", chatRunning); w.WriteBoolean("grounding", chatGrounding);
        w.WriteString("currentStepLabel", chatStep); w.WriteString("error", chatError);
        w.WriteString("activeConversationId", activeId); w.WriteBoolean("webFallback", webFallback);
        w.WriteBoolean("deepResearch", deepResearch);
        w.WriteString("provider", chatProvider); w.WriteString("modelId", chatModelId);
        w.WriteStartArray("selectedCorpusIds");
        foreach (var id in selectedIds) w.WriteStringValue(id);
        w.WriteEndArray();
        w.WritePropertyName("conversations"); JsonSerializer.Serialize(w, conversations);
        w.WriteEndObject();

        w.WriteStartObject("brainMeta");
        w.WriteBoolean("reindexing", brainReindexing); w.WriteBoolean("classifying", brainClassifying);
        w.WriteBoolean("savingRule", brainSavingRule);
        // An explicit null is written so the key is present even when no classification has run.
        if (lastClassifyUsedLLM.HasValue) w.WriteBoolean("lastClassifyUsedLLM", lastClassifyUsedLLM.Value);
        else w.WriteNull("lastClassifyUsedLLM");
        w.WriteString("pickedFolder", pickedFolder); w.WriteString("pickedFolderTarget", pickedFolderTarget);
        w.WriteString("pickedFilePath", pickedFilePath); w.WriteString("pickedFileTarget", pickedFileTarget);
        w.WriteBoolean("runItBackRunning", runItBackRunning);
        w.WriteString("runItBackSummary", runItBackSummary);
        w.WriteEndObject();

        w.WriteStartObject("askBrainScope");
        w.WriteString("scope", scopeMode); w.WriteBoolean("webFallback", askWeb);
        w.WriteEndObject();
    }

    private bool TryDispatchBrainGraphCommand(string cmd, JsonElement payload)
    {
        // Returns true only for brain_graph_load, so the caller can try other handlers otherwise.
        // The load runs fire-and-forget, with defaults of 140 nodes and a minimum edge weight of
        // 1.
        if (cmd == "brain_graph_load")
        {
            var corpusId = (GetStr(payload, "corpus_id") ?? "").Trim();
            var rebuild = GetBool(payload, "rebuild", false);
            var maxNodes = GetBrainGraphInt(payload, "max_nodes", 140);
            var minEdgeWeight = GetBrainGraphDouble(payload, "min_edge_weight", 1);
            _ = Task.Run(() => LoadBrainGraphAsync(corpusId, rebuild, maxNodes, minEdgeWeight));
            return true;
        }

        return false;
    }

    private async Task LoadBrainGraphAsync(string corpusId, bool rebuild, int maxNodes, double minEdgeWeight)
    {
        long seq;
        lock (_brainGraphLock)
        {
            // Each load takes a new sequence number, and every later write checks it and gives up
            // if a newer load has started. The old graph is cleared only when the corpus changes,
            // so rebuilding the same corpus keeps showing it while loading.
            seq = ++_brainGraphSeq;
            var corpusChanged = !string.Equals(_brainGraphCorpusId, corpusId, StringComparison.Ordinal);
            _brainGraphCorpusId = corpusId;
            _brainGraphLoading = true;
            _brainGraphError = "";
            if (corpusChanged)
                _brainGraphJson = null;
        }

        PushBrainGraphPatch();

        var path = BrainGraphLogic.BuildGraphPath(corpusId, rebuild, maxNodes, minEdgeWeight);
        ApiResult<string> outcome;
        try
        {
            // Only the service-wide _stop token can cancel this request. A newer load does not
            // cancel it; it just makes its result stale.
            outcome = await _context.Engine.StudioApi
                .SendStudioJsonAsync("GET", path, null, _stop.Token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            lock (_brainGraphLock)
            {
                // Cancellation clears the loading flag without setting an error.
                if (_brainGraphSeq != seq) return;
                _brainGraphLoading = false;
            }

            PushBrainGraphPatch();
            return;
        }
        catch (Exception)
        {
            lock (_brainGraphLock)
            {
                if (_brainGraphSeq != seq) return;
                _brainGraphLoading = false;
                _brainGraphError = "Could not reach Knowledge Brain right now.";
            }

            PushBrainGraphPatch();
            return;
        }

        lock (_brainGraphLock)
        {
            if (_brainGraphSeq != seq) return;

            _brainGraphLoading = false;
            // A successful, non-blank body is parsed. Any other outcome takes an error from the
            // body first, and otherwise a description of the outcome code.
            if (outcome.IsOk && !string.IsNullOrWhiteSpace(outcome.Value))
            {
                var graph = BrainGraphLogic.Parse(outcome.Value);
                // On either error branch _brainGraphJson is left as is, so a previously loaded
                // graph for the same corpus stays visible.
                if (graph == null)
                    _brainGraphError = "SolviDor received an unreadable knowledge graph response.";
                else if (!graph.Ok)
                    _brainGraphError = !string.IsNullOrWhiteSpace(graph.Error)
                        ? graph.Error
                        : "SolviDor could not load knowledge graph.";
                else
                {
                    _brainGraphJson = BrainGraphLogic.ToPageJson(graph);
                    _brainGraphError = "";
                }
            }
            else
            {
                var detail = ExtractBrainGraphError(outcome.Value);
                _brainGraphError = !string.IsNullOrWhiteSpace(detail)
                    ? detail
                    : DescribeBrainOutcome(outcome.Outcome);
            }
        }

        PushBrainGraphPatch();
    }

    private void PushBrainGraphPatch()
    {
        bool loading;
        string error;
        string corpusId;
        string? graphJson;
        // The fields are snapshotted under the lock so the patch writer runs without holding
        // _brainGraphLock.
        lock (_brainGraphLock)
        {
            loading = _brainGraphLoading;
            error = _brainGraphError ?? "";
            corpusId = _brainGraphCorpusId ?? "";
            graphJson = _brainGraphJson;
        }

        PushStudioPatch(w =>
        {
            w.WritePropertyName("brainGraph");
            w.WriteStartObject();
            w.WriteBoolean("loading", loading);
            w.WriteString("error", error);
            w.WriteString("corpus_id", corpusId);
            w.WritePropertyName("graph");
            WriteParsedJsonOrNull(w, graphJson, null);
            w.WriteEndObject();
        });
    }
}
