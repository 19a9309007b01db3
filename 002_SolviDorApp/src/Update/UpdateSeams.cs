using System.IO;
using System.Text.Json;
using SolviDor.Core;
using SolviDor.Core.Setup;
using SolviDor.Core.Update;

namespace SolviDor.App.Update;

/// <summary>
/// The update marker's content: the version an apply replaced, the version it installs, how it ended,
/// and why.
/// </summary>
internal sealed class UpdateRecord
{
    /// <summary>The version the install replaced.</summary>
    public string Previous;
    /// <summary>The version the install is for — and the only version the record applies to.</summary>
    public string Version;
    /// <summary>How the apply ended: installing, updated, failed_start or failed_install.</summary>
    public string Outcome;
    /// <summary>
    /// Why the install did not produce the version, as the setup stated it — or empty when nothing was
    /// reported.
    /// </summary>
    public string Reason;
}

/// <summary>
/// Disk-backed <see cref="IUpdateFiles"/>: what the service downloads into and hashes. The prompt's
/// <c>.part</c> is appended across calls (that is the resume), so the open mode is the caller's to choose.
/// </summary>
internal sealed class DiskUpdateFiles : IUpdateFiles
{
    /// <summary>
    /// Thin pass-throughs to System.IO, so the downloader and verifier can be tested against other
    /// IUpdateFiles implementations.
    /// </summary>
    public bool Exists(string path) => File.Exists(path);
    public long Length(string path) => new FileInfo(path).Length;
    public Stream OpenRead(string path) => new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.SequentialScan);
    /// <summary>
    /// Append keeps earlier .part bytes for a resume; Create truncates. FileShare.None keeps a
    /// second writer out while downloading.
    /// </summary>
    public Stream OpenWrite(string path, bool append) => new FileStream(path, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None);
    public void Move(string from, string to) => File.Move(from, to, overwrite: true);
    /// <summary>
    /// A missing file is not an error, so a cleanup can run more than once.
    /// </summary>
    public void Delete(string path) { if (File.Exists(path)) File.Delete(path); }
    public void EnsureFolder(string path) => Directory.CreateDirectory(path);
}
