/*
 * Manages secondary linked accounts, opens links and folders, and builds the JSON state that the
 * studio UI reads. The link and unlink methods call the multi-account component, record a one-line
 * notice under _parityLock, and then push a patch built by WriteParityState. WriteParityState
 * copies the shared fields into locals while holding _parityLock, then writes every section from
 * those copies: Space Lens, routines, connected sources, the cloud explorer, linked accounts and
 * shadow matches. Cloud data is held as raw JSON strings. The sanitizing helpers parse it again
 * and copy only chosen fields, and they quietly drop input they cannot parse.
 */
using System.Text.Json;
using System.Diagnostics;
using SolviDor.App;
using SolviDor.App.Host;
using SolviDor.Core.Studio;
using Microsoft.Win32;
using WinF = System.Windows.Forms;

namespace SolviDor.App.Studio;

internal sealed partial class StudioService : IHostService
{
    /// <summary>
    /// Links an account through a browser sign-in flow. OpenSafeHttpsUrl is passed in as the
    /// launcher, so that flow can only open absolute https addresses. The flow can succeed or fail,
    /// but either way it ends as notice text, and a parity patch is pushed in both cases.
    /// </summary>
    private async Task LinkSecondaryBrowserAsync(string label) {
        // The parent id is the current engine snapshot's email. It is null when there is no
        // snapshot or the snapshot has no email.
        var parentId = _context.Engine.Snapshot()?.Email;
        try {
            var acc = await _multiAccounts!.LinkWithBrowserAsync(label, parentId, OpenSafeHttpsUrl, _stop.Token).ConfigureAwait(false);
            // The email is preferred, and the label is used only when the email is null.
            lock (_parityLock) { _parityNotice = "Linked SolviDor account: " + (acc.Email ?? acc.Label); }
        } catch (Exception ex) {
            // Any exception, including cancellation through _stop, becomes the notice the user
            // sees. Nothing is rethrown, so the caller never observes the failure.
            lock (_parityLock) { _parityNotice = ex.Message; }
        }
        // The whole parity section is rewritten, so the new notice and the reloaded account list
        // reach the UI together.
        PushStudioPatch(w => WriteParityState(w));
    }

    /// <summary>
    /// Same flow as the browser link, but authenticates with a raw device key the user supplies
    /// instead of a browser sign-in.
    /// </summary>
    private async Task LinkSecondaryKeyAsync(string rawKey, string label) {
        var parentId = _context.Engine.Snapshot()?.Email;
        try {
            var acc = await _multiAccounts!.LinkWithDeviceTokenAsync(rawKey, label, parentId, _stop.Token).ConfigureAwait(false);
            lock (_parityLock) { _parityNotice = "Linked SolviDor account: " + (acc.Email ?? acc.Label); }
        } catch (Exception ex) {
            lock (_parityLock) { _parityNotice = ex.Message; }
        }
        PushStudioPatch(w => WriteParityState(w));
    }

    /// <summary>
    /// A blank id returns with no notice and no patch. Unlike the link methods, exceptions from
    /// RemoveAccountAsync are not caught here. They propagate to the caller, and then neither the
    /// notice nor the patch is produced.
    /// </summary>
    private async Task RemoveSecondaryAccountAsync(string accountId) {
        if (string.IsNullOrWhiteSpace(accountId)) return;
        await _multiAccounts!.RemoveAccountAsync(accountId, _stop.Token).ConfigureAwait(false);
        lock (_parityLock) { _parityNotice = "Unlinked secondary account."; }
        PushStudioPatch(w => WriteParityState(w));
    }

