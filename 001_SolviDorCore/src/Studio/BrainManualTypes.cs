/*
 * Data contracts for brain corpora, their statistics and hybrid search sources, each mapped to
 * snake_case JSON names with JsonPropertyName. Count fields are nullable so a value the server did
 * not report stays distinct from zero. Computed properties are marked JsonIgnore, so they are
 * never serialized. They derive display values by falling back through several optional fields in
 * a fixed order.
 */
using System.Text.Json.Serialization;

namespace SolviDor.Core.Studio;

public sealed class BrainCorpusStats
{
    [JsonPropertyName("file_count")]
    public int? FileCount { get; set; }

    [JsonPropertyName("passage_count")]
    public int? PassageCount { get; set; }

    [JsonPropertyName("embedded_count")]
    public int? EmbeddedCount { get; set; }

    [JsonPropertyName("ocr_pending_count")]
    public int? OcrPendingCount { get; set; }

    [JsonPropertyName("transcribe_pending_count")]
    public int? TranscribePendingCount { get; set; }

    [JsonPropertyName("csv_table_count")]
    public int? CsvTableCount { get; set; }
}

public sealed class BrainCorpus
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("icon")]
    public string? Icon { get; set; }

    /// <summary>
    /// The empty-list defaults apply only when a property is absent from the JSON; an explicit null
    /// replaces them with null.
    /// </summary>
    [JsonPropertyName("include_paths")]
    public List<string> IncludePaths { get; set; } = new();

    [JsonPropertyName("exclude_paths")]
    public List<string> ExcludePaths { get; set; } = new();

    [JsonPropertyName("ignore_extensions")]
    public List<string> IgnoreExtensions { get; set; } = new();

    [JsonPropertyName("include_extensions")]
    public List<string> IncludeExtensions { get; set; } = new();

    [JsonPropertyName("only_extensions")]
    public List<string> OnlyExtensions { get; set; } = new();

    [JsonPropertyName("bucket_filters")]
    public List<string> BucketFilters { get; set; } = new();

    [JsonPropertyName("include_hidden_dirs")]
    public bool IncludeHiddenDirs { get; set; }

    [JsonPropertyName("instructions")]
    public string? Instructions { get; set; }

    /// <summary>
    /// There is no initializer here, so when "web_fallback" is absent this stays null.
    /// </summary>
    [JsonPropertyName("web_fallback")]
    public string WebFallback { get; set; }

    [JsonPropertyName("local_ocr")]
    public bool LocalOcr { get; set; }

    [JsonPropertyName("local_transcribe")]
    public bool LocalTranscribe { get; set; }

    [JsonPropertyName("created_at")]
    public string? CreatedAt { get; set; }

    [JsonPropertyName("updated_at")]
    public string? UpdatedAt { get; set; }

    [JsonPropertyName("stats")]
    public BrainCorpusStats? Stats { get; set; }

    /// <summary>
    /// Only "off", in any letter case, disables the web default; null or any other value gives
    /// true, e.g. "OFF" gives false and a missing value gives true.
    /// </summary>
    [JsonIgnore]
    public bool AllowsWebByDefault => !string.Equals(WebFallback, "off", StringComparison.OrdinalIgnoreCase);
}

public sealed class BrainHybridSource
{
    [JsonPropertyName("citation")]
    public string? Citation { get; set; }

    [JsonPropertyName("path")]
    public string? Path { get; set; }

    [JsonPropertyName("doc_title")]
    public string? DocTitle { get; set; }

    [JsonPropertyName("source_title")]
    public string? SourceTitle { get; set; }

    [JsonPropertyName("doc_kind")]
    public string? DocKind { get; set; }

    [JsonPropertyName("bucket")]
    public string? Bucket { get; set; }

    [JsonPropertyName("client_id")]
    public string? ClientId { get; set; }

    [JsonPropertyName("page")]
    public int? Page { get; set; }

    [JsonPropertyName("page_count")]
    public int? PageCount { get; set; }

    [JsonPropertyName("start_line")]
    public int? StartLine { get; set; }

    [JsonPropertyName("end_line")]
    public int? EndLine { get; set; }

    [JsonPropertyName("timestamp")]
    public string? Timestamp { get; set; }

    [JsonPropertyName("speaker")]
    public string? Speaker { get; set; }

    [JsonPropertyName("csv_row")]
    public int? CsvRow { get; set; }

    [JsonPropertyName("media_path")]
    public string? MediaPath { get; set; }

    [JsonPropertyName("transcript_path")]
    public string? TranscriptPath { get; set; }

    [JsonPropertyName("ocr_source_path")]
    public string? OcrSourcePath { get; set; }

    [JsonPropertyName("heading")]
    public string? Heading { get; set; }

    [JsonPropertyName("excerpt")]
    public string? Excerpt { get; set; }

    [JsonPropertyName("snippet")]
    public string? Snippet { get; set; }

    [JsonPropertyName("score")]
    public double? Score { get; set; }

    [JsonPropertyName("match_signals")]
    public List<string>? MatchSignals { get; set; }

    [JsonPropertyName("pass")]
    public int? Pass { get; set; }

    [JsonPropertyName("corpus_id")]
    public string? CorpusId { get; set; }

    [JsonIgnore]
    public string DisplayTitle
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(DocTitle)) return DocTitle!.Trim();
            if (!string.IsNullOrWhiteSpace(SourceTitle)) return SourceTitle!.Trim();
            var p = (Path ?? "").Trim();
            if (string.IsNullOrEmpty(p)) return "Source";
            var i = Math.Max(p.LastIndexOf('/'), p.LastIndexOf('\\'));
            return i < 0 || i + 1 >= p.Length ? p : p[(i + 1)..];
        }
    }

    [JsonIgnore]
    public string BestExcerpt
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(Excerpt)) return Excerpt!.Trim();
            return (Snippet ?? "").Trim();
        }
    }

    [JsonIgnore]
    public string PreferredVaultRelativePath
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(MediaPath)) return MediaPath!.Trim();
            if (!string.IsNullOrWhiteSpace(OcrSourcePath)) return OcrSourcePath!.Trim();
            return (Path ?? "").Trim();
        }
    }

    [JsonIgnore]
    public string LocationSummary => Studio.BrainCorpusLogic.FormatLocationSummary(this);
}
