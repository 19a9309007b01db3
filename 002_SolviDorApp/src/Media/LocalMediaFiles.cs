using System.Runtime.InteropServices;
using System.Text;
using SolviDor.Core.Studio;

namespace SolviDor.App.Media;

/// <summary>Vault-relative paths, candidate kinds and sidecar names of local media.</summary>
internal static class LocalMediaPaths
{
    public static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "png", "jpg", "jpeg", "bmp", "gif", "tif", "tiff", "webp",
    };

    /// <summary>Lower-case extension without its dot ("" when none).</summary>
    public static string ExtensionOf(string path) => Path.GetExtension(path ?? "").TrimStart('.').ToLowerInvariant();

    public static bool IsOcrCandidate(string path)
    {
        var ext = ExtensionOf(path);
        return !IsHiddenName(path) && (ext == "pdf" || ImageExtensions.Contains(ext));
    }

    public static bool IsMediaCandidate(string path) => !IsHiddenName(path) && RunItBackLogic.IsMediaExtension(ExtensionOf(path));

    /// <summary>"scan.pdf" gives "scan.pdf.ocr.md", so a PDF and an image of the same stem keep apart.</summary>
    public static string OcrSidecarPath(string path) => path + ".ocr.md";

    /// <summary>"talk.mp4" gives "talk.vtt", the name a RunItBack import also writes and checks.</summary>
    public static string VttPath(string path) => WithoutExtension(path) + ".vtt";

    public static string TranscriptMarkdownPath(string path) => WithoutExtension(path) + ".transcript.md";

    /// <summary>
    /// Forward slashes, no leading/trailing slash, no "." or ".." segments; a path that names the
    /// drive folder (relative, or absolute through it) is cut to the part after it. "" is the drive itself.
    /// </summary>
    public static string NormalizeRelativePath(string path, string driveFolderName)
    {
        var parts = (path ?? "").Replace('\\', '/').Split('/')
            .Select(p => p.Trim()).Where(p => p.Length > 0 && p != "." && p != "..").ToList();
        var drive = string.IsNullOrWhiteSpace(driveFolderName) ? -1 : parts.FindIndex(p => string.Equals(p, driveFolderName, StringComparison.OrdinalIgnoreCase));
        if (drive >= 0 && (drive == 0 || Path.IsPathRooted(path!.Trim()))) parts.RemoveRange(0, drive + 1);
        return string.Join("/", parts);
    }

    /// <summary>Normalized, blanks dropped, duplicates (any case) dropped, first order kept.</summary>
    public static List<string> CleanFolderList(IEnumerable<string> folders, string driveFolderName) =>
        (folders ?? []).Where(f => !string.IsNullOrWhiteSpace(f))
            .Select(f => NormalizeRelativePath(f, driveFolderName))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>Unchanged when the sidecar is still there and size and mtime match the record.</summary>
    public static bool IsUnchanged(long priorSize, long priorModifiedEpoch, long sizeBytes, long modifiedEpoch, bool outputExists) =>
        outputExists && priorSize == sizeBytes && priorModifiedEpoch == modifiedEpoch;

    private static string WithoutExtension(string path) => path.Substring(0, path.Length - Path.GetExtension(path).Length);

    private static bool IsHiddenName(string path)
    {
        var name = Path.GetFileName(path);
        return name.StartsWith(".", StringComparison.Ordinal) || name.StartsWith("~$", StringComparison.Ordinal);
    }
}

/// <summary>File system, power and vault lookups shared by the OCR and transcription workers.</summary>
internal static class MediaPlatformHelpers
{
    private static readonly UTF8Encoding Utf8NoBom = new(false);

    /// <summary>The file's text, or null when it is missing or cannot be read.</summary>
    public static string? TryReadText(string path)
    {
        try { return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : null; }
        catch (Exception) { return null; }
    }

