/*
 * Accepts loopback HTTP connections on a background loop, parses only each request line into a
 * path and a query, and queues the result on an unbounded channel that AcceptAsync reads. Each
 * queued request holds a reply callback that writes a plain-text answer and closes its connection.
 * Connections that send nothing usable are closed without a reply. Stop ends the accept loop,
 * cancels reads in progress and completes the channel.
 */
using System.Net.Sockets;
using System.Text;
using System.Threading.Channels;

namespace SolviDor.Core.SignIn;

/// <summary>
/// Accepts connections on a loopback port. Handles one request per
/// connection and closes it.
/// </summary>
internal sealed class TcpLoopbackListener : ILoopbackListener
{
    /// <summary>
    /// The cap on bytes read while looking for the end of the request line.
    /// </summary>
    private const int MaxRequestBytes = 8 * 1024;
    private const int ReadSeconds = 5;

    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();
    private readonly Channel<LoopbackRequest> _requests =
        Channel.CreateUnbounded<LoopbackRequest>();
    private int _stopped;

    public int Port { get; }

    public TcpLoopbackListener(TcpListener listener, int port)
    {
        _listener = listener;
        Port = port;
        // The loop starts at once; if the given listener is not accepting, the first accept throws
        // and the loop ends.
        _ = Task.Run(AcceptLoopAsync);
    }

    public async Task<LoopbackRequest> AcceptAsync(CancellationToken ct)
    {
        try
        {
            return await _requests.Reader.ReadAsync(ct).ConfigureAwait(false);
        }
        catch (ChannelClosedException)
        {
            // Once Stop has completed the channel and it is empty, callers see cancellation rather
            // than a channel error; requests already queued are still returned first.
            throw new OperationCanceledException();
        }
    }

    public void Stop()
    {
        // Only the first call does the work; later calls return at once.
        if (Interlocked.Exchange(ref _stopped, 1) == 1)
        {
            return;
        }
        _stop.Cancel();
        try
        {
            _listener.Stop();
        }
        catch (SocketException)
        {
        }
        _requests.Writer.TryComplete();
    }

    private async Task AcceptLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(_stop.Token)
                    .ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Any accept failure, including the one Stop causes, ends the loop for good.
                break;
            }
            // Each connection is read on its own task, so a slow client cannot hold up the next
            // accept.
            _ = Task.Run(() => ReadAsync(client));
        }
    }

    private async Task ReadAsync(TcpClient client)
    {
        try
        {
            using var timeout = CancellationTokenSource
                .CreateLinkedTokenSource(_stop.Token);
            // The read must finish within ReadSeconds, and Stop cancels it sooner.
            timeout.CancelAfter(TimeSpan.FromSeconds(ReadSeconds));
            var stream = client.GetStream();
            var buffer = new byte[MaxRequestBytes];
            var used = 0;
            string head = null;
            // Reads until a CRLF shows up, the peer closes or 8 KB is used, decoding the whole
            // prefix on each pass.
            while (used < buffer.Length)
            {
                var n = await stream.ReadAsync(buffer, used, buffer.Length - used,
                    timeout.Token).ConfigureAwait(false);
                if (n <= 0)
                {
                    break;
                }
                used += n;
                head = Encoding.ASCII.GetString(buffer, 0, used);
                if (head.IndexOf("\r\n", StringComparison.Ordinal) >= 0)
                {
                    break;
                }
            }
            var line = head == null ? null : head[..(head.IndexOf("\r\n", StringComparison.Ordinal) < 0
                ? head.Length : head.IndexOf("\r\n", StringComparison.Ordinal))];
            var parts = line == null ? Array.Empty<string>() : line.Split(' ');
            // Needs a method and an origin-form target, as in "GET /callback?handoff=a&code=b
            // HTTP/1.1"; anything else is closed without a reply.
            if (parts.Length < 2 || !parts[1].StartsWith("/", StringComparison.Ordinal))
            {
                client.Dispose();
                return;
            }
            var target = parts[1];
            var q = target.IndexOf('?');
            // That target gives path "/callback" and a query with handoff="a" and code="b".
            var path = q < 0 ? target : target[..q];
            var query = new Dictionary<string, string>(StringComparer.Ordinal);
            if (q >= 0)
            {
                foreach (var pair in target[(q + 1)..].Split('&'))
                {
                    if (pair.Length == 0)
                    {
                        continue;
                    }
                    var eq = pair.IndexOf('=');
                    // A pair with no '=' maps its key to "".
                    var key = Decode(eq < 0 ? pair : pair[..eq]);
                    var value = eq < 0 ? "" : Decode(pair[(eq + 1)..]);
                    // The first value of a repeated key wins: "code=1&code=2" keeps "1".
                    if (!query.ContainsKey(key))
                    {
                        query[key] = value;
                    }
                }
            }
            // The reply callback captures the connection, and WriteAsync disposes it after
            // answering.
            var request = new LoopbackRequest(path, query, (status, text) =>
                WriteAsync(client, status, text));
            // Fails only once Stop has completed the writer; the connection is then closed
            // unanswered.
            if (!_requests.Writer.TryWrite(request))
            {
                client.Dispose();
            }
        }
        catch (Exception)
        {
            // The browser sent nothing usable, so drop it.
            client.Dispose();
        }
    }

    private static string Decode(string text)
    {
        try
        {
            // '+' becomes a space before percent-decoding, so "a+b%21" gives "a b!"; a
            // UriFormatException gives "".
            return Uri.UnescapeDataString(text.Replace('+', ' '));
        }
        catch (UriFormatException)
        {
            return "";
        }
    }

    private static async Task WriteAsync(TcpClient client, int status, string text)
    {
        try
        {
            var body = Encoding.UTF8.GetBytes(text);
            // Only 200 and 400 get their own phrase; every other status, 404 included, is labelled
            // "Not Found".
            var reason = status == 200 ? "OK" : status == 400 ? "Bad Request" : "Not Found";
            // Content-Length counts UTF-8 bytes, not characters, and no-store keeps the page out
            // of the browser cache.
            var head = "HTTP/1.1 " + status + " " + reason + "\r\n" +
                "Content-Type: text/plain; charset=utf-8\r\n" +
                "Content-Length: " + body.Length + "\r\n" +
                "Cache-Control: no-store\r\nConnection: close\r\n\r\n";
            var bytes = Encoding.ASCII.GetBytes(head);
            var stream = client.GetStream();
            await stream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
            await stream.WriteAsync(body, 0, body.Length).ConfigureAwait(false);
            await stream.FlushAsync().ConfigureAwait(false);
            // Half-close so the browser sees the reply instead of a
            // connection reset.
            client.Client.Shutdown(SocketShutdown.Send);
            // Bounded drain: enough for the browser to read EOF.
            using var drain = new CancellationTokenSource(TimeSpan.FromSeconds(1));
            try
            {
                var scratch = new byte[1024];
                while ((await stream.ReadAsync(scratch, 0, scratch.Length, drain.Token)
                    .ConfigureAwait(false)) > 0)
                {
                }
            }
            catch (Exception)
            {
                // Timeout or peer close: normal.
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            // Runs on every path, so the connection is closed even when a write fails.
            client.Dispose();
        }
    }
}
