/*
 * Declares the two network steps of updating. The feed is checked against the current version, and
 * a download of an offer is written to a part path, reporting progress as byte counts.
 */
using System.Text.Json;

namespace SolviDor.Core.Update;

public enum DownloadOutcome { Complete, Stopped, TooLarge, Cancelled }

public interface IUpdateDownloader
{
    Task<DownloadOutcome> DownloadAsync(UpdateOffer offer, string partPath,
        Action<long> progress, CancellationToken ct);
}

public interface IUpdateFeed
{
    Task<FeedResult> CheckAsync(string currentVersion, CancellationToken ct);
}
