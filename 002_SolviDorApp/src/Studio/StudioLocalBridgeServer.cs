/*
 * Serves tool calls over HTTP on the loopback interface. Start picks a free port, binds an
 * HttpListener under /solvidor-bridge/ and runs an accept loop that hands each request to
 * ServeAsync on its own task. ServeAsync checks the method and the per-instance key, parses the
 * body into a tool name and arguments, awaits the injected handler and writes its text back as
 * JSON. Callers read Endpoint only after Start. Dispose closes the listener, which ends the loop.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SolviDor.App.Studio;

/// <summary>
/// The local MCP bridge: a loopback HTTP endpoint that the agent workspace's stdio script posts
/// each tools/call's params to ({name, arguments}), with the key in the X-ZD-Bridge header. The
/// handler's JSON text is the answer. A wrong or missing key gets 401.
/// </summary>
internal sealed class StudioLocalBridgeServer : IDisposable
{
    private readonly Func<string, JsonElement, Task<string>> _handler;
    private HttpListener? _listener;

    public StudioLocalBridgeServer(Func<string, JsonElement, Task<string>> handler)
    {
        _handler = handler;
        // 24 random bytes encode to exactly 32 Base64 characters with no padding, so the trim
        // changes nothing here. Swapping '+' and '/' for '-' and '_' gives the URL-safe Base64
        // alphabet.
        BridgeKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>The URL to post to; empty until <see cref="Start"/> has bound a port.</summary>
    public string Endpoint { get; private set; } = "";

    /// <summary>The secret each request carries in X-ZD-Bridge; new for every run.</summary>
    public string BridgeKey { get; }

    public void Start()
    {
        // Binding port 0 lets the OS choose a free loopback port. The probe is stopped at once so
        // the HttpListener can take that same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var prefix = "http://127.0.0.1:" + port + "/solvidor-bridge/";
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        _listener = listener;
        Endpoint = prefix + "call";
        // Start returns without waiting; the loop keeps running in the background.
        _ = Task.Run(() => AcceptLoopAsync(listener));
    }

    private async Task AcceptLoopAsync(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            // Once the listener is closed, the pending wait throws and the loop exits through this
            // catch.
            try { ctx = await listener.GetContextAsync().ConfigureAwait(false); }
            catch (Exception) { return; }
            // Each request gets its own task, so a slow handler does not hold up accepting the
            // next request.
            _ = Task.Run(() => ServeAsync(ctx));
        }
    }

    private async Task ServeAsync(HttpListenerContext ctx)
    {
        int status = 200;
        string body;
        // A JsonException from parsing, or from the handler, becomes 400. Any other exception
        // becomes 500, and the body carries only the exception's type name as a JSON string.
        try
        {
            var key = ctx.Request.Headers["X-ZD-Bridge"] ?? "";
            // The checks run in order. A non-POST gets 405 before the key is looked at, a key
            // mismatch then gets 401, and the body is read only for a POST with the right key.
            if (ctx.Request.HttpMethod != "POST") { status = 405; body = "{\"error\":\"method_not_allowed\"}"; }
            else if (!FixedTimeEquals(key, BridgeKey)) { status = 401; body = "{\"error\":\"unauthorized\"}"; }
            else
            {
                string text;
                using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) text = await reader.ReadToEndAsync().ConfigureAwait(false);
                // An empty or whitespace body is read as {}, which yields name "" and empty
                // arguments.
                using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
                var root = doc.RootElement;
                var name = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString()! : "";
                // Clone lets the arguments outlive doc, which is disposed when this block ends. A
                // root that is not an object, such as [1], gives name "" and {}.
                var args = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("arguments", out var a) ? a.Clone() : JsonDocument.Parse("{}").RootElement.Clone();
                body = await _handler(name, args).ConfigureAwait(false);
            }
        }
        catch (JsonException) { status = 400; body = "{\"error\":\"bad_json\"}"; }
        catch (Exception ex) { status = 500; body = "{\"error\":" + JsonSerializer.Serialize(ex.GetType().Name) + "}"; }

        // Write failures, such as a client that has already gone, are ignored. The content length
        // is set before the bytes are written.
        try
        {
            var bytes = Encoding.UTF8.GetBytes(body);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            await ctx.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
            ctx.Response.Close();
        }
        catch (Exception)
        {
        }
    }

    private static bool FixedTimeEquals(string a, string b)
    {
        // Unequal lengths return at once. For equal lengths every character is XOR-ed and OR-ed
        // into diff, so the loop never stops early at the first mismatch. For example, "ab"
        // against "ac" leaves diff 1, which gives false.
        if (a.Length != b.Length) return false;
        var diff = 0;
        for (var i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
        return diff == 0;
    }

    public void Dispose()
    {
        // Closing makes the accept loop's pending wait throw, and that ends AcceptLoopAsync.
        try { _listener?.Close(); } catch (Exception) { }
        _listener = null;
    }
}
