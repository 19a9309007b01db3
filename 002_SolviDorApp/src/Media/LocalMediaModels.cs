using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolviDor.App.Media;

/// <summary>Saved settings of one media worker (local-ocr.json, local-transcription.json).</summary>
internal sealed class LocalMediaConfig
{
    private List<string> _optInFolders = new();

    /// <summary>Vault-relative folders ("" is the whole drive) that the worker scans.</summary>
    public List<string> OptInFolders { get => _optInFolders; set => _optInFolders = value ?? new(); }

    /// <summary>A scan does not start, and stops between files, while the PC runs on battery.</summary>
    public bool PauseOnBattery { get; set; } = true;

    /// <summary>Transcription only: label speakers with pyannote diarization and the speaker bank.</summary>
    public bool Diarize { get; set; }

    /// <summary>Optional vault folder that replaces the sync root's drive folder when it exists.</summary>
    public string? VaultRootPath { get; set; }

    public string? UpdatedAt { get; set; }
}

/// <summary>What a worker has already processed, keyed by vault-relative source path (any case).</summary>
internal sealed class LocalMediaState
{
    private Dictionary<string, LocalMediaFileRecord> _files = new(StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, LocalMediaFileRecord> Files
    {
        get => _files;
        set => _files = new Dictionary<string, LocalMediaFileRecord>(value ?? new(), StringComparer.OrdinalIgnoreCase);
    }
}

/// <summary>One processed source: its size and mtime when processed, and the sidecars written.</summary>
internal sealed class LocalMediaFileRecord
{
    public string RelativePath { get; set; } = "";
    public long SizeBytes { get; set; }
    /// <summary>Last write time in Unix seconds (UTC).</summary>
    public long ModifiedAtEpoch { get; set; }
    public string? OutputRelativePath { get; set; }
    public string? VttRelativePath { get; set; }
    public string? MdRelativePath { get; set; }
    public int PageCount { get; set; }
    public string? ProcessedAt { get; set; }
}

internal sealed class LocalOcrFileResult
{
    public string SourcePath { get; set; } = "";
    public string? OutputPath { get; set; }
    public int PageCount { get; set; }
    public int OcrPageCount { get; set; }
    public string? SkippedReason { get; set; }

    /// <summary>Counts as processed only when a sidecar was written.</summary>
    public bool DidWriteOutput => !string.IsNullOrEmpty(OutputPath);
}

/// <summary>Recognized text of one page (1-based) of a PDF, or of an image as page 1.</summary>
internal sealed record OcrPageText(int PageNumber, string Text);

/// <summary>One OCR line with the top-left of its words and its tallest word's height, in pixels.</summary>
internal sealed record OcrLineBox(string Text, double Top, double Left, double Height);

/// <summary>A recognized word on the file's timeline, in seconds.</summary>
internal sealed record TimedWord(string Text, double Start, double End);

/// <summary>A diarized stretch of speech, in seconds, with the speaker's label.</summary>
internal sealed record SpeakerTurn(double Start, double End, string Speaker);

/// <summary>One subtitle cue; Speaker is null when the transcript is not diarized.</summary>
internal sealed record TranscriptCue(double Start, double End, string? Speaker, string Text);

/// <summary>A file found under an opt-in folder: its full path and its vault-relative path with '/'.</summary>
internal sealed record MediaCandidate(string FullPath, string RelativePath);

/// <summary>The media files' JSON form: camelCase, indented, nulls left out; bad or missing text gives defaults.</summary>
internal static class LocalMediaJson
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static T Parse<T>(string? json) where T : class, new()
    {
        if (string.IsNullOrWhiteSpace(json)) return new T();
        try { return JsonSerializer.Deserialize<T>(json!, Options) ?? new T(); }
        catch (JsonException) { return new T(); }
    }

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);
}
