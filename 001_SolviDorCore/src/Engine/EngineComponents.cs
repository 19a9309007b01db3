/*
 * Declares the seams the sync engine works through: a local change feed with start and stop, a
 * clock, pause and upload-hold control, and event publishing. Time and file watching stay behind
 * interfaces.
 */
namespace SolviDor.Core.Engine;

public interface ILocalChangeSource
{
    void Start(Action<LocalChange> sink);
    void Stop();
}

public enum LocalChangeKind { Created, Changed, Deleted, Renamed, Overflow }

public enum TransferDirection { Up, Down }

/// <summary>
/// Both the current time and waiting go through this interface, so an implementation can control
/// both together.
/// </summary>
public interface IClock
{
    DateTime UtcNow { get; }
    Task DelayAsync(int milliseconds, CancellationToken ct);
}

/// <summary>
/// Reason strings passed to HoldUploads.
/// </summary>
public static class HoldReason
{
    public const string ReadOnly = "read_only";
    public const string Quota = "quota";
    public const string SignIn = "sign_in";
}

public interface IEngineControl
{
    void Pause();
    void Resume();
    void HoldUploads(string reason);
    void ReleaseUploads();
    int PendingCount { get; }
    void Stop();
}

public interface IEngineEvents
{
    void Publish(EngineEvent engineEvent);
}
