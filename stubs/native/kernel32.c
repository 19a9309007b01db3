/* Stand-in for the Windows DLL kernel32.dll, for Mono on Linux (libkernel32.dll.so).
 * FindFirstFileW/FindClose for one path (placeholder state from cldapi's xattrs), the console
 * calls of CliConsoleSupport, GetOEMCP, TerminateProcess, and directory junctions through
 * CreateFileW + DeviceIoControl(FSCTL_SET/GET/DELETE_REPARSE_POINT) as symlinks. */
#include "winstub.h"
#include <dirent.h>
#include <langinfo.h>
#include <locale.h>
#include <signal.h>
#include <sys/uio.h>

#define FIND_MAGIC 0x46494E44u
#define IO_REPARSE_TAG_MOUNT_POINT 0xA0000003u
#define IO_REPARSE_TAG_SYMLINK 0xA000000Cu
#define IO_REPARSE_TAG_CLOUD 0x9000001Au
static int le_of(int e) { return e == ENOENT ? 2 : e == ENOTDIR ? 3 : e == EACCES || e == EPERM ? 5 : e == EEXIST ? 183 : e == ENOTEMPTY ? 145 : 31; }

HANDLE FindFirstFileW(const WCHAR *name, WIN32_FIND_DATAW *fd)
{
    if (!name || !fd) FAIL_LE(87, INVALID_HANDLE);
    char *p = ws_path(name);
    struct stat ls, st;
    if (lstat(p, &ls)) {
        int e = le_of(errno);
        char *slash = strrchr(p, '/');
        if (e == 2 && slash && slash != p) { *slash = 0; if (stat(p, &st)) e = 3; } /* the folder is missing too */
        free(p); FAIL_LE(e, INVALID_HANDLE);
    }
    if (stat(p, &st)) st = ls;
    memset(fd, 0, sizeof *fd);
    const char *base = strrchr(p, '/');
    base = base && base[1] ? base + 1 : p;
    uint32_t a = S_ISDIR(st.st_mode) ? 0x10 : 0x20;
    if (base[0] == '.' && base[1] && strcmp(base, "..")) a |= 0x2;
    if (!(st.st_mode & 0222)) a |= 0x1;
    if (S_ISLNK(ls.st_mode)) { a |= 0x400; fd->dwReserved0 = S_ISDIR(st.st_mode) ? IO_REPARSE_TAG_MOUNT_POINT : IO_REPARSE_TAG_SYMLINK; }
    else {
        unsigned f = ws_pstate(p);
        if (f & PS_PLACEHOLDER) {
            uint32_t s = 1 | ((f & PS_INSYNC) ? 0x8 : 0);
            a |= 0x400; fd->dwReserved0 = IO_REPARSE_TAG_CLOUD;
            if (f & PS_PARTIAL) { a |= 0x00400000; s |= 0x10 | (st.st_blocks ? 0x20 : 0); } /* RECALL_ON_DATA_ACCESS */
            fd->dwReserved1 = 0xCF000000u | s; /* read back by cldapi's CfGetPlaceholderStateFromFindData */
        }
    }
    fd->dwFileAttributes = a;
    fd->ftCreationTime = ws_filetime(&st.st_ctim);
    fd->ftLastAccessTime = ws_filetime(&st.st_atim);
    fd->ftLastWriteTime = ws_filetime(&st.st_mtim);
    uint64_t size = S_ISDIR(st.st_mode) ? 0 : (uint64_t)st.st_size;
    fd->nFileSizeHigh = (uint32_t)(size >> 32); fd->nFileSizeLow = (uint32_t)size;
    ws_to16(base, fd->cFileName, 260);
    free(p);
    uint32_t *h = malloc(sizeof *h);
    *h = FIND_MAGIC;
    return h;
}

BOOL FindClose(HANDLE h)
{
    if (!h || h == INVALID_HANDLE || *(uint32_t *)h != FIND_MAGIC) FAIL_LE(6, 0);
    *(uint32_t *)h = 0; free(h);
    return 1;
}

/* Mono's own config maps these four kernel32 names into the runtime; build.sh's mono.config sends
 * kernel32.dll here instead, so they are served here too. */
void CopyMemory(void *d, const void *s, size_t n) { memmove(d, s, n); }
void MoveMemory(void *d, const void *s, size_t n) { memmove(d, s, n); }
void FillMemory(void *d, size_t n, int v) { memset(d, v, n); }
void ZeroMemory(void *d, size_t n) { memset(d, 0, n); }

