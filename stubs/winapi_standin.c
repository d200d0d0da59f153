/*
 * winapi_standin.c - a plain stand-in of the Win32 spooler (winspool.drv), driver-store (newdev.dll)
 * and device-setup (setupapi.dll) functions this installer calls, for machines without Windows.
 * It keeps its state as text files (UTF-8, tab-separated, one record a line) in the folder
 * $WINAPI_STANDIN_DIR (default ./standin), made on first use:
 *   drivers   name, inf path, date MM/DD/YYYY, version a.b.c.d, hardware id
 *   printers  name, driver, port
 *   ports     name, host address, port number
 *   devices   one hardware ID a line: a plugged-in device (e.g. USB\VID_2E6A&PID_4200)
 *   store/    INF copies staged by DiInstallDriverW
 * Strings cross the API as UTF-16, as on Windows. A failing call sets errno to the Win32 error
 * code; Mono hands errno to Marshal.GetLastWin32Error() for SetLastError = true imports.
 * Built into stubs/lib/libwinspool.drv.so; libsetupapi.so and libnewdev.so link to it.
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
#define HRESULT_FROM_WIN32(e) ((HRESULT)(0x80070000u | (e)))
#define SPDRP_HARDWAREID 1
#define REG_MULTI_SZ 7
enum {
    ERROR_FILE_NOT_FOUND = 2, ERROR_PATH_NOT_FOUND = 3, ERROR_ACCESS_DENIED = 5, ERROR_INVALID_HANDLE = 6,
    ERROR_INVALID_DATA = 13, ERROR_NOT_SUPPORTED = 50, ERROR_INVALID_PARAMETER = 87,
    ERROR_INSUFFICIENT_BUFFER = 122, ERROR_INVALID_LEVEL = 124, ERROR_ALREADY_EXISTS = 183,
    ERROR_NO_MORE_ITEMS = 259, ERROR_INVALID_USER_BUFFER = 1784, ERROR_UNKNOWN_PORT = 1796,
    ERROR_UNKNOWN_PRINTER_DRIVER = 1797, ERROR_INVALID_PRINTER_NAME = 1801,
    ERROR_PRINTER_ALREADY_EXISTS = 1802, ERROR_PRINTER_DRIVER_IN_USE = 3001
};
/* sets the Win32 error last, so that nothing clobbers it, and returns */
#define FAIL(err, ret) do { errno = (err); return (ret); } while (0)

typedef struct { DWORD dwLowDateTime, dwHighDateTime; } FILETIME;
typedef struct { DWORD Data1; uint16_t Data2, Data3; BYTE Data4[8]; } GUID;
typedef struct {
    DWORD cVersion;
    WCHAR *pName, *pEnvironment, *pDriverPath, *pDataFile, *pConfigFile, *pHelpFile, *pDependentFiles,
          *pMonitorName, *pDefaultDataType, *pszzPreviousNames;
    FILETIME ftDriverDate;
    uint64_t dwlDriverVersion;
    WCHAR *pszMfgName, *pszOEMUrl, *pszHardwareID, *pszProvider;
} DRIVER_INFO_6W;
typedef struct {
    WCHAR *pServerName, *pPrinterName, *pShareName, *pPortName, *pDriverName, *pComment, *pLocation;
    void *pDevMode;
    WCHAR *pSepFile, *pPrintProcessor, *pDatatype, *pParameters;
    void *pSecurityDescriptor;
    DWORD Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
} PRINTER_INFO_2W;
typedef struct { WCHAR *pName; } PORT_INFO_1W;
typedef struct { WCHAR *pDatatype; void *pDevMode; DWORD DesiredAccess; } PRINTER_DEFAULTSW;
typedef struct {
    WCHAR sztPortName[64];
    DWORD dwVersion, dwProtocol, cbSize, dwReserved;
    WCHAR sztHostAddress[49], sztSNMPCommunity[33];
    DWORD dwDoubleSpool;
    WCHAR sztQueue[33], sztIPAddress[16];
    BYTE Reserved[540];
    DWORD dwPortNumber, dwSNMPEnabled, dwSNMPDevIndex;
} PORT_DATA_1;
typedef struct { DWORD cbSize; GUID ClassGuid; DWORD DevInst; uintptr_t Reserved; } SP_DEVINFO_DATA;
_Static_assert(sizeof(DRIVER_INFO_6W) == 136 && sizeof(PRINTER_INFO_2W) == 136 &&
               sizeof(PORT_DATA_1) == 964 && sizeof(SP_DEVINFO_DATA) == 32, "Module1's layouts");

