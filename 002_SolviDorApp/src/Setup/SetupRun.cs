/*
 * Runs setup inside one WinForms message loop. Run builds the bridge and window, forces the window
 * handle to exist, posts StartAsync onto the loop and blocks until the window closes. StartAsync
 * then loads the page and pushes the first inspected state. Button actions from the page are
 * accepted only when the current view state allows them and no install is running. StartInstall
 * runs the install on a worker thread, and the Observer posts each step back through BeginInvoke.
 * Finished turns the result into either a closed window or a new state, and _exit, set along the
 * way, becomes Run's return value.
 */
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using SolviDor.App.Host;
using SolviDor.Core;
using SolviDor.Core.Setup;

namespace SolviDor.App.Setup;

// Runs setup in one window: shows the inspected state, starts the install on a worker thread
// and posts each step back to the window.
internal sealed class SetupRun : ISetupActions
{
    private readonly SetupSession _session;
    private readonly ILog _log;
    /// <summary>
    /// Read once at construction and only copied into the first view.
    /// </summary>
    private readonly bool _gateInstall;

    private SetupWindow _window;
    private SetupView _view;
    /// <summary>
    /// Remembered by StartInstall so TryAgain can repeat the same choice after a failure.
    /// </summary>
    private InstallChoice? _lastChoice;
    /// <summary>
    /// The version found before any install ran, kept so a failed upgrade can still name what is
    /// installed.
    /// </summary>
    private string _installedBefore;
    /// <summary>
    /// Set on the UI thread before the worker starts and cleared in Finished; every action except
    /// OpenLogs returns early while it is set.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Process exit code that Run returns; it stays 0 unless a failure, Keep or Finished sets it.
    /// </summary>
    private int _exit;

    public SetupRun(SetupSession session, ILog log)
    {
        _session = session;
        _log = log;
        _gateInstall = GateFiles.Read().Install;
    }

    public int Run()
    {
        // Declared outside the try so the finally can remove the temporary folder even when
        // creating the window throws.
        TempUi temp = null;
        try
        {
            temp = TempUi.Create();
            ApplicationContext context = new();
            SetupHandlers handlers = new();
            SetupProcessHandlers processHandlers = new();
            Bridge bridge = new(_log, new object[] { handlers, processHandlers });
            WindowServices services = new()
            {
                Identity = _session.Identity,
                Log = _log,
                Bridge = bridge,
                UiFolder = temp.UiFolder,
            };
            Geometry geometry = ShellGeometry.Describe(null);
            _window = new SetupWindow(services, geometry.Input.WorkArea, geometry.Scale) { Actions = this };
            // Closing the window ends the application context, which makes Application.Run return.
            _window.FormClosed += (_, _) => context.ExitThread();

            // Create can return null, so Start is called only when a control was made.
            SetupControl control = SetupControl.Create(_session.Identity, _session.Arguments, () => _window, bridge);
            control?.Start();
            // Reading Handle creates the window handle now, because BeginInvoke throws
            // InvalidOperationException on a control that has no handle yet.
            _ = _window.Handle;
            // The start runs as the first message of the loop below, so its awaits resume on the
            // UI thread.
            _window.BeginInvoke(async () => await StartAsync(services, temp));
            Application.Run(context);
            // Returns whatever the actions, Finished or a failed start left in _exit.
            return _exit;
        }
        catch (Exception ex)
        {
            _log.Error($"setup window: stopped by {ex.GetType().Name}");
            Console.Error.WriteLine("SolviDor setup could not show its window.");
            _exit = 1;
            return _exit;
        }
        finally
        {
            // Runs on every path, including a failed start, so the window is disposed and the
            // temporary UI folder is removed.
            _window?.Dispose();
            temp?.Remove();
        }
    }