/* ---- console (CliConsoleSupport): std handles are 0x10000 + fd ---- */
BOOL AttachConsole(DWORD pid) { (void)pid; FAIL_LE(6, 0); } /* Linux processes keep the stdio they were given */
HANDLE GetStdHandle(DWORD which)
{
    int fd = which == (DWORD)-10 ? 0 : which == (DWORD)-11 ? 1 : which == (DWORD)-12 ? 2 : -1;
    if (fd < 0) FAIL_LE(6, INVALID_HANDLE);
    return (HANDLE)(intptr_t)(0x10000 + fd);
}
DWORD GetFileType(HANDLE h)
{
    intptr_t v = (intptr_t)h;
    int fd = v >= 0x10000 && v < 0x10003 ? (int)(v - 0x10000) : v >= 0 && v < 0x10000 ? (int)v : -1;
    struct stat st;
    if (fd < 0 || fstat(fd, &st)) FAIL_LE(6, 0);
    errno = 0; /* NO_ERROR: a known type */
    return S_ISCHR(st.st_mode) ? 2 : S_ISFIFO(st.st_mode) || S_ISSOCK(st.st_mode) ? 3 : S_ISREG(st.st_mode) || S_ISBLK(st.st_mode) ? 1 : 0;
}

/* ---- GetOEMCP: the code page that scripts are read in, from the locale's character set ---- */
unsigned GetOEMCP(void)
{
    locale_t l = newlocale(LC_CTYPE_MASK, "", (locale_t)0);
    unsigned cp = l && !strcmp(nl_langinfo_l(CODESET, l), "UTF-8") ? 65001 : 20127; /* else US-ASCII */
    if (l) freelocale(l);
    return cp;
}

/* ---- TerminateProcess: Mono's process handle is its own; find which child process it names ---- */
static int peek(const void *addr, void *out, size_t n)
{
    struct iovec l = { out, n }, r = { (void *)addr, n };
    return process_vm_readv(getpid(), &l, 1, &r, 1, 0) == (ssize_t)n;
}
static int is_child(pid_t pid)
{
    char f[64], b[512]; int ppid = 0;
    snprintf(f, sizeof f, "/proc/%d/stat", (int)pid);
    FILE *s = fopen(f, "r");
    if (!s) return 0;
    size_t n = fread(b, 1, sizeof b - 1, s); fclose(s); b[n] = 0;
    char *q = strrchr(b, ')');
    return q && sscanf(q + 2, "%*c %d", &ppid) == 1 && ppid == getpid();
}
BOOL TerminateProcess(HANDLE h, unsigned code)
{
    (void)code; /* a signal cannot carry Windows' exit code */
    pid_t found = 0, only = 0; int children = 0;
    DIR *d = opendir("/proc");
    struct dirent *e;
    while (d && (e = readdir(d))) {
        pid_t pid = atoi(e->d_name);
        if (pid <= 0 || !is_child(pid)) continue;
        children++; only = pid;
        /* the pid sits in the handle's block or in a block it points to */
        intptr_t w[16], w2[16];
        if (!peek(h, w, sizeof w)) continue;
        for (int i = 0; i < 16 && !found; i++) {
            if ((int32_t)w[i] == pid || (int32_t)(w[i] >> 32) == pid) found = pid;
            else if (w[i] > 0x10000 && peek((void *)w[i], w2, sizeof w2))
                for (int j = 0; j < 16; j++) if ((int32_t)w2[j] == pid || (int32_t)(w2[j] >> 32) == pid) found = pid;
        }
    }
    if (d) closedir(d);
    if (!found && children == 1) found = only;
    if (!found) FAIL_LE(6, 0);
    return kill(found, SIGKILL) == 0;
}

/* ---- junctions: CreateFileW (directory / reparse point), DeviceIoControl, CloseHandle ---- */
#define HND_MAGIC 0x4A4E4354u
typedef struct { uint32_t magic; char *path; } jhandle;

HANDLE CreateFileW(const WCHAR *name, DWORD access, DWORD share, void *sa, DWORD disp, DWORD flags, HANDLE tmpl)
{
    (void)access; (void)share; (void)sa; (void)tmpl;
    if (!name) FAIL_LE(87, INVALID_HANDLE);
    char *p = ws_path(name);
    struct stat st;
    int r = (flags & 0x00200000) ? lstat(p, &st) : stat(p, &st); /* FILE_FLAG_OPEN_REPARSE_POINT */
    if (r && errno == ENOENT && (disp == 1 || disp == 2 || disp == 4)) { /* CREATE_NEW/ALWAYS, OPEN_ALWAYS */
        FILE *f = fopen(p, "a"); if (f) { fclose(f); r = 0; }
    } else if (!r && disp == 1) { free(p); FAIL_LE(80, INVALID_HANDLE); } /* ERROR_FILE_EXISTS */
    if (r) { int e = le_of(errno); free(p); FAIL_LE(e, INVALID_HANDLE); }
    if (S_ISDIR(st.st_mode) && !(flags & 0x02000000)) { free(p); FAIL_LE(5, INVALID_HANDLE); } /* BACKUP_SEMANTICS */
    jhandle *h = malloc(sizeof *h);
    h->magic = HND_MAGIC; h->path = p;
    return h;
}

