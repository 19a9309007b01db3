/*
 * Turns the Studio host service's in-memory state into JSON, both for assistant tool calls and for
 * `studio_state` messages posted to the window, and runs the brain API requests whose results feed
 * those messages. PushFullStudioState copies the vault cache under its lock and builds analytics
 * from the copy. It then hands PushStudioPatch a callback that writes every studio field;
 * PushStudioPatch wraps that output in the message envelope and posts it on the UI thread. Most
 * Write* helpers emit exactly one JSON value, and a null source becomes JSON null or an empty
 * array, so each helper can follow a WritePropertyName call directly. The brain methods set
 * loading flags under _brainLock, push a brain patch, call the Studio API, and record the result
 * or an error before clearing the loading flag and pushing again.
 */
using System.Text.Json;
using SolviDor.App.Host;
using SolviDor.Core;
using SolviDor.Core.Api;
using SolviDor.Core.Studio;

namespace SolviDor.App.Studio;

internal sealed partial class StudioService : IHostService
{
   /// <summary>
   /// Answers an assistant tool call with one JSON object. Unknown tool names produce
   /// {"error":"unknown_tool"} rather than throwing, and both the solvidor_ and zd_ spellings of
   /// the optimization preview map to the same handler.
   /// </summary>
   private async Task<string> HandleMcpToolAsync(string toolName, JsonElement args)
   {
      // The buffer is read only after the using block, because disposing the writer flushes its
      // pending bytes into the buffer.
      var buf = new MemoryStream();
      using (var w = new Utf8JsonWriter(buf, JsonOpts))
      {
         w.WriteStartObject();
         // Tool names are matched with exact, case-sensitive string equality.
         if (toolName == "solvidor_status")
         {
            w.WriteString("sync_root", _platform.SyncRootPath);
            w.WritePropertyName("drives");
            WriteDrives(w, _platform.GetDrives());
         }
         else if (toolName == "solvidor_search_vault")
         {
            // When GetStr yields null, the search runs with an empty query.
            var q = GetStr(args, "query") ?? "";
            // The vault is loaded before the entries are copied. Copying under _vaultCacheLock
            // lets the search run outside the lock, on a list that a concurrent reload cannot
            // change mid-enumeration.
            await EnsureVaultLoadedAsync(false).ConfigureAwait(false);
            List<VaultEntry> cache;
            lock (_vaultCacheLock)
            {
               cache = _vaultEntries.ToList();
            }

            w.WritePropertyName("results");
            WriteSearch(w, VaultAnalytics.SearchLocalIndex(cache, q, null, 30));
         }
         else if (toolName == "solvidor_advisor_scan")
         {
            // A cached advisor report is reused as is; a scan runs only when none exists. Its
            // result is stored so that later tool calls and full-state pushes show the same
            // report.
            var rep = _lastAdvisor ?? _advisor.Scan(DateTime.UtcNow);
            _lastAdvisor = rep;
            w.WritePropertyName("advisor");
            WriteAdvisor(w, rep);
         }
         else if (toolName == "solvidor_stage_move")
         {
            var paths = GetStrArray(args, "source_paths");
            // If no destination is given, the move is staged into "Archive".
            var dest = GetStr(args, "destination_vault_path") ?? "Archive";
            var req = _moveEngine.Stage(paths, dest, null, false, true, true, true, true, null);
            // The staged request goes to OnMcpStageMove before it is echoed in the reply.
            OnMcpStageMove(req);
            w.WritePropertyName("staged");
            WriteStaged(w, req);
         }
         else if (toolName == "solvidor_stage_optimization_preview" ||
                  toolName == "zd_stage_optimization_preview")
         {
            WriteAiOptimizationPreviewMcpResult(w, args);
         }
         else
         {
            // An unrecognized tool still gets a well-formed object, holding only the error
            // property.
            w.WriteString("error", "unknown_tool");
         }

         w.WriteEndObject();
      }

      return System.Text.Encoding.UTF8.GetString(buf.ToArray());
   }

