/* Stand-in for Windows (user32, hid and kernel32) and the input devices behind them, for running the
 * program on Linux. The devices, and the timed input they send, come from the devices script named by
 * STUB_DEVICES (see devices.txt). Built once as a shared object that user32.dll, hid.dll and
 * kernel32.dll link to, so all three share this one state. Windows x64 signatures and layouts. */
#define _POSIX_C_SOURCE 200809L
#include <errno.h>
#include <pthread.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef uint64_t HANDLE; /* also HWND, HRAWINPUT, HINSTANCE */
typedef int32_t BOOL;
typedef uint8_t BOOLEAN;
typedef uint16_t WCHAR;
typedef int32_t NTSTATUS;
typedef int64_t (*WNDPROC)(HANDLE, uint32_t, uint64_t, int64_t);

typedef struct { HANDLE hDevice; uint32_t dwType; } RAWINPUTDEVICELIST;
typedef struct { uint32_t dwType, dwSize; HANDLE hDevice; uint64_t wParam; } RAWINPUTHEADER;
typedef struct { uint16_t MakeCode, Flags, Reserved, VKey; uint32_t Message, ExtraInformation; } RAWKEYBOARD;
typedef struct { uint32_t dwSizeHid, dwCount; } RAWHID; /* the reports follow */
typedef struct {
    uint32_t cbSize, dwType;
    union {
        struct { uint32_t dwType, dwSubType, dwKeyboardMode, dwNumberOfFunctionKeys, dwNumberOfIndicators,
                 dwNumberOfKeysTotal; } keyboard;
        struct { uint32_t dwVendorId, dwProductId, dwVersionNumber; uint16_t usUsagePage, usUsage; } hid;
    };
} RID_DEVICE_INFO;
typedef struct { uint16_t usUsagePage, usUsage; uint32_t dwFlags; HANDLE hwndTarget; } RAWINPUTDEVICE;
typedef struct {
    uint32_t cbSize, style;
    WNDPROC lpfnWndProc;
    int32_t cbClsExtra, cbWndExtra;
    HANDLE hInstance, hIcon, hCursor, hbrBackground;
    const WCHAR *lpszMenuName, *lpszClassName;
    HANDLE hIconSm;
} WNDCLASSEXW;
typedef struct { HANDLE hwnd; uint32_t message; uint64_t wParam; int64_t lParam; uint32_t time; int32_t x, y;
                 uint32_t lPrivate; } MSG;
typedef struct {
    uint16_t Usage, UsagePage, InputReportByteLength, OutputReportByteLength, FeatureReportByteLength,
        Reserved[17], NumberLinkCollectionNodes, NumberInputButtonCaps, NumberInputValueCaps,
        NumberInputDataIndices, NumberOutputButtonCaps, NumberOutputValueCaps, NumberOutputDataIndices,
        NumberFeatureButtonCaps, NumberFeatureValueCaps, NumberFeatureDataIndices;
} HIDP_CAPS;
/* In both caps, UsageMin is NotRange.Usage when IsRange is 0. */
typedef struct {
    uint16_t UsagePage; uint8_t ReportID, IsAlias; uint16_t BitField, LinkCollection, LinkUsage, LinkUsagePage;
    uint8_t IsRange, IsStringRange, IsDesignatorRange, IsAbsolute;
    uint16_t ReportCount, Reserved2; uint32_t Reserved[9];
    uint16_t UsageMin, UsageMax, StringMin, StringMax, DesignatorMin, DesignatorMax, DataIndexMin, DataIndexMax;
} HIDP_BUTTON_CAPS;
typedef struct {
    uint16_t UsagePage; uint8_t ReportID, IsAlias; uint16_t BitField, LinkCollection, LinkUsage, LinkUsagePage;
    uint8_t IsRange, IsStringRange, IsDesignatorRange, IsAbsolute, HasNull, Reserved;
    uint16_t BitSize, ReportCount, Reserved2[5];
    uint32_t UnitsExp, Units; int32_t LogicalMin, LogicalMax, PhysicalMin, PhysicalMax;
    uint16_t UsageMin, UsageMax, StringMin, StringMax, DesignatorMin, DesignatorMax, DataIndexMin, DataIndexMax;
} HIDP_VALUE_CAPS;

_Static_assert(sizeof(RAWINPUTDEVICELIST) == 16 && sizeof(RAWINPUTHEADER) == 24 && sizeof(RAWKEYBOARD) == 16 &&
               sizeof(RAWHID) == 8 && sizeof(RID_DEVICE_INFO) == 32 && sizeof(RAWINPUTDEVICE) == 16 &&
               sizeof(WNDCLASSEXW) == 80 && sizeof(MSG) == 48 && sizeof(HIDP_CAPS) == 64 &&
               sizeof(HIDP_BUTTON_CAPS) == 72 && sizeof(HIDP_VALUE_CAPS) == 72, "Windows x64 sizes");
