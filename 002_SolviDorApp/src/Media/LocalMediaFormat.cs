using System.Globalization;
using System.Text;
using SolviDor.Core.Studio;

namespace SolviDor.App.Media;

/// <summary>The OCR sidecar (.ocr.md) and the PDF pre-check.</summary>
internal static class LocalOcrFormat
{
    /// <summary>PDFs with more pages are not rendered page by page.</summary>
    public const int MaxOcrPages = 500;

    /// <summary>
    /// Why a PDF needs no OCR, or null when it does: encrypted, already carrying a text layer on
    /// every page (the probe's drawn-text streams), or too long to render.
    /// </summary>
    public static string? PdfSkipReason(int pageCount, long fileSizeBytes, PdfTextProbeResult analysis)
    {
        if (pageCount <= 0 || fileSizeBytes <= 0) return "empty_pdf";
        if (analysis is { HasEncrypt: true }) return "encrypted_pdf";
        if (analysis is not null && analysis.LooksFullyDigital(pageCount)) return "has_text_layer";
        return pageCount > MaxOcrPages ? "too_many_pages" : null;
    }

    /// <summary>
    /// Lines sorted top to bottom; lines whose tops lie within half a line height form one row,
    /// read left to right; a gap taller than one and a half lines starts a new paragraph.
    /// </summary>
    public static string JoinLinesInReadingOrder(List<OcrLineBox> lines)
    {
        var sb = new StringBuilder();
        OcrLineBox? rowStart = null;
        var row = new List<OcrLineBox>();
        double lastBottom = 0;
        void FlushRow()
        {
            if (row.Count == 0) return;
            var top = row.Min(l => l.Top);
            var height = row.Max(l => l.Height);
            if (sb.Length > 0) sb.Append(top - lastBottom > height * 1.5 ? "\n\n" : "\n");
            sb.Append(string.Join("  ", row.OrderBy(l => l.Left).Select(l => l.Text.Trim())));
            lastBottom = row.Max(l => l.Top + l.Height);
            row.Clear();
        }
        foreach (var line in (lines ?? []).Where(l => !string.IsNullOrWhiteSpace(l.Text)).OrderBy(l => l.Top).ThenBy(l => l.Left))
        {
            if (rowStart is null || line.Top - rowStart.Top > Math.Min(rowStart.Height, line.Height) / 2)
            {
                FlushRow();
                rowStart = line;
            }
            row.Add(line);
        }
        FlushRow();
        return sb.ToString();
    }

    /// <summary>YAML front matter (source, engine, pages), a title, then each page's text; a PDF's pages get headings.</summary>
    public static string RenderOcrMarkdown(string relativePath, List<OcrPageText> pages, string engine)
    {
        var rel = (relativePath ?? "").Replace('\\', '/');
        pages ??= [];
        var sb = new StringBuilder()
            .Append("---\n")
            .Append("ocr_source_path: ").Append(LocalTranscriptFormat.Quote(rel)).Append('\n')
            .Append("engine: ").Append(LocalTranscriptFormat.Quote(engine)).Append('\n')
            .Append("page_count: ").Append(pages.Count.ToString(CultureInfo.InvariantCulture)).Append('\n')
            .Append("---\n\n")
            .Append("# OCR: ").Append(Path.GetFileName(rel)).Append("\n\n");
        var headings = pages.Count > 1 || LocalMediaPaths.ExtensionOf(rel) == "pdf";
        foreach (var page in pages)
        {
            if (headings) sb.Append("## Page ").Append(page.PageNumber.ToString(CultureInfo.InvariantCulture)).Append("\n\n");
            sb.Append(string.IsNullOrWhiteSpace(page.Text) ? "_No text recognized._" : page.Text.Trim()).Append("\n\n");
        }
        return sb.ToString().TrimEnd('\n') + "\n";
    }
}

/// <summary>Word timings from recognizer tokens, subtitle cues, and the .vtt and .transcript.md sidecars.</summary>
internal static class LocalTranscriptFormat
{
    private const double MaxCueSeconds = 7.0, MaxCueGap = 1.2, MaxWordSeconds = 2.0;
    private const int MaxCueChars = 90;

