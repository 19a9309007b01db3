using System.IO.Pipes;
using System.Text;

namespace SolviDor.App.Host;

/// <summary>
/// One host per identity: the named mutex <see cref="AppIdentity.MutexName"/>, held for the
/// process's life, and the pipe <see cref="AppIdentity.PipeName"/>, over which a second launch
/// reaches the first. A client writes one line, the command; the server answers one line, the
/// number of changes still waiting to leave this PC, and then acts on the command: "show",
/// "stage-move:&lt;path&gt;" or "quit". "pending" only asks for the number.
/// </summary>
internal sealed class SingleInstance : IDisposable
{
    public const string PendingCommand = "pending";
    private const int MaxCommandLength = 8192;
    private const int ConnectTimeoutMilliseconds = 1500;

    private readonly AppIdentity _identity;
    private readonly Mutex? _mutex;
    private Thread? _listener;
    private volatile bool _stopped;

    private SingleInstance(AppIdentity identity, Mutex? mutex)
    {
        _identity = identity;
        _mutex = mutex;
    }

    /// <summary>
    /// Takes the mutex, or null when another host of this identity holds it. A pipe that already
    /// answers also means another host runs (named mutexes do not reach across processes everywhere).
    /// </summary>
    public static SingleInstance? TryAcquire(AppIdentity identity)
    {
        Mutex? mutex = null;
        try
        {
            mutex = new Mutex(true, identity.MutexName, out var createdNew);
            if (!createdNew)
            {
                mutex.Dispose();
                return null;
            }
        }
        catch (AbandonedMutexException)
        {
            // The earlier owner ended without releasing it; this process owns it now.
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or WaitHandleCannotBeOpenedException)
        {
            // Held by another user's session or otherwise unreachable: another host runs.
            mutex?.Dispose();
            return null;
        }

        if (Send(identity, PendingCommand, 300) is not null)
        {
            Release(mutex);
            return null;
        }

        return new SingleInstance(identity, mutex);
    }

    /// <summary>Sends a command to the running host; false when none answered.</summary>
    public static bool AskRunningInstance(AppIdentity identity, string command) =>
        Send(identity, command, ConnectTimeoutMilliseconds) is not null;

    /// <summary>Hands one path to the running host's Studio move.</summary>
    public static bool AskStageMove(AppIdentity identity, string path) =>
        AskRunningInstance(identity, "stage-move:" + path);

    /// <summary>The running host's count of changes still waiting, or null when no host answered.</summary>
    public static int? AskPendingChanges(AppIdentity identity) =>
        int.TryParse(Send(identity, PendingCommand, ConnectTimeoutMilliseconds), out var count) ? count : null;

    /// <summary>
    /// Serves the pipe on a background thread. <paramref name="onCommand"/> gets every command but
    /// "pending" (on that thread); <paramref name="pending"/> gives the number each answer carries.
    /// </summary>
    public void Listen(Action<string> onCommand, Func<int> pending)
    {
        if (_listener is not null) return;
        _listener = new Thread(() => Serve(onCommand, pending)) { IsBackground = true, Name = "SolviDor pipe" };
        _listener.Start();
    }

    private void Serve(Action<string> onCommand, Func<int> pending)
    {
        var failures = 0;
        NamedPipeServerStream? server = null;
        try
        {
            while (!_stopped)
            {
                string? command = null;
                try
                {
                    // One server for the app's whole life, disconnected after each client: where a
                    // pipe is a socket file (Mono), a server made anew each time would leave moments
                    // with no pipe, in which the app looks gone.
                    server ??= new NamedPipeServerStream(_identity.PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.None);
                    server.WaitForConnection();
                    if (_stopped) break;
                    command = ReadLine(server);
                    int count;
                    try { count = pending(); } catch (Exception) { count = 0; }
                    var answer = Encoding.UTF8.GetBytes(count + "\n");
                    server.Write(answer, 0, answer.Length);
                    server.Flush();
                    server.Disconnect();
                    failures = 0;
                }
                catch (Exception)
                {
                    // A broken client is skipped; a pipe that cannot be made is tried again a few times.
                    server?.Dispose();
                    server = null;
                    if (++failures > 20) return;
                    Thread.Sleep(200);
                }

                if (!string.IsNullOrEmpty(command) && command != PendingCommand && !_stopped)
                {
                    try { onCommand(command!); } catch (Exception) { }
                }
            }
        }
        finally
        {
            server?.Dispose();
        }
    }

    private static string? Send(AppIdentity identity, string command, int timeoutMilliseconds)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", identity.PipeName, PipeDirection.InOut, PipeOptions.None);
            client.Connect(timeoutMilliseconds);
            var bytes = Encoding.UTF8.GetBytes(command.Replace("\r", "").Replace("\n", " ") + "\n");
            client.Write(bytes, 0, bytes.Length);
            client.Flush();
            return ReadLine(client);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static string? ReadLine(Stream stream)
    {
        var bytes = new List<byte>();
        while (bytes.Count < MaxCommandLength)
        {
            var b = stream.ReadByte();
            if (b < 0) break;
            if (b == '\n') return Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r');
            bytes.Add((byte)b);
        }

        return bytes.Count > 0 ? Encoding.UTF8.GetString(bytes.ToArray()) : null;
    }

    private static void Release(Mutex? mutex)
    {
        if (mutex is null) return;
        try { mutex.ReleaseMutex(); } catch (Exception) { }
        mutex.Dispose();
    }

    public void Dispose()
    {
        if (_stopped) return;
        _stopped = true;
        // A waiting server is woken by one last connection of its own.
        if (_listener is { IsAlive: true }) _ = Send(_identity, PendingCommand, 200);
        // The pipe is gone before this returns, so a launch that finds no pipe never races its removal.
        _listener?.Join(2000);
        Release(_mutex);
    }
}