_Static_assert(offsetof(HIDP_BUTTON_CAPS, LinkCollection) == 6 && offsetof(HIDP_BUTTON_CAPS, IsRange) == 12 &&
               offsetof(HIDP_BUTTON_CAPS, UsageMin) == 56 && offsetof(HIDP_VALUE_CAPS, HasNull) == 16 &&
               offsetof(HIDP_VALUE_CAPS, BitSize) == 18 && offsetof(HIDP_VALUE_CAPS, LogicalMin) == 40 &&
               offsetof(HIDP_VALUE_CAPS, UsageMin) == 56 && offsetof(HIDP_CAPS, NumberInputButtonCaps) == 46 &&
               offsetof(MSG, time) == 32 && offsetof(WNDCLASSEXW, lpszClassName) == 64, "Windows x64 offsets");

#define RIM_TYPEKEYBOARD 1
#define RIM_TYPEHID 2
#define RIM_INPUTSINK 1
#define RID_INPUT 0x10000003
#define RIDI_PREPARSEDDATA 0x20000005
#define RIDI_DEVICENAME 0x20000007
#define RIDI_DEVICEINFO 0x2000000b
#define RIDEV_INPUTSINK 0x100
#define RIDEV_DEVNOTIFY 0x2000
#define GIDC_ARRIVAL 1
#define GIDC_REMOVAL 2
#define WM_DESTROY 0x0002
#define WM_CLOSE 0x0010
#define WM_QUIT 0x0012
#define WM_INPUT_DEVICE_CHANGE 0x00FE
#define WM_INPUT 0x00FF
#define WM_KEYDOWN 0x0100
#define WM_KEYUP 0x0101
#define INVALID_HANDLE_VALUE ((HANDLE)-1)
#define HidP_Input 0
#define HIDP_STATUS_SUCCESS ((NTSTATUS)0x00110000)
#define HIDP_STATUS_INVALID_PREPARSED_DATA ((NTSTATUS)0xC0110001)
#define HIDP_STATUS_INVALID_REPORT_LENGTH ((NTSTATUS)0xC0110003)
#define HIDP_STATUS_USAGE_NOT_FOUND ((NTSTATUS)0xC0110004)
#define HIDP_STATUS_BUFFER_TOO_SMALL ((NTSTATUS)0xC0110007)
#define HIDP_STATUS_INCOMPATIBLE_REPORT_ID ((NTSTATUS)0xC011000A)

#define MAXCLS 16
#define MAXWIN 16
#define MAXREG 32
#define PATHMAX 160
#define FILE_BASE 0x10000000u /* CreateFileW handle = FILE_BASE + device index */
#define HID_GUID "{4d1e55b2-f16f-11cf-88cb-001111000030}"
#define KBD_GUID "{884b96c3-56ef-11d1-bc8c-00a0c91405dd}"

/* A device from the script. Its state is its current input report: the report ID, the button bits
 * (button n is bit n-1), then one byte per hat (0-7, 8 centred). Keyboards have page 1, usage 6. */
struct dev {
    HANDLE h;
    int kb, present, buttons, povs, rid, replen;
    uint16_t page, usage, vid, pid;
    char *name;
    uint8_t *rep;
};
/* Where the hats start in a report: after the report ID and the button bytes. */
static int hat_offset(int buttons) { return 1 + (buttons + 7) / 8; }

enum { DOWN, UP, POV, KEY, PLUG, UNPLUG };
struct ev { uint64_t ms; int kind, dev, a, b, e0; HANDLE h; uint16_t make; }; /* dev -1: key with handle 0 */
/* A posted message; WM_INPUT carries its RAWINPUT. */
struct qmsg { struct qmsg *next; uint32_t rawsize; MSG m; uint8_t raw[]; };
/* Preparsed data: a self-contained blob, since the program copies it into its own memory. */
struct ppd { char magic[8]; uint16_t page, usage, buttons, povs, rid; };

static struct dev *devs;
static int ndev;
static struct ev *evs;
static int nev, next_ev;
static struct { uint16_t page, usage; uint32_t flags; HANDLE target; } regs[MAXREG];
static int nreg;
static struct { WCHAR name[257]; WNDPROC proc; int used; } classes[MAXCLS];
static struct { HANDLE hwnd; WNDPROC proc; } wins[MAXWIN]; /* hwnd 0: free slot */
static struct qmsg *queue, *cur;                             /* cur: the last WM_INPUT fetched */
static int started, quit;
static int32_t quitcode;
static uint64_t t0, next_hwnd = 0x20010, next_raw = 0x40000;
static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t cv;
static pthread_once_t once = PTHREAD_ONCE_INIT;

