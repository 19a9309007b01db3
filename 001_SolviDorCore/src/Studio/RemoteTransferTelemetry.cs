namespace SolviDor.Core.Studio;

/// <summary>
/// Portable, presentation-free snapshot of one in-flight transfer to a remote device, kept as a small,
/// plain-data shape so hosts (and tests) can construct and inspect it.
/// </summary>
public sealed class RemoteTransferTelemetry
{
    /// <summary>Label for the remote the data is being copied to.</summary>
    public string? DeviceName { get; set; }

    /// <summary>Label for the space being copied into, when available.</summary>
    public string? SpaceName { get; set; }

    /// <summary>Destination folder on the remote.</summary>
    public string? DestLocation { get; set; }

    /// <summary>True while the transfer is running.</summary>
    public bool IsRunning { get; set; }

    /// <summary>Transfer speed in MB/s; 0 when not measured yet.</summary>
    public double SpeedMBps { get; set; }

    /// <summary>Percent complete across the transfer, 0–100.</summary>
    public double Percent { get; set; }

    /// <summary>How many items have fully completed so far in this transfer.</summary>
    public int MovedFiles { get; set; }

    /// <summary>The total number of items this transfer is moving; 0 when unknown/not yet computed.</summary>
    public int TotalFiles { get; set; }

    /// <summary>Bytes transferred so far.</summary>
    public long MovedBytes { get; set; }

    /// <summary>Total bytes of the transfer.</summary>
    public long TotalBytes { get; set; }

    /// <summary>Estimated seconds remaining; 0 when not measured yet.</summary>
    public int EtaSeconds { get; set; }
}
