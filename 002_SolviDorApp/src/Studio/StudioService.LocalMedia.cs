/*
 * Runs the local OCR and transcription workers and exposes their state to the studio UI.
 * StartMediaServices builds both workers over the data folder's media directory and the sync root.
 * It re-pushes the localMedia patch whenever either worker raises StateChanged, and outside test
 * identities it polls their power source on a 30-second timer. UI commands arrive through
 * TryDispatchMediaCommand, which changes worker settings or starts and cancels work, then pushes a
 * fresh snapshot. WriteLocalMediaState writes nothing until both workers exist, so patches sent
 * before startup simply lack the localMedia section.
 */
using System.Text.Json;
using SolviDor.App.Media;
using SolviDor.Core.Studio;

namespace SolviDor.App.Studio;

internal sealed partial class StudioService
{
    private void StartMediaServices()
    {
        string mediaRoot = Path.Combine(_context.Identity.DataFolder, "media");
        // The OCR worker gets only the media root, while the transcribe worker also gets the data
        // folder itself.
        _localOcr = new WindowsLocalOcrWorker(
            mediaRoot,
            _platform.SyncRootPath,
            _context.Identity.DriveFolderName,
            _context.Log);
        _localTranscribe = new WindowsLocalTranscribeWorker(
            _context.Identity.DataFolder,
            mediaRoot,
            _platform.SyncRootPath,
            _context.Identity.DriveFolderName,
            _context.Log);

        // The event argument is ignored; every change triggers a full re-read through GetSnapshot
        // when the patch is written.
        _localOcr.StateChanged += _ =>
        {
            PushLocalMediaPatch();
        };
        _localTranscribe.StateChanged += _ =>
        {
            PushLocalMediaPatch();
        };

        // Test identities get no timer, so RefreshMediaPowerTick is never scheduled for them.
        if (!_context.Identity.IsTest)
        {
            // The first tick comes 30 seconds after start and then every 30 seconds, on a
            // thread-pool thread.
            _mediaPowerTimer = new System.Threading.Timer(
                _ =>
                {
                    RefreshMediaPowerTick();
                },
                null,
                TimeSpan.FromSeconds(30),
                TimeSpan.FromSeconds(30));
        }
    }

    private void StopMediaServices()
    {
        // Timer disposal errors are swallowed, and the field is cleared so a repeated call skips
        // this block. The worker fields are kept, so commands are still dispatched after this.
        if (_mediaPowerTimer != null)
        {
            try { _mediaPowerTimer.Dispose(); } catch { }
            _mediaPowerTimer = null;
        }
        _localOcr?.CancelScan();
        _localTranscribe?.CancelQueue();
    }

    private void RefreshMediaPowerTick()
    {
        // Exceptions are swallowed so that none escapes onto the timer thread. If the OCR refresh
        // throws, the transcribe refresh is skipped for that tick.
        try
        {
            _localOcr?.RefreshPowerSourceState();
            _localTranscribe?.RefreshPowerSourceState();
        }
        catch { }
    }

