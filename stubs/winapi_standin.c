/*
 * winapi_standin.c - plain stand-in of the Win32 spooler (winspool.drv), driver store (newdev.dll)
 * and device setup (setupapi.dll) functions the installer calls, for machines without Windows.
 * State: UTF-8 text files, one tab-separated record a line, in $WINAPI_STANDIN_DIR (./standin):
 *   drivers   name, inf path, date MM/DD/YYYY, version a.b.c.d, hardware id
 *   printers  name, driver, port
 *   ports     name, host address, port number
 *   devices   hardware IDs of plugged-in devices (e.g. USB\VID_2E6A&PID_4200)
 *   store/    INFs staged by DiInstallDriverW
 * Strings are UTF-16. Errors go to errno, which Mono hands to Marshal.GetLastWin32Error().
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef uint32_t DWORD;
typedef int32_t BOOL, HRESULT;
typedef uint8_t BYTE;
typedef void *HANDLE;
#define TRUE 1
#define FALSE 0
#define INVALID_HANDLE_VALUE ((HANDLE)(intptr_t)-1)
enum {
    ERROR_FILE_NOT_FOUND = 2, ERROR_ACCESS_DENIED = 5, ERROR_INVALID_HANDLE = 6,
    ERROR_INVALID_DATA = 13, ERROR_INVALID_PARAMETER = 87, ERROR_INSUFFICIENT_BUFFER = 122,
    ERROR_ALREADY_EXISTS = 183, ERROR_NO_MORE_ITEMS = 259, ERROR_UNKNOWN_PORT = 1796,
    ERROR_UNKNOWN_PRINTER_DRIVER = 1797, ERROR_INVALID_PRINTER_NAME = 1801,
    ERROR_PRINTER_ALREADY_EXISTS = 1802, ERROR_PRINTER_DRIVER_IN_USE = 3001
};
#define FAIL(err, ret) do { errno = (err); return (ret); } while (0)

/* the fields used here; the rest keeps Module1's layout */
typedef struct {
    DWORD cVersion;
    WCHAR *pName, *unused[9];
    DWORD ftDriverDate[2];                               /* FILETIME: low, high */
    uint64_t dwlDriverVersion;
    WCHAR *pszMfgName, *pszOEMUrl, *pszHardwareID, *pszProvider;
} DRIVER_INFO_6W;
typedef struct {
    WCHAR *pServerName, *pPrinterName, *pShareName, *pPortName, *pDriverName;
    void *unused[8];
    DWORD dw[8];
} PRINTER_INFO_2W;
typedef struct { WCHAR *pName; } PORT_INFO_1W;
typedef struct {
    WCHAR sztPortName[64];
    DWORD dwVersion, dwProtocol, cbSize, dwReserved;
    WCHAR sztHostAddress[49], sztSNMPCommunity[33];
    DWORD dwDoubleSpool;
    WCHAR sztQueue[33], sztIPAddress[16];
    BYTE Reserved[540];
    DWORD dwPortNumber, dwSNMPEnabled, dwSNMPDevIndex;
} PORT_DATA_1;
typedef struct { DWORD cbSize, ClassGuid[4], DevInst; uintptr_t Reserved; } SP_DEVINFO_DATA;
_Static_assert(sizeof(DRIVER_INFO_6W) == 136 && sizeof(PRINTER_INFO_2W) == 136 &&
               sizeof(PORT_DATA_1) == 964 && sizeof(SP_DEVINFO_DATA) == 32, "Module1's layouts");

/* ---- strings ---- */

static void *xalloc(size_t n)
{
    void *p = calloc(1, n + 1);
    if (!p) abort();
    return p;
}

/* UTF-16 (up to the NUL or max units) -> malloc'd UTF-8; NULL gives "" */
static char *u8n(const WCHAR *w, size_t max)
{
    static const BYTE lead[] = { 0, 0xC0, 0xE0, 0xF0 };
    size_t n = 0;
    while (w && n < max && w[n]) n++;
    char *s = xalloc(3 * n + 1), *o = s;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        int more = c < 0x80 ? 0 : c < 0x800 ? 1 : c < 0x10000 ? 2 : 3;   /* continuation bytes */
        *o++ = lead[more] | c >> 6 * more;
        while (more--) *o++ = 0x80 | (c >> 6 * more & 63);
    }
    return s;
}
#define u8(w) u8n((w), SIZE_MAX)

