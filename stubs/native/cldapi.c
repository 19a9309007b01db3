/* Stand-in for the Windows DLL cldapi.dll (Cloud Files API), for Mono on Linux (libcldapi.dll.so).
 * Sync roots are recorded in $HOME/.local/share/cfstub/syncroots. Placeholders are real files:
 * sparse (ftruncate) while dehydrated, with identity and state in xattrs (see winstub.h).
 * A connection watches its root with inotify: opening a dehydrated placeholder fires the
 * FETCH_DATA callback for the whole file, and CfExecute TRANSFER_DATA writes the bytes at their
 * offset until the file has no holes left. As on Windows, another program's open or read of a
 * placeholder that is not whole is held until its transfer has filled it (fanotify permission
 * events, which need root; without them nothing is held). The App's own read of it fails instead:
 * Mono cannot stop a thread held in the kernel for its garbage collector, which the transfer needs.
 * Structures follow the declarations in 002_SolviDorApp/src/Native/CldApi.cs (x64/LP64). */
#include "winstub.h"
#include <dirent.h>
#include <fcntl.h>
#include <poll.h>
#include <pthread.h>
#include <sys/fanotify.h>
#include <sys/inotify.h>

typedef struct { uint32_t StructSize; WCHAR *ProviderName, *ProviderVersion; void *SyncRootIdentity;
    uint32_t SyncRootIdentityLength; void *FileIdentity; uint32_t FileIdentityLength; uint8_t ProviderId[16]; } CF_SYNC_REGISTRATION;
typedef struct { uint32_t Type; void *Callback; } CF_CALLBACK_REGISTRATION;
typedef struct { int64_t CreationTime, LastAccessTime, LastWriteTime, ChangeTime; uint32_t FileAttributes; int64_t FileSize; } CF_FS_METADATA;
typedef struct { WCHAR *RelativeFileName; CF_FS_METADATA FsMetadata; void *FileIdentity; uint32_t FileIdentityLength;
    uint32_t Flags; int32_t Result; int64_t CreateUsn; } CF_PLACEHOLDER_CREATE_INFO;
typedef struct { uint32_t StructSize, Type; int64_t ConnectionKey, TransferKey; void *CorrelationVector, *SyncStatus; int64_t RequestKey; } CF_OPERATION_INFO;
typedef struct { uint32_t ParamSize, Padding, Flags; int32_t CompletionStatus; void *Buffer; int64_t Offset, Length; } CF_OPERATION_PARAMETERS_TRANSFER_DATA;
typedef struct { uint32_t StructSize; int64_t ConnectionKey; void *CallbackContext; WCHAR *VolumeGuidName, *VolumeDosName;
    uint32_t VolumeSerialNumber; int64_t SyncRootFileId; void *SyncRootIdentity; uint32_t SyncRootIdentityLength;
    int64_t FileId, FileSize; void *FileIdentity; uint32_t FileIdentityLength; WCHAR *NormalizedPath; int64_t TransferKey;
    uint8_t PriorityHint; void *CorrelationVector, *ProcessInfo; int64_t RequestKey; } CF_CALLBACK_INFO;
typedef struct { uint32_t ParamSize, Padding, Flags; int64_t RequiredFileOffset, RequiredLength, OptionalFileOffset,
    OptionalLength, LastDehydrationTime; uint32_t LastDehydrationReason; } CF_CALLBACK_PARAMETERS_FETCH_DATA;
typedef struct { int64_t StartingOffset, Length; } CF_FILE_RANGE;
typedef void (*CF_CALLBACK)(const CF_CALLBACK_INFO *, const CF_CALLBACK_PARAMETERS_FETCH_DATA *);

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_NOT_A_CLOUD_FILE 376
#define ERROR_CLOUD_FILE_NOT_IN_SYNC 377
#define ERROR_CLOUD_FILE_ALREADY_CONNECTED 378
#define ERROR_CLOUD_FILE_INVALID_REQUEST 380
#define ERROR_CLOUD_FILE_NOT_UNDER_SYNC_ROOT 390
#define HR_ERRNO(e) HR_WIN32((e) == ENOENT ? 2 : (e) == ENOTDIR ? 3 : (e) == EACCES || (e) == EPERM ? 5 : \
                              (e) == EEXIST ? 183 : (e) == ENOTEMPTY ? 145 : (e) == ENOSPC ? 112 : 31)

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;

