/*
 * Holds one transfer history entry: file name, space or folder, size in bytes, UTC timestamp as
 * text and status.
 */
namespace SolviDor.Core.Studio;

public sealed class TransferHistoryEvent
{
    public string Id { get; set; }
    public string Filename { get; set; }
    public string SpaceOrFolder { get; set; }
    public long SizeBytes { get; set; }
    public string TimestampUtc { get; set; }
    public string Status { get; set; }
    public string OriginLabel { get; set; }
}