   /// <summary>
   /// Builds the complete studio object for the window. A _dashKind of "all" is passed to
   /// VaultAnalytics.Build as a null kind filter, and analytics come from a snapshot copy of the
   /// vault entries taken under the cache lock.
   /// </summary>
   private void PushFullStudioState()
   {
      List<VaultEntry> cache;
      lock (_vaultCacheLock)
      {
         cache = new List<VaultEntry>(_vaultEntries);
      }

      var kindFilter = _dashKind == "all" ? null : _dashKind;
      var snap = VaultAnalytics.Build(cache, DateTime.UtcNow, kindFilter, _dashFolder);

      // The callback runs inline inside PushStudioPatch, and only when a live window exists. If
      // the window is missing or disposed, nothing below runs and _pendingStageModal is not
      // consumed.
      PushStudioPatch(w =>
      {
         w.WriteString("machineName", GetCanonicalDeviceDisplayName());
         w.WriteString("agentPath", _platform.AgentWorkspaceFolder);
         w.WritePropertyName("drives");
         WriteDrives(w, _platform.GetDrives());
         w.WritePropertyName("analytics");
         WriteAnalytics(w, snap);
         w.WritePropertyName("advisor");
         WriteAdvisor(w, _lastAdvisor);
         w.WriteBoolean("advisorScanning", _advisorScanning);
         w.WritePropertyName("duplicates");
         WriteDuplicates(w, _lastDuplicates);
         w.WriteBoolean("dupScanning", _dupScanning);
         w.WritePropertyName("nodes");
         WriteNodes(w, _nodes);
         w.WritePropertyName("backups");
         WriteBackups(w, _backups.LoadProfiles());
         w.WritePropertyName("transferLive");
         WriteTransferLive(w, _liveTransfer);
         // WriteActivityLists writes named properties rather than one value, so it is called with
         // no preceding WritePropertyName.
         WriteActivityLists(w);
         w.WritePropertyName("agentClis");
         WriteAgentClis(w, _platform.ProbeAgentClis());
         WriteAiFullState(w);
         w.WritePropertyName("brain");
         WriteBrain(w);
         WriteBrainV2State(w);
         WriteLocalMediaState(w);
         WriteAccountSettingsState(w);
         WriteWorkspaceState(w);
         WriteParityState(w);
         StagedTransferRequest? pendingStage;
         // The pending stage request is read and cleared under _parityLock, so it is emitted in
         // exactly one pushed patch even if pushes overlap.
         lock (_parityLock)
         {
            pendingStage = _pendingStageModal;
            _pendingStageModal = null;
         }

         // The open_stage and staged properties are present only when a stage request was pending;
         // otherwise they are omitted entirely.
         if (pendingStage != null)
         {
            w.WriteBoolean("open_stage", true);
            w.WritePropertyName("staged");
            WriteStaged(w, pendingStage);
         }
      });
   }

   /// <summary>
   /// Wraps the fields written by writeFields as {"type":"studio_state","studio":{...}}. The JSON
   /// is built on the calling thread, and only the Post call is marshalled to the UI thread.
   /// </summary>
   private void PushStudioPatch(Action<Utf8JsonWriter> writeFields)
   {
      if (_window == null || _window.IsDisposed)
      {
         return;
      }

      var buf = new MemoryStream();
      using (var w = new Utf8JsonWriter(buf, JsonOpts))
      {
         w.WriteStartObject();
         w.WriteString("type", "studio_state");
         w.WriteStartObject("studio");
         writeFields(w);
         w.WriteEndObject();
         w.WriteEndObject();
      }

      var json = System.Text.Encoding.UTF8.GetString(buf.ToArray());
      _context.RunOnUi(() =>
      {
         // The window is checked again on the UI thread, because it can be disposed between the
         // first check and this queued action running.
         if (_window != null && !_window.IsDisposed)
         {
            _window.Post("studio_state", json);
         }
      });
   }

