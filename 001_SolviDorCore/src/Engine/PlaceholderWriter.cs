using SolviDor.Core.Api;
using SolviDor.Core.Platform;

namespace SolviDor.Core.Engine;

/// <summary>
/// Turns remote entries into Cloud Files placeholders.
///
/// ONE SIDE ONLY - this writes the mirror and never the drive. Folders are created
/// parent-first (a child cannot be placed into a folder that is not there yet), the
/// files of one folder go in batches, and a refused batch never stops the rest.
/// </summary>
internal sealed class PlaceholderWriter
{
    /// <summary>Entries per CreatePlaceholders call, so one folder with thousands of files does not arrive as one transaction.</summary>
    private const int BatchSize = 100;

    private readonly EngineContext _ctx;

    public PlaceholderWriter(EngineContext ctx) => _ctx = ctx;

    /// <summary>
    /// Writes a set of remote entries into the mirror. Returns the number of entries given.
    /// </summary>
    public int Apply(IReadOnlyList<VaultEntry> entries, Action<int>? onProgress)
    {
        var applied = 0;
        var lastReported = -1;
        Action<int> report = n =>
        {
            // The callback fires only when the count changed, so repeated totals are reported
            // once.
            if (onProgress is not null && n != lastReported) { lastReported = n; onProgress(n); }
        };

        // EVERY folder travels with its whole chain of ancestors, so a tree that is missing a middle
        // level is still built from the top down.
        var folders = new HashSet<string>(StringComparer.Ordinal);

        var files = new List<VaultEntry>();
        foreach (var entry in entries)
        {
            var path = entry.Path ?? "";
            if (path.Length == 0 || JunkFiles.IsJunkPath(path) || SystemTrash.IsTrashPath(path)) continue;

            if (entry.IsFolder)
            {
                // An unclaimable path is skipped so a second entry never overwrites the first.
                if (!Accept(path)) continue;
                folders.Add(path);
                _ctx.Known.SetFolder(path);
            }
            else if (VaultPathMapper.NameOf(path) == ".keep")
            {
                // A folder keep-marker stands for its PARENT folder, not for a file of its own.
                var owner = VaultPathMapper.ParentOf(path);
                if (owner.Length > 0 && Accept(owner))
                {
                    folders.Add(owner);
                    // The marker's size is recorded on the folder it stands for.
                    _ctx.Known.SetMarker(owner, entry.Size);
                }
            }
            else if (Accept(path))
            {
                files.Add(new VaultEntry { Path = path, Size = entry.Size, ModifiedUtc = entry.ModifiedUtc });
                _ctx.Known.SetFile(path, entry.Size, entry.ModifiedUtc);
            }
        }

        // Walk each file's parent up to the root, so nothing is placed without its full ancestry.
        var queue = new List<string>(folders);
        // A top-level file has an empty parent, which the walk below skips.
        foreach (var file in files) queue.Add(VaultPathMapper.ParentOf(file.Path));

        foreach (var start in queue)
        {
            // Example: "a/b/c" adds "a/b/c", "a/b" and "a"; the empty root ends the walk.
            for (var p = start; p.Length > 0; p = VaultPathMapper.ParentOf(p))
                folders.Add(p);
        }

        // Shallow first, so a child is never created into a folder that does not exist.
        foreach (var folder in folders.OrderBy(Depth).ThenBy(f => f, StringComparer.Ordinal))
        {
            // Every entry counts as done when the platform is down, so progress still reaches the
            // total.
            if (_ctx.PlatformDown) return entries.Count;   // the platform cannot host us; do not hammer a sick one
            EnsureFolder(folder);
        }

        // Group files by (existing) parent folder - CreatePlaceholders works within one folder.
        var byFolder = new List<KeyValuePair<string, List<PlaceholderEntry>>>();
        foreach (var file in files)
        {
            var local = _ctx.LocalOf(file.Path);
            // Entries with nothing to create still count towards progress.
            if (local is null) { applied++; continue; }
            if (_ctx.Fs.DirectoryExists(local)) { _ctx.NoteSkipped(file.Path); applied++; continue; }
            // A file already on disk is not written again. One that is not a placeholder at all
            // is noted as a candidate for adoption.
            if (_ctx.Fs.FileExists(local))
            {
                if (_ctx.Platform.GetState(local) == PlaceholderState.NotPlaceholder) _ctx.NoteAdoptCandidate(file.Path);
                applied++;
                continue;
            }

            // A top-level file goes into the drive folder itself; others into their parent's local
            // path.
            var parent = VaultPathMapper.ParentOf(file.Path).Length == 0 ? VaultPathMapper.DriveFolder(_ctx.SyncRoot) : _ctx.LocalOf(VaultPathMapper.ParentOf(file.Path));
            if (parent is null) { applied++; continue; }

            List<PlaceholderEntry> batch;
            // A linear search, fine for the number of folders a single change set touches.
            var slot = byFolder.FindIndex(g => g.Key == parent);
            if (slot < 0) { batch = new List<PlaceholderEntry>(); byFolder.Add(new(parent, batch)); }
            else batch = byFolder[slot].Value;

            batch.Add(new PlaceholderEntry
            {
                Name = VaultPathMapper.NameOf(file.Path),
                IsDirectory = false,
                Size = file.Size,
                ModifiedUtc = file.ModifiedUtc ?? _ctx.Clock.UtcNow,
                Identity = VaultPathMapper.EncodeIdentity(file.Path),
            });
        }

        foreach (var group in byFolder)
        {
            for (var i = 0; i < group.Value.Count; i += BatchSize)
            {
                if (_ctx.PlatformDown) return entries.Count;    // a full sync of a broken platform is thousands of doomed calls
                var slice = group.Value.Skip(i).Take(BatchSize).ToList();
                var result = _ctx.Platform.CreatePlaceholders(group.Key, slice);
                if (!result.IsOk)
                {
                    // An unavailable platform ends the whole run; any other refusal skips this
                    // batch only.
                    if (result.Status == PlatformStatus.Unavailable) { _ctx.ReportPlatform(result); return entries.Count; }
                    _ctx.Log.Warn("a batch of placeholders was refused (" + slice.Count + " entries, 0x" + result.HResult.ToString("X8") + ")");
                    _ctx.RaiseOnce("placeholder-batch", "Some files could not be shown in your SolviDor folder.");
                }
                // A refused batch still counts, so the progress reaches the total.
                applied += slice.Count;
                report(applied);
            }
        }

        report(entries.Count);
        return entries.Count;
    }