static uint64_t now_ms(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1000ull + t.tv_nsec / 1000000;
}

/* UTF-8 to UTF-16 with a terminating 0 in at most cap units; -1 if it doesn't fit. */
static int to_utf16(const char *s, WCHAR *out, int cap)
{
    int n = 0;
    while (*s) {
        uint32_t c = (uint8_t)*s++;
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (extra) c &= 0x3F >> extra;
        while (extra-- && (*s & 0xC0) == 0x80) c = c << 6 | (*s++ & 0x3F);
        if (n + 1 + (c >= 0x10000) >= cap) return -1;
        if (c >= 0x10000) {
            out[n++] = 0xD800 | (c - 0x10000) >> 10;
            c = 0xDC00 | (c & 0x3FF);
        }
        out[n++] = c;
    }
    if (cap < 1) return -1;
    out[n] = 0;
    return n;
}

static WCHAR upper(WCHAR c) { return c >= 'a' && c <= 'z' ? c - 32 : c; }

static int wcs_ieq(const WCHAR *a, const WCHAR *b)
{
    for (; *a && upper(*a) == upper(*b); a++, b++) ;
    return upper(*a) == upper(*b);
}

static struct dev *find(HANDLE h)
{
    for (int i = 0; i < ndev; i++)
        if (devs[i].h == h) return &devs[i];
    return NULL;
}

static int devpath(const struct dev *d, char *buf)
{
    return snprintf(buf, PATHMAX, "\\\\?\\HID#VID_%04X&PID_%04X%s#%llu&0&0000#%s", d->vid, d->pid,
                    d->kb ? "&MI_00" : "", (unsigned long long)d->h, d->kb ? KBD_GUID : HID_GUID);
}

/* ---- The devices script ---- */

static int num(const char *s, int base, unsigned long long *out)
{
    char *end;
    if (!(*s >= '0' && *s <= '9') && !(base == 16 && ((*s | 32) >= 'a' && (*s | 32) <= 'f'))) return 0;
    errno = 0;
    *out = strtoull(s, &end, base);
    return !*end && !errno;
}

static int parse_device(char **tok, int n, const char *name)
{
    static const char *const keys[] = {"page", "usage", "vid", "pid", "buttons", "povs", "reportid"};
    static const unsigned max[] = {0xFFFF, 0xFFFF, 0xFFFF, 0xFFFF, 1024, 255, 255};
    unsigned long long h, v[7] = {0};
    unsigned seen = 0, need;
    int kb = tok[0][0] == 'k', absent = 0;
    struct dev *d;
    if (n < 2 || !num(tok[1], 0, &h) || !h || find(h)) return 0;
    for (int i = 2; i < n; i++) {
        char *eq = strchr(tok[i], '=');
        int k = 0;
        if (!strcmp(tok[i], "absent")) {
            absent = 1;
            continue;
        }
        if (!eq) return 0;
        *eq = 0;
        while (k < 7 && strcmp(tok[i], keys[k])) k++;
        if (k == 7 || (kb && (k < 2 || k > 3)) || seen & 1u << k || !num(eq + 1, k < 4 ? 16 : 10, &v[k]) ||
            v[k] > max[k])
            return 0;
        seen |= 1u << k;
    }
    need = kb ? 0x0C : 0x1F; /* keyboard: vid, pid; hid: also page, usage, buttons */
    if ((seen & need) != need || !(d = realloc(devs, (ndev + 1) * sizeof *devs))) return 0;
    devs = d;
    d = &devs[ndev++];
    *d = (struct dev){.h = h, .kb = kb, .present = !absent, .page = kb ? 1 : v[0], .usage = kb ? 6 : v[1],
                      .vid = v[2], .pid = v[3], .buttons = v[4], .povs = v[5], .rid = v[6],
                      .name = name && *name ? strdup(name) : NULL};
    if (!kb) {
        d->replen = hat_offset(d->buttons) + d->povs;
        d->rep = calloc(d->replen, 1);
        d->rep[0] = d->rid;
        memset(d->rep + d->replen - d->povs, 8, d->povs);
    }
    return 1;
}

