using System.Net.Sockets;

namespace SolviDor.Core.SignIn;

/// <summary>
/// The small local web address the browser is sent back to after sign-in.
///
/// Listening on the loopback address alone: nothing outside this device can
/// reach it. The authorization code in the URL is the only thing it accepts
/// meaning from, and the screen it serves afterwards is the UI's contract,
/// unchanged.
/// </summary>
public interface ILoopbackListener
{
    /// <summary>
    /// Known only after the listener starts, and used to build the redirect address.
    /// </summary>
    int Port { get; }
    /// <summary>
    /// Returns one request from the browser; cancelling the token ends the wait.
    /// </summary>
    Task<LoopbackRequest> AcceptAsync(CancellationToken ct);
    void Stop();
}

public interface IListenerFactory
{
    /// <summary>
    /// Makes a new listener for each sign-in attempt.
    /// </summary>
    ILoopbackListener Create();
}

public interface IBrowserLauncher
{
    /// <summary>Returns false when no browser could be started.</summary>
    bool Open(string address);
}