    // asynchronous start: creates the WebView2 environment and the window's page, then shows
    // the inspected state. On failure the missing runtime is reported and the window closes.
    private async Task StartAsync(WindowServices services, TempUi temp)
    {
        try
        {
            // The WebView2 user data goes into the temporary folder, and the environment is placed
            // on the shared services before the window is initialized.
            services.Environment = await CoreWebView2Environment.CreateAsync(null, temp.WebViewData);
            await _window.InitializeAsync();
            // wait up to ten seconds for the page to report it has loaded; a page that never
            // loads falls through.
            for (int i = 0; i < 100 && !_window.PageReady; i++)
                await Task.Delay(100);
            // Inspection happens only after the page is ready or the wait has run out, so the
            // first state has a page to land in.
            SetupInspection inspection = _session.Inspect();
            // Kept for Finished, because later views can overwrite InstalledVersion.
            _installedBefore = inspection.InstalledVersion;
            _view = new SetupView
            {
                State = inspection.State,
                InstalledVersion = inspection.InstalledVersion,
                Version = _session.OfferedVersion,
                Path = _session.InstallFolder,
                Drive = DriveOf(_session.InstallFolder),
                GateInstall = _gateInstall,
            };
            // The state is pushed before the window is shown and activated.
            _window.ShowState(_view);
            _window.Show();
            _window.Activate();
        }
        catch (Exception ex)
        {
            _log.Error($"setup window: the window could not be started ({ex.GetType().Name})");
            // The native dialog appears only when the runtime itself is missing; it gets no
            // onShown hook, so nothing closes it automatically.
            if (NativeDialogs.WebViewRuntimeMissing())
                SetupDialog.ShowMissingRuntime(_session, null);
            else
                Console.Error.WriteLine("SolviDor setup could not show its window.");
            _exit = 1;
            _window.CloseFromHost();
            // Ends the message loop that Run started, so Run returns _exit, which is 1 here.
            Application.ExitThread();
        }
    }

    // the volume root ("C:") of an install path, for free-space text; nothing when the path
    // has no drive letter.
    private static string DriveOf(string path)
    {
        try
        {
            // Example: "C:\Program Files\SolviDor" has the root "C:\", which is trimmed to "C:"
            // and returned. For "\\server\share\x" the root "\\server\share" is longer than two
            // characters, so the result is null.
            string root = Path.GetPathRoot(path);
            if (string.IsNullOrEmpty(root)) return null;
            root = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return root.Length == 2 && root[1] == ':' ? root : null;
        }
        catch (ArgumentException) { return null; }
    }

    // the single place a state reaches the window.
    private void Show(SetupView view)
    {
        // _view is the state that every action guard and step handler reads, so it is updated
        // before the window is.
        _view = view;
        _window.ShowState(view);
    }

    // the choice each offer state's two buttons stand for; any other state offers nothing.
    private static InstallChoice? ChoiceFor(string state) => state switch
    {
        "ready" or "already_same" => InstallChoice.Same,
        "already_other" => InstallChoice.Other,
        "already_newer" => InstallChoice.Older,
        _ => (InstallChoice?)null,
    };

    public void Install(InstallChoice choice)
    {
        // Install proceeds only when the choice matches the one the current state offers. For
        // example, "already_newer" accepts only Older, and "installing" or "failed" accept
        // nothing.
        if (_busy || _view is null) return;
        InstallChoice? offered = ChoiceFor(_view.State);
        if (offered == null || offered.Value != choice) return;
        StartInstall(choice);
    }

    public void TryAgain()
    {
        // A retry needs a failed state and a choice from an earlier StartInstall.
        if (_busy || _view is null || _view.State != "failed" || _lastChoice == null) return;
        StartInstall(_lastChoice.Value);
    }

    public void Keep()
    {
        if (_busy || _view is null) return;
        InstallChoice? offered = ChoiceFor(_view.State);
        // only the offers with an installed app beneath them may keep it.
        if (offered == null || _view.State == "ready")
            return;
        // Only "already_same", "already_other" and "already_newer" get this far, and the exit code
        // comes from the session.
        _exit = _session.Keep();
        _window.CloseFromHost();
    }

    public void OpenApp()
    {
        // Opening the app is allowed only after an install that finished without starting it.
        if (_busy || _view is null || _view.State != "not_started") return;
        // When the start fails, the window stays open on the same state and only a warning is
        // logged.
        if (!_session.StartInstalledApp())
        {
            _log.Warn("setup window: the installed app could not be started from the window");
            return;
        }
        _exit = 0;
        _window.CloseFromHost();
    }