/* UTF-8 -> UTF-16 into out (unless NULL); returns the WCHARs needed, NUL included */
static size_t u16(const char *s, WCHAR *out)
{
    const BYTE *p = (const BYTE *)s;
    size_t n = 0;
    while (*p) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0;
        if (more) c &= 0x3F >> more;
        while (more-- && (*p & 0xC0) == 0x80) c = c << 6 | (*p++ & 63);
        if (c >= 0x10000) {                              /* surrogate pair */
            if (out) out[n] = 0xD800 + ((c - 0x10000) >> 10);
            n++, c = 0xDC00 + (c & 0x3FF);
        }
        if (out) out[n] = c;
        n++;
    }
    if (out) out[n] = 0;
    return n + 1;
}

static char *trim(char *s, const char *chars)
{
    s += strspn(s, chars);
    size_t n = strlen(s);
    while (n && strchr(chars, s[n - 1])) s[--n] = 0;
    return s;
}

/* a name that fits in a record field */
static int valid(const char *s) { return *s && !strpbrk(s, "\t\r\n"); }

/* ---- state files ---- */

typedef struct { char *f[5]; } Rec;                  /* f[0] == NULL: deleted, not saved */
typedef struct { Rec *r; int n; char *text; } Table; /* with room for one more record */

static char *path(char out[4096], const char *name)
{
    const char *dir = getenv("WINAPI_STANDIN_DIR");
    snprintf(out, 4096, "%s/%s", dir && *dir ? dir : "./standin", name);
    return out;
}

/* makes the state folder, store/ and the state files where missing */
static void init(void)
{
    static const char *files[] = { "drivers", "printers", "ports", "devices" };
    char p[4096];
    path(p, "store/");
    for (char *c = p + 1; *c; c++)
        if (*c == '/') *c = 0, mkdir(p, 0777), *c = '/';
    for (int i = 0; i < 4; i++) {
        FILE *f = fopen(path(p, files[i]), "a");
        if (f) fclose(f);
    }
}

/* a regular file's whole content, NUL-terminated; NULL if there is none */
static char *slurp(const char *file, size_t *len)
{
    struct stat st;
    FILE *f;
    if (stat(file, &st) || !S_ISREG(st.st_mode) || !(f = fopen(file, "rb"))) return NULL;
    char *s = xalloc(st.st_size + 1);
    *len = fread(s, 1, st.st_size, f);
    fclose(f);
    return s;
}

static void load(const char *name, Table *t)
{
    char p[4096];
    size_t len;
    init();
    if (!(t->text = slurp(path(p, name), &len))) t->text = xalloc(1);
    int cap = 2;
    for (char *c = t->text; *c; c++) cap += *c == '\n';
    t->r = xalloc(cap * sizeof(Rec));
    t->n = 0;
    for (char *s = t->text, *line; (line = strsep(&s, "\n"));) {
        if (!*(line = trim(line, " \r"))) continue;
        for (int k = 0; k < 5; k++) t->r[t->n].f[k] = line ? strsep(&line, "\t") : "";
        t->n++;
    }
}

/* writes the first nf fields of each record back; 0 or a Win32 error */
static DWORD save(const char *name, const Table *t, int nf)
{
    char p[4096];
    FILE *f = fopen(path(p, name), "w");
    if (!f) return ERROR_ACCESS_DENIED;
    for (int i = 0; i < t->n; i++)
        for (int k = 0; t->r[i].f[0] && k < nf; k++) fprintf(f, "%s%c", t->r[i].f[k], k + 1 < nf ? '\t' : '\n');
    return fclose(f) ? ERROR_ACCESS_DENIED : 0;
}

static void drop(Table *t) { free(t->r); free(t->text); }

/* first record whose field col is key (case-insensitive, as Windows names), or -1 */
static int find(const Table *t, int col, const char *key)
{
    for (int i = 0; i < t->n; i++)
        if (t->r[i].f[0] && !strcasecmp(t->r[i].f[col], key)) return i;
    return -1;
}

