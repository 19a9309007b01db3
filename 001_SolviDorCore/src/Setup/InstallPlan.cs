/*
 * Drives an in-place install through the injected ISetupSystem without touching the machine
 * directly. Run checks the request and takes the setup mutex. RunLocked then copies the new
 * version beside the old one, registers it with File Explorer and Installed apps, switches the
 * current junction, migrates the beta, starts the app and waits for it to report a state over a
 * pipe. As it makes each change, RunLocked sets a flag in a per-run Ctx, and Fail and Undo read
 * those flags to reverse only what was done and to restart a previous version that setup had
 * closed. Inspect reports what is installed without changing anything, and OpResult carries each
 * system call's outcome.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace SolviDor.Core.Setup
{
    /// <summary>
    /// The logic of an in-place install, with nothing of the machine in it.
    ///
    /// The steps are ordered and reversible: if the new version cannot report a state, the previous
    /// version is put back rather than success announced.
    /// </summary>
    public sealed class InstallPlan
    {
        private readonly ISetupSystem _system;
        private readonly IRestoreText _restore;
        private readonly ILog _log;
        private readonly ISetupObserver _observer;

        /// <summary>
        /// The observer for the run in progress: Run sets it from its own argument or falls back to
        /// the constructor's, and Step, RunLocked and Run report to it; null means nothing is
        /// reported.
        /// </summary>
        private ISetupObserver _active;

        public InstallPlan(ISetupSystem system, IRestoreText restore, ILog log, ISetupObserver observer)
        {
            _system = system;
            _restore = restore;
            _log = log ?? NullLog.Instance;
            _observer = observer;
        }

        /// <summary>What does this machine have now?</summary>
        public SetupInspection Inspect(SetupRequest request)
        {
            // Reads only the installed version and compares it with the offered one; it takes no
            // mutex and changes nothing.
            string installed = _system.ReadInstalledVersion();
            var answer = new SetupInspection { InstalledVersion = installed, OfferedVersion = request.Version, Path = request.InstallFolder };

            if (installed == null) { answer.State = SetupIds.StateReady; return answer; }

            // When either version fails to parse, order falls back to 1 and the state becomes
            // already_other. Example: installed 1.4.0 with offered 1.3.9 gives -1 and so
            // already_newer, and offered 1.4.0 gives already_same.
            int order = (VersionCompare.IsValid(installed) && VersionCompare.IsValid(request.Version))
                ? VersionCompare.Compare(request.Version, installed) : 1;
            answer.State = order == 0 ? SetupIds.StateAlreadySame
                : (order > 0 ? SetupIds.StateAlreadyOther : SetupIds.StateAlreadyNewer);
            return answer;
        }

        public SetupResult Run(SetupRequest request, ISetupObserver observer = null)
        {
            _active = observer ?? _observer;
            // A missing source, folder or executable name is also reported as exit code 64 with
            // the bad_version reason, before any mutex is taken, and the observer still hears
            // Finished.
            if (request == null || !VersionCompare.IsValid(request.Version)
                || string.IsNullOrEmpty(request.SourceExecutable)
                || string.IsNullOrEmpty(request.InstallFolder)
                || string.IsNullOrEmpty(request.ExecutableName))
            {
                var bad = new SetupResult { ExitCode = 64, ReasonId = SetupIds.ReasonBadVersion };
                if (_active != null) _active.Finished(bad);
                return bad;
            }

            SetupResult result;
            // A null handle means another setup holds the mutex; exit code 2 is what FailureLine
            // turns into the already-running message. The using block releases the mutex before
            // Finished is reported.
            using (IDisposable mutex = _system.AcquireSetupMutex())
            {
                result = mutex != null ? RunLocked(request) : new SetupResult { ExitCode = 2 };
            }

            if (_active != null) _active.Finished(result);
            return result;
        }

        private SetupResult RunLocked(SetupRequest r)
        {
            string prev = _system.ReadInstalledVersion();
            // A downgrade is refused with exit code 0 and Kept, so it still counts as Succeeded;
            // an installed version that does not parse never blocks the install.
            if (prev != null && VersionCompare.IsValid(prev) && VersionCompare.Compare(r.Version, prev) < 0 && !r.AllowDowngrade)
            {
                _log.Info("setup: a newer version is installed; nothing was changed");
                return new SetupResult { ExitCode = 0, Kept = true, InstalledVersion = prev, PreviousVersion = prev };
            }

            var c = new Ctx { Request = r, Version = r.Version };
            // Example: InstallFolder C:\S and version 1.2.3 give C:\S\app\1.2.3 with siblings
            // 1.2.3.new, 1.2.3.old and 1.2.3.failed, and a launcher under C:\S\current that
            // reaches whichever version the junction points at.
            c.AppFolder = Path.Combine(r.InstallFolder, "app");
            c.VersionFolder = Path.Combine(c.AppFolder, r.Version);
            c.NewFolder = c.VersionFolder + ".new";
            c.OldFolder = c.VersionFolder + ".old";
            c.FailedFolder = c.VersionFolder + ".failed";
            c.Current = Path.Combine(r.InstallFolder, "current");
            c.Launcher = Path.Combine(c.Current, r.ExecutableName);
            c.PrevVersion = prev;
            // Everything Undo puts back is read here, before the first change: the junction
            // target, the uninstall values, the start-at-sign-in value and whether a shortcut
            // existed.
            c.PrevJunction = _system.ReadJunction(c.Current);
            c.PrevUninstall = _system.ReadUninstallEntry();
            c.PrevRun = _system.ReadRunValue();
            c.ShortcutExisted = _system.ShortcutExists();

            QuitResult quit = _system.AskRunningAppToQuit(TimeSpan.FromSeconds(r.QuitSeconds));
            // Nothing has changed yet and QuitApp is still false, so this failure neither undoes
            // anything nor restarts an app.
            if (quit == QuitResult.StillRunning)
            {
                _log.Warn("setup: the running app could not be closed");
                return Fail(c, SetupIds.StepCopying, SetupIds.ReasonAppRunning, false);
            }
            // Records that setup closed the app itself, which later makes Fail or Undo start the
            // previous version again.
            c.QuitApp = quit == QuitResult.Quit;

            // ---- 1. copy --------------------------------------------------------------------------
            Step(1, SetupIds.StepCopying);
            // Leftovers of an earlier interrupted or failed run are cleared first, so the copy
            // lands in an empty .new folder and the later renames do not collide.
            foreach (string leftover in new[] { c.NewFolder, c.FailedFolder })
            {
                OpResult cleaned = _system.DeleteFolderTree(leftover);
                if (!cleaned.Ok) return Fail(c, SetupIds.StepCopying, Reason(cleaned), true);
            }

            OpResult copied = _system.CopyVerified(r.SourceExecutable, c.NewFolder, r.ExecutableName);
            if (!copied.Ok) return Fail(c, SetupIds.StepCopying, Reason(copied), true);
            // The copied size later becomes EstimatedSize in the uninstall entry.
            long size = copied.Number;

            // Reinstalling the same version moves the existing folder aside to .old rather than
            // overwriting it, so Undo can rename it back; MovedOld and NewInPlace tell Undo which
            // renames happened.
            if (_system.FolderExists(c.VersionFolder))
            {
                _system.DeleteFolderTree(c.OldFolder);
                OpResult moved = _system.RenameFolder(c.VersionFolder, c.OldFolder);
                if (!moved.Ok) return Fail(c, SetupIds.StepCopying, Reason(moved), true);
                c.MovedOld = true;
            }
            OpResult placed = _system.RenameFolder(c.NewFolder, c.VersionFolder);
            if (!placed.Ok) return Fail(c, SetupIds.StepCopying, Reason(placed), true);
            c.NewInPlace = true;

            // ---- 2. File Explorer -----------------------------------------------------------------
            Step(2, SetupIds.StepFileExplorer);
            if (!string.Equals(r.NavigationRoute, "B", StringComparison.Ordinal))
            {
                // Route B leaves the navigation pane alone. For any other route the flag is set
                // before the write, so a write that fails part way is still removed by Undo.
                c.WroteNav = true;
                OpResult nav = _system.WriteNavigationPane(r.NavigationRoute);
                if (!nav.Ok) return Fail(c, SetupIds.StepFileExplorer, Reason(nav), true);
            }

            // ---- 3. Installed apps ----------------------------------------------------------------
            Step(3, SetupIds.StepInstalledApps);
            // The start-at-sign-in command is the quoted launcher followed by --background and the
            // channel's identity arguments; with none it is just the quoted launcher and
            // --background.
            string layered = Quote(c.Launcher) + " " + string.Join(" ", new[] { "--background" }
                .Concat(r.IdentityArguments ?? new string[0]));

            // Only when the earlier entry is from a different product. An update of our own entry goes
            // straight on top of it; an Undo puts back whatever was read.
            bool earlierIsOurs = true;
            if (!string.IsNullOrEmpty(r.MigrationFolder))
            {
                // If the export fails, the earlier value is neither exported nor replaced:
                // earlierIsOurs turns false, the run value write below is skipped, and the problem
                // is only a warning.
                OpResult exported = _system.ExportRunValueIfDifferent(r.MigrationFolder, layered);
                if (!exported.Ok)
                {
                    c.Warnings.Add("The earlier start-at-sign-in entry could not be exported, so it was left as it is.");
                    earlierIsOurs = false;
                }
                else if (!string.IsNullOrEmpty(exported.Value)) _log.Info(_restore.RunValueLogLine(exported.Value));
            }

            // Set before the write, like the other flags, so Undo also restores an entry whose
            // write failed part way.
            c.WroteUninstall = true;
            OpResult written = _system.WriteUninstallEntry(UninstallValues(r, c, size));
            if (!written.Ok) return Fail(c, SetupIds.StepInstalledApps, Reason(written), true);

            if (earlierIsOurs)
            {
                c.WroteRun = true;
                OpResult run = _system.WriteRunValue(layered);
                if (!run.Ok) return Fail(c, SetupIds.StepInstalledApps, Reason(run), true);
            }

            // Undo deletes only a shortcut that did not exist before this run; an existing one is
            // left by Undo.
            c.CreatedShortcut = !c.ShortcutExisted;
            OpResult made = _system.CreateShortcut(c.Launcher,
                string.Join(" ", new[] { "--background" }.Concat(r.IdentityArguments ?? new string[0])),
                c.Launcher);
            if (!made.Ok) return Fail(c, SetupIds.StepInstalledApps, Reason(made), true);

            // ---- 4. switch, start, wait -----------------------------------------------------------
            Step(4, SetupIds.StepStarting);
            // The previous version is not disturbed until the folders and entries are in place.
            c.SwitchedJunction = true;
            // Switching the junction makes the launcher path lead to the new version; until this
            // point the previous version's folder and link were left as they were.
            OpResult switched = _system.SetJunction(c.Current, c.VersionFolder);
            if (!switched.Ok) return Fail(c, SetupIds.StepStarting, Reason(switched), true);

            var migration = new BetaMigration(_system, _restore, _log, r.BetaTaskName, r.BetaDaemonScriptPath,
                r.BetaSyncRootKeyName, r.MigrationFolder);
            // Beta migration runs only after the switch, and its problems are carried along as
            // warnings: it never fails or rolls back the install.
            MigrationResult betaMigration = migration.Run();
            c.Warnings.AddRange(betaMigration.Warnings);

            if (_active != null) _active.Starting();

            string pipeName = _system.CreateStatePipe();
            var start = new List<string> { "--background" };
            start.AddRange(r.IdentityArguments ?? new string[0]);
            start.AddRange(r.ExtraStartArguments ?? new string[0]);
            start.Add("--expect-state-pipe");
            start.Add(pipeName);

            // The pipe name is passed so the app can report its state back; && skips the wait when
            // the start call itself fails, and both cases count as not started.
            bool started = _system.StartApp(c.Launcher, start).Ok
                && _system.WaitForStateReport(pipeName, TimeSpan.FromSeconds(r.ExpectStateSeconds));

            if (!started)
            {
                // A first install has nowhere to go back to, so it is reported as installed but not
                // started.
                if (c.PrevJunction == null)
                {
                    _log.Warn("setup: the app was installed but did not report a state");
                    // Exit code 0 with NotStarted makes Succeeded true, and nothing is undone, so
                    // this version's junction and entries stay.
                    var installed = new SetupResult { ExitCode = 0, NotStarted = true, InstalledVersion = r.Version, PreviousVersion = null };
                    installed.Warnings.AddRange(c.Warnings);
                    return installed;
                }

                // The new copy is still running, so that exact copy cannot be wiped here.
                _log.Warn("setup: the new version did not report a state; the previous version is put back");
                // With keepNewFolder true, Undo first asks the new copy to quit and afterwards
                // restarts the previous version through the restored junction.
                Undo(c, true);
                var failure = new SetupResult { ExitCode = 1, StepId = SetupIds.StepStarting, ReasonId = SetupIds.ReasonNotStarted, RolledBack = true, InstalledVersion = c.PrevVersion, PreviousVersion = c.PrevVersion };
                failure.Warnings.AddRange(c.Warnings);
                return failure;
            }

            // Older folders are removed only after the new version has reported a state.
            CleanOlderVersions(c);

            var done = new SetupResult { ExitCode = 0, InstalledVersion = r.Version, PreviousVersion = c.PrevVersion };
            done.Warnings.AddRange(c.Warnings);
            return done;
        }

        private void Step(int index, string stepId)
        {
            if (_active != null) _active.StepStarted(index, stepId);
        }

        private SetupResult Fail(Ctx c, string step, string reason, bool undo)
        {
            // Undo restarts a closed app itself; without an undo, a closed app is the only thing
            // left to put back.
            if (undo) Undo(c, false);
            else if (c.QuitApp) RestartPrevious(c);

            _log.Warn("setup: failed while " + step + " (" + reason + ")");
            var result = SetupResult.Failure(step, reason);
            // After a failure the previous version is reported as the installed one, since the
            // changes were reversed; on a first install both are null.
            result.InstalledVersion = c.PrevVersion;
            result.PreviousVersion = c.PrevVersion;
            result.Warnings.AddRange(c.Warnings);
            return result;
        }

        private static string Reason(OpResult op)
        {
            // Only two system codes have their own reasons; any other code, including an empty
            // one, maps to other.
            if (op.Code == "disk_full") return SetupIds.ReasonDiskFull;
            if (op.Code == "access_denied") return SetupIds.ReasonFolderNotWritable;
            return SetupIds.ReasonOther;
        }

        private static string Quote(string path)
        {
            return "\"" + path + "\"";
        }

        private static IDictionary<string, object> UninstallValues(SetupRequest r, Ctx c, long sizeBytes)
        {
            // Identity arguments get a leading space only when there are some, so the uninstall
            // strings never end in a stray space.
            string identityArgs = r.IdentityArguments == null || r.IdentityArguments.Length == 0
                ? "" : " " + string.Join(" ", r.IdentityArguments);
            // EstimatedSize is in kibibytes and at least 1: 5000 bytes gives 4, and 500 bytes
            // gives 0 and so 1. InstallDate uses invariant yyyyMMdd, independent of the user's
            // culture.
            return new Dictionary<string, object>
            {
                { "DisplayName", r.DisplayName },
                { "DisplayVersion", r.Version },
                { "Publisher", r.Publisher },
                { "InstallLocation", r.InstallFolder },
                { "DisplayIcon", c.Launcher },
                { "UninstallString", Quote(c.Launcher) + " --uninstall" + identityArgs },
                { "QuietUninstallString", Quote(c.Launcher) + " --uninstall --silent" + identityArgs },
                { "InstallDate", r.InstalledOn.ToString("yyyyMMdd", CultureInfo.InvariantCulture) },
                { "EstimatedSize", (int)Math.Max(1L, sizeBytes / 1024L) },
                { "NoModify", 1 },
                { "NoRepair", 1 }
            };
        }

        private void Undo(Ctx c, bool keepNewFolder)
        {
            // After a failed start the new copy may still be running; asking it to quit is best
            // effort, and QuitApp is set either way so the previous version is started at the end.
            if (keepNewFolder)
            {
                if (_system.AskRunningAppToQuit(TimeSpan.FromSeconds(c.Request.QuitSeconds)) == QuitResult.StillRunning)
                    c.Warnings.Add("The new version did not start and could not be closed.");
                c.QuitApp = true;
            }

            if (c.SwitchedJunction)
            {
                // The junction goes back to its earlier target, or is removed when this run
                // created it on a first install.
                OpResult back = c.PrevJunction != null ? _system.SetJunction(c.Current, c.PrevJunction) : _system.DeleteJunction(c.Current);
                if (!back.Ok) c.Warnings.Add("The previous version's link could not be put back.");
            }

            if (c.CreatedShortcut) _system.DeleteShortcut();

            if (c.WroteRun)
            {
                // Each entry is restored from the value read before the run, or deleted when there
                // was none.
                if (c.PrevRun != null) _system.WriteRunValue(c.PrevRun);
                else _system.DeleteRunValue();
            }

            if (c.WroteUninstall)
            {
                if (c.PrevUninstall != null) _system.WriteUninstallEntry(c.PrevUninstall);
                else _system.DeleteUninstallEntry();
            }

            if (c.WroteNav)
            {
                // The pane is deleted rather than restored, since no earlier pane state was read.
                _system.DeleteNavigationPane();
            }

            // Folder cases: the new version in place with the old moved aside puts the old back
            // under the version name; the new version alone is removed unless keepNewFolder; the
            // old moved alone (the .new rename failed) is renamed back.
            if (c.NewInPlace)
            {
                if (c.MovedOld)
                {
                    // When the new copy could not even start, keeping it against a version's own name
                    // would make the next try believe it already works. The failure name leaves that
                    // folder recognisable as nothing-was-ever-reported, and it is removed on a later
                    // successful run by the same rule that removes every old version.
                    if (!keepNewFolder || !_system.RenameFolder(c.VersionFolder, c.FailedFolder).Ok)
                        _system.DeleteFolderTree(c.VersionFolder);
                    // Example: reinstalling 1.2.3 that then fails to start leaves 1.2.3.failed and
                    // restores the earlier 1.2.3 from 1.2.3.old.
                    _system.RenameFolder(c.OldFolder, c.VersionFolder);
                }
                else if (!keepNewFolder)
                {
                    _system.DeleteFolderTree(c.VersionFolder);
                }
            }
            else if (c.MovedOld)
            {
                _system.RenameFolder(c.OldFolder, c.VersionFolder);
            }
            // The .new folder is removed in every case, including one left by a failed copy.
            _system.DeleteFolderTree(c.NewFolder);

            if (c.QuitApp) RestartPrevious(c);
        }

        private void RestartPrevious(Ctx c)
        {
            // A first install has nothing to restart. The launcher runs through current, already
            // pointed back by Undo or never switched, so this starts the previous version; no
            // state pipe is passed and no report is awaited.
            if (c.PrevJunction == null) return;
            var args = new List<string> { "--background" };
            args.AddRange(c.Request.IdentityArguments ?? new string[0]);
            args.AddRange(c.Request.ExtraStartArguments ?? new string[0]);
            if (!_system.StartApp(c.Launcher, args).Ok)
                c.Warnings.Add("The previous version could not be started again.");
        }

        private void CleanOlderVersions(Ctx c)
        {
            foreach (string folder in _system.ListFolderNames(c.AppFolder))
            {
                // The new version and the one it replaced are kept, and folders whose names are
                // not versions are never touched. Example: 2.0.0 replacing 1.9.0 keeps both and
                // deletes 1.8.0, 2.0.0.old and 1.9.0.failed.
                if (string.Equals(folder, c.Version, StringComparison.Ordinal)) continue;
                if (c.PrevVersion != null && string.Equals(folder, c.PrevVersion, StringComparison.Ordinal)) continue;
                if (!IsVersionFolderName(folder)) continue;

                OpResult gone = _system.DeleteFolderTree(Path.Combine(c.AppFolder, folder));
                if (!gone.Ok) c.Warnings.Add("An old version could not be removed.");
            }
        }

        private static bool IsVersionFolderName(string name)
        {
            // Accepts a plain version, or a version followed by one of the three suffixes setup
            // itself uses, such as 1.2.3.failed.
            if (VersionCompare.IsValid(name)) return true;
            foreach (string alt in new[] { ".new", ".old", ".failed" })
            {
                if (name.EndsWith(alt, StringComparison.Ordinal) && VersionCompare.IsValid(name.Substring(0, name.Length - alt.Length)))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Per-run state: paths derived from the request, earlier values read for Undo, and flags
        /// set as each change is made so Undo reverses only those.
        /// </summary>
        private sealed class Ctx
        {
            public SetupRequest Request;
            public string Version;
            public string AppFolder, NewFolder, VersionFolder, OldFolder, FailedFolder;
            public string Current, Launcher;
            public string PrevVersion, PrevJunction, PrevRun;
            public IDictionary<string, object> PrevUninstall;
            public bool ShortcutExisted;
            public bool QuitApp;
            public bool MovedOld, NewInPlace, WroteNav, WroteUninstall, WroteRun, CreatedShortcut, SwitchedJunction;
            public List<string> Warnings = new List<string>();
        }
    }

    /// <summary>Outcome of one filesystem or registry step. A failure carries a code.</summary>
    public sealed class OpResult
    {
        /// <summary>
        /// Value and Number carry a step's output, such as an exported file's path or the copied
        /// size; Code stays empty on success, and Fail turns a null code into other.
        /// </summary>
        public bool Ok;
        public string Value;
        public long Number;
        public string Code = "";

        public static OpResult Success { get { return new OpResult { Ok = true }; } }
        public static OpResult Fail(string code) { return new OpResult { Ok = false, Code = code ?? "other" }; }
    }

    public sealed class UserProcess
    {
        /// <summary>
        /// A running process as listed by the system; BetaMigration.IsAttributable matches it by
        /// image name and command line.
        /// </summary>
        public int Id;
        public string ImageName;
        public string CommandLine;
    }

    public sealed class BetaTaskInfo
    {
        public string Name;
        public string Xml;
    }
}
