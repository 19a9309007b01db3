/* Stand-in for the Windows DLL shell32.dll, for Mono on Linux (libshell32.dll.so): the
 * notification area is kept in memory (no shell shows it), the taskbar is a 40 px bar along the
 * bottom of the Xvfb screen, and SHFileOperationW FO_DELETE with FOF_ALLOWUNDO moves items into
 * the freedesktop trash ($XDG_DATA_HOME or $HOME/.local/share, Trash/files + Trash/info). */
#include "winstub.h"
#include <ftw.h>
#include <time.h>

/* ---- notification icons (NOTIFYICONDATAW, x64) ---- */
typedef struct { uint32_t cbSize; void *hWnd; uint32_t uID, uFlags, uCallbackMessage; void *hIcon; WCHAR szTip[128];
    uint32_t dwState, dwStateMask; WCHAR szInfo[256]; uint32_t uVersion; WCHAR szInfoTitle[64]; uint32_t dwInfoFlags;
    uint8_t guidItem[16]; void *hBalloonIcon; } NOTIFYICONDATAW;
typedef struct { uint32_t cbSize; void *hWnd; uint32_t uID; uint8_t guidItem[16]; } NOTIFYICONIDENTIFIER;
typedef struct { int used; void *hwnd; uint32_t uid; uint8_t guid[16]; uint32_t callback, version; char *tip; } tray;
static tray icons[16];

static tray *find_icon(void *hwnd, uint32_t uid, const uint8_t *guid)
{
    static const uint8_t zero[16];
    for (int i = 0; i < 16; i++)
        if (icons[i].used && (guid && memcmp(guid, zero, 16) ? !memcmp(icons[i].guid, guid, 16) : icons[i].hwnd == hwnd && icons[i].uid == uid))
            return &icons[i];
    return NULL;
}

BOOL Shell_NotifyIconW(DWORD msg, const NOTIFYICONDATAW *d)
{
    if (!d || d->cbSize < 32) FAIL_LE(87, 0);
    const uint8_t *guid = (d->uFlags & 0x20) && d->cbSize >= 968 ? d->guidItem : NULL; /* NIF_GUID */
    tray *t = find_icon(d->hWnd, d->uID, guid);
    if (msg == 0) { /* NIM_ADD */
        if (t) FAIL_LE(87, 0);
        for (int i = 0; i < 16 && !t; i++) if (!icons[i].used) t = &icons[i];
        if (!t) FAIL_LE(8, 0);
        memset(t, 0, sizeof *t);
        t->used = 1; t->hwnd = d->hWnd; t->uid = d->uID;
        if (guid) memcpy(t->guid, guid, 16);
    } else if (!t) FAIL_LE(87, 0);
    if (msg == 2) { free(t->tip); memset(t, 0, sizeof *t); return 1; } /* NIM_DELETE */
    if (msg == 4) { t->version = d->uVersion; return 1; }            /* NIM_SETVERSION */
    if (msg == 0 || msg == 1) {                                        /* NIM_ADD, NIM_MODIFY */
        if (d->uFlags & 1) t->callback = d->uCallbackMessage;
        if ((d->uFlags & 4) && d->cbSize >= 296) { free(t->tip); t->tip = ws_utf8(d->szTip); }
    }
    return 1;
}

/* The icon sits in the taskbar's bottom-right corner, left of a clock-sized gap. */
HRESULT Shell_NotifyIconGetRect(const NOTIFYICONIDENTIFIER *id, RECT *r)
{
    if (!id || !r || id->cbSize < 20) return E_INVALIDARG;
    tray *t = find_icon(id->hWnd, id->uID, id->cbSize >= 36 ? id->guidItem : NULL);
    if (!t) return E_FAIL;
    int w, h; ws_screen(&w, &h);
    int slot = (int)(t - icons);
    r->right = w - 88 - slot * 24; r->left = r->right - 24;
    r->top = h - WS_TASKBAR + 8; r->bottom = r->top + 24;
    return S_OK;
}

