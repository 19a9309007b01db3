/* Stand-in for the Windows DLL advapi32.dll (Credential Manager: CredReadW, CredWriteW,
 * CredDeleteW, CredFree), for Mono on Linux (libadvapi32.dll.so). One file per credential in
 * $HOME/.local/share/credstub/, named <type>-<hex of the lower-cased UTF-8 target name>, holding
 * key=value lines (text fields and the blob hex-encoded). Errors go to errno (Mono's last error). */
#include "winstub.h"
#include <ctype.h>
#include <time.h>

typedef struct { uint32_t Flags, Type; WCHAR *TargetName, *Comment; int64_t LastWritten; uint32_t CredentialBlobSize;
    uint8_t *CredentialBlob; uint32_t Persist, AttributeCount; void *Attributes; WCHAR *TargetAlias, *UserName; } CREDENTIALW;

#define ERROR_NOT_FOUND 1168
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INVALID_FLAGS 1004

static char *hex(const uint8_t *b, size_t n)
{ char *o = malloc(n * 2 + 1); for (size_t i = 0; i < n; i++) sprintf(o + 2 * i, "%02x", b[i]); o[n * 2] = 0; return o; }
static size_t unhex(const char *s, uint8_t *o)
{ size_t n = 0; unsigned v; while (isxdigit((unsigned char)s[0]) && isxdigit((unsigned char)s[1]) && sscanf(s, "%2x", &v) == 1) { o[n++] = (uint8_t)v; s += 2; } return n; }

static char *cred_file(const WCHAR *target, uint32_t type)
{
    char *t = ws_utf8(target), *d = ws_datadir("credstub");
    for (char *q = t; *q; q++) *q = (char)tolower((unsigned char)*q); /* target names are case-insensitive */
    char *h = hex((uint8_t *)t, strlen(t)), *f = malloc(strlen(d) + strlen(h) + 24);
    sprintf(f, "%s/%u-%s", d, type, h);
    free(t); free(d); free(h);
    return f;
}

static int valid_type(uint32_t t) { return t >= 1 && t <= 7; }

BOOL CredWriteW(const CREDENTIALW *c, DWORD flags)
{
    if (!c || !c->TargetName || !*c->TargetName || !valid_type(c->Type) || c->Persist < 1 || c->Persist > 3
        || c->CredentialBlobSize > 5 * 512 || (c->CredentialBlobSize && !c->CredentialBlob)) FAIL_LE(ERROR_INVALID_PARAMETER, 0);
    if (flags & ~1u) FAIL_LE(ERROR_INVALID_FLAGS, 0);
    char *f = cred_file(c->TargetName, c->Type), *tmp = malloc(strlen(f) + 8);
    sprintf(tmp, "%s.tmp", f);
    FILE *o = fopen(tmp, "w");
    if (!o) { int e = errno == EACCES ? 5 : 31; free(f); free(tmp); FAIL_LE(e, 0); }
    fchmod(fileno(o), 0600);
    const WCHAR *strs[4] = { c->TargetName, c->Comment, c->TargetAlias, c->UserName };
    const char *keys[4] = { "target", "comment", "alias", "user" };
    struct timespec now; clock_gettime(CLOCK_REALTIME, &now);
    fprintf(o, "flags=%u\ntype=%u\npersist=%u\nwritten=%lld\n", c->Flags, c->Type, c->Persist, (long long)ws_filetime(&now));
    for (int i = 0; i < 4; i++)
        if (strs[i]) { char *u = ws_utf8(strs[i]), *h = hex((uint8_t *)u, strlen(u)); fprintf(o, "%s=%s\n", keys[i], h); free(u); free(h); }
    char *b = hex(c->CredentialBlob, c->CredentialBlobSize);
    fprintf(o, "blob=%s\n", b);
    free(b);
    int bad = ferror(o) | fclose(o);
    if (bad || rename(tmp, f)) { unlink(tmp); free(f); free(tmp); FAIL_LE(31, 0); }
    free(f); free(tmp);
    return 1;
}

/* One malloc'ed block: the structure, then its strings (UTF-16) and the blob. CredFree frees it. */
BOOL CredReadW(const WCHAR *target, DWORD type, DWORD flags, CREDENTIALW **out)
{
    if (out) *out = NULL;
    if (!target || !out || !valid_type(type)) FAIL_LE(ERROR_INVALID_PARAMETER, 0);
    if (flags) FAIL_LE(ERROR_INVALID_FLAGS, 0);
    char *f = cred_file(target, type);
    FILE *in = fopen(f, "r");
    free(f);
    if (!in) FAIL_LE(ERROR_NOT_FOUND, 0);
    char *line = NULL, *vals[4] = { 0 }, *blob = NULL; size_t cap = 0;
    uint32_t fl = 0, ty = type, pe = 2; long long wr = 0;
    const char *keys[4] = { "target=", "comment=", "alias=", "user=" };
    while (getline(&line, &cap, in) > 0) {
        line[strcspn(line, "\n")] = 0;
        sscanf(line, "flags=%u", &fl); sscanf(line, "type=%u", &ty); sscanf(line, "persist=%u", &pe); sscanf(line, "written=%lld", &wr);
        for (int i = 0; i < 4; i++)
            if (!strncmp(line, keys[i], strlen(keys[i]))) {
                const char *h = line + strlen(keys[i]);
                free(vals[i]); vals[i] = malloc(strlen(h) / 2 + 1); vals[i][unhex(h, (uint8_t *)vals[i])] = 0;
            }
        if (!strncmp(line, "blob=", 5)) { free(blob); blob = strdup(line + 5); }
    }
    free(line); fclose(in);
    size_t bl = blob ? strlen(blob) / 2 : 0, size = sizeof(CREDENTIALW) + bl + 8;
    for (int i = 0; i < 4; i++) if (vals[i]) size += (strlen(vals[i]) + 1) * 2 + 2;
    CREDENTIALW *c = calloc(1, size);
    char *cur = (char *)(c + 1);
    WCHAR **dst[4] = { &c->TargetName, &c->Comment, &c->TargetAlias, &c->UserName };
    for (int i = 0; i < 4; i++)
        if (vals[i]) { size_t n = strlen(vals[i]) + 1; *dst[i] = (WCHAR *)cur; ws_to16(vals[i], (WCHAR *)cur, n); cur += n * 2 + 2; free(vals[i]); }
    c->Flags = fl; c->Type = ty; c->Persist = pe; c->LastWritten = wr;
    if (bl) { c->CredentialBlob = (uint8_t *)cur; c->CredentialBlobSize = (uint32_t)unhex(blob, (uint8_t *)cur); }
    free(blob);
    *out = c;
    return 1;
}

BOOL CredDeleteW(const WCHAR *target, DWORD type, DWORD flags)
{
    if (!target || !valid_type(type)) FAIL_LE(ERROR_INVALID_PARAMETER, 0);
    if (flags) FAIL_LE(ERROR_INVALID_FLAGS, 0);
    char *f = cred_file(target, type);
    int r = unlink(f), e = errno;
    free(f);
    if (r) FAIL_LE(e == ENOENT ? ERROR_NOT_FOUND : 5, 0);
    return 1;
}

void CredFree(void *p) { free(p); }
