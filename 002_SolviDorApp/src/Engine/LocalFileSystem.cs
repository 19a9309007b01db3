using SolviDor.Core.Platform;

namespace SolviDor.App.Engine;

/// <summary>
/// The engine's reads of the local disk. Opening a file is what triggers on-demand
/// hydration, so the stream is opened read-only; reading or comparing metadata
/// must never be how a placeholder gets pulled down.
/// </summary>
public sealed class LocalFileSystem : ILocalFileSystem
{
    public bool FileExists(string path) => File.Exists(path);

    public bool DirectoryExists(string path) => Directory.Exists(path);

    public void CreateDirectory(string path) => Directory.CreateDirectory(path);

    public Stream OpenRead(string path) =>
        new FileStream(path, FileMode.Open, System.IO.FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete,
            bufferSize: 81920, FileOptions.SequentialScan | FileOptions.Asynchronous);

    public long GetLength(string path) => new FileInfo(path).Length;

    public DateTime GetLastWriteUtc(string path) => File.GetLastWriteTimeUtc(path);

    /// <summary>
    /// overwrite false makes a move onto an existing file throw instead of replacing it.
    /// </summary>
    public void MoveFile(string from, string to) => File.Move(from, to, overwrite: false);

    public void DeleteFile(string path) => File.Delete(path);

    /// <summary>
    /// Non-recursive, so a directory that still holds anything throws rather than losing its
    /// contents.
    /// </summary>
    public void DeleteEmptyDirectory(string path) => Directory.Delete(path, recursive: false);

    /// <summary>
    /// Every file and directory under a directory, deepest-last. An empty
    /// directory comes out as its own entry; the caller that removes them works
    /// from the longest path outward, so nothing is removed under itself.
    /// </summary>
    public IReadOnlyList<LocalEntry> EnumerateTree(string directory)
    {
        // Results are in walk order: every child of a directory is listed before any grandchild.
        var found = new System.Collections.Generic.List<LocalEntry>();
        Walk(new DirectoryInfo(directory), found);
        return found;
    }

    private static void Walk(DirectoryInfo directory, System.Collections.Generic.List<LocalEntry> found)
    {
        System.Collections.Generic.IEnumerable<FileSystemInfo> children;
        // An unreadable directory is skipped with its subtree; the walk carries on elsewhere.
        try { children = directory.EnumerateFileSystemInfos(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return; }

        var subdirectories = new System.Collections.Generic.List<DirectoryInfo>();
        foreach (var child in children)
        {
            var isDirectory = (child.Attributes & FileAttributes.Directory) != 0;
            found.Add(new LocalEntry { FullPath = child.FullName, IsDirectory = isDirectory });
            // A reparse point is never followed: a junction inside the tree must
            // not drag the walk out of the folder.
            if (isDirectory && child.LinkTarget == null) subdirectories.Add((DirectoryInfo)child);
        }
        // Recursion depth follows folder depth, and a directory is still listed even when it is
        // not descended into.
        foreach (var subdirectory in subdirectories) Walk(subdirectory, found);
    }
}
