using System.Text;
using SolviDor.App.Platform;
using SolviDor.Core;
using SolviDor.Core.Platform;
using SolviDor.Core.Studio;

namespace SolviDor.App.Engine;

/// <summary>
/// Concrete <see cref="IStoragePolicySource"/> for the native Windows host.
///
/// The source has three duties:
/// <list type="bullet">
///   <item>Cache the latest <see cref="StoragePolicySnapshot"/> built from
///     Studio storage settings, read from the settings file by
///     <see cref="ReloadFromDisk"/> and republished by
///     <see cref="UpdateFromSettings"/> on every save.</item>
///   <item>Probe the sync-folder volume for free space via
///     <see cref="GetSyncDriveFreeBytes"/>; it returns <c>null</c> when
///     the volume is gone.</item>
///   <item>Sum and evict hydrated placeholders: <see cref="GetHydratedCacheBytes"/>
///     returns their byte sum, and <see cref="EvictOldestCachePlaceholders"/>
///     dehydrates them oldest-first (last-access UTC ascending) up to the
///     engine's requested target.</item>
/// </list>
/// </summary>
public sealed class WindowsStoragePolicySource : IStoragePolicySource
{
    /// <summary>
    /// Win32 attributes the placeholder scan skips: offline, recall-on-open,
    /// pinned and recall-on-data-access.
    /// </summary>
    private const uint SkipAttributeMask = 0x4C1000u;

    private readonly string _syncRoot;
    private readonly string _settingsFilePath;
    private readonly ILog _log;
    private readonly object _lock = new();
    /// <summary>
    /// Unlimited until the first load, so a failed read leaves no cap in force.
    /// </summary>
    private StoragePolicySnapshot _current = StoragePolicySnapshot.Unlimited;

    /// <param name="identity">
    /// Carries the sync-root folder used for free-space and cache probes, and the
    /// data folder that holds the Studio storage settings.
    /// </param>
    /// <param name="log">Where the walker records diagnostics; <c>null</c> discards them.</param>
    public WindowsStoragePolicySource(AppIdentity identity, ILog log = null)
    {
        if (identity == null) throw new ArgumentNullException(nameof(identity));
        _syncRoot = identity.SyncRootFolder;
        _settingsFilePath = Path.Combine(identity.DataFolder, "studio", "storage-settings.json");
        _log = log ?? NullLog.Instance;
        // Loaded in the constructor so CurrentPolicy is meaningful before the first engine run.
        ReloadFromDisk();
    }

    /// <inheritdoc />
    public StoragePolicySnapshot CurrentPolicy
    {
        get { lock (_lock) return _current; }
    }

    /// <summary>
    /// Rebuild the cached snapshot from the Studio storage settings file. A
    /// missing file yields the parser's defaults.
    /// </summary>
    public void ReloadFromDisk()
    {
        try
        {
            var text = File.Exists(_settingsFilePath)
                ? File.ReadAllText(_settingsFilePath, Encoding.UTF8)
                : null;
            var settings = AccountSettingsParityLogic.ParseStorageSettings(text);
            UpdateFromSettings(settings);
        }
        catch (Exception e)
        {
            // On failure the previous snapshot stays in place.
            _log.Warn("storage-policy: failed to read settings (" + e.GetType().Name + ")");
        }
    }

    /// <summary>
    /// Replace the cached snapshot from a freshly parsed Studio settings object.
    /// </summary>
    public void UpdateFromSettings(StudioStorageSettings settings)
    {
        var snapshot = StoragePolicySnapshot.FromSettings(settings);
        // Built outside the lock; only the reference swap is locked, so readers never see a
        // partial snapshot.
        lock (_lock) _current = snapshot;
    }

    /// <inheritdoc />
    public long? GetSyncDriveFreeBytes()
    {
        try
        {
            if (string.IsNullOrWhiteSpace(_syncRoot)) return null;
            var root = Path.GetPathRoot(_syncRoot);
            if (string.IsNullOrEmpty(root)) return null;
            var info = new DriveInfo(root);
            if (!info.IsReady) return null;
            return info.AvailableFreeSpace;
        }
        catch (Exception)
        {
            // Any failure reads as an unknown volume, never as zero free bytes.
            return null;
        }
    }

