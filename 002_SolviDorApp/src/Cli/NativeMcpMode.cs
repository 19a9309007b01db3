/*
 * Bridges line-delimited JSON-RPC on standard input to the API's HTTP MCP endpoint and writes each
 * reply as one line on standard output. Every non-blank input line is posted with a bearer token
 * fetched fresh from CliCredentialAuthSource. That source prefers a CLI device-auth generic
 * credential and falls back to the app's credential store. The server's Mcp-Session-Id is
 * remembered and sent on later posts. Failures become JSON-RPC errors only for messages that carry
 * an id, while notifications fail silently, and the loop ends when standard input closes.
 */
using System.Net.Http.Headers;
using System.Text;
using SolviDor.Core.Api;
using SolviDor.Core.Cli;
using SolviDor.App.Credentials;
using SolviDor.App;
using SolviDor.App.Native;

namespace SolviDor.App.Cli;

/// <summary>
/// <c>--mcp</c> — stdin/stdout JSON-RPC bridge to the MCP endpoint of the API.
/// </summary>
[AppMode("--mcp")]
public sealed class NativeMcpMode : IAppMode
{
    public int Run(string[] args, AppIdentity identity)
    {
        // Blocks on the async loop because IAppMode.Run is synchronous, and passes back its exit
        // code.
        return RunAsync(identity).GetAwaiter().GetResult();
    }

    private static async Task<int> RunAsync(AppIdentity identity)
    {
        var utf8NoBom = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
        var authSource = new CliCredentialAuthSource(identity);
        // Trailing slashes are trimmed first, so a base of "X/" or "X" both give "X/mcp" with no
        // doubled slash.
        var endpoint = new Uri(identity.ApiBase.TrimEnd('/') + "/mcp");
        // Stays null until a response carries Mcp-Session-Id, and is then replaced by any later
        // non-blank value.
        string? sessionId = null;

        // The two-minute limit applies per request; a timeout throws and is turned into a -32001
        // error by the catch below.
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };

        var stdin = Console.OpenStandardInput();
        var stdout = Console.OpenStandardOutput();
        // leaveOpen keeps the process stream open when the reader is disposed, and BOM detection
        // is off so input is always decoded as UTF-8.
        using var reader = new StreamReader(stdin, utf8NoBom, detectEncodingFromByteOrderMarks: false, bufferSize: 65536, leaveOpen: true);
        // AutoFlush pushes each reply to the client at once, and the "\n" newline keeps one
        // message per line on every platform.
        using var writer = new StreamWriter(stdout, utf8NoBom, bufferSize: 65536, leaveOpen: true)
        {
            AutoFlush = true,
            NewLine = "\n",
        };

        http.DefaultRequestHeaders.UserAgent.ParseAdd("zd-mcp/3.8.0");

