namespace SolviDor.Core.State;

/// <summary>
/// How many files are moving right now, and an overall picture of the moving part.
/// </summary>
public sealed class TransferCounts
{
    /// <summary>
    /// Each count is written to JSON as given, so a negative value would pass through unchanged.
    /// </summary>
    public int Uploading { get; set; }
    public int Downloading { get; set; }
    public int Waiting { get; set; }

    /// <summary>0 to 100. Null when nothing is moving.</summary>
    public int? Percent { get; set; }

    /// <summary>
    /// Both are null together when the byte totals are unknown, and are written as JSON null, not
    /// zero.
    /// </summary>
    public long? BytesDone { get; set; }
    public long? BytesTotal { get; set; }
}
