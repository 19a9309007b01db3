/*
 * Two plain data holders for local transcription: one file's outcome (output paths, engine, cue
 * count, duration, skip reason) and a status snapshot with counters, queue, folder settings and
 * speaker profiles.
 */
using SolviDor.Core.Studio;

namespace SolviDor.App.Media;

internal sealed class LocalTranscribeFileResult
{
    public string SourcePath { get; set; }

    public string VttOutputPath { get; set; }

    public string MarkdownOutputPath { get; set; }

    public string EngineUsed { get; set; }

    public string SkippedReason { get; set; }

    public int CueCount { get; set; }

    public double DurationSeconds { get; set; }

    /// <summary>
    /// True only when a VTT path is set; a Markdown path alone does not count as written output.
    /// </summary>
    public bool DidWriteOutput => !string.IsNullOrEmpty(VttOutputPath);
}

internal sealed class LocalTranscribeStatusSnapshot
{
    public bool IsRunning { get; set; }

    public bool IsPausedOnBattery { get; set; }

    public string CurrentFile { get; set; }

    public string CurrentStage { get; set; }

    public double CurrentProgress { get; set; }

    public int ProcessedCount { get; set; }

    public int SkippedCount { get; set; }

    public int FailedCount { get; set; }

    public string LastError { get; set; }

    public bool PauseOnBattery { get; set; }

    public bool Diarize { get; set; }

    public List<string> QueuedPaths { get; set; } = new();

    public List<string> OptInFolders { get; set; } = new();

    public List<SpeakerProfile> Speakers { get; set; } = new();
}
