/*
 * Sequential-layout structs for Win32 point and monitor-information calls; MonitorInfo's cbSize
 * must be set before use.
 */
using System.Runtime.InteropServices;

namespace SolviDor.App.Native;

[StructLayout(LayoutKind.Sequential)]
internal struct NativePoint
{
    public int X;
    public int Y;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct MonitorInfo
{
    public int cbSize;
    public NativeRect rcMonitor;
    public NativeRect rcWork;
    public int dwFlags;
}