   /// <summary>
   /// Builds a flat two-property message, for example ("x", "k", "v") gives {"type":"x","k":"v"}.
   /// </summary>
   private static string BuildSimpleEnvelope(string type, string key, string val)
   {
      var buf = new MemoryStream();
      using (var w = new Utf8JsonWriter(buf, JsonOpts))
      {
         w.WriteStartObject();
         w.WriteString("type", type);
         w.WriteString(key, val);
         w.WriteEndObject();
      }
      return System.Text.Encoding.UTF8.GetString(buf.ToArray());
   }

   /// <summary>
   /// Writes three named arrays into the object that is currently open, so it must be called
   /// between WriteStartObject and WriteEndObject. Each array is re-read from the move engine on
   /// every push.
   /// </summary>
   private void WriteActivityLists(Utf8JsonWriter w)
   {
      w.WriteStartArray("unfinished");
      foreach (var cp in _moveEngine.LoadUnfinished())
      {
         w.WriteStartObject();
         w.WriteString("job_id", cp.Id ?? "");
         w.WriteString("destination_vault_path", cp.DestSubfolder ?? "");
         w.WriteNumber("total_files", cp.TotalFiles);
         w.WriteStartArray("completed_files");
         // A null completed-files list is written as an empty array.
         foreach (var f in cp.CompletedFiles ?? new List<string>()) w.WriteStringValue(f);
         w.WriteEndArray();
         w.WriteEndObject();
      }
      w.WriteEndArray();

      w.WriteStartArray("history");
      foreach (var h in _moveEngine.LoadHistory())
      {
         w.WriteStartObject();
         w.WriteString("job_id", h.Id ?? "");
         // A job counts as a copy when its status contains "cop" in any case. For example,
         // "Copied" gives is_copy true and reclaimed_bytes 0, while "Moved" reports its full
         // SizeBytes as reclaimed.
         w.WriteBoolean("is_copy", (h.Status ?? "").IndexOf("cop", StringComparison.OrdinalIgnoreCase) >= 0);
         w.WriteString("destination", h.SpaceOrFolder ?? "");
         // Each history entry is reported as a single moved file, whatever its size.
         w.WriteNumber("moved_files", 1);
         w.WriteNumber("moved_bytes", h.SizeBytes);
         w.WriteNumber("reclaimed_bytes",
            (h.Status ?? "").IndexOf("cop", StringComparison.OrdinalIgnoreCase) >= 0 ? 0 : h.SizeBytes);
         w.WriteEndObject();
      }
      w.WriteEndArray();

      w.WriteStartArray("shortcuts");
      foreach (var s in _moveEngine.LoadShortcuts())
      {
         w.WriteStartObject();
         w.WriteString("shortcut_path", s.OriginalPath ?? "");
         w.WriteString("target_path", s.CloudTargetPath ?? "");
         w.WriteEndObject();
      }
      w.WriteEndArray();
   }

   /// <summary>
   /// Writes the drives as one JSON array; a null list becomes [].
   /// </summary>
   private static void WriteDrives(Utf8JsonWriter w, IReadOnlyList<LocalDriveSnapshot> drives)
   {
      w.WriteStartArray();
      foreach (var d in drives ?? Array.Empty<LocalDriveSnapshot>())
      {
         w.WriteStartObject();
         w.WriteString("name", d.Name);
         w.WriteString("root_path", d.RootPath);
         w.WriteBoolean("is_system_drive", d.IsSystemDrive);
         w.WriteBoolean("is_removable", d.IsRemovable);
         w.WriteNumber("total_bytes", d.TotalBytes);
         w.WriteNumber("free_bytes", d.FreeBytes);
         w.WriteEndObject();
      }
      w.WriteEndArray();
   }