    /// <summary>
    /// Joins sub-word tokens into words: a token starting with '▁' or a space begins a word, others
    /// continue it. Token times are relative to the segment; a word ends where the next begins (the
    /// last at the segment's end), at most two seconds after its start.
    /// </summary>
    public static List<TimedWord> BuildWordTimings(string[] tokens, float[] timestamps, double segStart, double segEnd)
    {
        var starts = new List<(string Text, double Start)>();
        var wordBreak = true;
        for (var i = 0; i < tokens.Length; i++)
        {
            var text = (tokens[i] ?? "").Replace('\u2581', ' ');
            if (text.Trim().Length == 0) { wordBreak = true; continue; }
            var at = Math.Min(segEnd, segStart + (i < timestamps.Length ? Math.Max(0, timestamps[i]) : timestamps[^1]));
            if (wordBreak || text.StartsWith(" ", StringComparison.Ordinal)) starts.Add((text.Trim(), at));
            else starts[^1] = (starts[^1].Text + text.TrimEnd(), starts[^1].Start);
            wordBreak = text.EndsWith(" ", StringComparison.Ordinal);
        }
        var words = new List<TimedWord>(starts.Count);
        for (var i = 0; i < starts.Count; i++)
        {
            var next = i + 1 < starts.Count ? starts[i + 1].Start : segEnd;
            words.Add(new TimedWord(starts[i].Text, starts[i].Start, Math.Max(starts[i].Start, Math.Min(next, starts[i].Start + MaxWordSeconds))));
        }
        return words;
    }

    /// <summary>
    /// Groups words into cues of at most 7 s and 90 characters, split at pauses over 1.2 s, at a
    /// sentence end past 2 s, and where the speaker changes; each word's speaker is the turn that
    /// overlaps it most (else the nearest). Without words, non-blank fallback text is one cue
    /// over the whole file.
    /// </summary>
    public static List<TranscriptCue> BuildCues(List<TimedWord> words, List<SpeakerTurn> turns, string fallbackText, double durationSeconds)
    {
        turns ??= [];
        var cues = new List<TranscriptCue>();
        if (words is not { Count: > 0 })
        {
            if (!string.IsNullOrWhiteSpace(fallbackText))
                cues.Add(new TranscriptCue(0, Math.Max(0.5, durationSeconds), SpeakerAt(turns, 0, durationSeconds), fallbackText.Trim()));
            return cues;
        }
        var current = new List<TimedWord>();
        string? speaker = null;
        void Flush()
        {
            if (current.Count == 0) return;
            cues.Add(new TranscriptCue(current[0].Start, Math.Max(current[^1].End, current[0].Start + 0.25), speaker, string.Join(" ", current.Select(w => w.Text))));
            current.Clear();
        }
        foreach (var word in words.OrderBy(w => w.Start))
        {
            var who = SpeakerAt(turns, word.Start, word.End);
            if (current.Count > 0)
            {
                var last = current[^1];
                var length = current.Sum(w => w.Text.Length + 1) + word.Text.Length;
                var sentenceEnd = last.Text.EndsWith(".", StringComparison.Ordinal) || last.Text.EndsWith("?", StringComparison.Ordinal) || last.Text.EndsWith("!", StringComparison.Ordinal);
                if (who != speaker || word.Start - last.End > MaxCueGap || word.End - current[0].Start > MaxCueSeconds
                    || length > MaxCueChars || (sentenceEnd && last.End - current[0].Start >= 2.0))
                    Flush();
            }
            if (current.Count == 0) speaker = who;
            current.Add(word);
        }
        Flush();
        return cues;
    }

