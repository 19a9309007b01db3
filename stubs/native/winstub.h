/* Shared helpers for the C stand-ins of the Windows DLLs (cldapi, advapi32, kernel32, user32,
 * shell32, shcore, dwmapi, ole32) that SolviDor P/Invokes, built for Mono on Linux.
 * WCHAR is 16-bit UTF-16 here (not wchar_t). Last errors are reported through errno, which Mono
 * reads after a SetLastError=true call. Placeholder state (shared by cldapi and kernel32's find
 * data) lives in extended attributes user.cfstub.state / user.cfstub.id on the file itself. */
#ifndef WINSTUB_H
#define WINSTUB_H
#define _GNU_SOURCE
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/types.h>
#include <sys/xattr.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef int BOOL;
typedef int32_t HRESULT;
typedef uint32_t DWORD;
typedef void *HANDLE;
#define S_OK 0
#define S_FALSE 1
#define E_FAIL ((HRESULT)0x80004005)
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define HR_WIN32(e) ((HRESULT)(0x80070000u | ((unsigned)(e) & 0xFFFF)))
#define INVALID_HANDLE ((HANDLE)(intptr_t)-1)
#define FAIL_LE(code, ret) do { errno = (code); return (ret); } while (0)

/* FILETIME (100 ns since 1601) <-> Unix time. */
#define FT_EPOCH 116444736000000000LL
static inline int64_t ws_filetime(const struct timespec *t)
{ return FT_EPOCH + (int64_t)t->tv_sec * 10000000LL + t->tv_nsec / 100; }
static inline struct timespec ws_timespec(int64_t ft)
{ int64_t u = ft - FT_EPOCH; struct timespec t = { u / 10000000LL, (u % 10000000LL) * 100 };
  if (t.tv_nsec < 0) { t.tv_nsec += 1000000000L; t.tv_sec--; } return t; }

static inline size_t ws_len(const WCHAR *s) { size_t n = 0; if (s) while (s[n]) n++; return n; }

