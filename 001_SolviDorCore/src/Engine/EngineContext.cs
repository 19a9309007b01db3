using System;
using System.Collections.Generic;
using SolviDor.Core.Api;
using SolviDor.Core.Platform;
using SolviDor.Core.Studio;

namespace SolviDor.Core.Engine;

/// <summary>
/// State shared by the runners. Claimed paths are kept case-insensitively, so
/// a second spelling of the same path is noticed rather than stored twice
/// under one name.
///
/// Connection state lives here so a change between online and offline is
/// raised once, whichever runner saw it.
/// </summary>
internal sealed class EngineContext
{
    public readonly ICloudFilesPlatform Platform;
    public readonly ILocalFileSystem Fs;
    public readonly IVaultApi Api;
    public readonly IEngineEvents Events;
    public readonly ILog Log;
    public readonly IClock Clock;
    public readonly string SyncRoot;
    public readonly IStoragePolicySource Policy;
    public readonly BandwidthPacer Pacer;

    /// <summary>The knowledge store — what the vault and the drive agree about.</summary>
    public readonly KnownEntries Known = new KnownEntries();

    private readonly object _lock = new object();
    /// <summary>
    /// Keyed ignoring case but stores the exact spelling, so "Docs/x" and "docs/x" land on one key
    /// and TryClaim can compare spellings.
    /// </summary>
    private readonly Dictionary<string, string> _fold = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _skipped = new HashSet<string>(StringComparer.Ordinal);
    private readonly HashSet<string> _adoptCandidates = new HashSet<string>(StringComparer.Ordinal);
    private readonly HashSet<string> _adoptBlocked = new HashSet<string>(StringComparer.Ordinal);
    private readonly HashSet<string> _raised = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Ignores case, so a move announced with one casing is matched by a rename reported with
    /// another.
    /// </summary>
    private readonly HashSet<string> _expectedMoves = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private bool _online = true;

    public EngineContext(ICloudFilesPlatform platform, ILocalFileSystem fs, IVaultApi api,
        IEngineEvents events, ILog log, IClock clock, string syncRoot,
        IStoragePolicySource policy = null, BandwidthPacer pacer = null)
    {
        Platform = platform;
        Fs = fs;
        Api = api;
        Events = events;
        Log = log ?? NullLog.Instance;
        Clock = clock;
        // Trailing separators are trimmed so a root given with or without them maps paths the same
        // way.
        SyncRoot = syncRoot.TrimEnd('\\', '/');
        Policy = policy ?? NullStoragePolicySource.Instance;
        Pacer = pacer ?? new BandwidthPacer();
    }

    public int SkippedCount { get { lock (_lock) return _skipped.Count; } }

    public IReadOnlyCollection<string> AdoptCandidates { get { lock (_lock) return new List<string>(_adoptCandidates); } }

    public void Publish(EngineEvent engineEvent)
    {
        // A throwing subscriber must not break the runner that published; the failure is only
        // logged by type name.
        try { Events.Publish(engineEvent); }
        catch (Exception ex) { Log.Error("an event subscriber failed: " + ex.GetType().Name); }
    }

    /// <summary>Raise each attention event once per engine run, not once per item hit.</summary>
    public void RaiseOnce(string key, string reason)
    {
        lock (_lock)
        {
            // Keys are never removed, so each key raises at most once for the life of this
            // context.
            if (!_raised.Add(key))
                return;
        }
        // Published outside the lock so a subscriber calling back into the context cannot
        // deadlock.
        Publish(new NeedsAttention(reason));
    }

    public string LocalOf(string vaultPath)
    {
        MapResult mapped = VaultPathMapper.ToLocal(SyncRoot, vaultPath);
        return mapped.Ok ? mapped.Path : null;
    }

    public MapResult VaultOf(string localFullPath)
    {
        return VaultPathMapper.ToVault(SyncRoot, localFullPath);
    }

    /// <summary>
    /// Records a path against every fold of its name. Returns false if any
    /// component collides with a different name already placed.
    /// </summary>
    public bool TryClaim(string vaultPath)
    {
        // "a/b/c" is checked as "a", "a/b" and "a/b/c"; each must be unplaced or already placed
        // with the same spelling.
        string[] parts = vaultPath.Split('/');
        lock (_lock)
        {
            string acc = "";
            var pending = new List<KeyValuePair<string, string>>();
            foreach (string part in parts)
            {
                acc = acc.Length == 0 ? part : acc + "/" + part;
                if (_fold.TryGetValue(acc, out string existing))
                {
                    if (string.Equals(existing, acc, StringComparison.Ordinal))
                        continue;
                    // Nothing from this call has been stored yet, so a refused path leaves no
                    // partial claim behind.
                    return false;
                }
                pending.Add(new KeyValuePair<string, string>(acc, acc));
            }
            foreach (var pair in pending)
                _fold[pair.Key] = pair.Value;
            return true;
        }
    }