/* ---- sync root registry ---- */
static char *roots_file(void) { char *d = ws_datadir("cfstub"), *f = malloc(strlen(d) + 16); sprintf(f, "%s/syncroots", d); free(d); return f; }

/* Rewrites the registry without `path`; appends `line` if given. Returns whether path was there. */
static int roots_edit(const char *path, const char *line)
{
    char *f = roots_file(), *tmp = malloc(strlen(f) + 8), buf[8192];
    sprintf(tmp, "%s.tmp", f);
    FILE *in = fopen(f, "r"), *out = fopen(tmp, "w");
    int found = 0;
    size_t pl = strlen(path);
    if (in) {
        while (fgets(buf, sizeof buf, in))
            if (!strncmp(buf, path, pl) && buf[pl] == '\t') found = 1; else if (out) fputs(buf, out);
        fclose(in);
    }
    if (out) { if (line) fprintf(out, "%s\n", line); fclose(out); rename(tmp, f); }
    free(f); free(tmp);
    return found;
}

HRESULT CfRegisterSyncRoot(const WCHAR *root, const CF_SYNC_REGISTRATION *reg, const void *policies, uint32_t flags)
{
    (void)policies; (void)flags;
    if (!root || !reg) return E_INVALIDARG;
    char *p = ws_path(root), *name = ws_utf8(reg->ProviderName), *ver = ws_utf8(reg->ProviderVersion);
    struct stat st;
    HRESULT hr = S_OK;
    if (stat(p, &st)) hr = HR_ERRNO(errno);
    else if (!S_ISDIR(st.st_mode)) hr = HR_WIN32(267); /* ERROR_DIRECTORY */
    else {
        const uint8_t *g = reg->ProviderId;
        char *line = malloc(strlen(p) + strlen(name ? name : "") + strlen(ver ? ver : "") + 64);
        sprintf(line, "%s\t%s\t%s\t%02x%02x%02x%02x-%02x%02x-%02x%02x-%02x%02x-%02x%02x%02x%02x%02x%02x", p, name ? name : "",
                ver ? ver : "", g[3], g[2], g[1], g[0], g[5], g[4], g[7], g[6], g[8], g[9], g[10], g[11], g[12], g[13], g[14], g[15]);
        pthread_mutex_lock(&mu); roots_edit(p, line); pthread_mutex_unlock(&mu);
        free(line);
    }
    free(p); free(name); free(ver);
    return hr;
}

HRESULT CfUnregisterSyncRoot(const WCHAR *root)
{
    if (!root) return E_INVALIDARG;
    char *p = ws_path(root);
    pthread_mutex_lock(&mu); int found = roots_edit(p, NULL); pthread_mutex_unlock(&mu);
    free(p);
    return found ? S_OK : HR_WIN32(ERROR_CLOUD_FILE_NOT_UNDER_SYNC_ROOT);
}

/* ---- connections, the inotify watcher, transfers ---- */
/* The fanotify descriptor, shared with the threads that hold readers: the last one closes it. */
typedef struct { int fd, refs; } fanfd;
typedef struct conn { int64_t key; char *root; CF_CALLBACK fetch; void *ctx; int ifd, wake[2]; pthread_t th;
    char **wdpath; int nwd; fanfd *fan; struct conn *next; } conn;
typedef struct xfer { int64_t tkey, rkey, ckey; char *path; struct xfer *next; } xfer;
typedef struct ownopen { dev_t dev; ino_t ino; int n; struct ownopen *next; } ownopen;
static conn *conns;
static xfer *xfers;
static ownopen *owns;
static int64_t next_key = 0x5100;

static int under(const char *root, const char *p)
{ size_t n = strlen(root); return !strncmp(root, p, n) && (p[n] == '/' || !p[n] || !strcmp(root, "/")); }

/* Our own open of a watched placeholder that is (being) dehydrated must not look like a reader:
 * counted by inode, taken off when the watcher sees it. */
static int own_open(const char *p, int flags)
{
    struct stat st;
    pthread_mutex_lock(&mu);
    int watched = 0;
    for (conn *c = conns; c; c = c->next) watched |= under(c->root, p);
    if (watched && !stat(p, &st)) {
        ownopen *o = owns;
        while (o && !(o->dev == st.st_dev && o->ino == st.st_ino)) o = o->next;
        if (!o) { o = calloc(1, sizeof *o); o->dev = st.st_dev; o->ino = st.st_ino; o->next = owns; owns = o; }
        o->n++;
    }
    pthread_mutex_unlock(&mu);
    return open(p, flags | O_CLOEXEC);
}
static int take_own(const struct stat *st)
{
    for (ownopen **o = &owns; *o; o = &(*o)->next)
        if ((*o)->dev == st->st_dev && (*o)->ino == st->st_ino) {
            if (--(*o)->n <= 0) { ownopen *d = *o; *o = d->next; free(d); }
            return 1;
        }
    return 0;
}

