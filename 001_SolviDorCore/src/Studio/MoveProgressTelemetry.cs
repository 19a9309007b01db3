/*
 * Holds a mutable snapshot of one transfer job's progress: running and completion flags, files and
 * bytes moved against totals, speed, percent, an ETA in seconds and status text.
 */
namespace SolviDor.Core.Studio;

public sealed class MoveProgressTelemetry
{
    public string JobId { get; set; }
    public string SpaceName { get; set; }
    public bool IsRunning { get; set; }
    public bool IsComplete { get; set; }
    public bool IsCopy { get; set; }
    public double SpeedMBps { get; set; }
    public double Percent { get; set; }
    public int MovedFiles { get; set; }
    public int TotalFiles { get; set; }
    public long MovedBytes { get; set; }
    public long TotalBytes { get; set; }
    /// <summary>
    /// Tracked apart from MovedBytes, so reclaimed space is reported as its own figure.
    /// </summary>
    public long ReclaimedBytes { get; set; }
    public int EtaSeconds { get; set; }
    public string StatusMessage { get; set; }
    public string CurrentItem { get; set; }
    public string DestLocation { get; set; }
    public string OriginLabel { get; set; }
}
