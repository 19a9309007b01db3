/* Stand-in for the Windows DLL user32.dll, for Mono on Linux (libuser32.dll.so). There is no
 * Win32 window manager under Mono/Xvfb: one monitor (the Xvfb screen, see winstub.h), window
 * calls on Mono's own handles are plain answers, menus are kept but never shown: the user's pick
 * is read from a file (see TrackPopupMenuEx). */
#include "winstub.h"

#define MONITOR ((void *)(intptr_t)0x10001)
#define ERROR_INVALID_WINDOW_HANDLE 1400
#define ALIAS(n) __attribute__((alias(#n)))

/* RegisterWindowMessageW: one id in 0xC000..0xFFFF per name, names compared case-insensitively. */
static char *msgnames[0x4000];
static int nmsg;
unsigned RegisterWindowMessageW(const WCHAR *name)
{
    if (!name || !*name) FAIL_LE(87, 0);
    char *n = ws_utf8(name);
    for (int i = 0; i < nmsg; i++) if (!strcasecmp(msgnames[i], n)) { free(n); return 0xC000 + i; }
    if (nmsg >= 0x4000) { free(n); FAIL_LE(8, 0); }
    msgnames[nmsg] = n;
    return 0xC000 + nmsg++;
}
unsigned RegisterWindowMessage(const WCHAR *name) ALIAS(RegisterWindowMessageW);

BOOL DestroyIcon(void *icon) { return icon != NULL; } /* Mono's icon handles belong to libgdiplus */

void *MonitorFromPoint(POINT pt, DWORD flags)
{
    int w, h; ws_screen(&w, &h);
    if (flags == 0 && (pt.x < 0 || pt.y < 0 || pt.x >= w || pt.y >= h)) return NULL; /* MONITOR_DEFAULTTONULL */
    return MONITOR;
}

typedef struct { uint32_t cbSize; RECT rcMonitor, rcWork; uint32_t dwFlags; WCHAR szDevice[32]; } MONITORINFOEXW;
BOOL GetMonitorInfoW(void *mon, MONITORINFOEXW *mi)
{
    if (mon != MONITOR || !mi || mi->cbSize < 40) FAIL_LE(87, 0);
    int w, h; ws_screen(&w, &h);
    mi->rcMonitor = (RECT){ 0, 0, w, h };
    mi->rcWork = (RECT){ 0, 0, w, h - WS_TASKBAR };
    mi->dwFlags = 1; /* MONITORINFOF_PRIMARY */
    if (mi->cbSize >= sizeof *mi) ws_to16("\\\\.\\DISPLAY1", mi->szDevice, 32);
    return 1;
}
BOOL GetMonitorInfo(void *mon, MONITORINFOEXW *mi) ALIAS(GetMonitorInfoW);

int GetSystemMetricsForDpi(int index, unsigned dpi)
{
    int w, h; ws_screen(&w, &h);
    int s = 0;
    switch (index) {
    case 0: return w;                    /* SM_CXSCREEN (not scaled) */
    case 1: return h;                    /* SM_CYSCREEN */
    case 4: s = 23; break;               /* SM_CYCAPTION */
    case 5: case 6: s = 1; break;        /* SM_CXBORDER, SM_CYBORDER */
    case 11: case 12: s = 32; break;     /* SM_CXICON, SM_CYICON */
    case 49: case 50: s = 16; break;     /* SM_CXSMICON, SM_CYSMICON */
    case 32: case 33: s = 4; break;      /* SM_CXFRAME, SM_CYFRAME */
    case 92: s = 4; break;               /* SM_CXPADDEDBORDER */
    default: return 0;
    }
    return (int)((s * (dpi ? dpi : 96) + 48) / 96);
}

BOOL GetCursorPos(POINT *pt)
{
    if (!pt) FAIL_LE(87, 0);
    int w, h; ws_screen(&w, &h);
    pt->x = w / 2; pt->y = h / 2;
    return 1;
}

