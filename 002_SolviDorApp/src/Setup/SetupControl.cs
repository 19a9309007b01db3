/*
 * Lets a test copy of the app drive setup from outside. A WinForms timer rereads a control file
 * every 200 ms, runs each line not yet run, and appends one JSON object per result to the .out
 * file beside it. Clicks are handed to the Bridge as JSON. Shots raise the setup window, copy it
 * from the screen or through PrintWindow, and judge the picture by how much of it shows the dark
 * pane colour. Nothing runs until Start is called on the instance Create returns; once
 * SetDialogCloser has been called, quit closes that dialog rather than the window.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using SolviDor.App.Host;
using SolviDor.App.Native;

namespace SolviDor.App.Setup
{
    // The automation channel for setup, available to test copies only: a control file whose
    // lines are executed in order, with results appended as JSON lines to "<file>.out".
    // Commands:
    //   click <type> [choice]   run a bridge entry (choice: same|other|older, for setup_install)
    //   state                   current state name and whether the page is ready
    //   shot <folder>           save a screenshot of the setup window into the folder
    //   quit                    close the dialog or the setup window
    internal sealed class SetupControl
    {
        // The share of sampled pixels that must show the window's dark pane before a
        // screenshot is accepted.
        private const int MinimumPanePercent = 40;

        private readonly string _file;
        private readonly string _outFile;
        /// <summary>
        /// Called each time a command needs the window, so every command acts on the current one,
        /// which may change between lines or be null.
        /// </summary>
        private readonly Func<SetupWindow> _window;
        private readonly Bridge _bridge;

        /// <summary>
        /// Set by SetDialogCloser; once set, quit closes the dialog instead of the window.
        /// </summary>
        private Action _closeDialog;

        private System.Windows.Forms.Timer _timer;
        /// <summary>
        /// How many control-file lines have been consumed, empty ones included; it only grows, so
        /// each tick runs just the lines appended since the last.
        /// </summary>
        private int _applied;
        /// <summary>
        /// Guards against overlapping ticks: the async handler yields at each await while the timer
        /// keeps firing, and without this flag the same lines could start twice.
        /// </summary>
        private bool _busy;

        private SetupControl(string file, Func<SetupWindow> window, Bridge bridge)
        {
            _file = file;
            _outFile = file + ".out";
            _window = window;
            _bridge = bridge;
        }

        /// <summary>
        /// Returns null unless the identity is a test copy and --setup-control-file names a file,
        /// so callers must allow for having no controller.
        /// </summary>
        public static SetupControl Create(AppIdentity identity, string[] args, Func<SetupWindow> window, Bridge bridge)
        {
            if (!identity.IsTest)
            {
                return null;
            }
            string file = Switches.Value(args, "--setup-control-file");
            if (file == null)
            {
                return null;
            }
            return new SetupControl(file, window, bridge);
        }

        // Called once the dialog is up, so that "quit" can close it.
        public void SetDialogCloser(Action close)
        {
            _closeDialog = close;
            // Logs dialog shown, so the .out file records when quit starts targeting the dialog.
            Write("dialog", "shown");
        }

        public void Start()
        {
            // A WinForms timer ticks on the UI thread, so commands touch the window from the
            // thread that owns it.
            _timer = new System.Windows.Forms.Timer();
            _timer.Interval = 200;
            _timer.Tick += async (sender, e) =>
            {
                if (_busy) return;
                _busy = true;
                try
                {
                    string[] lines;
                    try
                    {
                        // The whole file is reread each tick and a missing file reads as no lines;
                        // if the file gets shorter, nothing runs until it grows past _applied
                        // again.
                        lines = File.Exists(_file) ? File.ReadAllLines(_file) : new string[0];
                    }
                    catch (IOException)
                    {
                        // A read failing with IOException is skipped with _applied unchanged, so
                        // the same lines are tried on the next tick.
                        return;
                    }
                    while (_applied < lines.Length)
                    {
                        string line = lines[_applied].Trim();
                        // Advanced before executing, so a line that throws is logged once and
                        // never retried.
                        _applied++;
                        if (line.Length == 0)
                        {
                            continue;
                        }
                        try
                        {
                            await ExecuteAsync(line);
                        }
                        catch (Exception ex)
                        {
                            // Only the exception's type name is logged, and the loop moves on to
                            // the next line.
                            Write("error", ex.GetType().Name);
                        }
                    }
                }
                finally
                {
                    _busy = false;
                }
            };
            _timer.Start();
            Write("control", "started");
        }

        private async System.Threading.Tasks.Task ExecuteAsync(string line)
        {
            // Split at the first space only: "click setup_install same" gives command click and
            // rest "setup_install same"; the line is trimmed and non-empty, so parts[0] exists.
            string[] parts = line.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            string command = parts[0];
            string rest = parts.Length > 1 ? parts[1].Trim() : "";

            if (command == "state")
            {
                SetupWindow window = Current();
                // A missing window logs just none; otherwise a null state name logs as
                // starting-up, followed by ready or not-ready, e.g. "starting-up not-ready".
                Write("state", window == null ? "none" : (window.StateName ?? "starting-up")
                    + (window.PageReady ? " ready" : " not-ready"));
            }
            else if (command == "shot")
            {
                await ShotAsync(rest);
            }
            else if (command == "click")
            {
                Click(rest);
            }
            else if (command == "quit")
            {
                Quit();
            }
            else
            {
                Write("unknown", "line ignored");
            }
        }

        private SetupWindow Current()
        {
            SetupWindow window = _window == null ? null : _window();
            // A disposed window counts as none, so later commands never touch a closed form.
            return window == null || window.IsDisposed ? null : window;
        }

        // Runs the same bridge entry the page's buttons produce, on the current SetupWindow.
        // An unknown type never starts work.
        private void Click(string rest)
        {
            string[] parts = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            SetupWindow window = Current();
            if (parts.Length == 0 || _bridge == null || !_bridge.IsKnownName(parts[0]))
            {
                Write("click", "ignored");
                return;
            }
            if (window == null)
            {
                Write("click", parts[0] + " no-window");
                return;
            }
            // Only same, other or older are kept, and the choice is sent only for setup_install;
            // an install click without a valid choice reaches the bridge with no choice.
            string choice = parts.Length > 1 && Array.IndexOf(Choices, parts[1]) >= 0
                ? parts[1] : null;
            using (MemoryStream stream = new MemoryStream())
            {
                using (Utf8JsonWriter json = new Utf8JsonWriter(stream))
                {
                    json.WriteStartObject();
                    json.WriteString("type", parts[0]);
                    if (parts[0] == "setup_install" && choice != null)
                    {
                        json.WriteString("choice", choice);
                    }
                    json.WriteEndObject();
                }
                // The JSON, such as {"type":"setup_install","choice":"same"}, goes to the bridge
                // with the window's Kind, and the outcome's text is logged after the entry name.
                BridgeOutcome outcome = _bridge.Receive(window.Kind, window,
                    "https://app.solvidor.invalid/control", Encoding.UTF8.GetString(stream.ToArray()));
                Write("click", parts[0] + " " + outcome);
            }
        }

        private void Quit()
        {
            // A registered dialog closer takes priority over the window.
            if (_closeDialog != null)
            {
                Write("quit", "dialog");
                _closeDialog();
                return;
            }
            SetupWindow window = Current();
            if (window == null)
            {
                Write("quit", "no-window");
                return;
            }
            // Logs refused-running when IsRunning is true and closing otherwise; Close is called
            // in both cases.
            bool settled = window.IsRunning;
            Write("quit", settled ? "refused-running" : "closing");
            window.Close();
        }

        private async System.Threading.Tasks.Task ShotAsync(string directory)
        {
            if (string.IsNullOrEmpty(directory))
            {
                Write("shot", "no-folder");
                return;
            }
            Directory.CreateDirectory(directory);
            // A 300 ms pause before the window is looked up.
            await System.Threading.Tasks.Task.Delay(300);
            SetupWindow window = Current();
            if (window != null && window.Visible)
            {
                // The page's text is read too; an unanswered reading gets ten seconds.
                System.Threading.Tasks.Task<string> reading = window.ReadPageAsync();
                System.Threading.Tasks.Task finished = await System.Threading.Tasks.Task.WhenAny(
                    reading, System.Threading.Tasks.Task.Delay(10000));
                // If the reading answered first, its text is logged, with null shown as
                // unreadable; if the delay won, the reading is left running and the log says
                // no-answer-in-10-seconds.
                string page = finished == reading ? reading.Result ?? "unreadable" : "no-answer-in-10-seconds";
                Rectangle frame = Rectangle.Empty;
                int pane = 0;
                string how = "screen";
                string path = Path.Combine(directory, "setup.png");
                // At most three tries, stopping early once a picture shows at least
                // MinimumPanePercent of pane; each screen copy rewrites setup.png.
                for (int attempt = 0; attempt < 3 && pane < MinimumPanePercent; attempt++)
                {
                    // The window is made topmost and raised, along with the app's other windows,
                    // then given 500 ms before its frame is read.
                    window.TopMost = true;
                    window.BringToFront();
                    Shell32.RaiseOwnWindows();
                    await System.Threading.Tasks.Task.Delay(500);
                    window.TryGetFrame(out frame);
                    pane = Capture(frame, path);
                    if (pane < MinimumPanePercent)
                    {
                        // The screen copy did not show the window; ask the window to paint
                        // itself instead and keep that picture if it shows more of the pane.
                        int printed = CapturePrinted(window, frame, out byte[] shown);
                        // Kept only if it scores higher than the screen copy; it then replaces
                        // setup.png and how becomes printwindow.
                        if (printed > pane && shown != null)
                        {
                            File.WriteAllBytes(path, shown);
                            pane = printed;
                            how = "printwindow";
                        }
                    }
                }
                // Logs state, frame edges as left,top,right,bottom, title, DPI scale to two
                // decimals, pane percentage and method, e.g. "... 100,50,900,650 title=...
                // scale=1.25 pane=62 how=screen".
                Write("shot-window", window.StateName
                    + " " + frame.Left + "," + frame.Top + "," + frame.Right + "," + frame.Bottom
                    + " title=" + window.Text
                    + " scale=" + window.DpiScale.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
                    + " pane=" + pane
                    + " how=" + how);
                Write("page", page);
            }
            else
            {
                // No setup window on screen: raise the app's own windows and capture the
                // primary screen.
                int raised = Shell32.RaiseOwnWindows();
                await System.Threading.Tasks.Task.Delay(500);
                // The pane score is not used here; only the saved file and the count of raised
                // windows are reported.
                Capture(System.Windows.Forms.Screen.PrimaryScreen.Bounds,
                    Path.Combine(directory, "dialog-screen.png"));
                Write("shot-dialog", "raised " + raised);
            }
        }

        // Copies the area from the screen, saves it as PNG and returns the pane percentage.
        private static int Capture(Rectangle area, string path)
        {
            // An empty or inverted area saves nothing and scores 0.
            if (area.Width <= 0 || area.Height <= 0)
            {
                return 0;
            }
            using (Bitmap bmp = new Bitmap(area.Width, area.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    // Copies screen pixels at the area's position, so whatever is on top there is
                    // what gets saved, and the score comes from the same bitmap.
                    g.CopyFromScreen(area.Left, area.Top, 0, 0, area.Size, CopyPixelOperation.SourceCopy);
                    bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
                    return PanePercent(bmp);
                }
            }
        }

        // PW_RENDERFULLCONTENT.
        private const uint PrintFullContent = 2u;

        [DllImport("user32.dll", EntryPoint = "PrintWindow")]
        private static extern bool PrintWindow(IntPtr hWnd, IntPtr hdc, uint flags);

        [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
        private static extern bool GetWindowRect(IntPtr hWnd, out NativeRect rect);

        // The window's own picture through PrintWindow, cropped to the frame, as PNG bytes.
        private static int CapturePrinted(SetupWindow window, Rectangle frame, out byte[] png)
        {
            png = null;
            // GetWindowRect gives the whole window in screen coordinates; a failed call or an
            // empty rectangle scores 0 with no picture.
            if (!GetWindowRect(window.Handle, out NativeRect area) || area.Width <= 0 || area.Height <= 0)
            {
                return 0;
            }
            using (Bitmap bmp = new Bitmap(area.Width, area.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    IntPtr hdc = g.GetHdc();
                    try
                    {
                        // Renders the window into the bitmap's device context, which is released
                        // in finally before the bitmap is used again.
                        PrintWindow(window.Handle, hdc, PrintFullContent);
                    }
                    finally
                    {
                        g.ReleaseHdc(hdc);
                    }
                }
                // The frame is moved into bitmap coordinates and clipped to the bitmap; a window
                // at (100,50) with a frame at (108,50) sized 800x600 gives the crop (8,0,800,600).
                Rectangle cropped = Rectangle.Intersect(
                    new Rectangle(frame.Left - area.Left, frame.Top - area.Top,
                        frame.Width, frame.Height),
                    new Rectangle(0, 0, bmp.Width, bmp.Height));
                if (cropped.Width <= 0 || cropped.Height <= 0)
                {
                    return 0;
                }
                using (Bitmap crop = bmp.Clone(cropped, bmp.PixelFormat))
                {
                    using (MemoryStream shot = new MemoryStream())
                    {
                        crop.Save(shot, System.Drawing.Imaging.ImageFormat.Png);
                        png = shot.ToArray();
                        return PanePercent(crop);
                    }
                }
            }
        }

        // The share of pixels, sampled every 8 pixels, that match the pane colour #151515.
        private static int PanePercent(Bitmap bmp)
        {
            int dark = 0;
            int total = 0;
            // Every eighth pixel on both axes is sampled, so an 800x600 picture gives 100 x 75 =
            // 7,500 samples.
            for (int y = 0; y < bmp.Height; y += 8)
            {
                for (int x = 0; x < bmp.Width; x += 8)
                {
                    Color c = bmp.GetPixel(x, y);
                    total++;
                    // Each channel may be off by up to 2, so values 0x13 to 0x17 match.
                    if (Math.Abs(c.R - 0x15) <= 2 && Math.Abs(c.G - 0x15) <= 2 && Math.Abs(c.B - 0x15) <= 2)
                    {
                        dark++;
                    }
                }
            }
            // Integer division rounds down: 2,999 dark of 7,500 samples gives 39, one below
            // MinimumPanePercent, while 3,000 gives 40.
            int pane = total == 0 ? 0 : dark * 100 / total;
            return pane;
        }

        /// <summary>
        /// Each entry is one JSON object on its own line, {"setup":step,"detail":detail}, appended
        /// as UTF-8 without a byte-order mark.
        /// </summary>
        private void Write(string step, string detail)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                using (Utf8JsonWriter w = new Utf8JsonWriter(stream))
                {
                    w.WriteStartObject();
                    w.WriteString("setup", step);
                    w.WriteString("detail", detail);
                    w.WriteEndObject();
                }
                try
                {
                    // When appending fails with IOException the entry is lost and the command
                    // carries on.
                    File.AppendAllText(_outFile, Encoding.UTF8.GetString(stream.ToArray()) + "\n", new UTF8Encoding(false));
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>
        /// The choice words Click accepts; they are the same texts SetupHandlers.TryChoice turns
        /// into InstallChoice values.
        /// </summary>
        private static readonly string[] Choices = new[] { "same", "other", "older" };
    }
}
