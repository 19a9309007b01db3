/* Stand-in for the Windows DLL ole32.dll, for Mono on Linux (libole32.dll.so): CoCreateInstance
 * serves CLSID_ShellLink with a C COM object implementing IUnknown, IShellLinkW and IPersistFile.
 * A saved link is this stand-in's own small text format (a "[ShellLink]" line, then key=value
 * lines), not Microsoft's binary .lnk. Plus the task-memory and (un)initialise calls. */
#include "winstub.h"
#include <stdatomic.h>
#include <stddef.h>

typedef struct { uint8_t b[16]; } GUID;
static const GUID CLSID_ShellLink = { { 0x01, 0x14, 0x02, 0, 0, 0, 0, 0, 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IUnknown = { { 0, 0, 0, 0, 0, 0, 0, 0, 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IShellLinkW = { { 0xF9, 0x14, 0x02, 0, 0, 0, 0, 0, 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IPersistFile = { { 0x0B, 0x01, 0, 0, 0, 0, 0, 0, 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IPersist = { { 0x0C, 0x01, 0, 0, 0, 0, 0, 0, 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
#define EQ(a, b) (!memcmp((a), (b), 16))
#define CLASS_E_CLASSNOTAVAILABLE ((HRESULT)0x80040111)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)
#define CLASS_E_NOAGGREGATION ((HRESULT)0x80040110)

enum { F_PATH, F_ARGS, F_DIR, F_DESC, F_ICON, F_REL, NF };
static const char *keys[NF] = { "path", "arguments", "workdir", "description", "icon", "relative" };
static const int ispath[NF] = { 1, 0, 1, 0, 1, 1 };

typedef struct slink { void **vt_link, **vt_file; atomic_int refs; char *f[NF]; int icon, show, dirty; uint16_t hotkey; char *cur; } slink;
#define FROM_LINK(p) ((slink *)(p))
#define FROM_FILE(p) ((slink *)((char *)(p) - offsetof(slink, vt_file)))

static HRESULT qi(slink *l, const GUID *iid, void **out)
{
    if (!out) return E_POINTER;
    *out = NULL;
    if (!iid) return E_INVALIDARG;
    if (EQ(iid, &IID_IUnknown) || EQ(iid, &IID_IShellLinkW)) *out = &l->vt_link;
    else if (EQ(iid, &IID_IPersistFile) || EQ(iid, &IID_IPersist)) *out = &l->vt_file;
    else return E_NOINTERFACE;
    atomic_fetch_add(&l->refs, 1);
    return S_OK;
}
static unsigned addref(slink *l) { return (unsigned)atomic_fetch_add(&l->refs, 1) + 1; }
static unsigned release(slink *l)
{
    int n = atomic_fetch_sub(&l->refs, 1) - 1;
    if (n == 0) { for (int i = 0; i < NF; i++) free(l->f[i]); free(l->cur); free(l); }
    return (unsigned)n;
}
static void setf(slink *l, int k, const WCHAR *s) { free(l->f[k]); l->f[k] = s ? (ispath[k] ? ws_path(s) : ws_utf8(s)) : NULL; l->dirty = 1; }
static HRESULT getf(slink *l, int k, WCHAR *out, int cch)
{
    if (!out || cch <= 0) return E_INVALIDARG;
    ws_to16(l->f[k] ? l->f[k] : "", out, (size_t)cch);
    return S_OK;
}

/* IShellLinkW */
static HRESULT L_QI(void *t, const GUID *iid, void **o) { return qi(FROM_LINK(t), iid, o); }
static unsigned L_AddRef(void *t) { return addref(FROM_LINK(t)); }
static unsigned L_Release(void *t) { return release(FROM_LINK(t)); }
static HRESULT L_GetPath(void *t, WCHAR *s, int cch, void *fd, DWORD fl)
{
    (void)fl;
    if (fd) memset(fd, 0, 592);
    HRESULT hr = getf(FROM_LINK(t), F_PATH, s, cch);
    return hr ? hr : FROM_LINK(t)->f[F_PATH] && *FROM_LINK(t)->f[F_PATH] ? S_OK : S_FALSE;
}
static HRESULT L_GetIDList(void *t, void **pidl) { (void)t; if (pidl) *pidl = NULL; return S_FALSE; }
static HRESULT L_SetIDList(void *t, const void *pidl) { (void)t; (void)pidl; return E_NOTIMPL; }
static HRESULT L_GetDescription(void *t, WCHAR *s, int cch) { return getf(FROM_LINK(t), F_DESC, s, cch); }
static HRESULT L_SetDescription(void *t, const WCHAR *s) { setf(FROM_LINK(t), F_DESC, s); return S_OK; }
static HRESULT L_GetWorkingDirectory(void *t, WCHAR *s, int cch) { return getf(FROM_LINK(t), F_DIR, s, cch); }
static HRESULT L_SetWorkingDirectory(void *t, const WCHAR *s) { setf(FROM_LINK(t), F_DIR, s); return S_OK; }
static HRESULT L_GetArguments(void *t, WCHAR *s, int cch) { return getf(FROM_LINK(t), F_ARGS, s, cch); }
static HRESULT L_SetArguments(void *t, const WCHAR *s) { setf(FROM_LINK(t), F_ARGS, s); return S_OK; }
static HRESULT L_GetHotkey(void *t, uint16_t *k) { if (!k) return E_POINTER; *k = FROM_LINK(t)->hotkey; return S_OK; }
static HRESULT L_SetHotkey(void *t, uint16_t k) { FROM_LINK(t)->hotkey = k; FROM_LINK(t)->dirty = 1; return S_OK; }
static HRESULT L_GetShowCmd(void *t, int *c) { if (!c) return E_POINTER; *c = FROM_LINK(t)->show; return S_OK; }
static HRESULT L_SetShowCmd(void *t, int c) { FROM_LINK(t)->show = c; FROM_LINK(t)->dirty = 1; return S_OK; }
static HRESULT L_GetIconLocation(void *t, WCHAR *s, int cch, int *i)
{ if (i) *i = FROM_LINK(t)->icon; return getf(FROM_LINK(t), F_ICON, s, cch); }
static HRESULT L_SetIconLocation(void *t, const WCHAR *s, int i) { setf(FROM_LINK(t), F_ICON, s); FROM_LINK(t)->icon = i; return S_OK; }
static HRESULT L_SetRelativePath(void *t, const WCHAR *s, DWORD r) { (void)r; setf(FROM_LINK(t), F_REL, s); return S_OK; }
static HRESULT L_Resolve(void *t, void *hwnd, DWORD fl)
{
    (void)hwnd; (void)fl;
    const char *p = FROM_LINK(t)->f[F_PATH];
    return p && *p && !access(p, F_OK) ? S_OK : HR_WIN32(2);
}
static HRESULT L_SetPath(void *t, const WCHAR *s) { setf(FROM_LINK(t), F_PATH, s); return S_OK; }
static void *vt_link[] = { L_QI, L_AddRef, L_Release, L_GetPath, L_GetIDList, L_SetIDList, L_GetDescription,
    L_SetDescription, L_GetWorkingDirectory, L_SetWorkingDirectory, L_GetArguments, L_SetArguments, L_GetHotkey,
    L_SetHotkey, L_GetShowCmd, L_SetShowCmd, L_GetIconLocation, L_SetIconLocation, L_SetRelativePath, L_Resolve, L_SetPath };

/* IPersistFile */
static HRESULT P_QI(void *t, const GUID *iid, void **o) { return qi(FROM_FILE(t), iid, o); }
static unsigned P_AddRef(void *t) { return addref(FROM_FILE(t)); }
static unsigned P_Release(void *t) { return release(FROM_FILE(t)); }
static HRESULT P_GetClassID(void *t, GUID *c) { (void)t; if (!c) return E_POINTER; *c = CLSID_ShellLink; return S_OK; }
static HRESULT P_IsDirty(void *t) { return FROM_FILE(t)->dirty ? S_OK : S_FALSE; }

/* Values escape '\' '\n' '\r' so that a line holds any value. */
static HRESULT P_Load(void *t, const WCHAR *name, DWORD mode)
{
    (void)mode;
    slink *l = FROM_FILE(t);
    if (!name) return E_INVALIDARG;
    char *p = ws_path(name), *line = NULL;
    size_t cap = 0;
    FILE *f = fopen(p, "r");
    if (!f) { HRESULT hr = HR_WIN32(errno == ENOENT ? 2 : errno == ENOTDIR ? 3 : 5); free(p); return hr; }
    if (getline(&line, &cap, f) <= 0 || strncmp(line, "[ShellLink]", 11)) { free(line); fclose(f); free(p); return E_FAIL; }
    for (int i = 0; i < NF; i++) { free(l->f[i]); l->f[i] = NULL; }
    l->icon = 0; l->show = 1; l->hotkey = 0;
    while (getline(&line, &cap, f) > 0) {
        line[strcspn(line, "\r\n")] = 0;
        char *eq = strchr(line, '=');
        if (!eq) continue;
        *eq++ = 0;
        char *v = eq, *o = eq;
        for (; *v; v++) { if (*v == '\\' && v[1]) { v++; *o++ = *v == 'n' ? '\n' : *v == 'r' ? '\r' : *v; } else *o++ = *v; }
        *o = 0;
        for (int i = 0; i < NF; i++) if (!strcmp(line, keys[i])) l->f[i] = strdup(eq);
        if (!strcmp(line, "iconindex")) l->icon = atoi(eq);
        if (!strcmp(line, "showcmd")) l->show = atoi(eq);
        if (!strcmp(line, "hotkey")) l->hotkey = (uint16_t)atoi(eq);
    }
    free(line); fclose(f);
    free(l->cur); l->cur = p; l->dirty = 0;
    return S_OK;
}

static HRESULT P_Save(void *t, const WCHAR *name, BOOL remember)
{
    slink *l = FROM_FILE(t);
    char *p = name ? ws_path(name) : l->cur ? strdup(l->cur) : NULL;
    if (!p) return E_INVALIDARG;
    FILE *f = fopen(p, "w");
    if (!f) { HRESULT hr = HR_WIN32(errno == ENOENT ? 3 : 5); free(p); return hr; }
    fputs("[ShellLink]\n", f);
    for (int i = 0; i < NF; i++) {
        if (!l->f[i]) continue;
        fprintf(f, "%s=", keys[i]);
        for (const char *c = l->f[i]; *c; c++)
            if (*c == '\\') fputs("\\\\", f); else if (*c == '\n') fputs("\\n", f); else if (*c == '\r') fputs("\\r", f); else fputc(*c, f);
        fputc('\n', f);
    }
    fprintf(f, "iconindex=%d\nshowcmd=%d\nhotkey=%u\n", l->icon, l->show, l->hotkey);
    if (fclose(f)) { free(p); return E_FAIL; }
    if (remember || !name) { free(l->cur); l->cur = p; l->dirty = 0; } else free(p);
    return S_OK;
}
static HRESULT P_SaveCompleted(void *t, const WCHAR *name) { (void)t; (void)name; return S_OK; }
static HRESULT P_GetCurFile(void *t, WCHAR **out)
{
    slink *l = FROM_FILE(t);
    if (!out) return E_POINTER;
    *out = ws_dup16(l->cur ? l->cur : ""); /* freed by the caller with CoTaskMemFree (free) */
    return l->cur ? S_OK : S_FALSE;
}
static void *vt_file[] = { P_QI, P_AddRef, P_Release, P_GetClassID, P_IsDirty, P_Load, P_Save, P_SaveCompleted, P_GetCurFile };

HRESULT CoCreateInstance(const GUID *clsid, void *outer, DWORD ctx, const GUID *iid, void **out)
{
    (void)ctx;
    if (!out) return E_POINTER;
    *out = NULL;
    if (!clsid || !iid) return E_INVALIDARG;
    if (!EQ(clsid, &CLSID_ShellLink)) return REGDB_E_CLASSNOTREG;
    if (outer) return CLASS_E_NOAGGREGATION;
    slink *l = calloc(1, sizeof *l);
    l->vt_link = vt_link; l->vt_file = vt_file; l->show = 1; atomic_init(&l->refs, 1);
    HRESULT hr = qi(l, iid, out);
    release(l);
    return hr;
}

HRESULT CoInitialize(void *r) { (void)r; return S_OK; }
HRESULT CoInitializeEx(void *r, DWORD m) { (void)r; (void)m; return S_OK; }
void CoUninitialize(void) {}
void *CoTaskMemAlloc(size_t n) { return malloc(n ? n : 1); }
void *CoTaskMemRealloc(void *p, size_t n) { return realloc(p, n ? n : 1); }
void CoTaskMemFree(void *p) { free(p); }
