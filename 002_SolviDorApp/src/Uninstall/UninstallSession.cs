/*
 * Runs the interactive uninstall window. It inspects the installation through the plan, extracts
 * the page and shows it in a WebView2 window, runs the removal when the page asks for it, and
 * posts each new state to the page as JSON. StartAsync must run first, because it sets the bridge,
 * the window and the UI control that the other methods rely on. The background removal and the
 * window thread meet through _busy and the Ui helper, which brings the outcome back through
 * BeginInvoke on that control. In a test build, a timer replays commands from a control file, and
 * every posted state and command outcome is appended as a JSON line to a state file.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using SolviDor.App.Host;
using SolviDor.App.Native;
using SolviDor.Core.State;
using SolviDor.Core.Uninstall;

namespace SolviDor.App.Uninstall;

// Drives the uninstall window. It asks the plan what is installed, shows the page, runs the removal when
// asked and reports the outcome. A test build also reads commands from a control file and writes each
// state it reaches to a file.
internal sealed class UninstallSession
{
    private readonly AppIdentity _identity;
    private readonly UninstallLog _log;
    private readonly UninstallPlan _plan;
    private readonly UninstallRequest _request;
    /// <summary>
    /// Read once at construction. Its sentence key and pass flag go out with every state the page
    /// receives.
    /// </summary>
    private readonly UninstallGate _gate;

    // Only a test build reaches a file or writes an answer anywhere.
    private readonly string? _controlFile;
    private readonly string? _stateOut;

    /// <summary>
    /// Set in StartAsync before the window is created and before the control file is read.
    /// </summary>
    private Bridge _bridge = null!;

    // A control on the window's thread, used to bring the outcome of the removal back to that thread.
    private Control? _ui;

    private UninstallWindow _window = null!;
    private System.Windows.Forms.Timer? _controlTimer;
    /// <summary>
    /// The number of control-file lines already taken, kept across ticks. The file is reread whole
    /// each time, so only lines past this index run.
    /// </summary>
    private int _controlApplied;
    /// <summary>
    /// Stops a tick from starting while the previous tick's awaited commands are still running.
    /// </summary>
    private bool _controlBusy;

    /// <summary>
    /// The count of changes pending from the app, as reported by Inspect. Null is sent to the page
    /// as an explicit null.
    /// </summary>
    private int? _pending;
    private string? _thing;
    /// <summary>
    /// While this is true, Keep, CloseWindow and StartRemoval return at once, and the window
    /// refuses a close by the user.
    /// </summary>
    private volatile bool _busy;
    private int _exit;
    /// <summary>
    /// The states set here are confirm, confirm_changes, removing, done and could_not_remove.
    /// </summary>
    private string _state = "confirm";
    /// <summary>
    /// Serializes appends to the state file.
    /// </summary>
    private readonly object _outLock = new();

    public UninstallSession(AppIdentity identity, UninstallLog log, UninstallPlan plan, UninstallRequest request, string[] args)
    {
        _identity = identity;
        _log = log;
        _plan = plan;
        _request = request;
        _gate = UninstallGate.Read();

        if (identity.IsTest)
        {
            _controlFile = Switches.Value(args, "--control-file");
            _stateOut = Switches.Value(args, "--state-out");
        }
    }

    // The exit code the window leaves with. 0 is a finished removal or a kept program, 1 is a removal
    // that could not finish or a window that could not open.
    public int ExitCode => _exit;

    public bool Busy => _busy;

    public async Task StartAsync(Control ui, string? tempFolder)
    {
        _ui = ui;

        try
        {
            var p = await Task.Run(() => _plan.Inspect(_request));

            _pending = p.PendingFromApp;
            // Example: 3 pending changes give confirm_changes; 0 or null gives confirm.
            _state = p.PendingFromApp is > 0 ? "confirm_changes" : "confirm";

            WriteHost(_state);

            // Without a temp folder, a fresh folder under the system temp path is used. The page
            // files go into its ui subfolder and WebView2's user data into webview2.
            var work = tempFolder ?? Path.Combine(Path.GetTempPath(), "zd-uninstall-" + Guid.NewGuid().ToString("N"));

            var folder = UninstallUi.Extract(Path.Combine(work, "ui"));
            var data = Path.Combine(work, "webview2");

            Directory.CreateDirectory(data);

            var services = new WindowServices { Identity = _identity, Log = _log, UiFolder = folder };

            _bridge = new Bridge(_log, new object[] { new UninstallHandlers(this) });

            services.Bridge = _bridge;
            services.Environment = await CoreWebView2Environment.CreateAsync(null, data);

            // The window is sized for the desktop's DPI and kept inside the primary screen's work area.
            var wa = Screen.PrimaryScreen!.WorkingArea;

            double scale;

            using (var g = Graphics.FromHwnd(IntPtr.Zero))
            {
                // Example: a desktop at 144 DPI gives a scale of 1.5.
                scale = g.DpiX / 96d;
            }

            _window = new UninstallWindow(services, new PixelRect(wa.Left, wa.Top, wa.Right, wa.Bottom), scale, () => _busy);
            // Closing the window ends the message loop that RunWindow started with
            // Application.Run.
            _window.FormClosed += (_, _) => Application.ExitThread();

            await _window.InitializeAsync();

            _window.Show();
            _window.Activate();

            // Started only after the window is shown, so control commands act on a live window.
            StartControlFile();
        }
        catch (Exception ex)
        {
            // Any failure leaves exit code 1 and ends the message loop, so the process does not
            // wait on a window that never appeared.
            _log.Error("uninstall: the window could not be opened (" + ex.GetType().Name + ")");
            _exit = 1;

            Application.ExitThread();
        }
    }

    internal void OnPageReady(WebWindow window)
    {
        window.MarkReady();

        PostState();
    }

    // The page's whole state, as it shows it.
    private string Json()
    {
        var buffer = new MemoryStream();

        var options = new JsonWriterOptions { Indented = false, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        using (var w = new Utf8JsonWriter(buffer, options))
        {
            w.WriteStartObject();
            w.WriteString("type", "uninstall");
            w.WriteStartObject("uninstall");

            w.WriteString("state", _state);

            if (_pending is { } p)
            {
                w.WriteNumber("pending_changes", p);
            }
            else
            {
                w.WriteNull("pending_changes");
            }

            // The failed thing is sent only in the could_not_remove state; every other state sends
            // null.
            if (_state == "could_not_remove" && !string.IsNullOrEmpty(_thing))
            {
                w.WriteString("thing", _thing);
            }
            else
            {
                w.WriteNull("thing");
            }

            if (_gate.SentenceKey is { } sentence)
            {
                w.WriteString("sentence_key", sentence);
            }
            else
            {
                w.WriteNull("sentence_key");
            }

            w.WriteStartObject("gates");
            w.WriteBoolean("uninstall", _gate.Passed);
            w.WriteEndObject();

            w.WriteEndObject();
            w.WriteEndObject();
        }

        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    private void PostState()
    {
        // Before StartAsync has made the window, or after it is disposed, nothing is posted and no
        // state line is written.
        if (_window is null || _window.IsDisposed)
        {
            return;
        }

        _window.Post("uninstall", Json());
        // The refit is not awaited, so the window may grow after this method returns.
        _ = _window.RefitAsync();

        WriteHost(_state);
    }

    private void Ui(Action action)
    {
        try
        {
            // Once the control's handle is gone, the action is dropped and Finished never runs.
            // The catch covers a handle destroyed between the check and the call.
            if (_ui is { IsHandleCreated: true, IsDisposed: false })
            {
                _ui.BeginInvoke(action);
            }
        }
        catch (InvalidOperationException)
        {
        }
    }

    internal void Keep()
    {
        if (_busy)
        {
            return;
        }

        // A kept program leaves with exit code 0.
        _exit = 0;
        _window?.Close();
    }

    internal void CloseWindow()
    {
        if (_busy)
        {
            return;
        }

        _window?.Close();
    }

    // Removal holds the window until it has finished. It never runs on the window's thread, so the
    // window keeps painting while it works.
    internal void StartRemoval()
    {
        if (_busy)
        {
            return;
        }

        // The flag and the removing state are posted before the thread starts, so the window
        // refuses a close from the first moment.
        _busy = true;
        _state = "removing";
        _thing = null;
        PostState();

        // The removal runs on a thread of its own, in a single-threaded apartment, and its outcome is
        // brought back on the window's thread.
        var thread = new Thread(() =>
        {
            UninstallResult? result = null;

            try
            {
                // A copy of the request with Confirmed set and Silent cleared, since the page's
                // request to remove is the confirmation.
                var request = new UninstallRequest
                {
                    InstallFolder = _request.InstallFolder,
                    DataFolder = _request.DataFolder,
                    SyncRootFolder = _request.SyncRootFolder,
                    SignInTarget = _request.SignInTarget,
                    DataSubfolders = _request.DataSubfolders,
                    TempFolder = _request.TempFolder,
                    RunningAppName = _request.RunningAppName,
                    Silent = false,
                    Confirmed = true,
                    QuitSeconds = _request.QuitSeconds,
                };

                result = _plan.Run(request);
            }
            catch (Exception ex)
            {
                _log.Error("uninstall: stopped by " + ex.GetType().Name);
            }

            // Runs even when the plan throws. With a null result, Finished reports
            // could_not_remove without a failed thing and sets exit code 1.
            Ui(() => Finished(result));
        })
        { IsBackground = true };

        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    private void Finished(UninstallResult? result)
    {
        // Runs on the window's thread, brought there by Ui.
        _busy = false;

        if (result is not null && result.Succeeded)
        {
            _state = "done";
            _exit = 0;
        }
        else
        {
            _state = "could_not_remove";
            _thing = result?.FailedThing;
            _exit = 1;
        }

        PostState();
    }

    internal void OpenLogs()
    {
        // Prefers the identity's log folder and falls back to the log's own folder. If neither
        // exists, nothing opens.
        var dir = Directory.Exists(_identity.LogFolder) ? _identity.LogFolder : _log.Folder;

        if (dir is null || !Directory.Exists(dir))
        {
            return;
        }

        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo("explorer.exe") { UseShellExecute = false };
            psi.ArgumentList.Add(dir);

            using var unused = System.Diagnostics.Process.Start(psi);
        }
        catch (Exception ex)
        {
            _log.Warn("uninstall: File Explorer could not be started (" + ex.GetType().Name + ")");
        }
    }

    /// <summary>
    /// Appends one JSON line per call, for example
    /// {"host":"uninstall","detail":"confirm","pending":2}. Pending is left out when null, and
    /// thing appears only in could_not_remove. An IOException silently drops the line.
    /// </summary>
    private void WriteHost(string detail)
    {
        if (_stateOut is null)
        {
            return;
        }

        var buffer = new MemoryStream();

        using (var w = new Utf8JsonWriter(buffer))
        {
            w.WriteStartObject();
            w.WriteString("host", "uninstall");
            w.WriteString("detail", detail);

            if (_pending is not null)
            {
                w.WriteNumber("pending", _pending.Value);
            }

            if (_state == "could_not_remove" && !string.IsNullOrEmpty(_thing))
            {
                w.WriteString("thing", _thing);
            }

            w.WriteEndObject();
        }

        var line = Encoding.UTF8.GetString(buffer.ToArray());

        lock (_outLock)
        {
            try
            {
                File.AppendAllText(_stateOut, line + "\n", new UTF8Encoding(false));
            }
            catch (IOException)
            {
            }
        }
    }

    private void StartControlFile()
    {
        if (_controlFile is null)
        {
            return;
        }

        // Polls every 200 ms on the window's thread.
        _controlTimer = new System.Windows.Forms.Timer { Interval = 200 };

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
                    // If the file cannot be read on this tick, the finally block still clears
                    // _controlBusy, so the next tick tries again.
                    lines = File.Exists(_controlFile) ? File.ReadAllLines(_controlFile) : Array.Empty<string>();
                }
                catch (IOException)
                {
                    return;
                }

                while (_controlApplied < lines.Length)
                {
                    // A line is consumed before it runs, so one that dies cannot stop the ones after.
                    var raw = lines[_controlApplied++].Trim();

                    if (raw.Length == 0)
                    {
                        continue;
                    }

                    try
                    {
                        await ExecuteControlAsync(raw);
                    }
                    catch (Exception ex)
                    {
                        WriteHost("control-error " + ex.GetType().Name);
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
        // Splits into a verb and the rest. For example, "shot C:\out" gives the verb shot and the
        // name C:\out. The line has already been trimmed and is not empty, so parts[0] always
        // exists.
        var parts = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        var verb = parts[0];
        var name = parts.Length > 1 ? parts[1].Trim() : "";

        switch (verb)
        {
            case "shot":
                await ShotAsync(name);
                WriteHost("control shot");
                break;

            case "click":
                // Only names the bridge knows are sent, as a message of that type through the same
                // Receive path the page uses. The 300 ms pause gives the outcome time to appear
                // before the next line runs.
                if (!_bridge.IsKnownName(name))
                {
                    WriteHost("click ignored");
                    break;
                }

                var outcome = _bridge.Receive("uninstall", _window, "https://app.solvidor.invalid/control", "{\"type\":\"" + name + "\"}");
                WriteHost("click " + name + " " + outcome);
                await Task.Delay(300);
                break;

            case "screen":
                if (!string.IsNullOrEmpty(name))
                {
                    Directory.CreateDirectory(name);

                    var full = Screen.PrimaryScreen!.Bounds;

                    using var bmp = new Bitmap(full.Width, full.Height, PixelFormat.Format32bppArgb);
                    using var g = Graphics.FromImage(bmp);
                    g.CopyFromScreen(full.Left, full.Top, 0, 0, full.Size, CopyPixelOperation.SourceCopy);
                    // Captures the whole primary screen into a file named after the current state.
                    bmp.Save(Path.Combine(name, "screen-" + _state + ".png"), ImageFormat.Png);
                }

                WriteHost("control screen");
                break;

            case "quit":
                // Clearing _busy first means the window's closing check does not hold the window
                // open, even during a removal.
                _busy = false;
                _window?.Close();
                break;

            default:
                WriteHost("control unknown line ignored");
                break;
        }
    }

    private async Task ShotAsync(string directory)
    {
        if (string.IsNullOrEmpty(directory) || _window is null || _window.IsDisposed)
        {
            return;
        }

        Directory.CreateDirectory(directory);

        // The delays let the page settle and the window come to the front before the capture.
        // TopMost is restored at the end.
        await Task.Delay(500);

        // One picture of this window, brought in front of every other window, reported with its size
        // and title.
        var wasTop = _window.TopMost;

        Shell32.ForceForeground(_window.Handle);

        _window.TopMost = true;

        Shell32.RaiseOwnWindows();

        await Task.Delay(400);

        _window.TryGetFrame(out var f);

        // A zero-sized frame writes no picture, but the line with its size and title is still
        // written.
        if (f.Width > 0 && f.Height > 0)
        {
            using var bmp = new Bitmap(f.Width, f.Height, PixelFormat.Format32bppArgb);
            using var g = Graphics.FromImage(bmp);
            g.CopyFromScreen(f.Left, f.Top, 0, 0, f.Size, CopyPixelOperation.SourceCopy);
            bmp.Save(Path.Combine(directory, "uninstall-" + _state + ".png"), ImageFormat.Png);
        }

        WriteHost("shot-window " + _state + " " + f.Width + "x" + f.Height + " title=" + _window.Text);

        _window.TopMost = wasTop;
    }
}
