/*
 * Runs local speech-to-text over media files in the opt-in folders. For each file it writes a
 * WebVTT file and a Markdown transcript beside the source, and can label speakers by diarizing the
 * audio and matching voices against a stored speaker bank. Settings, per-file processing records
 * and speaker profiles are each loaded from a JSON file in the constructor and written back after
 * every change. StartQueue launches RunOptInQueueAsync on a background task, and that task calls
 * TranscribeMediaFileAsync for each discovered file, which decodes, optionally diarizes, detects
 * speech, recognizes it and saves the outputs. All mutable fields are guarded by _lock, and each
 * change is broadcast through StateChanged as a snapshot copied under that lock.
 */
namespace SolviDor.App.Media;

using System.Linq;
using System.Text;
using SolviDor.Core;
using SolviDor.Core.Studio;

/// <summary>Processes opted-in folders with Parakeet ASR + optional pyannote speaker diarization.</summary>
internal sealed class WindowsLocalTranscribeWorker
{
    /// <summary>
    /// Only passed on to SherpaRuntime.EnsureReadyAsync, which prepares the model files for a
    /// transcription.
    /// </summary>
    private readonly string _dataFolder;
    private readonly string _configPath;
    private readonly string _statePath;
    private readonly string _speakersPath;
    private readonly string _syncRootPath;
    private readonly string _driveFolderName;
    private readonly ILog _log;
    /// <summary>
    /// Guards every mutable field below. The worker is touched both by callers and by the
    /// background queue task.
    /// </summary>
    private readonly object _lock = new();

    private LocalMediaConfig _config;
    private LocalMediaState _state;
    private SpeakerBank _speakerBank;
    /// <summary>
    /// Token source of the current queue run. It is set to null by CancelQueue or by the run's own
    /// finally block, and the finally block compares tokens to decide whether it still owns the
    /// shared status.
    /// </summary>
    private CancellationTokenSource? _activeCts;
    private bool _isRunning;
    /// <summary>
    /// True only when PauseOnBattery is enabled and the machine currently reports battery power. It
    /// is recomputed at start, on settings changes, and before each file in a run.
    /// </summary>
    private bool _isPausedOnBattery;
    private string? _currentFile;
    private string? _currentStage;
    private double _currentProgress;
    private int _processedCount;
    private int _skippedCount;
    private int _failedCount;
    private string? _lastError;
    /// <summary>
    /// Relative paths still waiting in the current run. The list is filled once discovery finishes
    /// and shrinks by one entry after each file.
    /// </summary>
    private List<string> _queuedPaths = new();

    /// <summary>
    /// Raised on whichever thread made the change, including the background queue task. Handlers
    /// always receive a fresh copy, never the live fields.
    /// </summary>
    public event Action<LocalTranscribeStatusSnapshot>? StateChanged;

    public WindowsLocalTranscribeWorker(string dataFolder, string mediaDataDir, string syncRootPath, string driveFolderName, ILog log)
    {
        _dataFolder = dataFolder;
        _configPath = Path.Combine(mediaDataDir, "local-transcription.json");
        _statePath = Path.Combine(mediaDataDir, "local-transcription-state.json");
        _speakersPath = Path.Combine(mediaDataDir, "speaker-profiles.json");
        _syncRootPath = syncRootPath;
        _driveFolderName = driveFolderName;
        _log = log;
        _config = LocalMediaJson.Parse<LocalMediaConfig>(MediaPlatformHelpers.TryReadText(_configPath));
        _state = LocalMediaJson.Parse<LocalMediaState>(MediaPlatformHelpers.TryReadText(_statePath));
        _speakerBank = SpeakerBank.Parse(MediaPlatformHelpers.TryReadText(_speakersPath));
        // The worker starts paused only if the loaded config asks to pause on battery and the PC
        // is on battery right now.
        _isPausedOnBattery = _config.PauseOnBattery && MediaPlatformHelpers.IsOnBatteryPower();
    }