static void watch_tree(conn *c, const char *dir)
{
    int wd = inotify_add_watch(c->ifd, dir, IN_OPEN | IN_CREATE | IN_MOVED_TO | IN_ONLYDIR);
    if (wd < 0) return;
    if (c->fan) fanotify_mark(c->fan->fd, FAN_MARK_ADD, FAN_OPEN_PERM | FAN_ACCESS_PERM | FAN_EVENT_ON_CHILD, AT_FDCWD, dir);
    if (wd >= c->nwd) { c->wdpath = realloc(c->wdpath, (wd + 64) * sizeof(char *)); memset(c->wdpath + c->nwd, 0, (wd + 64 - c->nwd) * sizeof(char *)); c->nwd = wd + 64; }
    free(c->wdpath[wd]); c->wdpath[wd] = strdup(dir);
    DIR *d = opendir(dir);
    struct dirent *e;
    while (d && (e = readdir(d))) {
        if (e->d_type != DT_DIR || !strcmp(e->d_name, ".") || !strcmp(e->d_name, "..")) continue;
        char *sub = malloc(strlen(dir) + strlen(e->d_name) + 2); sprintf(sub, "%s/%s", dir, e->d_name);
        watch_tree(c, sub); free(sub);
    }
    if (d) closedir(d);
}

typedef struct { CF_CALLBACK fn; CF_CALLBACK_INFO ci; CF_CALLBACK_PARAMETERS_FETCH_DATA fp; } call;
static void *run_call(void *a)
{
    call *k = a;
    k->fn(&k->ci, &k->fp);
    free(k->ci.FileIdentity); free(k->ci.NormalizedPath); free(k);
    return NULL;
}

/* Whether a transfer of p is outstanding; called under mu. */
static int in_transfer(const char *p)
{
    for (xfer *x = xfers; x; x = x->next) if (!strcmp(x->path, p)) return 1;
    return 0;
}

/* A reader opened (or reads) a dehydrated placeholder: ask the provider for the whole file. */
static void fire_fetch(conn *c, const char *p, int opened)
{
    struct stat st, rs;
    if (stat(p, &st) || !S_ISREG(st.st_mode)) return;
    pthread_mutex_lock(&mu);
    int own = opened && take_own(&st), busy = in_transfer(p);
    xfer *x = NULL;
    if (!own && !busy && c->fetch && (ws_pstate(p) & PS_PARTIAL)) {
        x = calloc(1, sizeof *x); x->tkey = ++next_key; x->rkey = ++next_key; x->ckey = c->key; x->path = strdup(p);
        x->next = xfers; xfers = x;
    }
    pthread_mutex_unlock(&mu);
    if (!x) return;
    /* The callback runs on a short-lived thread of its own: a thread that has entered managed code
     * counts for Mono as one to wait for at exit, and the watcher lives as long as the connection. */
    call *k = calloc(1, sizeof *k);
    uint8_t id[4096];
    ssize_t idn = getxattr(p, XA_ID, id, sizeof id);
    static const WCHAR guid[] = { '\\', '\\', '?', '\\', 'V', 'o', 'l', 'u', 'm', 'e', '{', '0', '}', '\\', 0 }, dos[] = { '/', 0 };
    k->fn = c->fetch;
    k->ci.StructSize = sizeof k->ci; k->ci.ConnectionKey = c->key; k->ci.CallbackContext = c->ctx;
    k->ci.VolumeGuidName = (WCHAR *)guid; k->ci.VolumeDosName = (WCHAR *)dos; k->ci.VolumeSerialNumber = (uint32_t)st.st_dev;
    k->ci.SyncRootFileId = stat(c->root, &rs) ? 0 : (int64_t)rs.st_ino;
    k->ci.FileId = (int64_t)st.st_ino; k->ci.FileSize = st.st_size;
    if (idn > 0) { k->ci.FileIdentity = malloc((size_t)idn); memcpy(k->ci.FileIdentity, id, (size_t)idn); k->ci.FileIdentityLength = (uint32_t)idn; }
    k->ci.NormalizedPath = ws_dup16(p); k->ci.TransferKey = x->tkey; k->ci.RequestKey = x->rkey; k->ci.PriorityHint = 15;
    k->fp.ParamSize = sizeof k->fp; k->fp.RequiredFileOffset = 0; k->fp.RequiredLength = st.st_size;
    k->fp.OptionalFileOffset = 0; k->fp.OptionalLength = st.st_size;
    pthread_t t;
    pthread_attr_t at;
    pthread_attr_init(&at); pthread_attr_setdetachstate(&at, PTHREAD_CREATE_DETACHED);
    if (pthread_create(&t, &at, run_call, k)) run_call(k);
    pthread_attr_destroy(&at);
}