    /// <summary>
    /// Returns false when the workers do not exist yet or the command is unknown. It returns true
    /// for every listed command, even when the payload was unusable and nothing changed.
    /// </summary>
    private bool TryDispatchMediaCommand(string cmd, JsonElement payload)
    {
        if (_localOcr == null || _localTranscribe == null)
        {
            return false;
        }

        switch (cmd)
        {
            case "media_status":
            {
                PushLocalMediaPatch();
                return true;
            }
            case "media_run_ocr":
            {
                // A missing, empty or all-blank folder list keeps the current opt-in folders; only
                // a non-empty list replaces them before the scan starts.
                List<string>? folders = ReadStringArray(payload, "folders");
                if (folders is { Count: > 0 })
                {
                    _localOcr.SetOptInFolders(folders);
                }
                bool force = GetBool(payload, "force", false);
                // Clearing the note keeps an old message out of the summary written for the new
                // run.
                _localMediaNote = null;
                _localOcr.StartScan(null, force);
                PushLocalMediaPatch();
                return true;
            }
            case "media_run_transcribe":
            {
                List<string>? folders = ReadStringArray(payload, "folders");
                if (folders is { Count: > 0 })
                {
                    _localTranscribe.SetOptInFolders(folders);
                }
                bool force = GetBool(payload, "force", false);
                _localMediaNote = null;
                _localTranscribe.StartQueue(null, force);
                PushLocalMediaPatch();
                return true;
            }
            case "media_cancel":
            {
                // A missing kind means all. An unrecognized kind cancels nothing but still pushes
                // the current state.
                string kind = (GetStr(payload, "kind") ?? "all").Trim().ToLowerInvariant();
                if (kind == "ocr" || kind == "all")
                {
                    _localOcr.CancelScan();
                }
                if (kind == "transcribe" || kind == "all")
                {
                    _localTranscribe.CancelQueue();
                }
                PushLocalMediaPatch();
                return true;
            }
            case "media_set_pause_battery":
            {
                // A missing or non-boolean enabled value turns pausing on, and the same setting
                // goes to both workers.
                bool enabled = GetBool(payload, "enabled", true);
                _localOcr.SetPauseOnBattery(enabled);
                _localTranscribe.SetPauseOnBattery(enabled);
                PushLocalMediaPatch();
                return true;
            }
            case "media_set_diarize":
            {
                bool enabled = GetBool(payload, "enabled", true);
                _localTranscribe.SetDiarizeEnabled(enabled);
                PushLocalMediaPatch();
                return true;
            }
            case "media_set_folders":
            {
                // Unlike the run commands, a missing or empty folder list here clears the opt-in
                // folders for the chosen kind.
                string kind = (GetStr(payload, "kind") ?? "all").Trim().ToLowerInvariant();
                List<string> folders = ReadStringArray(payload, "folders") ?? new List<string>();
                if (kind == "ocr" || kind == "all")
                {
                    _localOcr.SetOptInFolders(folders);
                }
                if (kind == "transcribe" || kind == "all")
                {
                    _localTranscribe.SetOptInFolders(folders);
                }
                PushLocalMediaPatch();
                return true;
            }
            case "media_rename_speaker":
            {
                string? id = GetStr(payload, "id");
                string? name = GetStr(payload, "name");
                // Both id and name must be non-blank; otherwise the rename is skipped without
                // notice and the unchanged state is pushed.
                if (!string.IsNullOrWhiteSpace(id) && !string.IsNullOrWhiteSpace(name))
                {
                    _localTranscribe.RenameSpeaker(id!, name!);
                }
                PushLocalMediaPatch();
                return true;
            }
            default:
                return false;
        }
    }

    /// <summary>
    /// Sends only the localMedia section, whereas PushBrainPatch sends it together with the brain
    /// sections.
    /// </summary>
    private void PushLocalMediaPatch()
    {
        PushStudioPatch(w => WriteLocalMediaState(w));
    }