    public LocalTranscribeStatusSnapshot GetSnapshot()
    {
        lock (_lock)
        {
            // Lists are copied and speaker profiles are rebuilt field by field, so a handler
            // holding the snapshot never sees later changes to the queue, config or bank.
            return new LocalTranscribeStatusSnapshot
            {
                IsRunning = _isRunning,
                IsPausedOnBattery = _isPausedOnBattery,
                CurrentFile = _currentFile,
                CurrentStage = _currentStage,
                CurrentProgress = _currentProgress,
                QueuedPaths = new List<string>(_queuedPaths),
                ProcessedCount = _processedCount,
                SkippedCount = _skippedCount,
                FailedCount = _failedCount,
                LastError = _lastError,
                PauseOnBattery = _config.PauseOnBattery,
                Diarize = _config.Diarize,
                OptInFolders = new List<string>(_config.OptInFolders ?? new List<string>()),
                Speakers = _speakerBank.Speakers.Select(s => new SpeakerProfile
                {
                    Id = s.Id, Name = s.Name, Duration = s.Duration, UpdateCount = s.UpdateCount,
                    IsPermanent = s.IsPermanent, CreatedAt = s.CreatedAt, UpdatedAt = s.UpdatedAt,
                }).ToList(),
            };
        }
    }

    public void SetOptInFolders(IEnumerable<string> folders)
    {
        // The folder list is normalized before the lock is taken. The cleaned list replaces the
        // previous one entirely rather than being merged with it.
        var cleaned = LocalMediaPaths.CleanFolderList(folders, _driveFolderName);
        lock (_lock)
        {
            _config.OptInFolders = cleaned;
            _config.UpdatedAt = SpeakerBank.Iso(DateTime.UtcNow);
            SaveConfigLocked();
        }
        EmitState();
    }

    public void SetPauseOnBattery(bool pause)
    {
        lock (_lock)
        {
            _config.PauseOnBattery = pause;
            _config.UpdatedAt = SpeakerBank.Iso(DateTime.UtcNow);
            // Turning the option off clears any current pause at once. Turning it on pauses only
            // if the machine is on battery at this moment.
            _isPausedOnBattery = pause && MediaPlatformHelpers.IsOnBatteryPower();
            SaveConfigLocked();
        }
        EmitState();
    }

    public void SetDiarizeEnabled(bool enabled)
    {
        lock (_lock)
        {
            _config.Diarize = enabled;
            _config.UpdatedAt = SpeakerBank.Iso(DateTime.UtcNow);
            SaveConfigLocked();
        }
        EmitState();
    }

    public void RenameSpeaker(string id, string newName)
    {
        bool changed;
        lock (_lock)
        {
            // The bank is re-read from disk before renaming, so the rename applies to the file's
            // current contents rather than the copy loaded earlier. Nothing is saved or emitted
            // when Rename reports no change.
            _speakerBank = SpeakerBank.Parse(MediaPlatformHelpers.TryReadText(_speakersPath));
            changed = _speakerBank.Rename(id, newName, DateTime.UtcNow);
            if (changed)
            {
                SaveSpeakersLocked();
            }
        }
        if (changed)
        {
            EmitState();
        }
    }

    public void RefreshPowerSourceState()
    {
        bool changed;
        lock (_lock)
        {
            // Emits only on a transition between paused and not paused. The queue calls this
            // before every file so that a run stops soon after the PC unplugs.
            var pause = _config.PauseOnBattery && MediaPlatformHelpers.IsOnBatteryPower();
            changed = pause != _isPausedOnBattery;
            _isPausedOnBattery = pause;
        }
        if (changed)
        {
            EmitState();
        }
    }

