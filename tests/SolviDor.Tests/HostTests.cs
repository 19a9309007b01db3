/*
 * Starts SolviDor.exe under mono as the background host, with a control file, a state file and a
 * menu-pick file, all of them fresh temp files. A test steers the host by appending command lines
 * to the control file. It checks progress by polling the state file with Eventually until an
 * expected JSON fragment appears, and passes the state text as the failure message. Most tests end
 * by sending quit and expecting exit code 0. Dispose kills a host that is still running and
 * deletes the three files.
 */
using System.Diagnostics;
using Microsoft.Win32;
using SolviDor.App.Credentials;
using SolviDor.Core.SignIn;
using Xunit;
using static SolviDor.Tests.StudioHarness;

namespace SolviDor.Tests;

/// <summary>The background host as a user starts it, on the test run's display, driven through its control file.</summary>
[Collection("Program")]
public class HostTests
{
    [Fact]
    public void SignInPauseStartupSignOutAndQuit()
    {
        using var server = new TestServer();
        using var run = new ProgramRun();
        server.SetPlan();
        using var host = new Host(run, server, "--test-follow-handoff");
        host.Control("show signin");
        host.Control("click sign_in signin");
        // Sign-in is complete once the credential store for the run's identity reads Found. The
        // connected state is checked after that.
        Assert.True(Eventually(() => new CredentialStore(run.Identity).Read().Outcome == ReadOutcome.Found), host.State);
        Assert.True(Eventually(() => host.State.Contains("\"state\":\"connected\"")), host.State);

        host.Control("show flyout");
        host.Control("click pause");
        Assert.True(Eventually(() => host.State.Contains("\"paused\":true")), host.State);
        host.Control("click resume");
        host.Control("show settings");
        // Turning startup on must show in the state as startup enabled. The Run registry value it
        // leaves is checked after the host exits.
        host.Control("click set_startup settings true");
        Assert.True(Eventually(() => host.State.Contains("\"startup\":{\"enabled\":true")), host.State);
        host.Control("tray menu");
        // The tray menu is opened first, and the sign-out confirmation is clicked after it. The
        // credential then has to be gone both in the state and in the store.
        host.Control("click confirm_sign_out settings");
        Assert.True(Eventually(() => host.State.Contains("credential-removed")), host.State);
        Assert.Equal(ReadOutcome.NotFound, new CredentialStore(run.Identity).Read().Outcome);
        host.Control("quit");
        // Exit gives -1 when the host hasn't ended within 30 seconds, so a host that hangs fails
        // here.
        Assert.Equal(0, host.Exit());
        // Mono keeps its registry in files, written out by the time the process has ended.
        using var runKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
        // IsType fails on null, so runKey is known to be set when the value is deleted next.
        // Deleting it keeps the startup entry from leaking into later runs.
        Assert.IsType<string>(runKey?.GetValue(run.Identity.RunValueName));
        runKey!.DeleteValue(run.Identity.RunValueName);
    }

    [Fact]
    public void ASecondLaunchHandsShowAndStageMoveToTheRunningHost()
    {
        using var server = new TestServer();
        using var run = new ProgramRun();
        using var host = new Host(run, server);
        // The test waits until the host has started, so the second launch finds a running host to
        // hand its request to.
        Assert.True(Eventually(() => host.State.Contains("\"host\":\"started\"")), host.State);
        var api = new[] { "--test-prefix", run.Prefix, "--api-base", server.BaseUrl };
        // The second --background launch exits with 0 after the host logs the pipe request with
        // detail show.
        Assert.Equal(0, ProgramRun.Process(null, ["--background", .. api]).Code);
        Assert.True(Eventually(() => host.State.Contains("\"host\":\"pipe\",\"detail\":\"show\"")), host.State);
        Assert.Equal(0, ProgramRun.Process(null, ["--stage-move", server.Folder, .. api]).Code);
        Assert.True(Eventually(() => host.State.Contains("stage-move")), host.State);
        host.Control("quit");
        Assert.Equal(0, host.Exit());
    }