static int known(const char *file, const char *name)
{
    Table t;
    load(file, &t);
    int i = find(&t, 0, name);
    drop(&t);
    return i >= 0;
}

/* removes the record named name from a state file; 0 or the error missing */
static DWORD remove_record(const char *file, int nf, const char *name, DWORD missing)
{
    Table t;
    load(file, &t);
    int i = find(&t, 0, name);
    if (i >= 0) t.r[i].f[0] = NULL, missing = save(file, &t, nf);
    drop(&t);
    return missing;
}

/* ---- handles: a printer's name, the XCV monitor's or a device list ---- */

typedef struct { char *name; Table devs; } Handle;

static Handle *new_handle(const char *name)
{
    Handle *h = xalloc(sizeof *h);
    h->name = strdup(name);
    return h;
}

/* ---- INF reading (the C# side reads the same lines) ---- */

typedef struct { char *buf, *cls, *date, *ver, *hwid; } Inf;

/* Key=Value lines, ';' comments. [Version] gives Class and DriverVer=date,version; the model line
 * "<model>" = InstallSection, HardwareID gives the hardware ID. */
static void parse_inf(const char *text, const char *model, Inf *o)
{
    char section[128] = "";
    memset(o, 0, sizeof *o);
    char *s = o->buf = strdup(text);
    if (!strncmp(s, "\xEF\xBB\xBF", 3)) s += 3;                        /* UTF-8 BOM */
    for (char *line; (line = strsep(&s, "\n"));) {
        int quoted = 0;
        for (char *c = line; *c; c++)
            if (*c == '"') quoted = !quoted;
            else if (*c == ';' && !quoted) { *c = 0; break; }
        line = trim(line, " \t\r");
        if (line[0] == '[') {
            snprintf(section, sizeof section, "%.*s", (int)strcspn(line + 1, "]"), line + 1);
            continue;
        }
        char *close = line[0] == '"' ? strchr(line + 1, '"') : NULL, *eq = strchr(close ? close : line, '=');
        if (!eq) continue;
        *eq = 0;
        char *key = trim(line, " \t"), *val = trim(eq + 1, " \t");
        if (!strcasecmp(section, "Version")) {
            if (!strcasecmp(key, "Class")) o->cls = val;
            else if (!strcasecmp(key, "DriverVer")) o->date = trim(strsep(&val, ","), " \t"), o->ver = val;
        } else if (close && !o->hwid) {
            *close = 0;
            if (!strcasecmp(line + 1, model) && strsep(&val, ",") && val) o->hwid = trim(strsep(&val, ","), " \t");
        }
    }
    if (o->ver) o->ver = trim(o->ver, " \t");
}

/* the staged copy of an INF: store/<its file name> */
static char *store_path(char out[4096], const char *inf)
{
    const char *base = inf;
    for (const char *c = inf; *c; c++)
        if (*c == '/' || *c == '\\') base = c + 1;
    size_t n = strlen(path(out, "store/"));
    snprintf(out + n, 4096 - n, "%s", base);
    return out;
}

/* MM/DD/YYYY (UTC midnight) -> 100 ns intervals since 1601-01-01; 0 if not a date */
static uint64_t file_time(const char *date)
{
    struct tm tm = { 0 };
    if (!date || sscanf(date, "%d/%d/%d", &tm.tm_mon, &tm.tm_mday, &tm.tm_year) != 3 || tm.tm_year < 1601) return 0;
    tm.tm_mon -= 1, tm.tm_year -= 1900;
    return (uint64_t)(timegm(&tm) + 11644473600LL) * 10000000;
}

/* ---- winspool.drv ---- */

/* strings go after the structs in the caller's buffer; with sp NULL, put only counts bytes */
typedef struct { BYTE *sp; DWORD need; } Out;

static WCHAR *put(Out *o, const char *s)
{
    WCHAR *w = (WCHAR *)o->sp;
    DWORD n = 2 * u16(s, w);
    o->need += n;
    if (w) o->sp += n;
    return w;
}

