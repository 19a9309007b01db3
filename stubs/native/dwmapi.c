/* Stand-in for the Windows DLL dwmapi.dll, for Mono on Linux (libdwmapi.dll.so). There is no
 * desktop window manager: frame attributes are accepted and dropped, and frame bounds of Mono's
 * windows are unknown (E_FAIL, so callers fall back). */
#include "winstub.h"

HRESULT DwmSetWindowAttribute(void *hwnd, DWORD attr, const void *value, DWORD size)
{
    if (!hwnd || !value || !size) return E_INVALIDARG;
    (void)attr;
    return S_OK;
}

HRESULT DwmGetWindowAttribute(void *hwnd, DWORD attr, void *value, DWORD size)
{
    if (!hwnd || !value || !size) return E_INVALIDARG;
    (void)attr;
    memset(value, 0, size);
    return E_FAIL;
}
