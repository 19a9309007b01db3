using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SolviDor.Core.Engine;
using SolviDor.Core.Setup;
using SolviDor.Core.State;

namespace SolviDor.Core.Update {
    /// <summary>One update, exactly as the feed announced it.</summary>
    public sealed class UpdateOffer
    {
        public string Version { get; set; }
        public string FileName { get; set; }
        public string Url { get; set; }
        /// <summary>
        /// Zero or less means the feed gave no usable size, and Check then reports bad_entry.
        /// </summary>
        public long Size { get; set; }
        public string Sha256 { get; set; }
        public string Signature { get; set; }
        /// <summary>The release notes for what this version changes. May be empty, which is legal.</summary>
        public IReadOnlyList<ReleaseNote> Notes { get; set; }
        /// <summary>
        /// The releases up to and including the running version, carried over from the feed result.
        /// </summary>
        public IReadOnlyList<ReleaseNote> EarlierNotes { get; set; }
        /// <summary>Why this entry cannot be applied, or null when it can. Set by
        /// <see cref="ReleaseFeedClient.Check"/>.</summary>
        public string Problem { get; set; }
    }

    public sealed class FeedResult
    {
        public FeedOutcome Outcome { get; set; }
        public UpdateOffer Offer { get; set; }

        /// <summary>The releases up to and including the running version, newest first.</summary>
        public IReadOnlyList<ReleaseNote> EarlierNotes { get; set; }

        /// <summary>
        /// Earlier notes are passed through so the interface can still show history when nothing
        /// newer is offered.
        /// </summary>
        public static FeedResult NoUpdate(IReadOnlyList<ReleaseNote> earlier = null) { var r = new FeedResult();
            r.Outcome = FeedOutcome.None; r.EarlierNotes = earlier; return r; }
        /// <summary>
        /// A failure carries no offer and no earlier notes.
        /// </summary>
        public static FeedResult Failed() { var r = new FeedResult(); r.Outcome = FeedOutcome.Failed; return r; }
    }

    /// <summary>
    /// Reads the Windows entry of the release feed.
    ///
    /// The address of the download is the one the feed handed over, checked against the
    /// feed's own host, port and download route.
    /// </summary>
    public sealed class ReleaseFeedClient : IUpdateFeed
    {
        /// <summary>The file name the version is taken out of.</summary>
        public const string FileNamePattern =
            @"^SolviDor-Windows-Setup-(\d{1,9}\.\d{1,9}\.\d{1,9})\.exe$";

        /// <summary>
        /// Anchored at both ends, so a path prefix or trailing text fails; each version part is one
        /// to nine digits.
        /// </summary>
        static readonly Regex NameShape = new Regex(FileNamePattern, RegexOptions.CultureInvariant);
        /// <summary>
        /// Exactly 64 hex digits, either case; the hash itself is not compared here.
        /// </summary>
        static readonly Regex HashShape = new Regex(@"^[0-9a-fA-F]{64}$", RegexOptions.CultureInvariant);

        readonly HttpClient _http;
        readonly Uri _api;
        readonly bool _allowLoopbackHttp;

        public ReleaseFeedClient(HttpClient http, string apiBase, bool allowLoopbackHttp)
        {
            _http = http;
            // Forcing one trailing slash makes relative paths resolve under the base path instead
            // of replacing its last segment.
            _api = new Uri(apiBase.TrimEnd('/') + "/");
            _allowLoopbackHttp = allowLoopbackHttp;
        }

        public static bool IsSetupFileName(string name, out string version)
        {
            version = null;
            // A null name is refused without running the pattern.
            if (name == null) return false;
            var m = NameShape.Match(name);
            if (!m.Success) return false;
            version = m.Groups[1].Value;
            return true;
        }

