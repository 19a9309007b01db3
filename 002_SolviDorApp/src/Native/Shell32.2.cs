using System.Runtime.InteropServices;
using System.Security.Principal;

namespace SolviDor.App.Native;

/// <summary>
/// Sequential Unicode layout matching the native APPBARDATA; cbSize must be set to the struct size.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct AppBarData
{
    public int cbSize;
    public IntPtr hWnd;
    public int uCallbackMessage;
    public int uEdge;
    public NativeRect rc;
    public IntPtr lParam;
}

/// <summary>
/// Sequential layout passed to native code; cbSize must be set before the call.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct NotifyIconIdentifier
{
    public int cbSize;
    public IntPtr hWnd;
    public int uID;
    public Guid guidItem;
}
