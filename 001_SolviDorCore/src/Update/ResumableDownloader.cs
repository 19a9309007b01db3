using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using SolviDor.Core.Engine;
using SolviDor.Core.Setup;
using SolviDor.Core.State;

namespace SolviDor.Core.Update {
    /// <summary>
    /// Downloads an update, resuming an interrupted download over a few attempts.
    ///
    /// The partial file is the checkpoint: each attempt resumes from its length. A partial
    /// file longer than the declared size is deleted and the download starts over.
    /// </summary>
    public sealed class ResumableDownloader : IUpdateDownloader
    {
        /// <summary>
        /// Each attempt resumes from what is on disk, so three attempts can add up to one full
        /// file.
        /// </summary>
        public const int MaxAttempts = 3;
        const int BufferSize = 81920;

        readonly HttpClient _http;
        readonly IClock _clock;
        readonly IUpdateFiles _files;

        public ResumableDownloader(HttpClient http, IClock clock, IUpdateFiles files)
        {
            _http = http;
            _clock = clock;
            _files = files;
        }

        public async Task<DownloadOutcome> DownloadAsync(UpdateOffer offer, string partPath,
                                                         Action<long> progress, CancellationToken ct)
        {
            var expected = offer.Size;
            _files.EnsureFolder(Path.GetDirectoryName(partPath));

            for (var attempt = 1; attempt <= MaxAttempts; attempt++)
            {
                if (ct.IsCancellationRequested) return DownloadOutcome.Cancelled;
                try
                {
                    // The file length is read again at the start of every attempt, because an
                    // earlier attempt may have written part of it or deleted it.
                    var existing = _files.Exists(partPath) ? _files.Length(partPath) : 0L;
                    // A file already of the declared size counts as complete and is not downloaded
                    // again; its content is not hashed here.
                    if (existing == expected) return DownloadOutcome.Complete;
                    // A file longer than expected cannot be continued, so it is deleted and this
                    // attempt starts from zero.
                    if (existing > expected) { _files.Delete(partPath); existing = 0; }

                    using (var request = new HttpRequestMessage(HttpMethod.Get, offer.Url))
                    {
                        // An open-ended range asks for everything from the held length onward, for
                        // example "bytes=1000-".
                        if (existing > 0)
                            request.Headers.Range = new RangeHeaderValue(existing, null);

                        using (var response = await _http.SendAsync(request,
                                   HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
                        {
                            // A 416 reply leaves nothing to resume from. The file is deleted so
                            // the next attempt starts clean.
                            if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                            {
                                // The held file is unusable: drop it and say this attempt failed.
                                _files.Delete(partPath);
                                throw new IOException("the range was refused");
                            }

                            response.EnsureSuccessStatusCode();

                            // A server may ignore the range and send the whole file with status
                            // 200. The transfer counts as resumed only when the 206 range starts
                            // exactly at the held length.
                            var resumed = existing > 0
                                && response.StatusCode == HttpStatusCode.PartialContent
                                && response.Content.Headers.ContentRange != null
                                && response.Content.Headers.ContentRange.From == existing;

                            // When not resumed, the sink is opened to overwrite, so counting
                            // starts from zero.
                            var held = resumed ? existing : 0L;

                            // A body whose declared length would run past the expected size is refused.
                            var length = response.Content.Headers.ContentLength;
                            // The declared length is checked before reading, but a missing length
                            // falls back to the check made for each chunk.
                            if (length != null && held + length.Value > expected)
                            {
                                _files.Delete(partPath);
                                return DownloadOutcome.TooLarge;
                            }

                            using (var body = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
                            using (var sink = _files.OpenWrite(partPath, resumed))
                            {
                                var buffer = new byte[BufferSize];
                                var lastPercent = -1;
                                int read;
                                while ((read = await body.ReadAsync(buffer, 0, buffer.Length, ct)
                                                  .ConfigureAwait(false)) > 0)
                                {
                                    // Checked before the bytes are written.
                                    if (held + read > expected)
                                    {
                                        // The sink is closed first, so the delete does not fail on
                                        // a file that is still open.
                                        sink.Dispose();
                                        _files.Delete(partPath);
                                        return DownloadOutcome.TooLarge;
                                    }

                                    await sink.WriteAsync(buffer, 0, read, ct).ConfigureAwait(false);
                                    held += read;
                                    // With an expected size of 500 and 123 bytes held, percent is
                                    // 24; progress is reported only when that whole number
                                    // changes.
                                    var percent = expected > 0 ? (int)(held * 100 / expected) : 0;
                                    if (percent != lastPercent)
                                    {
                                        lastPercent = percent;
                                        if (progress != null) progress(held);
                                    }
                                }
                            }
                        }
                    }

                    // A stream that ends short falls through to the backoff and the next attempt.
                    if (_files.Length(partPath) == expected) return DownloadOutcome.Complete;
                    // A stream that ended without error but short is an interruption: retry;
                    // the next attempt resumes from what is on disk.
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    return DownloadOutcome.Cancelled;
                }
                catch (Exception e) when (e is HttpRequestException || e is IOException || e is OperationCanceledException)
                {
                    // Fall through to the wait and the next attempt: the partial file on disk is
                    // the next attempt's starting point.
                }

                // Waits are 1.5 s and then 3 s, with no wait after the last attempt.
                if (attempt < MaxAttempts)
                {
                    // Back off a little. A wait that is cancelled is a cancel.
                    try { await _clock.DelayAsync(attempt * 1500, ct).ConfigureAwait(false); }
                    catch (OperationCanceledException) { return DownloadOutcome.Cancelled; }
                }
            }

            // Every attempt ended short or in error. Whatever part is on disk is left there.
            return DownloadOutcome.Stopped;
        }
    }
}