    /// <summary>Creates a folder on disk and turns it into a Cloud Files container.</summary>
    public void EnsureFolder(string vaultFolder)
    {
        var local = _ctx.LocalOf(vaultFolder);
        // An existing directory is left alone and not converted again.
        if (local is null || _ctx.Fs.DirectoryExists(local)) return;
        _ctx.Fs.CreateDirectory(local);

        var converted = _ctx.Platform.ConvertFolder(local, VaultPathMapper.EncodeIdentity(vaultFolder));
        // An unavailable platform is reported; the created directory stays as a plain folder.
        if (converted.Status == PlatformStatus.Unavailable) { _ctx.ReportPlatform(converted); return; }
        if (!converted.IsOk) _ctx.Log.Warn("a folder could not be shown as a cloud folder (0x" + converted.HResult.ToString("X8") + ")");
    }

    /// <summary>False when the vault path has no local home or one is already claimed - the entry is skipped, not overwritten.</summary>
    private bool Accept(string vaultPath)
    {
        if (!VaultPathMapper.ToLocal(_ctx.SyncRoot, vaultPath).Ok) { _ctx.NoteSkipped(vaultPath); return false; }
        // The entry is skipped when another entry already claimed this path.
        if (!_ctx.TryClaim(vaultPath)) { _ctx.NoteSkipped(vaultPath); return false; }
        return true;
    }

    private static int Depth(string path)
    {
        var depth = 0;
        // Example: "a/b/c" has depth 2, the top level depth 0.
        foreach (var c in path) if (c == '/') depth++;
        return depth;
    }
}
