using System;
using System.Collections.Generic;
using System.Linq;

namespace SolviDor.Core.Engine;

/// <summary>
/// Copy of every item the drive already holds as a placeholder, kept so the
/// engine can tell a removal it caused itself from one made on the remote
/// side.
///
/// Every path stored here is the vault path. Adding a file or folder also
/// records each of its parent folders. Entries handed out are copies, so a
/// caller cannot change the stored state.
/// </summary>
public sealed class KnownEntries
{
    private readonly object _lock = new object();
    /// <summary>
    /// Ordinal keys, so two paths differing only in case are two separate entries here.
    /// </summary>
    private readonly Dictionary<string, KnownEntry> _map = new Dictionary<string, KnownEntry>(StringComparer.Ordinal);

    public int Count
    {
        get { lock (_lock) return _map.Count; }
    }

    public bool Contains(string path)
    {
        lock (_lock) return _map.ContainsKey(path);
    }

    public void SetFile(string path, long size, DateTime? modified)
    {
        lock (_lock)
        {
            _map[path] = new KnownEntry { Path = path, Size = size, ModifiedUtc = modified };
            // Parents are recorded with the file, so a later IsFolder check on any ancestor
            // succeeds without a listing of that folder.
            AddAncestors(path);
        }
    }

    public void SetFolder(string path)
    {
        lock (_lock)
        {
            AddFolder(path);
            AddAncestors(path);
        }
    }

    /// <summary>The zero-length carrier standing in for an empty folder.</summary>
    public void SetMarker(string folder, long size)
    {
        lock (_lock)
        {
            // The marker sits inside the folder, so removing the folder with RemoveTree also
            // removes its marker.
            string marker = folder + "/.keep";
            _map[marker] = new KnownEntry { Path = marker, IsMarker = true, Size = size };
            AddFolder(folder);
            AddAncestors(folder);
        }
    }

    public bool TryGet(string path, out KnownEntry entry)
    {
        lock (_lock)
        {
            if (_map.TryGetValue(path, out KnownEntry found))
            {
                entry = Clone(found);
                return true;
            }
        }
        // Set outside the lock because nothing stored is read; a miss always hands back null.
        entry = null;
        return false;
    }

    public bool IsFolder(string path)
    {
        // A missing path counts as not a folder, as does a file or marker entry.
        lock (_lock) return _map.TryGetValue(path, out KnownEntry e) && e.IsFolder;
    }

    public bool Remove(string path)
    {
        lock (_lock) return _map.Remove(path);
    }

    public IReadOnlyList<KnownEntry> FilesUnder(string folder)
    {
        string prefix = folder + "/";
        lock (_lock)
        {
            // Markers are not folders, so they are included; only folder entries are left out.
            return _map.Values.Where(e => !e.IsFolder && e.Path.StartsWith(prefix, StringComparison.Ordinal))
                              .Select(Clone).ToList();
        }
    }

    public void RemoveTree(string folder)
    {
        string prefix = folder + "/";
        lock (_lock)
        {
            // The key list is copied first because removing from a dictionary while enumerating
            // its keys throws.
            foreach (string path in _map.Keys.Where(k => k == folder || k.StartsWith(prefix, StringComparison.Ordinal)).ToList())
                _map.Remove(path);
        }
    }

    /// <summary>
    /// Only the entry at the old path moves; entries below a moved folder keep their old paths.
    /// </summary>
    public void Move(string from, string to)
    {
        lock (_lock)
        {
            // An unknown source is ignored, leaving the target untouched.
            if (!_map.TryGetValue(from, out KnownEntry e))
                return;
            _map.Remove(from);
            // The stored object itself is re-keyed rather than cloned; callers only ever hold
            // clones, so none see the change.
            e.Path = to;
            _map[to] = e;
            AddAncestors(to);
        }
    }

    public IReadOnlyList<string> AllPaths()
    {
        lock (_lock) return _map.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList();
    }

    private void AddFolder(string path)
    {
        // An existing entry is never overwritten, so a file entry at this path stays a file.
        if (!_map.TryGetValue(path, out var existing))
            _map[path] = new KnownEntry { Path = path, IsFolder = true };
    }

    private void AddAncestors(string path)
    {
        string parent = VaultPathMapper.ParentOf(path);
        // Stops at the top level, where the parent is empty; "a/b/c" adds "a/b" then "a".
        while (parent.Length > 0)
        {
            AddFolder(parent);
            parent = VaultPathMapper.ParentOf(parent);
        }
    }

    private static KnownEntry Clone(KnownEntry e)
    {
        return new KnownEntry
        {
            Path = e.Path,
            IsFolder = e.IsFolder,
            IsMarker = e.IsMarker,
            Size = e.Size,
            ModifiedUtc = e.ModifiedUtc
        };
    }
}