    /// <summary>Process all discovered media under the configured opt-in folders.</summary>
    public void StartQueue(string? vaultRootOverride = null, bool force = false)
    {
        string vaultRoot;
        CancellationTokenSource cts;

        lock (_lock)
        {
            // A second start while a run is active is ignored, including its force flag and its
            // vault root override.
            if (_isRunning)
            {
                return;
            }
            _isPausedOnBattery = _config.PauseOnBattery && MediaPlatformHelpers.IsOnBatteryPower();
            if (_isPausedOnBattery)
            {
                _lastError = "Paused on battery power. Plug in PC or enable battery transcription.";
                // The snapshot for this event is taken on a thread-pool task, after this method
                // has already released the lock.
                EmitStateOutsideLock();
                return;
            }

            // Counters and progress reset here, so the figures in a snapshot always describe the
            // latest run only.
            _activeCts = new CancellationTokenSource();
            cts = _activeCts;
            _isRunning = true;
            _lastError = null;
            _processedCount = 0;
            _skippedCount = 0;
            _failedCount = 0;
            _currentFile = null;
            _currentStage = null;
            _currentProgress = 0;
            _queuedPaths.Clear();
            // A non-blank override wins. Otherwise the root is resolved from the configured vault
            // path, the sync root and the drive folder name.
            vaultRoot = !string.IsNullOrWhiteSpace(vaultRootOverride)
                ? vaultRootOverride!
                : MediaPlatformHelpers.ResolveVaultRoot(_config.VaultRootPath, _syncRootPath, _driveFolderName);
        }

        EmitState();

        // Fire-and-forget. The run reports through StateChanged, and its finally block restores
        // the idle status.
        _ = Task.Run(() => RunOptInQueueAsync(vaultRoot, force, cts.Token));
    }

    public void CancelQueue()
    {
        lock (_lock)
        {
            if (_activeCts != null)
            {
                // Any exception from Cancel is ignored. Clearing _activeCts lets a later
                // StartQueue create a new run while the old task is still exiting.
                try { _activeCts.Cancel(); } catch { }
                _activeCts = null;
            }
            // The idle status is published immediately, without waiting for the background task.
            // That task stops at its next cancellation check.
            _isRunning = false;
            _currentFile = null;
            _currentStage = null;
            _currentProgress = 0;
            _queuedPaths.Clear();
        }
        EmitState();
    }

