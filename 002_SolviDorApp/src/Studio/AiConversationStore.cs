/*
 * Keeps Ask SolviDor's chat history and runs the stateless steps of one agent turn. Thread lists
 * are read and written as one JSON array through IStudioPlatform, sorted newest first and capped
 * at a fixed count both ways. A turn is driven from outside: BuildCliArguments builds the Claude
 * or Codex command line, and each stdout line then goes to ApplyStreamJsonLine. That method
 * mutates a single AiChatMessage and a per-turn AiStreamTurnState that carries the session id,
 * step label, delta flags and tool blocks by id. FinalizeMessageBlocks closes the message when the
 * run ends. ParseOptimizationPreview separately turns an agent's staged tool arguments into a
 * preview.
 */
using System.Text.Json;
using SolviDor.Core.Studio;

namespace SolviDor.App.Studio;

/// <summary>Spawn limits for one agent CLI run: the hosts it may reach and how the sandbox is set up.</summary>
internal sealed record CliToolSpawnOptions(
    IReadOnlyList<string>? AllowedNetworkDomains = null,
    bool PreprovisionNetworkProxy = false,
    bool SuppressRootChildPidFallback = false);

/// <summary>
/// Ask SolviDor's chat threads, kept in the state file ai-conversations.json through the
/// platform, and the pure helpers of a chat turn: the CLI arguments, the reading of the CLIs'
/// streamed JSON lines into a message, and the optimization preview an agent stages.
/// </summary>
internal sealed class AiConversationStore
{
    public const string StateFileName = "ai-conversations.json";
    /// <summary>
    /// Both loading and saving keep at most this many threads, dropping the least recently updated.
    /// </summary>
    private const int MaxThreads = 60;
    private readonly IStudioPlatform _platform;

    public AiConversationStore(IStudioPlatform platform) => _platform = platform;

    /// <summary>The stored threads, most recently updated first; empty when none or unreadable.</summary>
    public List<AiConversationThread> LoadThreads()
    {
        try
        {
            var json = _platform.ReadJsonState(StateFileName);
            var list = string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<List<AiConversationThread>>(json);
            // Threads without an Id are dropped and null message lists become empty. UpdatedUtc is
            // compared as plain text in ordinal order, so it orders by time only for fixed-format
            // timestamps such as the "o" form; a missing time sorts last.
            return (list ?? new()).Where(t => t != null && !string.IsNullOrEmpty(t.Id))
                .Select(t => { t.Messages ??= new(); return t; })
                .OrderByDescending(t => t.UpdatedUtc ?? "", StringComparer.Ordinal).Take(MaxThreads).ToList();
        }
        catch (Exception)
        {
            // A missing, malformed or unreadable state file all look like no history.
            return new List<AiConversationThread>();
        }
    }

    /// <summary>Writes the threads (newest first, capped); a failed write is dropped.</summary>
    public void SaveThreads(IReadOnlyList<AiConversationThread> threads)
    {
        try
        {
            // Sorted and capped the same way as LoadThreads, so saving more than the cap discards
            // the oldest threads.
            var keep = (threads ?? Array.Empty<AiConversationThread>()).Where(t => t != null)
                .OrderByDescending(t => t.UpdatedUtc ?? "", StringComparer.Ordinal).Take(MaxThreads).ToList();
            _platform.WriteJsonState(StateFileName, JsonSerializer.Serialize(keep));
        }
        catch (Exception)
        {
        }
    }

    /// <summary>"~", "~/x" and "~\x" become paths under the user profile; other text is only trimmed.</summary>
    public static string ExpandLeadingTilde(string? path, string userProfile)
    {
        // Whitespace is trimmed first, then surrounding quotes. For example, "~/a/b" in quotes
        // with profile P gives P joined with a and b, with forward slashes turned into the
        // platform separator.
        var p = (path ?? "").Trim().Trim('"');
        if (p == "~") return userProfile;
        if (p.StartsWith("~/", StringComparison.Ordinal) || p.StartsWith("~\\", StringComparison.Ordinal))
            return Path.Combine(userProfile, p.Substring(2).Replace('/', Path.DirectorySeparatorChar));
        return p;
    }

