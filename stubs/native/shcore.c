/* Stand-in for the Windows DLL shcore.dll (GetDpiForMonitor), for Mono on Linux (libshcore.dll.so):
 * the one Xvfb monitor is at 96 DPI. */
#include "winstub.h"

HRESULT GetDpiForMonitor(void *mon, int type, unsigned *x, unsigned *y)
{
    if (!mon || !x || !y || type < 0 || type > 2) return E_INVALIDARG;
    *x = *y = 96;
    return S_OK;
}
