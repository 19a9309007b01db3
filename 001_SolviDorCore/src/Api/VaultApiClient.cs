/*
 * Turns each vault and Studio call into one HTTP request against the configured API base and
 * translates the answer into an ApiResult. Every verb builds its request with NewRequest, which
 * joins the path to the base and attaches the current bearer token. Every request then passes
 * through ExchangeAsync, which applies the time limit, maps an unreachable server to Offline and
 * maps a non-success status to an outcome plus error text. SendAsync reads the body as raw text or
 * as JSON, and ListAsync, IdAsync and the activity and map calls parse that raw text further. The
 * events verb instead keeps its response open and reads server-sent events line by line; all calls
 * share one HttpClient, released by Dispose.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace SolviDor.Core.Api;

/// <summary>
/// The vault and Studio verbs over HTTP. The token is read from the token source on every call, so a
/// sign-in that changes it is picked up at once. Each answer is translated into an ApiOutcome; on
/// failure the result still carries the error body.
/// </summary>
public sealed class VaultApiClient : IVaultApi, IStudioVaultApi, IDisposable
{
    /// <summary>
    /// ExchangeAsync enforces this through a linked cancellation token rather than
    /// HttpClient.Timeout, so the event stream can go without it.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(100);
    /// <summary>
    /// CLR names are written and read as snake_case (FileCount is "file_count"), and reading
    /// ignores case; the same options serve request bodies and replies.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
    };

    private readonly string _apiBase;
    private readonly ITokenSource _tokens;
    private readonly ILog _log;
    /// <summary>
    /// With an infinite client timeout the only limit is the token from ExchangeAsync; a fixed
    /// client timeout would also cut off the long-lived event stream.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = Timeout.InfiniteTimeSpan };

    public VaultApiClient(string apiBase, ITokenSource tokens) : this(apiBase, tokens, null) { }

    public VaultApiClient(string apiBase, ITokenSource tokens, ILog? log)
    {
        // Trimmed so NewRequest can always insert exactly one '/': a base ending in '/' plus
        // "v1/nodes" still gives a single slash.
        _apiBase = apiBase.TrimEnd('/');
        _tokens = tokens;
        _log = log ?? NullLog.Instance;
    }

    public void Dispose() => _http.Dispose();

    // ---- IVaultApi ----

    public Task<ApiResult<VaultPage>> ListPageAsync(string? cursor, CancellationToken ct, string? folder = null) =>
        SendAsync<VaultPage>(HttpMethod.Get, "api/v1/folders/list" + Query(("cursor", cursor), ("folder", folder)), null, ct);

    /// <summary>
    /// The body is not read here: the caller receives the open content stream and must dispose it.
    /// A length of 50 at offset 100 asks for bytes 100-149.
    /// </summary>
    public async Task<ApiResult<Stream>> ReadRangeAsync(string vaultPath, long offset, long length, CancellationToken ct)
    {
        var request = NewRequest(HttpMethod.Get, "api/v1/download" + Query(("path", vaultPath)));
        // Length 0 asks for the whole file.
        if (length > 0) request.Headers.Range = new RangeHeaderValue(offset, offset + length - 1);
        // ResponseHeadersRead returns as soon as headers arrive, so a large download is not
        // buffered in memory first.
        var (response, failure) = await ExchangeAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (failure is not null) return ApiResult<Stream>.Fail(failure.Outcome, failure.Error);
        // The response is non-null here because ExchangeAsync returns a response exactly when it
        // returns no failure.
        return ApiResult<Stream>.With(await response!.Content.ReadAsStreamAsync().ConfigureAwait(false));
    }

    public async Task<ApiResult> UploadAsync(string vaultPath, Stream content, long length, CancellationToken ct)
    {
        var request = NewRequest(HttpMethod.Put, "api/v1/content" + Query(("path", vaultPath)));
        // The caller's stream is sent as it stands, with the declared length as Content-Length.
        request.Content = new StreamContent(content);
        request.Content.Headers.ContentLength = length;
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        var (response, failure) = await ExchangeAsync(request, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
        response?.Dispose();
        // A failure is already an ApiResult carrying its outcome and error text, so it is returned
        // unchanged.
        return failure ?? ApiResult.Ok();
    }

    public async Task<ApiResult> DeleteAsync(string vaultPath, CancellationToken ct)
    {
        // Deleting posts the JSON body {"path": ...}, unlike RemoveNodeAsync, which uses HTTP
        // DELETE.
        var result = await SendAsync<string>(HttpMethod.Post, "api/v1/delete", Body(new { path = vaultPath }), ct).ConfigureAwait(false);
        // Already gone is as good as deleted.
        return result.IsOk || result.Outcome == ApiOutcome.NotFound ? ApiResult.Ok() : result;
    }

    /// <summary>
    /// Posts {"from": ..., "to": ...}; only the outcome of the reply is kept, and its body is
    /// dropped.
    /// </summary>
    public async Task<ApiResult> MoveAsync(string from, string to, CancellationToken ct) =>
        await SendAsync<string>(HttpMethod.Post, "api/v1/move", Body(new { from, to }), ct).ConfigureAwait(false);

    /// <summary>
    /// Uses GET on the same content path that UploadAsync PUTs to, reading the reply as a
    /// VaultEntry.
    /// </summary>
    public Task<ApiResult<VaultEntry>> StatAsync(string vaultPath, CancellationToken ct) =>
        SendAsync<VaultEntry>(HttpMethod.Get, "api/v1/content" + Query(("path", vaultPath)), null, ct);

    /// <summary>
    /// An iterator cannot return a failed result, so a refusal before the stream opens is thrown as
    /// ApiException. Lines starting with "data:" are gathered, and a blank line emits them as one
    /// event. A stream of "data: {...}" followed by "" therefore yields one event. The loop ends
    /// when the server closes the stream or ct is cancelled.
    /// </summary>
    public async IAsyncEnumerable<VaultEvent> OpenEventsAsync([EnumeratorCancellation] CancellationToken ct)
    {
        var request = NewRequest(HttpMethod.Get, "api/v1/events");
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
        // stream: true skips the 100-second cap, so the connection may stay idle as long as the
        // server keeps it.
        var (response, failure) = await ExchangeAsync(request, HttpCompletionOption.ResponseHeadersRead, ct, stream: true).ConfigureAwait(false);
        if (failure is not null) throw new ApiException(failure.Outcome, failure.Error);
        using (response)
        using (var reader = new StreamReader(await response!.Content.ReadAsStreamAsync().ConfigureAwait(false), Encoding.UTF8))
        {
            var data = new StringBuilder();
            while (!ct.IsCancellationRequested)
            {
                // WaitAsync lets cancellation interrupt a read that is still waiting on the
                // server; it then throws OperationCanceledException.
                var line = await reader.ReadLineAsync().WaitAsync(ct).ConfigureAwait(false);
                if (line is null) yield break;
                if (line.StartsWith("data:", StringComparison.Ordinal))
                {
                    // Several data lines of one event are joined with no separator between them.
                    data.Append(line.Substring(5).TrimStart());
                    continue;
                }
                // A blank line ends one event; comments and other fields are skipped.
                if (line.Length > 0 || data.Length == 0) continue;
                // ParseEvent gives null for a payload it cannot read, and such events are dropped
                // without notice.
                var ev = ParseEvent(data.ToString());
                data.Clear();
                if (ev is not null) yield return ev;
            }
        }
    }

    /// <summary>
    /// The reply is parsed by hand. A missing or non-array "events" gives an empty page, and
    /// without "last_id" the caller's own sinceId is returned, so its cursor does not move.
    /// </summary>
    public async Task<ApiResult<ActivityPage>> PollActivityAsync(string? sinceId, CancellationToken ct)
    {
        var raw = await SendAsync<string>(HttpMethod.Get, "api/v1/activity/pull" + Query(("since", sinceId)), null, ct).ConfigureAwait(false);
        if (!raw.IsOk) return ApiResult<ActivityPage>.Fail(raw.Outcome, raw.Error);
        using var doc = JsonDocument.Parse(raw.Value!);
        var events = doc.RootElement.TryGetProperty("events", out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Select(e => ParseEvent(e.GetRawText())).Where(e => e is not null).ToList()
            : [];
        // The Where above has removed every null, so the null-forgiving cast holds.
        return ApiResult<ActivityPage>.With(new ActivityPage { Events = events!, LastId = Text(doc.RootElement, "last_id") ?? sinceId });
    }

    public Task<ApiResult<UsageInfo>> GetUsageAsync(CancellationToken ct) =>
        SendAsync<UsageInfo>(HttpMethod.Get, "v1/me/usage", null, ct);

    // ---- IStudioVaultApi ----

    public async Task<ApiResult<IReadOnlyList<SearchMatchItem>>> SearchAsync(string query, string? path, CancellationToken ct) =>
        await ListAsync<SearchMatchItem>("v1/search" + Query(("query", query), ("path", path)), "results", ct).ConfigureAwait(false);

    /// <summary>
    /// refresh=1 is sent only when forced; otherwise Query drops the null value and no query string
    /// is added.
    /// </summary>
    public async Task<ApiResult<VaultMapSummary>> GetVaultMapAsync(bool forceRefresh, CancellationToken ct)
    {
        var raw = await SendAsync<string>(HttpMethod.Get, "v1/vault-map" + Query(("refresh", forceRefresh ? "1" : null)), null, ct).ConfigureAwait(false);
        if (!raw.IsOk) return ApiResult<VaultMapSummary>.Fail(raw.Outcome, raw.Error);
        // A JSON null body deserializes to null, so an empty summary is used. The raw body is kept
        // alongside for fuller display.
        var map = JsonSerializer.Deserialize<VaultMapSummary>(raw.Value!, Json) ?? new VaultMapSummary();
        map.RawJson = raw.Value;
        return ApiResult<VaultMapSummary>.With(map);
    }

    public Task<ApiResult<VaultMapSummary>> RefreshVaultMapAsync(CancellationToken ct) => GetVaultMapAsync(true, ct);

    /// <summary>
    /// Each call runs one step. On the first step scanId is null and is sent as "scan_id": null.
    /// </summary>
    public Task<ApiResult<DuplicateScanSummary>> DuplicateScanStepAsync(string path, string? scanId, CancellationToken ct) =>
        SendAsync<DuplicateScanSummary>(HttpMethod.Post, "v1/duplicates/scan", Body(new { path, scan_id = scanId }), ct);

    /// <summary>
    /// offset and limit are always present in the query, since an int's text is never empty.
    /// </summary>
    public Task<ApiResult<DuplicateScanSummary>> GetDuplicatesAsync(string scanId, int offset, int limit, CancellationToken ct) =>
        SendAsync<DuplicateScanSummary>(HttpMethod.Get,
            "v1/duplicates" + Query(("scan_id", scanId), ("offset", offset.ToString()), ("limit", limit.ToString())), null, ct);

    /// <summary>
    /// Each choice is written in snake_case, as "group_key", "keep_path" and "remove_paths".
    /// </summary>
    public Task<ApiResult<DuplicateRemovalOutcome>> RemoveDuplicatesAsync(string scanId, IReadOnlyList<DuplicateRemovalChoice> choices,
        string confirmWord, CancellationToken ct) =>
        SendAsync<DuplicateRemovalOutcome>(HttpMethod.Post, "v1/duplicates/remove",
            Body(new { scan_id = scanId, choices, confirm_word = confirmWord }), ct);

    public Task<ApiResult<IReadOnlyList<ConnectedNodeItem>>> ListNodesAsync(CancellationToken ct) =>
        ListAsync<ConnectedNodeItem>("v1/nodes", "nodes", ct);

    /// <summary>
    /// Returns the reply's "id"; an empty or non-object reply gives Ok with a null id.
    /// </summary>
    public async Task<ApiResult<string?>> RegisterDesktopNodeAsync(DesktopNodeRegistration registration, CancellationToken ct) =>
        await IdAsync(HttpMethod.Post, "v1/nodes", Body(registration), ct).ConfigureAwait(false);

    /// <summary>
    /// The node id is escaped, so characters such as '/' stay inside one path segment.
    /// </summary>
    public async Task<ApiResult> SendNodeHeartbeatAsync(string nodeId, DesktopNodeRegistration registration, CancellationToken ct) =>
        await SendAsync<string>(HttpMethod.Post, "v1/nodes/" + Uri.EscapeDataString(nodeId) + "/heartbeat", Body(registration), ct).ConfigureAwait(false);

    /// <summary>
    /// Rewraps the result under the nullable type the interface asks for; a JSON null reply gives
    /// Ok with a null Value.
    /// </summary>
    public async Task<ApiResult<PairingCodeInfo?>> CreatePairingCodeAsync(string? label, CancellationToken ct)
    {
        var result = await SendAsync<PairingCodeInfo>(HttpMethod.Post, "v1/nodes/pairing-codes", Body(new { label }), ct).ConfigureAwait(false);
        return result.IsOk ? ApiResult<PairingCodeInfo?>.With(result.Value) : ApiResult<PairingCodeInfo?>.Fail(result.Outcome, result.Error);
    }

    /// <summary>
    /// Posts {"command_type": ...} and returns the "id" the server assigns, as
    /// RegisterDesktopNodeAsync does.
    /// </summary>
    public Task<ApiResult<string?>> QueueNodeCommandAsync(string nodeId, string commandType, CancellationToken ct) =>
        IdAsync(HttpMethod.Post, "v1/nodes/" + Uri.EscapeDataString(nodeId) + "/commands", Body(new { command_type = commandType }), ct);

    public async Task<ApiResult> RemoveNodeAsync(string nodeId, CancellationToken ct) =>
        await SendAsync<string>(HttpMethod.Delete, "v1/nodes/" + Uri.EscapeDataString(nodeId), null, ct).ConfigureAwait(false);

    /// <summary>
    /// A pass-through for Studio calls. The method is upper-cased ("patch" becomes "PATCH"), and
    /// relativePath may also be a full URL that NewRequest leaves as it is.
    /// </summary>
    public async Task<ApiResult<string>> SendStudioJsonAsync(string method, string relativePath, string? jsonBody, CancellationToken ct)
    {
        var request = NewRequest(new HttpMethod(method.ToUpperInvariant()), relativePath);
        if (jsonBody is not null) request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
        var (response, failure) = await ExchangeAsync(request, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
        // The failure already has type ApiResult<string>, and its Value holds the raw error body
        // for the caller.
        if (failure is not null) return failure;
        using (response) return ApiResult<string>.With(await response!.Content.ReadAsStringAsync().ConfigureAwait(false));
    }

    // ---- plumbing ----

    private async Task<ApiResult<IReadOnlyList<T>>> ListAsync<T>(string path, string wrapper, CancellationToken ct)
    {
        // Accepts a bare array or an object with the array under wrapper, such as {"nodes":
        // [...]}. Any other shape gives an Ok result with an empty list, not a failure.
        var raw = await SendAsync<string>(HttpMethod.Get, path, null, ct).ConfigureAwait(false);
        if (!raw.IsOk) return ApiResult<IReadOnlyList<T>>.Fail(raw.Outcome, raw.Error);
        using var doc = JsonDocument.Parse(raw.Value!);
        // Either a bare array or an object that wraps one.
        var array = doc.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement
            : doc.RootElement.TryGetProperty(wrapper, out var inner) ? inner : default;
        // When the wrapper is absent, array is the default JsonElement, whose kind is Undefined,
        // so this also takes the empty branch.
        var items = array.ValueKind == JsonValueKind.Array
            ? JsonSerializer.Deserialize<List<T>>(array.GetRawText(), Json) ?? []
            : [];
        return ApiResult<IReadOnlyList<T>>.With(items);
    }

    /// <summary>
    /// An empty or whitespace body is parsed as "{}", so it gives a null id rather than a parse
    /// error. A numeric id comes back as its text, so 42 gives "42".
    /// </summary>
    private async Task<ApiResult<string?>> IdAsync(HttpMethod method, string path, HttpContent body, CancellationToken ct)
    {
        var raw = await SendAsync<string>(method, path, body, ct).ConfigureAwait(false);
        if (!raw.IsOk) return ApiResult<string?>.Fail(raw.Outcome, raw.Error);
        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(raw.Value) ? "{}" : raw.Value!);
        return ApiResult<string?>.With(doc.RootElement.ValueKind == JsonValueKind.Object ? Text(doc.RootElement, "id") : null);
    }

    /// <summary>Sends one request; T string keeps the raw body, any other T is read from JSON.</summary>
    private async Task<ApiResult<T>> SendAsync<T>(HttpMethod method, string path, HttpContent? body, CancellationToken ct)
    {
        var request = NewRequest(method, path);
        request.Content = body;
        var (response, failure) = await ExchangeAsync(request, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
        if (failure is not null) return ApiResult<T>.Fail(failure.Outcome, failure.Error);
        using (response)
        {
            var text = await response!.Content.ReadAsStringAsync().ConfigureAwait(false);
            // The cast through object is required because T is generic. Here T is string, so the
            // body is passed on untouched.
            if (typeof(T) == typeof(string)) return ApiResult<T>.With((T)(object)text);
            try
            {
                // A body of JSON null deserializes to null, yet the result still counts as Ok.
                return ApiResult<T>.With(JsonSerializer.Deserialize<T>(text, Json)!);
            }
            catch (JsonException)
            {
                // Unreadable JSON in a successful reply is reported as ServerError, not thrown.
                return ApiResult<T>.Fail(ApiOutcome.ServerError, "The server's answer could not be read.");
            }
        }
    }

    private HttpRequestMessage NewRequest(HttpMethod method, string path)
    {
        // A path starting with "http" is taken as the whole URL; any other path is joined to the
        // base with one '/'.
        var url = path.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? path : _apiBase + "/" + path.TrimStart('/');
        var request = new HttpRequestMessage(method, url);
        var token = _tokens?.Current();
        // A null or empty token sends the request with no Authorization header.
        if (!string.IsNullOrEmpty(token)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return request;
    }

    /// <summary>The response on success, else a failed result carrying the error body; no answer is Offline.</summary>
    private async Task<(HttpResponseMessage? Response, ApiResult<string>? Failure)> ExchangeAsync(
        HttpRequestMessage request, HttpCompletionOption completion, CancellationToken ct, bool stream = false)
    {
        // Linked so that either the caller's token or the timeout can end the send.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // A stream stays open for as long as the caller reads it.
        if (!stream) timeout.CancelAfter(RequestTimeout);
        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(request, completion, timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation by the caller propagates. A timeout leaves ct untouched, falls to
            // the next catch and becomes Offline.
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException or WebException)
        {
            _log.Warn("No answer from the server: " + ex.GetType().Name);
            return (null, ApiResult<string>.Fail(ApiOutcome.Offline, "The server could not be reached."));
        }
        // A successful response is handed back undisposed, and the caller must dispose it.
        if (response.IsSuccessStatusCode) return (response, null);
        using (response)
        {
            // The body is read both to tell the 403 variants apart in OutcomeOf and to extract the
            // error text. It is also kept whole as Value.
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            var outcome = OutcomeOf((int)response.StatusCode, body);
            return (null, new ApiResult<string> { Outcome = outcome, Error = ErrorText(body), Value = body });
        }
    }

    /// <summary>The HTTP status as an outcome; a 403 says in its body whether the drive is read-only or disabled.</summary>
    public static ApiOutcome OutcomeOf(int status, string? body) => status switch
    {
        >= 200 and < 300 => ApiOutcome.Ok,
        400 => ApiOutcome.BadRequest,
        401 => ApiOutcome.Unauthorized,
        402 => ApiOutcome.PlanRequired,
        403 when (body ?? "").IndexOf("read", StringComparison.OrdinalIgnoreCase) >= 0
            && (body ?? "").IndexOf("only", StringComparison.OrdinalIgnoreCase) >= 0 => ApiOutcome.ReadOnly,
        403 when (body ?? "").IndexOf("disabled", StringComparison.OrdinalIgnoreCase) >= 0 => ApiOutcome.Disabled,
        403 => ApiOutcome.Forbidden,
        404 => ApiOutcome.NotFound,
        409 => ApiOutcome.Refused,
        413 => ApiOutcome.TooLarge,
        507 => ApiOutcome.QuotaExceeded,
        _ => ApiOutcome.ServerError,
    };

    /// <summary>
    /// {"message":"x"} gives "x", and {"error":"y"} gives "y". A JSON object with neither field, a
    /// non-object reply, or plain text gives the body itself. An empty or whitespace body gives
    /// null, because parsing "" throws and is caught.
    /// </summary>
    private static string? ErrorText(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
                return Text(doc.RootElement, "message") ?? Text(doc.RootElement, "error") ?? body;
        }
        catch (JsonException) { }
        return string.IsNullOrWhiteSpace(body) ? null : body;
    }

    /// <summary>
    /// Requires both "kind" and "path", with kind matched to VaultEventKind regardless of case. For
    /// {"kind":"deleted","path":"a/b.txt"} the event has Id "", Size -1 and no time. A time with no
    /// offset is taken as UTC.
    /// </summary>
    private static VaultEvent? ParseEvent(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var e = doc.RootElement;
            var kind = Text(e, "kind");
            var path = Text(e, "path");
            if (path is null || kind is null || !Enum.TryParse<VaultEventKind>(kind, true, out var parsed)) return null;
            return new VaultEvent
            {
                Id = Text(e, "id") ?? "",
                Kind = parsed,
                Path = path,
                Size = e.TryGetProperty("size", out var s) && s.TryGetInt64(out var n) ? n : -1,
                ModifiedUtc = DateTime.TryParse(Text(e, "modified"), null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var m) ? m : null,
            };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Strings give their value and numbers their JSON text (12 gives "12"). An absent property, or
    /// any other kind of value such as bool, object or null, gives null.
    /// </summary>
    private static string? Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) ? v.ValueKind switch
        {
            JsonValueKind.String => v.GetString(),
            JsonValueKind.Number => v.GetRawText(),
            _ => null,
        } : null;

    /// <summary>
    /// Serialized with the shared options, so CLR names become snake_case, while anonymous members
    /// already in snake_case stay as they are.
    /// </summary>
    private static StringContent Body(object value) =>
        new(JsonSerializer.Serialize(value, Json), Encoding.UTF8, "application/json");

    /// <summary>
    /// Pairs with a null or empty value are dropped, and only values are escaped. (("cursor",
    /// null), ("folder", "a b")) gives "?folder=a%20b"; when every value is dropped the result is
    /// "".
    /// </summary>
    private static string Query(params (string Name, string? Value)[] pairs)
    {
        var parts = pairs.Where(p => !string.IsNullOrEmpty(p.Value)).Select(p => p.Name + "=" + Uri.EscapeDataString(p.Value!)).ToList();
        return parts.Count == 0 ? "" : "?" + string.Join("&", parts);
    }
}