static int transferring(const char *p)
{
    pthread_mutex_lock(&mu);
    int busy = in_transfer(p);
    pthread_mutex_unlock(&mu);
    return busy;
}

static void answer(fanfd *f, int fd, uint32_t verdict)
{
    struct fanotify_response r = { fd, verdict };
    if (write(f->fd, &r, sizeof r) < 0) { /* the kernel lets the reader go when the descriptor closes */ }
    close(fd);
}

static void release_fan(fanfd *f)
{
    pthread_mutex_lock(&mu);
    int last = --f->refs == 0;
    pthread_mutex_unlock(&mu);
    if (last) { close(f->fd); free(f); }
}

/* A held open or read: let go once the file is whole, refused once its transfer ended without
 * filling it or after 60 s (the provider timeout on Windows). */
typedef struct { fanfd *fan; int fd; char *path; } held;
static void *hold_until_whole(void *a)
{
    held *h = a;
    int whole = 0;
    for (int i = 0; i < 6000 && !whole; i++) {
        int busy = transferring(h->path);
        whole = !(ws_pstate(h->path) & PS_PARTIAL);
        if (!busy) break;
        usleep(10000);
    }
    answer(h->fan, h->fd, whole ? FAN_ALLOW : FAN_DENY);
    release_fan(h->fan);
    free(h->path); free(h);
    return NULL;
}

/* An open or a read in the tree: one of a placeholder that is not whole starts its transfer, and
 * another program's waits for it on a thread of its own, so other opens and reads go on. */
static void on_access(conn *c, int fd, int ours)
{
    char link[64], p[4096];
    snprintf(link, sizeof link, "/proc/self/fd/%d", fd);
    ssize_t n = readlink(link, p, sizeof p - 1);
    if (n <= 0 || (p[n] = 0, !(ws_pstate(p) & PS_PARTIAL))) { answer(c->fan, fd, FAN_ALLOW); return; }
    fire_fetch(c, p, 0);
    if (ours) { answer(c->fan, fd, FAN_DENY); return; }
    held *h = calloc(1, sizeof *h);
    h->fan = c->fan; h->fd = fd; h->path = strdup(p);
    pthread_mutex_lock(&mu); c->fan->refs++; pthread_mutex_unlock(&mu);
    pthread_t t;
    pthread_attr_t at;
    pthread_attr_init(&at); pthread_attr_setdetachstate(&at, PTHREAD_CREATE_DETACHED);
    if (pthread_create(&t, &at, hold_until_whole, h)) { answer(c->fan, fd, FAN_ALLOW); release_fan(c->fan); free(h->path); free(h); }
    pthread_attr_destroy(&at);
}

static void *watcher(void *arg)
{
    conn *c = arg;
    char buf[16384] __attribute__((aligned(8)));
    struct pollfd pf[3] = { { c->ifd, POLLIN, 0 }, { c->wake[0], POLLIN, 0 }, { c->fan ? c->fan->fd : -1, POLLIN, 0 } };
    while (poll(pf, 3, -1) >= 0 || errno == EINTR) {
        if (pf[1].revents) break;
        if (pf[2].revents & POLLIN) {
            ssize_t n = read(c->fan->fd, buf, sizeof buf);
            for (struct fanotify_event_metadata *m = (void *)buf; n > 0 && FAN_EVENT_OK(m, n); m = FAN_EVENT_NEXT(m, n)) {
                if (m->fd < 0) continue;
                /* our own opens (the transfers' writes among them) go on */
                if ((m->mask & FAN_OPEN_PERM) && m->pid == getpid()) answer(c->fan, m->fd, FAN_ALLOW);
                else on_access(c, m->fd, m->pid == getpid());
            }
        }
        if (!(pf[0].revents & POLLIN)) continue;
        ssize_t n = read(c->ifd, buf, sizeof buf);
        for (char *q = buf; n > 0 && q < buf + n;) {
            struct inotify_event *e = (struct inotify_event *)q;
            q += sizeof *e + e->len;
            if (e->wd < 0 || e->wd >= c->nwd || !c->wdpath[e->wd] || !e->len) continue;
            char *p = malloc(strlen(c->wdpath[e->wd]) + e->len + 2);
            sprintf(p, "%s/%s", c->wdpath[e->wd], e->name);
            if (e->mask & IN_ISDIR) { if (e->mask & (IN_CREATE | IN_MOVED_TO)) watch_tree(c, p); }
            else if (e->mask & IN_OPEN) fire_fetch(c, p, 1);
            free(p);
        }
    }
    return NULL;
}

