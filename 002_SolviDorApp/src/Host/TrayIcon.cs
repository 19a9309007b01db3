using System.Runtime.InteropServices;
using SolviDor.App.Native;

namespace SolviDor.App.Host;

/// <summary>
/// The notification icon over Shell_NotifyIconW, with a hidden message window for its callbacks.
/// A left click (or Enter/Space) raises <see cref="Activated"/>; a right click or the menu key
/// raises <see cref="ContextRequested"/> with the screen point to open a menu at. When Explorer
/// restarts, the icon is added again with what it last showed.
/// </summary>
internal sealed class TrayIcon : NativeWindow, IDisposable
{
    private const int IconId = 1;
    private const int CallbackMessage = Shell32.WM_APP + 1;

    private readonly int _taskbarCreated;
    private nint _icon;
    private string _tip = "";
    private bool _added;

    public TrayIcon()
    {
        CreateHandle(new CreateParams { Caption = "SolviDorTray" });
        _taskbarCreated = Shell32.RegisterWindowMessage("TaskbarCreated");
    }

    public event Action? Activated;

    public event Action<int, int>? ContextRequested;

    /// <summary>True when the shell took NOTIFYICON_VERSION_4 for this icon.</summary>
    public bool VersionAccepted { get; private set; }

    public bool Add(nint icon, string tip)
    {
        _icon = icon;
        _tip = tip ?? "";
        var data = Data(Shell32.NIF_MESSAGE | Shell32.NIF_ICON | Shell32.NIF_TIP | Shell32.NIF_SHOWTIP);
        if (!Shell32.Shell_NotifyIcon(Shell32.NIM_ADD, ref data)) return false;
        _added = true;
        data.uVersion = Shell32.NOTIFYICON_VERSION_4;
        VersionAccepted = Shell32.Shell_NotifyIcon(Shell32.NIM_SETVERSION, ref data);
        return true;
    }

    public bool Modify(nint icon, string tip)
    {
        _icon = icon;
        _tip = tip ?? "";
        var data = Data(Shell32.NIF_ICON | Shell32.NIF_TIP | Shell32.NIF_SHOWTIP);
        return Shell32.Shell_NotifyIcon(Shell32.NIM_MODIFY, ref data);
    }

    /// <summary>Gives the keyboard focus back to the icon, as after a dismissed flyout.</summary>
    public void SetFocus()
    {
        var data = Data(0);
        _ = Shell32.Shell_NotifyIcon(Shell32.NIM_SETFOCUS, ref data);
    }

    /// <summary>The icon's rectangle on screen, or null with the failing HRESULT.</summary>
    public NativeRect? GetRect(out int hresult)
    {
        var id = new NotifyIconIdentifier { cbSize = Marshal.SizeOf<NotifyIconIdentifier>(), hWnd = Handle, uID = IconId };
        try
        {
            hresult = Shell32.Shell_NotifyIconGetRect(ref id, out var rect);
            return hresult == 0 && rect.Width > 0 && rect.Height > 0 ? rect : null;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            hresult = unchecked((int)0x80004005);
            return null;
        }
    }

    /// <summary>Acts as if the icon had been clicked.</summary>
    public void SimulateSelect() => Activated?.Invoke();

    /// <summary>
    /// Shows a popup menu at the point and returns the chosen item's position in
    /// <paramref name="items"/>, counted from 1, or 0 when nothing was chosen. "-" is a separator.
    /// </summary>
    public int ShowMenu(int x, int y, IReadOnlyList<string> items)
    {
        var menu = Shell32.CreatePopupMenu();
        if (menu == 0) return 0;
        try
        {
            for (var i = 0; i < items.Count; i++)
            {
                _ = items[i] == "-"
                    ? Shell32.AppendMenu(menu, Shell32.MF_SEPARATOR, 0, "")
                    : Shell32.AppendMenu(menu, Shell32.MF_STRING, (nuint)(i + 1), items[i]);
            }

            // The menu's owner must be the foreground window, or the menu stays open after a click
            // elsewhere; the WM_NULL afterwards lets the shell finish the menu's loop.
            _ = Shell32.SetForegroundWindow(Handle);
            var align = Shell32.TPM_BOTTOMALIGN | (x > Screen.PrimaryScreen!.Bounds.Width / 2 ? Shell32.TPM_RIGHTALIGN : 0);
            var chosen = Shell32.TrackPopupMenuEx(menu, Shell32.TPM_RETURNCMD | Shell32.TPM_NONOTIFY | Shell32.TPM_RIGHTBUTTON | align, x, y, Handle, 0);
            _ = Shell32.PostMessage(Handle, Shell32.WM_NULL, 0, 0);
            return chosen is > 0 && chosen <= items.Count ? chosen : 0;
        }
        finally
        {
            _ = Shell32.DestroyMenu(menu);
        }
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == CallbackMessage)
        {
            // Version 4 puts the event in the low word of lParam and the anchor point in wParam;
            // older versions send the mouse message itself, and the point is the cursor's.
            var code = Shell32.LoWord(m.LParam);
            if (code is Shell32.NIN_SELECT or Shell32.NIN_KEYSELECT or Shell32.WM_LBUTTONUP)
            {
                Activated?.Invoke();
            }
            else if (code is Shell32.WM_CONTEXTMENU or Shell32.WM_RBUTTONUP)
            {
                int px, py;
                if (VersionAccepted)
                {
                    px = (short)Shell32.LoWord(m.WParam);
                    py = (short)Shell32.HiWord(m.WParam);
                }
                else
                {
                    _ = Shell32.GetCursorPos(out var cursor);
                    px = cursor.X;
                    py = cursor.Y;
                }

                ContextRequested?.Invoke(px, py);
            }

            return;
        }

        if (_taskbarCreated != 0 && m.Msg == _taskbarCreated && _added)
        {
            _added = false;
            _ = Add(_icon, _tip);
            return;
        }

        base.WndProc(ref m);
    }

    private NotifyIconData Data(int flags)
    {
        var tip = _tip.Length > 127 ? _tip.Substring(0, 127) : _tip;
        return new NotifyIconData
        {
            cbSize = Marshal.SizeOf<NotifyIconData>(),
            hWnd = Handle,
            uID = IconId,
            uFlags = flags,
            uCallbackMessage = CallbackMessage,
            hIcon = _icon,
            szTip = tip,
            szInfo = "",
            szInfoTitle = "",
        };
    }

    public void Dispose()
    {
        if (_added)
        {
            var data = Data(0);
            _ = Shell32.Shell_NotifyIcon(Shell32.NIM_DELETE, ref data);
            _added = false;
        }

        if (Handle != IntPtr.Zero) DestroyHandle();
    }
}
