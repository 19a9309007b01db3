/*
 * Finds cloud-sync folders in the user profile, Dropbox's configured folder and non-system drives,
 * and keeps a saved set of source ids that are enabled for indexing. It also builds and searches a
 * capped index of file titles and short text snippets from those sources. The constructor loads
 * both JSON files once. DiscoverLocalSources reports each source with its enabled flag, link
 * status and passage count. RebuildShadowIndex walks the enabled sources and replaces the whole
 * index. Every read or write of the enabled set and the passage list happens under _lock,
 * including the file saves.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using SolviDor.Core.Studio;

namespace SolviDor.App.Studio;

internal sealed class ConnectedSourcesManager
{
    private readonly string _enabledFile;
    private readonly string _indexFile;
    private readonly string _syncRootPath;
    private readonly string _driveFolderName;
    private readonly object _lock = new();
    /// <summary>
    /// Ids look like "cloudstorage:&lt;label&gt;" and are matched case-insensitively, so
    /// "cloudstorage:Box" and "cloudstorage:box" are the same entry.
    /// </summary>
    private HashSet<string> _enabledIds = new(StringComparer.OrdinalIgnoreCase);
    private List<ShadowIndexPassage> _passages = new();
    /// <summary>
    /// Set on the first Load so that later calls return without reading the files again.
    /// </summary>
    private bool _loaded;

    public ConnectedSourcesManager(string configDir, string syncRootPath, string driveFolderName)
    {
        Directory.CreateDirectory(configDir);
        _enabledFile = Path.Combine(configDir, "connected-sources.json");
        _indexFile = Path.Combine(configDir, "shadow-search-index.json");
        _syncRootPath = syncRootPath ?? "";
        _driveFolderName = driveFolderName ?? "Primary Drive";
        Load();
    }

    private void Load()
    {
        lock (_lock)
        {
            if (_loaded) return;
            // Set before reading, so a corrupt file is not retried; a parse failure leaves the
            // empty defaults in place.
            _loaded = true;
            if (File.Exists(_enabledFile))
            {
                try
                {
                    var list = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(_enabledFile));
                    if (list != null) _enabledIds = new HashSet<string>(list, StringComparer.OrdinalIgnoreCase);
                }
                catch { }
            }
            if (File.Exists(_indexFile))
            {
                try
                {
                    _passages = JsonSerializer.Deserialize<List<ShadowIndexPassage>>(File.ReadAllText(_indexFile)) ?? new();
                }
                catch { }
            }
        }
    }

    public List<ConnectedStorageSource> DiscoverLocalSources(IEnumerable<SolviDor.Core.Studio.LocalDriveSnapshot> drives)
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var roamingAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var connectedDir = Path.Combine(_syncRootPath, _driveFolderName, "_CONNECTED");
        var found = new List<ConnectedStorageSource>();
        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void TryAddSource(string kind, string label, string path, bool defaultEnabled)
        {
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) return;
            string fullPath;
            // Normalising and trimming the trailing backslash lets "D:\" and "D:" reach seenPaths
            // as the same key; a path GetFullPath rejects is dropped.
            try { fullPath = Path.GetFullPath(path).TrimEnd('\\'); }
            catch { return; }
            // Folders inside the sync root are skipped, so the app's own tree is never listed as
            // an external source.
            if (!string.IsNullOrWhiteSpace(_syncRootPath)
                && fullPath.StartsWith(_syncRootPath.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                return;
            // The first discovery of a path wins. The profile scan runs before the Dropbox
            // info.json lookup, so the profile folder's label is kept for a shared path.
            if (!seenPaths.Add(fullPath)) return;

            // The id comes from the label alone, so two folders with the same label share one
            // enabled flag and one passage count.
            var id = $"cloudstorage:{label}";
            bool enabled;
            lock (_lock)
            {
                // Defaults apply only while no enabled file has been saved. After the first
                // SetSourceIndexEnabled call, only stored choices count.
                if (!File.Exists(_enabledFile) && defaultEnabled)
                    _enabledIds.Add(id);
                enabled = _enabledIds.Contains(id);
            }
            var safeTree = StudioParityLogic.SanitizeFolderName(label);
            // Visible means a folder or link named after the sanitised label already exists under
            // _CONNECTED.
            var visible = !string.IsNullOrEmpty(safeTree)
                && Directory.Exists(Path.Combine(connectedDir, safeTree));
            int passageCount;
            // Counts passages from the last rebuild or load, not from a fresh scan.
            lock (_lock) passageCount = _passages.Count(cp =>
                string.Equals(cp.SourceId, id, StringComparison.OrdinalIgnoreCase));

            found.Add(new ConnectedStorageSource
            {
                Id = id,
                Kind = kind,
                DisplayName = label,
                RootPath = fullPath,
                IndexEnabled = enabled,
                VisibleInsideSolviDor = visible,
                IndexedPassages = passageCount,
            });
        }

        if (!string.IsNullOrEmpty(profile) && Directory.Exists(profile))
        {
            try
            {
                foreach (var dir in new DirectoryInfo(profile).EnumerateDirectories())
                {
                    // Matching is by prefix, so a folder such as "OneDrive - Personal" is found
                    // and keeps its full folder name as its label.
                    if (dir.Name.StartsWith("OneDrive", StringComparison.OrdinalIgnoreCase))
                        TryAddSource("onedrive", dir.Name, dir.FullName, true);
                    else if (dir.Name.StartsWith("Dropbox", StringComparison.OrdinalIgnoreCase))
                        TryAddSource("dropbox", dir.Name, dir.FullName, true);
                    else if (dir.Name.StartsWith("Google Drive", StringComparison.OrdinalIgnoreCase))
                        TryAddSource("google_drive", dir.Name, dir.FullName, true);
                    else if (string.Equals(dir.Name, "iCloudDrive", StringComparison.OrdinalIgnoreCase))
                        TryAddSource("icloud", "iCloud Drive", dir.FullName, true);
                    else if (string.Equals(dir.Name, "Box", StringComparison.OrdinalIgnoreCase))
                        TryAddSource("box", "Box", dir.FullName, true);
                }
            }
            catch { }
        }

        try
        {
            var infoPath = Path.Combine(roamingAppData, "Dropbox", "info.json");
            if (File.Exists(infoPath))
            {
                using var info = JsonDocument.Parse(File.ReadAllText(infoPath));
                // Only the "personal" account's "path" is read; a missing file, a parse error or a
                // missing property adds nothing.
                if (info.RootElement.TryGetProperty("personal", out var p) && p.TryGetProperty("path", out var pp))
                    TryAddSource("dropbox", "Dropbox", pp.GetString(), true);
            }
        }
        catch { }

        if (drives != null)
        {
            foreach (var d in drives)
            {
                // Other drives are offered with indexing off by default. A drive whose root lies
                // under the sync root is filtered out by TryAddSource.
                if (d.IsSystemDrive || string.IsNullOrWhiteSpace(d.RootPath)) continue;
                TryAddSource("externalVolume", d.Name, d.RootPath, false);
            }
        }

        return found;
    }

    /// <summary>
    /// Disabling a source also drops its passages at once, so search stops returning them before
    /// any rebuild. Both files are rewritten, with the ids sorted. Write errors are not caught
    /// here.
    /// </summary>
    public void SetSourceIndexEnabled(string sourceId, bool enabled)
    {
        lock (_lock)
        {
            if (enabled) _enabledIds.Add(sourceId);
            else
            {
                _enabledIds.Remove(sourceId);
                _passages.RemoveAll(p => string.Equals(p.SourceId, sourceId, StringComparison.OrdinalIgnoreCase));
            }
            File.WriteAllText(_enabledFile, JsonSerializer.Serialize(_enabledIds.OrderBy(x => x).ToList(),
                new JsonSerializerOptions { WriteIndented = true }));
            File.WriteAllText(_indexFile, JsonSerializer.Serialize(_passages,
                new JsonSerializerOptions { WriteIndented = false }));
        }
    }

    /// <summary>
    /// Showing a source creates a directory symbolic link named after the sanitised display name,
    /// pointing at RootPath. An existing entry with that name is left untouched.
    /// </summary>
    public void SetVisibleInsideSolviDor(ConnectedStorageSource? src, bool visible)
    {
        if (src == null || string.IsNullOrWhiteSpace(_syncRootPath)) return;
        var connectedDir = Path.Combine(_syncRootPath, _driveFolderName, "_CONNECTED");
        var safeTree = StudioParityLogic.SanitizeFolderName(src.DisplayName);
        if (string.IsNullOrEmpty(safeTree)) return;
        var symlinkPath = Path.Combine(connectedDir, safeTree);

        try
        {
            if (visible)
            {
                Directory.CreateDirectory(connectedDir);
                if (!Directory.Exists(symlinkPath))
                    Directory.CreateSymbolicLink(symlinkPath, src.RootPath);
            }
            else
            {
                if (Directory.Exists(symlinkPath))
                {
                    var di = new DirectoryInfo(symlinkPath);
                    // Only a reparse point is removed, so a real folder with the same name is
                    // kept; deleting a link leaves its target in place. All errors are ignored.
                    if ((di.Attributes & FileAttributes.ReparsePoint) != 0)
                        di.Delete(false);
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Walks each enabled source breadth-first and stops at 600 files or 1400 ms per source,
    /// whichever comes first. The result replaces the whole index, so passages from sources no
    /// longer found disappear.
    /// </summary>
    public int RebuildShadowIndex(IEnumerable<SolviDor.Core.Studio.LocalDriveSnapshot> drives)
    {
        var sources = DiscoverLocalSources(drives).Where(s => s.IndexEnabled).ToList();
        var passages = new List<ShadowIndexPassage>();
        // All passages in one rebuild share one ISO 8601 timestamp.
        var now = DateTime.UtcNow.ToString("o");

        foreach (var src in sources)
        {
            var sw = Stopwatch.StartNew();
            var added = 0;
            var stack = new Queue<DirectoryInfo>();
            try { stack.Enqueue(new DirectoryInfo(src.RootPath)); } catch { continue; }

            while (stack.Count > 0 && added < 600 && sw.ElapsedMilliseconds < 1400)
            {
                var dir = stack.Dequeue();
                try
                {
                    foreach (var fi in dir.EnumerateFiles())
                    {
                        if (added >= 600 || sw.ElapsedMilliseconds >= 1400) break;
                        // Dot-files are skipped and do not count toward the 600 limit.
                        if (fi.Name.StartsWith(".")) continue;
                        // Stub or reparse files still get a passage, but with an empty snippet.
                        var isStub = PcSmartCareEngine.IsCloudStubOrReparse(fi);
                        string snippet = "";
                        var ext = (fi.Extension ?? "").ToLowerInvariant();
                        // A snippet is read only from files of 1 to 131072 bytes with one of these
                        // text extensions.
                        if (!isStub && fi.Length > 0 && fi.Length <= 131072 &&
                            (ext == ".md" || ext == ".txt" || ext == ".csv" || ext == ".json" || ext == ".vtt" || ext == ".srt"))
                        {
                            try
                            {
                                using var fs = new FileStream(fi.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                                using var sr = new StreamReader(fs, Encoding.UTF8);
                                var buf = new char[900];
                                // One read of up to 900 characters is taken, and line breaks are
                                // turned into spaces. Other read errors leave the snippet empty.
                                var n = sr.Read(buf, 0, buf.Length);
                                if (n > 0)
                                    snippet = new string(buf, 0, n).Replace('\r', ' ').Replace('\n', ' ').Trim();
                            }
                            catch { }
                        }

                        // For root "D:\Box" and file "D:\Box\a\b.txt", rel is "a/b.txt" and the Id
                        // is "cloudstorage:Box:a/b.txt". A file outside the root prefix falls back
                        // to its bare name.
                        var rel = fi.FullName.StartsWith(src.RootPath + "\\", StringComparison.OrdinalIgnoreCase)
                            ? fi.FullName[(src.RootPath.Length + 1)..].Replace('\\', '/')
                            : fi.Name;

                        passages.Add(new ShadowIndexPassage
                        {
                            Id = $"{src.Id}:{rel}",
                            SourceId = src.Id,
                            SourceLabel = src.DisplayName,
                            Title = fi.Name,
                            PathOrUrl = fi.FullName,
                            Snippet = snippet,
                            UpdatedAt = now,
                        });
                        added++;
                    }

                    foreach (var sub in dir.EnumerateDirectories())
                    {
                        // Dot-folders, node_modules, __pycache__ and reparse points are not
                        // queued, which keeps the walk inside real folders under the root.
                        if (sub.Name.StartsWith(".") || string.Equals(sub.Name, "node_modules", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(sub.Name, "__pycache__", StringComparison.OrdinalIgnoreCase)
                            || (sub.Attributes & FileAttributes.ReparsePoint) != 0)
                            continue;
                        stack.Enqueue(sub);
                    }
                }
                catch { }
            }
        }

        lock (_lock)
        {
            // The new list is swapped in whole, so readers see either the old index or the new
            // one. A failed save is ignored, and the count is still returned.
            _passages = passages;
            try { File.WriteAllText(_indexFile, JsonSerializer.Serialize(_passages)); } catch { }
        }
        return passages.Count;
    }

    public List<ShadowIndexPassage> SearchShadowIndex(string query, int limit = 15)
    {
        List<ShadowIndexPassage> snapshot;
        // A copy is searched, so the lock is not held during the search.
        lock (_lock) snapshot = _passages.ToList();
        return StudioParityLogic.SearchShadowPassages(snapshot, query, limit);
    }
}
