using System.Net;
using System.Net.Sockets;

namespace SolviDor.Core.SignIn;

/// <summary>
/// Makes the real loopback listener: a <see cref="TcpListener"/> bound to 127.0.0.1
/// on a port the operating system picks.
/// </summary>
public sealed class TcpListenerFactory : IListenerFactory
{
    /// <summary>
    /// Port 0 asks the operating system for any free port.
    /// </summary>
    public ILoopbackListener Create()
    {
        // 127.0.0.1 only, never 0.0.0.0: this must be unreachable from the network.
        // Ports below 1024 are not used, so ask again if the operating system ever
        // hands one out.
        for (var attempt = 0; attempt < 20; attempt++)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            // Start has to run before LocalEndpoint shows the port that was actually chosen.
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            if (port >= 1024) return new TcpLoopbackListener(listener, port);
            // A rejected listener is stopped before the next try, so it does not keep its port.
            listener.Stop();
        }

        // Reached after 20 low ports in a row.
        throw new InvalidOperationException("no usable loopback port");
    }
}
