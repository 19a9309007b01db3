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
        // Read once into a local so a concurrent change of the field cannot null it between the
        // check and the call.
        var sink = _sink;
        sink?.Invoke(new LocalChange { Kind = kind, Path = path, OldPath = oldPath });
    }
}