   /// <summary>
   /// Writes the vault analytics snapshot as one object, or JSON null when there is no snapshot.
   /// Each null collection inside it becomes an empty array.
   /// </summary>
   private static void WriteAnalytics(Utf8JsonWriter w, VaultAnalyticsSnapshot? s)
   {
      if (s is null)
      {
         w.WriteNullValue();
         return;
      }

      w.WriteStartObject();
      w.WriteNumber("total_files", s.TotalFiles);
      w.WriteNumber("total_bytes", s.TotalBytes);
      w.WriteStartArray("kinds");
      foreach (var k in s.Kinds ?? Array.Empty<KindBucketSummary>())
      {
         w.WriteStartObject();
         w.WriteString("kind", k.Kind);
         w.WriteString("label", k.Label);
         w.WriteNumber("count", k.FileCount);
         w.WriteNumber("bytes", k.Bytes);
         w.WriteEndObject();
      }

      w.WriteEndArray();
      w.WriteStartArray("top_folders");
      foreach (var f in s.Folders ?? Array.Empty<FolderAnalyticsRow>())
      {
         w.WriteStartObject();
         w.WriteString("name", f.Name);
         w.WriteString("path", f.Path);
         w.WriteNumber("count", f.FileCount);
         w.WriteNumber("bytes", f.Bytes);
         w.WriteEndObject();
      }

      w.WriteEndArray();
      w.WriteStartArray("largest_files");
      foreach (var f in s.LargestFiles ?? Array.Empty<VaultEntry>())
      {
         w.WriteStartObject();
         // The display name is the last path segment, for example "Docs/a/report.pdf" gives
         // "report.pdf"; a null path yields an empty name.
         w.WriteString("name", Path.GetFileName(f.Path ?? ""));
         w.WriteString("path", f.Path ?? "");
         w.WriteNumber("bytes", f.Size);
         w.WriteEndObject();
      }

      w.WriteEndArray();
      w.WriteStartArray("age_buckets");
      foreach (var a in s.Ages ?? Array.Empty<AgeBucketRow>())
      {
         w.WriteStartObject();
         w.WriteString("label", a.Label);
         w.WriteNumber("count", a.FileCount);
         w.WriteNumber("bytes", a.Bytes);
         w.WriteEndObject();
      }

      w.WriteEndArray();
      w.WriteEndObject();
   }

   private static void WriteSearch(Utf8JsonWriter w, GlobalSearchResults? s)
   {
      if (s is null)
      {
         w.WriteNullValue();
         return;
      }

      w.WriteStartObject();
      w.WriteString("query", s.Query ?? "");
      w.WriteBoolean("has_more", s.HasMore);
      w.WriteStartArray("folders");
      foreach (var p in s.Folders ?? Array.Empty<SearchMatchItem>())
      {
         w.WriteStartObject();
         // Trailing slashes are trimmed before the last segment is taken, so "Docs/Reports/" gives
         // "Reports" rather than the empty string GetFileName would return.
         w.WriteString("name", Path.GetFileName((p.Path ?? "").TrimEnd('/')));
         w.WriteString("path", p.Path ?? "");
         // A folder match's Size is reported as its count, floored at 1, so a folder with Size 0
         // still shows a count of 1.
         w.WriteNumber("count", Math.Max(1, (int)p.Size));
         w.WriteEndObject();
      }

      w.WriteEndArray();
      w.WriteStartArray("files");
      foreach (var f in s.Files ?? Array.Empty<SearchMatchItem>())
      {
         w.WriteStartObject();
         w.WriteString("name", Path.GetFileName(f.Path ?? ""));
         w.WriteString("path", f.Path ?? "");
         w.WriteNumber("bytes", f.Size);
         w.WriteEndObject();
      }

      w.WriteEndArray();
      w.WriteEndObject();
   }