/* ---- strings ---- */

static void *xalloc(size_t n)
{
    void *p = calloc(1, n ? n : 1);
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
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- && (*p & 0xC0) == 0x80) c = c << 6 | (*p++ & 63);
        if (c >= 0x10000 && out) out[n++] = 0xD800 + ((c - 0x10000) >> 10), c = 0xDC00 + (c & 0x3FF);
        else if (c >= 0x10000) n++;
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

/* makes the state folder, store/ and the state files where missing; 0 or a Win32 error */
static DWORD init(void)
{
    static const char *files[] = { "drivers", "printers", "ports", "devices" };
    char p[4096];
    path(p, "store/");
    for (char *c = p + 1; *c; c++)
        if (*c == '/') *c = 0, mkdir(p, 0777), *c = '/';
    for (int i = 0; i < 4; i++) {
        FILE *f = fopen(path(p, files[i]), "a");
        if (!f) return ERROR_PATH_NOT_FOUND;
        fclose(f);
    }
    return 0;
}

/* a regular file's whole content, NUL-terminated; NULL if there is none */
static char *slurp(const char *file, size_t *len)
{
    struct stat st;
    FILE *f;
    if (stat(file, &st) || !S_ISREG(st.st_mode) || !(f = fopen(file, "rb"))) return NULL;
    char *s = xalloc(st.st_size + 1);
    size_t got = fread(s, 1, st.st_size, f);
    fclose(f);
    if (len) *len = got;
    return s;
}