/* Mono's window handles are not Win32 windows: nothing here can receive a posted message. */
BOOL PostMessageW(void *hwnd, unsigned msg, intptr_t wp, intptr_t lp) { (void)hwnd; (void)msg; (void)wp; (void)lp; FAIL_LE(ERROR_INVALID_WINDOW_HANDLE, 0); }
BOOL PostMessage(void *hwnd, unsigned msg, intptr_t wp, intptr_t lp) ALIAS(PostMessageW);
BOOL PostMessageA(void *hwnd, unsigned msg, intptr_t wp, intptr_t lp) ALIAS(PostMessageW);
BOOL SetForegroundWindow(void *hwnd) { return hwnd != NULL; }
void keybd_event(uint8_t vk, uint8_t scan, DWORD flags, uintptr_t extra) { (void)vk; (void)scan; (void)flags; (void)extra; }
BOOL EnumWindows(void *proc, intptr_t lp) { (void)proc; (void)lp; return 1; } /* no Win32 top-level windows */
DWORD GetWindowThreadProcessId(void *hwnd, DWORD *pid) { (void)hwnd; if (pid) *pid = 0; errno = ERROR_INVALID_WINDOW_HANDLE; return 0; }
BOOL IsWindowVisible(void *hwnd) { (void)hwnd; return 0; }
BOOL SetWindowPos(void *hwnd, void *after, int x, int y, int cx, int cy, unsigned flags)
{ (void)after; (void)x; (void)y; (void)cx; (void)cy; (void)flags; return hwnd != NULL; }
BOOL PrintWindow(void *hwnd, void *hdc, unsigned flags) { (void)hwnd; (void)hdc; (void)flags; FAIL_LE(ERROR_INVALID_WINDOW_HANDLE, 0); }
BOOL GetWindowRect(void *hwnd, RECT *r) { (void)hwnd; if (r) memset(r, 0, sizeof *r); FAIL_LE(ERROR_INVALID_WINDOW_HANDLE, 0); }

/* Popup menus: the items are kept; with no shell to show them, the user's pick is a line appended
 * to the file that SOLVIDOR_MENU_PICKS names (see TrackPopupMenuEx). */
#define MENU_MAGIC 0x4D454E55u
typedef struct { uint32_t magic; int n; struct { unsigned flags; uintptr_t id; char *text; } item[64]; } menu;
static int is_menu(void *m) { return m && *(uint32_t *)m == MENU_MAGIC; }
void *CreatePopupMenu(void) { menu *m = calloc(1, sizeof *m); m->magic = MENU_MAGIC; return m; }
BOOL AppendMenuW(void *hm, unsigned flags, uintptr_t id, const WCHAR *text)
{
    menu *m = hm;
    if (!is_menu(m)) FAIL_LE(1401, 0); /* ERROR_INVALID_MENU_HANDLE */
    if (m->n >= 64) FAIL_LE(8, 0);
    m->item[m->n].flags = flags; m->item[m->n].id = id;
    m->item[m->n++].text = (flags & 0x800) || !text ? NULL : ws_utf8(text); /* MF_SEPARATOR */
    return 1;
}
BOOL AppendMenu(void *hm, unsigned flags, uintptr_t id, const WCHAR *text) ALIAS(AppendMenuW);
/* Each menu tracked takes the picks file's next line not yet taken, and returns the id of the first
 * enabled item whose text begins with it (case-insensitive); with no new line, or no such item, the
 * menu is dismissed: 0. */
static long picks_taken;
int TrackPopupMenuEx(void *hm, unsigned flags, int x, int y, void *hwnd, void *tpm)
{
    (void)flags; (void)x; (void)y; (void)hwnd; (void)tpm;
    menu *m = hm;
    if (!is_menu(m)) FAIL_LE(1401, 0);
    const char *path = getenv("SOLVIDOR_MENU_PICKS");
    FILE *f = path ? fopen(path, "r") : NULL;
    int id = 0;
    if (f) {
        char line[256];
        for (long n = 0; fgets(line, sizeof line, f); n++) {
            if (n < picks_taken) continue;
            picks_taken++;
            line[strcspn(line, "\r\n")] = 0;
            for (int i = 0; *line && !id && i < m->n; i++) /* not separators, MF_GRAYED or MF_DISABLED */
                if (m->item[i].text && !(m->item[i].flags & 3) && !strncasecmp(m->item[i].text, line, strlen(line))) id = (int)m->item[i].id;
            break;
        }
        fclose(f);
    }
    errno = 0;
    return id;
}
BOOL DestroyMenu(void *hm)
{
    menu *m = hm;
    if (!is_menu(m)) FAIL_LE(1401, 0);
    for (int i = 0; i < m->n; i++) free(m->item[i].text);
    m->magic = 0; free(m);
    return 1;
}