/* The two-call pattern over a state file: too small a buffer (or NULL) gets the size needed and
 * ERROR_INSUFFICIENT_BUFFER; else fill() writes a struct of sz bytes for each record. */
static BOOL enum_state(const char *file, size_t sz, void (*fill)(const Rec *, void *, Out *),
                       BYTE *buf, DWORD cb, DWORD *needed, DWORD *returned)
{
    BYTE scratch[sizeof(DRIVER_INFO_6W)];
    Table t;
    load(file, &t);
    Out o = { NULL, t.n * sz };
    for (int i = 0; i < t.n; i++) fill(&t.r[i], scratch, &o);
    *needed = o.need;
    *returned = 0;
    if (o.need > cb || (!buf && o.need)) { drop(&t); FAIL(ERROR_INSUFFICIENT_BUFFER, FALSE); }
    o.sp = buf + t.n * sz;
    for (int i = 0; i < t.n; i++) memset(buf + i * sz, 0, sz), fill(&t.r[i], buf + i * sz, &o);
    *returned = t.n;
    drop(&t);
    return TRUE;
}

static void fill_driver(const Rec *r, void *item, Out *o)
{
    DRIVER_INFO_6W *d = item;
    uint64_t a = 0, b = 0, c = 0, v = 0, ft = file_time(r->f[2]);
    sscanf(r->f[3], "%lu.%lu.%lu.%lu", &a, &b, &c, &v);
    d->cVersion = 3;
    d->pName = put(o, r->f[0]);
    d->pszHardwareID = put(o, r->f[4]);
    d->ftDriverDate[0] = (DWORD)ft, d->ftDriverDate[1] = ft >> 32;
    d->dwlDriverVersion = (a & 0xFFFF) << 48 | (b & 0xFFFF) << 32 | (c & 0xFFFF) << 16 | (v & 0xFFFF);
}

static void fill_printer(const Rec *r, void *item, Out *o)
{
    PRINTER_INFO_2W *p = item;
    p->pPrinterName = put(o, r->f[0]);
    p->pDriverName = put(o, r->f[1]);
    p->pPortName = put(o, r->f[2]);
}

static void fill_port(const Rec *r, void *item, Out *o) { ((PORT_INFO_1W *)item)->pName = put(o, r->f[0]); }

/* levels 6, 2 and 1: the only ones there are here */
#define ENUM(file, type, fill) enum_state(file, sizeof(type), fill, buf, cb, needed, returned)
BOOL EnumPrinterDriversW(WCHAR *server, WCHAR *env, DWORD level, BYTE *buf, DWORD cb, DWORD *needed, DWORD *returned)
{ return ENUM("drivers", DRIVER_INFO_6W, fill_driver); }
BOOL EnumPrintersW(DWORD flags, WCHAR *name, DWORD level, BYTE *buf, DWORD cb, DWORD *needed, DWORD *returned)
{ return ENUM("printers", PRINTER_INFO_2W, fill_printer); }
BOOL EnumPortsW(WCHAR *server, DWORD level, BYTE *buf, DWORD cb, DWORD *needed, DWORD *returned)
{ return ENUM("ports", PORT_INFO_1W, fill_port); }

/* the Standard TCP/IP port monitor (XCV) or an existing printer */
BOOL OpenPrinterW(WCHAR *printer, HANDLE *ph, void *defaults)
{
    char *name = u8(printer);
    int ok = !strcasecmp(name, ",XcvMonitor Standard TCP/IP Port") || (valid(name) && known("printers", name));
    *ph = ok ? new_handle(name) : NULL;
    free(name);
    if (!ok) FAIL(ERROR_INVALID_PRINTER_NAME, FALSE);
    return TRUE;
}

BOOL ClosePrinter(HANDLE hp)
{
    Handle *h = hp;
    if (!h || hp == INVALID_HANDLE_VALUE) FAIL(ERROR_INVALID_HANDLE, FALSE);
    free(h->name), drop(&h->devs), free(h);
    return TRUE;
}

/* AddPrinterW (h NULL) and the SetPrinterW rename: a valid name no other printer has; a new
 * printer needs an installed driver and an existing port */