   private static void WriteAdvisor(Utf8JsonWriter w, StorageAdvisorReport? r)
   {
      if (r is null)
      {
         w.WriteNullValue();
         return;
      }

      // cold_candidates is counted from the items actually listed, while total_candidates comes
      // straight from the report's own field.
      var cold = (r.Items ?? Array.Empty<AdvisorCandidateItem>()).Count(x => x.IsCold);
      w.WriteStartObject();
      w.WriteNumber("reclaimable_bytes", r.ReclaimableBytes);
      w.WriteNumber("cold_bytes", r.ColdBytes);
      w.WriteNumber("total_candidates", r.TotalCandidates);
      w.WriteNumber("cold_candidates", cold);

      w.WriteStartArray("categories");
      foreach (var c in r.Categories ?? Array.Empty<AdvisorCategorySummary>())
      {
         w.WriteStartObject();
         w.WriteString("category", c.Category);
         w.WriteString("label", c.Title);
         w.WriteNumber("count", c.Count);
         w.WriteNumber("bytes", c.Bytes);
         w.WriteEndObject();
      }

      w.WriteEndArray();
      w.WriteStartArray("external_drives");
      // Only drives not flagged as the system drive are listed as external.
      foreach (var d in (r.Drives ?? Array.Empty<LocalDriveSnapshot>()).Where(x => !x.IsSystemDrive))
      {
         w.WriteStartObject();
         w.WriteString("name", d.Name);
         w.WriteString("root_path", d.RootPath);
         w.WriteNumber("total_bytes", d.TotalBytes);
         w.WriteNumber("free_bytes", d.FreeBytes);
         w.WriteEndObject();
      }

      w.WriteEndArray();
      w.WriteStartArray("items");
      foreach (var item in r.Items ?? Array.Empty<AdvisorCandidateItem>())
      {
         w.WriteStartObject();
         w.WriteString("full_path", item.FullPath);
         w.WriteString("name", item.Name);
         w.WriteString("category", item.Category);
         w.WriteNumber("size_bytes", item.SizeBytes);
         w.WriteNumber("age_days", item.AgeDays);
         w.WriteBoolean("is_cold", item.IsCold);
         w.WriteEndObject();
      }

      w.WriteEndArray();
      w.WriteEndObject();
   }

   private static void WriteDuplicates(Utf8JsonWriter w, DuplicateScanSummary? d)
   {
      if (d is null)
      {
         w.WriteNullValue();
         return;
      }

      w.WriteStartObject();
      w.WriteString("scan_id", d.ScanId ?? "");
      w.WriteNumber("wasted_bytes", d.WastedBytes);
      w.WriteNumber("duplicate_groups", d.DuplicateGroups);
      w.WriteNumber("duplicate_files", d.DuplicateFiles);
      w.WriteStartArray("groups");
      foreach (var g in d.Groups ?? Array.Empty<DuplicateGroupItem>())
      {
         w.WriteStartObject();
         w.WriteString("key", g.Key);
         w.WriteNumber("size", g.Size);
         w.WriteNumber("wasted", g.Wasted);
         w.WriteStartArray("files");
         foreach (var f in g.Files ?? Array.Empty<DuplicateFileItem>())
         {
            w.WriteStartObject();
            w.WriteString("path", f.Path);
            w.WriteBoolean("suggested_keep", f.SuggestedKeep);
            w.WriteEndObject();
         }

         w.WriteEndArray();
         w.WriteEndObject();
      }

      w.WriteEndArray();
      w.WriteEndObject();
   }

   private static void WriteNodes(Utf8JsonWriter w, IReadOnlyList<ConnectedNodeItem> nodes)
   {
      w.WriteStartArray();
      foreach (var n in nodes ?? Array.Empty<ConnectedNodeItem>())
      {
         w.WriteStartObject();
         w.WriteString("id", n.Id ?? "");
         w.WriteString("name", n.Name ?? "");
         // The platform falls back from Os to Kind and then to "node"; a null mount status is
         // shown as "ready".
         w.WriteString("platform", n.Os ?? n.Kind ?? "node");
         w.WriteString("status", n.MountStatus ?? "ready");
         w.WriteBoolean("online", n.IsOnline);
         w.WriteEndObject();
      }

      w.WriteEndArray();
   }