    private void OpenSecondaryAccountExplorer(string accountId) {
        // A test identity never launches external processes.
        if (_context.Identity.IsTest) return;
        if (string.IsNullOrWhiteSpace(accountId)) return;
        // Ids match without regard to case, and the first matching account wins. An unknown id or
        // an account without a resolved folder name does nothing.
        var acc = _multiAccounts!.LoadAccounts().FirstOrDefault(a => string.Equals(a.Id, accountId, StringComparison.OrdinalIgnoreCase));
        if (acc is null || string.IsNullOrWhiteSpace(acc.ResolvedFolderName)) return;
        try {
            var full = Path.Combine(_platform.SyncRootPath, acc.ResolvedFolderName);
            // Creating the folder first means Explorer always opens an existing directory. The
            // call does nothing if the folder is already there.
            Directory.CreateDirectory(full);
            // With shell execution off, ArgumentList passes the path as one argument with any
            // needed quoting, so spaces in folder names do not split it.
            var psi = new ProcessStartInfo("explorer.exe") { UseShellExecute = false };
            psi.ArgumentList.Add(full);
            // Disposing releases only the process handle, and Explorer keeps running. Any launch
            // or directory failure is swallowed without a notice.
            using var p = Process.Start(psi);
        } catch { }
    }

    /// <summary>
    /// Opens an AI chat page seeded with a short prompt that includes the sync root path. The
    /// provider key is trimmed and lower-cased, so " ChatGPT " selects the chatgpt branch. A null
    /// key falls back to "claude", and any unrecognised key takes the default branch.
    /// </summary>
    private void OpenExternalAiAssistant(string provider) {
        var promptSeed =
            "I am using SolviDor v3.8.0 on Windows 11 (SolviDor folder at " + _platform.SyncRootPath + "). " +
            "Help me with: ";
        // EscapeDataString percent-encodes everything except unreserved characters. For example,
        // "Help me with: " becomes "Help%20me%20with%3A%20", and the backslashes in the sync path
        // become %5C.
        var encoded = Uri.EscapeDataString(promptSeed);
        var p = (provider ?? "claude").Trim().ToLowerInvariant();
        var url = p switch {
            "chatgpt" => "https://chatgpt.com/?q=" + encoded,
            "perplexity" => "https://www.perplexity.ai/search?q=" + encoded,
            "grok" => "https://grok.com/?q=" + encoded,
            "gemini" => PasteAndOpenGemini(promptSeed),
            _ => "https://claude.ai/new?q=" + encoded
        };
        // Every chosen address still passes through the https check before a browser is started.
        OpenSafeHttpsUrl(url);

        // This provider's URL carries no query. Instead the unescaped seed is placed on the
        // clipboard for the user to paste. A clipboard failure is ignored and the URL is still
        // returned.
        static string PasteAndOpenGemini(string text) {
            try { System.Windows.Forms.Clipboard.SetText(text); } catch { }
            return "https://gemini.google.com/app";
        }
    }

