/*
 * Sequential-layout structs mirroring the Win32 APPBARDATA, NOTIFYICONIDENTIFIER and
 * NOTIFYICONDATAW shell structures. Field order and types must match the native layouts exactly
 * for the shell calls to read them correctly.
 */
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace SolviDor.App.Native;

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct AppBarData
{
    /// <summary>
    /// As usual for Win32 structs, cbSize must be set to the marshalled size before the struct is
    /// passed.
    /// </summary>
    public int cbSize;
    public IntPtr hWnd;
    public int uCallbackMessage;
    public int uEdge;
    public NativeRect rc;
    public IntPtr lParam;
}

[StructLayout(LayoutKind.Sequential)]
internal struct NotifyIconIdentifier
{
    /// <summary>
    /// Must hold the marshalled size of this struct before use.
    /// </summary>
    public int cbSize;
    public IntPtr hWnd;
    public int uID;
    public Guid guidItem;
}

/// <summary>
/// NOTIFYICONDATAW as Shell_NotifyIconW reads it: the tip, info and title are inline UTF-16
/// buffers of 128, 256 and 64 characters; uVersion shares its slot with uTimeout.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct NotifyIconData
{
    /// <summary>
    /// Must be set to Marshal.SizeOf of this struct, since the shell uses it to tell which layout
    /// it was given.
    /// </summary>
    public int cbSize;
    public IntPtr hWnd;
    public int uID;
    public int uFlags;
    public int uCallbackMessage;
    public IntPtr hIcon;
    /// <summary>
    /// ByValTStr copies the string into the fixed inline buffer, truncating longer text to leave
    /// room for the terminating null.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
    public string szTip;
    public int dwState;
    public int dwStateMask;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
    public string szInfo;
    public int uVersion;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string szInfoTitle;
    public int dwInfoFlags;
    public Guid guidItem;
    public IntPtr hBalloonIcon;
}