   private static void WriteBackups(Utf8JsonWriter w, IReadOnlyList<BackupProfileItem> backups)
   {
      w.WriteStartArray();
      foreach (var b in backups ?? Array.Empty<BackupProfileItem>())
      {
         w.WriteStartObject();
         w.WriteString("id", b.Id ?? "");
         w.WriteString("name", b.Name ?? "");
         w.WriteString("source_path", b.SourcePath ?? "");
         w.WriteString("destination_vault_path", b.DestSubfolder ?? "");
         // Profiles with no schedule or status are shown as "daily" and "Idle".
         w.WriteString("schedule", b.Schedule ?? "daily");
         w.WriteString("last_status", b.LastStatus ?? "Idle");
         w.WriteEndObject();
      }

      w.WriteEndArray();
   }

   private static void WriteStaged(Utf8JsonWriter w, StagedTransferRequest s)
   {
      w.WriteStartObject();
      w.WriteString("job_id", s.Id ?? "");
      w.WriteBoolean("is_copy", s.IsCopy);
      w.WriteBoolean("leave_shortcut", s.LeaveShortcut);
      w.WriteString("destination_vault_path", s.DestSubfolder ?? "");
      // preserve_from uses PreserveFrom, then SuggestedAncestor, then an empty string.
      w.WriteString("preserve_from", s.PreserveFrom ?? s.SuggestedAncestor ?? "");
      w.WriteNumber("total_files", s.TotalFiles);
      w.WriteNumber("total_bytes", s.TotalBytes);
      w.WriteNumber("skipped_stubs", s.SkippedStubs);
      w.WriteStartArray("source_paths");
      foreach (var p in s.SourcePaths ?? Array.Empty<string>())
         w.WriteStringValue(p);
      w.WriteEndArray();
      w.WriteStartArray("ancestor_chain");
      foreach (var a in s.AncestorChain ?? Array.Empty<string>())
         w.WriteStringValue(a);
      w.WriteEndArray();
      w.WriteEndObject();
   }

   private static void WriteTransferLive(Utf8JsonWriter w, MoveProgressTelemetry? t)
   {
      if (t is null)
      {
         w.WriteNullValue();
         return;
      }

      // MB/s is converted with decimal megabytes and negative speeds clamp to zero, so 12.5
      // becomes 12,500,000 bytes per second and -1 becomes 0.
      var bps = (long)Math.Round(Math.Max(0, t.SpeedMBps) * 1_000_000);
      // A job is reported as cancelled only when it is neither running nor complete and its status
      // message mentions "cancel" in any case.
      var cancelled = !t.IsRunning && !t.IsComplete &&
                      (t.StatusMessage ?? "").IndexOf("cancel", StringComparison.OrdinalIgnoreCase) >= 0;
      w.WriteStartObject();
      w.WriteString("job_id", t.JobId ?? "");
      w.WriteBoolean("is_copy", t.IsCopy);
      // Any job that is not running reports is_complete true, so a cancelled job reports both
      // is_complete and is_cancelled as true.
      w.WriteBoolean("is_complete", t.IsComplete || !t.IsRunning);
      w.WriteBoolean("is_cancelled", cancelled);
      w.WriteNumber("total_files", t.TotalFiles);
      w.WriteNumber("moved_files", t.MovedFiles);
      w.WriteNumber("total_bytes", t.TotalBytes);
      w.WriteNumber("moved_bytes", t.MovedBytes);
      w.WriteNumber("reclaimed_bytes", t.ReclaimedBytes);
      w.WriteNumber("bytes_per_second", bps);
      w.WriteString("current_file", t.CurrentItem ?? "");
      w.WriteEndObject();
   }