static int parse_event(char **tok, int n)
{
    static const char *const kinds[] = {"down", "up", "pov", "key", "plug", "unplug"};
    unsigned long long ms, h, a = 0, b = 0, make;
    struct ev e = {0}, *p;
    struct dev *d;
    if (n < 3 || !num(tok[0], 10, &ms) || !num(tok[2], 0, &h)) return 0;
    while (e.kind < 6 && strcmp(tok[1], kinds[e.kind])) e.kind++;
    d = find(h);
    switch (e.kind) {
    case DOWN:
    case UP:
        if (n != 4 || !d || d->kb || !num(tok[3], 10, &a) || a < 1 || a > d->buttons) return 0;
        break;
    case POV:
        if (n != 5 || !d || d->kb || !num(tok[3], 10, &a) || a >= d->povs) return 0;
        if (!strcmp(tok[4], "-")) b = 8;
        else if (!num(tok[4], 10, &b) || b > 7) return 0;
        break;
    case KEY:
        if (n < 5 || (h && (!d || !d->kb)) || !num(tok[3], 0, &a) || a > 0xFFFF) return 0;
        if (!strcmp(tok[4], "up")) b = 1;
        else if (strcmp(tok[4], "down")) return 0;
        for (int i = 5; i < n; i++) {
            if (!strcmp(tok[i], "e0")) e.e0 = 1;
            else if (!strncmp(tok[i], "make=", 5) && num(tok[i] + 5, 16, &make) && make <= 0xFFFF) e.make = make;
            else return 0;
        }
        break;
    case PLUG:
    case UNPLUG:
        if (n != 3 || !d) return 0;
        break;
    default:
        return 0;
    }
    if (!(p = realloc(evs, (nev + 1) * sizeof *evs))) return 0;
    evs = p;
    e.ms = ms, e.h = h, e.a = a, e.b = b, e.dev = d ? d - devs : -1;
    evs[nev++] = e;
    return 1;
}

/* One line: '#' starts a comment, name= takes the rest of the line. */
static int parse_line(char *s)
{
    char *tok[16], *name = NULL, *p = strchr(s, '#'), *save;
    int n = 0;
    if (p) *p = 0;
    for (p = strstr(s, "name="); p; p = strstr(p + 1, "name="))
        if (p == s || p[-1] == ' ' || p[-1] == '\t') {
            *p = 0;
            name = p + 5 + strspn(p + 5, " \t");
            for (p = name + strlen(name); p > name && (p[-1] == ' ' || p[-1] == '\t');) *--p = 0;
            break;
        }
    for (p = strtok_r(s, " \t", &save); p; p = strtok_r(NULL, " \t", &save)) {
        if (n == 16) return 0;
        tok[n++] = p;
    }
    if (!n) return !name;
    if (!strcmp(tok[0], "hid") || !strcmp(tok[0], "keyboard")) return parse_device(tok, n, name);
    return !name && parse_event(tok, n);
}

static void init(void)
{
    pthread_condattr_t a;
    const char *path = getenv("STUB_DEVICES");
    FILE *f = path ? fopen(path, "r") : NULL;
    char *line = NULL, *copy;
    size_t cap = 0;
    int ln = 0;
    pthread_condattr_init(&a);
    pthread_condattr_setclock(&a, CLOCK_MONOTONIC);
    pthread_cond_init(&cv, &a);
    if (!f) return;
    while (getline(&line, &cap, f) >= 0) {
        ln++;
        line[strcspn(line, "\r\n")] = 0;
        copy = strdup(line);
        if (!parse_line(line)) {
            fprintf(stderr, "win32 stand-in: %s line %d: can't read: %s\n", path, ln, copy);
            exit(1);
        }
        free(copy);
    }
    free(line);
    fclose(f);
}

/* ---- Messages and timed input (all under mu) ---- */

static int slot(HANDLE h)
{
    for (int i = 0; i < MAXWIN; i++)
        if (wins[i].hwnd == h) return i;
    return -1;
}

static int win(HANDLE h) { return h ? slot(h) : -1; }

static struct qmsg *post(HANDLE hwnd, uint32_t msg, uint64_t wp, int64_t lp, uint32_t rawsize)
{
    struct qmsg *q = calloc(1, sizeof *q + rawsize), **pp = &queue;
    if (!q) return NULL;
    q->m = (MSG){.hwnd = hwnd, .message = msg, .wParam = wp, .lParam = lp, .time = (uint32_t)now_ms()};
    q->rawsize = rawsize;
    while (*pp) pp = &(*pp)->next;
    *pp = q;
    pthread_cond_broadcast(&cv);
    return q;
}

/* Unlinks the first message for hwnd (0: any) within min..max (both 0: any). */
static struct qmsg *take(HANDLE hwnd, uint32_t min, uint32_t max)
{
    for (struct qmsg **pp = &queue; *pp; pp = &(*pp)->next) {
        struct qmsg *q = *pp;
        if ((!hwnd || q->m.hwnd == hwnd) && ((!min && !max) || (q->m.message >= min && q->m.message <= max))) {
            *pp = q->next;
            return q;
        }
    }
    return NULL;
}

