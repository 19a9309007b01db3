/*
 * Caches the token from an ICredentialStore for 30 seconds, so repeated Current calls do not hit
 * the store each time. A lock serialises reads, refreshes and Invalidate.
 */
using SolviDor.Core.Api;
using SolviDor.Core.SignIn;

namespace SolviDor.App.Credentials;

public sealed class CredentialTokenSource : ITokenSource
{
    public const int CacheMilliseconds = 30_000;

    private readonly ICredentialStore _store;
    private readonly object _lock = new();
    private string? _cached;
    private long _cachedAt;
    private bool _hasCache;

    public CredentialTokenSource(ICredentialStore store)
    {
        _store = store;
    }

    public string? Current()
    {
        lock (_lock)
        {
            var now = Environment.TickCount64;
            // TickCount64 is a monotonic millisecond count, so wall-clock changes do not affect
            // expiry. A value cached at tick 1000 is reused through tick 30999.
            if (_hasCache && now - _cachedAt < CacheMilliseconds)
                return _cached;

            var result = _store.Read();
            if (result.Outcome == ReadOutcome.Found)
            {
                _cached = result.Value;
                _cachedAt = now;
                _hasCache = true;
                return _cached;
            }

            // Only Found results are cached; a miss or error clears the cache, so the next call
            // reads the store again.
            _cached = null;
            _hasCache = false;
            return null;
        }
    }

    public void Invalidate()
    {
        lock (_lock)
        {
            _cached = null;
            _hasCache = false;
        }
    }
}