    public void NoteSkipped(string vaultPath)
    {
        lock (_lock)
        {
            // Null is counted under the empty string; the warning is logged only when a new name
            // is added.
            if (_skipped.Add(vaultPath ?? ""))
                Log.Warn("skipped names so far: " + _skipped.Count);
        }
    }

    /// <summary>A file that exists only on disk, held for explicit adoption.</summary>
    public void NoteAdoptCandidate(string vaultPath)
    {
        lock (_lock) _adoptCandidates.Add(vaultPath);
    }

    public bool IsAdoptCandidate(string vaultPath)
    {
        lock (_lock) return _adoptCandidates.Contains(vaultPath);
    }

    public void RemoveAdoptCandidate(string vaultPath)
    {
        lock (_lock)
        {
            _adoptCandidates.Remove(vaultPath);
            // Clearing the blocked mark too keeps a path from staying blocked once it is no longer
            // a candidate.
            _adoptBlocked.Remove(vaultPath);
        }
    }

    /// <summary>A candidate that could not be adopted.</summary>
    public void NoteAdoptBlocked(string vaultPath)
    {
        lock (_lock) _adoptBlocked.Add(vaultPath);
    }

    public bool IsAdoptBlocked(string vaultPath)
    {
        lock (_lock) return _adoptBlocked.Contains(vaultPath);
    }

    public void ReportPlatform(PlatformResult result)
    {
        // Reports only the first failure; later results are dropped, and the flag is never cleared
        // here.
        if (PlatformDown)
            return;
        PlatformDown = true;
        Publish(new PlatformUnavailable(result.HResult));
    }

    public volatile bool PlatformDown;

    public void ObservedOutcome(ApiOutcome outcome)
    {
        bool raiseOffline = false;
        bool raiseOnline = false;
        // Any outcome other than Offline counts as proof of being online, so refusals also end the
        // offline state.
        lock (_lock)
        {
            if (outcome == ApiOutcome.Offline)
            {
                if (_online)
                {
                    _online = false;
                    raiseOffline = true;
                }
            }
            else if (!_online)
            {
                _online = true;
                raiseOnline = true;
            }
        }
        // Events are published after the lock is released; only a transition raises one, not every
        // outcome.
        if (raiseOffline)
            Publish(new Offline());
        if (raiseOnline)
            Publish(new Online());
    }

    public bool IsRefusal(ApiOutcome outcome)
    {
        // These four are answers from the vault, not connection failures; any other non-Ok outcome
        // is not a refusal.
        return outcome == ApiOutcome.Unauthorized || outcome == ApiOutcome.PlanRequired
            || outcome == ApiOutcome.ReadOnly || outcome == ApiOutcome.QuotaExceeded;
    }

    public void PublishRefusal(ApiOutcome outcome)
    {
        switch (outcome)
        {
            case ApiOutcome.Unauthorized: Publish(new Unauthorized()); break;
            case ApiOutcome.PlanRequired: Publish(new PlanRequired()); break;
            case ApiOutcome.ReadOnly: Publish(new ReadOnlyRefused()); break;
            case ApiOutcome.QuotaExceeded: Publish(new QuotaRefused()); break;
        }
    }

    public void ExpectMove(string from, string to)
    {
        // The newline joins the pair into one key; "a" to "b" and "b" to "a" are different keys.
        lock (_lock)
            _expectedMoves.Add(from + "\n" + to);
    }

    /// <summary>
    /// Removes a move that was announced but never made. Leaving it would
    /// let a later, unrelated move between the same two paths be mistaken
    /// for the announced one.
    /// </summary>
    public void CancelExpectedMove(string from, string to)
    {
        lock (_lock)
            _expectedMoves.Remove(from + "\n" + to);
    }

    /// <summary>True if this rename is one the engine made itself.</summary>
    public bool ConsumeExpectedMove(string from, string to)
    {
        // Removing on match means each announced move suppresses exactly one rename event.
        lock (_lock)
            return _expectedMoves.Remove(from + "\n" + to);
    }

    /// <summary>
    /// Forgets every announced move whose rename has not arrived. Both names
    /// then go through the ordinary handlers.
    /// </summary>
    public void ClearExpectations()
    {
        lock (_lock)
            _expectedMoves.Clear();
    }
}
