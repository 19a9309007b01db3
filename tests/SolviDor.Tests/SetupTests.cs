/*
 * Runs the built SolviDor.exe as its own Mono process through ProgramRun.Process, the way a user
 * would. Setup is a copy in the temp folder. Each test pairs a TestServer with a ProgramRun, and
 * passes the run's prefix as --test-prefix and the server as --api-base. This keeps the run's
 * folders, registry entry and server apart from others. Each test cleans up in finally by
 * uninstalling or deleting its copies. The "Program" collection runs these tests one at a time
 * with the other Program tests.
 */
using Microsoft.Win32;
using Xunit;

namespace SolviDor.Tests;

/// <summary>Setup, uninstall and update as a user runs them: SolviDor.exe started from outside the install folder.</summary>
[Collection("Program")]
public class SetupTests
{
    [Fact]
    public void SilentInstallKeepsTheSameVersionAndUninstallLeavesNothing()
    {
        // Both are disposed at the end; ProgramRun's Dispose deletes the test identity's
        // credential and folders.
        using var server = new TestServer();
        using var run = new ProgramRun();
        var identity = run.Identity;
        var setup = Downloaded(run);
        // These switches are spread onto every command, so all runs share one identity and one
        // server.
        string[] test = ["--test-prefix", run.Prefix, "--api-base", server.BaseUrl];
        try
        {
            // Output and errors make up the assertion message, so a failed install shows what the
            // program printed.
            var install = ProgramRun.Process(null, [setup, "--silent", .. test]);
            Assert.True(install.Code == 0, install.Out + install.Err);
            // The versioned copy sits under app/3.8.0, and the same executable is reachable
            // through "current".
            Assert.True(File.Exists(Path.Combine(identity.InstallFolder, "app", "3.8.0", "SolviDor.exe")));
            Assert.True(File.Exists(Path.Combine(identity.InstallFolder, "current", "SolviDor.exe")));
            Assert.True(File.Exists(identity.StartMenuShortcutPath));
            // Mono keeps a process's registry view once read, so the entry is read here only.
            Assert.Equal("3.8.0", UninstallEntry(identity)?.GetValue("DisplayVersion"));

            // Installing the same version a second time still exits 0.
            var again = ProgramRun.Process(null, [setup, "--silent", .. test]);
            Assert.Equal(0, again.Code);

            // The line is kept for a run that found nothing of SolviDor to remove.
            var uninstall = ProgramRun.Process(null, ["--uninstall", "--silent", .. test]);
            // The first uninstall finds the install and removes it, so it does not print the
            // nothing-remains line; only the second run, with nothing left, prints it.
            Assert.Equal(0, uninstall.Code);
            Assert.DoesNotContain("Nothing of SolviDor remains on this PC.", uninstall.Out);
            Assert.False(Directory.Exists(Path.Combine(identity.InstallFolder, "app")));
            Assert.False(File.Exists(identity.StartMenuShortcutPath));
            Assert.Contains("Nothing of SolviDor remains on this PC.", ProgramRun.Process(null, ["--uninstall", "--silent", .. test]).Out);
        }
        finally { File.Delete(setup); }
    }

    [Fact]
    public void UpdateCheckVerifyAndApply()
    {
        using var server = new TestServer();
        using var run = new ProgramRun();
        string[] test = ["--test-prefix", run.Prefix, "--api-base", server.BaseUrl];
        // Before anything is published the server offers no update.
        Assert.Equal("no update", ProgramRun.Process(null, ["--check-update", .. test]).Out.Trim());

        // A setup placed in the server's .releases folder as version 3.9.0 makes the next check
        // report it.
        var releases = Directory.CreateDirectory(Path.Combine(server.Folder, ".releases")).FullName;
        var setup = Downloaded(run);
        File.Copy(setup, Path.Combine(releases, "SolviDor-Windows-Setup-3.9.0.exe"));
        // No key here can sign a release, so the published signature is one the release key did not make.
        File.WriteAllText(Path.Combine(releases, "SolviDor-Windows-Setup-3.9.0.exe.sig"), "MEUCIQC7");
        Assert.Equal("update available 3.9.0", ProgramRun.Process(null, ["--check-update", .. test]).Out.Trim());
        // The simulate switches make verification fail on purpose; the run still exits 0 and
        // prints the verifier's verdict.
        Assert.Equal((0, "verifier said BadHash"), Line(ProgramRun.Process(null, ["--verify-auto-update", "--simulate-bad-sha", .. test])));
        Assert.Equal((0, "verifier said BadSignature"), Line(ProgramRun.Process(null, ["--verify-auto-update", "--simulate-bad-sig", .. test])));

        // The update is offered from the identity's DataFolder/updates, so the downloaded copy is
        // moved there.
        var updates = Directory.CreateDirectory(Path.Combine(run.Identity.DataFolder, "updates")).FullName;
        var offered = Path.Combine(updates, "SolviDor-Windows-Setup-3.9.0.exe");
        File.Move(setup, offered);
        try
        {
            // After applying, last-update.json records the outcome "updated", and the offered
            // setup file is gone.
            Assert.Equal(0, ProgramRun.Process(null, ["--apply-update", offered, .. test]).Code);
            Assert.Contains("\"outcome\":\"updated\"", File.ReadAllText(Path.Combine(updates, "last-update.json")));
            Assert.False(File.Exists(offered));
        }
        finally
        {
            // Uninstalls whether or not the asserts passed, so the updated install does not stay
            // behind.
            ProgramRun.Process(null, ["--uninstall", "--silent", .. test]);
        }
    }

