/*
 * winapi_standin.c - plain stand-in of the Win32 spooler (winspool.drv), driver store (newdev.dll)
 * and device setup (setupapi.dll) calls of the installer, for machines without Windows. State:
 * UTF-8 text files, a tab-separated record a line, in $WINAPI_STANDIN_DIR (default ./standin):
 *   drivers   name, inf path, date MM/DD/YYYY, version a.b.c.d, hardware id
 *   printers  name, driver, port
 *   ports     name, host address, port number
 *   devices   hardware IDs of plugged-in devices (e.g. USB\VID_2E6A&PID_4200)
 *   store/    INFs staged by DiInstallDriverW
 * Strings are UTF-16; errors go to errno (for Mono's Marshal.GetLastWin32Error()).
 */
#include <errno.h>
#include <iconv.h>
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
enum {
    ERROR_FILE_NOT_FOUND = 2, ERROR_ACCESS_DENIED = 5, ERROR_INVALID_DATA = 13, ERROR_INVALID_PARAMETER = 87,
    ERROR_INSUFFICIENT_BUFFER = 122, ERROR_ALREADY_EXISTS = 183, ERROR_NO_MORE_ITEMS = 259,
    ERROR_UNKNOWN_PORT = 1796, ERROR_UNKNOWN_PRINTER_DRIVER = 1797, ERROR_INVALID_PRINTER_NAME = 1801,
    ERROR_PRINTER_ALREADY_EXISTS = 1802, ERROR_PRINTER_DRIVER_IN_USE = 3001
};
/* TRUE, or FALSE with the Win32 error e in errno, set last */
static BOOL done(DWORD e) { if (e) errno = e; return !e; }

/* the fields used here; the rest keeps Module1's layout */
typedef struct {
    DWORD cVersion;
    WCHAR *pName, *unused[9];
    DWORD ftDriverDate[2];  /* FILETIME: low, high */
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
    WCHAR sztHostAddress[49];
    BYTE unused[708];  /* SNMP community ... Reserved */
    DWORD dwPortNumber, dwSNMPEnabled, dwSNMPDevIndex;
} PORT_DATA_1;
typedef struct { DWORD Data1; uint16_t Data2, Data3; BYTE Data4[8]; } GUID;
typedef struct { DWORD cbSize; GUID ClassGuid; DWORD DevInst; uintptr_t Reserved; } SP_DEVINFO_DATA;
typedef struct PRINTER_DEFAULTSW PRINTER_DEFAULTSW;
_Static_assert(sizeof(DRIVER_INFO_6W) == 136 && sizeof(PRINTER_INFO_2W) == 136 && sizeof(PORT_DATA_1) == 964 &&
               sizeof(SP_DEVINFO_DATA) == 32, "Module1");

static void *xalloc(size_t n)
{
    void *p = calloc(1, n + 1);
    if (!p) abort();
    return p;
}

/* n bytes of s from one encoding to another, malloc'd with 4 NUL bytes after; *n: its bytes */
static char *conv(const char *to, const char *from, const void *s, size_t *n)
{
    iconv_t cd = iconv_open(to, from);
    size_t room = 2 * *n;
    char *out = xalloc(room + 4), *o = out, *in = (char *)s;
    iconv(cd, &in, n, &o, &room);
    iconv_close(cd);
    *n = o - out;
    return out;
}

/* UTF-16 (up to the NUL or max units) -> malloc'd UTF-8; NULL gives "" */
static char *u8n(const WCHAR *w, size_t max)
{
    size_t n = 0;
    while (w && n < max && w[n]) n++;
    n *= 2;
    return conv("UTF-8", "UTF-16LE", w, &n);
}
#define u8(w) u8n((w), SIZE_MAX)

/* UTF-8 -> malloc'd UTF-16, two NULs after it; *bytes: its size with one NUL */
static WCHAR *u16(const char *s, size_t *bytes)
{
    *bytes = strlen(s);
    WCHAR *w = (WCHAR *)conv("UTF-16LE", "UTF-8", s, bytes);
    *bytes += 2;
    return w;
}

static char *trim(char *s, const char *chars)
{
    s += strspn(s, chars);
    size_t n = strlen(s);
    while (n && strchr(chars, s[n - 1])) s[--n] = 0;
    return s;
}

/* a name that fits in a record field */
static int valid(const char *s) { return s && *s && !strpbrk(s, "\t\r\n"); }

typedef struct { char *f[5]; } Rec;  /* f[0] == NULL: deleted, not saved */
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
    FILE *f;
    path(p, "store/");
    for (char *c = p + 1; *c; c++)
        if (*c == '/') *c = 0, mkdir(p, 0777), *c = '/';
    for (int i = 0; i < 4; i++)
        if ((f = fopen(path(p, files[i]), "a"))) fclose(f);
}