HRESULT CfConnectSyncRoot(const WCHAR *root, const CF_CALLBACK_REGISTRATION *table, void *ctx, uint32_t flags, int64_t *key)
{
    (void)flags;
    if (!root || !table || !key) return E_INVALIDARG;
    char *p = ws_path(root);
    struct stat st;
    if (stat(p, &st) || !S_ISDIR(st.st_mode)) { HRESULT hr = stat(p, &st) ? HR_ERRNO(errno) : HR_WIN32(267); free(p); return hr; }
    pthread_mutex_lock(&mu);
    for (conn *o = conns; o; o = o->next)
        if (!strcmp(o->root, p)) { pthread_mutex_unlock(&mu); free(p); return HR_WIN32(ERROR_CLOUD_FILE_ALREADY_CONNECTED); }
    conn *c = calloc(1, sizeof *c);
    c->root = p; c->ctx = ctx; c->key = ++next_key;
    for (const CF_CALLBACK_REGISTRATION *t = table; t->Type != 0xFFFFFFFFu; t++)
        if (t->Type == 0) c->fetch = (CF_CALLBACK)t->Callback;
    c->ifd = inotify_init1(IN_CLOEXEC);
    if (c->ifd >= 0 && !pipe2(c->wake, O_CLOEXEC)) {
        /* only beside the watcher, which answers its events */
        int fan = fanotify_init(FAN_CLASS_CONTENT | FAN_CLOEXEC, O_RDONLY | O_LARGEFILE | O_CLOEXEC);
        if (fan >= 0) { c->fan = calloc(1, sizeof *c->fan); c->fan->fd = fan; c->fan->refs = 1; }
        watch_tree(c, p);
        pthread_create(&c->th, NULL, watcher, c);
    }
    c->next = conns; conns = c;
    *key = c->key;
    pthread_mutex_unlock(&mu);
    return S_OK;
}

HRESULT CfDisconnectSyncRoot(int64_t key)
{
    pthread_mutex_lock(&mu);
    conn **pc = &conns;
    while (*pc && (*pc)->key != key) pc = &(*pc)->next;
    conn *c = *pc;
    if (c) *pc = c->next;
    for (xfer **x = &xfers; *x;)
        if ((*x)->ckey == key) { xfer *d = *x; *x = d->next; free(d->path); free(d); } else x = &(*x)->next;
    pthread_mutex_unlock(&mu);
    if (!c) return HR_WIN32(ERROR_CLOUD_FILE_INVALID_REQUEST);
    if (c->ifd >= 0 && c->wake[1] > 0) {
        if (write(c->wake[1], "x", 1) < 0) { /* the thread is gone already */ }
        if (pthread_equal(pthread_self(), c->th)) pthread_detach(c->th); else pthread_join(c->th, NULL);
        close(c->wake[0]); close(c->wake[1]);
    }
    if (c->ifd >= 0) close(c->ifd);
    if (!pthread_equal(pthread_self(), c->th)) {
        if (c->fan) release_fan(c->fan);
        for (int i = 0; i < c->nwd; i++) free(c->wdpath[i]);
        free(c->wdpath); free(c->root); free(c);
    }
    return S_OK;
}

/* ---- handles: CfOpenFileWithOplock gives our own; Mono file handles are fds ---- */
typedef struct hnd { char *path; uint32_t flags; struct hnd *next; } hnd;
static hnd *hnds;

HRESULT CfOpenFileWithOplock(const WCHAR *path, uint32_t flags, HANDLE *out)
{
    if (!path || !out) return E_INVALIDARG;
    *out = INVALID_HANDLE;
    char *p = ws_path(path);
    struct stat st;
    if (stat(p, &st)) { HRESULT hr = HR_ERRNO(errno); free(p); return hr; }
    pthread_mutex_lock(&mu);
    for (hnd *h = hnds; h; h = h->next)
        if (!strcmp(h->path, p) && ((h->flags | flags) & 1)) { pthread_mutex_unlock(&mu); free(p); return HR_WIN32(32); }
    hnd *h = calloc(1, sizeof *h);
    h->path = p; h->flags = flags; h->next = hnds; hnds = h;
    pthread_mutex_unlock(&mu);
    *out = h;
    return S_OK;
}