/* The live target window registered for (page, usage), or 0; notify also needs RIDEV_DEVNOTIFY. */
static HANDLE target(uint16_t page, uint16_t usage, int notify)
{
    for (int i = 0; i < nreg; i++)
        if (regs[i].page == page && regs[i].usage == usage)
            return (!notify || regs[i].flags & RIDEV_DEVNOTIFY) && win(regs[i].target) >= 0 ? regs[i].target : 0;
    return 0;
}

static void hid_input(const struct dev *d)
{
    HANDLE t = target(d->page, d->usage, 0);
    uint32_t size = sizeof(RAWINPUTHEADER) + sizeof(RAWHID) + d->replen;
    struct qmsg *q;
    if (!d->present || !t || !(q = post(t, WM_INPUT, RIM_INPUTSINK, next_raw++, size))) return;
    memcpy(q->raw, &(RAWINPUTHEADER){RIM_TYPEHID, size, d->h, RIM_INPUTSINK}, sizeof(RAWINPUTHEADER));
    memcpy(q->raw + sizeof(RAWINPUTHEADER), &(RAWHID){d->replen, 1}, sizeof(RAWHID));
    memcpy(q->raw + sizeof(RAWINPUTHEADER) + sizeof(RAWHID), d->rep, d->replen);
}

static void key_input(const struct ev *e, const struct dev *d)
{
    HANDLE t = target(1, 6, 0);
    uint32_t size = sizeof(RAWINPUTHEADER) + sizeof(RAWKEYBOARD);
    struct qmsg *q;
    if ((d && !d->present) || !t || !(q = post(t, WM_INPUT, RIM_INPUTSINK, next_raw++, size))) return;
    memcpy(q->raw, &(RAWINPUTHEADER){RIM_TYPEKEYBOARD, size, e->h, RIM_INPUTSINK}, sizeof(RAWINPUTHEADER));
    memcpy(q->raw + sizeof(RAWINPUTHEADER),
           &(RAWKEYBOARD){e->make, e->b | e->e0 << 1, 0, e->a, e->b ? WM_KEYUP : WM_KEYDOWN, 0},
           sizeof(RAWKEYBOARD));
}

static void apply(const struct ev *e)
{
    struct dev *d = e->dev >= 0 ? &devs[e->dev] : NULL;
    HANDLE t;
    switch (e->kind) {
    case DOWN:
    case UP:
        if (e->kind == DOWN) d->rep[1 + (e->a - 1) / 8] |= 1 << (e->a - 1) % 8;
        else d->rep[1 + (e->a - 1) / 8] &= ~(1 << (e->a - 1) % 8);
        hid_input(d);
        break;
    case POV:
        d->rep[hat_offset(d->buttons) + e->a] = e->b;
        hid_input(d);
        break;
    case KEY:
        key_input(e, d);
        break;
    default:
        d->present = e->kind == PLUG;
        if ((t = target(d->page, d->usage, 1)))
            post(t, WM_INPUT_DEVICE_CHANGE, e->kind == PLUG ? GIDC_ARRIVAL : GIDC_REMOVAL, d->h, 0);
    }
}

/* Carries out the timed input that is due, so every call sees the devices as they are now. */
static void tick(void)
{
    uint64_t now = now_ms();
    while (started && next_ev < nev && t0 + evs[next_ev].ms <= now) apply(&evs[next_ev++]);
}

static void lock(void)
{
    pthread_once(&once, init);
    pthread_mutex_lock(&mu);
    tick();
}

static void unlock(void) { pthread_mutex_unlock(&mu); }

/* ---- user32: Raw Input ---- */

static uint32_t device_list(RAWINPUTDEVICELIST *list, uint32_t *num, uint32_t cb)
{
    uint32_t n = 0;
    if (!num || cb != sizeof *list) return -1;
    for (int i = 0; i < ndev; i++) n += devs[i].present;
    if (!list) {
        *num = n;
        return 0;
    }
    if (*num < n) {
        *num = n;
        return -1;
    }
    n = 0;
    for (int i = 0; i < ndev; i++)
        if (devs[i].present) list[n++] = (RAWINPUTDEVICELIST){devs[i].h, devs[i].kb ? RIM_TYPEKEYBOARD : RIM_TYPEHID};
    return n;
}

uint32_t GetRawInputDeviceList(RAWINPUTDEVICELIST *list, uint32_t *num, uint32_t cb)
{
    lock();
    uint32_t r = device_list(list, num, cb);
    unlock();
    return r;
}