    private async Task RunOptInQueueAsync(string vaultRoot, bool force, CancellationToken ct)
    {
        try
        {
            List<string> folders;
            lock (_lock)
            {
                // The folder list is copied under the lock, so config changes made during the run
                // do not affect this run's discovery.
                folders = new List<string>(_config.OptInFolders ?? new List<string>());
            }

            var candidates = MediaPlatformHelpers.DiscoverCandidates(vaultRoot, folders, LocalMediaPaths.IsMediaCandidate);
            lock (_lock)
            {
                _queuedPaths = candidates.Select(c => c.RelativePath).ToList();
            }
            EmitState();

            foreach (var candidate in candidates)
            {
                if (ct.IsCancellationRequested)
                {
                    break;
                }
                // A switch to battery mid-run ends the loop with a message in _lastError. The
                // files not yet processed are dropped from the queue by the finally block.
                RefreshPowerSourceState();
                bool paused;
                lock (_lock) { paused = _isPausedOnBattery; }
                if (paused)
                {
                    lock (_lock) { _lastError = "Paused on battery power."; }
                    break;
                }

                lock (_lock)
                {
                    _currentFile = candidate.RelativePath;
                    _currentProgress = 0;
                }
                EmitState();

                try
                {
                    var result = await TranscribeMediaFileAsync(candidate.FullPath, candidate.RelativePath, force, ct).ConfigureAwait(false);
                    lock (_lock)
                    {
                        // A result without written output, such as an unchanged file skipped by
                        // the cache check, counts as skipped rather than processed.
                        if (result.DidWriteOutput) _processedCount++;
                        else _skippedCount++;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation ends the run without counting the current file as failed.
                    break;
                }
                catch (Exception ex)
                {
                    // Any other error counts as one failure and is kept as _lastError, and the
                    // loop moves on to the next file.
                    _log?.Warn($"local-transcribe: failed {candidate.RelativePath} ({ex.Message})");
                    lock (_lock)
                    {
                        _failedCount++;
                        _lastError = ex.Message;
                    }
                }

                lock (_lock)
                {
                    _queuedPaths.RemoveAll(p => p == candidate.RelativePath);
                }
                EmitState();
            }
        }
        finally
        {
            lock (_lock)
            {
                // Resets only if no newer run has taken over. After a CancelQueue and a fresh
                // StartQueue, _activeCts holds a different token, so the old run leaves the new
                // run's status alone.
                if (_activeCts is null || _activeCts.Token == ct)
                {
                    _isRunning = false;
                    _currentFile = null;
                    _currentStage = null;
                    _currentProgress = 0;
                    _queuedPaths.Clear();
                    _activeCts = null;
                }
            }
            EmitState();
        }
    }

    /// <summary>Transcribe a single audio/video file. Used by the queue.</summary>
    public async Task<LocalTranscribeFileResult> TranscribeMediaFileAsync(
        string sourcePath,
        string? relativePath = null,
        bool force = false,
        CancellationToken ct = default)
    {
        var fullPath = Path.GetFullPath(sourcePath);
        // The relative path, or the bare file name when none is given, is the key in _state.Files.
        // The same source reached under two different relative paths therefore gets two separate
        // records.
        var rel = LocalMediaPaths.NormalizeRelativePath(relativePath ?? Path.GetFileName(fullPath), _driveFolderName);
        var vttPath = LocalMediaPaths.VttPath(fullPath);
        var mdPath = LocalMediaPaths.TranscriptMarkdownPath(fullPath);
        var vttRel = LocalMediaPaths.VttPath(rel);
        var mdRel = LocalMediaPaths.TranscriptMarkdownPath(rel);

        MediaPlatformHelpers.GetFileMetadata(fullPath, out var sizeBytes, out var mtimeEpoch);

        // Without force, a file is skipped when its record exists and IsUnchanged accepts the
        // stored size and mtime together with whether the VTT output still exists.
        if (!force)
        {
            LocalMediaFileRecord? rec;
            lock (_lock)
            {
                _state.Files.TryGetValue(rel, out rec);
            }
            if (rec is not null && LocalMediaPaths.IsUnchanged(rec.SizeBytes, rec.ModifiedAtEpoch, sizeBytes, mtimeEpoch, File.Exists(vttPath)))
            {
                return new LocalTranscribeFileResult { SourcePath = fullPath, EngineUsed = "cached", SkippedReason = "unchanged" };
            }
        }

        bool diarize;
        lock (_lock) { diarize = _config.Diarize; }

        // The decoder reads readable.ReadablePath, not fullPath. The object is disposed when this
        // method returns or throws.
        using var readable = TransientReadableFile.Prepare(fullPath, "solvidor-asr");

        UpdateProgress("preparing_runtime", 0.01);
        var models = await SherpaRuntime.EnsureReadyAsync(_dataFolder, diarize, UpdateProgress, ct).ConfigureAwait(false);

        UpdateProgress("decoding_audio", 0.05);
        var samples = await WindowsAudioDecoder.DecodeTo16kMonoAsync(readable.ReadablePath, ct).ConfigureAwait(false);
        // An empty decode raises an error, so the queue counts the file as failed instead of
        // writing empty transcripts.
        if (samples is null || samples.Length == 0)
        {
            throw new InvalidOperationException($"No audio samples decoded from {Path.GetFileName(fullPath)}");
        }

        // Samples are 16 kHz mono, so 480000 samples give 30 seconds.
        var durationSeconds = samples.Length / 16000.0;
        // Half the cores, bounded between 2 and 6 threads. For example, 16 cores give 8, which is
        // capped to 6, and 2 cores give 1, which is raised to 2.
        var threads = Math.Max(2, Math.Min(6, Environment.ProcessorCount / 2));

        // Stays empty when diarization is off, and BuildCues then receives no speaker turns.
        List<SpeakerTurn> speakerTurns = new();
        if (diarize)
        {
            ct.ThrowIfCancellationRequested();
            UpdateProgress("loading_diarizer", 0.20);
            speakerTurns = RunDiarizationAndMapSpeakers(samples, models, threads, ct);
        }

        ct.ThrowIfCancellationRequested();
        UpdateProgress("loading_asr", 0.55);
        RunVadAndAsr(samples, models, threads, ct, out var allWords, out var fallbackText);

        UpdateProgress("writing_outputs", 0.92);
        var cues = LocalTranscriptFormat.BuildCues(allWords, speakerTurns, fallbackText, durationSeconds);
        var vtt = LocalTranscriptFormat.RenderWebVtt(cues);
        var markdown = LocalTranscriptFormat.RenderMarkdown(cues, rel, durationSeconds, diarize, "sherpa_onnx_parakeet_tdt_v3");

        // Both outputs are written before the state record is saved. If either write throws, no
        // record is stored and the file is processed again on the next run.
        MediaPlatformHelpers.WriteAtomicUtf8(vttPath, vtt);
        MediaPlatformHelpers.WriteAtomicUtf8(mdPath, markdown);

        lock (_lock)
        {
            // Overwrites any earlier record for the same relative path with the new size, mtime
            // and output paths.
            _state.Files[rel] = new LocalMediaFileRecord
            {
                RelativePath = rel,
                SizeBytes = sizeBytes,
                ModifiedAtEpoch = mtimeEpoch,
                VttRelativePath = vttRel,
                MdRelativePath = mdRel,
                ProcessedAt = SpeakerBank.Iso(DateTime.UtcNow),
            };
            SaveStateLocked();
        }

        UpdateProgress("done", 1.0);
        return new LocalTranscribeFileResult
        {
            SourcePath = fullPath,
            VttOutputPath = vttPath,
            MarkdownOutputPath = mdPath,
            EngineUsed = "sherpa_onnx_parakeet_tdt_v3",
            CueCount = cues.Count,
            DurationSeconds = durationSeconds,
        };
    }

    /// <summary>
    /// Runs in two phases. First the diarizer splits the audio into speaker clusters, then each
    /// cluster gets one voice embedding that is matched or added in the speaker bank to produce a
    /// display label for its turns.
    /// </summary>
    private List<SpeakerTurn> RunDiarizationAndMapSpeakers(float[] samples, SherpaModelPaths models, int numThreads, CancellationToken ct)
    {
        var diarConfig = new SherpaOnnx.OfflineSpeakerDiarizationConfig
        {
            Segmentation =
            {
                Pyannote = { Model = models.DiarizeSegmentation },
                NumThreads = numThreads,
                Provider = "cpu",
                Debug = 0,
            },
            Embedding =
            {
                Model = models.DiarizeEmbedding,
                NumThreads = numThreads,
                Provider = "cpu",
                Debug = 0,
            },
            Clustering =
            {
                NumClusters = -1,
                Threshold = 0.38f,
            },
            MinDurationOn = 0.3f,
            MinDurationOff = 0.5f,
        };

        SherpaOnnx.OfflineSpeakerDiarizationSegment[] rawSegments;
        using (var diarizer = new SherpaOnnx.OfflineSpeakerDiarization(diarConfig))
        {
            UpdateProgress("diarizing", 0.30);
            // Diarization progress maps into the range 0.30 to 0.52, so halfway through reports
            // 0.30 + 0.5 × 0.22 = 0.41. The callback returns 1 once cancellation is requested and
            // 0 otherwise.
            rawSegments = diarizer.ProcessWithCallback(
                samples,
                (processed, total, _) =>
                {
                    if (ct.IsCancellationRequested)
                    {
                        return 1;
                    }
                    if (total > 0)
                    {
                        var pct = Math.Min(1.0, processed / (double)total);
                        UpdateProgress("diarizing", 0.30 + pct * 0.22);
                    }
                    return 0;
                },
                IntPtr.Zero);
        }

        // Without segments the transcript has no speaker turns, and the speaker bank is neither
        // read nor saved.
        if (rawSegments is null || rawSegments.Length == 0)
        {
            return new List<SpeakerTurn>();
        }

        var speakerLabels = new Dictionary<int, string>();
        {
            var embConfig = new SherpaOnnx.SpeakerEmbeddingExtractorConfig
            {
                Model = models.DiarizeEmbedding,
                NumThreads = numThreads,
                Provider = "cpu",
                Debug = 0,
            };
            using var extractor = new SherpaOnnx.SpeakerEmbeddingExtractor(embConfig);

            // Clusters are ordered by their earliest segment start, so matching and any new
            // profiles follow the order in which speakers first speak.
            var uniqueClusters = rawSegments
                .GroupBy(s => s.Speaker)
                .OrderBy(g => g.Min(x => x.Start))
                .ToList();

            // Shared by all clusters of this file and passed into every MatchOrAdd call.
            var newIdSet = new HashSet<string>(StringComparer.Ordinal);
            var bankChanged = false;

            lock (_lock)
            {
                // The bank is re-read from disk so that renames or edits saved since the last load
                // are included before matching.
                _speakerBank = SpeakerBank.Parse(MediaPlatformHelpers.TryReadText(_speakersPath));
            }

            foreach (var cluster in uniqueClusters)
            {
                ct.ThrowIfCancellationRequested();

                // Negative segment lengths count as zero toward the duration handed to the bank.
                var clusterDuration = cluster.Sum(s => Math.Max(0f, s.End - s.Start));
                var clusterSegs = cluster.ToList();

                // Gather audio for this cluster (up to ~20 s, concatenated from longest segments).
                var accumulated = CollectClusterSamples(samples, clusterSegs, maxSamples: 320000);
                float[]? emb = null;
                // At least 8000 samples, half a second of audio, is needed before an embedding is
                // attempted.
                if (accumulated.Length >= 8000)
                {
                    using var stream = extractor.CreateStream();
                    stream.AcceptWaveform(16000, accumulated);
                    stream.InputFinished();
                    if (extractor.IsReady(stream))
                    {
                        emb = extractor.Compute(stream);
                    }
                }

                // Clusters without a usable embedding get a positional label instead, so cluster 0
                // becomes "Speaker 1".
                if (emb is not null && emb.Length > 0)
                {
                    SpeakerProfile matched;
                    lock (_lock)
                    {
                        matched = _speakerBank.MatchOrAdd(emb, clusterDuration, DateTime.UtcNow, newIdSet);
                        // Set after any match or add, and the bank is saved once after all
                        // clusters have been handled.
                        bankChanged = true;
                    }
                    speakerLabels[cluster.Key] = SpeakerBank.LabelFor(matched);
                }
                else
                {
                    speakerLabels[cluster.Key] = $"Speaker {cluster.Key + 1}";
                }
            }

            if (bankChanged)
            {
                lock (_lock)
                {
                    SaveSpeakersLocked();
                }
            }
        }

        var turns = new List<SpeakerTurn>(rawSegments.Length);
        foreach (var seg in rawSegments)
        {
            // Every raw segment keeps its diarizer order and timing and only receives its
            // cluster's label.
            if (!speakerLabels.TryGetValue(seg.Speaker, out var name))
            {
                name = $"Speaker {seg.Speaker + 1}";
            }
            turns.Add(new SpeakerTurn(seg.Start, seg.End, name));
        }
        return turns;
    }

    /// <summary>
    /// Takes the longest segments first until maxSamples is reached. With segments of 15 s and 10 s
    /// and a limit of 320000, the first adds 240000 samples and the second is cut to 80000.
    /// </summary>
    private static float[] CollectClusterSamples(float[] allSamples, IEnumerable<SherpaOnnx.OfflineSpeakerDiarizationSegment> segs, int maxSamples)
    {
        var ordered = segs.OrderByDescending(s => s.End - s.Start).ToList();
        var list = new List<float[]>();
        var total = 0;
        foreach (var seg in ordered)
        {
            // Segment times in seconds become sample indexes at 16 kHz, clamped to the bounds of
            // the array.
            var startIdx = Math.Max(0, (int)(seg.Start * 16000f));
            var endIdx = Math.Min(allSamples.Length, (int)(seg.End * 16000f));
            var len = endIdx - startIdx;
            if (len <= 0) continue;
            var available = maxSamples - total;
            if (len > available) len = available;
            var chunk = new float[len];
            Array.Copy(allSamples, startIdx, chunk, 0, len);
            list.Add(chunk);
            total += len;
            if (total >= maxSamples) break;
        }
        var result = new float[total];
        var offset = 0;
        foreach (var chunk in list)
        {
            Array.Copy(chunk, 0, result, offset, chunk.Length);
            offset += chunk.Length;
        }
        return result;
    }

    /// <summary>
    /// Finds speech segments, decodes each one separately, and shifts token timestamps by the
    /// segment's start time. Segments that have text but no timestamps go into fallbackText
    /// instead.
    /// </summary>
    private void RunVadAndAsr(float[] samples, SherpaModelPaths models, int numThreads, CancellationToken ct, out List<TimedWord> allWords, out string fallbackText)
    {
        var recognizerConfig = new SherpaOnnx.OfflineRecognizerConfig
        {
            FeatConfig = { SampleRate = 16000, FeatureDim = 80 },
            ModelConfig =
            {
                Transducer =
                {
                    Encoder = models.AsrEncoder,
                    Decoder = models.AsrDecoder,
                    Joiner = models.AsrJoiner,
                },
                Tokens = models.AsrTokens,
                ModelType = "nemo_transducer",
                NumThreads = numThreads,
                Provider = "cpu",
                Debug = 0,
            },
            DecodingMethod = "greedy_search",
        };

        var segments = DetectSpeechSegments(samples, models.SileroVad, ct);
        if (segments.Count == 0)
        {
            // If no speech is detected, the whole file is still recognized in fixed 25-second
            // pieces.
            segments = BuildFixedChunks(samples, chunkSeconds: 25);
        }

        allWords = new List<TimedWord>();
        var fallbackParts = new List<string>();

        using var recognizer = new SherpaOnnx.OfflineRecognizer(recognizerConfig);
        for (var i = 0; i < segments.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            // Progress moves from 0.58 toward 0.90. For example, segment 5 of 10 reports 0.58 +
            // 0.32 × 5 / 10 = 0.74.
            var progress = 0.58 + (0.32 * i / Math.Max(1, segments.Count));
            UpdateProgress("transcribing", progress);

            var segment = segments[i];
            using var stream = recognizer.CreateStream();
            stream.AcceptWaveform(16000, segment.Samples);
            recognizer.Decode(stream);

            var result = stream.Result;
            if (result is null)
            {
                continue;
            }

            // Segment bounds in seconds within the whole file, used to place this segment's words.
            var segStart = segment.StartSample / 16000.0;
            var segEnd = (segment.StartSample + segment.Samples.Length) / 16000.0;

            if (result.Tokens is { Length: > 0 } && result.Timestamps is { Length: > 0 })
            {
                allWords.AddRange(LocalTranscriptFormat.BuildWordTimings(result.Tokens, result.Timestamps, segStart, segEnd));
            }
            else if (!string.IsNullOrWhiteSpace(result.Text))
            {
                fallbackParts.Add(result.Text.Trim());
            }
        }

        fallbackText = string.Join(" ", fallbackParts);
    }

    /// <summary>
    /// Feeds the audio to the voice activity detector in 512-sample windows and collects every
    /// non-empty speech segment with its start offset.
    /// </summary>
    private static List<AudioSegment> DetectSpeechSegments(float[] samples, string sileroVadPath, CancellationToken ct)
    {
        var list = new List<AudioSegment>();
        var vadConfig = new SherpaOnnx.VadModelConfig
        {
            SileroVad =
            {
                Model = sileroVadPath,
                Threshold = 0.45f,
                MinSilenceDuration = 0.5f,
                MinSpeechDuration = 0.25f,
                WindowSize = 512,
                MaxSpeechDuration = 25f,
            },
            SampleRate = 16000,
            NumThreads = 1,
            Provider = "cpu",
            Debug = 0,
        };

        using var vad = new SherpaOnnx.VoiceActivityDetector(vadConfig, bufferSizeInSeconds: 60);
        const int windowSize = 512;
        var window = new float[windowSize];
        var pos = 0;
        while (pos < samples.Length)
        {
            ct.ThrowIfCancellationRequested();
            var count = Math.Min(windowSize, samples.Length - pos);
            // The final partial window is zero-padded to 512 samples. For example, 1000 samples
            // become one full window plus one window of 488 real samples.
            if (count == windowSize)
            {
                Array.Copy(samples, pos, window, 0, windowSize);
                vad.AcceptWaveform(window);
            }
            else
            {
                var tail = new float[windowSize];
                Array.Copy(samples, pos, tail, 0, count);
                vad.AcceptWaveform(tail);
            }
            pos += count;

            // Finished segments are drained after each window so the detector's buffer does not
            // keep growing.
            while (!vad.IsEmpty())
            {
                var seg = vad.Front();
                vad.Pop();
                if (seg is null || seg.Samples is null || seg.Samples.Length == 0)
                {
                    continue;
                }
                list.Add(new AudioSegment { StartSample = seg.Start, Samples = seg.Samples });
            }
        }
        // Flushing releases speech that is still open at the end of the audio.
        vad.Flush();
        while (!vad.IsEmpty())
        {
            var seg = vad.Front();
            vad.Pop();
            if (seg is null || seg.Samples is null || seg.Samples.Length == 0)
            {
                continue;
            }
            list.Add(new AudioSegment { StartSample = seg.Start, Samples = seg.Samples });
        }

        return list;
    }

    /// <summary>
    /// Splits the audio into fixed-length pieces, with the last one shorter. For example, 60 s
    /// (960000 samples) in 25 s chunks gives pieces starting at 0, 400000 and 800000, the last
    /// holding 160000 samples.
    /// </summary>
    private static List<AudioSegment> BuildFixedChunks(float[] samples, int chunkSeconds)
    {
        var list = new List<AudioSegment>();
        var chunk = chunkSeconds * 16000;
        var pos = 0;
        while (pos < samples.Length)
        {
            var count = Math.Min(chunk, samples.Length - pos);
            var part = new float[count];
            Array.Copy(samples, pos, part, 0, count);
            list.Add(new AudioSegment { StartSample = pos, Samples = part });
            pos += chunk;
        }
        return list;
    }

    /// <summary>
    /// Values outside 0 to 1 are clamped before being stored and emitted.
    /// </summary>
    private void UpdateProgress(string stage, double progress)
    {
        lock (_lock)
        {
            _currentStage = stage;
            _currentProgress = Math.Max(0, Math.Min(1, progress));
        }
        EmitState();
    }

    /// <summary>
    /// Callers hold _lock. Write errors are swallowed, so the in-memory config stays updated even
    /// if the file is not.
    /// </summary>
    private void SaveConfigLocked()
    {
        try
        {
            MediaPlatformHelpers.WriteAtomicUtf8(_configPath, LocalMediaJson.Serialize(_config));
        }
        catch (Exception)
        {
        }
    }

    private void SaveStateLocked()
    {
        try
        {
            MediaPlatformHelpers.WriteAtomicUtf8(_statePath, LocalMediaJson.Serialize(_state));
        }
        catch (Exception)
        {
        }
    }

    private void SaveSpeakersLocked()
    {
        try
        {
            MediaPlatformHelpers.WriteAtomicUtf8(_speakersPath, _speakerBank.Serialize(DateTime.UtcNow));
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// GetSnapshot takes the lock itself, and the handlers then run on the calling thread.
    /// </summary>
    private void EmitState()
    {
        StateChanged?.Invoke(GetSnapshot());
    }

    private void EmitStateOutsideLock()
    {
        var handler = StateChanged;
        if (handler is not null)
        {
            _ = Task.Run(() => handler(GetSnapshot()));
        }
    }

    /// <summary>
    /// StartSample is the offset of Samples within the whole decoded 16 kHz array.
    /// </summary>
    private sealed class AudioSegment
    {
        public long StartSample;
        public float[] Samples = Array.Empty<float>();
    }
}