    /// <inheritdoc />
    public long? GetHydratedCacheBytes()
    {
        try
        {
            if (string.IsNullOrWhiteSpace(_syncRoot) || !Directory.Exists(_syncRoot)) return null;
            long total = 0L;
            foreach (var candidate in ScanHydratedInSyncPlaceholders())
            {
                total += candidate.SizeBytes;
            }
            return total;
        }
        catch (Exception)
        {
            // null means the size could not be measured, which is distinct from an empty cache at
            // 0.
            return null;
        }
    }

    /// <inheritdoc />
    public int EvictOldestCachePlaceholders(long targetBytesToFree)
    {
        // Zero or negative targets free nothing and skip the scan entirely.
        if (targetBytesToFree <= 0) return 0;
        if (string.IsNullOrWhiteSpace(_syncRoot) || !Directory.Exists(_syncRoot)) return 0;

        var candidates = ScanHydratedInSyncPlaceholders();
        if (candidates.Count == 0) return 0;

        candidates.Sort((a, b) =>
        {
            int cmp = a.LastAccessUtc.CompareTo(b.LastAccessUtc);
            if (cmp != 0) return cmp;
            cmp = a.LastWriteUtc.CompareTo(b.LastWriteUtc);
            if (cmp != 0) return cmp;
            return string.Compare(a.FullPath, b.FullPath, StringComparison.OrdinalIgnoreCase);
        });

        int evicted = 0;
        long freed = 0L;
        foreach (var candidate in candidates)
        {
            // The target is checked before each file, so the last eviction may overshoot it; with
            // a target of 100 and sizes 80 and 50, both go and 130 bytes are freed.
            if (freed >= targetBytesToFree) break;
            var result = WindowsCloudFilesPlatform.DehydratePlaceholder(candidate.FullPath, _log);
            // A failed dehydration is skipped and the next file is tried, so fewer bytes than
            // asked may be freed.
            if (result.IsOk)
            {
                evicted++;
                freed += candidate.SizeBytes;
            }
        }
        return evicted;
    }

    /// <summary>
    /// Walk the sync folder and return every non-empty, non-skipped file whose
    /// placeholder state is hydrated, with the byte length, last-access UTC and
    /// last-write UTC the eviction order needs. Ties on last access break to last
    /// write and then to full path so the order stays deterministic.
    /// </summary>
    private List<CacheCandidate> ScanHydratedInSyncPlaceholders()
    {
        var found = new List<CacheCandidate>();
        // An explicit stack keeps deep trees off the call stack; the visit order does not matter
        // because the caller sorts.
        var queue = new Stack<DirectoryInfo>();
        queue.Push(new DirectoryInfo(_syncRoot));

        while (queue.Count > 0)
        {
            var directory = queue.Pop();
            System.Collections.Generic.IEnumerable<FileSystemInfo> children;
            try { children = directory.EnumerateFileSystemInfos(); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }

            foreach (var child in children)
            {
                FileAttributes attributes;
                try { attributes = child.Attributes; }
                catch (Exception) { continue; }

                if ((attributes & FileAttributes.Directory) != 0)
                {
                    // Reparse-point directories are not entered, so the scan stays inside the sync
                    // folder.
                    if (child.LinkTarget == null) queue.Push((DirectoryInfo)child);
                    continue;
                }

                // The attribute check is cheap and runs before the Cloud Files state query.
                if ((attributes & (FileAttributes)SkipAttributeMask) != 0) continue;

                var state = WindowsCloudFilesPlatform.ReadPlaceholderState(child.FullName, _log);
                if (state != PlaceholderState.PlaceholderHydratedInSync) continue;

                try
                {
                    var info = (FileInfo)child;
                    long length = info.Length;
                    // Empty files free nothing when dehydrated, so they are left out.
                    if (length <= 0) continue;
                    found.Add(new CacheCandidate
                    {
                        FullPath = info.FullName,
                        SizeBytes = length,
                        LastAccessUtc = info.LastAccessTimeUtc,
                        LastWriteUtc = info.LastWriteTimeUtc,
                    });
                }
                catch (Exception)
                {
                    // A file that changed under the walk is skipped.
                }
            }
        }

        return found;
    }

    private sealed class CacheCandidate
    {
        public string FullPath;
        public long SizeBytes;
        public DateTime LastAccessUtc;
        public DateTime LastWriteUtc;
    }
}
