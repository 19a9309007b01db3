/*
 * Thin wrappers over DwmSetWindowAttribute and DwmGetWindowAttribute that treat an HRESULT of 0 as
 * success.
 */
using System.Runtime.InteropServices;

namespace SolviDor.App.Native;

internal static class Dwm
{
    public const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
    public const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    public const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
    public const int DWMWA_BORDER_COLOR = 34;
    public const int DWMWA_CAPTION_COLOR = 35;
    public const int DWMWA_TEXT_COLOR = 36;
    public const int DWMWCP_ROUND = 2;

    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(nint hWnd, int attribute, ref int value, int size);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint hWnd, int attribute, out NativeRect rect, int size);

    /// <summary>
    /// Sets five frame attributes independently and counts successes, so the result ranges from 0
    /// to 5; one rejected attribute does not stop the rest.
    /// </summary>
    public static int ApplyDarkFrame(nint handle)
    {
        int applied = 0;
        if (Set(handle, DWMWA_USE_IMMERSIVE_DARK_MODE, 1)) applied++;
        if (Set(handle, DWMWA_CAPTION_COLOR, 0x0A0A0A)) applied++;
        if (Set(handle, DWMWA_BORDER_COLOR, 0x272626)) applied++;
        if (Set(handle, DWMWA_TEXT_COLOR, 0xFFF5F4)) applied++;
        if (Set(handle, DWMWA_WINDOW_CORNER_PREFERENCE, DWMWCP_ROUND)) applied++;
        return applied;
    }

    public static bool RoundCorners(nint handle) => Set(handle, DWMWA_WINDOW_CORNER_PREFERENCE, DWMWCP_ROUND);

    /// <summary>
    /// unchecked is needed because 0xFFFFFFFE exceeds int.MaxValue.
    /// </summary>
    public static bool NoBorderColour(nint handle) => Set(handle, DWMWA_BORDER_COLOR, unchecked((int)0xFFFFFFFE));

    /// <summary>
    /// Passes the 16-byte NativeRect size; bounds holds usable values only when this returns true.
    /// </summary>
    public static bool TryGetFrameBounds(nint handle, out NativeRect bounds)
        => DwmGetWindowAttribute(handle, DWMWA_EXTENDED_FRAME_BOUNDS, out bounds, Marshal.SizeOf<NativeRect>()) == 0;

    /// <summary>
    /// value is passed by reference as a 4-byte int for every attribute.
    /// </summary>
    private static bool Set(nint handle, int attribute, int value) => DwmSetWindowAttribute(handle, attribute, ref value, sizeof(int)) == 0;
}
