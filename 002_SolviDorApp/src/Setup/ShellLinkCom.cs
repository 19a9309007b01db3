/*
 * Declares the COM interop types used to write Windows shell shortcuts. A coclass whose
 * construction activates the shell link object, and the IShellLinkW interface used to read or set
 * a link's target path, arguments, description, working directory, show command and icon. No link
 * is created here; a caller constructs the coclass and works through the interfaces.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace SolviDor.App.Setup;

// The shell's link object (CLSID_ShellLink); created with new, it is activated through
// CoCreateInstance and cast to IShellLinkW or IPersistFile.
[ComImport]
[Guid("00021401-0000-0000-C000-000000000046")]
internal class ShellLinkCoClass
{
}

// IShellLinkW in its vtable order.
[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("000214F9-0000-0000-C000-000000000046")]
internal interface IShellLinkW
{
    /// <summary>
    /// COM calls these methods by vtable slot, not by name, so their count and order must not
    /// change. A removed or reordered entry would call the wrong native method. Each Get method
    /// fills a StringBuilder whose capacity should cover maxChars.
    /// </summary>
    void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int maxChars, IntPtr findData, uint flags);
    void GetIDList(out IntPtr idList);
    void SetIDList(IntPtr idList);
    void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int maxChars);
    void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
    void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int maxChars);
    void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
    void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int maxChars);
    void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
    void GetHotkey(out short hotkey);
    void SetHotkey(short hotkey);
    void GetShowCmd(out int showCmd);
    void SetShowCmd(int showCmd);
    void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder iconPath, int maxChars, out int iconIndex);
    void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string iconPath, int iconIndex);
    void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string relativePath, uint reserved);
    void Resolve(IntPtr window, uint flags);
    void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
}