    private void WriteLocalMediaState(Utf8JsonWriter w)
    {
        if (_localOcr == null || _localTranscribe == null)
        {
            return;
        }
        // Each worker is read once into a snapshot, and every field below is written from these
        // two values.
        LocalOcrStatusSnapshot ocr = _localOcr.GetSnapshot();
        LocalTranscribeStatusSnapshot tr = _localTranscribe.GetSnapshot();
        string? summary = LocalMediaStatusText.Summary(
            ocr.IsPausedOnBattery,
            ocr.IsRunning,
            ocr.CurrentFile,
            ocr.ProcessedCount,
            tr.IsPausedOnBattery,
            tr.IsRunning,
            tr.CurrentFile,
            tr.CurrentStage,
            tr.ProcessedCount,
            _localMediaNote);

        w.WritePropertyName("localMedia");
        w.WriteStartObject();
        if (summary != null)
        {
            w.WriteString("summary", summary);
        }
        else
        {
            w.WriteNull("summary");
        }
        // The top-level flags combine both workers with OR, so running or pauseOnBattery is true
        // if either worker has it. diarize comes only from transcription.
        w.WriteBoolean("running", ocr.IsRunning || tr.IsRunning);
        w.WriteBoolean("pauseOnBattery", ocr.PauseOnBattery || tr.PauseOnBattery);
        w.WriteBoolean("pausedOnBattery", ocr.IsPausedOnBattery || tr.IsPausedOnBattery);
        w.WriteBoolean("diarize", tr.Diarize);

        w.WritePropertyName("ocr");
        w.WriteStartObject();
        w.WriteBoolean("isRunning", ocr.IsRunning);
        w.WriteBoolean("isPausedOnBattery", ocr.IsPausedOnBattery);
        if (ocr.CurrentFile != null) w.WriteString("currentFile", ocr.CurrentFile);
        else w.WriteNull("currentFile");
        // OCR reports its queued count directly, while transcription's count is the length of its
        // queued path list.
        w.WriteNumber("queuedCount", ocr.QueuedCount);
        w.WriteNumber("processedCount", ocr.ProcessedCount);
        w.WriteNumber("skippedCount", ocr.SkippedCount);
        w.WriteNumber("failedCount", ocr.FailedCount);
        if (ocr.LastError != null) w.WriteString("lastError", ocr.LastError);
        else w.WriteNull("lastError");
        w.WritePropertyName("optInFolders");
        w.WriteStartArray();
        foreach (string folder in ocr.OptInFolders)
        {
            w.WriteStringValue(folder);
        }
        w.WriteEndArray();
        w.WriteEndObject();

        w.WritePropertyName("transcribe");
        w.WriteStartObject();
        w.WriteBoolean("isRunning", tr.IsRunning);
        w.WriteBoolean("isPausedOnBattery", tr.IsPausedOnBattery);
        if (tr.CurrentFile != null) w.WriteString("currentFile", tr.CurrentFile);
        else w.WriteNull("currentFile");
        if (tr.CurrentStage != null) w.WriteString("currentStage", tr.CurrentStage);
        else w.WriteNull("currentStage");
        w.WriteNumber("currentProgress", tr.CurrentProgress);
        w.WriteNumber("queuedCount", tr.QueuedPaths.Count);
        w.WriteNumber("processedCount", tr.ProcessedCount);
        w.WriteNumber("skippedCount", tr.SkippedCount);
        w.WriteNumber("failedCount", tr.FailedCount);
        if (tr.LastError != null) w.WriteString("lastError", tr.LastError);
        else w.WriteNull("lastError");
        w.WriteBoolean("diarize", tr.Diarize);
        w.WritePropertyName("optInFolders");
        w.WriteStartArray();
        foreach (string folder in tr.OptInFolders)
        {
            w.WriteStringValue(folder);
        }
        w.WriteEndArray();
        w.WritePropertyName("speakers");
        w.WriteStartArray();
        foreach (SpeakerProfile speaker in tr.Speakers)
        {
            w.WriteStartObject();
            // A null speaker id or name is written as an empty string, so these fields are strings
            // in every patch.
            w.WriteString("id", speaker.Id ?? "");
            w.WriteString("name", speaker.Name ?? "");
            w.WriteNumber("duration", speaker.Duration);
            w.WriteNumber("updateCount", speaker.UpdateCount);
            w.WriteBoolean("isPermanent", speaker.IsPermanent);
            w.WriteEndObject();
        }
        w.WriteEndArray();
        w.WriteEndObject();

        w.WriteEndObject();
    }

    private static List<string>? ReadStringArray(JsonElement payload, string key)
    {
        // Returns null when the payload is not an object or the key is missing or not an array. It
        // returns an empty list when the array holds no non-blank strings. Non-string entries are
        // dropped.
        if (payload.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        if (!payload.TryGetProperty(key, out JsonElement arr) || arr.ValueKind != JsonValueKind.Array)
        {
            return null;
        }
        List<string> items = new List<string>();
        foreach (JsonElement el in arr.EnumerateArray())
        {
            if (el.ValueKind == JsonValueKind.String)
            {
                string? value = el.GetString();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    items.Add(value!);
                }
            }
        }
        return items;
    }
}