    [Fact]
    public void WithoutTheWebViewRuntimeTheMissingRuntimePathRunsAndQuitEndsIt()
    {
        using var server = new TestServer();
        using var run = new ProgramRun();
        using var host = new Host(run, server, "--test-no-webview");
        // A fixed three-second wait gives the host time to take the missing-runtime path before
        // quit is sent. The state is checked only after the exit.
        Thread.Sleep(3000);
        host.Control("quit");
        Assert.Equal(0, host.Exit());
        Assert.Contains("\"host\":\"er1\",\"detail\":\"closed\"", host.State);
    }

    [Fact]
    public void QuitEndsTheHostWhileADialogIsOpen()
    {
        using var server = new TestServer();
        using var run = new ProgramRun();
        using var host = new Host(run, server);
        Assert.True(Eventually(() => host.State.Contains("\"host\":\"started\"")), host.State);
        // Quit is sent while the quit confirmation from the tray is open. The state must record
        // that dialog as closed.
        host.Control("tray quitconfirm 3");
        host.Control("quit");
        Assert.Equal(0, host.Exit());
        Assert.Contains("\"host\":\"quitconfirm\",\"detail\":\"closed\"", host.State);
    }

    [Fact]
    public void AnItemPickedInTheTrayMenuRunsItsAction()
    {
        using var server = new TestServer();
        using var run = new ProgramRun();
        using var host = new Host(run, server);
        Assert.True(Eventually(() => host.State.Contains("\"host\":\"started\"")), host.State);
        // The pick has to be in the file before the menu is shown, because the next menu shown
        // takes it. No quit command is sent, so the picked Quit item alone must end the host with
        // 0.
        host.Pick("Quit");
        host.Control("tray menu");
        Assert.Equal(0, host.Exit());
    }

    private sealed class Host : IDisposable
    {
        private readonly Process _process;
        /// <summary>
        /// GetTempFileName creates each file empty, so the control file exists before the host
        /// starts reading it.
        /// </summary>
        private readonly string _state = Path.GetTempFileName();
        private readonly string _control = Path.GetTempFileName();
        private readonly string _picks = Path.GetTempFileName();

        public Host(ProgramRun run, TestServer server, params string[] extra)
        {
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            // The test run has a display (the README runs the tests under xvfb-run).
            var info = new ProcessStartInfo("mono") { UseShellExecute = false };
            foreach (var a in new[] { Path.Combine(folder, "SolviDor.exe"), "--background", "--test-prefix", run.Prefix,
                "--api-base", server.BaseUrl, "--control-file", _control, "--state-out", _state })
                info.ArgumentList.Add(a);
            foreach (var a in extra) info.ArgumentList.Add(a);
            ProgramRun.SetStartEnvironment(info);
            // This is set after SetStartEnvironment and points the host at this instance's pick
            // file.
            info.EnvironmentVariables["SOLVIDOR_MENU_PICKS"] = _picks;
            _process = Process.Start(info)!;
        }

        /// <summary>
        /// The text is empty while the state file is missing, so Contains checks simply keep
        /// polling.
        /// </summary>
        public string State => File.Exists(_state) ? File.ReadAllText(_state) : "";

        public void Control(string line)
        {
            // Lines are only appended, never rewritten. The 600 ms pause gives the host time to
            // act on each line before the next line or check.
            File.AppendAllText(_control, line + "\n");
            Thread.Sleep(600);
        }

        /// <summary>The item the next tray menu shown picks, through the user32 stand-in.</summary>
        public void Pick(string item) => File.AppendAllText(_picks, item + "\n");

        public int Exit() => _process.WaitForExit(30_000) ? _process.ExitCode : -1;

        public void Dispose()
        {
            // Kill happens only if the process is still running. Tests that already saw Exit
            // succeed just get their temp files deleted.
            if (!_process.HasExited) _process.Kill();
            File.Delete(_state);
            File.Delete(_control);
            File.Delete(_picks);
        }
    }
}
