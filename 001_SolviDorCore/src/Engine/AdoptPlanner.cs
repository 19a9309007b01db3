/*
 * Decides what to do with a plain local file at a path the engine knows from the drive, and finds
 * a free name for keeping a differing local copy beside it. Plan compares the local length and
 * write time with the cloud entry's values. ConflictName tries numbered names until a
 * caller-supplied check accepts one. ConflictNameFor supplies that check from the engine's path
 * mapping, known entries and file system.
 */
using System;
using System.Globalization;
using SolviDor.Core.Api;

namespace SolviDor.Core.Engine;

public sealed class LocalFileFacts
{
    public bool InsideDriveFolder { get; set; }

    public bool IsPlaceholder { get; set; }

    public long Length { get; set; }

    public DateTime ModifiedUtc { get; set; }
}

public static class AdoptPlanner
{
    /// <summary>
    /// Write times up to two seconds apart in either direction count as the same, because
    /// Duration() makes the difference absolute.
    /// </summary>
    public static readonly TimeSpan ModifiedTolerance = TimeSpan.FromSeconds(2);

    public static AdoptDecision Plan(
        VaultEntry? cloudEntry,
        LocalFileFacts? local,
        DateTime now)
    {
        // A null local record is treated the same as a file outside the drive folder.
        if (local is null || !local.InsideDriveFolder)
        {
            return AdoptDecision.SkipOutsideFolder;
        }

        if (local.IsPlaceholder)
        {
            return AdoptDecision.Nothing;
        }

        // With no cloud entry the file is new and goes up. A cloud folder at the same path leaves
        // the file alone.
        if (cloudEntry is null || cloudEntry.IsFolder)
        {
            return cloudEntry is null ? AdoptDecision.UploadNew : AdoptDecision.Nothing;
        }

        // An empty local file always yields to the cloud version: 0 bytes locally against 5,000 in
        // the cloud becomes a placeholder.
        if (local.Length == 0)
        {
            return AdoptDecision.ConvertToPlaceholder;
        }

        // Example: 1,024 bytes written at 10:00:01 against 1,024 bytes at 10:00:00 converts. A
        // cloud entry without a write time never matches here and ends as a conflict copy.
        if (local.Length == cloudEntry.Size &&
            cloudEntry.ModifiedUtc.HasValue &&
            (local.ModifiedUtc - cloudEntry.ModifiedUtc.Value).Duration() <= ModifiedTolerance)
        {
            return AdoptDecision.ConvertToPlaceholder;
        }

        return AdoptDecision.KeepAsConflictCopy;
    }

    /// <summary>
    /// For docs/report.txt this yields docs/report (from this PC &lt;date&gt;).txt, then the same
    /// name with " 2", " 3" and so on before the extension, up to 99. It returns null when none of
    /// the 99 candidates is free.
    /// </summary>
    public static string? ConflictName(
        string vaultPath,
        DateTime nowUtc,
        Func<string, bool> isFree)
    {
        string parent = VaultPathMapper.ParentOf(vaultPath);
        string name = VaultPathMapper.NameOf(vaultPath);

        // Requiring dot > 0 keeps a name such as .env whole as the stem with no extension split
        // off.
        int dot = name.LastIndexOf('.');
        string stem = dot > 0 ? name.Substring(0, dot) : name;
        string suffix = dot > 0 ? name.Substring(dot) : "";

        string date = nowUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        for (int n = 1; n < 100; n++)
        {
            string counter = n == 1 ? "" : " " + n;
            string conflict = stem + " (from this PC " + date + ")" + counter + suffix;

            // A file at the vault root has an empty parent, so no slash is added.
            string candidate = parent.Length == 0 ? conflict : parent + "/" + conflict;

            if (isFree(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    internal static string? ConflictNameFor(EngineContext ctx, string vaultPath)
        => ConflictName(vaultPath, ctx.Clock.UtcNow, path =>
        {
            string? local = ctx.LocalOf(path);
            // A candidate is free only if it maps to a local path, is not a known drive entry, and
            // has no file on disk.
            return local is not null && !ctx.Known.Contains(path) && !ctx.Fs.FileExists(local);
        });
}
