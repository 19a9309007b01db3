using SolviDor.App.Engine;
using SolviDor.Core;
using SolviDor.Core.State;

namespace SolviDor.App.Host;

/// <summary>Marks an <see cref="IHostService"/> that the host finds by reflection and starts.</summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
internal sealed class HostServiceAttribute : Attribute
{
}

/// <summary>What the host hands each service when it starts it.</summary>
internal sealed class HostServiceContext
{
    public AppIdentity Identity { get; set; } = null!;
    public ILog Log { get; set; } = NullLog.Instance;
    public EngineHost Engine { get; set; } = null!;
    public WindowServices Services { get; set; } = null!;
    public Bridge Bridge { get; set; } = null!;

    /// <summary>The host's hidden control, whose thread is the UI thread.</summary>
    public Control Ui { get; set; } = null!;

    /// <summary>Studio's transfer counts for the flyout and the tray: staged count, the live move, the unfinished one.</summary>
    public Action<int, LiveTransferInfo?, UnfinishedTransferInfo?>? PublishStudioTransfers { get; set; }

    /// <summary>Runs the action later on the UI thread; dropped once the control is gone.</summary>
    public void RunOnUi(Action action)
    {
        try
        {
            if (Ui is { IsDisposed: false, IsHandleCreated: true }) _ = Ui.BeginInvoke(action);
        }
        catch (InvalidOperationException)
        {
        }
    }
}
