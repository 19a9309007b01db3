/*
 * Defines the fixed ids naming setup steps, failure reasons and inspection states, and the result
 * and inspection records that InstallPlan returns. FailureLine turns a result's exit code, step
 * and reason into one English diagnostics line.
 */
using System.Collections.Generic;

namespace SolviDor.Core.Setup
{
    /// <summary>Step, reason and state ids. Never translated.</summary>
    public static class SetupIds
    {
        /// <summary>
        /// These ids appear in results and the diagnostics line exactly as written; Gerund maps
        /// each step id to its phrase and any other id, null included, to the generic installing
        /// phrase.
        /// </summary>
        public const string StepCopying = "copying";
        public const string StepFileExplorer = "file_explorer";
        public const string StepInstalledApps = "installed_apps";
        public const string StepStarting = "starting";

        public const string ReasonFolderNotWritable = "folder_not_writable";
        public const string ReasonAppRunning = "app_running";
        public const string ReasonDiskFull = "disk_full";
        public const string ReasonOther = "other";
        public const string ReasonNotStarted = "not_started";
        public const string ReasonBadVersion = "bad_version";

        public const string StateReady = "ready";
        public const string StateAlreadyOther = "already_other";
        public const string StateAlreadySame = "already_same";
        public const string StateAlreadyNewer = "already_newer";

        /// <summary>English gerunds for a step, used in the diagnostics line.</summary>
        public static string Gerund(string stepId)
        {
            switch (stepId)
            {
                case StepCopying: return "copying SolviDor";
                case StepFileExplorer: return "adding SolviDor to File Explorer";
                case StepInstalledApps: return "adding SolviDor to Installed apps";
                case StepStarting: return "starting SolviDor";
                default: return "installing SolviDor";
            }
        }
    }

    public sealed class SetupResult
    {
        /// <summary>
        /// Exit codes: 0 for success, which also covers a kept newer version and an install that
        /// did not start; 1 for a failed step; 2 for another setup running; 64 for an invalid
        /// request.
        /// </summary>
        public int ExitCode;
        public string StepId;
        public string ReasonId;
        public bool NotStarted;
        public bool RolledBack;
        public bool Kept;
        public string InstalledVersion;
        public string PreviousVersion;
        public List<string> Warnings = new List<string>();

        public bool Succeeded { get { return ExitCode == 0; } }

        /// <summary>The English diagnostics line.</summary>
        public string FailureLine
        {
            get
            {
                // Code 64 has no step, so its line carries only the reason; other codes use the
                // step's gerund, as in "SolviDor setup failed while copying SolviDor: disk_full".
                if (ExitCode == 2) return "SolviDor setup is already running.";
                if (ExitCode == 64) return "SolviDor setup failed: " + ReasonId;
                return "SolviDor setup failed while " + SetupIds.Gerund(StepId) + ": " + ReasonId;
            }
        }

        public static SetupResult Failure(string step, string reason)
        {
            return new SetupResult { ExitCode = 1, StepId = step, ReasonId = reason };
        }
    }

    /// <summary>What a machine has now, for asking before anything is changed.</summary>
    public sealed class SetupInspection
    {
        /// <summary>
        /// Holds one of the four SetupIds state values.
        /// </summary>
        public string State;
        public string InstalledVersion;
        public string OfferedVersion;
        public string Path;
    }
}