static uint32_t device_info(HANDLE h, uint32_t cmd, void *data, uint32_t *size)
{
    struct dev *d = find(h);
    char path[PATHMAX];
    uint32_t need;
    if (!d || !d->present || !size) return -1;
    need = cmd == RIDI_DEVICENAME      ? devpath(d, path) + 1
           : cmd == RIDI_DEVICEINFO    ? sizeof(RID_DEVICE_INFO)
           : cmd == RIDI_PREPARSEDDATA ? (d->kb ? 0 : sizeof(struct ppd))
                                       : 0;
    if (!need) return -1;
    if (!data) {
        *size = need;
        return 0;
    }
    if (*size < need) {
        *size = need;
        return -1;
    }
    if (cmd == RIDI_DEVICENAME) {
        to_utf16(path, data, need);
    } else if (cmd == RIDI_PREPARSEDDATA) {
        memcpy(data, &(struct ppd){"HidP KDR", d->page, d->usage, d->buttons, d->povs, d->rid}, need);
    } else {
        RID_DEVICE_INFO *info = data;
        if (info->cbSize != sizeof *info) return -1;
        *info = (RID_DEVICE_INFO){sizeof *info, d->kb ? RIM_TYPEKEYBOARD : RIM_TYPEHID};
        if (d->kb) /* an enhanced 101-key keyboard: 12 function keys, 3 indicators */
            info->keyboard.dwType = 4, info->keyboard.dwKeyboardMode = 1, info->keyboard.dwNumberOfFunctionKeys = 12,
            info->keyboard.dwNumberOfIndicators = 3, info->keyboard.dwNumberOfKeysTotal = 101;
        else
            info->hid.dwVendorId = d->vid, info->hid.dwProductId = d->pid, info->hid.dwVersionNumber = 0x0100,
            info->hid.usUsagePage = d->page, info->hid.usUsage = d->usage;
    }
    return need;
}

uint32_t GetRawInputDeviceInfoW(HANDLE h, uint32_t cmd, void *data, uint32_t *size)
{
    lock();
    uint32_t r = device_info(h, cmd, data, size);
    unlock();
    return r;
}

uint32_t GetRawInputData(HANDLE h, uint32_t cmd, void *data, uint32_t *size, uint32_t header_size)
{
    uint32_t r = -1;
    lock();
    if (header_size == sizeof(RAWINPUTHEADER) && cmd == RID_INPUT && size && cur && cur->m.lParam == (int64_t)h) {
        if (!data) {
            *size = cur->rawsize;
            r = 0;
        } else if (*size >= cur->rawsize) {
            memcpy(data, cur->raw, cur->rawsize);
            r = cur->rawsize;
        }
    }
    unlock();
    return r;
}

BOOL RegisterRawInputDevices(const RAWINPUTDEVICE *r, uint32_t n, uint32_t cb)
{
    BOOL ok = r && n && cb == sizeof *r;
    lock();
    for (uint32_t i = 0; ok && i < n; i++) /* a target must be a window; RIDEV_INPUTSINK needs one */
        ok = r[i].hwndTarget ? win(r[i].hwndTarget) >= 0 : !(r[i].dwFlags & RIDEV_INPUTSINK);
    for (uint32_t i = 0; ok && i < n; i++) {
        int j = 0;
        while (j < nreg && !(regs[j].page == r[i].usUsagePage && regs[j].usage == r[i].usUsage)) j++;
        if (!(ok = j < MAXREG)) break;
        nreg += j == nreg;
        regs[j].page = r[i].usUsagePage, regs[j].usage = r[i].usUsage;
        regs[j].flags = r[i].dwFlags, regs[j].target = r[i].hwndTarget;
    }
    if (ok && !started) {
        started = 1;
        t0 = now_ms();
        pthread_cond_broadcast(&cv);
    }
    unlock();
    return ok;
}

/* ---- user32: window and messages ---- */

static int find_class(const WCHAR *name)
{
    for (int i = 0; name && i < MAXCLS; i++)
        if (classes[i].used && wcs_ieq(classes[i].name, name)) return i;
    return -1;
}

uint16_t RegisterClassExW(const WNDCLASSEXW *wc)
{
    uint16_t atom = 0;
    int i = 0, n = 0;
    lock();
    if (wc && wc->cbSize == sizeof *wc && wc->lpfnWndProc && wc->lpszClassName && find_class(wc->lpszClassName) < 0) {
        while (n <= 256 && wc->lpszClassName[n]) n++;
        while (i < MAXCLS && classes[i].used) i++;
        if (n <= 256 && i < MAXCLS) {
            memcpy(classes[i].name, wc->lpszClassName, (n + 1) * sizeof(WCHAR));
            classes[i].proc = wc->lpfnWndProc;
            classes[i].used = 1;
            atom = 0xC000 + i;
        }
    }
    unlock();
    return atom;
}

BOOL UnregisterClassW(const WCHAR *name, HANDLE instance)
{
    lock();
    int i = find_class(name);
    if (i >= 0) classes[i].used = 0;
    unlock();
    return i >= 0;
}

