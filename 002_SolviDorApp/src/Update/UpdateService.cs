/*
 * Runs the in-app updater as a host service. Start builds an UpdateCoordinator from a feed client,
 * downloader, verifier and runner sharing one HttpClient, registers bridge handlers and AppHost
 * hooks, reports any outcome left by an earlier update, and starts the coordinator's schedule on a
 * background task. Each Changed event goes to the engine and, on the UI thread, to the update
 * window if one is open. The Request methods carry user actions. Stop clears the hooks, cancels
 * the shared token and any download, and disposes the HttpClient.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using SolviDor.App.Host;
using SolviDor.Core.Engine;
using SolviDor.Core.Setup;
using SolviDor.Core.Update;

namespace SolviDor.App.Update
{
    [HostService]
    internal sealed class UpdateService : IHostService
    {
        private HostServiceContext _context;
        private UpdateCoordinator _coordinator;
        private ReleaseFeedClient _feed;
        private UpdateWindow _window;
        private HttpClient _http;
        /// <summary>
        /// Set by a user-requested check on a pool thread and read in OnChanged on whatever thread
        /// raises Changed.
        /// </summary>
        private volatile bool _manual;
        /// <summary>
        /// Read once in Start and sent in every envelope as gates.rollback.
        /// </summary>
        private bool _rollbackGate;
        private readonly System.Threading.CancellationTokenSource _stop = new System.Threading.CancellationTokenSource();

        public void Start(HostServiceContext context)
        {
            _context = context;
            AppIdentity identity = context.Identity;

            _rollbackGate = GateFiles.Read().Rollback;

            _http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            _feed = new ReleaseFeedClient(_http, identity.ApiBase, identity.IsTest);
            SystemClock clock = new SystemClock();
            DiskUpdateFiles files = new DiskUpdateFiles();

            // The literal "3.8.0" given here is also matched against the update marker in
            // ShowEarlierOutcome and ShowOutcome, so all uses must change together. The last
            // argument reads PendingChanges from the engine on each call.
            _coordinator = new UpdateCoordinator(_feed, new ResumableDownloader(_http, clock, files), new UpdateVerifier(), new UpdateRunner(identity, context.Log), files, clock, context.Log, "3.8.0", UpdateMarker.UpdatesFolder(identity), () => context.Engine.Snapshot().PendingChanges);

            if (identity.IsTest)
            {
                string[] argv = Environment.GetCommandLineArgs();
                // Test builds read timings in seconds from the command line; the defaults 5 and
                // 14400 become 5000 and 14,400,000 milliseconds.
                _coordinator.FirstCheckMilliseconds = Switches.IntValue(argv, "--test-update-first-check-seconds", 5) * 1000;
                _coordinator.IntervalMilliseconds = Switches.IntValue(argv, "--test-update-interval-seconds", 14400) * 1000;

                // The lambda reads _window when called, so it follows whichever update window is
                // open, or null.
                AppHost.ControlOnlyWindows.Add(() => _window);
            }

            _coordinator.Changed += OnChanged;
            context.Bridge.AddHandlers(new UpdateHandlers(this));

            AppHost.CheckUpdatesHook = () => RequestCheck();
            AppHost.WhatsNewHook = () => RequestWhatsNew();

            ShowEarlierOutcome(identity);
            // Not awaited; the schedule ends when Stop cancels _stop.
            Task.Run(() => _coordinator.RunScheduleAsync(_stop.Token));
        }

        public void Stop()
        {
            AppHost.CheckUpdatesHook = null;
            AppHost.WhatsNewHook = null;
            _stop.Cancel();
            _coordinator.CancelDownload();
            if (_http != null) _http.Dispose();
        }

        // --- actions ---

        internal void RequestCheck()
        {
            Task.Run(async () =>
            {
                // _manual stays true for the whole check, so OnChanged passes checking, none and
                // check_failed on to the engine; finally resets it even when the check throws.
                _manual = true;
                try
                {
                    await _coordinator.CheckAsync(_stop.Token, true).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }
                finally
                {
                    _manual = false;
                }
            });
        }

        internal void RequestInstall(bool fromUpdateWindow)
        {
            UpdateSnapshot snapshot = _coordinator.Snapshot;
            ShowWindow();
            // The window always opens. A request from elsewhere stops there when an available
            // update meets pending changes, leaving the install to the update window.
            if (!fromUpdateWindow && snapshot.State == "available" && snapshot.PendingChanges > 0)
                return;
            Task.Run(() => _coordinator.InstallNowAsync(_stop.Token));
        }

        internal void RequestLater(WebWindow from)
        {
            // Only the update window closes itself here; Later runs whichever window asked.
            if (from is UpdateWindow) from.Close();
            _coordinator.Later();
        }

        internal void RequestPauseDownload()
        {
            _coordinator.PauseDownload();
        }

        internal void RequestCancelDownload()
        {
            _coordinator.CancelDownload();
        }

        internal void RequestWhatsNew()
        {
            ShowWindow();
            string state = _coordinator.Snapshot.State;
            // When nothing is known yet or the last check failed, a check starts so the window has
            // something to show.
            if (state == "none" || state == "check_failed") RequestCheck();
        }

        internal void RequestTryAgain()
        {
            Task.Run(async () =>
            {
                try
                {
                    // The state read before acting picks the path. For example, failed_install
                    // goes to InstallNowAsync; if it is still failed_install afterwards, the feed
                    // is checked again and the install tried once more.
                    string state = _coordinator.Snapshot.State;
                    if (state == "none" || state == "check_failed")
                    {
                        _manual = true;
                        try { await _coordinator.CheckAsync(_stop.Token, true).ConfigureAwait(false); }
                        finally { _manual = false; }
                        return;
                    }
                    await _coordinator.InstallNowAsync(_stop.Token).ConfigureAwait(false);
                    if (_coordinator.Snapshot.State == state && (state == "failed_start" || state == "failed_install"))
                    {
                        await _coordinator.CheckAsync(_stop.Token, true).ConfigureAwait(false);
                        await _coordinator.InstallNowAsync(_stop.Token).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException)
                {
                }
            });
        }

        internal void LogPageReport(string detail)
        {
            if (!string.IsNullOrEmpty(detail)) _context.Log.Info("page: reported " + detail);
        }

        // --- plumbing ---

        private void OnChanged(UpdateSnapshot snapshot)
        {
            // Background checks stay out of the engine: a scheduled check ending in none sets the
            // engine's update to null, while the same state during a manual check is passed on.
            // The window gets every snapshot either way.
            bool passive = !_manual && (snapshot.State == "checking" || snapshot.State == "none" || snapshot.State == "check_failed");
            _context.Engine.SetUpdate(passive ? null : snapshot.ToStatus());
            _context.RunOnUi(() => PostToWindow(snapshot));
        }

        private void PostToWindow(UpdateSnapshot snapshot)
        {
            if (_window == null || _window.IsDisposed) return;
            _window.Post("update", Envelope(snapshot));
        }

        private string Envelope(UpdateSnapshot snapshot)
        {
            // Builds {"type":"update","update":<snapshot JSON>,"gates":{"rollback":<bool>}}. The
            // snapshot JSON is validated as it is written, and relaxed escaping leaves non-ASCII
            // and HTML characters as they are. The stream is read only after disposing the writer
            // has flushed it.
            MemoryStream stream = new MemoryStream();
            JsonWriterOptions options = new JsonWriterOptions { Indented = false, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
            using (Utf8JsonWriter writer = new Utf8JsonWriter(stream, options))
            {
                writer.WriteStartObject();
                writer.WriteString("type", "update");
                writer.WritePropertyName("update");
                writer.WriteRawValue(snapshot.ToJson(), skipInputValidation: false);
                writer.WriteStartObject("gates");
                writer.WriteBoolean("rollback", _rollbackGate);
                writer.WriteEndObject();
                writer.WriteEndObject();
            }
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        internal void ShowWindow()
        {
            _context.RunOnUi(() =>
            {
                // An open window is reused and restored from minimized, so this method never opens
                // a second one while one exists.
                if (_window != null && !_window.IsDisposed)
                {
                    if (_window.WindowState == System.Windows.Forms.FormWindowState.Minimized)
                        _window.WindowState = System.Windows.Forms.FormWindowState.Normal;
                    _window.Activate();
                    return;
                }
                var area = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
                using var g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero);
                // The scale is screen DPI over 96 but never below 1: 144 DPI gives 1.5, 72 DPI
                // gives 1.0.
                double scale = Math.Max(1.0, g.DpiX / 96.0);
                UpdateWindow window = new UpdateWindow(_context.Services, new SolviDor.Core.State.PixelRect(area.Left, area.Top, area.Right, area.Bottom), scale);
                _window = window;
                // The comparison keeps a late close of an older window from clearing a newer one.
                window.FormClosed += (s, e) => { if (_window == window) _window = null; };
                window.Post("update", Envelope(_coordinator.Snapshot));
                // Not awaited; OpenAsync logs its own failures.
                OpenAsync(window);
            });
        }

        private async Task OpenAsync(UpdateWindow window)
        {
            try
            {
                await window.InitializeAsync();
                window.Show();
                window.Activate();
            }
            catch (Exception error)
            {
                _context.Log.Warn("update: the window could not be opened (" + error.GetType().Name + ")");
            }
        }

        private void ShowEarlierOutcome(AppIdentity identity)
        {
            UpdateRecord record = UpdateMarker.Read(identity);
            if (record == null) return;
            if (record.Outcome == "installing" && (record.Version == "3.8.0" || record.Previous == "3.8.0"))
            {
                Task.Run(async () =>
                {
                    UpdateRecord settled = null;
                    // A marker still saying installing is polled every 500 ms, up to 120 times,
                    // about a minute, until it shows another outcome. The marker is cleared
                    // afterwards either way, and nothing is shown if it never settles.
                    for (int i = 0; i < 120 && !_stop.IsCancellationRequested; i++)
                    {
                        await Task.Delay(500).ConfigureAwait(false);
                        UpdateRecord now = UpdateMarker.Read(identity);
                        if (now != null && now.Outcome != "installing") { settled = now; break; }
                    }
                    UpdateMarker.Clear(identity);
                    if (settled != null) ShowOutcome(settled);
                });
                return;
            }
            // Clearing before showing means each recorded outcome is shown once.
            UpdateMarker.Clear(identity);
            ShowOutcome(record);
        }

        private void ShowOutcome(UpdateRecord record)
        {
            string state = null;
            // Only outcomes about this version count: updated must name it as the new version, and
            // the failures as the previous one.
            if (record.Outcome == "updated" && record.Version == "3.8.0")
                state = "updated";
            else if (record.Outcome == "failed_start" && record.Previous == "3.8.0")
                state = "failed_start";
            else if (record.Outcome == "failed_install" && record.Previous == "3.8.0")
                state = "failed_install";
            if (state == null) return;
            Task.Run(async () =>
            {
                IReadOnlyList<ReleaseNote> notes = null;
                if (state == "updated")
                {
                    try
                    {
                        using (System.Threading.CancellationTokenSource limit = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(6)))
                        {
                            // Notes come from asking the feed as the previous version, within six
                            // seconds. Notes that Compare ranks at or below the installed version
                            // are kept, so an install of 3.8.0 keeps 3.7.5 and 3.8.0 but drops
                            // 3.9.0. A timeout or HTTP error leaves notes null.
                            FeedResult result = await _feed.CheckAsync(record.Previous, limit.Token).ConfigureAwait(false);
                            if (result != null && result.Offer != null)
                                notes = result.Offer.Notes.Where(n => VersionCompare.Compare(n.Version, record.Version) <= 0).ToList();
                        }
                    }
                    catch (Exception error) when (error is OperationCanceledException || error is HttpRequestException)
                    {
                    }
                }
                _context.RunOnUi(() =>
                {
                    // The state is recorded in the coordinator before ShowWindow, so the snapshot
                    // posted to a new window is taken after it.
                    _coordinator.ShowRecorded(state, record.Previous, record.Version, notes);
                    ShowWindow();
                });
            });
        }
    }
}
