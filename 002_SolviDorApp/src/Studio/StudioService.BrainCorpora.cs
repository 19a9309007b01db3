/*
 * Handles the Knowledge Brain side of Studio: the Ask Brain scope, grounding Ask prompts with
 * vault sources, reindexing, applying suggested folder rules, picking vault folders and files,
 * opening vault sources, and loading and creating corpora. Shared fields are guarded by two locks,
 * _brainLock for notice, error and loading state and _brainV2Lock for scope, corpora and busy
 * flags; no lock is held across an await. The request methods share one shape: set busy flags and
 * clear messages under a lock, push a patch, await a Studio API call, record a notice or error,
 * then clear the flags in finally and push again. Pickers set a one-shot value, push it, then
 * blank it.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using SolviDor.App.Host;
using SolviDor.Core.Studio;

namespace SolviDor.App.Studio;

internal sealed partial class StudioService : IHostService
{
    /// <summary>
    /// Merges a partial update, so a payload can change the scope or the web fallback alone; a
    /// blank or missing scope keeps the stored scope, and a web_fallback that is not a JSON boolean
    /// keeps the stored flag.
    /// </summary>
    private void UpdateAskBrainScope(JsonElement payload)
    {
        // Coalescing to "" before Trim means a missing, null or whitespace-only scope all fail the
        // emptiness check below.
        string? nextScope = (GetStr(payload, "scope") ?? "").Trim();
        bool? nextWebFallback = null;
        // The ValueKind check comes first because JsonElement.TryGetProperty throws on elements
        // that are not objects.
        if (payload.ValueKind == JsonValueKind.Object &&
            payload.TryGetProperty("web_fallback", out var webEl))
        {
            if (webEl.ValueKind == JsonValueKind.True)
            {
                nextWebFallback = true;
            }
            else if (webEl.ValueKind == JsonValueKind.False)
            {
                nextWebFallback = false;
            }
        }

        // Both fields are written under the lock that GroundAskPromptWithBrainScopeAsync reads
        // them under, so a reader never sees one updated without the other.
        lock (_brainV2Lock)
        {
            if (!string.IsNullOrEmpty(nextScope))
            {
                _askBrainScope = nextScope;
            }

            if (nextWebFallback.HasValue)
            {
                _askBrainWebFallback = nextWebFallback.Value;
            }
        }

        // The patch is pushed even when neither value changed.
        PushBrainV2Patch();
    }

    /// <summary>
    /// When Ask Brain has a selected corpus scope, pull hybrid sources from that corpus and prepend
    /// them to the web/LLM prompt. Other scopes pull their sources from /v1/query.
    /// </summary>
    private async Task<string> GroundAskPromptWithBrainScopeAsync(
        string wirePrompt,
        string? mode,
        string? brainScopeOverride,
        bool? webFallbackOverride,
        CancellationToken ct)
    {
        // An empty or whitespace prompt is returned unchanged with no request and no header.
        if (string.IsNullOrWhiteSpace(wirePrompt))
        {
            return wirePrompt;
        }

        string scope;
        bool webFallback;
        List<BrainCorpus> corpora;
        // Takes a snapshot of scope, fallback and a copy of the corpus list, so the awaited
        // requests below work on stable values. A non-blank override wins, else the stored scope,
        // else "auto"; the fallback override wins over the stored flag.
        lock (_brainV2Lock)
        {
            scope = string.IsNullOrWhiteSpace(brainScopeOverride)
                ? (_askBrainScope ?? "auto")
                : brainScopeOverride.Trim();
            webFallback = webFallbackOverride ?? _askBrainWebFallback;
            corpora = _corporaList.ToList();
        }

        // Scope "off", in any case, skips grounding entirely and returns the prompt without a
        // header.
        if (string.Equals(scope, "off", StringComparison.OrdinalIgnoreCase))
        {
            return wirePrompt;
        }

        string cleanQuestion = wirePrompt.Trim();
        List<BrainHybridSource> sources = new();
        string scopeLabel = scope;

        try
        {
            // Scope is matched to a corpus Id ignoring case; on a match the header shows the
            // corpus Name instead of the raw id.
            var matchingCorpus = corpora.FirstOrDefault(c =>
                string.Equals(c.Id, scope, StringComparison.OrdinalIgnoreCase));
            if (matchingCorpus != null)
            {
                scopeLabel = matchingCorpus.Name;
                // Corpus queries ask for at most 8 sources, not deep, with embeddings, against
                // that corpus's own endpoint.
                string queryBody = BuildJsonBody(w =>
                {
                    w.WriteString("query", cleanQuestion);
                    w.WriteNumber("max_sources", 8);
                    w.WriteBoolean("deep", false);
                    w.WriteString("mode", "research");
                    w.WriteBoolean("use_embeddings", true);
                });
                var queryResult = await _context.Engine.StudioApi.SendStudioJsonAsync(
                        "POST",
                        "v1/brain/corpora/" + Uri.EscapeDataString(matchingCorpus.Id) + "/query",
                        queryBody,
                        ct)
                    .ConfigureAwait(false);
                // A failed or blank response leaves sources empty; the header and instruction
                // lines are still written below.
                if (queryResult.IsOk && !string.IsNullOrWhiteSpace(queryResult.Value))
                {
                    sources = BrainCorpusLogic.ParseHybridSources(queryResult.Value!, matchingCorpus.Id);
                }
            }
            else
            {
                string queryBody = BuildJsonBody(w =>
                {
                    w.WriteString("query", cleanQuestion);
                    w.WriteString("mode", "research");
                    w.WriteNumber("max_sources", 8);
                    // "auto" and "all" send no filter. Any other scope is lowercased and sent as
                    // bucket when it is a canonical bucket id, else as preset; for example
                    // "Finance" becomes bucket "finance" only if CanonicalBucketIds holds
                    // "finance".
                    if (!string.Equals(scope, "auto", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(scope, "all", StringComparison.OrdinalIgnoreCase))
                    {
                        if (BrainCorpusLogic.CanonicalBucketIds.Contains(scope.ToLowerInvariant()))
                        {
                            w.WriteString("bucket", scope.ToLowerInvariant());
                        }
                        else
                        {
                            w.WriteString("preset", scope.ToLowerInvariant());
                        }
                    }
                });
                var queryResult = await _context.Engine.StudioApi.SendStudioJsonAsync("POST", "v1/query", queryBody, ct)
                    .ConfigureAwait(false);
                if (queryResult.IsOk && !string.IsNullOrWhiteSpace(queryResult.Value))
                {
                    sources = BrainCorpusLogic.ParseHybridSources(queryResult.Value!, null);
                }
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            // Grounding is best-effort; proceed without prefetched sources.
        }

        // The result is a header line, numbered sources, one instruction line, a blank line, then
        // the original prompt. For a corpus named "Notes" with fallback on, the header reads
        // "[KNOWLEDGE BRAIN SCOPE: Notes | VAULT -> WEB]".
        var builder = new StringBuilder();
        builder.AppendLine($"[KNOWLEDGE BRAIN SCOPE: {scopeLabel} | {(webFallback ? "VAULT -> WEB" : "VAULT ONLY")}]");
        if (sources.Count > 0)
        {
            builder.AppendLine($"Pre-fetched vault sources ({sources.Count}):");
            int counter = 0;
            // Take(8) caps the list even if the parser returns more, while the count line above
            // still shows the full count; numbering from 1 matches the [1], [2] citations the
            // instruction asks for.
            foreach (var source in sources.Take(8))
            {
                counter++;
                string loc = source.LocationSummary;
                // The path stands alone when there is no location summary, else it is joined to
                // the summary with " · ".
                string rel = string.IsNullOrWhiteSpace(loc) ? source.Path : source.Path + " · " + loc;
                builder.AppendLine($"[{counter}] {source.DisplayTitle} ({rel})");
                string excerpt = source.BestExcerpt;
                if (!string.IsNullOrWhiteSpace(excerpt))
                {
                    // Long excerpts keep their first 450 characters plus "...", so a 500-character
                    // excerpt becomes 453 characters.
                    builder.AppendLine(excerpt.Length > 450 ? excerpt[..450] + "..." : excerpt);
                }
            }
            builder.AppendLine();
        }

        if (webFallback)
        {
            builder.AppendLine("Answer from the SolviDor vault sources first with inline [1], [2] citations; use web search only when external facts beyond the vault are genuinely needed.");
        }
        else
        {
            builder.AppendLine("Vault-only mode: answer strictly from the SolviDor vault sources with inline [1], [2] citations. Do not search the web; clearly note if something is missing from the vault.");
        }

        builder.AppendLine();
        // The untrimmed prompt is appended, while the trimmed cleanQuestion was what went to the
        // query.
        builder.Append(wirePrompt);
        return builder.ToString();
    }

    private async Task TriggerBrainReindexAsync(JsonElement payload)
    {
        // Steps defaults to 6; a positive integer from the payload is capped at 25, so 40 becomes
        // 25, while zero, negative, non-integer or missing values keep 6.
        int steps = 6;
        if (payload.ValueKind == JsonValueKind.Object
            && payload.TryGetProperty("steps", out var stepsEl)
            && stepsEl.ValueKind == JsonValueKind.Number
            && stepsEl.TryGetInt32(out int ps)
            && ps > 0)
        {
            steps = Math.Min(25, ps);
        }

        bool reset = GetBool(payload, "reset", false);

        // Checking and setting _brainReindexing under one lock makes this single-flight: a second
        // call while one runs returns at once without sending a request or changing notices.
        lock (_brainV2Lock)
        {
            if (_brainReindexing)
            {
                return;
            }

            _brainReindexing = true;
        }

        lock (_brainLock)
        {
            _brainError = "";
            _brainNotice = "Reindexing Knowledge Brain...";
        }

        // The progress notice is pushed before the request so the UI shows it during the wait.
        PushBrainAndV2Patch();

        try
        {
            string body = BuildJsonBody(w =>
            {
                w.WriteNumber("steps", steps);
                w.WriteBoolean("reset", reset);
            });
            // The service-wide _stop token is used, so only stopping the service cancels this
            // request.
            var result = await _context.Engine.StudioApi
                .SendStudioJsonAsync("POST", "v1/search/reindex", body, _stop.Token)
                .ConfigureAwait(false);
            if (result.IsOk && !string.IsNullOrWhiteSpace(result.Value))
            {
                string message = FormatReindexMessage(result.Value!);
                lock (_brainLock)
                {
                    _brainNotice = message;
                    _brainError = "";
                }

                // Overview and corpora are refreshed only after a successful reindex, overview
                // first.
                await FetchBrainOverviewAsync().ConfigureAwait(false);
                await LoadBrainCorporaAsync(includeStarters: false).ConfigureAwait(false);
            }
            else
            {
                lock (_brainLock)
                {
                    _brainError = DescribeBrainOutcome(result.Outcome);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            lock (_brainLock)
            {
                _brainError = "SolviDor could not reindex Knowledge Brain.";
            }
        }
        finally
        {
            // Clearing the flag in finally lets a later reindex run even after a failure or
            // cancellation.
            lock (_brainV2Lock)
            {
                _brainReindexing = false;
            }

            PushBrainAndV2Patch();
        }
    }

    /// <summary>
    /// Chooses one of three messages; missing or non-integer counts read as 0, and a "running"
    /// backfill state wins over pending rich documents. For backfill_state "running", indexed_files
    /// 1200, indexed_passages 5000 and remaining_folders 3 it gives "Indexing in progress: 1,200
    /// files (5,000 passages), 3 folder(s) left." N0 uses the current culture's group separator.
    /// </summary>
    private static string FormatReindexMessage(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            int indexed = root.TryGetProperty("indexed_files", out var f) && f.TryGetInt32(out int fv) ? fv : 0;
            int passages = root.TryGetProperty("indexed_passages", out var p) && p.TryGetInt32(out int pv) ? pv : 0;
            string state = GetStr(root, "backfill_state") ?? "";
            int remaining = root.TryGetProperty("remaining_folders", out var r) && r.TryGetInt32(out int rv) ? rv : 0;
            int richPending = root.TryGetProperty("rich_docs_pending", out var rd) && rd.TryGetInt32(out int rdv) ? rdv : 0;
            if (string.Equals(state, "running", StringComparison.OrdinalIgnoreCase))
            {
                return $"Indexing in progress: {indexed:N0} files ({passages:N0} passages), {remaining:N0} folder(s) left.";
            }

            if (richPending > 0)
            {
                return $"Indexed {indexed:N0} files ({passages:N0} passages). {richPending:N0} PDF/Office docs queued.";
            }

            return $"Knowledge Brain indexed {indexed:N0} files ({passages:N0} passages).";
        }
        catch (JsonException)
        {
            return "Knowledge Brain reindex triggered.";
        }
    }

    /// <summary>Persist exactly the rules the user checked in the LLM preview.</summary>
    private async Task ApplyBrainSuggestionsAsync(JsonElement payload)
    {
        bool usedLlm;
        // A missing, non-array or empty suggestions list sets an error and returns before any busy
        // flag is set or request sent.
        if (payload.ValueKind != JsonValueKind.Object ||
            !payload.TryGetProperty("suggestions", out var sugArr) ||
            sugArr.ValueKind != JsonValueKind.Array ||
            sugArr.GetArrayLength() == 0)
        {
            lock (_brainLock)
            {
                _brainError = "Select at least one suggested rule to apply.";
            }

            PushBrainAndV2Patch();
            return;
        }

        // The count is taken up front for the success notice; it counts what was sent, not what
        // the server reports applying.
        int count = sugArr.GetArrayLength();
        lock (_brainV2Lock)
        {
            _brainClassifying = true;
            // A null last-classify flag compares unequal to true, so it is sent as used_llm false.
            usedLlm = _brainLastClassifyUsedLLM == true;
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
            string body = BuildJsonBody(w =>
            {
                w.WriteBoolean("apply", true);
                w.WriteBoolean("used_llm", usedLlm);
                w.WritePropertyName("suggestions");
                // The checked suggestions are copied into the request body as they arrived, with
                // no filtering.
                sugArr.WriteTo(w);
            });
            var result = await _context.Engine.StudioApi
                .SendStudioJsonAsync("POST", "v1/brain/classify", body, _stop.Token)
                .ConfigureAwait(false);
            // On success the overview is refreshed before the stored classify preview is cleared
            // and the notice is set. A failed result leaves the preview in place.
            if (result.IsOk)
            {
                await FetchBrainOverviewAsync().ConfigureAwait(false);
                lock (_brainLock)
                {
                    _brainClassifyJson = null;
                    _brainNotice = $"Applied {count} folder rule(s) in place.";
                }
            }
            else
            {
                lock (_brainLock)
                {
                    _brainError = DescribeBrainOutcome(result.Outcome);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Both flags are cleared in finally, each under the lock that guards it, so the UI
            // leaves its busy state whatever happened.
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

    /// <summary>
    /// Candidate roots in order: sync root's "My Drive", sync root, home SolviDor "My Drive", home
    /// SolviDor. The deeper "My Drive" path comes first, so callers that take the first match
    /// prefer it. Duplicates are dropped ignoring case, keeping the first.
    /// </summary>
    private List<string> GetVaultMountRoots()
    {
        var roots = new List<string>();
        string syncRoot = _platform?.SyncRootPath ?? "";
        if (!string.IsNullOrWhiteSpace(syncRoot))
        {
            roots.Add(Path.Combine(syncRoot, "My Drive"));
            roots.Add(syncRoot);
        }

        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrWhiteSpace(home))
        {
            roots.Add(Path.Combine(home, "SolviDor", "My Drive"));
            roots.Add(Path.Combine(home, "SolviDor"));
        }

        return roots.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Returns the first candidate root that exists on disk; if none does, it falls back to the
    /// sync root path, which may itself be missing or "".
    /// </summary>
    private string GetPreferredVaultRootDirectory()
    {
        foreach (string root in GetVaultMountRoots())
        {
            if (Directory.Exists(root))
            {
                return root;
            }
        }

        return _platform?.SyncRootPath ?? "";
    }

    private void PickVaultFolderForBrain(string target)
    {
        // Test identities skip the modal dialog entirely.
        if (_context.Identity.IsTest)
        {
            return;
        }

        string initial = GetPreferredVaultRootDirectory();
        // The initial directory is used only when it exists, otherwise it is left blank.
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Choose a folder inside SolviDor",
            UseDescriptionForTitle = true,
            InitialDirectory = Directory.Exists(initial) ? initial : ""
        };
        if (dialog.ShowDialog(_window) != System.Windows.Forms.DialogResult.OK ||
            string.IsNullOrWhiteSpace(dialog.SelectedPath))
        {
            return;
        }

        var roots = GetVaultMountRoots();
        // Null means the folder lies outside every root and empty means it is a root itself; these
        // get different messages below.
        string? relative = BrainCorpusLogic.RelativeVaultPathFromLocal(dialog.SelectedPath, roots);
        if (relative == null)
        {
            lock (_brainLock)
            {
                _brainError = "Choose a folder inside your SolviDor folder.";
            }

            lock (_brainV2Lock)
            {
                _corporaError = "Choose a folder inside your SolviDor folder.";
            }

            PushBrainAndV2Patch();
            return;
        }

        if (string.IsNullOrEmpty(relative))
        {
            lock (_brainLock)
            {
                _brainError = "Select a subfolder inside My Drive, not the root folder itself.";
            }

            lock (_brainV2Lock)
            {
                _corporaError = "Select a subfolder inside My Drive, not the root folder itself.";
            }

            PushBrainAndV2Patch();
            return;
        }

        lock (_brainLock)
        {
            _brainError = "";
        }

        lock (_brainV2Lock)
        {
            _corporaError = "";
            _brainPickedFolder = relative;
            // A null target is recorded as "rule".
            _brainPickedFolderTarget = target ?? "rule";
        }

        // The picked folder is one-shot: it is set, pushed, then blanked so later patches do not
        // carry it again.
        PushBrainAndV2Patch();
        lock (_brainV2Lock)
        {
            _brainPickedFolder = "";
            _brainPickedFolderTarget = "";
        }
    }

    private void PickVaultFileForBrain(string target)
    {
        if (_context.Identity.IsTest)
        {
            return;
        }

        string initial = GetPreferredVaultRootDirectory();
        // The dialog title follows the target: "transcript", "media", or a generic file prompt.
        string title = target == "transcript"
            ? "Choose a transcript file (.vtt, .srt, .md) inside SolviDor"
            : target == "media"
                ? "Choose an audio or video file inside SolviDor"
                : "Choose a file inside SolviDor";
        using var dialog = new System.Windows.Forms.OpenFileDialog
        {
            Title = title,
            Multiselect = false,
            InitialDirectory = Directory.Exists(initial) ? initial : ""
        };
        if (dialog.ShowDialog(_window) != System.Windows.Forms.DialogResult.OK ||
            string.IsNullOrWhiteSpace(dialog.FileName))
        {
            return;
        }

        var roots = GetVaultMountRoots();
        string? relative = BrainCorpusLogic.RelativeVaultPathFromLocal(dialog.FileName, roots);
        // Unlike the folder picker, outside-root and root itself share one message, and only the
        // corpora error is set, not the brain error.
        if (relative == null || string.IsNullOrEmpty(relative))
        {
            lock (_brainV2Lock)
            {
                _corporaError = "Choose a file inside your SolviDor folder.";
            }

            PushBrainV2Patch();
            return;
        }

        lock (_brainV2Lock)
        {
            _corporaError = "";
            _brainPickedFilePath = relative;
            // A null target is recorded as "media"; the path is pushed once and then blanked, as
            // with folders.
            _brainPickedFileTarget = target ?? "media";
        }

        PushBrainV2Patch();
        lock (_brainV2Lock)
        {
            _brainPickedFilePath = "";
            _brainPickedFileTarget = "";
        }
    }

    private void OpenVaultSourceInDefaultApp(string vaultPath)
    {
        if (_context.Identity.IsTest || string.IsNullOrWhiteSpace(vaultPath))
        {
            return;
        }

        // Normalization can reduce the path to empty, in which case nothing is opened or revealed.
        string rel = BrainCorpusLogic.NormalizeVaultRelativePath(vaultPath);
        if (string.IsNullOrEmpty(rel))
        {
            return;
        }

        // Forward slashes become the platform separator before the path is joined to each root.
        string segment = rel.Replace('/', Path.DirectorySeparatorChar);
        // Roots are tried in order; the first existing file or folder is opened through the shell,
        // and a start failure moves on to the next root.
        foreach (string root in GetVaultMountRoots())
        {
            string local = Path.Combine(root, segment);
            if (File.Exists(local) || Directory.Exists(local))
            {
                try
                {
                    var psi = new ProcessStartInfo(local) { UseShellExecute = true };
                    using var _ = Process.Start(psi);
                    return;
                }
                catch (Exception)
                {
                    // best-effort
                }
            }
        }

        // When no root yields an opened item, the relative path is handed to RevealInExplorer.
        RevealInExplorer(rel);
    }

    /// <summary>
    /// Wraps the single-argument overload with the corpora loading flag. Media links load only
    /// after corpora and only when includeMedia is set; exceptions propagate, but finally still
    /// clears the flag and pushes.
    /// </summary>
    private async Task LoadBrainCorporaAsync(bool includeStarters, bool includeMedia)
    {
        lock (_brainV2Lock)
        {
            _corporaLoading = true;
            _corporaError = "";
        }

        PushBrainV2Patch();

        try
        {
            await LoadBrainCorporaAsync(includeStarters).ConfigureAwait(false);
            if (includeMedia)
            {
                await LoadBrainMediaLinksInternalAsync(null).ConfigureAwait(false);
            }
        }
        finally
        {
            lock (_brainV2Lock)
            {
                _corporaLoading = false;
            }

            PushBrainV2Patch();
        }
    }

    /// <summary>
    /// Takes no lock itself while it rewrites shared fields. Selected ids that are no longer in the
    /// list are dropped, comparing case-sensitively. If none remain, the first corpus is selected,
    /// and web fallback follows its default unless the user overrode it. An empty list leaves the
    /// selection empty.
    /// </summary>
    private void SyncDefaultBrainCorporaLocked()
    {
        var validIds = new HashSet<string>(_corporaList.Select(c => c.Id), StringComparer.Ordinal);
        _brainSelectedCorpusIds = _brainSelectedCorpusIds.Where(id => validIds.Contains(id)).ToList();
        if (_brainSelectedCorpusIds.Count == 0 && _corporaList.Count > 0)
        {
            _brainSelectedCorpusIds.Add(_corporaList[0].Id);
            if (!_brainUserOverrodeWeb)
            {
                _brainWebFallback = _corporaList[0].AllowsWebByDefault;
            }
        }
    }

    private async Task CreateBrainCorpusAsync(JsonElement payload)
    {
        // A null draft or a blank name sets an error and returns before any busy flag is set or
        // request sent.
        var draft = BrainCorpusLogic.ParseSingleCorpus(payload);
        if (draft == null || string.IsNullOrWhiteSpace(draft.Name))
        {
            lock (_brainV2Lock)
            {
                _corporaError = "Enter a corpus name.";
            }

            PushBrainV2Patch();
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
            // The id goes into the payload only when the draft has a non-blank one.
            string body = BrainCorpusLogic.BuildCorpusPayloadJson(
                draft,
                includeId: !string.IsNullOrWhiteSpace(draft.Id));
            var result = await _context.Engine.StudioApi
                .SendStudioJsonAsync("POST", "v1/brain/corpora", body, _stop.Token)
                .ConfigureAwait(false);
            // The response is interpreted by ApplyCorpusMutationResponse with the success notice
            // passed in. There is no catch here, so an exception escapes after finally clears the
            // saving flag.
            ApplyCorpusMutationResponse(result, $"Created corpus \"{draft.Name}\".", null);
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

    private async Task CreateBrainCorpusFromTemplateAsync(JsonElement payload)
    {
        // A blank template id returns silently, with no error and no patch.
        string templateId = (GetStr(payload, "template_id") ?? "").Trim();
        if (templateId.Length == 0)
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
            // The body holds only template_id and is posted to the same endpoint used to create
            // custom corpora.
            string body = BuildJsonBody(w => w.WriteString("template_id", templateId));
            var result = await _context.Engine.StudioApi
                .SendStudioJsonAsync("POST", "v1/brain/corpora", body, _stop.Token)
                .ConfigureAwait(false);
            // The success notice names the template id, not a corpus name.
            ApplyCorpusMutationResponse(result, $"Added starter corpus \"{templateId}\".", null);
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
}