static void load(const char *name, Table *t)
{
    char p[4096];
    init();
    if (!(t->text = slurp(path(p, name), NULL))) t->text = xalloc(1);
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

static void drop(Table *t) { free(t->r); free(t->text); t->r = NULL; t->text = NULL; t->n = 0; }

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

/* ---- handles: malloc'd, tagged with their kind ---- */

enum { H_PRINTER = 0x54525250, H_XCV = 0x20564358, H_DEVS = 0x53564544 };
typedef struct { DWORD kind; char *name; Table devs; } Handle;

static HANDLE new_handle(DWORD kind, const char *name)
{
    Handle *h = xalloc(sizeof *h);
    h->kind = kind;
    h->name = strdup(name);
    return h;
}

static Handle *handle(HANDLE p, DWORD kind)
{
    Handle *h = p;
    return h && p != INVALID_HANDLE_VALUE && h->kind == kind ? h : NULL;
}

static void free_handle(Handle *h) { h->kind = 0; free(h->name); drop(&h->devs); free(h); }

/* ---- INF reading (the C# side reads the same lines) ---- */

typedef struct { char *buf, *cls, *date, *ver, *hwid; int signature; } Inf;

/* Key=Value lines, ';' comments. [Version] gives Signature, Class and DriverVer=date,version;
 * the model line "<model>" = InstallSection, HardwareID gives the hardware ID. */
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
            if (!strcasecmp(key, "Signature")) o->signature = 1;
            else if (!strcasecmp(key, "Class")) o->cls = val;
            else if (!strcasecmp(key, "DriverVer")) o->date = trim(strsep(&val, ","), " \t"), o->ver = val;
        } else if (close && model && !o->hwid) {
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
    if (needed) *needed = o.need;
    if (returned) *returned = 0;
    if (o.need > cb || (!buf && o.need)) { drop(&t); FAIL(ERROR_INSUFFICIENT_BUFFER, FALSE); }
    o.sp = buf + t.n * sz;
    for (int i = 0; i < t.n; i++) memset(buf + i * sz, 0, sz), fill(&t.r[i], buf + i * sz, &o);
    if (returned) *returned = t.n;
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
    d->pEnvironment = put(o, "Windows x64");
    d->pszHardwareID = put(o, r->f[4]);
    d->pszMfgName = put(o, "Zendanex");
    d->ftDriverDate = (FILETIME){ (DWORD)ft, (DWORD)(ft >> 32) };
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

BOOL EnumPrinterDriversW(WCHAR *server, WCHAR *env, DWORD level, BYTE *buf, DWORD cb, DWORD *needed, DWORD *returned)
{
    if (level != 6) FAIL(ERROR_INVALID_LEVEL, FALSE);
    return enum_state("drivers", sizeof(DRIVER_INFO_6W), fill_driver, buf, cb, needed, returned);
}

BOOL EnumPrintersW(DWORD flags, WCHAR *name, DWORD level, BYTE *buf, DWORD cb, DWORD *needed, DWORD *returned)
{
    if (level != 2) FAIL(ERROR_INVALID_LEVEL, FALSE);
    return enum_state("printers", sizeof(PRINTER_INFO_2W), fill_printer, buf, cb, needed, returned);
}

BOOL EnumPortsW(WCHAR *server, DWORD level, BYTE *buf, DWORD cb, DWORD *needed, DWORD *returned)
{
    if (level != 1) FAIL(ERROR_INVALID_LEVEL, FALSE);
    return enum_state("ports", sizeof(PORT_INFO_1W), fill_port, buf, cb, needed, returned);
}

BOOL OpenPrinterW(WCHAR *printer, HANDLE *ph, PRINTER_DEFAULTSW *defaults)
{
    if (!ph) FAIL(ERROR_INVALID_PARAMETER, FALSE);
    char *name = u8(printer);
    DWORD kind = !strcasecmp(name, ",XcvMonitor Standard TCP/IP Port") ? H_XCV
               : valid(name) && known("printers", name) ? H_PRINTER : 0;
    *ph = kind ? new_handle(kind, name) : NULL;
    free(name);
    if (!kind) FAIL(ERROR_INVALID_PRINTER_NAME, FALSE);
    return TRUE;
}

BOOL ClosePrinter(HANDLE hp)
{
    Handle *h = handle(hp, H_PRINTER);
    if (!h && !(h = handle(hp, H_XCV))) FAIL(ERROR_INVALID_HANDLE, FALSE);
    free_handle(h);
    return TRUE;
}

/* driver and port must be installed; an empty one is checked only when required */
static DWORD check_driver_port(const char *driver, const char *port, int required)
{
    if ((*driver || required) && !known("drivers", driver)) return ERROR_UNKNOWN_PRINTER_DRIVER;
    if ((*port || required) && !known("ports", port)) return ERROR_UNKNOWN_PORT;
    return 0;
}

/* AddPrinterW (h NULL) and SetPrinterW: a valid name no other printer has, an installed driver
 * and an existing port (SetPrinterW takes a driver or port only when given) */
static HANDLE put_printer(Handle *h, DWORD level, PRINTER_INFO_2W *pi)
{
    if (level != 2) FAIL(ERROR_INVALID_LEVEL, NULL);
    if (!pi) FAIL(ERROR_INVALID_PARAMETER, NULL);
    char *name = u8(pi->pPrinterName), *drv = u8(pi->pDriverName), *port = u8(pi->pPortName);
    Table t;
    load("printers", &t);
    int i = h ? find(&t, 0, h->name) : t.n, j = find(&t, 0, name);
    DWORD e = i < 0 || !valid(name) ? ERROR_INVALID_PRINTER_NAME
            : j >= 0 && j != i ? ERROR_PRINTER_ALREADY_EXISTS : check_driver_port(drv, port, !h);
    if (!e) {
        if (!h) t.r[t.n++] = (Rec){ { name, drv, port } };        /* i is this new record */
        t.r[i].f[0] = name;
        if (*drv) t.r[i].f[1] = drv;
        if (*port) t.r[i].f[2] = port;
        e = save("printers", &t, 3);
    }
    if (!e && h) free(h->name), h->name = strdup(name);
    else if (!e) h = new_handle(H_PRINTER, name);
    drop(&t), free(name), free(drv), free(port);
    if (e) FAIL(e, NULL);
    return h;
}

HANDLE AddPrinterW(WCHAR *server, DWORD level, PRINTER_INFO_2W *pi) { return put_printer(NULL, level, pi); }

/* renames the handle's printer (same name: nothing to do) */
BOOL SetPrinterW(HANDLE hp, DWORD level, PRINTER_INFO_2W *pi, DWORD command)
{
    Handle *h = handle(hp, H_PRINTER);
    if (!h) FAIL(ERROR_INVALID_HANDLE, FALSE);
    return put_printer(h, level, pi) != NULL;
}

/* removes the record named name from a state file; 0 or the error missing */
static DWORD remove_record(const char *file, int nf, const char *name, DWORD missing)
{
    Table t;
    load(file, &t);
    int i = find(&t, 0, name);
    DWORD e = missing;
    if (i >= 0) t.r[i].f[0] = NULL, e = save(file, &t, nf);
    drop(&t);
    return e;
}

BOOL DeletePrinter(HANDLE hp)
{
    Handle *h = handle(hp, H_PRINTER);
    DWORD e = h ? remove_record("printers", 3, h->name, ERROR_INVALID_PRINTER_NAME) : ERROR_INVALID_HANDLE;
    if (e) FAIL(e, FALSE);
    return TRUE;
}

/* there is no property sheet to show */
BOOL PrinterProperties(HANDLE hwnd, HANDLE hp)
{
    if (!handle(hp, H_PRINTER)) FAIL(ERROR_INVALID_HANDLE, FALSE);
    return TRUE;
}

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

/* the Standard TCP/IP port monitor, "AddPort" only; as on Windows the result is in *status */
BOOL XcvDataW(HANDLE hx, WCHAR *data_name, PORT_DATA_1 *in, DWORD cb_in, BYTE *out, DWORD cb_out,
              DWORD *needed, DWORD *status)
{
    if (!handle(hx, H_XCV)) FAIL(ERROR_INVALID_HANDLE, FALSE);
    if (!status) FAIL(ERROR_INVALID_PARAMETER, FALSE);
    if (needed) *needed = 0;
    char *what = u8(data_name);
    *status = strcmp(what, "AddPort") ? ERROR_NOT_SUPPORTED : !in || cb_in < sizeof *in ? ERROR_INVALID_PARAMETER : 0;
    free(what);
    if (*status) return TRUE;
    char *name = u8n(in->sztPortName, 64), *host = u8n(in->sztHostAddress, 49), num[16];
    snprintf(num, sizeof num, "%u", in->dwPortNumber);
    Table t;
    load("ports", &t);
    if (!valid(name) || strpbrk(host, "\t\r\n")) *status = ERROR_INVALID_PARAMETER;
    else if (find(&t, 0, name) >= 0) *status = ERROR_ALREADY_EXISTS;
    else t.r[t.n++] = (Rec){ { name, host, num } }, *status = save("ports", &t, 3);
    drop(&t), free(name), free(host);
    return TRUE;
}

/* Installs a printer driver from a package staged by DiInstallDriverW; returns an HRESULT.
 * An INF not staged (no copy of its file name in store/) is not in the driver store:
 * ERROR_FILE_NOT_FOUND, as for a missing INF. */
HRESULT InstallPrinterDriverFromPackageW(WCHAR *server, WCHAR *inf_path, WCHAR *driver, WCHAR *env, DWORD flags)
{
    char *inf = u8(inf_path), *drv = u8(driver), *text = NULL, staged[4096];
    Inf info = { 0 };
    DWORD e = 0;
    if (!*inf || !valid(drv)) e = ERROR_INVALID_PARAMETER;
    else if (!(text = slurp(inf, NULL)) || access(store_path(staged, inf), R_OK)) e = ERROR_FILE_NOT_FOUND;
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
    return e ? HRESULT_FROM_WIN32(e) : 0;
}

/* ---- newdev.dll ---- */

/* stages the INF in the driver store (store/) */
BOOL DiInstallDriverW(HANDLE hwnd, WCHAR *inf_path, DWORD flags, BOOL *need_reboot)
{
    char *inf = u8(inf_path), *text = NULL, dst[4096];
    size_t len = 0;
    Inf info = { 0 };
    DWORD e = init();
    if (!e && !(text = slurp(inf, &len))) e = *inf ? ERROR_FILE_NOT_FOUND : ERROR_INVALID_PARAMETER;
    if (!e) parse_inf(text, NULL, &info), e = info.signature ? 0 : ERROR_INVALID_DATA;
    if (!e) {
        FILE *f = fopen(store_path(dst, inf), "wb");
        if (!f || fwrite(text, 1, len, f) != len) e = ERROR_ACCESS_DENIED;
        if (f && fclose(f)) e = ERROR_ACCESS_DENIED;
    }
    free(info.buf), free(text), free(inf);
    if (e) FAIL(e, FALSE);
    if (need_reboot) *need_reboot = FALSE;
    return TRUE;
}

/* ---- setupapi.dll ---- */

/* the plugged-in devices (devices file); with an enumerator ("USB") only its IDs (USB\...) */
HANDLE SetupDiGetClassDevsW(const GUID *class_guid, WCHAR *enumerator, HANDLE hwnd, DWORD flags)
{
    DWORD e = init();
    if (e) FAIL(e, INVALID_HANDLE_VALUE);
    char *en = u8(enumerator);
    size_t k = strlen(en);
    Handle *h = new_handle(H_DEVS, en);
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
    Handle *h = handle(set, H_DEVS);
    if (!h) FAIL(ERROR_INVALID_HANDLE, FALSE);
    if (!d || d->cbSize != sizeof *d) FAIL(ERROR_INVALID_USER_BUFFER, FALSE);
    if (index >= (DWORD)h->devs.n) FAIL(ERROR_NO_MORE_ITEMS, FALSE);
    *d = (SP_DEVINFO_DATA){ sizeof *d, { 0 }, index + 1, 0 };
    return TRUE;
}

BOOL SetupDiGetDeviceRegistryPropertyW(HANDLE set, SP_DEVINFO_DATA *d, DWORD property, DWORD *type,
                                       BYTE *buf, DWORD size, DWORD *required)
{
    Handle *h = handle(set, H_DEVS);
    if (!h) FAIL(ERROR_INVALID_HANDLE, FALSE);
    if (!d || d->cbSize != sizeof *d) FAIL(ERROR_INVALID_USER_BUFFER, FALSE);
    if (d->DevInst < 1 || d->DevInst > (DWORD)h->devs.n) FAIL(ERROR_INVALID_PARAMETER, FALSE);
    if (property != SPDRP_HARDWAREID) FAIL(ERROR_INVALID_DATA, FALSE);
    const char *id = h->devs.r[d->DevInst - 1].f[0];
    DWORD need = 2 * (u16(id, NULL) + 1);               /* REG_MULTI_SZ: the ID, then "" */
    if (type) *type = REG_MULTI_SZ;
    if (required) *required = need;
    if (!buf || size < need) FAIL(ERROR_INSUFFICIENT_BUFFER, FALSE);
    WCHAR *w = xalloc(need);                             /* zeroed: the last NUL is there */
    u16(id, w);
    memcpy(buf, w, need);
    free(w);
    return TRUE;
}

BOOL SetupDiDestroyDeviceInfoList(HANDLE set)
{
    Handle *h = handle(set, H_DEVS);
    if (!h) FAIL(ERROR_INVALID_HANDLE, FALSE);
    free_handle(h);
    return TRUE;
}
