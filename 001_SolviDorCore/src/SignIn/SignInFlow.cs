/*
 * Runs one browser sign-in through to a stored credential: a PKCE pair and a loopback listener, a
 * start call to the server, the browser, the matching callback, an exchange of code and verifier
 * for a device token, then one authorized read before that token is stored. Each step publishes an
 * immutable SignInSnapshot through StateChanged and Current. Cancel and ReopenBrowser share the
 * fields behind _lock with the running StartAsync.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using SolviDor.Core.Engine;

namespace SolviDor.Core.SignIn;

/// <summary>
/// The one in-app browser sign-in flow, and how it reports itself.
/// </summary>
public sealed class SignInFlow
{
    /// <summary>The longest a flow waits for the browser callback.</summary>
    public const int MaxWaitMilliseconds = 10 * 60 * 1000;

    /// <summary>The longest any single call to the server is allowed to take.</summary>
    public const int CallTimeoutSeconds = 30;

    /// <summary>
    /// Sent with status 200 when the callback carries this flow's handoff and a non-empty code.
    /// </summary>
    public const string CompletePage =
        "SolviDor sign-in complete. You can close this tab and return to SolviDor.";

    /// <summary>
    /// Sent with 400 when the handoff matches but the code is empty; the flow then ends as
    /// NotFinished.
    /// </summary>
    public const string NotFinishedPage =
        "SolviDor sign-in didn't finish. You can close this tab and try again in SolviDor.";

    /// <summary>
    /// Sent with 400 to a /callback whose handoff is missing or different; the wait goes on.
    /// </summary>
    public const string NotForThisPage = "This request is not for this sign-in.";

    /// <summary>
    /// Trailing slashes are trimmed, so appended paths such as "/v1/auth/handoff/start" never
    /// double the slash.
    /// </summary>
    private readonly string _origin;
    private readonly ICredentialStore _store;
    private readonly IBrowserLauncher _browser;
    private readonly HttpClient _http;
    private readonly IClock _clock;
    private readonly IListenerFactory _listeners;
    private readonly ILog _log;
    /// <summary>
    /// Guards _current, _cts, _running and _address; it is never held across an await or while
    /// StateChanged is raised.
    /// </summary>
    private readonly object _lock = new();
    private SignInSnapshot _current = new(SignInState.Ready, null);
    /// <summary>
    /// Non-null only while StartAsync runs, which is how Cancel reaches the running flow.
    /// </summary>
    private CancellationTokenSource? _cts;
    private bool _running;
    /// <summary>
    /// Cleared when a flow starts, so ReopenBrowser never opens an address from an earlier flow.
    /// </summary>
    private string? _address;

    /// <summary>
    /// Handlers run on whichever thread published; the awaits use ConfigureAwait(false), so that
    /// need not be the caller's thread.
    /// </summary>
    public event Action<SignInSnapshot>? StateChanged;

    public SignInFlow(string apiBase, ICredentialStore store, IBrowserLauncher browser,
        HttpClient http, IClock clock, IListenerFactory listeners, ILog? log = null)
    {
        _origin = apiBase.TrimEnd('/');
        _store = store;
        _browser = browser;
        _http = http;
        _clock = clock;
        _listeners = listeners;
        _log = log ?? NullLog.Instance;
    }

    public SignInSnapshot Current
    {
        get { lock (_lock) { return _current; } }
    }

    /// <summary>The only address this flow will ever be given to open.</summary>
    public string AllowedAddressPrefix => _origin + "/auth/google?handoff=";

    /// <summary>Ends a flow that is waiting. A no-op when none is running.</summary>
    public void Cancel()
    {
        CancellationTokenSource? cts;
        // Copied under the lock and cancelled outside it, so token callbacks never run with the
        // lock held; StartAsync then ends at Ready.
        lock (_lock) { cts = _cts; }
        cts?.Cancel();
    }

    /// <summary>
    /// Opens the sign-in address again. A no-op unless a flow is waiting or its
    /// browser just failed to open.
    /// </summary>
    public bool ReopenBrowser()
    {
        string? address;
        SignInState state;
        lock (_lock) { address = _address; state = _current.State; }
        if (address == null ||
            (state != SignInState.Waiting && state != SignInState.BrowserFailed))
        {
            return false;
        }
        var ok = _browser.Open(address);
        // Success after a failed open returns to Waiting; failure while waiting becomes
        // BrowserFailed with the address for the window to show; any other pair changes nothing.
        if (ok && state == SignInState.BrowserFailed)
        {
            Publish(SignInState.Waiting, null);
        }
        if (!ok && state == SignInState.Waiting)
        {
            Publish(SignInState.BrowserFailed, address);
        }
        return ok;
    }

    /// <summary>Runs the whole flow. At most one flow runs at a time.</summary>
    public async Task<SignInState> StartAsync(CancellationToken ct)
    {
        lock (_lock)
        {
            // A second caller gets the current state back and starts nothing.
            if (_running)
            {
                return _current.State;
            }
            _running = true;
            _address = null;
            _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        }
        // A local copy, because the finally clears the field before disposing it.
        var cts = _cts!;
        ILoopbackListener? listener = null;

        try
        {
            Publish(SignInState.Ready, null);
            // Only the challenge goes out at start; the verifier stays here until the exchange.
            var verifier = Pkce.NewVerifier();
            var challenge = Pkce.Challenge(verifier);

            try
            {
                listener = _listeners.Create();
            }
            catch (Exception ex)
            {
                _log.Warn("sign-in: the loopback listener could not start (" +
                    ex.GetType().Name + ")");
                return End(SignInState.CannotStart);
            }
            var redirect = "http://127.0.0.1:" + listener.Port + "/callback";

            var started = await StartHandoffAsync(challenge, redirect, cts.Token)
                .ConfigureAwait(false);
            if (started.Failure is { } bad)
            {
                return End(bad);
            }

            // Stored before the first open, so ReopenBrowser can retry when that open fails.
            lock (_lock) { _address = started.Address; }
            var opened = _browser.Open(started.Address);
            Publish(opened ? SignInState.Waiting : SignInState.BrowserFailed,
                started.Address);

            var waited = await WaitForCallbackAsync(listener, started.HandoffId!, cts.Token)
                .ConfigureAwait(false);
            // Stop listening before exchanging, on success or failure.
            listener.Stop();
            if (waited.Failure is { } stop)
            {
                return End(stop);
            }

            Publish(SignInState.Finishing, null);
            var exchanged = await ExchangeAsync(started.HandoffId!, waited.Code!,
                verifier, cts.Token).ConfigureAwait(false);
            if (exchanged.Failure is { } lost)
            {
                return End(lost);
            }

            var final = await ProveAndStoreAsync(exchanged.Value!, cts.Token)
                .ConfigureAwait(false);
            return End(final);
        }
        catch (OperationCanceledException)
        {
            // A caller cancel or Cancel ends at Ready; server timeouts never land here, since the
            // helpers turn them into CannotReach.
            return End(SignInState.Ready);
        }
        finally
        {
            // Covers exits that happen before the Stop above; the shown TcpLoopbackListener.Stop
            // returns at once on a second call.
            listener?.Stop();
            lock (_lock)
            {
                _running = false;
                _cts = null;
            }
            // Disposed only after the field is cleared, so a later Cancel finds null.
            cts.Dispose();
        }
    }

    /// <summary>
    /// A transport failure or 5xx gives CannotReach, 429 gives TooMany, and any other non-200, such
    /// as 404, gives CannotStart.
    /// </summary>
    private async Task<StartResult> StartHandoffAsync(string challenge, string redirect,
        CancellationToken ct)
    {
        var body = Json(w =>
        {
            w.WriteString("code_challenge", challenge);
            w.WriteString("redirect_uri", redirect);
        });
        var call = await PostAsync(_origin + "/v1/auth/handoff/start", body, ct)
            .ConfigureAwait(false);
        if (call.Failure is { } lost)
        {
            return new StartResult { Failure = lost };
        }
        if (call.Status == 429) return new StartResult { Failure = SignInState.TooMany };
        if (call.Status >= 500) return new StartResult { Failure = SignInState.CannotReach };
        if (call.Status != 200) return new StartResult { Failure = SignInState.CannotStart };

        // Field yields null for a body that is not a JSON object or lacks that string, so either
        // case ends as CannotStart.
        var handoffId = Field(call.Text, "handoff_id");
        var address = Field(call.Text, "auth_url");
        if (string.IsNullOrWhiteSpace(handoffId) || address == null ||
            !address.StartsWith(AllowedAddressPrefix, StringComparison.Ordinal))
        {
            // An address outside the allowed prefix would send the browser
            // somewhere else.
            return new StartResult { Failure = SignInState.CannotStart };
        }
        return new StartResult { HandoffId = handoffId, Address = address };
    }

    private async Task<WaitResult> WaitForCallbackAsync(ILoopbackListener listener,
        string handoffId, CancellationToken ct)
    {
        // A timer is the only thing that ends the flow when nothing else happens:
        // a browser that never opens, a person who walks away.
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The delay runs on wait.Token, which the finally cancels, so the timer stops once the
        // wait ends.
        var timeout = _clock.DelayAsync(MaxWaitMilliseconds, wait.Token);
        try
        {
            while (true)
            {
                // Each pass starts a new accept but shares one timeout task, so stray requests
                // cannot stretch the wait past ten minutes.
                var accept = listener.AcceptAsync(wait.Token);
                var first = await Task.WhenAny(accept, timeout).ConfigureAwait(false);
                // Checked before the timeout test, so a caller cancel that also ends the delay is
                // not reported as TimedOut.
                ct.ThrowIfCancellationRequested();
                if (first == timeout)
                {
                    return new WaitResult { Failure = SignInState.TimedOut };
                }
                var request = await accept.ConfigureAwait(false);

                // Any other path, such as a favicon request, gets 404 and the wait goes on.
                if (request.Path != "/callback")
                {
                    await request.RespondAsync(404, "Not found").ConfigureAwait(false);
                    continue;
                }
                var gotHandoff = request.Get("handoff");
                var gotCode = request.Get("code");
                // Only the handoff this flow started counts. Anything else is
                // ignored, so another process on this machine cannot finish a
                // sign-in of its choosing.
                if (gotHandoff != null && string.Equals(gotHandoff, handoffId,
                    StringComparison.Ordinal))
                {
                    if (string.IsNullOrEmpty(gotCode))
                    {
                        await request.RespondAsync(400, NotFinishedPage).ConfigureAwait(false);
                        return new WaitResult { Failure = SignInState.NotFinished };
                    }
                    await request.RespondAsync(200, CompletePage).ConfigureAwait(false);
                    return new WaitResult { Code = gotCode };
                }
                await request.RespondAsync(400, NotForThisPage).ConfigureAwait(false);
            }
        }
        finally
        {
            // Stops the pending accept and the timer together on every exit.
            wait.Cancel();
        }
    }

    /// <summary>
    /// Maps statuses like the start call, except that any other non-200 or a missing device_token
    /// gives NotAccepted.
    /// </summary>
    private async Task<ValueResult> ExchangeAsync(string handoffId, string code,
        string verifier, CancellationToken ct)
    {
        // The verifier goes out only here, beside the code, so the server can hash it against the
        // challenge from the start call.
        var body = Json(w =>
        {
            w.WriteString("handoff_id", handoffId);
            w.WriteString("code", code);
            w.WriteString("code_verifier", verifier);
        });
        var call = await PostAsync(_origin + "/v1/auth/handoff/exchange", body, ct)
            .ConfigureAwait(false);
        if (call.Failure is { } lost)
        {
            return new ValueResult { Failure = lost };
        }
        if (call.Status == 429) return new ValueResult { Failure = SignInState.TooMany };
        if (call.Status >= 500) return new ValueResult { Failure = SignInState.CannotReach };
        if (call.Status != 200) return new ValueResult { Failure = SignInState.NotAccepted };

        var token = Field(call.Text, "device_token");
        if (string.IsNullOrWhiteSpace(token))
        {
            return new ValueResult { Failure = SignInState.NotAccepted };
        }
        return new ValueResult { Value = token };
    }

    /// <summary>
    /// Proves the token by status alone: 200 stores it, 402 stores it only where nothing is held,
    /// 429 gives TooMany, 5xx gives CannotReach and anything else gives NotAccepted.
    /// </summary>
    private async Task<SignInState> ProveAndStoreAsync(string deviceToken, CancellationToken ct)
    {
        int status;
        try
        {
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            limit.CancelAfter(TimeSpan.FromSeconds(CallTimeoutSeconds));
            using var request = new HttpRequestMessage(HttpMethod.Get,
                _origin + "/v1/me/credentials");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer",
                deviceToken);
            // Only the status code is used; the body is never read.
            using var response = await _http.SendAsync(request,
                HttpCompletionOption.ResponseHeadersRead, limit.Token)
                .ConfigureAwait(false);
            status = (int)response.StatusCode;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only a caller cancel escapes; the 30-second limit firing falls to the next catch as
            // CannotReach.
            throw;
        }
        catch (Exception ex)
        {
            _log.Warn("sign-in: the proof read did not answer (" + ex.GetType().Name + ")");
            return SignInState.CannotReach;
        }

        if (status == 200)
        {
            // A 200 replaces any credential already held, and counts only once it reads back
            // unchanged.
            return StoreAndVerify(deviceToken) ? SignInState.Done : SignInState.CannotSave;
        }
        if (status == 402)
        {
            // A free account: a credential already stored is kept, and the new
            // one is stored only when nothing is there yet.
            var held = _store.Read();
            // Found keeps the held credential and drops the new token; Unreachable writes nothing,
            // as the held one may be valid; NotFound stores the new token.
            if (held.Outcome == ReadOutcome.Found) return SignInState.NoPlanKeptOther;
            if (held.Outcome == ReadOutcome.Unreachable) return SignInState.CannotSave;
            return StoreAndVerify(deviceToken)
                ? SignInState.NoPlan : SignInState.CannotSave;
        }
        if (status == 429) return SignInState.TooMany;
        if (status >= 500) return SignInState.CannotReach;
        return SignInState.NotAccepted;
    }

    /// <summary>
    /// Writes, then reads back and compares ordinally; the logs carry a Win32 code or a fixed line,
    /// never the token.
    /// </summary>
    private bool StoreAndVerify(string deviceToken)
    {
        var written = _store.Write(deviceToken);
        if (!written.Ok)
        {
            _log.Warn("sign-in: the credential could not be written (code " +
                written.Code + ")");
            return false;
        }
        var back = _store.Read();
        if (back.Outcome != ReadOutcome.Found ||
            !string.Equals(back.Value, deviceToken, StringComparison.Ordinal))
        {
            _log.Warn("sign-in: the stored credential did not read back");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Returns status and body for any HTTP answer and leaves the mapping to callers; only send or
    /// read failures, the 30-second limit included, become CannotReach.
    /// </summary>
    private async Task<Call> PostAsync(string address, string json, CancellationToken ct)
    {
        try
        {
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            limit.CancelAfter(TimeSpan.FromSeconds(CallTimeoutSeconds));
            using var request = new HttpRequestMessage(HttpMethod.Post, address);
            request.Content = new StringContent(json, System.Text.Encoding.UTF8,
                "application/json");
            using var response = await _http.SendAsync(request, limit.Token)
                .ConfigureAwait(false);
            var text = await response.Content.ReadAsStringAsync(limit.Token)
                .ConfigureAwait(false);
            return new Call { Status = (int)response.StatusCode, Text = text };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _log.Warn("sign-in: the server did not answer (" + ex.GetType().Name + ")");
            return new Call { Failure = SignInState.CannotReach };
        }
    }

    /// <summary>
    /// Reads a top-level string property: {"handoff_id":5}, invalid JSON, an array root or a
    /// missing name all give null.
    /// </summary>
    private static string? Field(string text, string name)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                doc.RootElement.TryGetProperty(name, out var value) &&
                value.ValueKind == JsonValueKind.String)
            {
                return value.GetString();
            }
        }
        catch (JsonException)
        {
        }
        return null;
    }

    private static string Json(Action<Utf8JsonWriter> fill)
    {
        using var output = new MemoryStream();
        // Disposing the writer flushes it before the stream is read; reading inside its block
        // would miss buffered bytes.
        using (var writer = new Utf8JsonWriter(output))
        {
            writer.WriteStartObject();
            fill(writer);
            writer.WriteEndObject();
        }
        return System.Text.Encoding.UTF8.GetString(output.ToArray());
    }

    /// <summary>
    /// Logs the wire name and publishes without an address, so no end state carries one.
    /// </summary>
    private SignInState End(SignInState state)
    {
        _log.Info("sign-in ended: " + SignInStates.Wire(state));
        Publish(state, null);
        return state;
    }

    /// <summary>
    /// The lock covers only the swap; handlers run outside it and may call Current.
    /// </summary>
    private void Publish(SignInState state, string? address)
    {
        var snapshot = new SignInSnapshot(state, address);
        lock (_lock) { _current = snapshot; }
        StateChanged?.Invoke(snapshot);
    }

    private sealed class StartResult
    {
        public SignInState? Failure;
        public string? HandoffId;
        public string? Address;
    }

    private sealed class WaitResult
    {
        public SignInState? Failure;
        public string? Code;
    }

    private sealed class ValueResult
    {
        public SignInState? Failure;
        public string? Value;
    }

    /// <summary>
    /// Failure is set only when no HTTP answer came; otherwise Status and Text hold the answer,
    /// with Text defaulting to "".
    /// </summary>
    private sealed class Call
    {
        public SignInState? Failure;
        public int Status;
        public string Text = "";
    }
}