    public static string RenderWebVtt(List<TranscriptCue> cues)
    {
        var sb = new StringBuilder("WEBVTT\n\n");
        foreach (var cue in cues ?? [])
        {
            sb.Append(RunItBackLogic.FormatVttTimestamp(cue.Start)).Append(" --> ").Append(RunItBackLogic.FormatVttTimestamp(cue.End)).Append('\n');
            if (cue.Speaker is not null) sb.Append("<v ").Append(cue.Speaker.Replace(">", "")).Append('>');
            sb.Append(cue.Text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")).Append("\n\n");
        }
        return sb.ToString();
    }

    /// <summary>
    /// YAML front matter (source, engine, duration, diarized, speakers), a title, then one paragraph
    /// per cue, or per speaker turn when diarized, each led by its start time.
    /// </summary>
    public static string RenderMarkdown(List<TranscriptCue> cues, string relativePath, double durationSeconds, bool diarized, string engine)
    {
        var rel = (relativePath ?? "").Replace('\\', '/');
        cues ??= [];
        var sb = new StringBuilder()
            .Append("---\n")
            .Append("source_media: ").Append(Quote(rel)).Append('\n')
            .Append("media_path: ").Append(Quote(rel)).Append('\n')
            .Append("engine: ").Append(Quote(engine)).Append('\n')
            .Append("duration_seconds: ").Append(Math.Round(durationSeconds, 2).ToString(CultureInfo.InvariantCulture)).Append('\n')
            .Append("diarized: ").Append(diarized ? "true" : "false").Append('\n');
        var speakers = cues.Select(c => c.Speaker).OfType<string>().Distinct().ToList();
        if (speakers.Count > 0)
        {
            sb.Append("speakers:\n");
            foreach (var s in speakers) sb.Append("  - ").Append(Quote(s)).Append('\n');
        }
        sb.Append("---\n\n# Transcript: ").Append(Path.GetFileName(rel)).Append("\n\n");
        if (cues.Count == 0) return sb.Append("_No speech recognized._\n").ToString();
        for (var i = 0; i < cues.Count; i++)
        {
            var start = cues[i].Start;
            var text = new List<string> { cues[i].Text };
            while (diarized && i + 1 < cues.Count && cues[i + 1].Speaker == cues[i].Speaker) text.Add(cues[++i].Text);
            var label = RunItBackLogic.FormatShortTimestamp(start);
            sb.Append(cues[i].Speaker is { } who ? $"**[{label}] {who}:** " : $"**[{label}]** ").Append(string.Join(" ", text)).Append("\n\n");
        }
        return sb.ToString().TrimEnd('\n') + "\n";
    }

    /// <summary>A double-quoted YAML scalar.</summary>
    internal static string Quote(string? value) =>
        "\"" + (value ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "").Replace("\n", "\\n") + "\"";

    private static string? SpeakerAt(List<SpeakerTurn> turns, double start, double end)
    {
        if (turns.Count == 0) return null;
        var best = turns.OrderByDescending(t => Math.Min(end, t.End) - Math.Max(start, t.Start)).First();
        if (Math.Min(end, best.End) - Math.Max(start, best.Start) > 0) return best.Speaker;
        var mid = (start + end) / 2;
        return turns.OrderBy(t => Math.Min(Math.Abs(mid - t.Start), Math.Abs(mid - t.End))).First().Speaker;
    }
}

/// <summary>The one-line summary of the media workers shown in the Studio.</summary>
internal static class LocalMediaStatusText
{
    /// <summary>Both workers' parts joined with " · ", then the note; null when there is nothing to say.</summary>
    public static string? Summary(
        bool ocrPaused, bool ocrRunning, string? ocrCurrentFile, int ocrProcessed,
        bool trPaused, bool trRunning, string? trCurrentFile, string? trStage, int trProcessed,
        string? note)
    {
        var parts = new List<string>();
        if (ocrPaused) parts.Add("OCR paused on battery power");
        else if (ocrRunning) parts.Add(ocrCurrentFile is null ? "OCR: looking for files" : $"OCR: reading {ocrCurrentFile}");
        else if (ocrProcessed > 0) parts.Add($"OCR: {ocrProcessed} file{(ocrProcessed == 1 ? "" : "s")} done");

        if (trPaused) parts.Add("Transcription paused on battery power");
        else if (trRunning) parts.Add(trCurrentFile is null ? "Transcription: looking for files" : $"Transcribing {trCurrentFile} ({StageText(trStage)})");
        else if (trProcessed > 0) parts.Add($"Transcription: {trProcessed} file{(trProcessed == 1 ? "" : "s")} done");

        if (!string.IsNullOrWhiteSpace(note)) parts.Add(note!.Trim());
        return parts.Count == 0 ? null : string.Join(" · ", parts);
    }

    private static string StageText(string? stage) => stage switch
    {
        "preparing_runtime" => "preparing speech models",
        "decoding_audio" => "decoding audio",
        "loading_diarizer" => "loading speaker models",
        "diarizing" => "finding speakers",
        "loading_asr" => "loading speech model",
        "transcribing" => "transcribing",
        "writing_outputs" => "writing transcript",
        "done" => "done",
        null or "" => "starting",
        _ => stage.Replace('_', ' '),
    };
}
