/*
 * Defines the events the engine publishes about listing, transfers, connection state, refusals and
 * platform trouble. Each class here derives from EngineEvent and exposes only get-only values set
 * in its constructor. Subscribers tell events apart by type, and the data-free ones such as
 * Offline or QuotaRefused carry meaning through their type alone.
 */
using SolviDor.Core.Api;

namespace SolviDor.Core.Engine;

public abstract class EngineEvent
{
    /// <summary>
    /// private protected lets only classes in this assembly derive from EngineEvent, so other
    /// assemblies cannot add event kinds.
    /// </summary>
    private protected EngineEvent() { }
}

public sealed class ListingProgress : EngineEvent
{
    public int Count { get; }

    public bool Done { get; }

    public ListingProgress(int count, bool done)
    {
        Count = count;
        Done = done;
    }
}

public sealed class TransferQueued : EngineEvent
{
    public string Name { get; }

    public TransferDirection Direction { get; }

    public long Bytes { get; }

    public TransferQueued(string name, TransferDirection direction, long bytes)
    {
        Name = name;
        Direction = direction;
        Bytes = bytes;
    }
}

public sealed class TransferStarted : EngineEvent
{
    public string Name { get; }

    public TransferDirection Direction { get; }

    /// <summary>
    /// For downloads, HydrationRunner passes the whole file size here, even when only part of the
    /// file is fetched.
    /// </summary>
    public long Bytes { get; }

    public TransferStarted(string name, TransferDirection direction, long bytes)
    {
        Name = name;
        Direction = direction;
        Bytes = bytes;
    }
}

public sealed class TransferProgress : EngineEvent
{
    public string Name { get; }

    public TransferDirection Direction { get; }

    /// <summary>
    /// HydrationRunner computes this from the position reached in the file, capped at 100.
    /// </summary>
    public int Percent { get; }

    public TransferProgress(string name, TransferDirection direction, int percent)
    {
        Name = name;
        Direction = direction;
        Percent = percent;
    }
}

public sealed class TransferFinished : EngineEvent
{
    public string Name { get; }

    public TransferDirection Direction { get; }

    /// <summary>
    /// For downloads this is the number of bytes actually transferred, which is 0 for an empty
    /// request.
    /// </summary>
    public long Bytes { get; }

    public TransferFinished(string name, TransferDirection direction, long bytes)
    {
        Name = name;
        Direction = direction;
        Bytes = bytes;
    }
}

public sealed class TransferFailed : EngineEvent
{
    public string Name { get; }

    public TransferDirection Direction { get; }

    /// <summary>
    /// For downloads this is the whole file size, or 0 when the identity could not be read.
    /// </summary>
    public long Bytes { get; }

    /// <summary>
    /// Local failures such as a short read or a refused platform write are reported as
    /// ApiOutcome.Refused, so Detail is what tells them apart.
    /// </summary>
    public ApiOutcome Outcome { get; }

    public string Detail { get; }

    public TransferFailed(string name, TransferDirection direction, long bytes, ApiOutcome outcome, string detail)
    {
        Name = name;
        Direction = direction;
        Bytes = bytes;
        Outcome = outcome;
        Detail = detail;
    }
}

public sealed class Offline : EngineEvent
{
    public Offline() { }
}

public sealed class Online : EngineEvent
{
    public Online() { }
}

public sealed class Unauthorized : EngineEvent
{
    public Unauthorized() { }
}

public sealed class PlanRequired : EngineEvent
{
    public PlanRequired() { }
}

public sealed class ReadOnlyRefused : EngineEvent
{
    public ReadOnlyRefused() { }
}

public sealed class QuotaRefused : EngineEvent
{
    public QuotaRefused() { }
}

public sealed class PlatformUnavailable : EngineEvent
{
    public int HResult { get; }

    public PlatformUnavailable(int hresult)
    {
        HResult = hresult;
    }
}

public sealed class NeedsAttention : EngineEvent
{
    /// <summary>
    /// A user-facing sentence, for example the low-disk-space message from hydration.
    /// </summary>
    public string Reason { get; }

    public NeedsAttention(string reason)
    {
        Reason = reason;
    }
}

public sealed class FolderKept : EngineEvent
{
    public string Path { get; }

    public FolderKept(string path)
    {
        Path = path;
    }
}
