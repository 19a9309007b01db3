using System.IO.Pipes;
using System.Text;
using System.Text.RegularExpressions;

namespace SolviDor.App.Setup;

// The one-shot pipe over which a freshly started app tells setup it has reached its first
// state. Setup creates it before starting the app and names it with --expect-state-pipe; the
// app connects once and writes one line.
internal sealed class SetupPipe : IDisposable
{
    private const string ReportLine = "state";
    private const int ReportConnectMilliseconds = 5000;

    private readonly NamedPipeServerStream _server;
    private readonly ManualResetEventSlim _reported = new(false);
    private volatile bool _disposed;

    private SetupPipe(string name)
    {
        Name = name;
        // The server exists before the app is started, so its report can never come too early.
        _server = new NamedPipeServerStream(name, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.None);
        new Thread(Listen) { IsBackground = true, Name = "SolviDor setup pipe" }.Start();
    }

    public string Name { get; }

    // A new pipe under this identity's setup prefix and a fresh random part.
    public static SetupPipe Create(AppIdentity identity) =>
        new(identity.SetupPipePrefix + "-" + Guid.NewGuid().ToString("N"));

    // Only a name Create could have made for this identity is accepted.
    public static bool IsValidName(AppIdentity identity, string? name) =>
        name is not null
        && name.StartsWith(identity.SetupPipePrefix + "-", StringComparison.Ordinal)
        && Regex.IsMatch(name.Substring(identity.SetupPipePrefix.Length + 1), "^[0-9a-f]{32}$", RegexOptions.CultureInvariant);

    // True when the app reported within the time.
    public bool WaitForState(TimeSpan timeout) => !_disposed && _reported.Wait(timeout);

    private void Listen()
    {
        try
        {
            _server.WaitForConnection();
            string? line = ReadLine(_server);
            if (string.Equals(line, ReportLine, StringComparison.Ordinal)) _reported.Set();
        }
        catch (Exception)
        {
            // A closed pipe or a broken client is simply no report.
        }
    }

    // The app's side: connect and write the one line. False when setup is no longer listening.
    public static bool Report(string name)
    {
        try
        {
            using NamedPipeClientStream client = new(".", name, PipeDirection.Out, PipeOptions.None);
            client.Connect(ReportConnectMilliseconds);
            byte[] bytes = Encoding.UTF8.GetBytes(ReportLine + "\n");
            client.Write(bytes, 0, bytes.Length);
            client.Flush();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static string? ReadLine(Stream stream)
    {
        List<byte> bytes = new();
        int b;
        while (bytes.Count < 256 && (b = stream.ReadByte()) >= 0)
        {
            if (b == '\n') break;
            bytes.Add((byte)b);
        }
        return bytes.Count == 0 ? null : Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r');
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try { _server.Dispose(); }
        catch (Exception) { }
    }
}
