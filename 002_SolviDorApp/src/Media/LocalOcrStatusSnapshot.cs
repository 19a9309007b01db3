/*
 * Plain data copy of the OCR worker's state; WindowsLocalOcrWorker.GetSnapshot fills one under its
 * lock and passes it to StateChanged subscribers.
 */
using SolviDor.Core.Studio;

namespace SolviDor.App.Media;

internal sealed class LocalOcrStatusSnapshot
{
    public bool IsRunning { get; set; }

    public bool IsPausedOnBattery { get; set; }

    public string CurrentFile { get; set; }

    public int QueuedCount { get; set; }

    public int ProcessedCount { get; set; }

    public int SkippedCount { get; set; }

    public int FailedCount { get; set; }

    public string LastError { get; set; }

    public bool PauseOnBattery { get; set; }

    public List<string> OptInFolders { get; set; } = new();
}
