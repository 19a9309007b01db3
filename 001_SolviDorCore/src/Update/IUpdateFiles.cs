/*
 * File operations the updater uses. OpenWrite takes an append flag, so an existing file can be
 * extended instead of replaced.
 */
namespace SolviDor.Core.Update;

public interface IUpdateFiles
{
    bool Exists(string path);
    long Length(string path);
    Stream OpenRead(string path);
    Stream OpenWrite(string path, bool append);
    void Move(string from, string to);
    void Delete(string path);
    void EnsureFolder(string path);
}
