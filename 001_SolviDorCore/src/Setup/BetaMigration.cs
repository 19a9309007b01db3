using System;
using System.IO;

namespace SolviDor.Core.Setup
{
    /// <summary>
    /// Brings every trace of the PowerShell beta to a stop, and keeps the commands that will bring it
    /// back.
    ///
    /// The migration first exports the task and the Explorer registration and writes a restore note.
    /// Only then does it stop the processes, remove the task and remove the Explorer registration, in
    /// that order.
    /// </summary>
    public sealed class BetaMigration
    {
        private readonly ISetupSystem _system;
        private readonly IRestoreText _restore;
        private readonly ILog _log;

        private readonly string _taskName;
        private readonly string _scriptPath;
        private readonly string _keyName;
        private readonly string _migrationFolder;

        public BetaMigration(ISetupSystem system, IRestoreText restore, ILog log, string taskName,
            string daemonScriptPath, string syncRootKeyName, string migrationFolder)
        {
            _system = system;
            _restore = restore;
            _log = log ?? NullLog.Instance;
            _taskName = taskName;
            _scriptPath = daemonScriptPath;
            _keyName = syncRootKeyName;
            _migrationFolder = migrationFolder;
        }

        private static readonly string[] ShellImages = { "powershell", "powershell.exe", "pwsh", "pwsh.exe" };

        /// <summary>
        /// A process counts only when its image is a PowerShell host AND its command line is the
        /// installed beta script. Matching either one alone would also catch this app, or some unrelated
        /// script.
        /// </summary>
        public static bool IsAttributable(UserProcess process, string daemonScriptPath)
        {
            if (process == null || string.IsNullOrWhiteSpace(daemonScriptPath)) return false;
            if (string.IsNullOrEmpty(process.ImageName) || string.IsNullOrEmpty(process.CommandLine)) return false;

            // Backslashes become slashes so that Path.GetFileName takes the last segment whether
            // the image name uses Windows or forward separators; "C:\Windows\pwsh.exe" gives
            // "pwsh.exe".
            string image = Path.GetFileName(process.ImageName.Replace('\\', '/'));
            bool isShell = false;
            foreach (string shell in ShellImages)
            {
                if (string.Equals(image, shell, StringComparison.OrdinalIgnoreCase)) { isShell = true; break; }
            }
            if (!isShell) return false;

            // The script path only has to appear somewhere in the command line, ignoring case, so
            // quoting or extra arguments around it still match.
            return process.CommandLine.IndexOf(daemonScriptPath, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Lists what would be migrated, without changing anything.</summary>
        public MigrationPlan Plan()
        {
            var plan = new MigrationPlan();

            foreach (UserProcess process in _system.ListUserProcesses())
            {
                if (IsAttributable(process, _scriptPath)) plan.ProcessIds.Add(process.Id);
            }

            // A blank task or key name means that part of the beta is not looked for at all.
            if (!string.IsNullOrWhiteSpace(_taskName) && _system.FindBetaTask(_taskName) != null)
                plan.TaskName = _taskName;

            if (!string.IsNullOrWhiteSpace(_keyName) && _system.BetaSyncRootKeyExists(_keyName))
                plan.KeyName = _keyName;

            return plan;
        }

        /// <summary>
        /// Exports and writes the restore note, then stops processes, removes the task and removes
        /// the Explorer key, and collects a warning for each failure instead of throwing.
        /// </summary>
        public MigrationResult Run()
        {
            var result = new MigrationResult();
            MigrationPlan plan = Plan();
            // Nothing to migrate gives an empty result with no warnings and no restore note.
            if (!plan.HasWork) return result;

            // Export first. If an export fails, nothing is stopped and nothing is removed: there would
            // be no way to say what was done and no way back.
            if (plan.TaskName != null || plan.KeyName != null)
            {
                if (plan.TaskName != null)
                {
                    OpResult taskExport = _system.ExportBetaTask(plan.TaskName, _migrationFolder);
                    // An export that reports success but names no file counts as a failure,
                    // because the restore note would have nothing to point at.
                    if (!taskExport.Ok || string.IsNullOrEmpty(taskExport.Value))
                    {
                        result.Warnings.Add("The PowerShell beta's task could not be exported, so nothing was stopped or removed.");
                        return result;
                    }
                    result.TaskXmlFile = taskExport.Value;
                }

                if (plan.KeyName != null)
                {
                    OpResult keyExport = _system.ExportBetaSyncRootKey(plan.KeyName, _migrationFolder);
                    if (!keyExport.Ok || string.IsNullOrEmpty(keyExport.Value))
                    {
                        result.Warnings.Add("The PowerShell beta's Explorer key could not be exported, so nothing was stopped or removed.");
                        return result;
                    }
                    result.KeyRegFile = keyExport.Value;
                }

                string restorePath = Path.Combine(_migrationFolder, "RESTORE.txt");
                // The note is written only after both exports, so it can name both exported files;
                // a plan with only processes writes no note.
                if (!_system.WriteTextFile(restorePath, _restore.RestoreFile(plan.TaskName, result.TaskXmlFile, result.KeyRegFile)).Ok)
                {
                    result.Warnings.Add("The restore note could not be written, so nothing was stopped or removed.");
                    return result;
                }
                result.RestoreFile = restorePath;
            }

            foreach (int pid in plan.ProcessIds)
            {
                // A process that cannot be stopped is recorded and the rest still go ahead.
                if (_system.StopProcess(pid).Ok) result.StoppedProcessIds.Add(pid);
                else result.Warnings.Add("A process of the PowerShell beta could not be stopped.");
            }

            if (plan.TaskName != null)
            {
                OpResult removed = _system.StopAndRemoveBetaTask(plan.TaskName);
                result.RemovedTask = removed.Ok;
                if (!removed.Ok) result.Warnings.Add("The PowerShell beta's task could not be removed.");
            }

            if (plan.KeyName != null)
            {
                OpResult removed = _system.RemoveBetaSyncRootKey(plan.KeyName);
                result.RemovedKey = removed.Ok;
                if (!removed.Ok) result.Warnings.Add("The PowerShell beta's Explorer key could not be removed.");
            }

            // The restore lines are logged only when a restore note was written, so a process-only
            // migration logs none.
            if (result.RestoreFile != null)
            {
                foreach (string line in _restore.LogLines(plan.TaskName, result.TaskXmlFile, result.KeyRegFile))
                    _log.Info(line);
            }

            return result;
        }
    }
}