    /// <summary>True when a resumed CLI run failed because its stored session no longer exists.</summary>
    public static bool IsStaleSessionError(string? text)
    {
        // Matching is by substring on lowercased text. Any message that mentions "session"
        // together with "not found", "expired" or "does not exist" counts as stale.
        var t = (text ?? "").ToLowerInvariant();
        return t.Contains("no conversation found") || t.Contains("session not found") || t.Contains("no rollout found")
            || t.Contains("invalid session") || (t.Contains("session") && (t.Contains("not found") || t.Contains("expired") || t.Contains("does not exist")));
    }

    /// <summary>
    /// The CLI arguments of one headless turn. Claude: -p PROMPT with stream-json output, the
    /// model, the resumed session, plan or accept-edits permissions and the MCP config. Codex:
    /// exec [resume ID] --json with the model, the reasoning effort and a read-only sandbox in plan
    /// mode. Attached paths are listed under the prompt (and given to Claude as extra folders).
    /// </summary>
    public static List<string> BuildCliArguments(AgentRunOptions o)
    {
        var prompt = o.Prompt ?? "";
        var attachments = (o.Attachments ?? Array.Empty<string>()).Where(a => !string.IsNullOrWhiteSpace(a)).ToList();
        // Blank attachments are ignored. The rest are appended to the prompt for both engines as a
        // dash list after a blank line.
        if (attachments.Count > 0) prompt += "\n\nAttached paths:\n" + string.Join("\n", attachments.Select(a => "- " + a));
        var model = (o.Model ?? "").Trim();
        // Only the normalized mode "plan" restricts the run. Every other mode gets Codex
        // --full-auto or Claude acceptEdits.
        var plan = AiChatDiscovery.NormalizeMode(o.Mode) == "plan";
        var args = new List<string>();
        if (AiChatDiscovery.NormalizeEngine(o.Provider) == "codex")
        {
            args.Add("exec");
            // For Codex, "resume" and the session id come directly after exec, before the other
            // options.
            if (!string.IsNullOrWhiteSpace(o.SessionId)) { args.Add("resume"); args.Add(o.SessionId!); }
            args.AddRange(["--json", "--skip-git-repo-check"]);
            if (model.Length > 0) { args.Add("-m"); args.Add(model); }
            var effort = AiChatDiscovery.NormalizeEffort(o.Effort);
            // The effort is passed as a Codex config override with its value in double quotes;
            // high becomes model_reasoning_effort="high". Auto adds nothing.
            if (effort != "auto") { args.Add("-c"); args.Add("model_reasoning_effort=\"" + effort + "\""); }
            if (plan) { args.Add("--sandbox"); args.Add("read-only"); }
            else args.Add("--full-auto");
            // The prompt goes last, as the positional argument.
            args.Add(prompt);
            return args;
        }

        // Partial messages are requested so that text and thinking arrive as deltas, which
        // ApplyStreamJsonLine appends as they stream in.
        args.AddRange(["-p", prompt, "--output-format", "stream-json", "--verbose", "--include-partial-messages"]);
        if (model.Length > 0) { args.Add("--model"); args.Add(model); }
        if (!string.IsNullOrWhiteSpace(o.SessionId)) { args.Add("--resume"); args.Add(o.SessionId!); }
        args.Add("--permission-mode");
        args.Add(plan ? "plan" : "acceptEdits");
        if (!string.IsNullOrWhiteSpace(o.McpConfigPath)) { args.Add("--mcp-config"); args.Add(o.McpConfigPath!); }
        // Each attachment adds itself if it is an existing directory, otherwise its parent folder.
        // Duplicates are removed ignoring case, so C:\a\x.txt and c:\A\y.txt give one --add-dir.
        foreach (var dir in attachments.Select(a => Directory.Exists(a) ? a : Path.GetDirectoryName(a)).Where(d => !string.IsNullOrEmpty(d)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            args.Add("--add-dir");
            args.Add(dir!);
        }

        return args;
    }

    /// <summary>
    /// Applies one stdout line of Claude's stream-json or Codex's --json output to the assistant
    /// message: text, thinking and tool blocks, the session id, the step label, usage and errors.
    /// Lines that are not JSON objects are ignored.
    /// </summary>
    public static void ApplyStreamJsonLine(string line, AiChatMessage msg, AiStreamTurnState state)
    {
        // Null arguments and blank lines are ignored, as is any line that fails to parse as JSON.
        if (string.IsNullOrWhiteSpace(line) || msg == null || state == null) return;
        JsonDocument doc;
        try { doc = JsonDocument.Parse(line); }
        catch (JsonException) { return; }
        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return;
            msg.Blocks ??= new List<AiChatBlock>();
            var now = DateTime.UtcNow.ToString("o");
            // Claude names the id session_id and Codex names it thread_id. The last non-blank one
            // seen during the turn wins.
            var sid = Str(root, "session_id") ?? Str(root, "thread_id");
            if (!string.IsNullOrWhiteSpace(sid)) state.SessionId = sid;
            switch (Str(root, "type"))
            {
                case "system":
                    state.StepLabel = "Starting...";
                    break;
                // Deltas are appended as they arrive. They set per-step flags so the full
                // assistant message that follows does not add the same text or thinking a second
                // time.
                case "stream_event" when root.TryGetProperty("event", out var ev) && ev.ValueKind == JsonValueKind.Object:
                    if (Str(ev, "type") == "content_block_delta" && ev.TryGetProperty("delta", out var d))
                    {
                        if (Str(d, "type") == "text_delta") { msg.Text = (msg.Text ?? "") + Str(d, "text"); state.SawStreamTextInStep = true; state.StepLabel = "Writing..."; }
                        else if (Str(d, "type") == "thinking_delta") { OpenThinking(msg, now).Content += Str(d, "thinking"); state.SawStreamThinkingInStep = true; state.StepLabel = "Reasoning..."; }
                    }
                    break;
                // The full message for one step. Its text and thinking are used only when no
                // deltas came in that step; tool_use blocks are always upserted by id, and a
                // missing id gets a fresh GUID.
                case "assistant" when root.TryGetProperty("message", out var m) && m.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.Array:
                    foreach (var c in content.EnumerateArray())
                    {
                        switch (Str(c, "type"))
                        {
                            case "text" when !state.SawStreamTextInStep:
                                AppendText(msg, Str(c, "text"));
                                break;
                            case "thinking" when !state.SawStreamThinkingInStep:
                                OpenThinking(msg, now).Content += Str(c, "thinking");
                                break;
                            case "tool_use":
                                var input = c.TryGetProperty("input", out var inp) ? inp.GetRawText() : "";
                                UpsertTool(msg, state, Str(c, "id") ?? Guid.NewGuid().ToString("N"), Str(c, "name") ?? "tool", input, now);
                                break;
                        }
                    }

                    // After each assistant message, any open thinking is closed and the delta
                    // flags are cleared, so the next step starts fresh.
                    CloseThinking(msg, now);
                    state.SawStreamTextInStep = false;
                    state.SawStreamThinkingInStep = false;
                    break;
                case "user" when root.TryGetProperty("message", out var um) && um.TryGetProperty("content", out var uc) && uc.ValueKind == JsonValueKind.Array:
                    foreach (var c in uc.EnumerateArray())
                    {
                        // Results are matched to earlier tool blocks by tool_use_id. A result for
                        // an unknown id is skipped.
                        if (Str(c, "type") != "tool_result" || Str(c, "tool_use_id") is not { } id || !state.ToolBlocksById.TryGetValue(id, out var block)) continue;
                        // String content is kept as is, an array is joined from its text parts,
                        // and anything else is kept as raw JSON.
                        Finish(block, c.TryGetProperty("content", out var oc) ? (oc.ValueKind == JsonValueKind.String ? oc.GetString() : ToolResultText(oc)) : "",
                            c.TryGetProperty("is_error", out var ie) && ie.ValueKind == JsonValueKind.True, now);
                    }

                    state.StepLabel = "Thinking...";
                    break;
                case "result":
                    // The final result text is used only when nothing was streamed, so it never
                    // doubles the streamed text.
                    if (string.IsNullOrWhiteSpace(msg.Text) && Str(root, "result") is { Length: > 0 } result) msg.Text = result;
                    // The duration is stored both ways: 2500 ms becomes 2.5 s.
                    if (root.TryGetProperty("duration_ms", out var dm) && dm.TryGetInt64(out var ms)) { msg.DurationMs = ms; msg.DurationSec = ms / 1000.0; }
                    if (root.TryGetProperty("usage", out var u)) msg.UsageSummary = Usage(u);
                    // An error message set earlier is kept. Otherwise the result text is used,
                    // then the subtype, then a fixed sentence.
                    if (root.TryGetProperty("is_error", out var err) && err.ValueKind == JsonValueKind.True && string.IsNullOrWhiteSpace(msg.ErrorMessage))
                        msg.ErrorMessage = Str(root, "result") ?? Str(root, "subtype") ?? "The agent reported an error.";
                    state.StepLabel = "Done";
                    break;
                // Codex exec --json events.
                case "item.started" or "item.updated" or "item.completed" when root.TryGetProperty("item", out var item):
                    var done = Str(root, "type") == "item.completed";
                    var itemId = Str(item, "id") ?? Guid.NewGuid().ToString("N");
                    switch (Str(item, "type") ?? Str(item, "item_type"))
                    {
                        case "agent_message" or "assistant_message" when done:
                            AppendText(msg, Str(item, "text"));
                            state.StepLabel = "Writing...";
                            break;
                        case "reasoning" when done:
                            var th = OpenThinking(msg, now);
                            th.Content += Str(item, "text");
                            CloseThinking(msg, now);
                            state.StepLabel = "Reasoning...";
                            break;
                        case "command_execution":
                            var cmd = UpsertTool(msg, state, itemId, "shell", Str(item, "command") ?? "", now);
                            // A command counts as failed only when exit_code is a nonzero integer;
                            // a missing exit code counts as success.
                            if (done) Finish(cmd, Str(item, "aggregated_output"), item.TryGetProperty("exit_code", out var ec) && ec.TryGetInt32(out var code) && code != 0, now);
                            break;
                        case "mcp_tool_call":
                            // MCP calls become one tool block named mcp__ plus server plus __ plus
                            // tool. Failure is the status "failed", and the output is the raw
                            // result or else the error text.
                            var tool = UpsertTool(msg, state, itemId, "mcp__" + Str(item, "server") + "__" + Str(item, "tool"),
                                item.TryGetProperty("arguments", out var a) ? a.GetRawText() : "", now);
                            if (done) Finish(tool, item.TryGetProperty("result", out var r) ? r.GetRawText() : Str(item, "error"), Str(item, "status") == "failed", now);
                            break;
                        case "web_search":
                            var ws = UpsertTool(msg, state, itemId, "WebSearch", Str(item, "query") ?? "", now);
                            if (done) Finish(ws, "", false, now);
                            break;
                        case "file_change":
                            var fc = UpsertTool(msg, state, itemId, "file_change", item.TryGetProperty("changes", out var ch) ? ch.GetRawText() : "", now);
                            if (done) Finish(fc, Str(item, "status"), Str(item, "status") == "failed", now);
                            break;
                    }

                    break;
                case "turn.completed":
                    if (root.TryGetProperty("usage", out var cu)) msg.UsageSummary = Usage(cu);
                    state.StepLabel = "Done";
                    break;
                // The message may sit inside an error object or at the top level. A later error
                // replaces an earlier one.
                case "turn.failed" or "error":
                    var text = root.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.Object ? Str(e, "message") : Str(root, "message");
                    if (!string.IsNullOrWhiteSpace(text)) msg.ErrorMessage = text;
                    break;
            }
        }
    }

