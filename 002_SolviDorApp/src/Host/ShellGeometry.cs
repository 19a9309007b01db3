using System;
using System.Globalization;
using System.Runtime.InteropServices;
using SolviDor.App.Native;
using SolviDor.Core.State;

namespace SolviDor.App.Host;

// Where the working area and the taskbar are, in physical pixels, and which monitor holds the
// tray icon. Read from the system at the moment of the click.
internal sealed class Geometry
{
    public PlacementInput Input = null!;
    public uint Dpi;
    public double Scale;
}

internal static class ShellGeometry
{
    // `tray` supplies the rectangle of the icon the click came from; without it the taskbar's
    // centre picks the monitor. Only called when the flyout is about to open.
    public static Geometry Describe(TrayIcon? tray)
    {
        // The icon's rectangle, when known, picks the monitor more precisely than the taskbar
        // does.
        Nullable<NativeRect> anchor = tray?.GetRect(out _);

        var barData = new AppBarData { cbSize = Marshal.SizeOf<AppBarData>() };
        var taskbarFound = Shell32.SHAppBarMessage(Shell32.ABM_GETTASKBARPOS, ref barData) != IntPtr.Zero;
        var autoState = new AppBarData { cbSize = barData.cbSize };
        // Bit 1 of the state answer is the auto-hide flag; the other bits are ignored.
        var autoHide = (Shell32.SHAppBarMessage(Shell32.ABM_GETSTATE, ref autoState) & 1) != 0;

        NativePoint spot;
        if (anchor is { } rect) spot = new NativePoint { X = (rect.Left + rect.Right) / 2, Y = (rect.Top + rect.Bottom) / 2 };
        else if (taskbarFound) spot = new NativePoint { X = (barData.rc.Left + barData.rc.Right) / 2, Y = (barData.rc.Top + barData.rc.Bottom) / 2 };
        else spot = new NativePoint { X = 0, Y = 0 };

        var monitor = Shell32.MonitorFromPoint(spot, Shell32.MONITOR_DEFAULTTONEAREST);
        var info = new MonitorInfo { cbSize = Marshal.SizeOf<MonitorInfo>() };
        Shell32.GetMonitorInfo(monitor, ref info);
        uint dpiX = 96, dpiY = 96;
        Shell32.GetDpiForMonitor(monitor, Shell32.MDT_EFFECTIVE_DPI, out dpiX, out dpiY);
        // A failed DPI query can leave zero; 96 keeps the scale at 1.0 instead of dividing to
        // zero.
        if (dpiX == 0) dpiX = 96;

        var monitorRect = new PixelRect(info.rcMonitor.Left, info.rcMonitor.Top, info.rcMonitor.Right, info.rcMonitor.Bottom);
        var work = new PixelRect(info.rcWork.Left, info.rcWork.Top, info.rcWork.Right, info.rcWork.Bottom);

        // The taskbar the shell reports, when it lies on this monitor; otherwise the side where the
        // work area falls short of the monitor.
        TaskbarEdge edge;
        PixelRect taskbar;
        // The overlap test skips a taskbar that sits on another monitor, since its rectangle would
        // not border this work area.
        if (taskbarFound && barData.rc.Right > monitorRect.Left && barData.rc.Left < monitorRect.Right
            && barData.rc.Bottom > monitorRect.Top && barData.rc.Top < monitorRect.Bottom)
        {
            edge = barData.uEdge == Shell32.ABE_LEFT ? TaskbarEdge.Left : barData.uEdge == Shell32.ABE_TOP ? TaskbarEdge.Top
                : barData.uEdge == Shell32.ABE_RIGHT ? TaskbarEdge.Right : TaskbarEdge.Bottom;
            taskbar = new PixelRect(barData.rc.Left, barData.rc.Top, barData.rc.Right, barData.rc.Bottom);
        }
        else if (work.Bottom < monitorRect.Bottom) { edge = TaskbarEdge.Bottom; taskbar = new PixelRect(monitorRect.Left, work.Bottom, monitorRect.Right, monitorRect.Bottom); }
        else if (work.Top > monitorRect.Top) { edge = TaskbarEdge.Top; taskbar = new PixelRect(monitorRect.Left, monitorRect.Top, monitorRect.Right, work.Top); }
        else if (work.Left > monitorRect.Left) { edge = TaskbarEdge.Left; taskbar = new PixelRect(monitorRect.Left, monitorRect.Top, work.Left, monitorRect.Bottom); }
        else if (work.Right < monitorRect.Right) { edge = TaskbarEdge.Right; taskbar = new PixelRect(work.Right, monitorRect.Top, monitorRect.Right, monitorRect.Bottom); }
        else { edge = TaskbarEdge.Bottom; taskbar = default; }

        // Scale is relative to 96 DPI, e.g. 144 DPI gives 1.5; only the horizontal DPI is used.
        var scale = dpiX / 96.0;
        var input = new PlacementInput
        {
            IconRect = anchor.HasValue ? new PixelRect(anchor.Value.Left, anchor.Value.Top, anchor.Value.Right, anchor.Value.Bottom) : null,
            Monitor = monitorRect,
            WorkArea = work,
            Scale = scale,
            Edge = edge,
            Taskbar = taskbar,
            AutoHide = autoHide,
            TextScale = SystemTextScale.Current(),
            RightToLeft = CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft,
        };

        return new Geometry { Input = input, Dpi = dpiX, Scale = scale };
    }
}