HANDLE CreateWindowExW(uint32_t ex_style, const WCHAR *cls, const WCHAR *title, uint32_t style, int32_t x, int32_t y,
                       int32_t w, int32_t h, HANDLE parent, HANDLE menu, HANDLE instance, void *param)
{
    HANDLE hwnd = 0;
    lock();
    int c = find_class(cls), i = slot(0);
    if (c >= 0 && i >= 0) {
        wins[i].hwnd = hwnd = next_hwnd;
        wins[i].proc = classes[c].proc;
        next_hwnd += 2;
    }
    unlock();
    return hwnd;
}

/* Sends WM_DESTROY synchronously; the window and its posted messages are gone by then. */
BOOL DestroyWindow(HANDLE hwnd)
{
    WNDPROC proc = NULL;
    struct qmsg *q;
    lock();
    int i = win(hwnd);
    if (i >= 0) {
        proc = wins[i].proc;
        wins[i].hwnd = 0;
        while ((q = take(hwnd, 0, 0))) free(q);
    }
    unlock();
    if (proc) proc(hwnd, WM_DESTROY, 0, 0);
    return proc != NULL;
}

int64_t DefWindowProcW(HANDLE hwnd, uint32_t msg, uint64_t wp, int64_t lp)
{
    if (msg == WM_CLOSE) DestroyWindow(hwnd);
    return 0;
}

/* Blocks until a message matches or PostQuitMessage was called, waking when timed input is due. */
int32_t GetMessageW(MSG *m, HANDLE hwnd, uint32_t min, uint32_t max)
{
    struct qmsg *q;
    lock();
    if (hwnd && win(hwnd) < 0) {
        unlock();
        return -1;
    }
    while (!(q = take(hwnd, min, max)) && !quit) {
        if (started && next_ev < nev) {
            uint64_t due = t0 + evs[next_ev].ms;
            pthread_cond_timedwait(&cv, &mu, &(struct timespec){due / 1000, due % 1000 * 1000000});
        } else {
            pthread_cond_wait(&cv, &mu);
        }
        tick();
    }
    if (!q) {
        quit = 0;
        *m = (MSG){.message = WM_QUIT, .wParam = (uint64_t)(int64_t)quitcode, .time = (uint32_t)now_ms()};
    } else {
        *m = q->m;
        if (q->rawsize) { /* its RAWINPUT stays readable until the next WM_INPUT is fetched */
            free(cur);
            cur = q;
        } else {
            free(q);
        }
    }
    unlock();
    return m->message != WM_QUIT;
}

BOOL TranslateMessage(const MSG *m) { return 0; }

int64_t DispatchMessageW(const MSG *m)
{
    lock();
    int i = win(m->hwnd);
    WNDPROC proc = i >= 0 ? wins[i].proc : NULL;
    unlock();
    return proc ? proc(m->hwnd, m->message, m->wParam, m->lParam) : 0;
}

BOOL PostMessageW(HANDLE hwnd, uint32_t msg, uint64_t wp, int64_t lp)
{
    lock();
    BOOL ok = !hwnd || win(hwnd) >= 0;
    if (ok) post(hwnd, msg, wp, lp, 0);
    unlock();
    return ok;
}

void PostQuitMessage(int32_t code)
{
    lock();
    quit = 1;
    quitcode = code;
    pthread_cond_broadcast(&cv);
    unlock();
}

/* ---- kernel32 ---- */

HANDLE CreateFileW(const WCHAR *path, uint32_t access, uint32_t share, void *security, uint32_t disposition,
                   uint32_t flags, HANDLE template_file)
{
    HANDLE r = INVALID_HANDLE_VALUE;
    char s[PATHMAX];
    WCHAR w[PATHMAX];
    lock();
    for (int i = 0; path && i < ndev; i++) {
        devpath(&devs[i], s);
        to_utf16(s, w, PATHMAX);
        if (devs[i].present && wcs_ieq(w, path)) r = FILE_BASE + i;
    }
    unlock();
    return r;
}

BOOL CloseHandle(HANDLE h) { return 1; }

HANDLE GetModuleHandleW(const WCHAR *name) { return 0x400000; }

/* ---- hid ---- */

BOOLEAN HidD_GetProductString(HANDLE file, void *buf, uint32_t len)
{
    BOOLEAN r = 0;
    lock();
    if (file >= FILE_BASE && file < FILE_BASE + ndev) {
        const struct dev *d = &devs[file - FILE_BASE];
        r = d->present && d->name && buf && to_utf16(d->name, buf, len / 2) >= 0;
    }
    unlock();
    return r;
}