    /// <summary>Closes a finished turn: open blocks end now, empty thinking blocks go, the text is trimmed.</summary>
    public static void FinalizeMessageBlocks(AiChatMessage msg)
    {
        if (msg == null) return;
        var now = DateTime.UtcNow.ToString("o");
        msg.Blocks ??= new List<AiChatBlock>();
        // Null blocks and thinking blocks with blank content are removed before the remaining
        // blocks are closed.
        msg.Blocks.RemoveAll(b => b == null || (b.Kind == "thinking" && string.IsNullOrWhiteSpace(b.Content)));
        foreach (var b in msg.Blocks.Where(b => !b.Finished))
        {
            b.Finished = true;
            // A block that already has an end time keeps it.
            b.EndedUtc ??= now;
        }

        msg.Text = (msg.Text ?? "").Trim();
    }

    /// <summary>
    /// Reads the arguments of solvidor_stage_optimization_preview into a preview for the volume
    /// the caller measured. Null (with the reason) when title, summary or items are missing.
    /// </summary>
    public static AiOptimizationPreview? ParseOptimizationPreview(JsonElement args, long freeBytes, long totalBytes, string userProfile, out string? error)
    {
        error = null;
        if (args.ValueKind != JsonValueKind.Object) { error = "Arguments must be a JSON object."; return null; }
        var title = (Str(args, "title") ?? "").Trim();
        var summary = (Str(args, "summary") ?? "").Trim();
        if (title.Length == 0 || summary.Length == 0 || !args.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array || items.GetArrayLength() == 0)
            return null;
        var list = new List<AiOptimizationPreviewItem>();
        foreach (var it in items.EnumerateArray())
        {
            // Items that are not objects or that lack a title are skipped. The call fails only
            // when every item is skipped.
            if (it.ValueKind != JsonValueKind.Object || string.IsNullOrWhiteSpace(Str(it, "title"))) continue;
            var paths = new List<string>();
            if (it.TryGetProperty("paths", out var ps) && ps.ValueKind == JsonValueKind.Array)
                paths.AddRange(ps.EnumerateArray().Where(p => p.ValueKind == JsonValueKind.String).Select(p => ExpandLeadingTilde(p.GetString(), userProfile)).Where(p => p.Length > 0));
            var pres = Str(it, "preserve_from");
            // Each item gets a fresh short id and action_kind defaults to setup_change.
            // reclaimable_bytes is truncated and floored at zero, so -5 gives 0 and 1900.7 gives
            // 1900. recommended is true unless it is exactly false.
            list.Add(new AiOptimizationPreviewItem
            {
                Id = "pi_" + Guid.NewGuid().ToString("N").Substring(0, 10),
                Title = Str(it, "title")!.Trim(),
                Category = Str(it, "category") ?? "",
                ActionKind = Str(it, "action_kind") ?? "setup_change",
                Paths = paths,
                Destination = Str(it, "destination") ?? "",
                PreserveFrom = string.IsNullOrWhiteSpace(pres) ? "" : ExpandLeadingTilde(pres, userProfile),
                ReclaimableBytes = it.TryGetProperty("reclaimable_bytes", out var rb) && rb.ValueKind == JsonValueKind.Number && rb.TryGetDouble(out var v) ? Math.Max(0, (long)v) : 0,
                Recommended = !it.TryGetProperty("recommended", out var rec) || rec.ValueKind != JsonValueKind.False,
                SafetyNote = Str(it, "safety_note") ?? "",
                SettingKey = Str(it, "setting_key") ?? "",
                SettingValue = Str(it, "setting_value") ?? "",
                CommandHint = Str(it, "command_hint") ?? "",
            });
        }

        if (list.Count == 0) { error = "Every item needs a 'title'."; return null; }
        // The preview id uses 12 hex characters of a GUID, where items use 10. The byte counts are
        // the caller's measurement, passed through unchanged.
        return new AiOptimizationPreview
        {
            Id = "prev_" + Guid.NewGuid().ToString("N").Substring(0, 12),
            Title = title,
            Summary = summary,
            CurrentFreeBytes = freeBytes,
            VolumeTotalBytes = totalBytes,
            Items = list,
        };
    }

