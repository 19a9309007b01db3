/*
 * Finds local files in the drive folder that need to go up and queues them, and also recognises
 * operating-system clutter names. JunkFiles matches a name by prefix, by exact names and by
 * case-insensitive names, and checks every segment of a path. LocalScan walks the drive folder
 * tree, skipping folders, unmapped, ignored or adopt-blocked paths, and online or in-sync
 * placeholders. For plain files it consults AdoptPlanner, so a plain file is uploaded only when
 * the path has no known drive file.
 */
using System;
using System.IO;
using SolviDor.Core.Api;
using SolviDor.Core.Platform;

namespace SolviDor.Core.Engine;

public static class JunkFiles
{
    /// <summary>
    /// Matched ordinally, so only names starting with exactly "._" count.
    /// </summary>
    public const string Prefix = "._";

    public static readonly string[] ExactNames =
    {
        ".DS_Store",
        ".AppleDouble",
        ".Spotlight-V100",
        ".Trashes",
        ".fseventsd",
        ".TemporaryItems",
        ".DocumentRevisions-V100",
        ".metadata_never_index",
        ".localized",
        "__MACOSX",
    };

    /// <summary>
    /// These match in any case, so "THUMBS.DB" counts, while the exact list is case-sensitive and
    /// ".ds_store" does not match.
    /// </summary>
    public static readonly string[] CaselessNames =
    {
        "Thumbs.db",
        "ehthumbs.db",
        "desktop.ini",
    };

    public static bool IsJunkName(string? name)
    {
        // Null or empty names are not junk, so empty segments such as those in "a//b" or from a
        // leading slash never match.
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }
        if (name.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return true;
        }
        foreach (string exact in ExactNames)
        {
            if (string.Equals(name, exact, StringComparison.Ordinal))
            {
                return true;
            }
        }
        foreach (string caseless in CaselessNames)
        {
            if (string.Equals(name, caseless, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    public static bool IsJunkPath(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }
        // Both separators are split, so "photos\\.DS_Store" and "a/__MACOSX/b.txt" are junk
        // because one segment matches.
        string[] segments = path.Split(new[] { '/', '\\' });
        foreach (string segment in segments)
        {
            if (IsJunkName(segment))
            {
                return true;
            }
        }
        return false;
    }
}

internal static class LocalScan
{
    public static int Run(EngineContext ctx, UploadQueue queue)
    {
        // Nothing is scanned while the platform is down, and the method reports zero queued.
        if (ctx.PlatformDown)
        {
            return 0;
        }

        string driveFolder = VaultPathMapper.DriveFolder(ctx.SyncRoot);
        if (!ctx.Fs.DirectoryExists(driveFolder))
        {
            return 0;
        }

        int queued = 0;
        foreach (LocalEntry entry in ctx.Fs.EnumerateTree(driveFolder))
        {
            if (entry.IsDirectory)
            {
                continue;
            }

            MapResult mapped = ctx.VaultOf(entry.FullPath);
            if (!mapped.Ok || UploadQueue.IsIgnoredPath(mapped.Path!) || ctx.IsAdoptBlocked(mapped.Path!))
            {
                continue;
            }

            PlaceholderState state = ctx.Platform.GetState(entry.FullPath);
            // Placeholders that are online or hydrated and in sync have nothing to send.
            if (state == PlaceholderState.PlaceholderOnline || state == PlaceholderState.PlaceholderHydratedInSync)
            {
                continue;
            }

            if (state == PlaceholderState.NotPlaceholder)
            {
                VaultEntry? cloud = null;
                if (ctx.Known.TryGet(mapped.Path!, out KnownEntry? known) && !known.IsFolder)
                {
                    cloud = new VaultEntry { Path = mapped.Path!, Size = known.Size, ModifiedUtc = known.ModifiedUtc };
                }
                // Length and time stay at their defaults because only the UploadNew outcome
                // matters. It occurs when cloud is null, which covers paths with no known entry
                // and paths known as folders. A known file yields ConvertToPlaceholder from the
                // zero length, so the file is skipped.
                LocalFileFacts facts = new() { InsideDriveFolder = true, IsPlaceholder = false };
                if (AdoptPlanner.Plan(cloud, facts, ctx.Clock.UtcNow) != AdoptDecision.UploadNew)
                {
                    continue;
                }
            }

            // A plain file goes up create-only, so a cloud file that appeared after the listing is
            // left for adoption. Anything else not an in-sync or online placeholder (for example a
            // changed hydrated file) is queued as an update.
            queue.EnqueueUpload(entry.FullPath, mapped.Path!, forceConvert: false, createOnly: state == PlaceholderState.NotPlaceholder);
            queued++;
        }

        if (queued > 0)
        {
            ctx.Log.Info("scan: " + queued + " changes are waiting to go to your drive");
        }
        // Returns the number of uploads queued by this pass.
        return queued;
    }
}
