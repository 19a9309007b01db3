using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using SolviDor.Core;
using SolviDor.Core.Update;

namespace SolviDor.App.Update;

/// <summary>
/// The replacement step: starts this app again in its <c>--apply-update</c> mode on the verified setup
/// file, waits for it, and maps the verdict that mode records in the update marker to
/// <see cref="UpdateRunResult"/>. The apply mode runs the setup silently and writes that verdict.
/// </summary>
internal sealed class UpdateRunner(AppIdentity identity, ILog? log) : IUpdateRunner
{
    private readonly AppIdentity _identity = identity;
    private readonly ILog _log = log ?? NullLog.Instance;

    /// <summary>
    /// The acceptance rule for the runner's single argument — shared by the running app and the
    /// <c>--apply-update</c> mode, so exactly the path this app downloaded is accepted in both: inside
    /// this identity's updates folder, and named like a setup the feed may offer. Anything else is
    /// refused before a single file is touched.
    /// </summary>
    public static bool IsRunnable(AppIdentity identity, string? file, out string? version)
    {
        version = null;
        try
        {
            // Resolving to a full path first defeats "..\" segments that would otherwise point
            // outside the updates folder.
            string full = Path.GetFullPath(file!);
            string folder = Path.GetFullPath(UpdateMarker.UpdatesFolder(identity)).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // The parent must be the updates folder itself, not a subfolder; case-insensitive as
            // Windows paths are.
            if (!string.Equals(Path.GetDirectoryName(full), folder, StringComparison.OrdinalIgnoreCase)) return false;
            if (!ReleaseFeedClient.IsSetupFileName(Path.GetFileName(full), out version)) return false;
            return File.Exists(full);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
    }

    public UpdateRunResult Run(string verifiedFilePath)
    {
        // Every refusal before the helper starts reads as copying / other, the same as an unknown
        // failure.
        if (!IsRunnable(_identity, verifiedFilePath, out string version)) return Failure("copying", "other");

        // Any older record goes first; the helper writes the verdict.
        UpdateMarker.Clear(_identity);

        var info = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false, CreateNoWindow = true };
        info.ArgumentList.Add("--apply-update");
        info.ArgumentList.Add(verifiedFilePath);
        // In test runs the helper gets the same prefix, so it writes the marker this process reads
        // back.
        foreach (string arg in PrefixArguments(_identity)) info.ArgumentList.Add(arg);

        try
        {
            using Process? helper = Process.Start(info);
            if (helper is null) return Failure("copying", "other");
            // No timeout: the runner waits as long as the setup takes.
            helper.WaitForExit();
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            _log.Warn("update: the helper could not be started (" + ex.GetType().Name + ")");
            return Failure("copying", "other");
        }

        UpdateRecord? verdict = UpdateMarker.Read(_identity);
        // A verdict for another version is stale or foreign and counts as failure; so does none at
        // all.
        if (verdict is null || verdict.Version != version) return Failure("copying", "other");
        // The verdict is consumed once read, so a later Run never sees it.
        UpdateMarker.Clear(_identity);
        if (verdict.Outcome == "updated") return new UpdateRunResult { ExitCode = 0 };
        if (verdict.Outcome == "failed_start") return new UpdateRunResult { ExitCode = 1, Step = "starting", Reason = verdict.Reason };
        return new UpdateRunResult
        {
            ExitCode = verdict.Reason == "another_setup_running" ? 2 : 1,
            Step = "copying", Reason = verdict.Reason,
        };
    }

    private static UpdateRunResult Failure(string step, string reason) => new() { ExitCode = 1, Step = step, Reason = reason };

    /// <summary>
    /// The test switches carried to the helper and on to the setup: the prefix, a sane
    /// <c>--expect-state-seconds</c>, a non-default API base, the state file and the control file. The
    /// setup gets the control file under its <c>.next</c> name.
    /// </summary>
    public static IEnumerable<string> PrefixArguments(AppIdentity identity, bool forSetup = false)
    {
        if (!identity.IsTest) yield break;
        // Test switches are read from this process's own command line, not from the identity.
        string[] own = Environment.GetCommandLineArgs();
        yield return "--test-prefix";
        yield return identity.Prefix;

        string expect = Switches.Value(own, "--expect-state-seconds");
        // Only a whole number from 1 to 600 is passed on; anything else is dropped rather than
        // forwarded.
        if (expect != null && int.TryParse(expect, out int seconds) && seconds > 0 && seconds <= 600)
        {
            yield return "--expect-state-seconds";
            yield return seconds.ToString(CultureInfo.InvariantCulture);
        }
        if (!string.Equals(identity.ApiBase, "https://api.solvidor.example", StringComparison.Ordinal))
        {
            yield return "--api-base";
            yield return identity.ApiBase;
        }
        string stateOut = Switches.Value(own, "--state-out");
        if (!string.IsNullOrEmpty(stateOut))
        {
            yield return "--state-out";
            yield return stateOut;
        }
        string control = Switches.Value(own, "--control-file");
        if (!string.IsNullOrEmpty(control))
        {
            yield return "--control-file";
            // The setup gets "<control>.next", presumably so it reads its own control file instead
            // of the one this process is using.
            yield return forSetup ? control + ".next" : control;
        }
    }

