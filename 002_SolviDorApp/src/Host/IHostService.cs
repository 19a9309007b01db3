namespace SolviDor.App.Host;

/// <summary>
/// A named service started and stopped by the per-user host.
/// </summary>
internal interface IHostService
{
    /// <summary>
    /// Starts the service with the host's context.
    /// </summary>
    void Start(HostServiceContext context);

    /// <summary>Stop the service.</summary>
    void Stop();
}