static Handle *put_printer(Handle *h, PRINTER_INFO_2W *pi)
{
    char *name = u8(pi->pPrinterName), *drv = u8(pi->pDriverName), *port = u8(pi->pPortName);
    Table t;
    load("printers", &t);
    int i = h ? find(&t, 0, h->name) : t.n, j = find(&t, 0, name);
    DWORD e = i < 0 || !valid(name) ? ERROR_INVALID_PRINTER_NAME
            : j >= 0 && j != i ? ERROR_PRINTER_ALREADY_EXISTS
            : h ? 0
            : !known("drivers", drv) ? ERROR_UNKNOWN_PRINTER_DRIVER
            : !known("ports", port) ? ERROR_UNKNOWN_PORT : 0;
    if (!e) {
        if (!h) t.r[t.n++] = (Rec){ { name, drv, port } };        /* i is this new record */
        t.r[i].f[0] = name;
        e = save("printers", &t, 3);
    }
    if (!e && h) free(h->name), h->name = strdup(name);
    else if (!e) h = new_handle(name);
    drop(&t), free(name), free(drv), free(port);
    if (e) FAIL(e, NULL);
    return h;
}

HANDLE AddPrinterW(WCHAR *server, DWORD level, PRINTER_INFO_2W *pi) { return put_printer(NULL, pi); }

/* level 2: renames the handle's printer (same name: nothing to do) */
BOOL SetPrinterW(HANDLE hp, DWORD level, PRINTER_INFO_2W *pi, DWORD command)
{
    return put_printer(hp, pi) != NULL;
}

BOOL DeletePrinter(HANDLE hp)
{
    DWORD e = remove_record("printers", 3, ((Handle *)hp)->name, ERROR_INVALID_PRINTER_NAME);
    if (e) FAIL(e, FALSE);
    return TRUE;
}

/* there is no property sheet to show */
BOOL PrinterProperties(HANDLE hwnd, HANDLE hp) { return TRUE; }

BOOL DeletePrinterDriverExW(WCHAR *server, WCHAR *env, WCHAR *driver, DWORD flags, DWORD version)
{
    char *name = u8(driver);
    Table p;
    load("printers", &p);
    DWORD e = !known("drivers", name) ? ERROR_UNKNOWN_PRINTER_DRIVER
            : find(&p, 1, name) >= 0 ? ERROR_PRINTER_DRIVER_IN_USE : remove_record("drivers", 5, name, 0);
    drop(&p), free(name);
    if (e) FAIL(e, FALSE);
    return TRUE;
}

/* the Standard TCP/IP port monitor's "AddPort" (the only data name done); as on Windows the
 * result is in *status */
BOOL XcvDataW(HANDLE hx, WCHAR *data_name, PORT_DATA_1 *in, DWORD cb_in, BYTE *out, DWORD cb_out,
              DWORD *needed, DWORD *status)
{
    char *name = u8n(in->sztPortName, 64), *host = u8n(in->sztHostAddress, 49), num[16];
    Table t;
    snprintf(num, sizeof num, "%u", in->dwPortNumber);
    load("ports", &t);
    *needed = 0;
    *status = !valid(name) || strpbrk(host, "\t\r\n") ? ERROR_INVALID_PARAMETER
            : find(&t, 0, name) >= 0 ? ERROR_ALREADY_EXISTS : 0;
    if (!*status) t.r[t.n++] = (Rec){ { name, host, num } }, *status = save("ports", &t, 3);
    drop(&t), free(name), free(host);
    return TRUE;
}

/* Installs a printer driver from a package staged by DiInstallDriverW; returns an HRESULT.
 * An INF not staged (no copy of its file name in store/) is not in the driver store:
 * ERROR_FILE_NOT_FOUND, as for a missing INF. */