    public void OpenLogs()
    {
        // Not guarded by _busy, so the log folder can be opened during an install.
        if (!_session.OpenLogs())
            _log.Warn("setup window: the log folder could not be opened");
    }

    // one install at a time, off the event loop; the result is posted back to the window.
    private void StartInstall(InstallChoice choice)
    {
        // Set synchronously before the worker exists, so a second click posted meanwhile is
        // refused.
        _busy = true;
        _lastChoice = choice;
        // Views are copied and never changed in place, so the previous _view keeps its values
        // until Show replaces it.
        SetupView installing = _view.Copy();
        installing.State = "installing";
        installing.Step = 1;
        installing.StepName = "copying";
        installing.FailedStep = null;
        installing.Reason = null;
        Show(installing);

        Observer observer = new(this);
        Thread worker = new(() =>
        {
            SetupResult result = null;
            // An exception leaves result null, and Finished reports that as a failure at "copying"
            // with reason "other".
            try { result = _session.Install(choice, observer); }
            catch (Exception ex) { _log.Error($"setup window: the install stopped by {ex.GetType().Name}"); }
            // BeginInvoke throws InvalidOperationException once the window handle is gone; that is
            // swallowed so the worker ends quietly.
            try { _window.BeginInvoke(() => Finished(result)); }
            catch (InvalidOperationException) { }
        });
        // The worker is a foreground thread, so the process stays alive until Install returns.
        worker.SetApartmentState(ApartmentState.STA);
        worker.Start();
    }

    // posted by the worker per step, guarded by the state the step arrives in.
    private void StepStarted(int index, string stepId)
    {
        // Step reports that arrive after the state has left "installing", for example after
        // "starting" or after a failure, are dropped.
        if (_view is null || _view.State != "installing") return;
        SetupView next = _view.Copy();
        next.Step = index;
        next.StepName = stepId;
        Show(next);
    }

    private void Starting()
    {
        // A Starting report that arrives after Finished has cleared _busy is ignored.
        if (_view is null || !_busy) return;
        SetupView next = _view.Copy();
        next.State = "starting";
        Show(next);
    }

    private void Finished(SetupResult result)
    {
        _busy = false;
        // A null result comes only from an exception on the worker.
        result ??= SetupResult.Failure("copying", "other");
        // A successful install that started the app closes the window with the install's exit
        // code.
        if (result.Succeeded && !result.NotStarted)
        {
            _exit = result.ExitCode;
            _window.CloseFromHost();
            return;
        }
        SetupView next = _view.Copy();
        next.Step = 0;
        next.StepName = null;
        if (result.NotStarted)
        {
            next.State = "not_started";
            // When the result names no version, the offered version is shown as installed.
            next.InstalledVersion = result.InstalledVersion ?? _session.OfferedVersion;
            _exit = 0;
        }
        else
        {
            next.State = "failed";
            next.FailedStep = result.StepId ?? "copying";
            next.Reason = result.ReasonId ?? "other";
            // only an upgrade has an installed version to name back; a first install has none.
            next.Upgrade = _installedBefore != null;
            next.InstalledVersion = _installedBefore;
            // A failure never exits with 0. For example, ExitCode 0 becomes 1, and ExitCode 5
            // stays 5.
            _exit = result.ExitCode == 0 ? 1 : result.ExitCode;
        }
        Show(next);
    }

    /// <summary>
    /// Receives the install's callbacks on the worker thread and posts them to the UI thread.
    /// Finished does nothing here because the worker posts the result itself after Install returns.
    /// </summary>
    private sealed class Observer : ISetupObserver
    {
        private readonly SetupRun _run;
        public Observer(SetupRun run) => _run = run;
        public void StepStarted(int index, string stepId) =>
            Post(() => _run.StepStarted(index, stepId));
        public void Starting() => Post(() => _run.Starting());
        public void Finished(SetupResult result) { }

        private void Post(Action action)
        {
            // The window may already be closed, in which case the post is dropped.
            try { _run._window.BeginInvoke(action); }
            catch (InvalidOperationException) { }
        }
    }
}
