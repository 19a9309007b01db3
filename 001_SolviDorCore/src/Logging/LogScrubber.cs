using System;
using System.Text.RegularExpressions;

namespace SolviDor.Core.Logging
{
    /// <summary>
    /// Removes secrets from text before it reaches a diagnostics log.
    ///
    /// A cloud credential and a secret user file both show up in a log, and a log is the first thing
    /// pasted into a bug report.
    /// </summary>
    public sealed class LogScrubber : ILog
    {
        public const string Removed = "[removed]";

        /// <summary>
        /// Each expression is limited to 250 ms, so hostile text cannot stall logging.
        /// </summary>
        private static readonly TimeSpan MatchLimit = TimeSpan.FromMilliseconds(250);

        private static readonly Regex AuthorizationValue = new Regex(
            @"authorization\s*[:=]\s*(?:bearer\s+|basic\s+)?[^\s,;""']+",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, MatchLimit);

        private static readonly Regex BearerValue = new Regex(
            @"\bbearer\s+[A-Za-z0-9._~+/=\-]+",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, MatchLimit);

        private static readonly Regex NamedKeyAndValue = new Regex(
            @"\b(?:access_key_id|secret_access_key|client_secret|api_?key|password)\b\s*[:=]\s*[""']?[^\s,;""']+[""']?",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, MatchLimit);

        // A query parameter that carries a credential. The expression looks backwards for "?" or "&"
        // rather than consuming it, so "https://example.com/cb?token=SECRET" keeps its URL and loses
        // only the secret: consuming the separator would have removed the separator with it.
        private static readonly Regex SignedUrlParameter = new Regex(
            @"(?<=[?&])((?:access_)?token|key|sig|signature|credential|x-amz-[a-z\-]+|expires)=[^&\s""']+",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, MatchLimit);

        private static readonly Regex ProductToken = new Regex(
            @"\bzd[a-z]_[A-Za-z0-9_\-]+",
            RegexOptions.CultureInvariant, MatchLimit);

        private static readonly Regex EmailAddress = new Regex(
            @"[A-Za-z0-9._%+\-]+@[A-Za-z0-9\-]+(?:\.[A-Za-z0-9\-]+)+",
            RegexOptions.CultureInvariant, MatchLimit);

        private static readonly Regex LongKeyRun = new Regex(
            @"[A-Za-z0-9_\-+/=]{40,}",
            RegexOptions.CultureInvariant, MatchLimit);

        private readonly ILog _inner;

        public LogScrubber(ILog inner)
        {
            _inner = inner ?? NullLog.Instance;
        }

        /// <summary>Removes what it can recognise, and never repeats it elsewhere.</summary>
        public static string Scrub(string text)
        {
            // A null message is logged as an empty string, never as null.
            if (string.IsNullOrEmpty(text)) return text ?? "";
            try
            {
                // The order matters: the authorization and named-key rules run before the
                // 40-character rule, so whole "key=value" pairs are removed and not just their
                // long parts.
                string clean = AuthorizationValue.Replace(text, Removed);
                clean = BearerValue.Replace(clean, Removed);
                clean = NamedKeyAndValue.Replace(clean, Removed);
                // Only the value is replaced here, so "?sig=abc&x=1" becomes "?sig=[removed]&x=1".
                clean = SignedUrlParameter.Replace(clean, "$1=" + Removed);
                clean = ProductToken.Replace(clean, Removed);
                clean = EmailAddress.Replace(clean, Removed);
                clean = LongKeyRun.Replace(clean, Removed);
                return clean;
            }
            catch (RegexMatchTimeoutException)
            {
                // On a timeout the whole message is dropped, because a half-scrubbed text could
                // still hold a secret.
                return Removed;
            }
        }

        public void Info(string message) { _inner.Info(Scrub(message)); }
        public void Warn(string message) { _inner.Warn(Scrub(message)); }
        public void Error(string message) { _inner.Error(Scrub(message)); }

        public void Error(string message, Exception exception)
        {
            // Only the exception's type name is logged, because its message text could hold
            // secrets.
            _inner.Error(Scrub(message) + ": " + TypeOf(exception)); // the exception's own text is never logged here
        }

        public void Warn(string message, Exception exception)
        {
            _inner.Warn(Scrub(message) + ": " + TypeOf(exception));
        }

        private static string TypeOf(Exception exception)
        {
            return exception == null ? "no exception" : exception.GetType().Name;
        }
    }
}