HRESULT InstallPrinterDriverFromPackageW(WCHAR *server, WCHAR *inf_path, WCHAR *driver, WCHAR *env, DWORD flags)
{
    char *inf = u8(inf_path), *drv = u8(driver), *text = NULL, staged[4096];
    size_t len;
    Inf info = { 0 };
    DWORD e = 0;
    if (!valid(drv)) e = ERROR_INVALID_PARAMETER;
    else if (!(text = slurp(inf, &len)) || access(store_path(staged, inf), R_OK)) e = ERROR_FILE_NOT_FOUND;
    else {
        parse_inf(text, drv, &info);
        e = !info.cls || strcasecmp(info.cls, "Printer") || !info.hwid || !valid(info.hwid) ? ERROR_UNKNOWN_PRINTER_DRIVER
          : !file_time(info.date) || !info.ver ? ERROR_INVALID_DATA : 0;
    }
    if (!e) {
        Table t;
        load("drivers", &t);
        int i = find(&t, 0, drv);
        t.r[i < 0 ? t.n++ : i] = (Rec){ { drv, inf, info.date, info.ver, info.hwid } };
        e = save("drivers", &t, 5);
        drop(&t);
    }
    free(info.buf), free(text), free(inf), free(drv);
    errno = e;
    return e ? (HRESULT)(0x80070000u | e) : 0;        /* HRESULT_FROM_WIN32 */
}

/* ---- newdev.dll ---- */

/* stages the INF in the driver store (store/) */
BOOL DiInstallDriverW(HANDLE hwnd, WCHAR *inf_path, DWORD flags, BOOL *need_reboot)
{
    char *inf = u8(inf_path), *text, dst[4096];
    size_t len;
    DWORD e = 0;
    init();
    if (!(text = slurp(inf, &len))) e = ERROR_FILE_NOT_FOUND;
    else {
        FILE *f = fopen(store_path(dst, inf), "wb");
        if (!f || fwrite(text, 1, len, f) != len) e = ERROR_ACCESS_DENIED;
        if (f && fclose(f)) e = ERROR_ACCESS_DENIED;
    }
    free(text), free(inf);
    if (e) FAIL(e, FALSE);
    *need_reboot = FALSE;
    return TRUE;
}

/* ---- setupapi.dll ---- */

/* the plugged-in devices (devices file); with an enumerator ("USB") only its IDs (USB\...) */
HANDLE SetupDiGetClassDevsW(const void *class_guid, WCHAR *enumerator, HANDLE hwnd, DWORD flags)
{
    char *en = u8(enumerator);
    size_t k = strlen(en);
    Handle *h = new_handle(en);
    load("devices", &h->devs);
    int n = 0;
    for (int i = 0; i < h->devs.n; i++) {
        const char *id = h->devs.r[i].f[0];
        if (!k || (!strncasecmp(id, en, k) && id[k] == '\\')) h->devs.r[n++] = h->devs.r[i];
    }
    h->devs.n = n;
    free(en);
    return h;
}

BOOL SetupDiEnumDeviceInfo(HANDLE set, DWORD index, SP_DEVINFO_DATA *d)
{
    if (index >= (DWORD)((Handle *)set)->devs.n) FAIL(ERROR_NO_MORE_ITEMS, FALSE);
    *d = (SP_DEVINFO_DATA){ sizeof *d, { 0 }, index + 1, 0 };
    return TRUE;
}

/* SPDRP_HARDWAREID (1) as REG_MULTI_SZ (7): the ID, then "" */
BOOL SetupDiGetDeviceRegistryPropertyW(HANDLE set, SP_DEVINFO_DATA *d, DWORD property, DWORD *type,
                                       BYTE *buf, DWORD size, DWORD *required)
{
    Handle *h = set;
    if (d->DevInst < 1 || d->DevInst > (DWORD)h->devs.n) FAIL(ERROR_INVALID_PARAMETER, FALSE);
    if (property != 1) FAIL(ERROR_INVALID_DATA, FALSE);
    const char *id = h->devs.r[d->DevInst - 1].f[0];
    DWORD need = 2 * (u16(id, NULL) + 1);
    *type = 7;
    *required = need;
    if (!buf || size < need) FAIL(ERROR_INSUFFICIENT_BUFFER, FALSE);
    u16(id, (WCHAR *)buf);
    ((WCHAR *)buf)[need / 2 - 1] = 0;
    return TRUE;
}

BOOL SetupDiDestroyDeviceInfoList(HANDLE set) { return ClosePrinter(set); }
