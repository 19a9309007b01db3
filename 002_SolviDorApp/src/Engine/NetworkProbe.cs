/*
 * Forwards network availability to one callback: Start subscribes to the system availability
 * event, Stop unsubscribes, and a flag makes repeated calls to either do nothing.
 */
using System.Net.NetworkInformation;

namespace SolviDor.App.Engine;

/// <summary>
/// Tells the engine whether a network interface is up.
/// </summary>
public sealed class NetworkProbe : IDisposable
{
    private readonly Action<bool> _changed;
    private bool _started;

    public NetworkProbe(Action<bool> changed) => _changed = changed;

    public bool IsAvailable => NetworkInterface.GetIsNetworkAvailable();

    public void Start()
    {
        if (_started) return;
        _started = true;
        NetworkChange.NetworkAvailabilityChanged += OnChanged;
        // Pushes the current state at once, since the event only fires on a later change.
        _changed(IsAvailable);
    }

    public void Stop()
    {
        if (!_started) return;
        _started = false;
        NetworkChange.NetworkAvailabilityChanged -= OnChanged;
    }

    public void Dispose() => Stop();

    private void OnChanged(object sender, NetworkAvailabilityEventArgs e) => _changed(e.IsAvailable);
}
