/*
 * Starts and stops the Studio host service, handles requests from the shell and flyout, and
 * serializes the AI chat state to JSON for the Studio web view. Start builds the platform, move
 * engine, advisor, backups, duplicates and conversation store from the host context, then starts
 * the sub-services, the local bridge server and the background loops. It installs the AppHost
 * hooks, which Stop clears first. AI fields are copied under _aiLock and written to JSON only
 * after the lock is released. Every route that shows the window goes through
 * OpenOrFocusStudioAsync, which creates the StudioWindow on first use and pushes the full state on
 * each open.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using SolviDor.App.Host;
using SolviDor.App.Media;
using SolviDor.App.Native;
using SolviDor.Core;
using SolviDor.Core.Api;
using SolviDor.Core.Studio;

namespace SolviDor.App.Studio;

/// <summary>
/// Studio window service — move engine, advisor, backups, duplicates,
/// the WebView2 bridge and the local MCP control plane.
/// </summary>
internal sealed partial class StudioService : IHostService
{
    /// <summary>
    /// Writes the entries as a JSON array, so the writer must be at a value position. A null list
    /// writes an empty array. Null strings become "", and a null kind becomes "file".
    /// </summary>
    private static void WriteAgentWorkspaceEntries(Utf8JsonWriter w, IReadOnlyList<AgentWorkspaceEntry> entries)
    {
        w.WriteStartArray();
        foreach (var e in entries ?? Array.Empty<AgentWorkspaceEntry>())
        {
            w.WriteStartObject();
            w.WriteString("id", e.Id ?? "");
            w.WriteString("rel_path", e.RelPath ?? "");
            w.WriteString("title", e.Title ?? "");
            w.WriteString("kind", e.Kind ?? "file");
            w.WriteBoolean("modified", e.Modified);
            w.WriteBoolean("has_update", e.HasUpdate);
            w.WriteString("content", e.Content ?? "");
            w.WriteString("bundled_content", e.BundledContent ?? "");
            w.WriteEndObject();
        }

        w.WriteEndArray();
    }

    /// <summary>
    /// Writes the AI properties into a JSON object the caller has already opened. Shared fields are
    /// copied under _aiLock and serialized after the lock is released, so JSON writing never holds
    /// it. Prefs, models and connections are copied rather than referenced, so later changes do not
    /// alter this snapshot.
    /// </summary>
    private void WriteAiFullState(Utf8JsonWriter w)
    {
        List<AiConversationThread> threads;
        string? activeId;
        bool streaming;
        bool grounding;
        string stepLabel;
        AiChatPreferences prefs;
        List<AiModelOption> models;
        List<AiMcpConnectionInfo> connections;
        StagedTransferRequest? staged;
        lock (_aiLock)
        {
            // Called before _aiPrefs, _aiModels and _aiConnections are dereferenced with ! below,
            // and relied on to have populated them.
            EnsureAiPrefsAndDiscoveryLocked(false);
            // In-memory live threads take precedence, and the store is read only when there is no
            // live list.
            threads = _aiLiveThreads ?? _conversations.LoadThreads();
            // Selection rule: suppressed means no thread; a current id still present is kept;
            // otherwise the first thread is used, or null if there are none. For example, with
            // active "b" deleted and threads [a, c], "a" becomes active. The result is written
            // back to _activeThreadId so later patches agree with it.
            if (_aiSuppressAutoSelectThread)
            {
                activeId = null;
                _activeThreadId = null;
            }
            else if (!string.IsNullOrEmpty(_activeThreadId) && threads.Any(t => string.Equals(t.Id, _activeThreadId, StringComparison.Ordinal)))
                activeId = _activeThreadId;
            else
            {
                activeId = threads.Count > 0 ? threads[0].Id : null;
                _activeThreadId = activeId;
            }

            streaming = _aiStreaming;
            grounding = _aiGroundingBrain;
            stepLabel = _aiStepLabel ?? "";
            prefs = ClonePrefs(_aiPrefs!);
            models = _aiModels!.ToList();
            connections = _aiConnections!.ToList();
            staged = _lastStaged;
        }

        // activeThreadId is always present, written as an explicit null when nothing is selected,
        // so the page can clear its selection.
        w.WritePropertyName("aiThreads");
        WriteThreads(w, threads);
        if (activeId != null)
            w.WriteString("activeThreadId", activeId);
        else
            w.WriteNull("activeThreadId");
        w.WriteBoolean("aiStreaming", streaming);
        w.WriteBoolean("aiGroundingBrain", grounding);
        w.WriteString("aiStepLabel", stepLabel);
        w.WritePropertyName("aiModels");
        WriteAiModels(w, models);
        w.WritePropertyName("aiConnections");
        WriteAiConnections(w, connections);
        w.WritePropertyName("aiPrefs");
        WriteAiPrefs(w, prefs);
        // Unlike activeThreadId, "staged" is left out entirely when nothing is staged.
        if (staged != null)
        {
            w.WritePropertyName("staged");
            WriteStaged(w, staged);
        }
    }

    /// <summary>
    /// Pushes a partial patch with the thread list and status flags. Streaming comes from the
    /// parameter, not from _aiStreaming, and activeId is sent as given. overrideThreads lets a
    /// caller send a list that is neither live nor stored.
    /// </summary>
    private void PushAiThreads(string? activeId, bool streaming = false, IReadOnlyList<AiConversationThread>? overrideThreads = null)
    {
        bool grounding;
        IReadOnlyList<AiConversationThread> threads;
        string stepLabel;
        lock (_aiLock)
        {
            threads = overrideThreads ?? _aiLiveThreads ?? _conversations.LoadThreads();
            stepLabel = _aiStepLabel ?? "";
            grounding = _aiGroundingBrain;
        }

        PushStudioPatch(w =>
        {
            w.WriteBoolean("aiStreaming", streaming);
            w.WriteBoolean("aiGroundingBrain", grounding);
            w.WriteString("aiStepLabel", stepLabel);
            if (activeId != null)
                w.WriteString("activeThreadId", activeId);
            else
                w.WriteNull("activeThreadId");
            w.WritePropertyName("aiThreads");
            WriteThreads(w, threads);
        });
    }

    /// <summary>
    /// Copies the dictionary and list so the snapshot does not share them with _aiPrefs. Null input
    /// gives default preferences. ModelByEngine is always a non-null, case-insensitive dictionary,
    /// while EnabledConnections stays null if it was null.
    /// </summary>
    private static AiChatPreferences ClonePrefs(AiChatPreferences p)
    {
        if (p == null)
            return new AiChatPreferences();
        return new AiChatPreferences
        {
            Engine = p.Engine,
            Effort = p.Effort,
            Mode = p.Mode,
            ModelByEngine = p.ModelByEngine != null
                ? new Dictionary<string, string>(p.ModelByEngine, StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
            EnabledConnections = p.EnabledConnections != null ? p.EnabledConnections.ToList() : null,
        };
    }

    private static void WriteAiPrefs(Utf8JsonWriter w, AiChatPreferences? p)
    {
        w.WriteStartObject();
        // Values go through AiChatDiscovery normalization. Null prefs write the fixed defaults
        // "claude", "", "auto" and "act".
        w.WriteString("engine", p != null ? AiChatDiscovery.NormalizeEngine(p.Engine) : "claude");
        w.WriteString("model", p != null ? p.GetActiveModel() : "");
        w.WriteString("effort", p != null ? AiChatDiscovery.NormalizeEffort(p.Effort) : "auto");
        w.WriteString("mode", p != null ? AiChatDiscovery.NormalizeMode(p.Mode) : "act");
        w.WriteEndObject();
    }

    private static void WriteAiModels(Utf8JsonWriter w, IReadOnlyList<AiModelOption> models)
    {
        w.WriteStartArray();
        foreach (var m in models ?? Array.Empty<AiModelOption>())
        {
            w.WriteStartObject();
            w.WriteString("id", m.Id ?? "");
            w.WriteString("label", m.Label ?? "");
            w.WriteString("subtitle", m.Subtitle ?? "");
            w.WriteBoolean("is_default", m.IsDefault);
            w.WriteEndObject();
        }
        w.WriteEndArray();
    }

    private static void WriteAiConnections(Utf8JsonWriter w, IReadOnlyList<AiMcpConnectionInfo> connections)
    {
        w.WriteStartArray();
        foreach (var c in connections ?? Array.Empty<AiMcpConnectionInfo>())
        {
            w.WriteStartObject();
            w.WriteString("id", c.Id ?? "");
            w.WriteString("name", c.Name ?? "");
            w.WriteString("source", c.Source ?? "");
            w.WriteBoolean("built_in", c.BuiltIn);
            w.WriteBoolean("enabled", c.Enabled);
            w.WriteEndObject();
        }
        w.WriteEndArray();
    }

    /// <summary>
    /// Writes threads with nested messages, attachments, blocks and an optional preview. Null
    /// collections become empty arrays, and null strings get fallbacks such as "New Chat",
    /// "assistant", "text" or "".
    /// </summary>
    private static void WriteThreads(Utf8JsonWriter w, IReadOnlyList<AiConversationThread> threads)
    {
        w.WriteStartArray();
        foreach (var t in threads ?? Array.Empty<AiConversationThread>())
        {
            w.WriteStartObject();
            w.WriteString("id", t.Id ?? "");
            w.WriteString("title", t.Title ?? "New Chat");
            w.WriteString("provider", t.Provider ?? "claude");
            w.WriteString("model_id", t.ModelId ?? "");
            w.WriteString("updated_utc", t.UpdatedUtc ?? "");
            w.WriteStartArray("messages");
            foreach (var m in t.Messages ?? new List<AiChatMessage>())
            {
                w.WriteStartObject();
                w.WriteString("id", m.Id ?? "");
                w.WriteString("role", m.Role ?? "assistant");
                w.WriteString("text", m.Text ?? "");
                w.WriteString("mode", m.Mode ?? "act");
                w.WriteString("effort", m.Effort ?? "auto");
                w.WriteString("model_label", m.ModelLabel ?? "");
                w.WriteString("created_utc", m.CreatedUtc ?? "");
                // Prefers a positive DurationMs. Otherwise it converts a positive DurationSec, so
                // 1.25 s becomes 1250 ms, and otherwise writes 0.
                var performanceMs = m.DurationMs > 0 ? m.DurationMs : m.DurationSec > 0 ? (long)Math.Round(m.DurationSec * 1000.0) : 0L;
                w.WriteNumber("duration_ms", performanceMs);
                w.WriteString("usage_summary", m.UsageSummary ?? "");
                w.WriteString("error_message", m.ErrorMessage ?? "");
                w.WriteStartArray("attachments");
                foreach (var a in m.Attachments ?? new List<string>())
                    w.WriteStringValue(a ?? "");
                w.WriteEndArray();
                w.WriteStartArray("blocks");
                foreach (var b in m.Blocks ?? new List<AiChatBlock>())
                {
                    w.WriteStartObject();
                    w.WriteString("kind", b.Kind ?? "text");
                    w.WriteString("title", b.Title ?? "");
                    w.WriteString("tool_name", b.ToolName ?? "");
                    w.WriteString("content", b.Content ?? "");
                    w.WriteString("tool_input", b.ToolInput ?? "");
                    w.WriteString("tool_output", b.ToolOutput ?? "");
                    w.WriteBoolean("finished", b.Finished);
                    w.WriteBoolean("is_error", b.IsError);
                    w.WriteString("started_utc", b.StartedUtc ?? "");
                    w.WriteString("ended_utc", b.EndedUtc ?? "");
                    w.WriteEndObject();
                }

                w.WriteEndArray();
                // A missing preview is written as an explicit null rather than omitted.
                if (m.Preview == null)
                    w.WriteNull("preview");
                else
                {
                    w.WriteStartObject("preview");
                    w.WriteString("id", m.Preview.Id ?? "");
                    w.WriteString("title", m.Preview.Title ?? "");
                    w.WriteString("summary", m.Preview.Summary ?? "");
                    // Byte counts are written as numbers, as they are, with no null fallback.
                    w.WriteNumber("current_free_bytes", m.Preview.CurrentFreeBytes);
                    w.WriteNumber("volume_total_bytes", m.Preview.VolumeTotalBytes);
                    w.WriteStartArray("items");
                    foreach (var it in m.Preview.Items ?? new List<AiOptimizationPreviewItem>())
                    {
                        w.WriteStartObject();
                        w.WriteString("id", it.Id ?? "");
                        w.WriteString("title", it.Title ?? "");
                        w.WriteString("category", it.Category ?? "");
                        w.WriteString("action_kind", it.ActionKind ?? "windows_system");
                        w.WriteStartArray("paths");
                        foreach (var p in it.Paths ?? new List<string>())
                            w.WriteStringValue(p ?? "");
                        w.WriteEndArray();
                        w.WriteString("destination", it.Destination ?? "");
                        w.WriteString("preserve_from", it.PreserveFrom ?? "");
                        w.WriteNumber("reclaimable_bytes", it.ReclaimableBytes);
                        w.WriteString("safety_note", it.SafetyNote ?? "");
                        w.WriteString("command_hint", it.CommandHint ?? "");
                        w.WriteBoolean("recommended", it.Recommended);
                        w.WriteEndObject();
                    }

                    w.WriteEndArray();
                    w.WriteEndObject();
                }

                w.WriteEndObject();
            }

            w.WriteEndArray();
            w.WriteEndObject();
        }

        w.WriteEndArray();
    }

    /// <summary>
    /// Order matters: _platform comes first because every component takes it, and _moveEngine must
    /// exist before BackupManager receives it. LoopbackTestAuth.Tokens is set before any loopback
    /// client can be built in HandleStudioHook.
    /// </summary>
    public void Start(HostServiceContext context)
    {
        _context = context;
        _platform = new WindowsStudioPlatform(context.Identity, context.Log);
        _moveEngine = new MoveEngine(
            _platform,
            context.Engine.VaultApi,
            context.Engine.StudioApi,
            context.Engine.StoragePolicy,
            context.Engine.BandwidthPacer);
        _advisor = new StorageAdvisorEngine(_platform);
        _backups = new BackupManager(_platform, _moveEngine);
        _duplicates = new DuplicateCoordinator(context.Engine.StudioApi);
        _conversations = new AiConversationStore(_platform);
        LoopbackTestAuth.Tokens = context.Engine.Tokens;
        // The AI chat and the sub-services start before the telemetry handler, the bridge and the
        // hooks are wired.
        StartAiChat();
        StartParityServices();
        StartMediaServices();
        StartBrainV2Services();
        StartAccountSettingsServices();
        StartWorkspaceServices();
        // Each telemetry update is stored in _liveTransfer, which NotifyFlyoutTransferState and
        // BuildNodeRegistration read. It is then persisted, sent to the flyout and pushed as a
        // patch. Once the job is complete, the activity lists are added to the same patch so
        // history refreshes.
        _moveEngine.TelemetryChanged += t =>
        {
            _liveTransfer = t;
            PersistLocalMigrationTelemetry(t, false);
            NotifyFlyoutTransferState();
            PushStudioPatch(w =>
            {
                w.WritePropertyName("transferLive");
                WriteTransferLive(w, t);
                if (t != null && t.IsComplete)
                    WriteActivityLists(w);
            });
        };

        // Tool calls from the bridge are routed to HandleMcpToolAsync. If startup throws, only the
        // exception type is logged and Start continues.
        _mcpServer = new StudioLocalBridgeServer(HandleMcpToolAsync);
        try
        {
            _mcpServer.Start();
        }
        catch (Exception ex)
        {
            context.Log.Warn("studio: local mcp bridge skipped (" + ex.GetType().Name + ")");
        }

        // Agent workspace sync runs off the calling thread and passes the bridge's Endpoint and
        // BridgeKey. This runs even when _mcpServer.Start threw above.
        _ = Task.Run(() =>
        {
            _platform.SyncAgentWorkspace(AgentWorkspaceLogic.BuildBundledFiles(), _mcpServer.Endpoint, _mcpServer.BridgeKey);
            NotifyFlyoutTransferState();
        });

        // Only under a test identity is the window registered with AppHost.ControlOnlyWindows,
        // through a lambda so it reads the current _window.
        if (context.Identity.IsTest)
            AppHost.ControlOnlyWindows.Add(() => _window);

        // Each hook wraps its work in RunOnUi, so callers on any thread reach window code on the
        // UI thread.
        AppHost.StudioOpenHook = arg => context.RunOnUi(() => HandleStudioHook(arg));
        AppHost.StudioStageMoveHook = paths => context.RunOnUi(() => StageExternalMovePaths(paths));
        AppHost.StudioReviewStagedHook = () => context.RunOnUi(ReviewStagedFromFlyout);
        AppHost.StudioStopTransferHook = () => context.RunOnUi(StopTransferFromFlyout);
        AppHost.StudioResumeTransferHook = () => context.RunOnUi(ResumeUnfinishedFromFlyout);

        // Engine state snapshots are also marshalled to the UI thread before touching the window.
        context.Engine.StateChanged += snap => context.RunOnUi(() => OnEngineStateChanged(snap));

        var args = Environment.GetCommandLineArgs();
        // The window opens at startup unless this is a test identity or "--background" was passed.
        if (!context.Identity.IsTest && !Switches.Has(args, "--background"))
            context.RunOnUi(() => OpenOrFocusStudio(null));

        // The background loops observe _stop, which Stop cancels.
        _ = Task.Run(() => BackgroundLoopsAsync(_stop.Token));
    }

    /// <summary>
    /// Hooks are cleared first so no new shell or flyout requests arrive during teardown. Then
    /// _stop is cancelled, the sub-services stop, AI work and the current move are cancelled, and
    /// the bridge is disposed.
    /// </summary>
    public void Stop()
    {
        AppHost.StudioOpenHook = null;
        AppHost.StudioStageMoveHook = null;
        AppHost.StudioReviewStagedHook = null;
        AppHost.StudioStopTransferHook = null;
        AppHost.StudioResumeTransferHook = null;
        _stop.Cancel();
        StopWorkspaceServices();
        StopMediaServices();
        StopBrainV2Services();
        StopParityServices();
        _aiCts?.Cancel();
        _moveEngine.CancelCurrentJob();
        _mcpServer?.Dispose();
        if (_window != null && !_window.IsDisposed)
        {
            // The flag is set before Close. Close errors are swallowed so shutdown always
            // finishes.
            _window.AllowCloseDispose = true;
            try { _window.Close(); } catch (Exception) { }
        }
    }

    private void HandleStudioHook(string arg)
    {
        // Universal-intake native drops (dataObject path bypasses WebView2).
        var t = (arg ?? "").Trim();
        if (t.StartsWith("drop:", StringComparison.Ordinal))
        {
            // Substring(5) strips "drop:". Empty entries are removed and paths are not trimmed, so
            // "drop:C:\a||C:\b" yields two paths.
            var dpaths = t.Substring(5).Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
            StageExternalMovePaths(dpaths);
            return;
        }

        // CDP over WebView2 cannot read src=blob:data: URLs from the page
        // (SecurityError), so dev verification asks for the native
        // CoreWebView2.CapturePreview instead — test-only, never on a user's
        // system.
        const string webShot = "webshot ";
        if (t.StartsWith(webShot, StringComparison.Ordinal))
        {
            // Ignored silently outside test identities or when no live window exists. The capture
            // is started and not awaited.
            if (!_context.Identity.IsTest || _window == null || _window.IsDisposed) return;
            var shotPath = t.Substring(webShot.Length).Trim();
            _window.CaptureWebViewPngAsync(shotPath);
            return;
        }

        // Test-only harness for the duplex engine end to end: "move <src>|<dest>"
        // stages + runs a real move on the dev vault, concurrently with drives.
        const string movePrefix = "move ";
        if (t.StartsWith(movePrefix, StringComparison.Ordinal))
        {
            if (!_context.Identity.IsTest) return;
            // Only the first two parts are used. With fewer than two, the command does nothing but
            // still returns.
            var parts = t.Substring(movePrefix.Length).Split('|');
            if (parts.Length >= 2)
            {
                var src = parts[0].Trim();
                var dest = parts[1].Trim();
                _ = Task.Run(async () =>
                {
                    var mover = _moveEngine;
                    // For an http loopback ApiBase, a separate MoveEngine is built around a
                    // loopback-authenticated VaultApiClient, which serves as both of its APIs,
                    // instead of the shared _moveEngine.
                    if (_context.Identity.ApiBase.StartsWith("http://127.0.0.1:", StringComparison.Ordinal))
                    {
                        var loopbackApi = new VaultApiClient(
                            _context.Identity.ApiBase,
                            new LoopbackTestAuth());
                        mover = new MoveEngine(_platform, loopbackApi, loopbackApi, _context.Engine.StoragePolicy, _context.Engine.BandwidthPacer);
                    }
                    var staged = mover.Stage(new[] { src }, dest, null, false, true, true, true, true, null);
                    // Runs under the service's _stop token, so Stop cancels it, and then pushes
                    // the full state once the move ends.
                    await mover.ExecuteAsync(staged, null, _stop.Token).ConfigureAwait(false);
                    PushFullStudioState();
                });
            }
            return;
        }

        // Any other text is treated as a section name to open, and an empty argument opens Studio
        // with no section.
        OpenOrFocusStudio(string.IsNullOrEmpty(t) ? null : t);
    }

    /// <summary>
    /// Shell transfers (tray/drive/menu): open or focus Studio and stage the
    /// paths through the normal drop handling.
    /// </summary>
    internal async void StageExternalMovePaths(IReadOnlyList<string> rawPaths)
    {
        // Empty input returns before the window is opened.
        if (rawPaths == null || rawPaths.Count == 0)
            return;
        // Because this is async void, exceptions are caught here and logged by type. The true flag
        // is passed as HandleUniversalDrop's append argument.
        try
        {
            await OpenOrFocusStudioAsync(null);
            HandleUniversalDrop(rawPaths, true);
        }
        catch (Exception ex)
        {
            _context.Log.Warn("studio: could not stage external move paths (" + ex.GetType().Name + ")");
        }
    }

    /// <summary>
    /// Priority: a staged AI request opens the stage modal; otherwise open staged paths are staged
    /// again; otherwise the "ask" section opens. Each lock is taken separately and only long enough
    /// to copy.
    /// </summary>
    private async void ReviewStagedFromFlyout()
    {
        StagedTransferRequest? aiStaged;
        lock (_aiLock)
            aiStaged = _lastStaged;
        List<string> paths;
        lock (_parityLock)
            paths = _openStagedPaths != null ? _openStagedPaths.ToList() : new List<string>();
        if (aiStaged != null)
        {
            try
            {
                await OpenOrFocusStudioAsync(null);
                // _pendingStageModal is set under _parityLock before the patch that sets
                // open_stage, and WriteParityState adds the parity fields to that same patch.
                lock (_parityLock)
                    _pendingStageModal = aiStaged;
                PushStudioPatch(w =>
                {
                    w.WriteBoolean("open_stage", true);
                    w.WritePropertyName("staged");
                    WriteStaged(w, aiStaged);
                    WriteParityState(w);
                });
            }
            catch (Exception ex)
            {
                _context.Log.Warn("studio: could not open staged review (" + ex.GetType().Name + ")");
            }

            return;
        }

        if (paths.Count > 0)
        {
            // Re-staging the copied path list goes through the same window-open and universal-drop
            // path as shell transfers.
            StageExternalMovePaths(paths);
            return;
        }

        OpenOrFocusStudio("ask");
    }

    private void StopTransferFromFlyout()
    {
        // Cancels whatever job the shared engine is running, then refreshes the flyout at once.
        _moveEngine.CancelCurrentJob();
        NotifyFlyoutTransferState();
    }

    private void ResumeUnfinishedFromFlyout()
    {
        // Only the first unfinished job is resumed. The activity section opens even when there is
        // nothing to resume.
        var row = _moveEngine.LoadUnfinished().FirstOrDefault();
        if (row != null && !string.IsNullOrEmpty(row.Id))
            ResumeUnfinished(row.Id);
        OpenOrFocusStudio("activity");
        NotifyFlyoutTransferState();
    }

    private void NotifyFlyoutTransferState()
    {
        // Does nothing until the context has a PublishStudioTransfers callback and the move engine
        // exists. The background sync task in Start may call this early.
        if (_context is not { PublishStudioTransfers: { } publish } || _moveEngine == null)
            return;
        StagedTransferRequest? ai;
        List<string> open;
        bool stageModal;
        lock (_aiLock)
            ai = _lastStaged;
        // The AI and parity values are read under separate locks, and _liveTransfer is read
        // without a lock.
        lock (_parityLock)
        {
            stageModal = _stageModalOpen;
            open = _openStagedPaths != null ? _openStagedPaths.ToList() : new List<string>();
        }
        var live = _liveTransfer;
        var unfinished = _moveEngine.LoadUnfinished();
        // LaunchCommandParser reduces the staged, live and unfinished data to the three values the
        // flyout publish callback takes.
        LaunchCommandParser.BuildFlyoutTransferTelemetry(ai, stageModal, open, live, unfinished, out var stagedCount, out var liveInfo, out var unfinishedInfo);
        publish(stagedCount, liveInfo, unfinishedInfo);
    }

    /// <summary>
    /// Fire-and-forget wrapper for callers that cannot await. OpenOrFocusStudioAsync catches its
    /// own exceptions.
    /// </summary>
    private async void OpenOrFocusStudio(string? section)
    {
        await OpenOrFocusStudioAsync(section);
    }

    private async Task OpenOrFocusStudioAsync(string? section)
    {
        try
        {
            // The window is created on first use or after disposal. Its command and drop callbacks
            // marshal back through RunOnUi.
            if (_window == null || _window.IsDisposed)
            {
                // Uses the primary screen's working area, or 1440x900 at the origin when there is
                // no primary screen, with a scale of 1.0.
                var area = Screen.PrimaryScreen != null ? Screen.PrimaryScreen.WorkingArea : new System.Drawing.Rectangle(0, 0, 1440, 900);
                var beacon = new SolviDor.Core.State.PixelRect(area.Left, area.Top, area.Width, area.Height);
                _window = new StudioWindow(_context.Services, beacon, 1.0,
                    (cmd, payload) => _context.RunOnUi(() => DispatchStudioCommand(cmd, payload)),
                    (dropped, append) => _context.RunOnUi(() => HandleUniversalDrop(dropped, append)));
                // Ready pushes the full state and starts vault loading plus a quiet refresh of
                // nodes and duplicates without awaiting them.
                _window.Ready += () =>
                {
                    PushFullStudioState();
                    _ = EnsureVaultLoadedAsync(false);
                    _ = RefreshNodesAndDuplicatesQuietAsync();
                };
            }

            // The window must be ready before anything is posted. A minimized window is restored
            // before Show, Activate and ForceForeground bring it forward.
            await _window.EnsureStudioReadyAsync();
            if (_window.WindowState == FormWindowState.Minimized)
                _window.WindowState = FormWindowState.Normal;
            _window.Show();
            _window.Activate();
            Shell32.ForceForeground(_window.Handle);
            // Every open or focus posts the engine snapshot and full Studio state, so a reused
            // window is brought up to date. A section is posted only when one is given.
            _window.Post("state", Envelope.State(_context.Engine.Snapshot()));
            PushFullStudioState();
            if (!string.IsNullOrEmpty(section))
                _window.Post("studio_section", BuildSimpleEnvelope("studio_section", "section", section));
            _ = EnsureVaultLoadedAsync(false);
        }
        catch (Exception ex)
        {
            _context.Log.Warn("studio: could not open window (" + ex.GetType().Name + ")");
        }
    }

    private void OnEngineStateChanged(SolviDor.Core.State.StateSnapshot snapshot)
    {
        if (_window != null && !_window.IsDisposed)
            _window.Post("state", Envelope.State(snapshot));
        // Vault loading starts when a snapshot with State "connected" arrives while the vault is
        // not yet loaded.
        if (!_vaultLoaded && snapshot != null && snapshot.State == "connected")
            _ = EnsureVaultLoadedAsync(false);
        // Account settings receive every snapshot, even when no window exists.
        OnEngineStateChangedAccountSettings(snapshot);
    }

    /// <summary>
    /// Builds the registration from the system drive, or the first drive when none is marked as
    /// system. With no drives, free and total bytes are 0.
    /// </summary>
    private DesktopNodeRegistration BuildNodeRegistration()
    {
        var drives = _platform.GetDrives();
        var sys = drives.FirstOrDefault(d => d.IsSystemDrive) ?? drives.FirstOrDefault();
        var displayName = GetCanonicalDeviceDisplayName();
        var liveMigration = _liveTransfer;
        // Migration telemetry is attached only while a transfer is running and not complete.
        // Otherwise ActiveTransferJson is null.
        var registrationTelemetry = liveMigration != null && liveMigration.IsRunning && !liveMigration.IsComplete
            ? WorkspaceParityLogic.SerializeMacCompatibleMigrationTelemetry(
                liveMigration,
                displayName,
                _platform.MachineId,
                sys?.FreeBytes ?? 0,
                DateTime.UtcNow)
            : null;
        return new DesktopNodeRegistration
        {
            MachineId = _platform.MachineId,
            Name = displayName,
            Hostname = _platform.MachineName,
            Os = "windows",
            Arch = RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant(),
            MountStatus = "mounted",
            FreeBytes = sys?.FreeBytes ?? 0,
            TotalBytes = sys?.TotalBytes ?? 0,
            AppVersion = "3.8.0",
            ActiveTransferJson = registrationTelemetry,
        };
    }
}
