namespace SolviDor.Core.Platform;

/// <summary>
/// The folder SolviDor backs up, and nothing outside it. Every path given
/// to this interface is an absolute path the engine derived itself from a
/// configured root, so the interface stays deliberately small: what it
/// cannot do is not there to be misused.
/// </summary>
public interface ILocalFileSystem
{
    /// <summary>
    /// Every path given here is absolute and derived by the engine from its configured root.
    /// </summary>
    bool FileExists(string path);
    bool DirectoryExists(string path);
    void CreateDirectory(string path);
    Stream OpenRead(string path);
    long GetLength(string path);
    DateTime GetLastWriteUtc(string path);
    /// <summary>
    /// Paths outside the configured root are never given to any call here.
    /// </summary>
    void MoveFile(string from, string to);
    void DeleteFile(string path);
    /// <summary>
    /// Removes a folder only when it is empty, so files inside are never lost.
    /// </summary>
    void DeleteEmptyDirectory(string path);

    /// <summary>Files and folders below <paramref name="directory"/>, not
    /// <paramref name="directory"/> itself.</summary>
    IReadOnlyList<LocalEntry> EnumerateTree(string directory);
}
