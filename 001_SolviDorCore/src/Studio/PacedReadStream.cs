namespace SolviDor.Core.Studio;

/// <summary>
/// A read-only wrapper that paces an upload to the storage policy's bandwidth limit: each read is
/// reserved on the shared pacer's timeline at the limit in force when it is read.
/// </summary>
public sealed class PacedReadStream(Stream inner, IStoragePolicySource policy, BandwidthPacer pacer, bool ownsInner) : Stream
{
    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => inner.Length;
    public override long Position { get => inner.Position; set => throw new NotSupportedException(); }

    public override int Read(byte[] buffer, int offset, int count)
    {
        var read = inner.Read(buffer, offset, count);
        pacer.PaceAsync(read, Limit, CancellationToken.None).GetAwaiter().GetResult();
        return read;
    }

    public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct)
    {
        var read = await inner.ReadAsync(buffer, offset, count, ct).ConfigureAwait(false);
        await pacer.PaceAsync(read, Limit, ct).ConfigureAwait(false);
        return read;
    }

    private long Limit => policy?.CurrentPolicy?.BandwidthLimitBytesPerSec ?? 0;

    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing && ownsInner) inner.Dispose();
        base.Dispose(disposing);
    }
}