void CfCloseHandle(HANDLE fh)
{
    pthread_mutex_lock(&mu);
    for (hnd **h = &hnds; *h; h = &(*h)->next)
        if (*h == fh) { hnd *d = *h; *h = d->next; free(d->path); free(d); break; }
    pthread_mutex_unlock(&mu);
}

/* The path behind a handle (malloc'ed), or NULL. */
static char *hpath(HANDLE fh)
{
    char *r = NULL;
    pthread_mutex_lock(&mu);
    for (hnd *h = hnds; h; h = h->next) if (h == fh) { r = strdup(h->path); break; }
    pthread_mutex_unlock(&mu);
    intptr_t fd = (intptr_t)fh;
    if (!r && fd >= 0 && fd < 1 << 20 && fcntl((int)fd, F_GETFD) >= 0) {
        char link[64], buf[4096];
        snprintf(link, sizeof link, "/proc/self/fd/%d", (int)fd);
        ssize_t n = readlink(link, buf, sizeof buf - 1);
        if (n > 0) { buf[n] = 0; r = strdup(buf); }
    }
    return r;
}

static void keep_mtime(const char *p, const struct stat *st)
{ struct timespec t[2] = { st->st_atim, st->st_mtim }; utimensat(AT_FDCWD, p, t, 0); }

/* Empties [off, off+len) (len < 0: to the end), keeping the size. */
static int dehydrate(const char *p, int64_t off, int64_t len)
{
    struct stat st;
    if (stat(p, &st)) return -1;
    if (!S_ISREG(st.st_mode)) return 0;
    int r;
    if (off <= 0 && (len < 0 || off + len >= st.st_size)) r = truncate(p, 0) || truncate(p, st.st_size) ? -1 : 0;
    else {
        int fd = own_open(p, O_WRONLY);
        if (fd < 0) return -1;
        r = fallocate(fd, FALLOC_FL_PUNCH_HOLE | FALLOC_FL_KEEP_SIZE, off, len < 0 ? st.st_size - off : len);
        close(fd);
    }
    keep_mtime(p, &st); /* dehydration leaves the file's times as they were */
    return r;
}

static void set_times(const char *p, int64_t access, int64_t write_)
{
    struct timespec t[2] = { { 0, UTIME_OMIT }, { 0, UTIME_OMIT } };
    if (access) t[0] = ws_timespec(access);
    if (write_) t[1] = ws_timespec(write_);
    if (access || write_) utimensat(AT_FDCWD, p, t, 0);
}

HRESULT CfCreatePlaceholders(const WCHAR *base, CF_PLACEHOLDER_CREATE_INFO *arr, uint32_t count, uint32_t flags, uint32_t *done)
{
    if (done) *done = 0;
    if (!base || (count && !arr)) return E_INVALIDARG;
    char *b = ws_path(base);
    HRESULT hr = S_OK;
    for (uint32_t i = 0; i < count; i++) {
        CF_PLACEHOLDER_CREATE_INFO *e = &arr[i];
        char *rel = ws_path(e->RelativeFileName);
        char *p = malloc(strlen(b) + strlen(rel ? rel : "") + 2);
        sprintf(p, "%s/%s", b, rel ? rel : "");
        int dir = (e->FsMetadata.FileAttributes & 0x10) != 0, r = 0;
        struct stat st;
        if (!rel || !*rel) { errno = EINVAL; r = -1; }
        else if (!stat(p, &st) && !((e->Flags | flags) & 4)) { errno = EEXIST; r = -1; } /* SUPERSEDE */
        else if (dir) r = mkdir(p, 0777) && errno != EEXIST ? -1 : 0;
        else {
            if (!stat(p, &st) && S_ISREG(st.st_mode)) r = truncate(p, 0);
            else r = mknod(p, S_IFREG | 0666, 0); /* no open(), so the watcher sees no reader */
            if (!r) r = truncate(p, e->FsMetadata.FileSize < 0 ? 0 : e->FsMetadata.FileSize);
        }
        if (!r) {
            r = setxattr(p, XA_ID, e->FileIdentity ? e->FileIdentity : "", e->FileIdentityLength, 0);
            set_times(p, e->FsMetadata.LastAccessTime, e->FsMetadata.LastWriteTime);
            unsigned f = PS_PLACEHOLDER | (((e->Flags | flags) & 2) ? PS_INSYNC : 0);
            if (!dir && e->FsMetadata.FileSize > 0) f |= PS_PARTIAL;
            if (!r) r = ws_setpstate(p, f);
        }
        e->Result = r ? HR_ERRNO(errno) : S_OK;
        free(rel); free(p);
        if (r) { hr = e->Result; break; }
        if (done) *done = i + 1;
    }
    free(b);
    return hr;
}