BOOL CloseHandle(HANDLE h)
{
    if (!h || h == INVALID_HANDLE || (uintptr_t)h < 0x20000 || *(uint32_t *)h != HND_MAGIC) FAIL_LE(6, 0);
    jhandle *j = h;
    j->magic = 0; free(j->path); free(j);
    return 1;
}

/* REPARSE_DATA_BUFFER: Tag, DataLength(16), Reserved(16), SubstOff, SubstLen, PrintOff, PrintLen
 * (bytes, relative to PathBuffer), [Flags for symlinks], PathBuffer. */
typedef struct { uint32_t Tag; uint16_t DataLength, Reserved, SubOff, SubLen, PrintOff, PrintLen; } RDB;

BOOL DeviceIoControl(HANDLE h, DWORD code, void *in, DWORD insz, void *out, DWORD outsz, DWORD *ret, void *ovl)
{
    (void)ovl;
    if (ret) *ret = 0;
    if (!h || h == INVALID_HANDLE || (uintptr_t)h < 0x20000 || *(uint32_t *)h != HND_MAGIC) FAIL_LE(6, 0);
    const char *p = ((jhandle *)h)->path;
    struct stat st;
    if (code == 0x000900A4) { /* FSCTL_SET_REPARSE_POINT */
        RDB *b = in;
        if (!b || insz < sizeof *b) FAIL_LE(87, 0);
        size_t pb = b->Tag == IO_REPARSE_TAG_SYMLINK ? 20 : 16;
        if ((b->Tag != IO_REPARSE_TAG_MOUNT_POINT && b->Tag != IO_REPARSE_TAG_SYMLINK) || pb + b->SubOff + b->SubLen > insz) FAIL_LE(4392, 0);
        char *t = ws_utf8n((WCHAR *)((char *)in + pb + b->SubOff), b->SubLen / 2);
        for (char *q = t; *q; q++) if (*q == '\\') *q = '/';
        char *target = t;
        if (!strncmp(target, "/?\?/", 4)) target += 4;
        size_t n = strlen(target);
        while (n > 1 && target[n - 1] == '/') target[--n] = 0;
        if (lstat(p, &st) == 0 && S_ISDIR(st.st_mode) && rmdir(p)) { int e = le_of(errno); free(t); FAIL_LE(e, 0); }
        if (lstat(p, &st) == 0 && S_ISLNK(st.st_mode)) unlink(p);
        int r = symlink(target, p), e = le_of(errno);
        free(t);
        if (r) FAIL_LE(e, 0);
        return 1;
    }
    if (code == 0x000900A8) { /* FSCTL_GET_REPARSE_POINT */
        char t[4096];
        ssize_t n = readlink(p, t, sizeof t - 1);
        if (n < 0) FAIL_LE(4390, 0); /* ERROR_NOT_A_REPARSE_POINT */
        t[n] = 0;
        char *sub = malloc((size_t)n + 8);
        sprintf(sub, "\\??\\%s", t);
        for (char *q = sub + 4; *q; q++) if (*q == '/') *q = '\\';
        WCHAR *s16 = ws_dup16(sub), *p16 = ws_dup16(sub + 4);
        size_t sl = ws_len(s16) * 2, pl = ws_len(p16) * 2, need = 16 + sl + 2 + pl + 2;
        BOOL ok = 0; int e = 0;
        if (!out || outsz < need) e = outsz < sizeof(RDB) ? 122 : 234;
        else {
            RDB *b = out;
            memset(out, 0, need);
            b->Tag = IO_REPARSE_TAG_MOUNT_POINT; b->DataLength = (uint16_t)(need - 8);
            b->SubOff = 0; b->SubLen = (uint16_t)sl; b->PrintOff = (uint16_t)(sl + 2); b->PrintLen = (uint16_t)pl;
            memcpy((char *)out + 16, s16, sl); memcpy((char *)out + 16 + sl + 2, p16, pl);
            if (ret) *ret = (DWORD)need;
            ok = 1;
        }
        free(sub); free(s16); free(p16);
        if (!ok) FAIL_LE(e, 0);
        return 1;
    }
    if (code == 0x000900AC) { /* FSCTL_DELETE_REPARSE_POINT: the link goes, an empty directory stays */
        if (lstat(p, &st) || !S_ISLNK(st.st_mode)) FAIL_LE(4390, 0);
        if (unlink(p) || mkdir(p, 0777)) FAIL_LE(le_of(errno), 0);
        return 1;
    }
    FAIL_LE(1, 0); /* ERROR_INVALID_FUNCTION */
}