static const struct ppd *ppd(const void *p)
{
    const struct ppd *b = p;
    return b && !memcmp(b->magic, "HidP KDR", 8) ? b : NULL;
}

NTSTATUS HidP_GetCaps(const void *pp, HIDP_CAPS *caps)
{
    const struct ppd *b = ppd(pp);
    if (!b) return HIDP_STATUS_INVALID_PREPARSED_DATA;
    *caps = (HIDP_CAPS){.Usage = b->usage, .UsagePage = b->page,
                        .InputReportByteLength = hat_offset(b->buttons) + b->povs,
                        .NumberInputButtonCaps = b->buttons > 0, .NumberInputValueCaps = b->povs};
    return HIDP_STATUS_SUCCESS;
}

/* n caps exist: none is USAGE_NOT_FOUND, too small a buffer BUFFER_TOO_SMALL; *len becomes n. */
static NTSTATUS fit(uint16_t *len, uint16_t n)
{
    NTSTATUS s = !n ? HIDP_STATUS_USAGE_NOT_FOUND : *len < n ? HIDP_STATUS_BUFFER_TOO_SMALL : HIDP_STATUS_SUCCESS;
    *len = n;
    return s;
}

NTSTATUS HidP_GetButtonCaps(int32_t type, HIDP_BUTTON_CAPS *caps, uint16_t *len, const void *pp)
{
    const struct ppd *b = ppd(pp);
    NTSTATUS s;
    if (!b) return HIDP_STATUS_INVALID_PREPARSED_DATA;
    if ((s = fit(len, type == HidP_Input && b->buttons)) == HIDP_STATUS_SUCCESS)
        caps[0] = (HIDP_BUTTON_CAPS){.UsagePage = 0x09, .ReportID = b->rid, .IsRange = 1, .UsageMin = 1,
                                     .UsageMax = b->buttons};
    return s;
}

NTSTATUS HidP_GetValueCaps(int32_t type, HIDP_VALUE_CAPS *caps, uint16_t *len, const void *pp)
{
    const struct ppd *b = ppd(pp);
    NTSTATUS s;
    if (!b) return HIDP_STATUS_INVALID_PREPARSED_DATA;
    if ((s = fit(len, type == HidP_Input ? b->povs : 0)) == HIDP_STATUS_SUCCESS)
        for (int i = 0; i < b->povs; i++) /* hat i in link collection i */
            caps[i] = (HIDP_VALUE_CAPS){.UsagePage = 0x01, .ReportID = b->rid, .LinkCollection = i, .HasNull = 1,
                                        .BitSize = 8, .LogicalMin = 0, .LogicalMax = 7, .UsageMin = 0x39};
    return s;
}

/* Checks a report against the device: its length, whether the usage exists, its report ID. */
static NTSTATUS check(const struct ppd *b, int32_t type, int found, const uint8_t *rep, uint32_t len)
{
    if (!b) return HIDP_STATUS_INVALID_PREPARSED_DATA;
    if (len != (uint32_t)(hat_offset(b->buttons) + b->povs)) return HIDP_STATUS_INVALID_REPORT_LENGTH;
    if (type != HidP_Input || !found) return HIDP_STATUS_USAGE_NOT_FOUND;
    return rep[0] == b->rid ? HIDP_STATUS_SUCCESS : HIDP_STATUS_INCOMPATIBLE_REPORT_ID;
}

NTSTATUS HidP_GetUsages(int32_t type, uint16_t page, uint16_t link, uint16_t *list, uint32_t *len, const void *pp,
                        const uint8_t *rep, uint32_t rep_len)
{
    const struct ppd *b = ppd(pp);
    NTSTATUS s = check(b, type, b && page == 0x09 && !link && b->buttons, rep, rep_len);
    uint32_t n = 0;
    if (s != HIDP_STATUS_SUCCESS) return s;
    for (int i = 0; i < b->buttons; i++)
        if (rep[1 + i / 8] >> i % 8 & 1) {
            if (n < *len) list[n] = i + 1;
            n++;
        }
    s = n > *len ? HIDP_STATUS_BUFFER_TOO_SMALL : HIDP_STATUS_SUCCESS;
    *len = n;
    return s;
}

/* The hat in link collection `link` (0 finds the first, hat 0). */
NTSTATUS HidP_GetUsageValue(int32_t type, uint16_t page, uint16_t link, uint16_t usage, uint32_t *value,
                            const void *pp, const uint8_t *rep, uint32_t rep_len)
{
    const struct ppd *b = ppd(pp);
    NTSTATUS s = check(b, type, b && page == 0x01 && usage == 0x39 && link < b->povs, rep, rep_len);
    if (s == HIDP_STATUS_SUCCESS) *value = rep[hat_offset(b->buttons) + link];
    return s;
}
