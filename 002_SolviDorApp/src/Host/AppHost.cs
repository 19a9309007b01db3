/*
 * Runs the app's background process. It claims the single instance, or else hands "show" or
 * stage-move paths to the process that holds it and exits. Once it holds the instance, it builds
 * the store, engine, bridge and window services and runs the WinForms loop on a hidden control. It
 * then asynchronously creates the WebView2 environment, the flyout, the reflected host services
 * and the engine. Engine states, pipe commands and sign-in changes arrive on other threads and go
 * through Ui onto that control's thread before they reach the windows and the tray icon. Under a
 * test identity, a control file polled every 200 ms drives the same paths, and JSON lines go to a
 * state-out file.
 */
using System.Diagnostics;
using System.Drawing;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using SolviDor.App.Cli;
using SolviDor.App.Credentials;
using SolviDor.App.Engine;
using SolviDor.App.Native;
using SolviDor.App.Setup;
using SolviDor.App.Uninstall;
using SolviDor.App.Update;
using SolviDor.Core;
using SolviDor.Core.Engine;
using SolviDor.Core.SignIn;
using SolviDor.Core.State;
using SolviDor.Core.Studio;
using Timer = System.Windows.Forms.Timer;

namespace SolviDor.App.Host;

/// <summary>
/// The background mode. It owns the single instance, the engine and the notification icon.
///
/// The windows live in <see cref="FlyoutWindow"/>, <see cref="SettingsWindow"/> and
/// <see cref="SignInWindow"/>. This class wires them to the engine, to the pipe and to
/// the icon.
/// </summary>
[AppMode("--background")]
public sealed class AppHost : IAppMode
{
    /// <summary>
    /// Both OpenWebApp and OpenPlan send the user here through the shell's default handler. Under a
    /// test identity the browser is never opened; a host line is written instead.
    /// </summary>
    public const string WebAppAddress = "https://portal.example/";

    /// <summary>
    /// One client is shared by the owner check, the plan check and every sign-in flow. Because it
    /// is static, it lives for the whole process and is never disposed here.
    /// </summary>
    private static readonly HttpClient Http = new();

    /// <summary>
    /// Factories registered from elsewhere in the assembly. ControlWindows calls each one on every
    /// enumeration and skips a result that is null or disposed. These windows are reached only by
    /// the control-file shot and click paths, never by state posting.
    /// </summary>
    internal static readonly List<Func<WebWindow>> ControlOnlyWindows = new();

    /// <summary>
    /// These stay null until Run fills them in. The path without WebView2 sets only the identity,
    /// test options, _ui, _log and _services (with no bridge), which is why the control lines that
    /// need more are gated on the bridge.
    /// </summary>
    private AppIdentity? _identity;
    private TestOptions? _test;
    private ILog? _log;
    private CredentialStore? _store;
    private EngineHost? _engine;
    private SingleInstance? _single;
    private Bridge? _bridge;
    private WindowServices? _services;
    private StartupEntry? _startup;
    private Control? _ui;
    private TrayIcon? _tray;

    /// <summary>
    /// The flyout is created once, in StartAsync. Settings and sign-in are created on demand, and
    /// each is set back to null by its own close handler, but only while the field still points at
    /// that window.
    /// </summary>
    private FlyoutWindow? _flyout;
    private SettingsWindow? _settings;
    private SignInWindow? _signIn;
    /// <summary>
    /// The most recent sign-in flow. OnSignInState drops events from any older flow by comparing
    /// against this field, so a cancelled flow cannot overwrite the newer one's state.
    /// </summary>
    private SignInFlow? _flow;
    /// <summary>
    /// Set when a sign-in reaches Done. Cleared when a new sign-in starts or the user closes the
    /// sign-in window. While it is set, every engine state reposts the first-run sheet.
    /// </summary>
    private bool _firstRun;
    /// <summary>
    /// The last sign-in state. It is posted when the sign-in page becomes ready, and CopyAddress
    /// reads its address.
    /// </summary>
    private SignInSnapshot _signInSnapshot = new(SignInState.Ready, null);
    /// <summary>
    /// Read once in Run and passed to the engine. Its CloudFiles flag also goes into the first-run
    /// sheet.
    /// </summary>
    private GateStatus _gates = new();

    /// <summary>
    /// The latest engine snapshot with the studio transfer figures merged in. It is null until the
    /// engine first raises StateChanged, so readers fall back to _engine.Snapshot().
    /// </summary>
    private StateSnapshot? _last;
    /// <summary>
    /// Paths from the launch arguments. A second launch forwards them to the running instance; the
    /// first launch passes them to StudioStageMoveHook after the host services start.
    /// </summary>
    private IReadOnlyList<string> _initialStageMovePaths = Array.Empty<string>();
    /// <summary>
    /// A one-second, one-shot timer. Its tick stops it and re-runs UpdateTray, so a tooltip held
    /// back by the one-second rule is written at the next tick.
    /// </summary>
    private Timer? _tipTimer;
    private Timer? _controlTimer;
    /// <summary>
    /// The icon handle now shown in the tray. It is owned here: it is destroyed when a new one
    /// replaces it and in Cleanup. The next three fields record what it was drawn for, so
    /// UpdateTray redraws only when one of them changes.
    /// </summary>
    private nint _hIcon;
    private string? _overlay;
    private bool _light;
    private int _iconSize;
    /// <summary>
    /// The tooltip last written, and the Environment.TickCount value in milliseconds when it
    /// changed. UpdateTray uses both to write tooltips at most about once a second.
    /// </summary>
    private string? _shownTip;
    private int _tipWrittenAt;
    private bool _trayAdded;
    /// <summary>
    /// Set once by QuitNow. From then on, tray updates, flyout shows and unprocessed control lines
    /// are skipped.
    /// </summary>
    private bool _quitting;
    /// <summary>
    /// Volatile because the UI thread writes it after Application.Run returns, while the quit
    /// task's retry loop reads it on a thread-pool thread.
    /// </summary>
    private volatile bool _loopEnded;
    /// <summary>
    /// The number of control-file lines already taken. The whole file is read again on every tick
    /// and only lines past this index run, so the file is treated as append-only.
    /// </summary>
    private int _controlApplied;
    /// <summary>
    /// The timer tick is async, and the timer keeps firing while a line awaits. This flag makes a
    /// second tick return at once instead of running the same lines twice.
    /// </summary>
    private bool _controlBusy;
    /// <summary>
    /// Set only on the path without WebView2. The control file's quit then closes the
    /// missing-runtime dialog through it instead of calling QuitNow.
    /// </summary>
    private Action? _closeDialog;
    /// <summary>
    /// Kept only when SetupPipe.IsValidName accepts the name given with --expect-state-pipe.
    /// ReportFirstState reports to it at most once.
    /// </summary>
    private string? _expectStatePipe;
    private bool _stateReported;
    /// <summary>
    /// Only services whose Start returned without throwing, in start order. Cleanup stops exactly
    /// these.
    /// </summary>
    private readonly List<IHostService> _hostServices = new();
    /// <summary>
    /// Window kinds that are showing injected fixture messages. PostState posts nothing to them,
    /// and the sign-in and first-run posts skip "signin", until CloseForTest removes the kind.
    /// </summary>
    private readonly HashSet<string> _held = new(StringComparer.Ordinal);
    /// <summary>
    /// Windows that InjectAsync opened for kinds other than flyout, settings and sign-in, keyed by
    /// kind. A window's close handler removes its entry only if the entry is still that window.
    /// </summary>
    private readonly Dictionary<string, WebWindow?> _injected = new(StringComparer.Ordinal);
    /// <summary>
    /// Published by host services through the context's PublishStudioTransfers and merged into
    /// every snapshot before it is posted. The staged count is never stored below zero.
    /// </summary>
    private int _studioStagedCount;
    private LiveTransferInfo? _studioLiveTransfer;
    private UnfinishedTransferInfo? _studioUnfinishedTransfer;
    /// <summary>
    /// Set from outside this class. When a hook is null, the host falls back to the flyout, the
    /// settings window or a Studio section. Most callers also bypass the Studio hooks under a test
    /// identity, but the update and what's-new hooks are not gated that way.
    /// </summary>
    internal static Action<string?>? StudioOpenHook;
    internal static Action<IReadOnlyList<string>>? StudioStageMoveHook;
    internal static Action? StudioReviewStagedHook;
    internal static Action? StudioStopTransferHook;
    internal static Action? StudioResumeTransferHook;
    internal static Action? CheckUpdatesHook;
    internal static Action? WhatsNewHook;