HRESULT CfExecute(const CF_OPERATION_INFO *op, CF_OPERATION_PARAMETERS_TRANSFER_DATA *prm)
{
    if (!op || !prm) return E_INVALIDARG;
    if (op->Type != 0) return S_OK; /* ACK_DATA, ACK_DEHYDRATE, ... : nothing to hold back here */
    pthread_mutex_lock(&mu);
    xfer **px = &xfers;
    while (*px && !((*px)->tkey == op->TransferKey && (*px)->ckey == op->ConnectionKey)) px = &(*px)->next;
    xfer *x = *px;
    char *p = x ? strdup(x->path) : NULL;
    if (x && prm->CompletionStatus != 0) { *px = x->next; free(x->path); free(x); } /* the provider gave up */
    pthread_mutex_unlock(&mu);
    if (!p) return HR_WIN32(ERROR_CLOUD_FILE_INVALID_REQUEST);
    if (prm->CompletionStatus != 0) { free(p); return S_OK; }
    struct stat st;
    HRESULT hr = S_OK;
    if (!prm->Buffer || prm->Offset < 0 || prm->Length < 0 || stat(p, &st)) hr = E_INVALIDARG;
    else if (prm->Offset + prm->Length > st.st_size) hr = HR_WIN32(ERROR_CLOUD_FILE_INVALID_REQUEST);
    else {
        unsigned f = ws_pstate(p);
        /* plain open: while this transfer is outstanding, or once the file is whole, the watcher
         * takes no open of it for a reader */
        int fd = open(p, O_WRONLY | O_CLOEXEC);
        int64_t w = 0;
        while (fd >= 0 && w < prm->Length) {
            ssize_t n = pwrite(fd, (char *)prm->Buffer + w, (size_t)(prm->Length - w), prm->Offset + w);
            if (n <= 0) break;
            w += n;
        }
        if (fd < 0 || w < prm->Length) hr = HR_ERRNO(errno);
        else {
            int full = lseek(fd, 0, SEEK_HOLE) >= st.st_size;
            keep_mtime(p, &st); /* hydration leaves the file's times as they were */
            ws_setpstate(p, full ? f & ~PS_PARTIAL : f);
            if (full) {
                pthread_mutex_lock(&mu);
                for (px = &xfers; *px; px = &(*px)->next)
                    if ((*px)->tkey == op->TransferKey) { x = *px; *px = x->next; free(x->path); free(x); break; }
                pthread_mutex_unlock(&mu);
            }
        }
        if (fd >= 0) close(fd);
    }
    free(p);
    return hr;
}

HRESULT CfConvertToPlaceholder(HANDLE fh, const void *id, uint32_t idlen, uint32_t flags, void *usn, void *ovl)
{
    (void)usn; (void)ovl;
    char *p = hpath(fh);
    if (!p) return HR_WIN32(6);
    HRESULT hr = S_OK;
    if (ws_pstate(p) & PS_PLACEHOLDER) hr = HR_WIN32(ERROR_CLOUD_FILE_INVALID_REQUEST);
    else if (setxattr(p, XA_ID, id ? id : "", id ? idlen : 0, 0)) hr = HR_ERRNO(errno);
    else {
        unsigned f = PS_PLACEHOLDER | ((flags & 1) ? PS_INSYNC : 0);
        if ((flags & 2) && !dehydrate(p, 0, -1)) f |= PS_PARTIAL; /* CF_CONVERT_FLAG_DEHYDRATE */
        if (ws_setpstate(p, f)) hr = HR_ERRNO(errno);
    }
    free(p);
    return hr;
}