/* UTF-16 (n units, or NUL-terminated if n < 0) to a malloc'ed UTF-8 string. */
static inline char *ws_utf8n(const WCHAR *s, long n)
{
    if (!s) return NULL;
    if (n < 0) n = (long)ws_len(s);
    char *o = malloc((size_t)n * 3 + 1), *p = o;
    for (long i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = (char)(0xC0 | c >> 6); *p++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *p++ = (char)(0xE0 | c >> 12); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
        else { *p++ = (char)(0xF0 | c >> 18); *p++ = (char)(0x80 | (c >> 12 & 0x3F)); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
    }
    *p = 0;
    return o;
}
static inline char *ws_utf8(const WCHAR *s) { return ws_utf8n(s, -1); }

/* UTF-8 to UTF-16 into out (cap units incl. NUL; truncates). Returns units written. */
static inline size_t ws_to16(const char *s, WCHAR *out, size_t cap)
{
    size_t n = 0;
    const unsigned char *p = (const unsigned char *)(s ? s : "");
    while (*p && n + 1 < cap) {
        uint32_t c = *p++;
        if (c >= 0xF0) { c = (c & 7) << 18; c |= (*p & 0x3F) << 12; if (*p) p++; c |= (*p & 0x3F) << 6; if (*p) p++; c |= *p & 0x3F; if (*p) p++; }
        else if (c >= 0xE0) { c = (c & 15) << 12; c |= (*p & 0x3F) << 6; if (*p) p++; c |= *p & 0x3F; if (*p) p++; }
        else if (c >= 0xC0) { c = (c & 31) << 6; c |= *p & 0x3F; if (*p) p++; }
        if (c >= 0x10000) {
            if (n + 2 >= cap) break;
            c -= 0x10000; out[n++] = (WCHAR)(0xD800 + (c >> 10)); out[n++] = (WCHAR)(0xDC00 + (c & 0x3FF));
        } else out[n++] = (WCHAR)c;
    }
    if (cap) out[n] = 0;
    return n;
}
static inline WCHAR *ws_dup16(const char *s)
{ size_t cap = strlen(s ? s : "") + 1; WCHAR *o = malloc(cap * 2); ws_to16(s, o, cap); return o; }

/* A path from the C# side: UTF-8, '\' -> '/', "\\?\" and "\??\" prefixes dropped, no trailing '/'. */
static inline char *ws_path(const WCHAR *s)
{
    char *p = ws_utf8(s);
    if (!p) return NULL;
    for (char *q = p; *q; q++) if (*q == '\\') *q = '/';
    if (!strncmp(p, "//?/", 4) || !strncmp(p, "/?\?/", 4)) memmove(p, p + 4, strlen(p + 4) + 1);
    size_t n = strlen(p);
    while (n > 1 && p[n - 1] == '/') p[--n] = 0;
    return p;
}

/* $HOME/.local/share/<sub>, created; returns malloc'ed path. */
static inline char *ws_datadir(const char *sub)
{
    const char *h = getenv("HOME");
    char *d = malloc(strlen(h ? h : "/tmp") + strlen(sub) + 16);
    sprintf(d, "%s/.local", h ? h : "/tmp"); mkdir(d, 0700);
    strcat(d, "/share"); mkdir(d, 0700);
    strcat(d, "/"); strcat(d, sub); mkdir(d, 0700);
    return d;
}

/* The Xvfb screen: $XVFB_WIDTH x $XVFB_HEIGHT, else 1280x1024; a 40 px taskbar along the bottom. */
#define WS_TASKBAR 40
static inline void ws_screen(int *w, int *h)
{
    const char *a = getenv("XVFB_WIDTH"), *b = getenv("XVFB_HEIGHT");
    *w = a && atoi(a) > 0 ? atoi(a) : 1280;
    *h = b && atoi(b) > 0 ? atoi(b) : 1024;
}
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { int32_t x, y; } POINT;
/* WIN32_FIND_DATAW, filled by kernel32's FindFirstFileW and read by cldapi, as the SDK lays it
 * out: FILETIMEs are pairs of DWORDs, so 4-aligned. */
#pragma pack(push, 4)
typedef struct { uint32_t dwFileAttributes; int64_t ftCreationTime, ftLastAccessTime, ftLastWriteTime;
    uint32_t nFileSizeHigh, nFileSizeLow, dwReserved0, dwReserved1; WCHAR cFileName[260], cAlternateFileName[14]; } WIN32_FIND_DATAW;
#pragma pack(pop)

/* ---- placeholder state (cldapi writes it, kernel32's FindFirstFileW reads it) ---- */
#define PS_PLACEHOLDER 1u   /* the file is a placeholder */
#define PS_INSYNC 2u        /* marked in sync (valid while the mtime is the recorded one) */
#define PS_PARTIAL 4u       /* content not on disk (dehydrated / being hydrated) */
#define XA_STATE "user.cfstub.state"
#define XA_ID "user.cfstub.id"

/* Reads the state; returns 0 when the path is not a placeholder. In-sync is dropped when the file
 * was modified since the state was recorded (Windows clears in-sync on any local change). */
static inline unsigned ws_pstate(const char *path)
{
    char b[96]; struct stat st;
    ssize_t n = getxattr(path, XA_STATE, b, sizeof b - 1);
    if (n <= 0 || stat(path, &st)) return 0;
    b[n] = 0;
    unsigned f = 0; long long s = 0, ns = 0;
    if (sscanf(b, "%u %lld %lld", &f, &s, &ns) < 1 || !(f & PS_PLACEHOLDER)) return 0;
    if (!S_ISDIR(st.st_mode) && (st.st_mtim.tv_sec != s || st.st_mtim.tv_nsec != ns)) f &= ~PS_INSYNC;
    return f;
}
/* Records the state with the file's current mtime. */
static inline int ws_setpstate(const char *path, unsigned f)
{
    struct stat st; char b[96];
    if (stat(path, &st)) return -1;
    int n = snprintf(b, sizeof b, "%u %lld %lld", f, (long long)st.st_mtim.tv_sec, (long long)st.st_mtim.tv_nsec);
    return setxattr(path, XA_STATE, b, (size_t)n, 0);
}
#endif