typedef struct { uint32_t cbSize; void *hWnd; uint32_t uCallbackMessage, uEdge; RECT rc; intptr_t lParam; } APPBARDATA;
uintptr_t SHAppBarMessage(DWORD msg, APPBARDATA *d)
{
    int w, h; ws_screen(&w, &h);
    switch (msg) {
    case 5: /* ABM_GETTASKBARPOS */
        if (!d) return 0;
        d->uEdge = 3; d->rc = (RECT){ 0, h - WS_TASKBAR, w, h };
        return 1;
    case 4: return 2;  /* ABM_GETSTATE: ABS_ALWAYSONTOP, not auto-hidden */
    default: return 0;
    }
}

/* ---- SHFileOperationW (SHFILEOPSTRUCTW, x64) ---- */
typedef struct { void *hwnd; uint32_t wFunc; const WCHAR *pFrom, *pTo; uint16_t fFlags; BOOL fAnyOperationsAborted;
    void *hNameMappings; const WCHAR *lpszProgressTitle; } SHFILEOPSTRUCTW;

static int rm_one(const char *p, const struct stat *s, int f, struct FTW *w) { (void)s; (void)f; (void)w; return remove(p); }

static int to_trash(const char *p)
{
    const char *x = getenv("XDG_DATA_HOME");
    char *d = x && *x ? strdup(x) : ws_datadir(".");
    char *base = strrchr(p, '/') ? strrchr(p, '/') + 1 : (char *)p;
    size_t n = strlen(d) + strlen(base) + 64;
    char *files = malloc(n), *info = malloc(n), *dst = malloc(n), *inf = malloc(n + 16);
    sprintf(files, "%s/Trash", d); mkdir(files, 0700);
    sprintf(info, "%s/Trash/info", d); mkdir(info, 0700);
    sprintf(files, "%s/Trash/files", d); mkdir(files, 0700);
    int r = -1;
    for (int i = 1; i < 10000; i++) {
        if (i == 1) sprintf(dst, "%s/%s", files, base); else sprintf(dst, "%s/%s.%d", files, base, i);
        sprintf(inf, "%s/%s.trashinfo", info, dst + strlen(files) + 1);
        struct stat st;
        if (!lstat(dst, &st) || !lstat(inf, &st)) continue;
        FILE *f = fopen(inf, "w");
        if (!f) break;
        char when[32]; time_t now = time(NULL); strftime(when, sizeof when, "%Y-%m-%dT%H:%M:%S", localtime(&now));
        fputs("[Trash Info]\nPath=", f);
        for (const unsigned char *c = (const unsigned char *)p; *c; c++)
            if ((*c >= 'a' && *c <= 'z') || (*c >= 'A' && *c <= 'Z') || (*c >= '0' && *c <= '9') || strchr("/-_.~", *c)) fputc(*c, f);
            else fprintf(f, "%%%02X", *c);
        fprintf(f, "\nDeletionDate=%s\n", when);
        fclose(f);
        r = rename(p, dst);
        if (r) unlink(inf);
        break;
    }
    free(d); free(files); free(info); free(dst); free(inf);
    return r;
}

int SHFileOperationW(SHFILEOPSTRUCTW *op)
{
    if (!op || !op->pFrom) return 87;
    op->fAnyOperationsAborted = 0;
    if (op->wFunc != 3) return 0x78; /* only FO_DELETE is served here (DE_ACCESSDENIEDSRC-style refusal) */
    int rc = 0;
    for (const WCHAR *s = op->pFrom; *s; s += ws_len(s) + 1) {
        char *p = ws_path(s);
        if (p[0] != '/') { char cwd[4096]; if (getcwd(cwd, sizeof cwd)) { char *a = malloc(strlen(cwd) + strlen(p) + 2); sprintf(a, "%s/%s", cwd, p); free(p); p = a; } }
        struct stat st;
        if (lstat(p, &st)) rc = 0x7C; /* DE_INVALIDFILES */
        else if ((op->fFlags & 0x40) ? to_trash(p) : nftw(p, rm_one, 16, FTW_DEPTH | FTW_PHYS)) { rc = 0x78; op->fAnyOperationsAborted = 1; }
        free(p);
    }
    return rc;
}