HRESULT CfSetInSyncState(HANDLE fh, uint32_t state, uint32_t flags, void *usn)
{
    (void)flags; (void)usn;
    char *p = hpath(fh);
    if (!p) return HR_WIN32(6);
    unsigned f = ws_pstate(p);
    HRESULT hr = S_OK;
    if (!(f & PS_PLACEHOLDER)) hr = HR_WIN32(ERROR_NOT_A_CLOUD_FILE);
    else if (ws_setpstate(p, state ? f | PS_INSYNC : f & ~PS_INSYNC)) hr = HR_ERRNO(errno);
    free(p);
    return hr;
}

HRESULT CfUpdatePlaceholder(HANDLE fh, const CF_FS_METADATA *md, const void *id, uint32_t idlen,
                            const CF_FILE_RANGE *ranges, uint32_t nranges, uint32_t flags, void *usn, void *ovl)
{
    (void)usn; (void)ovl;
    char *p = hpath(fh);
    if (!p) return HR_WIN32(6);
    unsigned f = ws_pstate(p);
    HRESULT hr = S_OK;
    struct stat st;
    if (!(f & PS_PLACEHOLDER)) hr = HR_WIN32(ERROR_NOT_A_CLOUD_FILE);
    else if ((flags & 1) && !(f & PS_INSYNC)) hr = HR_WIN32(ERROR_CLOUD_FILE_NOT_IN_SYNC); /* VERIFY_IN_SYNC */
    else if (stat(p, &st)) hr = HR_ERRNO(errno);
    else {
        if (id && setxattr(p, XA_ID, id, idlen, 0)) hr = HR_ERRNO(errno);
        int whole = S_ISREG(st.st_mode) && (flags & 4) && !nranges; /* DEHYDRATE */
        for (uint32_t i = 0; S_ISREG(st.st_mode) && ranges && i < nranges; i++)
            if (ranges[i].StartingOffset <= 0 && (ranges[i].Length < 0 || ranges[i].Length >= st.st_size)) whole = 1;
            else if (dehydrate(p, ranges[i].StartingOffset, ranges[i].Length)) hr = HR_ERRNO(errno);
        if (md && S_ISREG(st.st_mode) && md->FileSize >= 0 && (whole || (f & PS_PARTIAL)) && truncate(p, md->FileSize)) hr = HR_ERRNO(errno);
        if (whole && dehydrate(p, 0, -1)) hr = HR_ERRNO(errno);
        if (whole || nranges) f |= PS_PARTIAL;
        if (md) set_times(p, md->LastAccessTime, md->LastWriteTime);
        if (flags & 2) f |= PS_INSYNC;   /* MARK_IN_SYNC */
        if (flags & 8) f &= ~PS_INSYNC;  /* CLEAR_IN_SYNC */
        if (S_ISREG(st.st_mode) && !stat(p, &st) && st.st_size == 0) f &= ~PS_PARTIAL;
        if (ws_setpstate(p, f) && !hr) hr = HR_ERRNO(errno);
    }
    free(p);
    return hr;
}

HRESULT CfDehydratePlaceholder(HANDLE fh, int64_t off, int64_t len, uint32_t flags, void *ovl)
{
    (void)flags; (void)ovl;
    char *p = hpath(fh);
    if (!p) return HR_WIN32(6);
    unsigned f = ws_pstate(p);
    HRESULT hr = S_OK;
    if (!(f & PS_PLACEHOLDER)) hr = HR_WIN32(ERROR_NOT_A_CLOUD_FILE);
    else if (!(f & PS_INSYNC)) hr = HR_WIN32(ERROR_CLOUD_FILE_NOT_IN_SYNC);
    else if (dehydrate(p, off, len)) hr = HR_ERRNO(errno);
    else {
        struct stat st;
        ws_setpstate(p, !stat(p, &st) && st.st_size > 0 ? f | PS_PARTIAL : f);
    }
    free(p);
    return hr;
}

/* kernel32's FindFirstFileW puts 0xCF000000 | state in dwReserved1; anything else is read from the
 * attributes and reparse tag alone. */
uint32_t CfGetPlaceholderStateFromFindData(const WIN32_FIND_DATAW *fd)
{
    if (!fd) return 0xFFFFFFFFu;
    if ((fd->dwReserved1 & 0xFF000000u) == 0xCF000000u) return fd->dwReserved1 & 0xFFFFFFu;
    uint32_t s = 0;
    if ((fd->dwFileAttributes & 0x400) && (fd->dwReserved0 & 0xFFFF0FFFu) == 0x9000001Au) s |= 1;
    if ((s & 1) && (fd->dwFileAttributes & 0x00441000u)) s |= 0x10;
    return s;
}