    private void OpenSafeHttpsUrl(string url) {
        if (_context.Identity.IsTest) return;
        if (string.IsNullOrWhiteSpace(url)) return;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return;
        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) return;
        try {
            // AbsoluteUri is the normalized form of the parsed address. Shell execution hands it
            // to the default browser, and launch errors are swallowed.
            var psi = new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true };
            using var p = Process.Start(psi);
        } catch { }
    }

    /// <summary>
    /// Writes the shadowSearch property. A blank query yields an empty array without touching
    /// _connectedSources. Otherwise it asks for at most 15 passages, and null fields become empty
    /// strings, so the UI always receives strings.
    /// </summary>
    private void WriteSearchShadowMatches(Utf8JsonWriter w, string query) {
        var hits = string.IsNullOrWhiteSpace(query)
            ? new List<ShadowIndexPassage>()
            : _connectedSources!.SearchShadowIndex(query, 15);

        w.WriteStartArray("shadowSearch");
        foreach (var p in hits) {
            w.WriteStartObject();
            w.WriteString("id", p.Id ?? "");
            w.WriteString("source_label", p.SourceLabel ?? "");
            w.WriteString("title", p.Title ?? "");
            w.WriteString("location", p.PathOrUrl ?? "");
            w.WriteString("snippet", p.Snippet ?? "");
            w.WriteEndObject();
        }
        w.WriteEndArray();
    }

    /// <summary>
    /// Writes a bare array value, so the caller must write the property name first, as
    /// WriteParityState does. A null report or item list gives an empty array.
    /// </summary>
    private static void WriteAdvisorByFolder(Utf8JsonWriter w, StorageAdvisorReport? rep) {
        w.WriteStartArray();
        if (rep is not null && rep.Items is not null) {
            var grouped = SpaceLensEngine.GroupAdvisorByFolder(rep.Items);
            foreach (var g in grouped) {
                w.WriteStartObject();
                w.WriteString("folder_name", g.FolderName ?? "");
                w.WriteString("folder_path", g.FolderPath ?? "");
                w.WriteString("display_path", g.DisplayPath ?? "");
                w.WriteNumber("total_bytes", g.TotalBytes);
                w.WriteNumber("file_count", g.FileCount);
                w.WriteStartArray("items");
                // Each folder lists at most 40 items, while total_bytes and file_count still
                // describe the whole group. A folder with 55 files therefore reports file_count 55
                // but lists 40 items.
                foreach (var it in g.Items.Take(40)) {
                    w.WriteStartObject();
                    w.WriteString("full_path", it.FullPath ?? "");
                    w.WriteString("name", it.Name ?? "");
                    w.WriteNumber("size_bytes", it.SizeBytes);
                    w.WriteNumber("age_days", it.AgeDays);
                    w.WriteBoolean("is_cold", it.IsCold);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                w.WriteEndObject();
            }
        }
        w.WriteEndArray();
    }

    /// <summary>
    /// Writes properties only, so the caller must already have a JSON object open. Some fields are
    /// read directly, outside the lock: _hideAskAiBar, _lastAdvisor, _spaceLensScanning, _routines,
    /// _connectedSources and _brainShadowMatches.
    /// </summary>
    private void WriteParityState(Utf8JsonWriter w)
    {
        FullCheckupReport? report;
        SmartCareRunReport? smartLog;
        List<RunningAppMatch> runningApps;
        SpaceLensSnapshot? spaceLens;
        string notice, oauthPending, activeConnId, activeProvider, activeTitle, currentFolderId, cloudError;
        string? provJson, connJson, itemsJson, scanJson, openDocJson;
        List<Tuple<string, string>> crumbs;
        bool cloudBusy, checkupRunning, smartCareRunning;
        // The lists are copied with ToList so that later changes to the shared lists cannot
        // disturb the enumeration below, which runs after the lock is released.
        lock (_parityLock)
        {
            report = _lastCheckup;
            smartLog = _smartCareLog;
            runningApps = _runningAppsPrompt.ToList();
            spaceLens = _spaceLens;
            notice = _parityNotice ?? "";
            provJson = _cloudProvidersJson;
            connJson = _cloudConnectionsJson;
            oauthPending = _cloudOauthPending ?? "";
            activeConnId = _cloudActiveConnId ?? "";
            activeProvider = _cloudActiveProvider ?? "";
            activeTitle = _cloudActiveTitle ?? "";
            // With no folder selected, the explorer reports the "root" folder id.
            currentFolderId = _cloudCurrentFolderId ?? "root";
            crumbs = _cloudBreadcrumbs.ToList();
            itemsJson = _cloudItemsJson;
            scanJson = _cloudScanJson;
            openDocJson = _cloudOpenDocJson;
            cloudBusy = _cloudBusy;
            cloudError = _cloudError ?? "";
            checkupRunning = _checkupRunning;
            smartCareRunning = _smartCareRunning;
        }
        w.WriteString("parityNotice", notice);

        // v3.8.0: UI prefs
        w.WriteStartObject("uiPrefs");
        w.WriteBoolean("hideAskAiBar", _hideAskAiBar);
        w.WriteEndObject();

        w.WriteStartArray("liveVaultFolders");
        foreach (var fld in ListLiveVaultFolders()) w.WriteStringValue(fld);
        w.WriteEndArray();

        w.WritePropertyName("advisorByFolder");
        // The helper writes a bare array, which is why the property name is written separately
        // just above.
        WriteAdvisorByFolder(w, _lastAdvisor);

        // Space Lens
        w.WriteBoolean("spaceLensScanning", _spaceLensScanning);
        // A missing snapshot is written as an explicit null rather than omitted, so the key is
        // always present. The checkup and smartCareLog sections follow the same rule.
        if (spaceLens is not null)
        {
            w.WriteStartObject("spaceLens");
            w.WriteString("scope_id", spaceLens.ScopeId ?? "home");
            w.WriteString("current_path", spaceLens.CurrentPath ?? "");
            w.WriteString("root_path", spaceLens.RootPath ?? "");
            w.WriteBoolean("is_cloud", spaceLens.IsCloud);
            w.WriteNumber("total_bytes", spaceLens.TotalBytes);
            w.WriteNumber("total_items", spaceLens.TotalItems);
            w.WriteStartArray("scopes");
            foreach (var sc in spaceLens.Scopes)
            {
                w.WriteStartObject();
                w.WriteString("id", sc.Id);
                w.WriteString("title", sc.Title);
                w.WriteString("root_path", sc.RootPath);
                w.WriteBoolean("is_cloud", sc.IsCloud);
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteStartArray("bubbles");
            foreach (var b in spaceLens.Bubbles)
            {
                w.WriteStartObject();
                w.WriteString("id", b.Id);
                w.WriteNumber("cx", b.CenterX);
                w.WriteNumber("cy", b.CenterY);
                w.WriteNumber("r", b.Radius);
                w.WriteString("name", b.Node.Name ?? "");
                w.WriteString("item_path", b.Node.Path ?? "");
                w.WriteNumber("size_bytes", b.Node.SizeBytes);
                w.WriteBoolean("is_dir", b.Node.IsDir);
                w.WriteBoolean("is_cloud_stub", b.Node.IsCloudStub);
                w.WriteString("category", b.Node.Category ?? "file");
                w.WriteNumber("child_count", b.Node.ChildCount);
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteEndObject();
        }
        else
        {
            w.WriteNull("spaceLens");
        }

        // The routines object holds the running flags, checkup, smart-care log, running-app
        // prompt, routine items, detonations, history and templates. It is closed after the
        // templates array.
        w.WriteStartObject("routines");
        w.WriteBoolean("checkupRunning", checkupRunning);
        w.WriteBoolean("smartCareRunning", smartCareRunning);

        if (report is not null)
        {
            w.WriteStartObject("checkup");
            w.WriteString("scanned_at", report.ScannedAtUtc ?? "");
            w.WriteNumber("total_hero_bytes", report.TotalHeroBytes);
            w.WriteNumber("safe_junk_bytes", report.SafeJunkBytes);
            w.WriteNumber("duplicate_downloads_bytes", report.DuplicateDownloadsBytes);
            w.WriteNumber("broken_startup_bytes", report.BrokenStartupBytes);
            w.WriteNumber("clutter_bytes", report.ClutterBytes);
            w.WriteNumber("repo_artifact_bytes", report.RepoArtifactBytes);
            w.WriteNumber("orphan_bytes", report.OrphanedLeftoverBytes);
            w.WriteNumber("cold_movable_bytes", report.ColdMovableBytes);

            w.WriteStartArray("junk_items");
            foreach (var item in report.SafeJunkItems)
            {
                w.WriteStartObject();
                w.WriteString("id", item.Id);
                w.WriteString("label", item.Label);
                w.WriteString("item_path", item.Path);
                w.WriteNumber("size_bytes", item.SizeBytes);
                w.WriteString("category", item.Category);
                w.WriteString("strategy", item.ReclaimStrategy);
                w.WriteString("open_app", item.OpenAppName ?? "");
                w.WriteEndObject();
            }
            w.WriteEndArray();

            w.WriteStartArray("duplicate_downloads");
            foreach (var dup in report.DuplicateDownloads)
            {
                w.WriteStartObject();
                w.WriteString("name", dup.Name);
                w.WriteString("item_path", dup.Path);
                w.WriteString("original_name", dup.OriginalName);
                w.WriteNumber("size_bytes", dup.SizeBytes);
                w.WriteEndObject();
            }
            w.WriteEndArray();

            w.WriteStartArray("clutter_items");
            foreach (var cl in report.ClutterItems)
            {
                w.WriteStartObject();
                w.WriteString("id", cl.Id);
                w.WriteString("name", cl.Name);
                w.WriteString("source_folder", cl.SourceFolder);
                w.WriteNumber("size_bytes", cl.SizeBytes);
                w.WriteNumber("age_days", cl.AgeDays);
                w.WriteString("action", cl.Action);
                w.WriteString("vault_dest", cl.SuggestedVaultDestination ?? "");
                w.WriteEndObject();
            }
            w.WriteEndArray();

            w.WriteStartArray("dormant_repos");
            foreach (var repo in report.DormantRepos)
            {
                w.WriteStartObject();
                w.WriteString("name", repo.Name);
                w.WriteString("repo_path", repo.RepoPath);
                w.WriteNumber("age_days", repo.LastTouchedDaysAgo);
                w.WriteNumber("artifact_bytes", repo.ArtifactBytes);
                w.WriteEndObject();
            }
            w.WriteEndArray();

            w.WriteStartArray("orphan_leftovers");
            foreach (var orph in report.OrphanedLeftovers)
            {
                w.WriteStartObject();
                w.WriteString("name", orph.Name);
                w.WriteString("item_path", orph.Path);
                w.WriteNumber("size_bytes", orph.TotalBytes);
                w.WriteEndObject();
            }
            w.WriteEndArray();

            w.WriteStartArray("broken_startup");
            foreach (var bs in report.BrokenStartupItems)
            {
                w.WriteStartObject();
                w.WriteString("id", bs.Id);
                w.WriteString("label", bs.Label);
                w.WriteString("location", bs.SourceLocation);
                w.WriteString("missing_target", bs.MissingTargetPath);
                w.WriteEndObject();
            }
            w.WriteEndArray();

            w.WriteStartObject("skills");
            w.WriteNumber("local_count", report.SkillsAndRouting.LocalCustomSkillsCount);
            w.WriteNumber("cloud_count", report.SkillsAndRouting.CloudSkillsCount);
            // Unsynced names are counted in both directions. For example, 2 names missing in the
            // cloud plus 3 missing locally gives unsynced_count 5.
            w.WriteNumber("unsynced_count", report.SkillsAndRouting.UnsyncedToCloudNames.Count + report.SkillsAndRouting.UnsyncedToLocalNames.Count);
            w.WriteNumber("sort_intake_count", report.SkillsAndRouting.SortIntakeCount);
            w.WriteNumber("broken_router_links", report.SkillsAndRouting.BrokenRouterLinks.Count);
            w.WriteEndObject();

            w.WriteEndObject();
        }
        else
        {
            w.WriteNull("checkup");
        }

        if (smartLog is not null)
        {
            w.WriteStartObject("smartCareLog");
            w.WriteString("ran_at", smartLog.RanAtUtc ?? "");
            w.WriteNumber("total_freed_bytes", smartLog.TotalFreedBytes);
            w.WriteString("summary", smartLog.SummaryLine ?? "");
            w.WriteStartArray("tasks");
            foreach (var t in smartLog.Tasks)
            {
                w.WriteStartObject();
                w.WriteString("id", t.Id);
                w.WriteString("title", t.Title);
                w.WriteString("bytes_text", t.BytesText ?? "");
                // A task without a status is shown as "done".
                w.WriteString("status", t.Status ?? "done");
                w.WriteStartArray("details");
                foreach (var d in t.Details) w.WriteStringValue(d);
                w.WriteEndArray();
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteEndObject();
        }
        else
        {
            w.WriteNull("smartCareLog");
        }

        w.WriteStartArray("runningAppsPrompt");
        foreach (var pr in runningApps)
        {
            w.WriteStartObject();
            w.WriteString("app_name", pr.AppName);
            w.WriteNumber("affected_items", pr.AffectedItemCount);
            w.WriteNumber("affected_bytes", pr.AffectedBytes);
            w.WriteEndObject();
        }
        w.WriteEndArray();

        w.WriteStartArray("items");
        if (_routines is not null)
        {
            foreach (var r in _routines.Routines)
            {
                w.WriteStartObject();
                w.WriteString("id", r.Id);
                w.WriteString("name", r.Name);
                w.WriteString("detail", r.Detail);
                w.WriteString("kind", r.Kind);
                w.WriteString("trigger", r.Trigger);
                w.WriteString("destination_subfolder", r.DestinationSubfolder ?? "");
                w.WriteBoolean("enabled", r.Enabled);
                w.WriteString("last_run", r.LastRunAtUtc ?? "");
                w.WriteString("last_summary", r.LastSummary ?? "");
                w.WriteEndObject();
            }
        }
        w.WriteEndArray();

        w.WriteStartArray("detonations");
        if (_routines is not null)
        {
            // Watch-folder rules are kept in the same collection but are left out of this list.
            foreach (var d in _routines.Detonations.Where(x => !x.IsWatchFolderRule))
            {
                w.WriteStartObject();
                w.WriteString("id", d.Id);
                w.WriteString("display_name", d.DisplayName ?? "");
                w.WriteString("local_path", d.LocalPath ?? "");
                w.WriteString("fire_at", d.FireAtUtc ?? "");
                // Fallbacks give the UI a usable value: a missing mode is shown as "trash" and a
                // missing note as "Armed".
                w.WriteString("mode", d.Mode ?? "trash");
                w.WriteString("required_vault_path", d.RequiredVerifiedVaultPath ?? "");
                w.WriteString("status_note", d.StatusNote ?? "Armed");
                w.WriteEndObject();
            }
        }
        w.WriteEndArray();

        w.WriteStartArray("history");
        if (_routines is not null)
        {
            // Only the first 30 history entries are written, in the order the collection holds
            // them.
            foreach (var h in _routines.History.Take(30))
            {
                w.WriteStartObject();
                w.WriteString("id", h.Id);
                w.WriteString("name", h.RoutineName ?? "");
                w.WriteString("ran_at", h.RanAtUtc ?? "");
                w.WriteString("summary", h.Summary ?? "");
                w.WriteNumber("bytes", h.BytesAffected);
                w.WriteEndObject();
            }
        }
        w.WriteEndArray();

        w.WriteStartArray("templates");
        // Starter templates are written even when _routines is null, so the templates array is
        // never empty because of a missing manager.
        foreach (var tpl in RoutinesManager.StarterTemplates())
        {
            w.WriteStartObject();
            w.WriteString("id", tpl.Id);
            w.WriteString("name", tpl.Name);
            w.WriteString("detail", tpl.Detail);
            w.WriteString("trigger", tpl.Trigger);
            w.WriteEndObject();
        }
        w.WriteEndArray();

        w.WriteEndObject();

        w.WriteStartArray("connectedSources");
        if (_connectedSources is not null)
        {
            // Source discovery runs again against the current drive list every time this state is
            // serialized.
            foreach (var src in _connectedSources.DiscoverLocalSources(_platform.GetDrives()))
            {
                w.WriteStartObject();
                w.WriteString("id", src.Id);
                w.WriteString("kind", src.Kind);
                w.WriteString("display_name", src.DisplayName);
                w.WriteString("root_path", src.RootPath);
                w.WriteBoolean("index_enabled", src.IndexEnabled);
                w.WriteBoolean("visible_in_vault", src.VisibleInsideSolviDor);
                w.WriteNumber("indexed_passages", src.IndexedPassages);
                w.WriteEndObject();
            }
        }
        w.WriteEndArray();

        // Cloud sections follow, built from the snapshot taken under the lock.
        w.WriteString("cloudOauthPending", oauthPending);

        w.WriteStartArray("cloudProviders");
        WriteSanitizedCloudProviders(w, provJson);
        w.WriteEndArray();

        w.WriteStartArray("cloudConnections");
        WriteSanitizedCloudConnections(w, connJson);
        w.WriteEndArray();

        // The cloudExplorer object runs until the closing call after openDoc.
        w.WriteStartObject("cloudExplorer");
        w.WriteString("connection_id", activeConnId);
        w.WriteString("provider", activeProvider);
        w.WriteString("title", activeTitle);
        w.WriteString("folder_id", currentFolderId);
        w.WriteBoolean("busy", cloudBusy);
        w.WriteString("error", cloudError);
        w.WriteStartArray("breadcrumbs");
        for (int i = 0; i < crumbs.Count; i++) {
            w.WriteStartObject();
            w.WriteString("id", crumbs[i].Item1);
            w.WriteString("name", crumbs[i].Item2);
            // Each breadcrumb carries its position, so the UI can refer to a crumb by index. For
            // example, a path root > Work > Q3 gives indexes 0, 1 and 2.
            w.WriteNumber("index", i);
            w.WriteEndObject();
        }
        w.WriteEndArray();
        w.WriteStartArray("items");
        WriteSanitizedCloudItems(w, itemsJson);
        w.WriteEndArray();

        w.WritePropertyName("scanReport");
        // The scan report is written through WriteParsedJsonOrNull, with null passed as the third
        // argument.
        WriteParsedJsonOrNull(w, scanJson, null);

        w.WritePropertyName("openDoc");
        // The helper always writes exactly one value, either null or an object, which completes
        // the property name above.
        WriteSanitizedCloudOpenDoc(w, openDocJson);

        // Closes cloudExplorer. Linked accounts and shadow matches are written at the outer level.
        w.WriteEndObject();

        w.WriteStartArray("linkedAccounts");
        if (_multiAccounts is not null)
        {
            // Accounts are reloaded from the multi-account component on every write, so a link or
            // unlink shows up in the next patch.
            var accounts = _multiAccounts.LoadAccounts();
            foreach (var sa in accounts)
            {
                w.WriteStartObject();
                w.WriteString("id", sa.Id ?? "");
                // A missing label shows "Linked Vault" and a missing plan shows "Active".
                w.WriteString("label", sa.Label ?? "Linked Vault");
                w.WriteString("email", sa.Email ?? "");
                w.WriteString("plan_name", sa.PlanName ?? "Active");
                w.WriteString("folder_name", sa.ResolvedFolderName ?? "");
                w.WriteEndObject();
            }
        }
        w.WriteEndArray();

        w.WriteStartArray("brainShadowMatches");
        // No stored matches gives an empty array instead of a missing property.
        var matches = _brainShadowMatches ?? new List<ShadowIndexPassage>();
        foreach (var bp in matches)
        {
            w.WriteStartObject();
            w.WriteString("source_label", bp.SourceLabel ?? "");
            w.WriteString("title", bp.Title ?? "");
            w.WriteString("location", bp.PathOrUrl ?? "");
            w.WriteString("snippet", bp.Snippet ?? "");
            w.WriteEndObject();
        }
        w.WriteEndArray();

        // Further properties are appended to the same enclosing object.
        WriteRoutinesCloudsState(w);
    }

    /// <summary>
    /// Always writes the same four providers in a fixed order. The stored JSON can only change each
    /// provider's configured flag. Ids that are not among the four are ignored. A provider that is
    /// missing, or JSON that is blank or unparseable, leaves configured as true.
    /// </summary>
    private static void WriteSanitizedCloudProviders(Utf8JsonWriter w, string? json)
    {
        var defaults = new[]
        {
            new { id = "google_drive", name = "Google Drive" },
            new { id = "dropbox", name = "Dropbox" },
            new { id = "notion", name = "Notion" },
            new { id = "onedrive", name = "OneDrive" }
        };

        var configMap = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(json)) {
            try {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("providers", out var pj) && pj.ValueKind == JsonValueKind.Array) {
                    foreach (var pEl in pj.EnumerateArray()) {
                        var pid = GetStr(pEl, "id");
                        // Entries without an id are skipped. A duplicate id keeps the last value,
                        // and an absent configured field counts as true.
                        if (!string.IsNullOrEmpty(pid)) configMap[pid] = GetBool(pEl, "configured", true);
                    }
                }
            } catch { }
        }

        foreach (var dp in defaults) {
            var configured = configMap.TryGetValue(dp.id, out var cVal) ? cVal : true;
            w.WriteStartObject();
            w.WriteString("id", dp.id);
            w.WriteString("name", dp.name);
            w.WriteBoolean("configured", configured);
            w.WriteEndObject();
        }
    }

    /// <summary>
    /// Copies only id, provider, email, workspace and status from each stored connection. Any other
    /// field in the stored JSON is not passed to the UI. Blank input, input that cannot be parsed,
    /// or input without a connections array writes no elements.
    /// </summary>
    private static void WriteSanitizedCloudConnections(Utf8JsonWriter w, string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return;
        try {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("connections", out var cj) && cj.ValueKind == JsonValueKind.Array) {
                foreach (var cEl in cj.EnumerateArray()) {
                    w.WriteStartObject();
                    w.WriteString("id", GetStr(cEl, "id") ?? "");
                    w.WriteString("provider", GetStr(cEl, "provider") ?? "");
                    w.WriteString("email", GetStr(cEl, "external_email") ?? "");
                    w.WriteString("workspace", GetStr(cEl, "workspace_name") ?? "");
                    // A missing status is reported as "active".
                    var status = GetStr(cEl, "status") ?? "active";
                    // needs_reconnect is true when the flag is set or the status is
                    // reconnect_required or expired, with case ignored. For example, status
                    // "Expired" with no flag gives true.
                    var needsRec = GetBool(cEl, "needs_reconnect", false) || 
                                   string.Equals(status, "reconnect_required", StringComparison.OrdinalIgnoreCase) || 
                                   string.Equals(status, "expired", StringComparison.OrdinalIgnoreCase);
                    w.WriteString("status", status);
                    w.WriteBoolean("needs_reconnect", needsRec);
                    w.WriteEndObject();
                }
            }
        } catch { }
    }

    /// <summary>
    /// Copies id, name, kind and size for each cloud item. A missing kind becomes "file" and a
    /// missing size becomes 0.
    /// </summary>
    private static void WriteSanitizedCloudItems(Utf8JsonWriter w, string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return;
        try {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("items", out var ij) && ij.ValueKind == JsonValueKind.Array) {
                foreach (var iEl in ij.EnumerateArray()) {
                    w.WriteStartObject();
                    w.WriteString("id", GetStr(iEl, "id") ?? "");
                    w.WriteString("name", GetStr(iEl, "name") ?? "");
                    w.WriteString("kind", GetStr(iEl, "kind") ?? "file");
                    w.WriteNumber("size_bytes", GetLong(iEl, "size_bytes", 0));
                    // The web address itself is never written. The UI only learns whether one
                    // exists.
                    var webUrl = GetStr(iEl, "web_url");
                    w.WriteBoolean("has_web_link", !string.IsNullOrEmpty(webUrl));
                    w.WriteEndObject();
                }
            }
        } catch { }
    }

    /// <summary>
    /// Writes exactly one JSON value in every case: null for blank or unparseable input, otherwise
    /// an object. Without an item object, the id is "" and the name is "Document".
    /// </summary>
    private static void WriteSanitizedCloudOpenDoc(Utf8JsonWriter w, string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) {
            w.WriteNullValue();
            return;
        }
        try {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var itemId = "";
            var name = "Document";
            if (root.TryGetProperty("item", out var it) && it.ValueKind == JsonValueKind.Object) {
                itemId = GetStr(it, "id") ?? "";
                name = GetStr(it, "name") ?? "Document";
            }
            w.WriteStartObject();
            w.WriteString("item_id", itemId);
            w.WriteString("name", name);
            w.WriteString("content", GetStr(root, "content") ?? "");
            // The truncated flag defaults to false when absent.
            w.WriteBoolean("truncated", GetBool(root, "truncated", false));
            w.WriteEndObject();
        } catch {
            w.WriteNullValue();
        }
    }

    /// <summary>
    /// Returns the property only when obj is an object, the property exists, it is a JSON number
    /// and it fits in an Int32. Otherwise it returns the fallback. Both 3.5 and 3000000000
    /// therefore yield the fallback.
    /// </summary>
    private static int GetInt(JsonElement obj, string name, int fallback) {
        if (obj.ValueKind == JsonValueKind.Object &&
            obj.TryGetProperty(name, out var val) && val.ValueKind == JsonValueKind.Number &&
            val.TryGetInt32(out var n))
            return n;
        return fallback;
    }
}
