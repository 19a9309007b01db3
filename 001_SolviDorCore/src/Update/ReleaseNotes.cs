/*
 * Turns a parsed feed document into short display notes. Parse keeps releases above the running
 * version and no higher than the offered one, and ParseEarlier keeps those up to and including the
 * running version. Both then build each note through Text, Clip and LinesOf, sort newest first
 * with ByVersion and keep at most MaxEntries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using SolviDor.Core.Setup;

namespace SolviDor.Core.Update {

    /// <summary>One release's share of the release notes: the change it makes, as short lines.</summary>
    public sealed class ReleaseNote
    {
        public string Version { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// Highlights or, failing those, the summary; the list may be empty.
        /// </summary>
        public IReadOnlyList<string> Lines { get; set; }
    }

    public static class ReleaseNotes
    {
        /// <summary>Most releases kept at once.</summary>
        public const int MaxEntries = 10;

        public const int MaxLinesPerEntry = 8;

        /// <summary>
        /// Length in characters that Clip cuts to, counted after control characters are removed.
        /// </summary>
        public const int MaxLineLength = 300;

        /// <summary>The notes for the releases after the running version up to the offered one, newest first.</summary>
        public static IReadOnlyList<ReleaseNote> Parse(JsonElement root, string current, string latest)
        {
            JsonElement list;
            // missed_releases is used only when it is a non-empty array. Anything else falls back
            // to all_releases, and with neither the result is empty. The same version bounds below
            // apply to either list.
            if (!root.TryGetProperty("missed_releases", out list) || list.ValueKind != JsonValueKind.Array
                || list.GetArrayLength() == 0)
            {
                if (!root.TryGetProperty("all_releases", out list) || list.ValueKind != JsonValueKind.Array)
                    return new List<ReleaseNote>();
            }
            var found = new List<ReleaseNote>();
            foreach (var entry in list.EnumerateArray())
            {
                if (entry.ValueKind != JsonValueKind.Object) continue;
                var version = Text(entry, "version");
                if (!VersionCompare.IsValid(version)) continue;
                // Never the one the user is on or older, and never one newer than the latest.
                if (VersionCompare.IsValid(current) && VersionCompare.Compare(version, current) <= 0) continue;
                // An invalid current or latest drops that bound, so an unusable latest keeps every
                // valid release above current.
                if (VersionCompare.IsValid(latest) && VersionCompare.Compare(version, latest) > 0) continue;
                // A missing or blank title becomes an empty string, never null.
                found.Add(new ReleaseNote { Version = version, Title = Clip(Text(entry, "title")) ?? "",
                                            Lines = LinesOf(entry) });
            }
            // The newest first, whatever the feed orders the field by.
            return found
                .OrderByDescending(n => n, new ByVersion()).Take(MaxEntries).ToList();
        }

        /// <summary>The releases up to and including the running version, newest first.</summary>
        public static IReadOnlyList<ReleaseNote> ParseEarlier(JsonElement root, string current)
        {
            JsonElement list;
            if (!root.TryGetProperty("all_releases", out list) || list.ValueKind != JsonValueKind.Array)
                return new List<ReleaseNote>();
            var found = new List<ReleaseNote>();
            foreach (var entry in list.EnumerateArray())
            {
                if (entry.ValueKind != JsonValueKind.Object) continue;
                var version = Text(entry, "version");
                if (!VersionCompare.IsValid(version)) continue;
                // Only versions above current are skipped, so the running release itself is kept;
                // with an invalid current every valid release is kept.
                if (VersionCompare.IsValid(current) && VersionCompare.Compare(version, current) > 0) continue;
                found.Add(new ReleaseNote { Version = version, Title = Clip(Text(entry, "title")) ?? "",
                                            Lines = LinesOf(entry) });
            }
            // OrderByDescending is stable, so duplicate versions keep feed order before Take keeps
            // the ten newest.
            return found
                .OrderByDescending(n => n, new ByVersion()).Take(MaxEntries).ToList();
        }

        /// <summary>
        /// Each string highlight is clipped and blanks are skipped, up to MaxLinesPerEntry; if none
        /// survive, the clipped summary is the only line, else the list stays empty.
        /// </summary>
        static IReadOnlyList<string> LinesOf(JsonElement entry)
        {
            var lines = new List<string>();
            JsonElement array;
            if (entry.TryGetProperty("highlights", out array) && array.ValueKind == JsonValueKind.Array)
            {
                foreach (var value in array.EnumerateArray())
                {
                    if (value.ValueKind != JsonValueKind.String) continue;
                    var clipped = Clip(value.GetString());
                    if (clipped != null) lines.Add(clipped);
                    // The cap counts kept lines, so skipped highlights use no slots.
                    if (lines.Count == MaxLinesPerEntry) break;
                }
            }
            if (lines.Count == 0) { var summary = Clip(Text(entry, "summary")); if (summary != null) lines.Add(summary); }
            return lines;
        }

        /// <summary>
        /// Returns null for a missing property or a non-string value such as a number.
        /// </summary>
        static string Text(JsonElement entry, string name)
        {
            JsonElement value;
            return entry.TryGetProperty(name, out value) && value.ValueKind == JsonValueKind.String
                ? value.GetString() : null;
        }

        /// <summary>A note is displayed, so it is stripped of control characters and cut to
        /// <see cref="MaxLineLength"/>.</summary>
        static string Clip(string text)
        {
            if (text == null) return null;
            // Control characters are removed, not replaced, so a\nb becomes ab; trimming follows.
            var cleaned = new string(text.Where(c => !char.IsControl(c) || c == ' ').ToArray()).Trim();
            if (cleaned.Length == 0) return null;
            // A 350-character result keeps its first 300; null when nothing is left.
            return cleaned.Length <= MaxLineLength ? cleaned : cleaned.Substring(0, MaxLineLength);
        }

        sealed class ByVersion : IComparer<ReleaseNote>
        {
            public int Compare(ReleaseNote a, ReleaseNote b)
            {
                return VersionCompare.Compare(a.Version, b.Version);
            }
        }
    }
}