    /// <summary>
    /// The setup window is driven through a control file: commands are appended as lines, and the
    /// program writes its replies to the control path plus ".out".
    /// </summary>
    [Fact]
    public void TheSetupWindowInstallsOnItsButtonAndClosesOnQuit()
    {
        using var server = new TestServer();
        using var run = new ProgramRun();
        var setup = Downloaded(run);
        var control = Path.GetTempFileName();
        // UseShellExecute must be false for ArgumentList and the environment set by
        // SetStartEnvironment to apply.
        var info = new System.Diagnostics.ProcessStartInfo("mono") { UseShellExecute = false };
        foreach (var a in new[] { setup, "--test-prefix", run.Prefix, "--api-base", server.BaseUrl, "--setup-control-file", control })
            info.ArgumentList.Add(a);
        ProgramRun.SetStartEnvironment(info);
        using var process = System.Diagnostics.Process.Start(info)!;
        // Gives an empty string until the program has written its reply file.
        string Out() => File.Exists(control + ".out") ? File.ReadAllText(control + ".out") : "";
        void Say(string line) => File.AppendAllText(control, line + "\n");
        try
        {
            // The stand-in renders no page, so the page's own "ready" is sent as its button would.
            Assert.True(StudioHarness.Eventually(() => { Say("click ready"); Say("state"); Thread.Sleep(500); return Out().Contains("\"detail\":\"ready "); }), Out());
            Say("click setup_install same");
            // Waits, with the longer limit, until the install has put the executable under
            // "current".
            Assert.True(StudioHarness.Eventually(() => File.Exists(Path.Combine(run.Identity.InstallFolder, "current", "SolviDor.exe")), 60), Out());
            // Quit is resent until the process exits, then exit code 0 and the handled install are
            // checked.
            Assert.True(StudioHarness.Eventually(() => { Say("quit"); Thread.Sleep(500); return process.HasExited; }, 60), Out());
            Assert.Equal(0, process.ExitCode);
            Assert.Contains("setup_install Handled", Out());
        }
        finally
        {
            // A process still running is killed before cleanup, so the uninstall and file
            // deletions are not left to race it.
            if (!process.HasExited) process.Kill();
            ProgramRun.Process(null, ["--uninstall", "--silent", "--test-prefix", run.Prefix]);
            File.Delete(setup);
            File.Delete(control);
            File.Delete(control + ".out");
        }
    }

    /// <summary>A copy of the built SolviDor.exe outside the install folder, as a download would be.</summary>
    private static string Downloaded(ProgramRun run)
    {
        // The name is prefixed per run, and the copy overwrites any earlier one.
        var copy = Path.Combine(Path.GetTempPath(), run.Prefix + "-SolviDor.exe");
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SolviDor.exe"), copy, true);
        return copy;
    }

    /// <summary>
    /// Opens the current user's uninstall key for this identity; null when the entry does not
    /// exist.
    /// </summary>
    private static RegistryKey? UninstallEntry(SolviDor.App.AppIdentity identity) =>
        Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + identity.UninstallKeyName);

    /// <summary>
    /// Keeps the exit code and trimmed output, dropping standard error.
    /// </summary>
    private static (int, string) Line((int Code, string Out, string Err) r) => (r.Code, r.Out.Trim());
}
