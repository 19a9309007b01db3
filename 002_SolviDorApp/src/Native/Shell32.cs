/*
 * Gathers the shell, user32 and shcore imports and constants for a notification-area icon, its
 * popup menu, taskbar and monitor geometry, and window activation, plus two helpers that bring
 * this process's windows forward. Native failures surface only through return values; none of
 * these members turns them into exceptions.
 */
using System.Runtime.InteropServices;

namespace SolviDor.App.Native;

internal static class Shell32
{
    public const int NIM_ADD = 0x0;
    public const int NIM_MODIFY = 0x1;
    public const int NIM_DELETE = 0x2;
    public const int NIM_SETFOCUS = 0x3;
    public const int NIM_SETVERSION = 0x4;

    public const int NIF_MESSAGE = 0x1;
    public const int NIF_ICON = 0x2;
    public const int NIF_TIP = 0x4;
    public const int NIF_STATE = 0x8;
    public const int NIF_SHOWTIP = 0x80;

    /// <summary>
    /// After NIM_SETVERSION with this version, the icon's callback message carries the event, such
    /// as NIN_SELECT, NIN_KEYSELECT or WM_CONTEXTMENU, in the low word of lParam and the icon id in
    /// the high word, which LoWord and HiWord extract.
    /// </summary>
    public const int NOTIFYICON_VERSION_4 = 4;
    public const int NIN_SELECT = 0x400;
    public const int NIN_KEYSELECT = 0x401;
    public const int WM_CONTEXTMENU = 0x7B;

    public const int WM_LBUTTONUP = 0x202;
    public const int WM_RBUTTONUP = 0x205;
    /// <summary>
    /// Message ids from WM_APP upward are free for private use, such as an icon callback message.
    /// </summary>
    public const int WM_APP = 0x8000;
    public const int WM_NULL = 0x0;

    public const int ABM_GETSTATE = 0x4;
    public const int ABM_GETTASKBARPOS = 0x5;
    public const int ABS_AUTOHIDE = 0x1;
    public const int ABE_LEFT = 0, ABE_TOP = 1, ABE_RIGHT = 2, ABE_BOTTOM = 3;

    /// <summary>
    /// Makes MonitorFromPoint return the nearest monitor instead of none when the point lies off
    /// every screen.
    /// </summary>
    public const int MONITOR_DEFAULTTONEAREST = 0x2;
    public const int MDT_EFFECTIVE_DPI = 0x0;

    public const uint MF_STRING = 0x00000000;
    public const uint MF_SEPARATOR = 0x00000800;
    /// <summary>
    /// With TPM_RETURNCMD, TrackPopupMenuEx returns the chosen item's id, or 0 when the menu is
    /// dismissed, instead of posting a command message.
    /// </summary>
    public const uint TPM_RETURNCMD = 0x00000100;
    public const uint TPM_RIGHTBUTTON = 0x00000002;
    public const uint TPM_BOTTOMALIGN = 0x00000020;
    public const uint TPM_RIGHTALIGN = 0x00000008;
    public const uint TPM_NONOTIFY = 0x00000080;

    /// <summary>
    /// Paired with GetSystemMetricsForDpi and a DPI from GetDpiForMonitor to get the small icon
    /// width for one monitor.
    /// </summary>
    public const int SM_CXSMICON = 49;

    [DllImport("shell32.dll", EntryPoint = "Shell_NotifyIconW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool Shell_NotifyIcon(int message, ref NotifyIconData data);

    [DllImport("shell32.dll")]
    public static extern int Shell_NotifyIconGetRect(ref NotifyIconIdentifier identifier, out NativeRect iconLocation);

    [DllImport("shell32.dll")]
    public static extern nint SHAppBarMessage(int message, ref AppBarData data);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int RegisterWindowMessage(string message);

    [DllImport("user32.dll")]
    public static extern bool DestroyIcon(nint icon);

    [DllImport("user32.dll")]
    public static extern nint MonitorFromPoint(NativePoint point, int flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);

    [DllImport("shcore.dll")]
    public static extern int GetDpiForMonitor(nint monitor, int type, out uint dpiX, out uint dpiY);

    [DllImport("user32.dll")]
    public static extern int GetSystemMetricsForDpi(int index, uint dpi);

    [DllImport("user32.dll")]
    public static extern bool GetCursorPos(out NativePoint point);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool PostMessage(nint hWnd, int message, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("user32.dll")]
    private static extern void keybd_event(byte key, byte scan, uint flags, nuint extra);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc proc, nint lParam);

    [DllImport("user32.dll")]
    private static extern int GetWindowThreadProcessId(nint hWnd, out int processId);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint hWnd, nint after, int x, int y, int cx, int cy, uint flags);

    private delegate bool EnumWindowsProc(nint hWnd, nint lParam);

    /// <summary>Brings the process's own visible windows above every other application by making them topmost.</summary>
    public static int RaiseOwnWindows()
    {
        int mine = System.Diagnostics.Process.GetCurrentProcess().Id;
        int raised = 0;
        // The callback returns true so enumeration continues through every top-level window;
        // raised counts each visible window of this process whose SetWindowPos call was made,
        // whether or not that call succeeded.
        EnumWindows((hWnd, _) =>
        {
            GetWindowThreadProcessId(hWnd, out int processId);
            if (processId == mine && IsWindowVisible(hWnd))
            {
                SetWindowPos(hWnd, new IntPtr(-1), 0, 0, 0, 0, 0x0040 | 0x0002 | 0x0001);
                raised++;
            }
            return true;
        }, IntPtr.Zero);

        return raised;
    }

    [DllImport("user32.dll")]
    public static extern nint CreatePopupMenu();

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool AppendMenu(nint menu, uint flags, nuint id, string text);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern int TrackPopupMenuEx(nint menu, uint flags, int x, int y, nint hWnd, nint parameters);

    [DllImport("user32.dll")]
    public static extern bool DestroyMenu(nint menu);

    public static void ForceForeground(nint window)
    {
        const byte VK_MENU = 0x12;
        const uint KEYEVENTF_KEYUP = 0x2;
        // Pressing and releasing Alt gives this process the latest input event, which Windows
        // checks before it lets SetForegroundWindow take the foreground from another application.
        keybd_event(VK_MENU, 0, 0, UIntPtr.Zero);
        keybd_event(VK_MENU, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
        SetForegroundWindow(window);
    }

    /// <summary>
    /// Both return values from 0 to 65535; for example 0x00C80064 gives LoWord 100 and HiWord 200.
    /// </summary>
    public static int LoWord(nint value) => (int)(value & 0xFFFF);
    public static int HiWord(nint value) => (int)((long)value >> 16 & 0xFFFF);
}
