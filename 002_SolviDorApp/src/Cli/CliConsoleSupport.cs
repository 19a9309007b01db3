/*
 * Lets a windowless Windows executable print to the console it was started from. When standard
 * output has no usable handle or reports an unknown file type, it attaches to the parent process's
 * console. It then sets console output to UTF-8 without a byte order mark.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace SolviDor.App.Cli;

/// <summary>
/// Better Windows console support for CLI output from a WinExe single-file app.
/// </summary>
internal static class CliConsoleSupport
{
    private const int AttachParentProcess = -1;
    private const int StdOutputHandle = -11;
    private const uint FileTypeUnknown = 0;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(int dwProcessId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GetStdHandle(int nStdHandle);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetFileType(IntPtr hFile);

    public static void AttachIfInteractive()
    {
        try
        {
            var handle = GetStdHandle(StdOutputHandle);
            // GetStdHandle gives zero when no handle is set and -1 on failure, so both are treated
            // as unusable.
            var isUsableHandle = handle != IntPtr.Zero && handle != new IntPtr(-1);
            var fileType = isUsableHandle ? GetFileType(handle) : FileTypeUnknown;
            // A valid handle of a known type, such as a file or pipe, means output is already
            // redirected, so no parent console is attached in that case.
            if (!isUsableHandle || fileType == FileTypeUnknown)
                AttachConsole(AttachParentProcess);

            // Set even when attaching fails, so anything written through Console is encoded as
            // UTF-8 with no leading byte order mark.
            Console.OutputEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
        }
        catch
        {
            // Redirected output still works; attach is best-effort.
        }
    }
}
