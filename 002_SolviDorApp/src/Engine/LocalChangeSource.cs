using SolviDor.Core.Engine;

namespace SolviDor.App.Engine;

/// <summary>
/// Watches the sync root and reports every change to the engine as it arrives
/// from the file system watcher.
/// </summary>
public sealed class LocalChangeSource : ILocalChangeSource
{
    /// <summary>
    /// A larger buffer lowers the chance that a burst of changes overflows and loses events;
    /// overflow is still reported below.
    /// </summary>
    public const int BufferBytes = 64 * 1024;

    /// <summary>
    /// Mono's watcher reports a file's rename as Created (new name) and Deleted (old name), in either
    /// order. There every change is held this long, in order, so the two can be paired back into one
    /// Renamed, as Windows reports it.
    /// </summary>
    private const int RenamePairMs = 200;
    private static readonly bool SplitsRenames = Type.GetType("Mono.Runtime") != null;
    /// <summary>Each file's length and write time as last seen: what a file is known by once its old name is gone.</summary>
    private readonly Dictionary<string, (long, DateTime)> _files = new(StringComparer.Ordinal);
    private readonly List<(LocalChange Change, DateTime At)> _held = new();

    private readonly string _root;
    private FileSystemWatcher _watcher;
    private Action<LocalChange> _sink;

    public LocalChangeSource(string root) => _root = root;

    public void Start(Action<LocalChange> sink)
    {
        // The sink is set before events are enabled so no early event is dropped.
        _sink = sink;
        // The watcher constructor throws if the directory is missing, so it is created first.
        Directory.CreateDirectory(_root);
        var watcher = new FileSystemWatcher(_root)
        {
            IncludeSubdirectories = true,
            InternalBufferSize = BufferBytes,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName
                         | NotifyFilters.Size | NotifyFilters.LastWrite,
        };
        watcher.Created += (_, e) => Raise(LocalChangeKind.Created, e.FullPath, null);
        watcher.Changed += (_, e) => Raise(LocalChangeKind.Changed, e.FullPath, null);
        watcher.Deleted += (_, e) => Raise(LocalChangeKind.Deleted, e.FullPath, null);
        watcher.Renamed += (_, e) => Raise(LocalChangeKind.Renamed, e.FullPath, e.OldFullPath);
        // Every watcher error is reported as an overflow with no path, telling the engine to treat
        // individual events as lost.
        watcher.Error += (_, e) => Raise(LocalChangeKind.Overflow, null, null);
        _watcher = watcher;
        if (SplitsRenames)
            foreach (var file in Directory.EnumerateFiles(_root, "*", SearchOption.AllDirectories)) Seen(file);
        watcher.EnableRaisingEvents = true;
    }

    public void Stop()
    {
        var watcher = _watcher;
        // Clearing the field first makes a second Stop a no-op.
        _watcher = null;
        if (watcher == null) return;
        watcher.EnableRaisingEvents = false;
        watcher.Dispose();
    }

    private void Raise(LocalChangeKind kind, string path, string oldPath)
    {
        var change = new LocalChange { Kind = kind, Path = path, OldPath = oldPath };
        if (SplitsRenames)
        {
            Hold(change);
            return;
        }
        // Read once into a local so a concurrent change of the field cannot null it between the
        // check and the call.
        var sink = _sink;
        sink?.Invoke(change);
    }

    private void Hold(LocalChange change)
    {
        lock (_files)
        {
            if (change.Kind == LocalChangeKind.Renamed)
                foreach (var file in _files.Keys.Where(f => f.StartsWith(change.OldPath + "/", StringComparison.Ordinal)).ToList())
                {
                    _files[change.Path + file.Substring(change.OldPath.Length)] = _files[file];
                    _files.Remove(file);
                }
            else if (change.Kind == LocalChangeKind.Changed) Seen(change.Path);
            _held.Add((change, DateTime.UtcNow));
            // Nor does it see what was made in a new folder before it watched it; Windows reports it all.
            if (change.Kind == LocalChangeKind.Created && Directory.Exists(change.Path))
                try
                {
                    foreach (var inner in Directory.EnumerateFileSystemEntries(change.Path, "*", SearchOption.AllDirectories))
                        _held.Add((new LocalChange { Kind = LocalChangeKind.Created, Path = inner }, DateTime.UtcNow));
                }
                catch (IOException) { /* gone again: its delete follows */ }
        }
        Task.Delay(RenamePairMs).ContinueWith(_ => Release());
    }

    /// <summary>
    /// Pairs a held new name with a held old name that is gone and was last seen with the same
    /// length and write time, then passes on, in order, the changes that are paired or old enough.
    /// </summary>
    private void Release()
    {
        // One release at a time, so the changes reach the engine in the order they came.
        lock (_held)
        {
            var ready = new List<LocalChange>();
            lock (_files)
            {
                var gone = _held.Select(h => h.Change)
                    .Where(c => c.Kind == LocalChangeKind.Deleted && _files.ContainsKey(c.Path) && !File.Exists(c.Path)).ToList();
                foreach (var created in gone.Count == 0 ? [] : _held.Select(h => h.Change).Where(c => c.Kind == LocalChangeKind.Created).ToList())
                {
                    var seen = Seen(created.Path);
                    var deleted = gone.FirstOrDefault(d => seen is not null && _files[d.Path] == seen);
                    if (deleted is null) continue;
                    gone.Remove(deleted);
                    _files.Remove(deleted.Path);
                    int old = _held.FindIndex(h => h.Change == deleted), at = _held.FindIndex(h => h.Change == created);
                    // The pair is due at once, in the place of whichever of the two came first.
                    _held[Math.Min(old, at)] = (new LocalChange { Kind = LocalChangeKind.Renamed, Path = created.Path, OldPath = deleted.Path }, DateTime.MinValue);
                    _held.RemoveAt(Math.Max(old, at));
                }
                var due = DateTime.UtcNow.AddMilliseconds(-RenamePairMs);
                for (; _held.Count > 0 && _held[0].At <= due; _held.RemoveAt(0))
                {
                    if (_held[0].Change.Kind == LocalChangeKind.Deleted) _files.Remove(_held[0].Change.Path);
                    ready.Add(_held[0].Change);
                }
            }
            foreach (var change in ready) _sink?.Invoke(change);
        }
    }

    /// <summary>Records a file's length and write time as they are now; null when it is not a file.</summary>
    private (long, DateTime)? Seen(string path)
    {
        var file = new FileInfo(path);
        if (!file.Exists) return null;
        return _files[path] = (file.Length, file.LastWriteTimeUtc);
    }
}