    public int Run(string[] args, AppIdentity identity)
    {
        _identity = identity;
        // Parse returns empty options unless the identity is a test one. In a normal run the
        // control-file, state-out, no-WebView and follow-handoff switches have no effect.
        _test = TestOptions.Parse(args, identity);
        // Extracted before the single-instance check, so that a second launch with paths forwards
        // them instead of asking for "show".
        _initialStageMovePaths = LaunchCommandParser.ExtractStageMovePaths(args);

        var pipe = Switches.Value(args, "--expect-state-pipe");
        // A name that fails validation is dropped without a log, and then no first-state report is
        // ever made.
        if (pipe is not null && SetupPipe.IsValidName(identity, pipe))
        {
            _expectStatePipe = pipe;
        }

        // A null result means another process with this identity holds the instance. Every path in
        // that branch returns 0 without creating any control or window.
        _single = SingleInstance.TryAcquire(identity);
        if (_single is null)
        {
            // A stage-move launch only hands its paths to the running instance.
            if (_initialStageMovePaths.Count > 0)
            {
                foreach (var path in _initialStageMovePaths)
                {
                    // One request is sent per path. For example, three paths make three separate
                    // requests, and then this process exits.
                    SingleInstance.AskStageMove(identity, path);
                }
                return 0;
            }

            // A plain relaunch asks the running instance for "show". There, OnPipeCommand opens
            // Studio, or the flyout if it is hidden.
            SingleInstance.AskRunningInstance(identity, "show");
            return 0;
        }

        try
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Checked before the WebView2 environment is asked for anything.
            if (_test.NoWebView || NativeDialogs.WebViewRuntimeMissing())
            {
                return RunWithoutWebView();
            }

            // A hidden control used only as the target for BeginInvoke. Reading Handle forces its
            // window handle to be created now. Ui drops any action while IsHandleCreated is false,
            // so without this, early engine and pipe callbacks would be lost.
            _ui = new Control();
            _ = _ui.Handle;

            _store = new CredentialStore(identity);
            // Built here but not started. StartAsync starts it after the WebView2 environment, the
            // flyout and the services are ready, and the engine's log becomes the host's log.
            _engine = new EngineHost(identity, _store, null, null);
            _log = _engine.Log;
            _startup = new StartupEntry(identity);

            // Gates and startup status go into the engine before any snapshot is posted, so the
            // pages read them from the state and not from a separate message.
            _gates = GateFiles.Read();
            _engine.SetGates(_gates);
            _engine.SetStartup(new StartupStatus
            {
                Enabled = _startup.IsEnabled(),
                BlockedByWindows = _startup.BlockedByWindows,
            });

            // The page files are extracted into a folder per identity. WindowServices is shared by
            // every window; its Environment is filled in later by StartAsync.
            var uiRoot = UiFiles.Extract(identity);
            _bridge = new Bridge(_log, new BridgeHandlers(this));
            _services = new WindowServices { Identity = identity, Log = _log, Bridge = _bridge, UiFolder = uiRoot };

            _tipTimer = new Timer { Interval = 1000 };
            // The tick stops the timer before redrawing, so each Start yields at most one tick.
            // The redraw is not forced, so the icon is rebuilt only if something it depends on
            // changed.
            _tipTimer.Tick += (_, _) =>
            {
                _tipTimer.Stop();
                UpdateTray(_last ?? _engine.Snapshot(), false);
            };

            _tray = new TrayIcon();
            _tray.Activated += OnTrayActivated;
            _tray.ContextRequested += OnTrayContext;
            // The first draw is forced, so the icon is added to the tray before the engine has
            // raised any state.
            UpdateTray(_engine.Snapshot(), true);

            // Pipe commands arrive on the listener's thread and are marshalled to the UI thread.
            // The second delegate is not marshalled: it answers with the pending-change count
            // straight away, from _last or from a fresh engine snapshot.
            _single.Listen(command => Ui(() => OnPipeCommand(command)), () => (_last ?? _engine.Snapshot()).PendingChanges);
            _engine.StateChanged += snapshot => Ui(() => ApplyState(snapshot));
            // A preference change, such as a taskbar theme switch, redraws only when the icon or
            // tip would differ. A display change forces the redraw, because the DPI and icon size
            // can change under it.
            SystemEvents.UserPreferenceChanged += (_, _) => Ui(() => UpdateTray(_last ?? _engine.Snapshot(), false));
            SystemEvents.DisplaySettingsChanged += (_, _) => Ui(() => UpdateTray(_last ?? _engine.Snapshot(), true));

            // The control timer is created here, but its ticks are handled only once
            // Application.Run starts pumping messages.
            StartControlFile();
            // Posted so that StartAsync begins as the loop's first work, and its WebView2 awaits
            // resume on the UI thread.
            _ = _ui.BeginInvoke(new Action(async () => await StartAsync()));
            Application.Run();
            // Set once Run has returned, which ends the quit task's retry loop.
            _loopEnded = true;
            return 0;
        }
        finally
        {
            // In finally, so Cleanup also runs after RunWithoutWebView returns and when anything
            // above throws.
            Cleanup();
        }
    }

    private int RunWithoutWebView()
    {
        // No store, engine, bridge or tray icon exists on this path. Only the hidden control, a
        // log that discards everything and the control-file timer are set up.
        _ui = new Control();
        _ = _ui.Handle;
        _log = new NullLog();
        _services = new WindowServices { Identity = _identity!, Log = _log };
        StartControlFile();

        // The dialog receives a callback that stores its close action, so the control file's quit
        // line can close it. The "er1 closed" line is written once ShowMissingRuntime returns.
        NativeDialogs.ShowMissingRuntime(close => _closeDialog = close);
        WriteHost("er1", "closed");
        return 0;
    }

    private async Task StartAsync()
    {
        try
        {
            // The WebView2 user data folder sits under the app's data folder and is created first,
            // so the environment is not asked to use a missing folder.
            var data = Path.Combine(_identity!.DataFolder, "webview2");
            _ = Directory.CreateDirectory(data);
            _services!.Environment = await CoreWebView2Environment.CreateAsync(null, data);

            // The flyout reads the tray geometry each time the delegate is called, so it follows
            // icon and monitor changes.
            _flyout = new FlyoutWindow(_services, () => ShellGeometry.Describe(_tray).Input);
            // Only CloseWindow dismisses with returnFocus true. Keyboard focus then goes back to
            // the tray icon; the other dismissals leave it where it is.
            _flyout.Dismissed += returnFocus =>
            {
                if (returnFocus)
                {
                    _tray!.SetFocus();
                }
            };
            await _flyout.InitializeAsync();
        }
        catch (Exception ex)
        {
            // Only the exception's type name is logged. If the runtime turns out to be missing,
            // the dialog is shown and the host quits. Otherwise the host keeps running, but the
            // services and the engine are never started.
            _log!.Error($"host: the windows could not be started ({ex.GetType().Name})");
            if (NativeDialogs.WebViewRuntimeMissing())
            {
                NativeDialogs.ShowMissingRuntime(null);
                QuitNow();
            }
            return;
        }

        // Written only after the flyout has initialised.
        WriteHost("started", "ok");
        StartHostServices();
        // Handed over after the host services have started and before the engine starts. If no
        // hook is set by then, the launch paths are not used.
        if (_initialStageMovePaths.Count > 0 && StudioStageMoveHook is not null)
        {
            StudioStageMoveHook(_initialStageMovePaths);
        }
        await StartEngineAsync(false);
    }

    // Each service is enrolled by reflection over this assembly, not by a list
    // written here.
    private void StartHostServices()
    {
        // The publish delegate is marshalled through Ui, so a service may call it from any thread.
        var context = new HostServiceContext
        {
            Identity = _identity!,
            Log = _log!,
            Engine = _engine!,
            Services = _services!,
            Bridge = _bridge!,
            Ui = _ui!,
            PublishStudioTransfers = (staged, live, unf) => Ui(() => ApplyStudioTransfers(staged, live, unf)),
        };

        // Ordinal ordering by full name gives a fixed start order. A type needs the attribute,
        // must not be abstract and must implement IHostService. Activator.CreateInstance also
        // needs a parameterless constructor.
        var types = typeof(AppHost).Assembly.GetTypes()
            .Where(t => Attribute.IsDefined(t, typeof(HostServiceAttribute)))
            .Where(t => !t.IsAbstract && typeof(IHostService).IsAssignableFrom(t))
            .OrderBy(t => t.FullName, StringComparer.Ordinal);

        foreach (var type in types)
        {
            try
            {
                var service = (IHostService)Activator.CreateInstance(type)!;
                service.Start(context);
                _hostServices.Add(service);
            }
            catch (Exception ex)
            {
                // A service that fails to construct or start is logged and skipped. It is not
                // added to _hostServices, so Cleanup never calls its Stop.
                _log!.Warn($"host: a service could not be started ({ex.GetType().Name})");
            }
        }
    }

    // Reported once, on the first state.
    private void ReportFirstState()
    {
        if (_expectStatePipe is null || _stateReported)
        {
            return;
        }

        // The flag is set before the report is sent, so a failed report is not retried on later
        // states.
        _stateReported = true;
        var name = _expectStatePipe;
        // Runs on the thread pool, so a slow or absent listener on the pipe cannot hold up the UI
        // thread.
        _ = Task.Run(() => SetupPipe.Report(name));
    }

    internal void Ui(Action action)
    {
        if (_quitting && _ui is null)
        {
            return;
        }

        // BeginInvoke always queues the action, even from the UI thread, so callers never run the
        // action inline. Nothing runs when the control's handle is missing or the control is
        // disposed.
        try
        {
            if (_ui is not null && _ui.IsHandleCreated && !_ui.IsDisposed)
            {
                _ = _ui.BeginInvoke(action);
            }
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Yields the flyout, settings and sign-in windows, in that order, when they exist and are not
    /// disposed. Only these receive engine state; injected and control-only windows do not.
    /// </summary>
    private IEnumerable<WebWindow> OpenWindows()
    {
        if (_flyout is { IsDisposed: false })
        {
            yield return _flyout;
        }

        if (_settings is { IsDisposed: false })
        {
            yield return _settings;
        }

        if (_signIn is { IsDisposed: false })
        {
            yield return _signIn;
        }
    }

    private IEnumerable<WebWindow> ControlWindows()
    {
        foreach (var window in OpenWindows())
        {
            yield return window;
        }

        // ToArray copies the values first. ShotAsync awaits inside its loop over this enumeration,
        // and a window closing in between removes itself from _injected, which would otherwise
        // break the live enumeration.
        foreach (var window in _injected.Values.ToArray())
        {
            if (window is { IsDisposed: false })
            {
                yield return window;
            }
        }

        foreach (var create in ControlOnlyWindows.ToArray())
        {
            if (create() is { IsDisposed: false } window)
            {
                yield return window;
            }
        }
    }

    /// <summary>
    /// Runs on the UI thread for every engine StateChanged. For example, an engine snapshot that
    /// carries no staged items, with two items staged in Studio, is posted, drawn and written as a
    /// state with two staged.
    /// </summary>
    private void ApplyState(StateSnapshot snapshot)
    {
        _last = snapshot;
        ReportFirstState();
        var withStudio = snapshot?.WithStudioTransfers(
            _studioStagedCount,
            _studioLiveTransfer,
            _studioUnfinishedTransfer);
        _last = withStudio;
        foreach (var window in OpenWindows())
        {
            PostState(window);
        }

        UpdateTray(withStudio!, false);
        if (_flyout is { Visible: true })
        {
            _ = _flyout.RefitAsync();
        }

        // While the first-run sheet is up, each engine state resends it, so its indexing flag and
        // reading count follow the engine.
        if (_firstRun)
        {
            PostFirstRun();
        }

        // The state-out line is written last, after the windows and the tray have the new state.
        // It is written only under a test identity.
        WriteStateLine(withStudio!);
    }

    private void ApplyStudioTransfers(
        int stagedCount,
        LiveTransferInfo? liveTransfer,
        UnfinishedTransferInfo? unfinishedTransfer)
    {
        // A negative count is stored as 0; for example, -3 becomes 0. Unlike ApplyState, this
        // neither redraws the tray nor writes a state-out line.
        _studioStagedCount = Math.Max(0, stagedCount);
        _studioLiveTransfer = liveTransfer;
        _studioUnfinishedTransfer = unfinishedTransfer;
        var current = _last ?? _engine?.Snapshot();
        // Before the first snapshot exists, the figures are only stored, and the next ApplyState
        // merges them in.
        if (current is null)
        {
            return;
        }

        _last = current.WithStudioTransfers(
            _studioStagedCount,
            _studioLiveTransfer,
            _studioUnfinishedTransfer);
        foreach (var window in OpenWindows())
        {
            PostState(window);
        }
        if (_flyout is { Visible: true })
        {
            _ = _flyout.RefitAsync();
        }
    }

    private void PostState(WebWindow window)
    {
        // A held kind is showing injected fixtures, and posting engine state would replace them.
        if (_held.Contains(window.Kind))
        {
            return;
        }

        // The flyout's height is bounded by the work area it is placed in.
        var snapshot = (_last ?? _engine!.Snapshot()).WithStudioTransfers(
            _studioStagedCount,
            _studioLiveTransfer,
            _studioUnfinishedTransfer);
        double? maxHeight = null;
        if (window is FlyoutWindow)
        {
            var geometry = ShellGeometry.Describe(_tray);
            // The work-area height is in device pixels, and the scale converts it to css px before
            // 24 is subtracted. For example, 1040 px at scale 1.5 gives 693.3 - 24 = 669.3. The
            // result never goes below 0.
            maxHeight = Math.Max(0, geometry.Input.WorkArea.Height / geometry.Scale - 24);
        }

        window.Post("state", Envelope.State(snapshot, maxHeight));
    }

    internal void OnPageReady(WebWindow window)
    {
        // The page is marked ready before state is posted. ShowFlyoutAsync and WaitFor poll for
        // that ready flag.
        window.MarkReady();
        PostState(window);
        // The first button is focused only for a fresh Ready sign-in. A first-run page also gets
        // the sheet, and PostFirstRun then turns the focus flag on anyway. All of this is skipped
        // while "signin" is held.
        if (window is SignInWindow && !_held.Contains("signin"))
        {
            ((SignInWindow)window).FocusesFirstButton =
                _signInSnapshot.State == SignInState.Ready && !_firstRun;
            window.Post("signin", _signInSnapshot.ToJson());
            if (_firstRun)
            {
                PostFirstRun();
            }
        }
    }

    private void UpdateTray(StateSnapshot snapshot, bool force)
    {
        if (_tray is null || _quitting)
        {
            return;
        }

        var overlay = TrayModel.OverlayFor(snapshot);
        var tip = TrayModel.Tooltip(snapshot);
        var light = TrayIcons.TaskbarIsLight();
        var size = TrayIcons.SizeForDpi(ShellGeometry.Describe(_tray).Dpi);

        // A new icon is drawn when forced, when none exists yet, or when the overlay, the taskbar
        // brightness or the DPI-derived size differs from what the current handle was drawn for.
        var needsIcon = force || _hIcon == nint.Zero || overlay != _overlay || light != _light || size != _iconSize;

        // A tooltip written less than a second ago stays until the timer comes round.
        var shownTip = _shownTip is null || Environment.TickCount - _tipWrittenAt >= 1000 ? tip : _shownTip;
        if (!needsIcon && shownTip == _shownTip)
        {
            // Nothing changed on screen, but a newer tip is waiting. The timer is started unless
            // it is already running.
            if (tip != _shownTip && !_tipTimer!.Enabled)
            {
                _tipTimer.Start();
            }
            return;
        }

        // When only the tooltip changes, the existing handle is passed again and no icon is drawn.
        var icon = needsIcon ? TrayIcons.Create(size, light, overlay) : _hIcon;
        bool ok;
        // Add is used until it first succeeds. After a failed Add, _trayAdded stays false and the
        // next update tries Add again.
        if (_trayAdded)
        {
            ok = _tray.Modify(icon, shownTip);
        }
        else
        {
            ok = _trayAdded = _tray.Add(icon, shownTip);
        }

        // The old handle is destroyed only after the shell has been given the new one, and never
        // when the same handle was passed again.
        if (needsIcon && _hIcon != nint.Zero && _hIcon != icon)
        {
            _ = Shell32.DestroyIcon(_hIcon);
        }

        _hIcon = icon;
        _overlay = overlay;
        _light = light;
        _iconSize = size;
        // The timestamp changes only when the text changes, so icon-only redraws do not extend the
        // hold on a tooltip.
        if (shownTip != _shownTip)
        {
            _tipWrittenAt = Environment.TickCount;
        }

        _shownTip = shownTip;
        // The newest tip is still held back, so a timer tick is scheduled to write it.
        if (tip != _shownTip && !_tipTimer!.Enabled)
        {
            _tipTimer.Start();
        }

        if (!ok)
        {
            _log!.Warn("host: the notification icon could not be updated");
        }
    }

    private void OnTrayActivated() => Ui(ToggleFlyout);

    private void ToggleFlyout()
    {
        if (_flyout is null)
        {
            return;
        }

        // A visible flyout is dismissed without returning focus to the icon.
        if (_flyout.Visible)
        {
            _flyout.Dismiss(false);
            return;
        }

        // The flyout can ask for this activation to be ignored, and then the click neither opens
        // nor closes it.
        if (_flyout.ToggleIsIgnored())
        {
            return;
        }

        _ = ShowFlyoutAsync();
    }

    internal async Task ShowFlyoutAsync(bool force = false)
    {
        if (_flyout is null || _quitting)
        {
            return;
        }

        if (_flyout.Visible)
        {
            // For an already visible flyout, force only brings it to the foreground.
            if (force)
            {
                Shell32.ForceForeground(_flyout.Handle);
            }
            return;
        }

        // The first state is posted when the page becomes ready. A user who opens the
        // flyout before that would otherwise read an empty account panel for a moment.
        for (var waited = 0; !_flyout.PageReady && waited < 500; waited += 25)
        {
            await Task.Delay(25);
        }

        if (!_flyout.PageReady)
        {
            // Keeps a real snapshot if one exists. Otherwise it builds a reading-state placeholder
            // with the sync root folder before posting to the not-yet-ready flyout.
            _last ??= new StateSnapshot { State = "reading", Version = "3.8.0", Folder = _identity!.SyncRootFolder };
            PostState(_flyout);
        }

        await _flyout.ShowAtIconAsync(true, force);
    }

    private void OnTrayContext(int x, int y) => Ui(() =>
    {
        // "Quit SolviDor" still passes through QuitWithConfirm, which asks about
        // pending changes before quitting.
        var hasUpdate = _last?.Update is { State: "available", Version.Length: > 0 };
        var updateLabel = hasUpdate ? $"Update available ({_last!.Update!.Version})…" : "Check for updates…";
        var items = new[]
        {
            "Open Dashboard",
            "Global Search…",
            "Open folder",
            "-",
            "Duplicate Protection…",
            "Account & Licensing…",
            "Settings…",
            "-",
            updateLabel,
            "What's New…",
            "-",
            "Quit SolviDor",
        };
        // The result is the 1-based position in items, with the separators counted. For example,
        // "Settings…" is items[6] and returns 7. Any result not handled below, including a
        // dismissed menu, does nothing.
        var chosen = _tray!.ShowMenu(x, y, items);
        if (chosen == 1)
        {
            OpenStudioSection("dashboard");
        }
        else if (chosen == 2)
        {
            OpenStudioSection("search");
        }
        else if (chosen == 3)
        {
            OpenFolder();
        }
        else if (chosen == 5)
        {
            OpenStudioSection("duplicates");
        }
        else if (chosen == 6)
        {
            OpenStudioSection("account");
        }
        else if (chosen == 7)
        {
            ShowSettings();
        }
        else if (chosen == 9)
        {
            // "Check for updates…" when there is no update, "Update available (…)…"
            // when there is one.
            if (hasUpdate && WhatsNewHook is not null)
            {
                WhatsNewHook();
            }
            else
            {
                CheckUpdatesHook?.Invoke();
            }
        }
        else if (chosen == 10)
        {
            WhatsNewHook?.Invoke();
        }
        else if (chosen == 12)
        {
            QuitWithConfirm();
        }
    });

    private void OnPipeCommand(string command)
    {
        // Outside a test identity, "show" opens Studio when its hook exists. Otherwise only a
        // hidden flyout is shown, and a visible one is left as it is.
        if (command == "show")
        {
            WriteHost("pipe", "show");
            if (!_identity!.IsTest && StudioOpenHook is not null)
            {
                StudioOpenHook(null);
            }
            else if (_flyout is { Visible: false })
            {
                _ = ShowFlyoutAsync();
            }
        }
        else if (command is not null && command.StartsWith("stage-move:", StringComparison.Ordinal))
        {
            // A command that fails to parse is ignored without a host line. The stage-move hook
            // wins; otherwise Studio is opened with the path after a "drop:" prefix.
            if (LaunchCommandParser.TryParseStageMovePipeCommand(command, out var path))
            {
                WriteHost("pipe", "stage-move");
                if (StudioStageMoveHook is not null)
                {
                    StudioStageMoveHook(new[] { path });
                }
                else if (StudioOpenHook is not null)
                {
                    StudioOpenHook($"drop:{path}");
                }
            }
        }
        else if (command == "quit")
        {
            // Quits at once, without the pending-changes confirmation.
            QuitNow();
        }
    }

    internal void CloseWindow(WebWindow window)
    {
        // The flyout is only dismissed, with focus returned to the icon; it is never closed. Other
        // windows are closed, and their handlers clear the host's reference to them.
        if (window is FlyoutWindow)
        {
            _flyout!.Dismiss(true);
        }
        else
        {
            window.Close();
        }
    }

    internal void ShowSettings()
    {
        // The flyout is dismissed first, so Studio or the settings window is not covered by it.
        _flyout?.Dismiss(false);
        if (!_identity!.IsTest && StudioOpenHook is not null)
        {
            StudioOpenHook("settings");
            return;
        }
        if (_settings is { IsDisposed: false })
        {
            // An existing settings window is restored if minimized and then activated, so there is
            // never more than one.
            if (_settings.WindowState == FormWindowState.Minimized)
            {
                _settings.WindowState = FormWindowState.Normal;
            }

            _settings.Activate();
            return;
        }

        var geometry = ShellGeometry.Describe(_tray);
        var window = new SettingsWindow(_services!, geometry.Input.WorkArea, geometry.Scale);
        _settings = window;
        // The identity check keeps a late close of an older window from clearing a newer one.
        window.FormClosed += (_, _) =>
        {
            if (_settings == window)
            {
                _settings = null;
            }
        };
        _ = OpenAsync(window);
    }

    private void EnsureSignInWindow()
    {
        // An existing sign-in window is only activated, and the flyout is left alone.
        if (_signIn is { IsDisposed: false })
        {
            _signIn.Activate();
            return;
        }

        _flyout?.Dismiss(false);
        var geometry = ShellGeometry.Describe(_tray);
        var window = new SignInWindow(_services!, geometry.Input.WorkArea, geometry.Scale);
        _signIn = window;
        // A user close clears the first-run flag and, unless quitting, cancels the running flow,
        // so a half-done sign-in does not continue without its window.
        window.UserClosed += () =>
        {
            if (_signIn != window)
            {
                return;
            }

            _signIn = null;
            _firstRun = false;
            if (_flow is not null && !_quitting)
            {
                _flow.Cancel();
                WriteHost("signin-window", "closed: the sign-in was cancelled");
            }
        };
        _ = OpenAsync(window);
    }

    private async Task OpenAsync(WebWindow window)
    {
        try
        {
            // A window is shown only after its page initialised. If that fails, only the exception
            // type is logged and the window is never shown.
            await window.InitializeAsync();
            window.Show();
            window.Activate();
        }
        catch (Exception ex)
        {
            _log!.Warn($"host: a window could not be opened ({ex.GetType().Name})");
        }
    }

    internal void OpenFolder()
    {
        var folder = _identity!.SyncRootFolder;
        try
        {
            // The sync root is created first, so Explorer does not open on a missing folder. If
            // creating it fails, nothing opens.
            _ = Directory.CreateDirectory(folder);
        }
        catch (Exception ex)
        {
            _log!.Warn($"host: the folder could not be made ({ex.GetType().Name})");
            return;
        }

        OpenInExplorer(folder);
    }

    internal void OpenLogs()
    {
        try
        {
            _ = Directory.CreateDirectory(_identity!.LogFolder);
        }
        catch (Exception ex)
        {
            _log!.Warn($"host: the log folder could not be made ({ex.GetType().Name})");
            return;
        }

        OpenInExplorer(_identity.LogFolder);
    }

    private void OpenInExplorer(string folder)
    {
        try
        {
            // ArgumentList passes the folder as a single argument even when it contains spaces.
            // The Process object is disposed at once, without waiting for Explorer.
            var psi = new ProcessStartInfo("explorer.exe") { UseShellExecute = false };
            psi.ArgumentList.Add(folder);
            using var _ = Process.Start(psi);
        }
        catch (Exception ex)
        {
            _log!.Warn($"host: File Explorer could not be started ({ex.GetType().Name})");
        }
    }

    internal void OpenWebApp() => OpenInBrowser(WebAppAddress);

    internal void OpenPlan() => OpenInBrowser(WebAppAddress);

    internal void OpenStudioSection(string? section)
    {
        _flyout?.Dismiss(false);
        if (!_identity!.IsTest && StudioOpenHook is not null)
        {
            StudioOpenHook(section);
            return;
        }

        // The fallback compares case-insensitively, so "Settings" also opens the settings window.
        // Any other section only shows the flyout if it is hidden.
        if (string.Equals(section, "settings", StringComparison.OrdinalIgnoreCase))
        {
            ShowSettings();
        }
        else if (_flyout is { Visible: false })
        {
            _ = ShowFlyoutAsync();
        }
    }

    internal void OpenReviewStaged()
    {
        _flyout?.Dismiss(false);
        // Without the review hook, or under a test identity, this falls back to the "ask" section.
        if (!_identity!.IsTest && StudioReviewStagedHook is not null)
        {
            StudioReviewStagedHook();
        }
        else
        {
            OpenStudioSection("ask");
        }
    }

    internal void StopStudioTransfer()
    {
        // Unlike resuming, stopping leaves the flyout as it is; the fallback opens the "activity"
        // section.
        if (!_identity!.IsTest && StudioStopTransferHook is not null)
        {
            StudioStopTransferHook();
        }
        else
        {
            OpenStudioSection("activity");
        }
    }

    internal void ResumeStudioTransfer()
    {
        _flyout?.Dismiss(false);
        if (!_identity!.IsTest && StudioResumeTransferHook is not null)
        {
            StudioResumeTransferHook();
        }
        else
        {
            OpenStudioSection("activity");
        }
    }

    /// <summary>
    /// Starts this same executable in uninstall mode. Refused under a test prefix.
    /// </summary>
    internal void LaunchUninstall()
    {
        if (_identity!.IsTest)
        {
            WriteHost("uninstall", "not launched under a test prefix");
            return;
        }

        var path = Environment.ProcessPath;
        // A missing or empty process path makes this return without a log entry.
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            return;
        }

        try
        {
            var psi = new ProcessStartInfo(path) { UseShellExecute = false };
            psi.ArgumentList.Add("--uninstall");
            using var _ = Process.Start(psi);
        }
        catch (Exception ex)
        {
            _log!.Warn($"host: the uninstaller could not be started ({ex.GetType().Name})");
        }
    }

    /// <summary>
    /// Installs the command-line tool and its skill. Refused under a test prefix for
    /// the same reason the uninstaller is.
    /// </summary>
    internal void InstallCliAndSkill()
    {
        if (_identity!.IsTest)
        {
            WriteHost("cli", "not installed under a test prefix");
            return;
        }

        WindowsCliInstaller.Install(_identity, null, _log!);
    }

    private void OpenInBrowser(string address)
    {
        if (_identity!.IsTest)
        {
            WriteHost("browser", "not opened under a test prefix");
            return;
        }

        try
        {
            // Shell execution hands the address to the system's default handler for it.
            using var _ = Process.Start(new ProcessStartInfo(address) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _log!.Warn($"host: the browser could not be started ({ex.GetType().Name})");
        }
    }

    internal void Pause()
    {
        _engine!.Pause();
    }

    internal void Resume()
    {
        _engine!.Resume();
    }

    internal void RestartEngine()
    {
        // Not awaited. The owner check and the restart run in the background.
        _ = StartEngineAsync(true);
    }

    private async Task StartEngineAsync(bool restart)
    {
        // Only an Other verdict keeps the engine stopped. Unknown, for example from a failed
        // read or network call, still starts it.
        if (await Task.Run(() => CheckOwnerAsync()) == OwnerVerdict.Other)
        {
            _log!.Warn("host: the folder belongs to another account; the engine is not started");
            await Task.Run(() => _engine!.RefuseStart());
            return;
        }

        await Task.Run(() =>
        {
            // Restart follows a sign-in, a plan check or RestartEngine; Start is used only for the
            // first start from StartAsync.
            if (restart)
            {
                _engine!.Restart();
            }
            else
            {
                _engine!.Start();
            }
        });
    }

    /// <summary>
    /// A check that could not complete is Unknown, never Other.
    /// </summary>
    private async Task<OwnerVerdict> CheckOwnerAsync()
    {
        // No stored credential, or a failed read, gives Unknown without any network call.
        var read = _store!.Read();
        if (read.Outcome != ReadOutcome.Found)
        {
            return OwnerVerdict.Unknown;
        }

        // The email comes from the account probe using the stored credential. A null email gives
        // Unknown; otherwise OwnerRecord decides between the verdicts.
        var email = await AccountProbe.ReadEmailAsync(Http, _identity!.ApiBase, read.Value!);
        return email is null ? OwnerVerdict.Unknown : OwnerRecord.Check(_identity, email);
    }

    internal void StartSignIn()
    {
        // Any earlier flow is cancelled before a new one replaces it, and OnSignInState ignores
        // its later events.
        _flow?.Cancel();
        IBrowserLauncher launcher;
        // Outside a test identity the real shell launcher is used. Under a test identity,
        // StandInBrowser is used with --test-follow-handoff; otherwise the launcher reports that
        // no browser opened.
        if (!_identity!.IsTest)
        {
            launcher = new ShellBrowserLauncher(_identity.ApiBase);
        }
        else if (_test!.FollowHandoff)
        {
            // A stand-in browser, which only a test prefix can name.
            launcher = new StandInBrowser();
        }
        else
        {
            launcher = new NoBrowser();
        }

        var flow = new SignInFlow(
            _identity.ApiBase,
            _store!,
            launcher,
            Http,
            new SystemClock(),
            new TcpListenerFactory(),
            _log!);
        _flow = flow;
        _firstRun = false;
        // Resetting to Ready before the window opens means a reused or new sign-in page starts
        // from Ready, not from the previous flow's state.
        _signInSnapshot = new SignInSnapshot(SignInState.Ready, null);

        // Subscribed before StartAsync, so the flow's first state change is not missed. The flow
        // is captured so that stale events can be recognised.
        flow.StateChanged += snapshot => Ui(() => OnSignInState(flow, snapshot));
        EnsureSignInWindow();
        // Runs on the thread pool with no token; the flow is stopped only through Cancel. Any
        // escaping exception is logged by type.
        _ = Task.Run(async () =>
        {
            try
            {
                await flow.StartAsync(CancellationToken.None);
            }
            catch (Exception ex)
            {
                _log!.Warn($"host: the sign-in stopped ({ex.GetType().Name})");
            }
        });
    }

    private void OnSignInState(SignInFlow flow, SignInSnapshot snapshot)
    {
        if (flow != _flow)
        {
            return;
        }

        _signInSnapshot = snapshot;
        if (_signIn is { IsDisposed: false })
        {
            _signIn.Post("signin", snapshot.ToJson());
            _ = _signIn.RefreshTitleAsync();
        }

        // Done raises the first-run sheet and restarts the engine, including a new owner check.
        // NoPlan is told to the engine on the thread pool.
        if (snapshot.State == SignInState.Done)
        {
            _firstRun = true;
            PostFirstRun();
            _ = StartEngineAsync(true);
        }
        else if (snapshot.State == SignInState.NoPlan)
        {
            _ = Task.Run(() => _engine!.SetNoPlan());
        }
    }

    /// <summary>
    /// The first-run sheet, posted once a sign-in has succeeded.
    /// </summary>
    private void PostFirstRun()
    {
        // Skipped when there is no live sign-in window or while "signin" is held for injected
        // fixtures.
        if (_signIn is not { IsDisposed: false } || _held.Contains("signin"))
        {
            return;
        }

        // The first button the sheet shows is focused as soon as it is ready.
        _signIn.FocusesFirstButton = true;

        var snapshot = _last ?? _engine!.Snapshot();
        // The sheet counts as indexing while the engine is reading or not yet signed in.
        var indexing = snapshot.State == "reading" || snapshot.State == "not_signed_in";
        var folderExists = false;
        try
        {
            // CreateDirectory both makes the folder and proves it exists. Any exception leaves
            // folderExists false.
            Directory.CreateDirectory(_identity!.SyncRootFolder);
            folderExists = true;
        }
        catch (Exception)
        {
            // The sheet then reads the base state's sentence.
        }

        _signIn.Post("firstrun", Envelope.FirstRun(indexing, snapshot.ReadingCount, _gates.CloudFiles, folderExists));
        _ = _signIn.RefreshTitleAsync();
    }

    internal void ReopenBrowser()
    {
        _flow?.ReopenBrowser();
    }

    internal void CancelSignIn()
    {
        _flow?.Cancel();
    }

    internal void CopyAddress()
    {
        // Copies only when the browser failed to open and the flow supplied an address; otherwise
        // it does nothing.
        if (_signInSnapshot.State != SignInState.BrowserFailed || string.IsNullOrEmpty(_signInSnapshot.Address))
        {
            return;
        }

        try
        {
            Clipboard.SetText(_signInSnapshot.Address!);
        }
        catch (Exception ex)
        {
            _log!.Warn($"host: the clipboard was not available ({ex.GetType().Name})");
        }
    }

    internal void CheckPlan()
    {
        _ = Task.Run(async () =>
        {
            // Runs on the thread pool. No stored credential means no check.
            var read = _store!.Read();
            if (read.Outcome != ReadOutcome.Found)
            {
                return;
            }

            var status = await AccountProbe.StatusAsync(Http, _identity!.ApiBase, read.Value!);
            // 200 goes back through Ui to StartEngineAsync, which runs the owner check again
            // before restarting. Other statuses, apart from 401, change nothing.
            if (status == 200)
            {
                Ui(() => _ = StartEngineAsync(true));
            }
            else if (status == 401)
            {
                // A refusal means the credential is gone; the restart says so on the
                // state.
                await Task.Run(() => _engine!.Restart());
            }
        });
    }

    internal void KeepSignIn()
    {
        if (_signIn is { IsDisposed: false })
        {
            _signIn.Close();
        }
    }

    internal void ConfirmSignOut(WebWindow window)
    {
        // When the credential cannot be removed, only the requesting window is told, and the
        // engine keeps running. On success no signout_result is posted from here.
        if (!_store!.Delete())
        {
            window.Post("signout_result", Envelope.SignOutResult(false));
            WriteHost("sign-out", "credential-not-removed");
            return;
        }

        _ = Task.Run(() => _engine!.SignOutStop());
        WriteHost("sign-out", "credential-removed");
    }

    internal void SetStartup(bool enabled)
    {
        // The engine gets the state read back after Set, not the requested value, so a failed
        // change still shows the real registration.
        var ok = _startup!.Set(enabled);
        _engine!.SetStartup(new StartupStatus
        {
            Enabled = _startup.IsEnabled(),
            BlockedByWindows = _startup.BlockedByWindows,
        });
        if (!ok)
        {
            WriteHost("startup", "change-failed");
        }
    }

    internal void QuitWithConfirm()
    {
        var pending = (_last ?? _engine!.Snapshot()).PendingChanges;
        // With no pending changes, the app quits without asking. With five pending, the dialog is
        // asked about five, and declining keeps the app running.
        if (pending > 0 && !NativeDialogs.ConfirmQuit(pending))
        {
            return;
        }

        QuitNow();
    }

    internal void QuitNow()
    {
        // Repeat calls, such as a pipe quit after a menu quit, do nothing.
        if (_quitting)
        {
            return;
        }

        _quitting = true;
        if (_flyout is { IsDisposed: false })
        {
            _flyout.Hide();
        }

        // The engine is stopped off the UI thread, then the message loop ends.
        _ = Task.Run(() =>
        {
            try
            {
                // An exception from Stop is swallowed, so ending the message loop still follows.
                _engine?.Stop();
            }
            catch (Exception)
            {
            }

            // Under Mono, ExitThread ends only the innermost loop: an open modal dialog's loop
            // takes the quit and the host's loop runs on, so it is asked again until Run returns.
            while (!_loopEnded && _ui is { IsDisposed: false })
            {
                try
                {
                    _ = _ui.BeginInvoke(new Action(Application.ExitThread));
                }
                catch (Exception)
                {
                }

                // The loop is asked again every 500 ms until Run returns or the control is
                // disposed.
                Thread.Sleep(500);
            }
        });
    }

    private void Cleanup()
    {
        try
        {
            // The tray entry is removed before its icon handle is destroyed. Everything runs in
            // one outer try, so an exception that escapes a step skips the steps after it.
            _tray?.Dispose();
            if (_hIcon != nint.Zero)
            {
                _ = Shell32.DestroyIcon(_hIcon);
                _hIcon = nint.Zero;
            }

            // Timers are disposed before the windows, so no tick runs against windows being torn
            // down.
            _tipTimer?.Dispose();
            _controlTimer?.Dispose();
            // ToList takes the windows first, because disposing them runs close handlers that
            // clear the fields OpenWindows reads.
            foreach (var window in OpenWindows().ToList())
            {
                try
                {
                    window.Dispose();
                }
                catch (Exception)
                {
                }
            }

            // A service may own a listener, a timer or a file; it gets one contained
            // chance to release it. The engine is stopped after them.
            foreach (var service in _hostServices)
            {
                try
                {
                    service.Stop();
                }
                catch (Exception)
                {
                }
            }
            // The engine is disposed after every service has stopped, and the single instance is
            // released last.
            _engine?.Dispose();
            _single?.Dispose();
        }
        catch (Exception)
        {
        }
    }

    private void WriteLine(string json)
    {
        if (_test?.StateOut is null)
        {
            return;
        }

        // The lock keeps whole lines from interleaving when different threads write. Each line is
        // UTF-8 without a BOM and ends in "\n". An IOException drops the line.
        lock (_outLock)
        {
            try
            {
                File.AppendAllText(_test.StateOut, json + "\n", new UTF8Encoding(false));
            }
            catch (IOException)
            {
            }
        }
    }

    private readonly object _outLock = new();

    private void WriteStateLine(StateSnapshot snapshot)
    {
        WriteLine(snapshot.ToJson());
    }

    private void WriteHost(string step, string detail)
    {
        if (_test?.StateOut is null)
        {
            return;
        }

        // Utf8JsonWriter escapes the values. For example, WriteHost("pipe", "show") writes
        // {"host":"pipe","detail":"show"}.
        var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteString("host", step);
            writer.WriteString("detail", detail);
            writer.WriteEndObject();
        }

        WriteLine(Encoding.UTF8.GetString(buffer.ToArray()));
    }

    private void StartControlFile()
    {
        if (_test?.ControlFile is null)
        {
            return;
        }

        // Polled every 200 ms on the UI thread, so the lines run on the same thread as every other
        // host change.
        _controlTimer = new Timer { Interval = 200 };
        _controlTimer.Tick += async (_, _) =>
        {
            if (_controlBusy)
            {
                return;
            }

            _controlBusy = true;
            try
            {
                string[] lines;
                try
                {
                    // A missing file counts as no lines. An IOException, such as a file still
                    // being written, ends this tick without advancing, so the next tick reads it
                    // again.
                    lines = File.Exists(_test.ControlFile) ? File.ReadAllLines(_test.ControlFile) : Array.Empty<string>();
                }
                catch (IOException)
                {
                    return;
                }

                // Lines left when quitting starts are never run.
                while (_controlApplied < lines.Length && !_quitting)
                {
                    var line = lines[_controlApplied].Trim();
                    // The index moves on before the line runs, so a line that throws is reported
                    // once as control-error with the exception type and is not retried.
                    _controlApplied++;
                    if (line.Length == 0)
                    {
                        continue;
                    }

                    try
                    {
                        await ExecuteControlAsync(line);
                    }
                    catch (Exception ex)
                    {
                        WriteHost("control-error", ex.GetType().Name);
                    }
                }
            }
            finally
            {
                _controlBusy = false;
            }
        };
        _controlTimer.Start();
    }

    private async Task ExecuteControlAsync(string line)
    {
        // Splits once at the first space. For example, "show  settings" gives the action "show"
        // and, after Trim, the rest "settings". The line was trimmed and is not empty, so verb[0]
        // always exists.
        var verb = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        var action = verb[0];
        var rest = verb.Length > 1 ? verb[1].Trim() : "";

        if (action == "quit")
        {
            WriteHost("control", "quit");
            if (_closeDialog is not null)
            {
                _closeDialog();
            }
            else
            {
                QuitNow();
            }
        }
        else if (action == "shot")
        {
            await ShotAsync(rest);
            WriteHost("control", "shot");
        }
        else if (action == "screen")
        {
            // The whole primary monitor.
            if (!string.IsNullOrEmpty(rest))
            {
                // The rest is a folder. When it is empty, nothing is captured but the host line is
                // still written.
                _ = Directory.CreateDirectory(rest);
                Capture(Screen.PrimaryScreen!.Bounds, Path.Combine(rest, "screen.png"));
            }
            WriteHost("control", "screen");
        }
        else if (action == "icons")
        {
            WriteIcons(rest);
            WriteHost("control", "icons");
        }
        else if (action == "scaleinfo")
        {
            WriteScaleInfo();
            WriteHost("control", "scaleinfo");
        }
        else if (action == "iconsheet")
        {
            // Refused if the path is not in the run's folder.
            var allowed = UnderRunFolder(rest);
            if (allowed is not null)
            {
                IconSheetMode.Draw(allowed);
            }
            WriteHost("control", allowed is null ? "iconsheet refused: not in the run's folder" : "iconsheet");
        }
        // Every branch below needs the bridge, which the path without WebView2
        // does not have.
        else if (_services is { Bridge: null })
        {
            WriteHost("control", "ignored: the app has no window");
        }
        else if (action == "inject")
        {
            WriteHost("control", "inject " + await InjectAsync(rest));
        }
        else if (action == "resize")
        {
            WriteHost("control", "resize " + ResizeWindow(rest));
        }
        else if (action == "close")
        {
            CloseForTest(rest);
            WriteHost("control", "close " + rest);
        }
        else if (action == "focus")
        {
            var window = WindowOfKind(rest);
            if (window is not null)
            {
                Shell32.ForceForeground(window.Handle);
                window.Activate();
            }
            // The half-second pause gives focus time to settle before the result is reported.
            await Task.Delay(500);
            WriteHost("control", "focus " + (window is null ? "none" : rest));
        }
        else if (action == "show" && rest == "flyout")
        {
            await ShowFlyoutAsync(true);
            WriteHost("control", "show flyout visible=" + (_flyout is { Visible: true }));
        }
        else if (action == "show" && rest == "settings")
        {
            ShowSettings();
            await WaitFor(() => _settings?.PageReady == true);
            WriteHost("control", "show settings");
        }
        else if (action == "show" && rest == "signin")
        {
            if (_signIn is not { IsDisposed: false })
            {
                _signInSnapshot = new SignInSnapshot(SignInState.Ready, null);
                EnsureSignInWindow();
            }
            await WaitFor(() => _signIn?.PageReady == true);
            WriteHost("control", "show signin");
        }
        else if (action == "tab" && rest == "flyout")
        {
            // Raises the flyout first, so the keys have a window to go to.
            var order = new List<string>();
            await ShowFlyoutAsync(true);
            await Task.Delay(500);
            // One entry before any key and up to nine more after each Tab, so at most ten entries.
            // It stops early if the flyout loses activation.
            order.Add((await _flyout!.ActiveElementAsync())!);
            for (var step = 0; step < 9; step++)
            {
                if (Form.ActiveForm != _flyout)
                {
                    order.Add("(the flyout is not the active window)");
                    break;
                }

                SendKeys.SendWait("{TAB}");
                await Task.Delay(300);
                order.Add((await _flyout.ActiveElementAsync())!);
            }
            WriteHost("tab-order", string.Join(" | ", order));
            WriteHost("control", "tab flyout");
        }
        else if (action == "tray" && rest == "select")
        {
            _tray!.SimulateSelect();
            await Task.Delay(400);
            WriteHost("control", "tray select flyout=" + (_flyout is { Visible: true }));
        }
        else if (action == "tray" && rest == "menu")
        {
            // The menu opens at the notification icon, or near the screen's corner when
            // the icon's rectangle cannot be read.
            var iconRect = _tray!.GetRect(out _);
            var screen = Screen.PrimaryScreen!.Bounds;
            // With an icon spanning 1860–1884 and a top of 1076 on a screen whose bottom is 1080,
            // the anchor is x 1872 and y min(1076, 1072) = 1072.
            var anchorX = iconRect is { } horizontal ? (horizontal.Left + horizontal.Right) / 2 : screen.Right - 40;
            var anchorY = iconRect is { } vertical ? vertical.Top : screen.Bottom - 10;
            OnTrayContext(anchorX, Math.Min(anchorY, screen.Bottom - 8));
            await Task.Delay(300);
            WriteHost("control", "tray menu opened");
        }
        else if (action == "tray" && rest.StartsWith("quitconfirm ", StringComparison.Ordinal))
        {
            // The confirmation is shown on the UI thread and this line returns at once.
            var n = int.TryParse(rest[12..], out var v) && v is >= 1 and <= 999 ? v : 3;
            Ui(() =>
            {
                NativeDialogs.ConfirmQuit(n);
                WriteHost("quitconfirm", "closed");
            });
            await Task.Delay(600);
            WriteHost("control", "tray quitconfirm opened");
        }
        else if (action == "click")
        {
            // Goes through the same dispatch a page's own message does.
            ClickAsIfFromPage(rest);
            await Task.Delay(300);
            WriteHost("control", "click " + rest);
        }
        else if (action == "raw")
        {
            // Drives the same path a page uses: SOURCE JSON is one message.
            var parts = rest.Split(' ', 2);
            // A line without both a source and a JSON part, or a missing flyout, is refused
            // without reaching the bridge. The outcome's name is written either way.
            var outcome = parts.Length == 2 && _flyout is not null
                ? _bridge!.Receive("flyout", _flyout, parts[0], parts[1])
                : BridgeOutcome.RefusedSource;
            WriteHost("raw", outcome.ToString());
        }
        else if (action == "studio")
        {
            // Opens Studio on the named section.
            StudioOpenHook?.Invoke(rest);
            await Task.Delay(600);
            WriteHost("control", "studio " + rest);
        }
        else
        {
            WriteHost("control", "unknown line ignored");
        }
    }

    private static async Task WaitFor(Func<bool> condition)
    {
        // Polls up to 100 times, 100 ms apart, about 10 s, then always waits another 400 ms. It
        // does not say whether the condition became true, so callers check afterwards.
        for (var i = 0; i < 100 && !condition(); i++)
        {
            await Task.Delay(100);
        }

        await Task.Delay(400);
    }

    private void ClickAsIfFromPage(string rest)
    {
        var words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || !_bridge!.IsKnownName(words[0]))
        {
            WriteHost("click", "ignored");
            return;
        }

        var type = words[0];
        string? target = null;
        bool? enabled = null;
        // After the type, a window kind picks the target and "true" or "false" sets enabled. Other
        // words are ignored, and later words override earlier ones. For example, "TYPE settings
        // false" sends {"type":"TYPE","enabled":false} to the settings window.
        foreach (var word in words.Skip(1))
        {
            if (Array.IndexOf(Bridge.WindowKinds, word) >= 0)
            {
                target = word;
            }
            else if (word == "true")
            {
                enabled = true;
            }
            else if (word == "false")
            {
                enabled = false;
            }
        }

        WebWindow? window = target switch
        {
            "settings" => _settings,
            "signin" => _signIn,
            _ => _flyout,
        };
        // "update" is looked up among the control windows. Any target that is missing or disposed
        // falls back to the flyout.
        if (target == "update")
        {
            window = ControlWindows().FirstOrDefault(w => w.Kind == "update");
        }

        if (window is not { IsDisposed: false })
        {
            window = _flyout;
        }

        var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteString("type", type);
            if (enabled is not null)
            {
                writer.WriteBoolean("enabled", enabled.Value);
            }
            writer.WriteEndObject();
        }

        // The source passed is a fixed control address, in the same place a page's own source
        // would go.
        var outcome = _bridge.Receive(window!.Kind, window, "https://app.solvidor.invalid/control", Encoding.UTF8.GetString(stream.ToArray()));
        WriteHost("click-outcome", type + " " + outcome);
    }

    /// <summary>
    /// A path the control file names must lie under the run's folder, which is the
    /// folder the control file is in.
    /// </summary>
    private string? UnderRunFolder(string? path)
    {
        if (_test?.ControlFile is null || string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        try
        {
            // A control file at C:\run\c.txt gives the folder C:\run. C:\run\a\b.json passes, but
            // C:\runner\x and C:\run itself fail, because a separator must follow the folder. The
            // comparison ignores case, relative paths resolve against the current directory, and
            // surrounding quotes are trimmed.
            var folder = Path.GetDirectoryName(Path.GetFullPath(_test.ControlFile))!.TrimEnd('\\', '/');
            var full = Path.GetFullPath(path.Trim().Trim('"'));
            return full.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                ? full
                : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private List<string> ReadFixtureMessages(string file, string kind)
    {
        var messages = new List<string>();
        var document = JsonNode.Parse(File.ReadAllText(file));
        var candidates = new List<JsonNode?>();
        // Three shapes are accepted: an array of messages, one object with "type", or a bare
        // object with "state" that gets wrapped. Anything else yields no messages, which
        // InjectAsync refuses.
        if (document is JsonArray array)
        {
            candidates.AddRange(array);
        }
        else if (document is JsonObject whole && whole.ContainsKey("type"))
        {
            candidates.Add(document);
        }
        else if (document is JsonObject state && state.ContainsKey("state"))
        {
            // A bare state document is wrapped into the message a page receives.
            var wrapped = new JsonObject();
            wrapped["type"] = "state";
            wrapped["state"] = document.DeepClone();
            candidates.Add(wrapped);
        }

        foreach (var candidate in candidates)
        {
            // Array entries that are not objects, or have no "type", are skipped.
            if (candidate is not JsonObject message || !message.ContainsKey("type"))
            {
                continue;
            }

            // A flyout state message without its own viewport gets the same height
            // PostState would send.
            if (kind == "flyout" && (string?)message["type"] == "state" && !message.ContainsKey("viewport"))
            {
                var geometry = ShellGeometry.Describe(_tray);
                var viewport = new JsonObject
                {
                    ["height"] = Math.Max(0, geometry.Input.WorkArea.Height / geometry.Scale - 24),
                };
                message["viewport"] = viewport;
            }

            messages.Add(message.ToJsonString());
        }

        return messages;
    }

    /// <summary>
    /// Shows fixture messages in a window, which is held so the engine's own state does
    /// not replace them. Each call replaces what the name showed before.
    /// </summary>
    private async Task<string> InjectAsync(string rest)
    {
        var parts = rest.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2 || Array.IndexOf(Bridge.WindowKinds, parts[0]) < 0)
        {
            return "refused: the line is inject NAME FILE";
        }

        var kind = parts[0];
        var file = UnderRunFolder(parts[1]);
        // Files over 1,000,000 bytes are refused before they are parsed.
        if (file is null || !File.Exists(file) || new FileInfo(file).Length > 1_000_000)
        {
            return "refused: the file is not in the run's folder";
        }

        List<string> messages;
        try
        {
            messages = ReadFixtureMessages(file, kind);
        }
        catch (Exception ex)
        {
            return $"refused: the file is not a fixture ({ex.GetType().Name})";
        }

        if (messages.Count == 0)
        {
            return "refused: the file holds no message";
        }

        // The kind is held before its window opens, so the engine state that OnPageReady would
        // post during opening does not land first. It stays held, even if a later step fails,
        // until a close line names it.
        _held.Add(kind);
        WebWindow window;
        if (kind == "flyout")
        {
            await ShowFlyoutAsync(true);
            window = _flyout!;
        }
        else if (kind == "settings")
        {
            ShowSettings();
            await WaitFor(() => _settings?.PageReady == true);
            window = _settings!;
        }
        else if (kind == "signin")
        {
            if (_signIn is not { IsDisposed: false })
            {
                _signInSnapshot = new SignInSnapshot(SignInState.Ready, null);
                EnsureSignInWindow();
            }

            await WaitFor(() => _signIn?.PageReady == true);
            window = _signIn!;
        }
        else
        {
            window = await InjectedWindowAsync(kind);
        }

        // The null check is reached only by InjectedWindowAsync, which waits up to about 10 s and
        // then returns even when the page is not ready.
        if (window is null || window.IsDisposed || !window.PageReady)
        {
            return "failed: the page was not ready";
        }

        var clock = Stopwatch.StartNew();
        if (window is not FlyoutWindow)
        {
            // Raised without the topmost bit.
            Shell32.ForceForeground(window.Handle);
            await Task.Delay(250);
        }

        // The gap between messages lets each one render before the next arrives.
        foreach (var message in messages)
        {
            // Each fixture is posted as an "injected" message and not as "state", so the page
            // tells it apart from engine state.
            window.Post("injected", message);
            await Task.Delay(120);
        }

        if (window is SignInWindow sign)
        {
            await Within(sign.RefreshTitleAsync(), 8000);
        }

        if (window is FlyoutWindow flyout)
        {
            // The fit follows the height the message carries.
            await Task.Delay(300);
            await Within(flyout.RefitAsync(), 8000);
        }

        if (window is UninstallWindow uninstall)
        {
            await Within(uninstall.RefitAsync(), 8000);
        }

        // Lets a late fit settle before the result is written.
        await Task.Delay(400);
        // For example: "settings 2 message(s) visible=True in 1830 ms".
        return $"{kind} {messages.Count} message(s) visible={window.Visible} in {clock.ElapsedMilliseconds} ms";
    }

    private static async Task Within(Task work, int milliseconds)
    {
        // The work is not cancelled; the wait just stops after the limit. WhenAny does not
        // rethrow, so a faulted fit or title refresh is ignored here.
        await Task.WhenAny(work, Task.Delay(milliseconds));
    }

    private async Task<WebWindow> InjectedWindowAsync(string kind)
    {
        // An existing live window for the kind is activated and reused instead of opening a second
        // one.
        if (_injected.TryGetValue(kind, out var existing) && existing is not null && !existing.IsDisposed)
        {
            existing.Activate();
            return existing;
        }

        var geometry = ShellGeometry.Describe(_tray);
        WebWindow window;
        if (kind == "setup")
        {
            window = new SetupWindow(_services!, geometry.Input.WorkArea, geometry.Scale);
        }
        else if (kind == "update")
        {
            window = new UpdateWindow(_services!, geometry.Input.WorkArea, geometry.Scale);
        }
        else
        {
            // Any kind other than setup and update gets an uninstall window, whose delegate always
            // returns false.
            window = new UninstallWindow(_services!, geometry.Input.WorkArea, geometry.Scale, () => false);
        }

        _injected[kind] = window;
        window.FormClosed += (_, _) =>
        {
            if (_injected.TryGetValue(kind, out var current) && current == window)
            {
                _injected.Remove(kind);
            }
        };
        await OpenAsync(window);
        await WaitFor(() => window.PageReady);
        return window;
    }

    private WebWindow? WindowOfKind(string? kind)
    {
        WebWindow? window = kind switch
        {
            "flyout" => _flyout,
            "settings" => _settings,
            "signin" => _signIn,
            _ => null,
        };

        // The three fixed windows are checked first, then the injected ones. A disposed window
        // yields null.
        if (window is null && _injected.TryGetValue(kind!, out var injected))
        {
            window = injected;
        }

        return window is { IsDisposed: false } ? window : null;
    }

    /// <summary>
    /// "KIND W H": a client size in css px, the way a test asks for one. The flyout is
    /// refused; it sizes itself inside the current work area.
    /// </summary>
    private string ResizeWindow(string rest)
    {
        var parts = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Exactly three words are needed, and each size must be 100–2000 css px. The flyout is
        // refused.
        if (parts.Length != 3 || parts[0] == "flyout"
            || !int.TryParse(parts[1], out var w) || !int.TryParse(parts[2], out var h)
            || w < 100 || h < 100 || w > 2000 || h > 2000)
        {
            return "refused";
        }

        var window = WindowOfKind(parts[0]);
        if (window is null)
        {
            return "refused: no such window";
        }

        var scale = window.DpiScale;
        // For example, "settings 800 600" at a scale of 1.25 sets the client to 1000×750 device
        // pixels. The window is then centred in the work area but never placed above or left of
        // it.
        window.ClientSize = new Size((int)Math.Round(w * scale), (int)Math.Round(h * scale));
        var geometry = ShellGeometry.Describe(_tray);
        var x = geometry.Input.WorkArea.Left + (geometry.Input.WorkArea.Width - window.Width) / 2;
        var y = geometry.Input.WorkArea.Top + (geometry.Input.WorkArea.Height - window.Height) / 2;
        window.Location = new Point(Math.Max(geometry.Input.WorkArea.Left, x), Math.Max(geometry.Input.WorkArea.Top, y));
        return $"{parts[0]} client {window.ClientSize.Width}x{window.ClientSize.Height} px";
    }

    private void CloseForTest(string? rest)
    {
        // "all" walks every known kind. A name that is not a known kind is skipped. The hold is
        // released even when no window of that kind is open.
        var kinds = rest == "all" ? Bridge.WindowKinds : new[] { rest! };
        foreach (var kind in kinds)
        {
            if (Array.IndexOf(Bridge.WindowKinds, kind) < 0)
            {
                continue;
            }

            _held.Remove(kind);
            var window = WindowOfKind(kind);
            if (window is null)
            {
                continue;
            }

            if (window is FlyoutWindow)
            {
                // The flyout is only dismissed, and only when visible; other windows are closed,
                // and any exception from closing is swallowed.
                if (window.Visible)
                {
                    _flyout!.Dismiss(false);
                }
            }
            else
            {
                try
                {
                    window.Close();
                }
                catch (Exception)
                {
                }
            }
        }
    }

    /// <summary>
    /// The scale, the monitor, the work area, the taskbar and the theme settings, as
    /// one line, so a transcript can be checked against the scale it was taken under.
    /// </summary>
    private void WriteScaleInfo()
    {
        var geometry = ShellGeometry.Describe(_tray);
        var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteString("host", "scaleinfo");
            writer.WriteNumber("dpi", geometry.Dpi);
            // The rectangles below are written as left,top,right,bottom. The scale is rounded to
            // whole percent; for example, 1.25 gives 125.
            writer.WriteNumber("scale_percent", (int)Math.Round(geometry.Scale * 100));
            writer.WriteString("monitor", $"{geometry.Input.Monitor.Left},{geometry.Input.Monitor.Top},{geometry.Input.Monitor.Right},{geometry.Input.Monitor.Bottom}");
            writer.WriteString("work_area", $"{geometry.Input.WorkArea.Left},{geometry.Input.WorkArea.Top},{geometry.Input.WorkArea.Right},{geometry.Input.WorkArea.Bottom}");
            writer.WriteString("taskbar_edge", geometry.Input.Edge.ToString());
            writer.WriteString("taskbar_rect", $"{geometry.Input.Taskbar.Left},{geometry.Input.Taskbar.Top},{geometry.Input.Taskbar.Right},{geometry.Input.Taskbar.Bottom}");
            writer.WriteBoolean("taskbar_autohide", geometry.Input.AutoHide);
            writer.WriteNumber("monitors", Screen.AllScreens.Length);
            writer.WriteBoolean("high_contrast", SystemInformation.HighContrast);
            writer.WriteBoolean("animations_on", SystemInformation.UIEffectsEnabled);
            // Missing theme values read as 0, and a missing text scale reads as 100.
            writer.WriteNumber("system_uses_light_theme", ReadDword(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize", "SystemUsesLightTheme", 0));
            writer.WriteNumber("apps_use_light_theme", ReadDword(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize", "AppsUseLightTheme", 0));
            writer.WriteNumber("color_prevalence", ReadDword(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize", "ColorPrevalence", 0));
            writer.WriteNumber("text_scale_percent", ReadDword(@"Software\Microsoft\Accessibility", "TextScaleFactor", 100));
            writer.WriteString("os", Environment.OSVersion.Version.ToString());
            writer.WriteEndObject();
        }

        WriteLine(Encoding.UTF8.GetString(stream.ToArray()));
    }

    private static int ReadDword(string subKey, string name, int fallback)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(subKey);
            // A missing key or value, or a value that is not a DWORD, gives the fallback, and so
            // does any exception.
            return key?.GetValue(name) is int v ? v : fallback;
        }
        catch (Exception)
        {
            return fallback;
        }
    }

    /// <summary>
    /// Every tray icon by scheme, size and state, drawn by this process.
    /// </summary>
    private void WriteIcons(string? directory)
    {
        if (string.IsNullOrEmpty(directory))
        {
            return;
        }

        _ = Directory.CreateDirectory(directory);
        // Two brightness schemes, four sizes and six states make 48 PNGs, named like
        // icon-light-24-paused.png.
        foreach (var light in new[] { false, true })
        {
            foreach (var size in new[] { 16, 20, 24, 32 })
            {
                foreach (var state in new[] { "none", "attention", "offline", "paused", "working", "update" })
                {
                    using var bitmap = TrayIcons.Render(size, light, state);
                    bitmap.Save(Path.Combine(directory, $"icon-{(light ? "light" : "dark")}-{size}-{state}.png"), System.Drawing.Imaging.ImageFormat.Png);
                }
            }
        }
    }

    private async Task ShotAsync(string? directory)
    {
        if (string.IsNullOrEmpty(directory))
        {
            return;
        }

        _ = Directory.CreateDirectory(directory);
        await Task.Delay(300);

        if (_services is not null && _tray is not null)
        {
            // Where the notification icon is and what it shows.
            var trayRect = _tray.GetRect(out var rectHr);
            var trayLine = new MemoryStream();
            using (var w = new Utf8JsonWriter(trayLine))
            {
                w.WriteStartObject();
                w.WriteString("host", "shot");
                w.WriteString("icon_rect", trayRect is { } r ? $"{r.Left},{r.Top},{r.Right},{r.Bottom}" : "none");
                w.WriteString("get_rect_hresult", "0x" + rectHr.ToString("X8"));
                w.WriteBoolean("version_4", _tray.VersionAccepted);
                w.WriteString("tooltip", _shownTip ?? "");
                w.WriteString("overlay", _overlay ?? "");
                w.WriteNumber("icon_px", _iconSize);
                w.WriteBoolean("light_taskbar", _light);
                w.WriteString("state", (_last ?? _engine!.Snapshot()).State);
                w.WriteEndObject();
            }

            WriteLine(Encoding.UTF8.GetString(trayLine.ToArray()));
        }

        // Each visible window is raised for its shot and put back afterwards.
        if (_services is not null && _services.Bridge is not null)
        {
            foreach (var window in ControlWindows())
            {
                if (!window.Visible)
                {
                    continue;
                }

                // Each visible window is made topmost for 250 ms, because Capture copies whatever
                // is on screen in that rectangle. Its earlier TopMost value is restored
                // afterwards.
                var wasTop = window.TopMost;
                window.TopMost = true;
                await Task.Delay(250);

                // The return value is not checked; an empty rectangle makes Capture write nothing.
                window.TryGetFrame(out var rect);
                Capture(rect, Path.Combine(directory, window.Kind + ".png"));
                WriteHost("shot-window", $"{window.Kind} {rect.Left},{rect.Top},{rect.Right},{rect.Bottom} title={window.Text} scale={window.DpiScale.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}");
                window.TopMost = wasTop;
            }

            var taskbar = ShellGeometry.Describe(_tray!).Input.Taskbar;
            // An empty taskbar rectangle produces no taskbar.png.
            if (!taskbar.IsEmpty)
            {
                Capture(Rectangle.FromLTRB(taskbar.Left, taskbar.Top, taskbar.Right, taskbar.Bottom), Path.Combine(directory, "taskbar.png"));
            }

            return;
        }

        // Without the bridge, the process's own windows are raised before the screen
        // is taken.
        var raised = Shell32.RaiseOwnWindows();
        await Task.Delay(500);

        Capture(Screen.PrimaryScreen!.Bounds, Path.Combine(directory, "er1-screen.png"));
        WriteHost("er1-raised", raised.ToString());
    }

    private static void Capture(Rectangle area, string path)
    {
        // A zero or negative width or height writes no file.
        if (area.Width <= 0 || area.Height <= 0)
        {
            return;
        }

        using var bitmap = new Bitmap(area.Width, area.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bitmap);
        // Copies screen pixels, so any window covering the area appears in the image.
        g.CopyFromScreen(area.Left, area.Top, 0, 0, area.Size, CopyPixelOperation.SourceCopy);
        bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
    }

    private sealed class TestOptions
    {
        public string? ControlFile;
        public string? StateOut;
        public bool NoWebView;
        public bool FollowHandoff;

        /// <summary>
        /// Outside a test identity every option stays null or false, whatever switches are passed.
        /// </summary>
        public static TestOptions Parse(string[] args, AppIdentity identity)
        {
            var test = new TestOptions();
            if (!identity.IsTest)
            {
                return test;
            }

            test.ControlFile = Switches.Value(args, "--control-file");
            test.StateOut = Switches.Value(args, "--state-out");
            test.NoWebView = Switches.Has(args, "--test-no-webview");
            test.FollowHandoff = Switches.Has(args, "--test-follow-handoff");
            return test;
        }
    }

    /// <summary>
    /// Not a browser. It requests the handoff address the way a browser would, so a
    /// test run can follow the handoff to its end.
    /// </summary>
    private sealed class StandInBrowser : IBrowserLauncher
    {
        public bool Open(string address)
        {
            // The request runs in the background with its own 20-second client, and the response
            // is discarded. Open returns true at once, before the request finishes.
            _ = Task.Run(async () =>
            {
                try
                {
                    using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
                    using var response = await client.GetAsync(address);
                }
                catch (Exception)
                {
                    // A failure here is left to the run's own limit.
                }
            });
            return true;
        }
    }

    private sealed class NoBrowser : IBrowserLauncher
    {
        /// <summary>
        /// Always reports that no browser was opened.
        /// </summary>
        public bool Open(string address) => false;
    }
}