    /// <summary>Writes UTF-8 (no BOM) to a temporary file beside the target, then swaps it in.</summary>
    public static void WriteAtomicUtf8(string path, string text)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var tmp = path + ".tmp-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        File.WriteAllText(tmp, text ?? "", Utf8NoBom);
        try
        {
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }
        finally
        {
            if (File.Exists(tmp)) try { File.Delete(tmp); } catch (Exception) { }
        }
    }

    /// <summary>True only when Windows reports the AC line offline (0); unknown (255) or a failed call counts as plugged in.</summary>
    public static bool IsOnBatteryPower()
    {
        try { return GetSystemPowerStatus(out var status) && status.ACLineStatus == 0; }
        catch (Exception) { return false; }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SYSTEM_POWER_STATUS
    {
        public byte ACLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag;
        public int BatteryLifeTime, BatteryFullLifeTime;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetSystemPowerStatus(out SYSTEM_POWER_STATUS status);

    /// <summary>The configured vault folder when it exists, else the drive folder under the sync root, else the sync root.</summary>
    public static string ResolveVaultRoot(string? configuredRoot, string syncRootPath, string driveFolderName)
    {
        if (!string.IsNullOrWhiteSpace(configuredRoot) && Directory.Exists(configuredRoot)) return configuredRoot!;
        if (string.IsNullOrWhiteSpace(syncRootPath)) return "";
        var drive = Path.Combine(syncRootPath, driveFolderName ?? "");
        return Directory.Exists(drive) ? drive : syncRootPath;
    }

    /// <summary>Size and last write time (Unix seconds, UTC); throws when the file is gone.</summary>
    public static void GetFileMetadata(string path, out long sizeBytes, out long modifiedAtEpoch)
    {
        var info = new FileInfo(path);
        if (!info.Exists) throw new FileNotFoundException("The file no longer exists.", path);
        sizeBytes = info.Length;
        modifiedAtEpoch = new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeSeconds();
    }

    /// <summary>
    /// Files that match under each opt-in folder of the vault, once each, sorted by relative path.
    /// Folders outside the vault, dot-folders, _TRASH, _ARCHIVE-VAULT and linked folders are not entered;
    /// unreadable folders are skipped.
    /// </summary>
    public static List<MediaCandidate> DiscoverCandidates(string vaultRoot, IEnumerable<string> folders, Func<string, bool> isCandidate)
    {
        var found = new Dictionary<string, MediaCandidate>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(vaultRoot) || !Directory.Exists(vaultRoot)) return [];
        var root = Path.GetFullPath(vaultRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        foreach (var folder in folders ?? [])
        {
            var rel = (folder ?? "").Replace('\\', '/').Trim('/');
            var start = Path.GetFullPath(rel.Length == 0 ? root : Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
            if (start != root && !start.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue;
            var stack = new Stack<string>();
            if (Directory.Exists(start)) stack.Push(start);
            while (stack.Count > 0)
            {
                var dir = stack.Pop();
                try
                {
                    foreach (var sub in Directory.GetDirectories(dir))
                    {
                        var name = Path.GetFileName(sub);
                        if (name.StartsWith(".", StringComparison.Ordinal) || name.Equals("_TRASH", StringComparison.OrdinalIgnoreCase)
                            || name.Equals("_ARCHIVE-VAULT", StringComparison.OrdinalIgnoreCase)
                            || (File.GetAttributes(sub) & FileAttributes.ReparsePoint) != 0) continue;
                        stack.Push(sub);
                    }
                    foreach (var file in Directory.GetFiles(dir))
                        if (isCandidate(file))
                            found[file] = new MediaCandidate(file, file.Substring(root.Length).TrimStart('\\', '/').Replace('\\', '/'));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
        return found.Values.OrderBy(c => c.RelativePath, StringComparer.OrdinalIgnoreCase).ToList();
    }
}

/// <summary>
/// A path the OCR and audio readers may open. A local file is read in place; a cloud placeholder
/// (offline or recall-on-access) is first copied to a temporary file, which fetches its data once
/// through a plain read and keeps the readers off the synced file; disposing deletes the copy.
/// </summary>
internal sealed class TransientReadableFile : IDisposable
{
    private const FileAttributes RecallOnOpen = (FileAttributes)0x40000, RecallOnDataAccess = (FileAttributes)0x400000;
    private readonly string? _copy;

    private TransientReadableFile(string readablePath, string? copy) { ReadablePath = readablePath; _copy = copy; }

    public string ReadablePath { get; }

    public static TransientReadableFile Prepare(string sourcePath, string tempPrefix)
    {
        var attributes = File.GetAttributes(sourcePath);
        if ((attributes & (FileAttributes.Offline | RecallOnOpen | RecallOnDataAccess)) == 0)
            return new TransientReadableFile(sourcePath, null);
        var dir = Path.Combine(Path.GetTempPath(), tempPrefix);
        Directory.CreateDirectory(dir);
        var copy = Path.Combine(dir, Guid.NewGuid().ToString("N") + Path.GetExtension(sourcePath));
        using (var from = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        using (var to = File.Create(copy))
            from.CopyTo(to);
        return new TransientReadableFile(copy, copy);
    }

    public void Dispose()
    {
        if (_copy is not null) try { File.Delete(_copy); } catch (Exception) { }
    }
}