    /// <summary>
    /// Returns only string-valued properties of an object. Numbers, nulls and non-object elements
    /// give null.
    /// </summary>
    private static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static void AppendText(AiChatMessage msg, string? text)
    {
        if (string.IsNullOrEmpty(text)) return;
        // Separate pieces are joined by one blank line after trimming trailing whitespace, so
        // "Hi\n" followed by "There" gives "Hi\n\nThere".
        msg.Text = string.IsNullOrEmpty(msg.Text) ? text : msg.Text!.TrimEnd() + "\n\n" + text;
    }

    private static AiChatBlock OpenThinking(AiChatMessage msg, string now)
    {
        // Continues the last block only when it is an unfinished thinking block; any other last
        // block starts a new one. Blocks must already be non-null, which ApplyStreamJsonLine
        // ensures.
        var last = msg.Blocks.LastOrDefault();
        if (last is { Kind: "thinking", Finished: false }) return last;
        var block = new AiChatBlock { Kind = "thinking", Title = "Thinking", Content = "", StartedUtc = now };
        msg.Blocks.Add(block);
        return block;
    }

    private static void CloseThinking(AiChatMessage msg, string now)
    {
        foreach (var b in msg.Blocks.Where(b => b.Kind == "thinking" && !b.Finished)) { b.Finished = true; b.EndedUtc = now; }
    }