        public async Task<FeedResult> CheckAsync(string currentVersion, CancellationToken ct)
        {
            // An unparsable running version cannot be compared, so the check fails before any
            // request is sent.
            if (!VersionCompare.IsValid(currentVersion)) return FeedResult.Failed();

            string body;
            try
            {
                var req = new HttpRequestMessage(HttpMethod.Get, new Uri(_api,
                    "v1/releases/latest?platform=windows&format=setup&current_version="
                    + Uri.EscapeDataString(currentVersion)));
                // TryAddWithoutValidation keeps an unusual version string from throwing while the
                // header is added.
                req.Headers.TryAddWithoutValidation("User-Agent", "SolviDor-Windows/" + currentVersion);

                // The request's own time limit, linked to the caller's token.
                using (var limit = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // Twenty seconds covers both sending and reading the body, because both use
                    // the linked token.
                    limit.CancelAfter(TimeSpan.FromSeconds(20));
                    using (var response = await _http.SendAsync(
                                                req, HttpCompletionOption.ResponseContentRead,
                                                limit.Token).ConfigureAwait(false))
                    {
                        // Any non-success status is a failed check, not an absence of updates.
                        if (!response.IsSuccessStatusCode) return FeedResult.Failed();
                        body = await response.Content.ReadAsStringAsync(limit.Token).ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception e) when (e is HttpRequestException || e is OperationCanceledException
                                      || e is InvalidOperationException) { return FeedResult.Failed(); }

            // An invalid body is treated the same way as a failed request.
            try
            {
                // Read runs while the document is still open, because JsonElement values are
                // invalid once it is disposed.
                using (var doc = JsonDocument.Parse(body))
                    return Read(doc.RootElement, currentVersion);
            }
            catch (JsonException) { return FeedResult.Failed(); }
        }

        FeedResult Read(JsonElement root, string current)
        {
            if (root.ValueKind != JsonValueKind.Object) return FeedResult.Failed();

            // An entry declared for another platform is not an offer.
            var stated = Str(root, "platform");
            // A missing platform field is accepted; only a different stated value is refused,
            // compared case-sensitively.
            if (stated != null && !string.Equals(stated, "windows", StringComparison.Ordinal))
                return FeedResult.NoUpdate();

            // Earlier notes are parsed before the version test so that every later result can
            // carry them.
            var earlier = ReleaseNotes.ParseEarlier(root, current);
            var latest = Str(root, "latest_version");
            // An equal or older latest version, or an unreadable one, means no update.
            if (!VersionCompare.IsValid(latest) || VersionCompare.Compare(latest, current) <= 0)
                return FeedResult.NoUpdate(earlier);

            // A release that is the latest but not flagged as updatable is not offered.
            JsonElement flag;
            // The flag must be the JSON literal true; a string "true" or the number 1 does not
            // count.
            if (!root.TryGetProperty("update_available", out flag)
                || flag.ValueKind != JsonValueKind.True) return FeedResult.NoUpdate(earlier);

            JsonElement pa;
            if (!root.TryGetProperty("platform_artifact", out pa) || pa.ValueKind != JsonValueKind.Object)
                return FeedResult.NoUpdate(earlier);

            // Missing or non-string artifact fields become null, and Check then turns them into a
            // problem code.
            var offer = new UpdateOffer
            {
                Version = latest,
                FileName = Str(pa, "filename"),
                Url = Str(pa, "url"),
                Sha256 = Str(pa, "sha256"),
                Signature = Str(pa, "signature"),
                Notes = ReleaseNotes.Parse(root, current, latest),
                EarlierNotes = earlier
            };
            JsonElement sizeElement;
            long size;
            // A size that is not an integer, or does not fit in a long, leaves Size at zero.
            if (pa.TryGetProperty("size", out sizeElement)
                && sizeElement.ValueKind == JsonValueKind.Number
                && sizeElement.TryGetInt64(out size)) offer.Size = size;

            // An offer is still returned when it has a problem, so the caller can report why it
            // cannot be applied.
            offer.Problem = Check(offer);

            return new FeedResult { Outcome = FeedOutcome.Offer, Offer = offer,
                                    EarlierNotes = earlier };
        }

        /// <summary>
        /// What is wrong with this offer, or null when nothing is.
        ///
        /// The file name has to match the offered version, and the address has to be exactly
        /// the feed's own download route for that file: no other host or port, no user info,
        /// query or fragment.
        /// </summary>
        public string Check(UpdateOffer offer)
        {
            // The name check runs first, so the address check is given a name already known to
            // match the pattern.
            string version;
            if (!IsSetupFileName(offer.FileName, out version)
                || !string.Equals(version, offer.Version, StringComparison.Ordinal))
                return "bad_file_name";

            // The address must end in this exact file name, which ties the download to the name
            // just validated.
            if (!AddressIsOurs(offer.Url, offer.FileName)) return "bad_address";

            // A null hash is tested as an empty string, so it fails the pattern instead of
            // throwing.
            if (offer.Size <= 0 || !HashShape.IsMatch(offer.Sha256 ?? "")
                || string.IsNullOrWhiteSpace(offer.Signature)) return "bad_entry";

            return null;
        }

        bool AddressIsOurs(string address, string fileName)
        {
            Uri uri;
            // Only absolute addresses are accepted, so a relative path cannot inherit the feed's
            // host.
            if (string.IsNullOrEmpty(address) || !Uri.TryCreate(address, UriKind.Absolute, out uri))
                return false;

            // Any user info, query or fragment is rejected, even an empty "?" that leaves one of
            // these non-empty.
            if (!string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query)
                || !string.IsNullOrEmpty(uri.Fragment)) return false;

            // HTTPS, or HTTP to loopback when that is allowed.
            bool https = uri.Scheme == Uri.UriSchemeHttps;
            // Plain HTTP needs both the constructor option and a loopback host.
            bool debugLoopback = _allowLoopbackHttp && uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback;
            if (!https && !debugLoopback) return false;

            // Same host, same port, and exactly the download route for this file.
            if (!string.Equals(uri.Host, _api.Host, StringComparison.OrdinalIgnoreCase)
                || uri.Port != _api.Port) return false;

            // AbsolutePath is the escaped path, so a file name that needs escaping would not
            // compare equal here.
            return string.Equals(uri.AbsolutePath, "/download/" + fileName, StringComparison.Ordinal);
        }

        static string Str(JsonElement element, string name)
        {
            JsonElement e;
            // A property of any other JSON type, including null, reads as absent.
            if (!element.TryGetProperty(name, out e) || e.ValueKind != JsonValueKind.String) return null;
            return e.GetString();
        }
    }
}
