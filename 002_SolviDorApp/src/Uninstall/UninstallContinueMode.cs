/*
 * Carries out the removal from the temporary copy of the uninstaller, and refuses to start
 * anywhere else. It builds a request from the identity's folders and hands it to the plan, either
 * silently or through a window. Each removal runs the plan on a separate single-threaded-apartment
 * thread. Whichever path is taken, the finally block asks the system object to start the detached
 * removal of the temporary folder as this process leaves. When the WebView2 runtime is missing,
 * the window path falls back to message boxes.
 */
using System.Windows.Forms;
using SolviDor.App.Host;
using SolviDor.Core;
using SolviDor.Core.Uninstall;
using ILog = SolviDor.Core.ILog;

namespace SolviDor.App.Uninstall;

// The removal itself, run from the temporary copy. It removes through the plan, silently or with a
// window, and afterwards hands the temporary folder over for its own removal.
[AppMode("--uninstall-continue")]
public sealed class UninstallContinueMode : IAppMode
{
    public int Run(string[] args, AppIdentity identity)
    {
        var temp = SelfDelete.TemporaryFolderOfThisProcess();

        // A null folder means this process is not the temporary copy, so nothing is removed and
        // the process leaves with 64.
        if (temp is null)
        {
            Console.Error.WriteLine("SolviDor uninstall failed: this start is for the temporary copy only.");
            return 64;
        }

        // The working folder is moved out of the folders this removes.
        try
        {
            // A working directory inside one of the folders being removed would keep that folder
            // in use.
            Directory.SetCurrentDirectory(Path.GetTempPath());
        }
        catch (Exception)
        {
            // Best effort.
        }

        var silent = Switches.Has(args, "--silent");

        var log = new UninstallLog(temp);

        // The passed original path goes on to the system object only if ValidOriginal accepts it;
        // otherwise null goes on.
        var original = ValidOriginal(identity, Switches.Value(args, "--uninstall-original"));

        var system = new WindowsUninstallSystem(identity, log, original);
        var plan = new UninstallPlan(system, log);

        // In silent mode no one is asked, so the request counts as confirmed from the start. In
        // the window, confirmation comes from the page or the message box.
        var request = new UninstallRequest
        {
            InstallFolder = identity.InstallFolder,
            DataFolder = identity.DataFolder,
            SyncRootFolder = identity.SyncRootFolder,
            SignInTarget = identity.CredentialTarget,
            TempFolder = temp,
            Silent = silent,
            Confirmed = silent,
        };

        try
        {
            return silent
                ? RunSilent(plan, request, log)
                : RunWindow(plan, request, log, identity, args, temp, system);
        }
        finally
        {
            // The detached step runs after this process has let go of its program files.
            system.StartDetachedRemoval(temp);
        }
    }

    /// <summary>
    /// Accepts a path only when, after it is made full, it lies under the install folder and
    /// contains no "..". Example: install folder C:\Apps\X gives root C:\Apps\X\, so
    /// C:\Apps\X\v2\app.exe is returned, while C:\Apps\XOld\app.exe and C:\Apps\X itself give null.
    /// Empty or whitespace input, or a path that GetFullPath rejects, also gives null.
    /// </summary>
    private static string? ValidOriginal(AppIdentity identity, string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        try
        {
            var full = Path.GetFullPath(path);
            var root = Path.GetFullPath(identity.InstallFolder).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;

            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) && full.IndexOf("..", StringComparison.Ordinal) < 0
                ? full
                : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Failure writes the plan's failure line to standard error, and a full success writes a
    /// confirmation to standard output. In every case the plan's exit code is returned.
    /// </summary>
    private static int RunSilent(UninstallPlan plan, UninstallRequest request, ILog log)
    {
        var result = OnWorker(plan, request, log);

        if (!result.Succeeded)
        {
            Console.Error.WriteLine(result.FailureLine);
        }
        else if (result.NothingRemains)
        {
            Console.Out.WriteLine("Nothing of SolviDor remains on this PC.");
        }

        return result.ExitCode;
    }

    // The removal runs on a thread of its own, in a single-threaded apartment, and this waits for it.
    private static UninstallResult OnWorker(UninstallPlan plan, UninstallRequest request, ILog log)
    {
        // Stays null when plan.Run throws. The exception is logged by type name only, and the
        // fallback below is returned: exit code 1 with the product as the failed thing.
        UninstallResult? result = null;

        var thread = new Thread(() =>
        {
            try
            {
                result = plan.Run(request);
            }
            catch (Exception ex)
            {
                log.Error("uninstall: stopped by " + ex.GetType().Name);
            }
        })
        { IsBackground = false };

        // A foreground thread that is joined at once, so the caller blocks until the removal ends.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();

        return result ?? new UninstallResult
        {
            ExitCode = 1,
            Failed = { "SolviDor" },
            FailedThing = "SolviDor",
        };
    }

    // The window. Where the WebView2 runtime is missing, a plain question and a plain answer take its place.
    private static int RunWindow(UninstallPlan plan, UninstallRequest request, ILog log, AppIdentity identity, string[] args, string temp, WindowsUninstallSystem system)
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        if (NativeDialogs.WebViewRuntimeMissing())
        {
            // No is the default button. Any answer but Yes returns 0 with nothing removed.
            if (MessageBox.Show(
                    "This removes SolviDor's program files, its Start menu shortcut, its startup entry, its place in File Explorer's sidebar, and your saved sign-in. It never deletes your files in the cloud. It never deletes a file you made on this PC.",
                    "Remove SolviDor from this PC?",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                return 0;
            }

            // The Yes answer stands for the confirmation, so the request is rebuilt with Confirmed
            // set and Silent left at its default.
            var lite = new UninstallRequest
            {
                InstallFolder = request.InstallFolder,
                DataFolder = request.DataFolder,
                SyncRootFolder = request.SyncRootFolder,
                SignInTarget = request.SignInTarget,
                TempFolder = request.TempFolder,
                Confirmed = true,
            };

            var liteResult = OnWorker(plan, lite, log);

            if (!liteResult.Succeeded)
            {
                MessageBox.Show(
                    "SolviDor could not be fully removed. Windows would not remove " + (liteResult.FailedThing ?? "something") + ". Close any program using it, then run Uninstall again.",
                    "Remove SolviDor",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            return liteResult.ExitCode;
        }

        // The cast holds because Run always passes the UninstallLog it created.
        var session = new UninstallSession(identity, (UninstallLog)log, plan, request, args);

        // A control on this thread starts the session and later brings work back to this thread.
        var ui = new Control();
        // Reading Handle creates the control's window handle now, so BeginInvoke has a target
        // before any message loop runs.
        _ = ui.Handle;

        // Queued on this thread; it runs once Application.Run starts pumping messages.
        ui.BeginInvoke(new Action(async () => await session.StartAsync(ui, temp)));

        // Runs until the session calls Application.ExitThread, which it does when the window
        // closes or cannot open.
        Application.Run();

        return session.ExitCode;
    }
}
