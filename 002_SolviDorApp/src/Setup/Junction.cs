using System.Runtime.InteropServices;
using System.Text;

namespace SolviDor.App.Setup;

// Directory junctions (mount-point reparse points), read, set and removed through
// CreateFileW + DeviceIoControl with the FSCTL reparse-point codes.
internal static class Junction
{
    private const uint GenericRead = 0x80000000, GenericWrite = 0x40000000;
    private const uint ShareAll = 0x7; // FILE_SHARE_READ | WRITE | DELETE
    private const uint OpenExisting = 3;
    private const uint BackupSemantics = 0x02000000, OpenReparsePoint = 0x00200000;
    private const uint SetReparsePoint = 0x000900A4, GetReparsePoint = 0x000900A8, DeleteReparsePoint = 0x000900AC;
    private const uint MountPointTag = 0xA0000003;
    private const int ErrorFileNotFound = 2, ErrorPathNotFound = 3;
    private const int MaximumReparseDataSize = 16 * 1024;
    private const string NonInterpretedPrefix = @"\??\";
    private static readonly IntPtr InvalidHandle = new(-1);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateFileW(string name, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(IntPtr device, uint code, byte[]? input, int inputSize, byte[]? output, int outputSize, out int returned, IntPtr overlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    // The folder the junction points at, or null when the path is no junction (or is absent).
    public static string? Read(string linkPath)
    {
        try
        {
            IntPtr handle = Open(linkPath, GenericRead);
            if (handle == InvalidHandle) return null;
            try
            {
                byte[] buffer = new byte[MaximumReparseDataSize];
                if (!DeviceIoControl(handle, GetReparsePoint, null, 0, buffer, buffer.Length, out _, IntPtr.Zero))
                    return null;
                if (BitConverter.ToUInt32(buffer, 0) != MountPointTag) return null;
                int substituteOffset = BitConverter.ToUInt16(buffer, 8), substituteLength = BitConverter.ToUInt16(buffer, 10);
                int printOffset = BitConverter.ToUInt16(buffer, 12), printLength = BitConverter.ToUInt16(buffer, 14);
                // The print name is the plain path; the substitute name carries the \??\ prefix.
                string target = printLength > 0
                    ? Encoding.Unicode.GetString(buffer, 16 + printOffset, printLength)
                    : Encoding.Unicode.GetString(buffer, 16 + substituteOffset, substituteLength);
                if (target.StartsWith(NonInterpretedPrefix, StringComparison.Ordinal))
                    target = target.Substring(NonInterpretedPrefix.Length);
                // The reparse data speaks in backslashes; on a system with another separator
                // (the stand-in under Mono) they are turned into its own.
                return target.Replace('\\', Path.DirectorySeparatorChar);
            }
            finally { CloseHandle(handle); }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or ArgumentException) { return null; }
    }

    // Points the junction at the target folder, making the link folder when it does not exist.
    // True once the link reads back as the target.
    public static bool Set(string linkPath, string targetPath)
    {
        try
        {
            string target = Path.GetFullPath(targetPath).TrimEnd('\\', '/');
            if (!Directory.Exists(target)) return false;
            IntPtr handle = Open(linkPath, GenericWrite);
            if (handle == InvalidHandle)
            {
                int error = Marshal.GetLastWin32Error();
                if (error != ErrorFileNotFound && error != ErrorPathNotFound) return false;
                // A mount point is set on an empty folder.
                Directory.CreateDirectory(linkPath);
                handle = Open(linkPath, GenericWrite);
                if (handle == InvalidHandle) return false;
            }
            try
            {
                byte[] data = MountPointData(NonInterpretedPrefix + target, target);
                if (!DeviceIoControl(handle, SetReparsePoint, data, data.Length, null, 0, out _, IntPtr.Zero))
                    return false;
            }
            finally { CloseHandle(handle); }
            string? now = Read(linkPath);
            return now is not null && string.Equals(now.TrimEnd('\\', '/'), target, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or IOException
                                       or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    // Removes the junction and its now empty folder; nothing there is done as well. A real
    // folder (no junction) is never touched and gives false.
    public static bool Delete(string linkPath)
    {
        try
        {
            IntPtr handle = Open(linkPath, GenericWrite);
            if (handle == InvalidHandle)
            {
                int error = Marshal.GetLastWin32Error();
                return error == ErrorFileNotFound || error == ErrorPathNotFound;
            }
            try
            {
                // REPARSE_DATA_BUFFER header only: the tag, a data length of 0 and the reserved word.
                byte[] header = new byte[8];
                BitConverter.GetBytes(MountPointTag).CopyTo(header, 0);
                if (!DeviceIoControl(handle, DeleteReparsePoint, header, header.Length, null, 0, out _, IntPtr.Zero))
                    return false;
            }
            finally { CloseHandle(handle); }
            Directory.Delete(linkPath, false);
            return true;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or IOException
                                       or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    private static IntPtr Open(string path, uint access) =>
        CreateFileW(path, access, ShareAll, IntPtr.Zero, OpenExisting, BackupSemantics | OpenReparsePoint, IntPtr.Zero);

    // A mount-point REPARSE_DATA_BUFFER: tag, data length, reserved, the substitute and print
    // names' offsets and lengths in bytes, then both names, each ended by a null character.
    private static byte[] MountPointData(string substitute, string print)
    {
        byte[] sub = Encoding.Unicode.GetBytes(substitute), shown = Encoding.Unicode.GetBytes(print);
        int pathBuffer = sub.Length + 2 + shown.Length + 2;
        byte[] data = new byte[16 + pathBuffer];
        BitConverter.GetBytes(MountPointTag).CopyTo(data, 0);
        BitConverter.GetBytes((ushort)(8 + pathBuffer)).CopyTo(data, 4);
        BitConverter.GetBytes((ushort)0).CopyTo(data, 8);
        BitConverter.GetBytes((ushort)sub.Length).CopyTo(data, 10);
        BitConverter.GetBytes((ushort)(sub.Length + 2)).CopyTo(data, 12);
        BitConverter.GetBytes((ushort)shown.Length).CopyTo(data, 14);
        sub.CopyTo(data, 16);
        shown.CopyTo(data, 16 + sub.Length + 2);
        return data;
    }
}