        string? line;
        // ReadLineAsync returns null only when standard input is closed, which ends the bridge.
        while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) is not null)
        {
            var trimmed = line.Trim();
            if (trimmed.Length == 0)
                continue;

            // The raw id JSON is captured so error replies can echo the request's id exactly;
            // HasId is false for notifications.
            var info = NativeCliParser.InspectJsonRpcLine(trimmed);
            // Reading the token on every line means a sign-in made while the bridge runs takes
            // effect on the next message.
            var token = authSource.Current();
            if (string.IsNullOrEmpty(token))
            {
                // Notifications expect no response, so a missing token only produces output for
                // requests with an id.
                if (info.HasId)
                {
                    await writer.WriteLineAsync(
                        NativeCliParser.BuildJsonRpcError(
                            info.RawIdJson,
                            -32000,
                            "Not signed in to SolviDor. Open the SolviDor desktop app and sign in.")).ConfigureAwait(false);
                }

                continue;
            }

            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, endpoint);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                // Both JSON and event-stream are accepted, because the endpoint may answer either
                // way; both are handled below.
                req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
                if (!string.IsNullOrEmpty(sessionId))
                    req.Headers.TryAddWithoutValidation("Mcp-Session-Id", sessionId);

                req.Content = new StringContent(trimmed, utf8NoBom, "application/json");
                // ResponseContentRead buffers the whole body, so an event-stream reply is
                // forwarded only after the server finishes it.
                using var res = await http.SendAsync(req, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false);

                // Only the first non-blank session id value is kept.
                if (res.Headers.TryGetValues("Mcp-Session-Id", out var ids))
                {
                    foreach (var id in ids)
                    {
                        if (!string.IsNullOrWhiteSpace(id))
                        {
                            sessionId = id.Trim();
                            break;
                        }
                    }
                }

                // 202 and 204 carry no JSON-RPC reply, so nothing is written.
                if (res.StatusCode is System.Net.HttpStatusCode.Accepted or System.Net.HttpStatusCode.NoContent)
                    continue;

                if (!res.IsSuccessStatusCode)
                {
                    if (info.HasId)
                    {
                        await writer.WriteLineAsync(
                            NativeCliParser.BuildJsonRpcError(
                                info.RawIdJson,
                                -32001,
                                $"SolviDor MCP bridge request failed (HTTP {(int)res.StatusCode}).")).ConfigureAwait(false);
                    }

                    continue;
                }

                var body = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(body))
                    continue;

                var mediaType = res.Content.Headers.ContentType?.MediaType ?? "";
                if (string.Equals(mediaType, "text/event-stream", StringComparison.OrdinalIgnoreCase))
                {
                    // Each "data:" line whose payload starts with { or [ becomes one output line.
                    // Event, id and non-JSON data lines are ignored.
                    foreach (var evLine in body.Split('\n'))
                    {
                        var trimmedEv = evLine.Trim();
                        if (!trimmedEv.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                            continue;

                        // Drops the five characters of "data:" plus surrounding spaces, e.g.
                        // "data: {...}" becomes "{...}".
                        var data = trimmedEv[5..].Trim();
                        if (data.StartsWith("{", StringComparison.Ordinal) || data.StartsWith("[", StringComparison.Ordinal))
                            await writer.WriteLineAsync(data).ConfigureAwait(false);
                    }
                }
                else
                {
                    // JSON strings cannot hold raw line breaks, so stripping CR and LF only
                    // removes whitespace between tokens and keeps the reply on one line.
                    var responseLine = body.Replace("\r", "").Replace("\n", "").Trim();
                    if (responseLine.Length > 0)
                        await writer.WriteLineAsync(responseLine).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // Only the exception's type name goes into the error message sent back to the
                // client.
                if (info.HasId)
                {
                    await writer.WriteLineAsync(
                        NativeCliParser.BuildJsonRpcError(
                            info.RawIdJson,
                            -32001,
                            $"SolviDor MCP bridge request failed ({ex.GetType().Name}).")).ConfigureAwait(false);
                }
            }
        }

        return 0;
    }
}

/// <summary>Reads bearer from SolviDor credential store (and CLI device-auth target when present).</summary>
internal sealed class CliCredentialAuthSource : ITokenSource
{
    private readonly AppIdentity _identity;
    private readonly string _cliAuthTarget;

    public CliCredentialAuthSource(AppIdentity identity)
    {
        _identity = identity;
        // For a CredentialTarget of "T", the device-auth credential is looked up under
        // "T/cli/device_auth".
        _cliAuthTarget = identity.CredentialTarget + "/cli/device_auth";
    }

    /// <summary>
    /// A non-empty device-auth token wins. Otherwise a new CredentialStore is read on each call,
    /// and null is returned unless the outcome is Found.
    /// </summary>
    public string? Current()
    {
        var cliToken = ReadGenericTarget(_cliAuthTarget);
        if (!string.IsNullOrEmpty(cliToken))
            return cliToken;

        var store = new CredentialStore(_identity);
        var read = store.Read();
        if (read.Outcome != SolviDor.Core.SignIn.ReadOutcome.Found)
            return null;

        return read.Value;
    }

    private static string? ReadGenericTarget(string targetName)
    {
        if (string.IsNullOrEmpty(targetName))
            return null;

        // 1 is the Windows CRED_TYPE_GENERIC credential type.
        const int credTypeGeneric = 1;
        // A failed read or a null pointer means no credential, and CredFree is then not needed.
        if (!Advapi32.CredReadW(targetName, credTypeGeneric, 0, out var credPtr) || credPtr == nint.Zero)
            return null;

        try
        {
            var cred = System.Runtime.InteropServices.Marshal.PtrToStructure<Advapi32.CREDENTIAL>(credPtr);
            if (cred.CredentialBlob == nint.Zero || cred.CredentialBlobSize == 0)
                return null;

            // The blob is copied, decoded as UTF-8 and trimmed, and the byte copy is zeroed
            // afterwards; an empty result gives null.
            var buf = new byte[cred.CredentialBlobSize];
            System.Runtime.InteropServices.Marshal.Copy(cred.CredentialBlob, buf, 0, buf.Length);
            var text = Encoding.UTF8.GetString(buf).Trim();
            Array.Clear(buf, 0, buf.Length);
            return text.Length == 0 ? null : text;
        }
        finally
        {
            // Releases the buffer CredReadW allocated, on every path after a successful read.
            Advapi32.CredFree(credPtr);
        }
    }
}
