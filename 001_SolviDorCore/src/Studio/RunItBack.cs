/*
 * Turns raw transcript rows from a recording session into a matched recording and renders it as
 * WebVTT captions or as Markdown with front matter. BuildMatchedRecording converts each usable row
 * into a segment with absolute UTC start and end times. RenderWebVTT and RenderMarkdown then
 * measure those times from the recording's WindowStartUtc. Smaller helpers check media extensions,
 * parse ISO strings and timestamped file names, shorten OCR text and format offsets. The only
 * shared state is the static extension set and the compiled regex, and neither changes after it is
 * created.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolviDor.Core.Studio;

/// <summary>
/// StartOffsetMs and EndOffsetMs are relative to SegmentStartUtc. BuildMatchedRecording fills
/// AbsoluteStartUtc and AbsoluteEndUtc from them, and the renderers read only the absolute times,
/// the label and the text.
/// </summary>
public sealed class RunItBackTranscriptSegment
{
    public string Id { get; set; }
    public string AudioSegmentId { get; set; }
    public DateTime SegmentStartUtc { get; set; }
    public int StartOffsetMs { get; set; }
    public int EndOffsetMs { get; set; }
    public DateTime AbsoluteStartUtc { get; set; }
    public DateTime AbsoluteEndUtc { get; set; }
    public string SpeakerId { get; set; }
    public string SpeakerLabel { get; set; }
    public string Text { get; set; }
    public string CaptureSource { get; set; }
}

public sealed class RunItBackFrameHighlight
{
    public string Id { get; set; }
    public DateTime TimestampUtc { get; set; }
    public string AppName { get; set; }
    public string WindowTitle { get; set; }
    public string OcrText { get; set; }
}

/// <summary>
/// WindowStartUtc is the zero point for every timestamp the renderers print for transcript lines
/// and frame highlights.
/// </summary>
public sealed class RunItBackMatchedRecording
{
    public string MediaFileName { get; set; }
    public string RelativePath { get; set; }
    public DateTime WindowStartUtc { get; set; }
    public DateTime WindowEndUtc { get; set; }
    public List<RunItBackTranscriptSegment> TranscriptSegments { get; set; } = new();
    public List<RunItBackFrameHighlight> FrameHighlights { get; set; } = new();
}

public sealed class RunItBackImportSummary
{
    public int ScannedMediaCount { get; set; }
    public int MatchedRecordingCount { get; set; }
    public int ExportedCount { get; set; }
    public int SkippedExistingCount { get; set; }
}

/// <summary>One transcript/audio row within a RunItBack media session.</summary>
public sealed class RunItBackRawRow
{
    public string Id { get; set; }
    public string AudioSegmentId { get; set; }
    /// <summary>
    /// Kept as text and parsed by ParseIsoDate; a blank or unparseable value makes the segment
    /// start at the window start.
    /// </summary>
    public string StartTime { get; set; }
    public int StartOffsetMs { get; set; }
    public int EndOffsetMs { get; set; }
    public string Text { get; set; }
    public string SpeakerId { get; set; }
    public string SpeakerName { get; set; }
}

/// <summary>
/// Pure RunItBack helpers — filename dates, ISO formatting, matched-recording build, WebVTT/Markdown rendering.
/// No I/O, ZIP, SQL, or HTTP.
/// </summary>
public static class RunItBackLogic
{
    /// <summary>
    /// Entries carry no leading dot and compare case-insensitively, so "MP4" matches "mp4".
    /// </summary>
    public static readonly HashSet<string> MediaExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "mp4", "mov", "webm", "mkv", "avi", "m4v", "mp3", "m4a", "wav", "flac", "aac", "ogg",
    };

    /// <summary>
    /// Matches a date and time anywhere in the stem: YYYY, MM and DD separated by '-' or '_', then
    /// an optional 'T', space, '_' or '-', then HH, MM and SS separated by '-', '.' or ':'.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex FilenameDateRx = new(
        @"(\d{4})[-_](\d{2})[-_](\d{2})[T\s_-]?(\d{2})[-.:](\d{2})[-.:](\d{2})",
        System.Text.RegularExpressions.RegexOptions.Compiled);

    public static bool IsMediaExtension(string? ext)
    {
        if (string.IsNullOrWhiteSpace(ext)) return false;
        // Every leading dot is trimmed, so ".mp4" and "mp4" give the same answer.
        return MediaExtensions.Contains(ext.Trim().TrimStart('.'));
    }

    public static DateTime? ParseIsoDate(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // A string without an offset is read as UTC, and a string with an offset is converted to
        // UTC. The result therefore always has Kind Utc.
        if (DateTimeOffset.TryParse(raw.Trim(), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var dto))
            return dto.UtcDateTime;
        return null;
    }

    /// <summary>
    /// A DateTime with Kind Unspecified is treated as local time by ToUniversalTime. The values
    /// built in this file all have Kind Utc and pass through unchanged.
    /// </summary>
    public static string FormatQueryIso(DateTime utc) =>
        utc.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

    public static DateTime? ParseDateFromFilename(string? stem)
    {
        if (string.IsNullOrWhiteSpace(stem)) return null;
        var match = FilenameDateRx.Match(stem);
        if (!match.Success || match.Groups.Count < 7) return null;
        try
        {
            // The regex only checks for digits, so a value such as month 13 or hour 25 can still
            // match. The constructor then throws ArgumentOutOfRangeException and the method
            // returns null. The file name's time is taken as UTC without any conversion.
            return new DateTime(
                int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture),
                int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture),
                int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture),
                int.Parse(match.Groups[4].Value, CultureInfo.InvariantCulture),
                int.Parse(match.Groups[5].Value, CultureInfo.InvariantCulture),
                int.Parse(match.Groups[6].Value, CultureInfo.InvariantCulture),
                DateTimeKind.Utc);
        }
        catch (ArgumentOutOfRangeException) { return null; }
    }

    public static string CompactOcrSnippet(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        // Lines shorter than four characters after trimming are dropped. The rest are joined with
        // " | ", and the result is cut to 220 characters plus "...", so it is at most 223
        // characters long.
        var merged = string.Join(" | ",
            raw.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
               .Select(l => l.Trim())
               .Where(l => l.Length >= 4));
        if (merged.Length <= 220) return merged;
        return merged[..220] + "...";
    }

    public static string FormatVttTimestamp(double seconds)
    {
        // Negative input is clamped to 0 and rounded to whole milliseconds. For example, 3725.4567
        // s becomes 3725457 ms, which prints as 01:02:05.457. Hours are not capped and can grow
        // beyond two digits.
        long ms = (long)Math.Round(Math.Max(0, seconds) * 1000);
        long hours = ms / 3_600_000;
        long minutes = ms % 3_600_000 / 60_000;
        long secs = ms % 60_000 / 1000;
        long rem = ms % 1000;
        return string.Format(CultureInfo.InvariantCulture, "{0:D2}:{1:D2}:{2:D2}.{3:D3}", hours, minutes, secs, rem);
    }

    public static string FormatShortTimestamp(double seconds)
    {
        // Fractions of a second are dropped. The hours field appears only when it is nonzero: 59.9
        // prints as 00:59 and 3725 prints as 1:02:05.
        long s = (long)Math.Floor(Math.Max(0, seconds));
        long hours = s / 3600;
        long minutes = s % 3600 / 60;
        long secs = s % 60;
        return hours > 0
            ? string.Format(CultureInfo.InvariantCulture, "{0}:{1:D2}:{2:D2}", hours, minutes, secs)
            : string.Format(CultureInfo.InvariantCulture, "{0:D2}:{1:D2}", minutes, secs);
    }

    public static string RenderWebVTT(RunItBackMatchedRecording match)
    {
        // The WebVTT format needs the "WEBVTT" header followed by a blank line before the first
        // cue.
        var lines = new List<string> { "WEBVTT", "" };
        var windowStart = match.WindowStartUtc;
        foreach (var row in match.TranscriptSegments ?? new List<RunItBackTranscriptSegment>())
        {
            // Segments that begin before the window are clamped to 0. The end is kept at least
            // 0.25 s after the start, so no cue has zero or negative length.
            var start = Math.Max(0, (row.AbsoluteStartUtc - windowStart).TotalSeconds);
            var end = Math.Max(start + 0.25, (row.AbsoluteEndUtc - windowStart).TotalSeconds);
            var speaker = string.IsNullOrWhiteSpace(row.SpeakerLabel) ? "Speaker" : row.SpeakerLabel.Trim();
            lines.Add($"{FormatVttTimestamp(start)} --> {FormatVttTimestamp(end)}");
            // The voice span carries the speaker label. The blank line after each cue separates
            // cues in the output, which is joined with "\n".
            lines.Add($"<v {speaker}>{row.Text}");
            lines.Add("");
        }
        return string.Join("\n", lines);
    }

    public static string RenderMarkdown(RunItBackMatchedRecording match)
    {
        var mediaPath = (match.RelativePath ?? "").Replace('\\', '/');
        // Double quotes are escaped so the path fits inside the double-quoted front matter values
        // below.
        var sourceMediaEscaped = mediaPath.Replace("\\", "\\\\").Replace("\"", "\\\"");

        // Collects distinct labels in the order they first appear. Blank labels count as
        // "Speaker", so any segment adds an entry.
        var speakers = new List<string>();
        foreach (var row in match.TranscriptSegments ?? new List<RunItBackTranscriptSegment>())
        {
            var label = string.IsNullOrWhiteSpace(row.SpeakerLabel) ? "Speaker" : row.SpeakerLabel.Trim();
            if (!speakers.Contains(label)) speakers.Add(label);
        }

        // source_media and media_path carry the same value. Start and end are written as
        // second-precision UTC ISO strings.
        var lines = new List<string>
        {
            "---",
            $"source_media: \"{sourceMediaEscaped}\"",
            $"media_path: \"{sourceMediaEscaped}\"",
            "import_source: \"runitback\"",
            $"recording_start: \"{FormatQueryIso(match.WindowStartUtc)}\"",
            $"recording_end: \"{FormatQueryIso(match.WindowEndUtc)}\"",
        };
        // The speakers key appears only when there is at least one transcript segment.
        if (speakers.Count > 0)
        {
            lines.Add("speakers:");
            foreach (var s in speakers) lines.Add($"  - \"{s.Replace("\"", "\\\"")}\"");
        }
        lines.Add("---");
        lines.Add("");
        // Falls back to the slash-normalized path when no file name is set.
        lines.Add($"# Transcript: {match.MediaFileName ?? mediaPath}");
        lines.Add("");

        var windowStart = match.WindowStartUtc;
        foreach (var row in match.TranscriptSegments ?? new List<RunItBackTranscriptSegment>())
        {
            // Uses the short timestamp form, measured from the window start and clamped at 0.
            var ts = FormatShortTimestamp(Math.Max(0, (row.AbsoluteStartUtc - windowStart).TotalSeconds));
            var speaker = string.IsNullOrWhiteSpace(row.SpeakerLabel) ? "Speaker" : row.SpeakerLabel.Trim();
            lines.Add($"**[{ts}] {speaker}:** {row.Text}");
            lines.Add("");
        }

        // BuildMatchedRecording never fills FrameHighlights, so this section appears only when a
        // caller adds highlights itself.
        if (match.FrameHighlights != null && match.FrameHighlights.Count > 0)
        {
            lines.Add("## Screen OCR Highlights");
            lines.Add("");
            foreach (var fh in match.FrameHighlights)
            {
                var ts = FormatShortTimestamp(Math.Max(0, (fh.TimestampUtc - windowStart).TotalSeconds));
                var contextBits = new List<string>();
                if (!string.IsNullOrWhiteSpace(fh.AppName)) contextBits.Add(fh.AppName.Trim());
                if (!string.IsNullOrWhiteSpace(fh.WindowTitle)) contextBits.Add(fh.WindowTitle.Trim());
                // App name and window title are joined with an em dash when present. With neither,
                // the prefix is just the bracketed time.
                var prefix = contextBits.Count == 0 ? $"[{ts}]" : $"[{ts}] " + string.Join(" — ", contextBits);
                lines.Add($"- **{prefix}:** {fh.OcrText}");
            }
            lines.Add("");
        }
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Returns null when rows is null or empty, or when no row has non-blank text. Otherwise it
    /// returns one segment per text-bearing row, in input order.
    /// </summary>
    public static RunItBackMatchedRecording? BuildMatchedRecording(
        string fileName,
        string relPath,
        DateTime startUtc,
        DateTime endUtc,
        IReadOnlyList<RunItBackRawRow>? rows)
    {
        if (rows == null || rows.Count == 0) return null;
        var transcripts = new List<RunItBackTranscriptSegment>();
        foreach (var row in rows)
        {
            if (row == null) continue;
            var text = (row.Text ?? "").Trim();
            if (string.IsNullOrEmpty(text)) continue;
            DateTime segStart = ParseIsoDate(row.StartTime) ?? startUtc;
            int startMs = Math.Max(0, row.StartOffsetMs);
            // An end offset that does not exceed the start falls back to a two-second span. For
            // example, start 500 with end 0 becomes end 2500.
            int endMs = row.EndOffsetMs > startMs ? row.EndOffsetMs : startMs + 2000;
            var spName = (row.SpeakerName ?? "").Trim();
            var spId = (row.SpeakerId ?? "").Trim();
            // The label is the speaker name if present, then the speaker id, then "Speaker".
            var label = !string.IsNullOrEmpty(spName) ? spName : (!string.IsNullOrEmpty(spId) ? spId : "Speaker");
            transcripts.Add(new RunItBackTranscriptSegment
            {
                Id = string.IsNullOrWhiteSpace(row.Id) ? Guid.NewGuid().ToString("N") : row.Id.Trim(),
                AudioSegmentId = row.AudioSegmentId ?? "",
                SegmentStartUtc = segStart,
                StartOffsetMs = startMs,
                EndOffsetMs = endMs,
                AbsoluteStartUtc = segStart.AddMilliseconds(startMs),
                AbsoluteEndUtc = segStart.AddMilliseconds(Math.Max(startMs + 250, endMs)),
                SpeakerId = spId,
                SpeakerLabel = label,
                Text = text,
            });
        }
        if (transcripts.Count == 0) return null;
        return new RunItBackMatchedRecording
        {
            MediaFileName = fileName,
            RelativePath = relPath,
            WindowStartUtc = startUtc,
            WindowEndUtc = endUtc,
            TranscriptSegments = transcripts,
        };
    }
}
