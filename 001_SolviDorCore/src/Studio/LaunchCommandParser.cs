/*
 * Reads launch arguments and pipe text for a stage-move action, and reduces transfer state for a
 * tray flyout. ExtractStageMovePaths pulls paths from argv. It skips the values of known switches
 * and returns nothing when any listed mode switch appears. FormatStageMovePipeCommand and
 * TryParseStageMovePipeCommand wrap and unwrap one path behind a fixed prefix as a single line.
 * Each path goes through the same quote-stripping and newline rejection.
 * BuildFlyoutTransferTelemetry works separately, turning staged, live and unfinished state into
 * counts, percentages and a remaining-byte estimate.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolviDor.Core.Studio
{
    public static class LaunchCommandParser
    {
        public const string StageMoveSwitch = "--stage-move";
        public const string StageMovePipePrefix = "stage-move:";
        /// <summary>
        /// Switches whose next argument is a value, so that value is skipped rather than taken as a
        /// path.
        /// </summary>
        private static readonly HashSet<string> ValueSwitches = new HashSet<string>(StringComparer.Ordinal)
        {
            "--test-prefix",
            "--api-base",
            "--state-out",
            "--stop-file",
            "--control-file",
            "--duration",
            "--install-source",
            "--expect-state-seconds",
            "--expect-state-pipe",
            "--setup-control-file",
            "--test-update-first-check-seconds",
            "--test-update-interval-seconds",
            "--test-signin-timeout",
        };

        /// <summary>
        /// Any of these anywhere in argv means the launch is not a stage move.
        /// </summary>
        private static readonly HashSet<string> NonStageModes = new HashSet<string>(StringComparer.Ordinal)
        {
            "--cli",
            "--mcp",
            "--uninstall",
            "--silent",
            "--update",
            "--version",
            "--headless",
            "--headless-signin",
        };

        /// <summary>Explorer shell verb: Move to SolviDor stage (one file per invocation).</summary>
        public static string BuildExplorerMoveCommand(string exePath)
        {
            // Existing whitespace and surrounding quotes are stripped so the path ends up quoted
            // exactly once; %1 is left for the shell to fill in.
            var quoted = (exePath ?? "").Trim().Trim('"');
            return $"\"{quoted}\" {StageMoveSwitch} \"%1\"";
        }

        /// <summary>
        /// Paths from a second launch while the app is already running.
        /// Empty when the argv is some other command entirely (activate only).
        /// Avoids treating unknown -flags as files.
        /// </summary>
        public static IReadOnlyList<string> ExtractStageMovePaths(string[] args)
        {
            var results = new List<string>();
            if (args == null || args.Length == 0)
                return results;

            // All arguments are checked before any path is taken, so a mode switch that comes
            // after a path still suppresses every path.
            foreach (var arg in args)
            {
                if (NonStageModes.Contains(arg ?? ""))
                    return results;
            }

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < args.Length; i++)
            {
                var token = args[i];
                if (string.IsNullOrWhiteSpace(token))
                    continue;
                if (string.Equals(token, StageMoveSwitch, StringComparison.Ordinal))
                {
                    // The bare switch takes the next argument as its path without the path-shape
                    // test, even if it starts with a dash. A trailing switch with no value adds
                    // nothing.
                    if (i + 1 < args.Length)
                        AddCandidate(args[++i], results, seen, requirePathShape: false);
                    continue;
                }
                if (token.StartsWith(StageMoveSwitch + "=", StringComparison.Ordinal))
                {
                    AddCandidate(token.Substring(StageMoveSwitch.Length + 1), results, seen, requirePathShape: false);
                    continue;
                }
                if (ValueSwitches.Contains(token))
                {
                    i++;
                    continue;
                }
                // Loose arguments must look like paths. An unknown dash flag is ignored, and the
                // argument after it is judged on its own.
                if (!token.StartsWith("-", StringComparison.Ordinal))
                    AddCandidate(token, results, seen, requirePathShape: true);
            }
            return results;
        }

        /// <summary>
        /// Shape check only, with no file-system access. It accepts drive-rooted, UNC-like and
        /// slash-rooted text, or any text containing a slash. Text starting with a dash or
        /// containing :// is rejected. Example: "notes.txt" fails, "docs/notes.txt" passes.
        /// </summary>
        public static bool LooksLikeFilePath(string raw)
        {
            var v = CleanCandidate(raw);
            if (string.IsNullOrEmpty(v))
                return false;
            if (v.StartsWith("-", StringComparison.Ordinal))
                return false;
            if (v.IndexOf("://", StringComparison.Ordinal) >= 0)
                return false;
            if (v.Length >= 3 && IsAsciiLetter(v[0]) && v[1] == ':' && (v[2] == '\\' || v[2] == '/'))
                return true;
            if (v.StartsWith(@"\\", StringComparison.Ordinal) && v.Length > 3)
                return true;
            if (v.StartsWith("/", StringComparison.Ordinal) && v.Length > 1)
                return true;
            if (v.IndexOf('\\') >= 0 || v.IndexOf('/') >= 0)
                return true;
            return false;
        }

        /// <summary>
        /// Forwards one path from a second launch while the app is already running.
        /// Null when there is no usable path.
        /// </summary>
        public static string FormatStageMovePipeCommand(string rawPath)
        {
            var clean = CleanCandidate(rawPath);
            if (string.IsNullOrEmpty(clean))
                return null;
            return StageMovePipePrefix + clean;
        }

        /// <summary>Parses a stage-move pipe line; returns false when it carries no path.</summary>
        public static bool TryParseStageMovePipeCommand(string pipeText, out string parsedPath)
        {
            parsedPath = null;
            if (string.IsNullOrWhiteSpace(pipeText))
                return false;
            var line = pipeText;
            // Only the first line counts, so anything after a line break is ignored.
            var newline = line.IndexOfAny(new[] { '\r', '\n' });
            if (newline >= 0)
                line = line.Substring(0, newline);
            line = line.Trim();
            if (!line.StartsWith(StageMovePipePrefix, StringComparison.Ordinal))
                return false;
            // The payload gets the same cleaning as launch arguments, so a quoted path is unquoted
            // and a blank one is rejected.
            var payload = CleanCandidate(line.Substring(StageMovePipePrefix.Length));
            if (string.IsNullOrEmpty(payload))
                return false;
            parsedPath = payload;
            return true;
        }

        /// <summary>Public tray hover model: each state uses only its own transfer row.</summary>
        public static void BuildFlyoutTransferTelemetry(
            StagedTransferRequest lastStaged,
            bool stageModalOpen,
            IReadOnlyList<string> openStagedPaths,
            MoveProgressTelemetry liveTelemetry,
            IReadOnlyList<UnfinishedTransferCheckpoint> unfinishedList,
            out int stagedCount,
            out SolviDor.Core.State.LiveTransferInfo liveTransfer,
            out SolviDor.Core.State.UnfinishedTransferInfo unfinishedTransfer)
        {
            // Prefers the number of source paths; a request with none but a positive file total
            // counts as one.
            var staged = 0;
            if (lastStaged != null)
            {
                var sourceCount = lastStaged.SourcePaths != null ? lastStaged.SourcePaths.Count : 0;
                staged = sourceCount > 0 ? sourceCount : (lastStaged.TotalFiles > 0 ? 1 : 0);
            }
            // The modal's path count only counts while it is open, and the larger of the two
            // counts wins.
            var modalCount = stageModalOpen && openStagedPaths != null ? openStagedPaths.Count : 0;
            stagedCount = Math.Max(staged, modalCount);

            liveTransfer = null;
            if (liveTelemetry != null && liveTelemetry.IsRunning && !liveTelemetry.IsComplete)
            {
                // Takes the first non-blank, trimmed value in this order, ending at the literal
                // "Transfer".
                var name = FirstNonEmpty(liveTelemetry.SpaceName, liveTelemetry.DestLocation, liveTelemetry.CurrentItem, "Transfer");
                int percent;
                // The reported percent is used if above zero; otherwise byte ratio, then file
                // ratio, each clamped to 0–100 and rounded. Example: 250 of 1000 bytes gives 25.
                if (liveTelemetry.Percent > 0)
                    percent = (int)Math.Round(Math.Max(0, Math.Min(100, liveTelemetry.Percent)));
                else if (liveTelemetry.TotalBytes > 0 && liveTelemetry.MovedBytes > 0)
                    percent = (int)Math.Round(Math.Max(0, Math.Min(100, liveTelemetry.MovedBytes * 100.0 / liveTelemetry.TotalBytes)));
                else if (liveTelemetry.TotalFiles > 0 && liveTelemetry.MovedFiles > 0)
                    percent = (int)Math.Round(Math.Max(0, Math.Min(100, liveTelemetry.MovedFiles * 100.0 / liveTelemetry.TotalFiles)));
                else
                    percent = 0;
                liveTransfer = new SolviDor.Core.State.LiveTransferInfo
                {
                    Name = name,
                    Percent = percent,
                    BytesDone = Math.Max(0L, liveTelemetry.MovedBytes),
                    BytesTotal = Math.Max(0L, liveTelemetry.TotalBytes),
                    FilesDone = Math.Max(0, liveTelemetry.MovedFiles),
                    FilesTotal = Math.Max(0, liveTelemetry.TotalFiles),
                };
            }

            unfinishedTransfer = null;
            // Only the first checkpoint is shown; its name prefers the destination subfolder, then
            // the last segment of the first source path.
            var unfinished = unfinishedList != null ? unfinishedList.FirstOrDefault() : null;
            if (unfinished != null)
            {
                var src = unfinished.SourcePaths != null ? unfinished.SourcePaths.FirstOrDefault() : null;
                var srcName = LeafName(src);
                var name = FirstNonEmpty(unfinished.DestSubfolder, srcName, "Interrupted transfer");
                var remaining = EstimateRemainingBytes(unfinished);
                unfinishedTransfer = new SolviDor.Core.State.UnfinishedTransferInfo
                {
                    Name = name,
                    RemainingBytes = remaining,
                };
            }
        }

        /// <summary>
        /// Linear by file count, not per-file size. Example: 1000 bytes, 4 files, 1 done gives 750.
        /// No completed files returns the full total, all done returns 0, and any other case
        /// returns at least 1.
        /// </summary>
        private static long EstimateRemainingBytes(UnfinishedTransferCheckpoint checkpoint)
        {
            if (checkpoint == null || checkpoint.TotalBytes <= 0)
                return 0L;
            var totalFiles = checkpoint.TotalFiles;
            var done = checkpoint.CompletedFiles != null ? checkpoint.CompletedFiles.Count : 0;
            if (totalFiles <= 0 || done <= 0)
                return checkpoint.TotalBytes;
            if (done >= totalFiles)
                return 0L;
            var percentRemaining = (totalFiles - done) / (double)totalFiles;
            return Math.Max(1L, (long)Math.Round(checkpoint.TotalBytes * percentRemaining));
        }

        private static void AddCandidate(string raw, List<string> results, HashSet<string> seen, bool requirePathShape)
        {
            var clean = CleanCandidate(raw);
            if (string.IsNullOrEmpty(clean))
                return;
            if (requirePathShape && !LooksLikeFilePath(clean))
                return;
            // Add reports whether the path is new, so the first spelling is kept in order and
            // later case variants are dropped.
            if (seen.Add(clean))
                results.Add(clean);
        }

        private static string CleanCandidate(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return "";
            var clean = raw.Trim();
            // Strips one enclosing pair of double quotes only; a lone quote or inner quotes stay.
            if (clean.Length >= 2 && clean[0] == '"' && clean[clean.Length - 1] == '"')
                clean = clean.Substring(1, clean.Length - 2).Trim();
            // An embedded line break empties the candidate, so no value can carry a second line
            // into a pipe command.
            if (clean.IndexOfAny(new[] { '\r', '\n' }) >= 0)
                return "";
            return clean;
        }

        private static bool IsAsciiLetter(char c) => (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z');

        private static string LeafName(string rawPath)
        {
            if (string.IsNullOrWhiteSpace(rawPath))
                return "";
            // Trailing separators go first, so "C:\data\" yields "data" instead of an empty name.
            var trimmed = rawPath.Trim().TrimEnd('\\', '/');
            var slash = trimmed.LastIndexOfAny(new[] { '\\', '/' });
            return slash >= 0 ? trimmed.Substring(slash + 1) : trimmed;
        }

        private static string FirstNonEmpty(params string[] values)
        {
            foreach (var value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                    return value.Trim();
            }
            return "";
        }
    }
}