    private static AiChatBlock UpsertTool(AiChatMessage msg, AiStreamTurnState state, string id, string name, string input, string now)
    {
        // The same id reuses its block, so repeated events update one entry. Blank input leaves
        // the previous input in place.
        if (!state.ToolBlocksById.TryGetValue(id, out var block))
        {
            block = new AiChatBlock { Kind = "tool", Title = name, ToolName = name, StartedUtc = now };
            state.ToolBlocksById[id] = block;
            msg.Blocks.Add(block);
        }

        if (!string.IsNullOrEmpty(input)) block.ToolInput = input;
        // The step label is rebuilt from the tool name and its latest input on every upsert.
        state.StepLabel = BrainCorpusLogic.FriendlyBrainStepTitle(name, block.ToolInput, null);
        return block;
    }

    private static void Finish(AiChatBlock block, string? output, bool isError, string now)
    {
        block.ToolOutput = output ?? "";
        block.IsError = isError;
        block.Finished = true;
        block.EndedUtc = now;
    }

    private static string ToolResultText(JsonElement content) =>
        content.ValueKind == JsonValueKind.Array
            ? string.Join("\n", content.EnumerateArray().Select(p => Str(p, "text")).Where(t => t != null))
            : content.GetRawText();

    private static string Usage(JsonElement u)
    {
        // Missing or non-integer counts become 0, and cached input tokens are added to the input
        // count. For example, 100 input, 900 cache-read and 50 output tokens give "1000 in · 50
        // out".
        long Get(string n) => u.ValueKind == JsonValueKind.Object && u.TryGetProperty(n, out var v) && v.TryGetInt64(out var x) ? x : 0;
        return $"{Get("input_tokens") + Get("cache_read_input_tokens")} in · {Get("output_tokens")} out";
    }
}