   /// <summary>
   /// A null presence result writes all four flags as false, and the object is still emitted.
   /// </summary>
   private static void WriteAgentClis(Utf8JsonWriter w, AgentCliPresence? p)
   {
      w.WriteStartObject();
      w.WriteBoolean("claude_installed", p != null && p.ClaudeInstalled);
      w.WriteBoolean("codex_installed", p != null && p.CodexInstalled);
      w.WriteBoolean("has_anthropic_key", p != null && p.HasAnthropicByoKey);
      w.WriteBoolean("has_openai_key", p != null && p.HasOpenAiByoKey);
      w.WriteEndObject();
   }

   /// <summary>
   /// Refreshes the brain overview and, when it succeeds, the white-label brain list. That list is
   /// fetched when loadBrainsToo is set or it has never loaded. A failed overview skips it, keeping
   /// whatever list was cached. One patch is pushed before the network calls, to show loading, and
   /// one after, to show the outcome.
   /// </summary>
   private async Task LoadBrainOverviewAsync(bool loadBrainsToo)
   {
      lock (_brainLock)
      {
         _brainLoading = true;
         _brainError = "";
         _brainNotice = "";
      }

      PushBrainPatch();
      if (await FetchBrainOverviewAsync().ConfigureAwait(false))
      {
         // A non-null _brainBrainsJson counts as loaded. A PlanRequired failure resets it to null,
         // so the next refresh tries again.
         if (loadBrainsToo || _brainBrainsJson is null)
         {
            await FetchWhiteLabelBrainsAsync().ConfigureAwait(false);
         }
      }

      lock (_brainLock)
      {
         _brainLoading = false;
      }

      PushBrainPatch();
   }

   /// <summary>
   /// Succeeds only on an OK result with a non-blank body. On failure the previous overview JSON is
   /// kept and only the error text changes. The loading flag is left to the callers.
   /// </summary>
   private async Task<bool> FetchBrainOverviewAsync()
   {
      var r = await _context.Engine.StudioApi.SendStudioJsonAsync("GET", "v1/brain/overview", null, _stop.Token).ConfigureAwait(false);
      lock (_brainLock)
      {
         if (r.IsOk && !string.IsNullOrWhiteSpace(r.Value))
         {
            _brainOverviewJson = r.Value;
            _brainError = "";
            return true;
         }

         _brainError = DescribeBrainOutcome(r.Outcome);
         return false;
      }
   }

   /// <summary>
   /// Fetches the white-label brain list. A PlanRequired outcome clears the cached list and sets a
   /// fixed message, while any other failure keeps the previous list and describes the outcome
   /// instead.
   /// </summary>
   private async Task<bool> FetchWhiteLabelBrainsAsync()
   {
      var r = await _context.Engine.StudioApi.SendStudioJsonAsync("GET", "v1/brains", null, _stop.Token).ConfigureAwait(false);
      lock (_brainLock)
      {
         if (r.IsOk && !string.IsNullOrWhiteSpace(r.Value))
         {
            _brainBrainsJson = r.Value;
            _brainPlanRequired = false;
            _brainBrainsError = "";
            return true;
         }

         if (r.Outcome == ApiOutcome.PlanRequired)
         {
            _brainPlanRequired = true;
            _brainBrainsJson = null;
            _brainBrainsError = "Agency plan required for white-label brains.";
            return false;
         }

         _brainPlanRequired = false;
         _brainBrainsError = DescribeBrainOutcome(r.Outcome);
         return false;
      }
   }