/* a regular file's content, NUL-terminated, *len (unless NULL) its size; NULL if none */
static char *slurp(const char *file, size_t *len)
{
    struct stat st;
    FILE *f;
    if (stat(file, &st) || !S_ISREG(st.st_mode) || !(f = fopen(file, "rb"))) return NULL;
    char *s = xalloc(st.st_size + 1);
    size_t n = fread(s, 1, st.st_size, f);
    fclose(f);
    if (len) *len = n;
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

static void drop(Table *t) { free(t->r); free(t->text); }

/* first record whose field col is key (case-insensitive, as Windows names), or -1 */
static int find(const Table *t, int col, const char *key)
{
    for (int i = 0; i < t->n; i++)
        if (t->r[i].f[0] && !strcasecmp(t->r[i].f[col], key)) return i;
    return -1;
}

static int known(const char *file, int col, const char *key)
{
    Table t;
    load(file, &t);
    int i = find(&t, col, key);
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

/* puts r in place of the record of its name, else at the end; 0 or a Win32 error */
static DWORD set_record(const char *file, int nf, Rec r)
{
    Table t;
    load(file, &t);
    int i = find(&t, 0, r.f[0]);
    t.r[i < 0 ? t.n++ : i] = r;
    DWORD e = save(file, &t, nf);
    drop(&t);
    return e;
}

/* a printer, the XCV monitor or a device list */
typedef struct { char *name; Table devs; } Handle;

static Handle *new_handle(const char *name)
{
    Handle *h = xalloc(sizeof *h);
    h->name = strdup(name);
    return h;
}

typedef struct { char *cls, *date, *ver, *hwid; } Inf;

/* the next comma-separated field of *s, trimmed; NULL after the last */
static char *field(char **s) { return *s ? trim(strsep(s, ","), " \t") : NULL; }

/* Key=Value lines, ';' comments, read in place as the C# side does: the first Class and
 * DriverVer=date,version; "<model>" = InstallSection, HardwareID */
static void parse_inf(char *s, const char *model, Inf *o)
{
    for (char *line; (line = strsep(&s, "\n"));) {
        line[strcspn(line, ";\r")] = 0;
        char *val = strchr(line, '='), *key;
        if (!val) continue;
        *val++ = 0;
        key = trim(line, " \t"), val = trim(val, " \t");
        if (!strcasecmp(key, "Class") && !o->cls) o->cls = val;
        else if (!strcasecmp(key, "DriverVer") && !o->date) o->date = field(&val), o->ver = field(&val);
        else if (*key == '"' && !o->hwid && !strcasecmp(trim(key, "\""), model) && field(&val)) o->hwid = field(&val);
    }
}

/* the staged copy of an INF: store/<its file name> */
static char *store_path(char out[4096], const char *inf)
{
    const char *base = strrchr(inf, '/');
    size_t n = strlen(path(out, "store/"));
    snprintf(out + n, 4096 - n, "%s", base ? base + 1 : inf);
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
    size_t n;
    WCHAR *w = u16(s, &n), *at = (WCHAR *)o->sp;
    if (at) memcpy(at, w, n), o->sp += n;
    o->need += n;
    free(w);
    return at;
}

/* a struct of sz bytes a record; too small a buffer gets the size needed, ERROR_INSUFFICIENT_BUFFER */
static BOOL enum_state(const char *file, size_t sz, void (*fill)(const Rec *, void *, Out *),
                       BYTE *buf, DWORD cb, DWORD *needed, DWORD *returned)
{
    BYTE scratch[sizeof(DRIVER_INFO_6W)] = { 0 };
    Table t;
    load(file, &t);
    Out o = { NULL, t.n * sz };
    for (int i = 0; i < t.n; i++) fill(&t.r[i], scratch, &o);
    *needed = o.need;
    *returned = 0;
    if (o.need > cb) { drop(&t); return done(ERROR_INSUFFICIENT_BUFFER); }
    o.sp = buf + t.n * sz;
    for (int i = 0; i < t.n; i++) memset(buf + i * sz, 0, sz), fill(&t.r[i], buf + i * sz, &o);
    *returned = t.n;
    drop(&t);
    return TRUE;
}

static void fill_driver(const Rec *r, void *item, Out *o)
{
    DRIVER_INFO_6W *d = item;
    uint64_t ft = file_time(r->f[2]);
    char *v = r->f[3];
    d->pName = put(o, r->f[0]);
    d->pszHardwareID = put(o, r->f[4]);
    d->ftDriverDate[0] = (DWORD)ft, d->ftDriverDate[1] = ft >> 32;
    for (int k = 0; k < 4; k++, v += *v == '.')  /* a.b.c.d: 16 bits each */
        d->dwlDriverVersion = d->dwlDriverVersion << 16 | (strtoul(v, &v, 10) & 0xFFFF);
}

static void fill_printer(const Rec *r, void *item, Out *o)
{
    PRINTER_INFO_2W *p = item;
    p->pPrinterName = put(o, r->f[0]);
    p->pDriverName = put(o, r->f[1]);
    p->pPortName = put(o, r->f[2]);
}

static void fill_port(const Rec *r, void *item, Out *o) { ((PORT_INFO_1W *)item)->pName = put(o, r->f[0]); }

#define ENUM(file, type, fill) enum_state(file, sizeof(type), fill, buf, cb, needed, returned)
BOOL EnumPrinterDriversW(WCHAR *server, WCHAR *env, DWORD level, BYTE *buf, DWORD cb, DWORD *needed, DWORD *returned)
{ return ENUM("drivers", DRIVER_INFO_6W, fill_driver); }
BOOL EnumPrintersW(DWORD flags, WCHAR *name, DWORD level, BYTE *buf, DWORD cb, DWORD *needed, DWORD *returned)
{ return ENUM("printers", PRINTER_INFO_2W, fill_printer); }
BOOL EnumPortsW(WCHAR *server, DWORD level, BYTE *buf, DWORD cb, DWORD *needed, DWORD *returned)
{ return ENUM("ports", PORT_INFO_1W, fill_port); }

/* the Standard TCP/IP port monitor (XCV) or an existing printer */
BOOL OpenPrinterW(WCHAR *printer, HANDLE *ph, PRINTER_DEFAULTSW *defaults)
{
    char *name = u8(printer);
    int ok = !strcasecmp(name, ",XcvMonitor Standard TCP/IP Port") || known("printers", 0, name);
    *ph = ok ? new_handle(name) : NULL;
    free(name);
    return done(ok ? 0 : ERROR_INVALID_PRINTER_NAME);
}

BOOL ClosePrinter(HANDLE hp)
{
    Handle *h = hp;
    free(h->name), drop(&h->devs), free(h);
    return TRUE;
}

/* a valid name no other printer has, an installed driver and an existing port */
HANDLE AddPrinterW(WCHAR *server, DWORD level, PRINTER_INFO_2W *pi)
{
    char *name = u8(pi->pPrinterName), *drv = u8(pi->pDriverName), *port = u8(pi->pPortName);
    DWORD e = !valid(name) ? ERROR_INVALID_PRINTER_NAME
            : known("printers", 0, name) ? ERROR_PRINTER_ALREADY_EXISTS
            : !known("drivers", 0, drv) ? ERROR_UNKNOWN_PRINTER_DRIVER
            : !known("ports", 0, port) ? ERROR_UNKNOWN_PORT : set_record("printers", 3, (Rec){ { name, drv, port } });
    Handle *h = e ? NULL : new_handle(name);
    free(name), free(drv), free(port);
    done(e);
    return h;
}

/* level 2: renames the handle's printer to a valid name no other printer has */
BOOL SetPrinterW(HANDLE hp, DWORD level, PRINTER_INFO_2W *pi, DWORD command)
{
    Handle *h = hp;
    char *name = u8(pi->pPrinterName);
    Table t;
    load("printers", &t);
    int i = find(&t, 0, h->name), j = find(&t, 0, name);
    DWORD e = i < 0 || !valid(name) ? ERROR_INVALID_PRINTER_NAME
            : j >= 0 && j != i ? ERROR_PRINTER_ALREADY_EXISTS : (t.r[i].f[0] = name, save("printers", &t, 3));
    drop(&t);
    if (e) free(name);
    else free(h->name), h->name = name;
    return done(e);
}

BOOL DeletePrinter(HANDLE hp)
{
    return done(remove_record("printers", 3, ((Handle *)hp)->name, ERROR_INVALID_PRINTER_NAME));
}

/* there is no property sheet to show */
BOOL PrinterProperties(HANDLE hwnd, HANDLE hp) { return TRUE; }

BOOL DeletePrinterDriverExW(WCHAR *server, WCHAR *env, WCHAR *driver, DWORD flags, DWORD version)
{
    char *name = u8(driver);
    DWORD e = known("printers", 1, name) ? ERROR_PRINTER_DRIVER_IN_USE
            : remove_record("drivers", 5, name, ERROR_UNKNOWN_PRINTER_DRIVER);
    free(name);
    return done(e);
}

/* the Standard TCP/IP port monitor's "AddPort"; as on Windows the result is in *status */
BOOL XcvDataW(HANDLE hx, WCHAR *data_name, PORT_DATA_1 *in, DWORD cb_in, BYTE *out, DWORD cb_out,
              DWORD *needed, DWORD *status)
{
    char *name = u8n(in->sztPortName, 64), *host = u8n(in->sztHostAddress, 49), num[16];
    snprintf(num, sizeof num, "%u", in->dwPortNumber);
    *needed = 0;
    *status = !valid(name) || strpbrk(host, "\t\r\n") ? ERROR_INVALID_PARAMETER
            : known("ports", 0, name) ? ERROR_ALREADY_EXISTS : set_record("ports", 3, (Rec){ { name, host, num } });
    free(name), free(host);
    return TRUE;
}

/* Installs a driver from an INF staged by DiInstallDriverW (else as if missing); an HRESULT */
HRESULT InstallPrinterDriverFromPackageW(WCHAR *server, WCHAR *inf_path, WCHAR *driver, WCHAR *env, DWORD flags)
{
    char *inf = u8(inf_path), *drv = u8(driver), *text, staged[4096];
    Inf info = { 0 };
    DWORD e;
    if (!(text = slurp(inf, NULL)) || access(store_path(staged, inf), R_OK)) e = ERROR_FILE_NOT_FOUND;
    else {
        parse_inf(text, drv, &info);
        e = !info.cls || strcasecmp(info.cls, "Printer") || !valid(info.hwid) || !valid(drv)
          ? ERROR_UNKNOWN_PRINTER_DRIVER : !file_time(info.date) || !info.ver ? ERROR_INVALID_DATA : 0;
    }
    if (!e) e = set_record("drivers", 5, (Rec){ { drv, inf, info.date, info.ver, info.hwid } });
    free(text), free(inf), free(drv);
    errno = e;
    return e ? (HRESULT)(0x80070000u | e) : 0;  /* HRESULT_FROM_WIN32 */
}

/* ---- newdev.dll ---- */

/* stages the INF in the driver store (store/) */
BOOL DiInstallDriverW(HANDLE hwnd, WCHAR *inf_path, DWORD flags, BOOL *need_reboot)
{
    char *inf = u8(inf_path), *text, dst[4096];
    size_t len;
    DWORD e = ERROR_FILE_NOT_FOUND;
    init();
    if ((text = slurp(inf, &len))) {
        FILE *f = fopen(store_path(dst, inf), "wb");
        e = !f || (fwrite(text, 1, len, f) != len) | fclose(f) ? ERROR_ACCESS_DENIED : 0;
    }
    free(text), free(inf);
    *need_reboot = FALSE;
    return done(e);
}

/* ---- setupapi.dll ---- */

/* the plugged-in devices (devices file); with an enumerator ("USB") only its IDs (USB\...) */
HANDLE SetupDiGetClassDevsW(const GUID *class_guid, WCHAR *enumerator, HANDLE hwnd, DWORD flags)
{
    Handle *h = xalloc(sizeof *h);
    Table *t = &h->devs;
    char *en = h->name = u8(enumerator);
    size_t k = strlen(en), n = 0;
    load("devices", t);
    for (int i = 0; i < t->n; i++)
        if (!k || (!strncasecmp(t->r[i].f[0], en, k) && t->r[i].f[0][k] == '\\')) t->r[n++] = t->r[i];
    t->n = n;
    return h;
}

BOOL SetupDiEnumDeviceInfo(HANDLE set, DWORD index, SP_DEVINFO_DATA *d)
{
    if (index >= (DWORD)((Handle *)set)->devs.n) return done(ERROR_NO_MORE_ITEMS);
    *d = (SP_DEVINFO_DATA){ sizeof *d, { 0 }, index + 1, 0 };
    return TRUE;
}

/* SPDRP_HARDWAREID (1) as REG_MULTI_SZ (7): the ID, then "" */
BOOL SetupDiGetDeviceRegistryPropertyW(HANDLE set, SP_DEVINFO_DATA *d, DWORD property, DWORD *type,
                                       BYTE *buf, DWORD size, DWORD *required)
{
    Handle *h = set;
    if (property != 1 || d->DevInst - 1 >= (DWORD)h->devs.n) return done(ERROR_INVALID_PARAMETER);
    size_t need;
    WCHAR *w = u16(h->devs.r[d->DevInst - 1].f[0], &need);
    *type = 7;
    *required = need += 2;
    if (size >= need) memcpy(buf, w, need);
    free(w);
    return done(size < need ? ERROR_INSUFFICIENT_BUFFER : 0);
}

BOOL SetupDiDestroyDeviceInfoList(HANDLE set) { return ClosePrinter(set); }