    /// <summary>
    /// <c>--apply-update &lt;file&gt;</c>: runs the verified setup silently, records how it ended in the
    /// update marker, and deletes the setup file.
    /// </summary>
    public static int ApplyUpdate(AppIdentity identity, string? file, ILog log)
    {
        if (!IsRunnable(identity, file, out string version)) return 1;

        // "installing" is written before the setup starts, so a crash mid-install leaves a record
        // that the install never finished.
        var marker = new UpdateRecord { Previous = "3.8.0", Version = version!, Outcome = "installing", Reason = "" };
        UpdateMarker.Write(identity, marker);

        var info = new ProcessStartInfo(Path.GetFullPath(file!))
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardError = true, RedirectStandardOutput = true,
        };
        info.ArgumentList.Add("--silent");
        info.ArgumentList.Add("--update");
        foreach (string arg in PrefixArguments(identity, forSetup: true)) info.ArgumentList.Add(arg);

        int exit;
        string stderr;
        try
        {
            using Process? setup = Process.Start(info);
            if (setup is null)
            {
                marker.Outcome = "failed_install";
                marker.Reason = "other";
                UpdateMarker.Write(identity, marker);
                return 1;
            }
            // Both streams must be drained, or a full pipe blocks the setup while we wait on it — and the
            // stderr line is the only account of why a failure happened.
            var captured = new System.Text.StringBuilder();
            Task drained = Task.Run(() => DrainInto(setup.StandardError, captured));
            // Stdout is read only to keep its pipe from filling; its text is discarded.
            Task.Run(() => DrainInto(setup.StandardOutput, sink: null));
            setup.WaitForExit();
            exit = setup.ExitCode;
            // On success the stderr text is never used, so only failures wait up to 1.5s for the
            // drain to catch the failure line.
            if (exit != 0) drained.Wait(TimeSpan.FromMilliseconds(1500));
            // The lock pairs with the one in DrainInto, since the drain task may still be
            // appending.
            lock (captured) { stderr = captured.ToString(); }
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            log.Warn("update: the setup could not be started (" + ex.GetType().Name + ")");
            marker.Outcome = "failed_install";
            marker.Reason = "other";
            UpdateMarker.Write(identity, marker);
            return 1;
        }

        // The setup file is no longer needed whichever way it ended; leaving it behind grows the folder.
        try { File.Delete(Path.GetFullPath(file!)); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { log.Warn("update: the setup file could not be deleted (" + ex.GetType().Name + ")"); }

        // The exit code from Map decides the outcome: 0 updated, a "starting" step failed_start,
        // anything else failed_install.
        UpdateRunResult mapped = Map(exit, stderr);
        marker.Outcome = mapped.ExitCode == 0 ? "updated"
            : mapped.Step == "starting" ? "failed_start" : "failed_install";
        marker.Reason = mapped.ExitCode == 2 ? "another_setup_running" : mapped.Reason ?? "";
        UpdateMarker.Write(identity, marker);
        log.Info("update: the setup ended " + marker.Outcome + (marker.Reason.Length > 0 ? " (" + marker.Reason + ")" : ""));
        return mapped.ExitCode == 0 ? 0 : 1;
    }

    private static void DrainInto(StreamReader reader, System.Text.StringBuilder? sink)
    {
        var chunk = new char[512];
        try
        {
            int read;
            // Reads until end of stream; the sink may be null, in which case the text is thrown
            // away.
            while ((read = reader.Read(chunk, 0, chunk.Length)) > 0)
            {
                if (sink is null) continue;
                lock (sink) sink.Append(chunk, 0, read);
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException) { /* the process ended; the rest is noise */ }
    }

    /// <summary>
    /// Pure mapping of the setup's exit and its one account of the outcome — unit-testable without ever
    /// starting a process. Exit 0 is success. Otherwise the step and reason come from the setup's failure
    /// line on stderr; without one, the failure reads as <c>copying</c> / <c>other</c>.
    /// </summary>
    public static UpdateRunResult Map(int exit, string? stderr)
    {
        var result = new UpdateRunResult { ExitCode = exit };
        if (exit == 0) return result;
        // Multiline mode lets the failure line sit anywhere in stderr, for example after progress
        // text.
        Match line = FailureLine.Match(stderr ?? "");
        if (line.Success)
        {
            result.Step = line.Groups[1].Value;
            result.Reason = line.Groups[2].Value;
        }
        else { result.Step = "copying"; result.Reason = "other"; }
        return result;
    }

    /// <summary>The one stderr shape the setup writes on failure: a step line, its reason.</summary>
    private static readonly Regex FailureLine = new(
        @"^SolviDor setup failed while ([a-z_]{1,40})(?: [A-Za-z ]{0,40})?: ([a-z_]{1,40})\s*$", RegexOptions.Multiline | RegexOptions.CultureInvariant);
}