   /// <summary>
   /// Sends the folder rules from the payload to the server with a PUT. The array is taken from
   /// "folder_rules", then from "rules", and an empty array is sent when neither is an array. For
   /// example, {"rules":[...]} is forwarded as {"folder_rules":[...]}.
   /// </summary>
   private async Task SaveBrainRulesAsync(JsonElement payload)
   {
      var body = BuildJsonBody(w =>
      {
         w.WritePropertyName("folder_rules");
         if (payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("folder_rules", out var raw) &&
             raw.ValueKind == JsonValueKind.Array)
         {
            raw.WriteTo(w);
         }
         else if (payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("rules", out var nested) &&
                  nested.ValueKind == JsonValueKind.Array)
         {
            nested.WriteTo(w);
         }
         else
         {
            w.WriteStartArray();
            w.WriteEndArray();
         }
      });

      // The request body is built before the loading state is set, so a malformed payload still
      // results in a request, with an empty rules array.
      lock (_brainLock)
      {
         _brainLoading = true;
         _brainError = "";
         _brainNotice = "";
      }

      PushBrainPatch();
      var r = await _context.Engine.StudioApi.SendStudioJsonAsync("PUT", "v1/brain/rules", body, _stop.Token).ConfigureAwait(false);
      if (r.IsOk)
      {
         // After a successful save, the overview is refetched so the window shows the stored
         // rules. If that refetch fails, _brainError is set alongside the success notice.
         await FetchBrainOverviewAsync().ConfigureAwait(false);
         lock (_brainLock)
         {
            _brainNotice = "Folder rules updated.";
            _brainLoading = false;
         }
      }
      else
      {
         lock (_brainLock)
         {
            _brainError = DescribeBrainOutcome(r.Outcome);
            _brainLoading = false;
         }
      }

      PushBrainPatch();
   }

   /// <summary>
   /// Asks the server to classify folders. When apply is false, the raw suggestions are kept in
   /// _brainClassifyJson for preview. When apply is true, the overview is refreshed instead and the
   /// preview is cleared.
   /// </summary>
   private async Task ClassifyBrainAsync(JsonElement payload)
   {
      // If the payload has no apply flag, only a preview is requested.
      var apply = GetBool(payload, "apply", false);
      var body = BuildJsonBody(w => { w.WriteBoolean("apply", apply); });

      lock (_brainLock)
      {
         _brainLoading = true;
         _brainError = "";
         _brainNotice = "";
      }

      PushBrainPatch();
      var r = await _context.Engine.StudioApi.SendStudioJsonAsync("POST", "v1/brain/classify", body, _stop.Token).ConfigureAwait(false);
      if (r.IsOk && !string.IsNullOrWhiteSpace(r.Value))
      {
         var count = 0;
         // The suggestion count is only used for the notice text, so unparseable JSON leaves it at
         // 0 and the response is still handled as a success.
         try
         {
            using var doc = JsonDocument.Parse(r.Value);
            if (doc.RootElement.TryGetProperty("suggestions", out var sug) && sug.ValueKind == JsonValueKind.Array)
            {
               count = sug.GetArrayLength();
            }
         }
         catch (JsonException)
         {
            /* keep raw */
         }

         if (apply)
         {
            await FetchBrainOverviewAsync().ConfigureAwait(false);
            lock (_brainLock)
            {
               _brainClassifyJson = null;
               // For example, three suggestions applied give "Applied 3 suggested folder rules.",
               // and zero suggestions give "No folder changes suggested."
               _brainNotice = count == 0 ? "No folder changes suggested." : $"Applied {count} suggested folder rules.";
               _brainLoading = false;
            }
         }
         else
         {
            lock (_brainLock)
            {
               // The unparsed response body is stored as is for the window to render.
               _brainClassifyJson = r.Value;
               _brainNotice = count == 0
                  ? "No folder changes suggested."
                  : $"Found {count} suggested folder rules.";
               _brainLoading = false;
            }
         }
      }
      else
      {
         // An OK result with a blank body also ends up here, with the message taken from
         // DescribeBrainOutcome.
         lock (_brainLock)
         {
            _brainError = DescribeBrainOutcome(r.Outcome);
            _brainLoading = false;
         }
      }

      PushBrainPatch();
   }
}
