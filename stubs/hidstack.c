/* Stand-in for the Windows HID stack that IXVOTO calls: kernel32.dll (CreateFile, ReadFile,
   WriteFile, CreateEvent, WaitForSingleObject, GetOverlappedResult, CancelIo, CloseHandle),
   hid.dll (HidD_GetHidGuid, HidD_GetAttributes, HidD_GetPreparsedData, HidP_GetCaps,
   HidD_FreePreparsedData, HidD_FlushQueue, HidD_SetNumInputBuffers) and setupapi.dll
   (SetupDiGetClassDevs, SetupDiEnumDeviceInterfaces, SetupDiGetDeviceInterfaceDetail,
   SetupDiDestroyDeviceInfoList). Built once as bin/libhidstack.so; libkernel32.so, libhid.so and
   libsetupapi.so are links to it, so all three share one handle table.
   The devices are the ones stubs/triptracker.py has plugged in: a file DIR/<serial>.dev (device
   path, then "vid pid version inlen outlen") and a unix socket DIR/<serial>.sock, where DIR is
   $TRIPTRACKER_DIR (default /tmp/triptracker-<uid>). triptracker.py describes the socket protocol.
   Handles are small numbers above 0x40000000, which can never be a file descriptor of mono (mono
   closes SafeFileHandles itself and never calls CloseHandle). Errors go to errno as Win32 codes.
   So the stand-in never sees a file handle's close, which on Windows cancels the handle's pending
   I/O: instead closing an event cancels the I/O pending with it, as HidDevice.Close closes the
   event just before the file handle and before freeing the OVERLAPPED and buffer; nothing is
   written to a request after it has been cancelled. */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <time.h>
#include <unistd.h>

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct { uintptr_t Internal, InternalHigh; uint32_t Offset, OffsetHigh; void *hEvent; } OVERLAPPED;
typedef struct { uint32_t Size; uint16_t VendorID, ProductID, VersionNumber; } HIDD_ATTRIBUTES;
typedef struct { uint16_t Usage, UsagePage, InputReportByteLength, OutputReportByteLength,
                 FeatureReportByteLength, Reserved[17], Counts[10]; } HIDP_CAPS;
typedef struct { uint32_t cbSize; GUID InterfaceClassGuid; uint32_t Flags; uintptr_t Reserved; } SP_DEVICE_INTERFACE_DATA;

static const GUID HID_GUID = { 0x4d1e55b2, 0xf16f, 0x11cf, { 0x88, 0xcb, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 } };

#define HBASE 0x40000000u
#define MAXH 65536
#define MAXW 16
#define INVALID_HANDLE_VALUE ((void *)(intptr_t)-1)
#define GENERIC_READ 0x80000000u
#define GENERIC_WRITE 0x40000000u
#define STATUS_PENDING 0x103
#define STATUS_CANCELLED 0xC0000120u
#define STATUS_DEVICE_NOT_CONNECTED 0xC000009Du
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_BUSY 170
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_OPERATION_ABORTED 995
#define ERROR_IO_INCOMPLETE 996
#define ERROR_IO_PENDING 997
#define ERROR_DEVICE_NOT_CONNECTED 1167
#define ERROR_INVALID_USER_BUFFER 1784

enum { H_EVENT = 1, H_FILE, H_CLOSED };

typedef struct {
    char path[512], sock[512];
    int vid, pid, ver, inlen, outlen;
} devinfo;

typedef struct {
    int kind;
    int manual, signaled, waiters;             /* event */
    devinfo dev;                               /* file */
    uint32_t access;
    int fd, connected;
    unsigned char *ring;                       /* input report buffer, oldest dropped when full */
    int ring_cap, ring_head, ring_count;
    OVERLAPPED *rd_ov;                         /* pending read */
    unsigned char *rd_buf;
    int rd_len;
    pthread_t rd_thr;                          /* its issuer, for CancelIo */
    void *rd_ev;                               /* its event */
    struct { OVERLAPPED *ov; pthread_t thr; void *ev; uint32_t seq; } wr[MAXW];  /* pending writes */
    int wr_n;
    uint32_t wr_seq;
} obj;

static obj *tab[MAXH];
static int next_slot;
static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t cv;
static pthread_once_t once = PTHREAD_ONCE_INIT;

static void init_cv(void)
{
    pthread_condattr_t a;
    pthread_condattr_init(&a);
    pthread_condattr_setclock(&a, CLOCK_MONOTONIC);
    pthread_cond_init(&cv, &a);
}

static int fail(int code) { errno = code; return 0; }

/* Both with mu held. */
static void *new_handle(obj *o)
{
    for (int n = 0; n < MAXH; n++) {
        int i = (next_slot + n) % MAXH;
        if (!tab[i]) { tab[i] = o; next_slot = i + 1; return (void *)(uintptr_t)(HBASE + 4u * i); }
    }
    return NULL;
}

static obj *get(void *h, int kind)
{
    uintptr_t v = (uintptr_t)h;
    if (v < HBASE || (v - HBASE) % 4 || (v - HBASE) / 4 >= MAXH) return NULL;
    obj *o = tab[(v - HBASE) / 4];
    return o && o->kind == kind ? o : NULL;
}

static void set_event(void *h, int value)
{
    obj *e = get(h, H_EVENT);
    if (e) e->signaled = value;
    if (value) pthread_cond_broadcast(&cv);
}

static void complete(OVERLAPPED *ov, uint32_t status, int n)
{
    ov->InternalHigh = n;
    ov->Internal = status;
    set_event(ov->hEvent, 1);
    pthread_cond_broadcast(&cv);
}

/* Hands buffered reports to a pending read: as many whole reports as its buffer holds. */
static void pump_read(obj *f)
{
    if (!f->rd_ov || !f->ring_count) return;
    int n = f->rd_len / f->dev.inlen;
    if (n > f->ring_count) n = f->ring_count;
    for (int i = 0; i < n; i++) {
        memcpy(f->rd_buf + i * f->dev.inlen, f->ring + f->ring_head * f->dev.inlen, f->dev.inlen);
        f->ring_head = (f->ring_head + 1) % f->ring_cap;
    }
    f->ring_count -= n;
    OVERLAPPED *ov = f->rd_ov;
    f->rd_ov = NULL;
    complete(ov, 0, n * f->dev.inlen);
}

static const char *dev_dir(void)
{
    static char def[64];
    const char *d = getenv("TRIPTRACKER_DIR");
    if (d && *d) return d;
    snprintf(def, sizeof def, "/tmp/triptracker-%u", (unsigned)getuid());
    return def;
}

/* Reads the plugged devices into out (at most max); returns how many. */
static int scan_devices(devinfo *out, int max)
{
    const char *dir = dev_dir();
    DIR *d = opendir(dir);
    int n = 0;
    if (!d) return 0;
    struct dirent *e;
    while (n < max && (e = readdir(d))) {
        size_t l = strlen(e->d_name);
        if (l < 5 || strcmp(e->d_name + l - 4, ".dev")) continue;
        char name[1024];
        snprintf(name, sizeof name, "%s/%s", dir, e->d_name);
        FILE *fp = fopen(name, "r");
        if (!fp) continue;
        devinfo *v = &out[n];
        if (fgets(v->path, sizeof v->path, fp) &&
            fscanf(fp, "%d %d %d %d %d", &v->vid, &v->pid, &v->ver, &v->inlen, &v->outlen) == 5) {
            v->path[strcspn(v->path, "\r\n")] = 0;
            snprintf(v->sock, sizeof v->sock, "%s/%.*s.sock", dir, (int)(l - 4), e->d_name);
            n++;
        }
        fclose(fp);
    }
    closedir(d);
    return n;
}

static int readn(int fd, void *buf, int n)
{
    int got = 0;
    while (got < n) {
        ssize_t r = recv(fd, (char *)buf + got, n - got, 0);
        if (r < 0 && errno == EINTR) continue;
        if (r <= 0) return got;
        got += r;
    }
    return got;
}

/* Completes and removes pending write k. */
static void end_write(obj *f, int k, uint32_t status, int n)
{
    complete(f->wr[k].ov, status, n);
    memmove(&f->wr[k], &f->wr[k + 1], (f->wr_n - k - 1) * sizeof f->wr[0]);
    f->wr_n--;
}

/* One thread per connected handle: takes input reports ('I' + report) into the ring and the
   device's acknowledgements of written reports ('A' + sequence number); at the end of the
   connection the device is gone. */
static void *reader(void *arg)
{
    obj *f = arg;
    unsigned char kind, *rep = malloc(f->dev.inlen);
    while (readn(f->fd, &kind, 1) == 1) {
        if (kind == 'I') {
            if (readn(f->fd, rep, f->dev.inlen) != f->dev.inlen) break;
            pthread_mutex_lock(&mu);
            if (f->ring_cap) {
                if (f->ring_count == f->ring_cap) {
                    f->ring_head = (f->ring_head + 1) % f->ring_cap;
                    f->ring_count--;
                }
                memcpy(f->ring + ((f->ring_head + f->ring_count) % f->ring_cap) * f->dev.inlen, rep, f->dev.inlen);
                f->ring_count++;
                pump_read(f);
            }
            pthread_mutex_unlock(&mu);
        } else if (kind == 'A') {
            uint32_t seq;
            if (readn(f->fd, &seq, 4) != 4) break;
            pthread_mutex_lock(&mu);
            for (int k = 0; k < f->wr_n; k++)
                if (f->wr[k].seq == seq) { end_write(f, k, 0, f->dev.outlen); break; }
            pthread_mutex_unlock(&mu);
        } else break;
    }
    pthread_mutex_lock(&mu);
    f->connected = 0;
    if (f->rd_ov) { complete(f->rd_ov, STATUS_DEVICE_NOT_CONNECTED, 0); f->rd_ov = NULL; }
    while (f->wr_n) end_write(f, 0, STATUS_DEVICE_NOT_CONNECTED, 0);
    close(f->fd);
    f->fd = -1;
    free(f->ring);
    f->ring = NULL;
    f->ring_cap = f->ring_count = 0;
    pthread_mutex_unlock(&mu);
    free(rep);
    return NULL;
}

/* ---- kernel32 ---- */

void *CreateFile(const char *name, uint32_t access, uint32_t share, void *sa, uint32_t disposition,
                 uint32_t flags, intptr_t templ)
{
    (void)share; (void)sa; (void)flags; (void)templ;
    devinfo devs[64];
    int n = scan_devices(devs, 64), i;
    pthread_once(&once, init_cv);
    for (i = 0; i < n && strcasecmp(devs[i].path, name ? name : ""); i++) ;
    if (i == n || disposition != 3) { errno = i == n ? ERROR_FILE_NOT_FOUND : ERROR_INVALID_PARAMETER; return INVALID_HANDLE_VALUE; }
    access &= GENERIC_READ | GENERIC_WRITE;
    void *h = NULL;
    pthread_mutex_lock(&mu);
    if (!access) {
        /* Query-only handles hold no connection; one per device is shared, as mono never closes them. */
        for (int k = 0; k < MAXH && !h; k++)
            if (tab[k] && tab[k]->kind == H_FILE && !tab[k]->access && !strcasecmp(tab[k]->dev.path, name)) {
                tab[k]->dev = devs[i];
                h = (void *)(uintptr_t)(HBASE + 4u * k);
            }
        if (!h) {
            obj *f = calloc(1, sizeof *f);
            f->kind = H_FILE;
            f->dev = devs[i];
            f->fd = -1;
            if (!(h = new_handle(f))) free(f);
        }
        pthread_mutex_unlock(&mu);
        if (!h) { errno = ERROR_INVALID_PARAMETER; return INVALID_HANDLE_VALUE; }
        return h;
    }
    pthread_mutex_unlock(&mu);
    int fd = socket(AF_UNIX, SOCK_STREAM | SOCK_CLOEXEC, 0);
    struct sockaddr_un sun = { .sun_family = AF_UNIX };
    strncpy(sun.sun_path, devs[i].sock, sizeof sun.sun_path - 1);
    unsigned char hello = ((access & GENERIC_READ) ? 1 : 0) | ((access & GENERIC_WRITE) ? 2 : 0), ack = 0;
    if (fd < 0 || connect(fd, (struct sockaddr *)&sun, sizeof sun) || send(fd, &hello, 1, MSG_NOSIGNAL) != 1
        || readn(fd, &ack, 1) != 1 || ack != 'H') {
        if (fd >= 0) close(fd);
        errno = ERROR_FILE_NOT_FOUND;
        return INVALID_HANDLE_VALUE;
    }
    obj *f = calloc(1, sizeof *f);
    f->kind = H_FILE;
    f->dev = devs[i];
    f->access = access;
    f->fd = fd;
    f->connected = 1;
    if (access & GENERIC_READ) {
        f->ring_cap = 32;
        f->ring = malloc(32 * f->dev.inlen);
    }
    pthread_mutex_lock(&mu);
    h = new_handle(f);
    pthread_mutex_unlock(&mu);
    pthread_t t;
    if (!h || pthread_create(&t, NULL, reader, f)) {
        /* not reachable in practice; the slot (if any) stays as a dead handle */
        close(fd);
        errno = ERROR_INVALID_PARAMETER;
        return INVALID_HANDLE_VALUE;
    }
    pthread_detach(t);
    return h;
}

int ReadFile(void *h, void *buf, uint32_t size, uint32_t *nread, OVERLAPPED *ov)
{
    pthread_mutex_lock(&mu);
    obj *f = get(h, H_FILE);
    int err = !f ? ERROR_INVALID_HANDLE : !(f->access & GENERIC_READ) ? ERROR_ACCESS_DENIED
        : !ov ? ERROR_INVALID_PARAMETER : !f->connected ? ERROR_DEVICE_NOT_CONNECTED
        : size < (uint32_t)f->dev.inlen ? ERROR_INVALID_USER_BUFFER : f->rd_ov ? ERROR_BUSY : 0;
    if (err) { pthread_mutex_unlock(&mu); return fail(err); }
    set_event(ov->hEvent, 0);
    ov->Internal = STATUS_PENDING;
    ov->InternalHigh = 0;
    f->rd_ov = ov;
    f->rd_buf = buf;
    f->rd_len = size;
    f->rd_thr = pthread_self();
    f->rd_ev = ov->hEvent;
    pump_read(f);
    int done = !f->rd_ov;
    if (done && nread) *nread = ov->InternalHigh;
    pthread_mutex_unlock(&mu);
    return done ? 1 : fail(ERROR_IO_PENDING);
}

/* The report goes to the device at once ('W' + sequence number + report); the write completes
   when the device acknowledges it. */
int WriteFile(void *h, const void *buf, uint32_t size, uint32_t *nwritten, OVERLAPPED *ov)
{
    (void)nwritten;
    pthread_mutex_lock(&mu);
    obj *f = get(h, H_FILE);
    int err = !f ? ERROR_INVALID_HANDLE : !(f->access & GENERIC_WRITE) ? ERROR_ACCESS_DENIED
        : !ov ? ERROR_INVALID_PARAMETER : !f->connected ? ERROR_DEVICE_NOT_CONNECTED
        : size != (uint32_t)f->dev.outlen ? ERROR_INVALID_PARAMETER : f->wr_n == MAXW ? ERROR_BUSY : 0;
    if (!err) {
        unsigned char msg[5 + size];
        uint32_t seq = ++f->wr_seq;
        msg[0] = 'W';
        memcpy(msg + 1, &seq, 4);
        memcpy(msg + 5, buf, size);
        if (send(f->fd, msg, sizeof msg, MSG_NOSIGNAL) != (ssize_t)sizeof msg) err = ERROR_DEVICE_NOT_CONNECTED;
        else {
            set_event(ov->hEvent, 0);
            ov->Internal = STATUS_PENDING;
            ov->InternalHigh = 0;
            f->wr[f->wr_n].ov = ov;
            f->wr[f->wr_n].thr = pthread_self();
            f->wr[f->wr_n].ev = ov->hEvent;
            f->wr[f->wr_n++].seq = seq;
        }
    }
    if (err) { pthread_mutex_unlock(&mu); return fail(err); }
    pthread_mutex_unlock(&mu);
    return fail(ERROR_IO_PENDING);
}

void *CreateEvent(void *sa, int manual, int initial, const char *name)
{
    (void)sa; (void)name;
    pthread_once(&once, init_cv);
    obj *e = calloc(1, sizeof *e);
    e->kind = H_EVENT;
    e->manual = manual;
    e->signaled = initial;
    pthread_mutex_lock(&mu);
    void *h = new_handle(e);
    pthread_mutex_unlock(&mu);
    if (!h) { free(e); errno = ERROR_INVALID_PARAMETER; }
    return h;
}

uint32_t WaitForSingleObject(void *h, uint32_t ms)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    t.tv_sec += ms / 1000;
    t.tv_nsec += (long)(ms % 1000) * 1000000;
    if (t.tv_nsec >= 1000000000) { t.tv_sec++; t.tv_nsec -= 1000000000; }
    pthread_mutex_lock(&mu);
    obj *e = get(h, H_EVENT);
    if (!e) { pthread_mutex_unlock(&mu); errno = ERROR_INVALID_HANDLE; return 0xFFFFFFFF; }
    e->waiters++;
    while (!e->signaled && e->kind == H_EVENT) {
        if (ms == 0xFFFFFFFF) pthread_cond_wait(&cv, &mu);
        else if (pthread_cond_timedwait(&cv, &mu, &t) == ETIMEDOUT) break;
    }
    /* An event closed during the wait ends it (signaled if that cancelled I/O); its last waiter
       frees it. */
    uint32_t r = e->signaled ? 0 : e->kind == H_EVENT ? 0x102 : 0xFFFFFFFF;
    if (e->signaled && !e->manual) e->signaled = 0;
    if (!--e->waiters && e->kind != H_EVENT) free(e);
    pthread_mutex_unlock(&mu);
    if (r == 0xFFFFFFFF) errno = ERROR_INVALID_HANDLE;
    return r;
}

int GetOverlappedResult(void *h, OVERLAPPED *ov, int32_t *n, int wait)
{
    pthread_mutex_lock(&mu);
    if (!get(h, H_FILE)) { pthread_mutex_unlock(&mu); return fail(ERROR_INVALID_HANDLE); }
    while (wait && ov->Internal == STATUS_PENDING) pthread_cond_wait(&cv, &mu);
    uintptr_t st = ov->Internal;
    if (st != STATUS_PENDING) *n = (int32_t)ov->InternalHigh;
    pthread_mutex_unlock(&mu);
    if (st == 0) return 1;
    return fail(st == STATUS_PENDING ? ERROR_IO_INCOMPLETE : st == STATUS_CANCELLED ? ERROR_OPERATION_ABORTED
                : ERROR_DEVICE_NOT_CONNECTED);
}

/* Cancels the pending I/O of this handle that the calling thread started, as Windows does (a
   later acknowledgement of a cancelled write is ignored). */
int CancelIo(void *h)
{
    pthread_mutex_lock(&mu);
    obj *f = get(h, H_FILE);
    if (f && f->rd_ov && pthread_equal(f->rd_thr, pthread_self())) { complete(f->rd_ov, STATUS_CANCELLED, 0); f->rd_ov = NULL; }
    for (int k = f ? f->wr_n - 1 : -1; k >= 0; k--)
        if (pthread_equal(f->wr[k].thr, pthread_self())) end_write(f, k, STATUS_CANCELLED, 0);
    pthread_mutex_unlock(&mu);
    return f ? 1 : fail(ERROR_INVALID_HANDLE);
}

int CloseHandle(void *h)
{
    pthread_mutex_lock(&mu);
    uintptr_t i = ((uintptr_t)h - HBASE) / 4;
    obj *o = get(h, H_EVENT);
    if (o) {
        /* Cancels the I/O pending with this event (see the top). */
        for (int k = 0; k < MAXH; k++) {
            obj *f = tab[k];
            if (!f || f->kind != H_FILE) continue;
            if (f->rd_ov && f->rd_ev == h) { complete(f->rd_ov, STATUS_CANCELLED, 0); f->rd_ov = NULL; }
            for (int j = f->wr_n - 1; j >= 0; j--)
                if (f->wr[j].ev == h) end_write(f, j, STATUS_CANCELLED, 0);
        }
        tab[i] = NULL;
        if (o->waiters) { o->kind = H_CLOSED; pthread_cond_broadcast(&cv); }
        else free(o);
    }
    else if ((o = get(h, H_FILE))) {
        /* The slot stays (its reader thread may still use it) but the handle is no longer valid. */
        if (o->rd_ov) { complete(o->rd_ov, STATUS_CANCELLED, 0); o->rd_ov = NULL; }
        while (o->wr_n) end_write(o, 0, STATUS_CANCELLED, 0);
        if (o->fd >= 0) shutdown(o->fd, SHUT_RDWR);
        o->kind = H_CLOSED;
    }
    pthread_mutex_unlock(&mu);
    return o ? 1 : fail(ERROR_INVALID_HANDLE);
}

/* ---- hid ---- */

typedef struct { uint32_t magic; int inlen, outlen; } preparsed;
#define PP_MAGIC 0x48494450

void HidD_GetHidGuid(GUID *g) { *g = HID_GUID; }

int HidD_GetAttributes(void *h, HIDD_ATTRIBUTES *a)
{
    pthread_mutex_lock(&mu);
    obj *f = get(h, H_FILE);
    if (f) { a->VendorID = f->dev.vid; a->ProductID = f->dev.pid; a->VersionNumber = f->dev.ver; }
    pthread_mutex_unlock(&mu);
    return f ? 1 : fail(ERROR_INVALID_HANDLE);
}

int HidD_GetPreparsedData(void *h, preparsed **pp)
{
    pthread_mutex_lock(&mu);
    obj *f = get(h, H_FILE);
    if (f) {
        *pp = malloc(sizeof **pp);
        (*pp)->magic = PP_MAGIC;
        (*pp)->inlen = f->dev.inlen;
        (*pp)->outlen = f->dev.outlen;
    }
    pthread_mutex_unlock(&mu);
    return f ? 1 : fail(ERROR_INVALID_HANDLE);
}

int32_t HidP_GetCaps(preparsed *pp, HIDP_CAPS *caps)
{
    if (!pp || pp->magic != PP_MAGIC) return (int32_t)0xC0110001; /* HIDP_STATUS_INVALID_PREPARSED_DATA */
    memset(caps, 0, sizeof *caps);
    caps->Usage = 1;
    caps->UsagePage = 0xFF00;
    caps->InputReportByteLength = pp->inlen;
    caps->OutputReportByteLength = pp->outlen;
    return 0x00110000; /* HIDP_STATUS_SUCCESS */
}

int HidD_FreePreparsedData(preparsed *pp)
{
    if (!pp || pp->magic != PP_MAGIC) return fail(ERROR_INVALID_PARAMETER);
    pp->magic = 0;
    free(pp);
    return 1;
}

int HidD_FlushQueue(void *h)
{
    pthread_mutex_lock(&mu);
    obj *f = get(h, H_FILE);
    if (f) f->ring_count = 0;
    pthread_mutex_unlock(&mu);
    return f ? 1 : fail(ERROR_INVALID_HANDLE);
}

/* The input buffer holds 2 to 512 reports; the newest buffered ones are kept. */
int HidD_SetNumInputBuffers(void *h, int32_t count)
{
    pthread_mutex_lock(&mu);
    obj *f = get(h, H_FILE);
    int err = !f ? ERROR_INVALID_HANDLE : count < 2 || count > 512 ? ERROR_INVALID_PARAMETER : 0;
    if (!err && f->ring) {
        unsigned char *r = malloc((size_t)count * f->dev.inlen);
        int keep = f->ring_count < count ? f->ring_count : count;
        for (int i = 0; i < keep; i++)
            memcpy(r + i * f->dev.inlen, f->ring + ((f->ring_head + f->ring_count - keep + i) % f->ring_cap) * f->dev.inlen, f->dev.inlen);
        free(f->ring);
        f->ring = r;
        f->ring_cap = count;
        f->ring_head = 0;
        f->ring_count = keep;
    }
    pthread_mutex_unlock(&mu);
    return err ? fail(err) : 1;
}

/* ---- setupapi ---- */

typedef struct { uint32_t magic; int n; devinfo devs[64]; } devset;
#define SET_MAGIC 0x53455444

void *SetupDiGetClassDevs(const GUID *g, const char *enumerator, void *hwnd, uint32_t flags)
{
    (void)enumerator; (void)hwnd;
    devset *s = calloc(1, sizeof *s);
    if (!s) { errno = ERROR_INVALID_PARAMETER; return INVALID_HANDLE_VALUE; }
    s->magic = SET_MAGIC;
    /* Only the HID device interface class (DIGCF_DEVICEINTERFACE) has members here. */
    if ((flags & 0x10) && g && !memcmp(g, &HID_GUID, sizeof *g))
        s->n = scan_devices(s->devs, 64);
    return s;
}

int SetupDiEnumDeviceInterfaces(devset *s, void *devinfo_data, const GUID *g, int32_t index, SP_DEVICE_INTERFACE_DATA *d)
{
    (void)devinfo_data;
    if (!s || s->magic != SET_MAGIC) return fail(ERROR_INVALID_HANDLE);
    if (!d || d->cbSize != sizeof *d) return fail(ERROR_INVALID_USER_BUFFER);
    if (index < 0 || index >= s->n || memcmp(g, &HID_GUID, sizeof *g)) return fail(ERROR_NO_MORE_ITEMS);
    d->InterfaceClassGuid = HID_GUID;
    d->Flags = 1; /* SPINT_ACTIVE */
    d->Reserved = index;
    return 1;
}

/* SP_DEVICE_INTERFACE_DETAIL_DATA: DWORD cbSize, then the path; cbSize is the size of the fixed
   part (8 on 64-bit, 5 on 32-bit). */
int SetupDiGetDeviceInterfaceDetail(devset *s, SP_DEVICE_INTERFACE_DATA *d, void *detail, int32_t size,
                                    int32_t *required, void *devinfo_data)
{
    (void)devinfo_data;
    if (!s || s->magic != SET_MAGIC) return fail(ERROR_INVALID_HANDLE);
    if (!d || d->Reserved >= (uintptr_t)s->n) return fail(ERROR_INVALID_PARAMETER);
    const char *path = s->devs[d->Reserved].path;
    int need = 4 + (int)strlen(path) + 1;
    if (required) *required = need;
    if (!detail) return fail(size ? ERROR_INVALID_USER_BUFFER : ERROR_INSUFFICIENT_BUFFER);
    if (*(uint32_t *)detail != (sizeof(void *) == 8 ? 8 : 5)) return fail(ERROR_INVALID_USER_BUFFER);
    if (size < need) return fail(ERROR_INSUFFICIENT_BUFFER);
    memcpy((char *)detail + 4, path, need - 4);
    return 1;
}

int SetupDiDestroyDeviceInfoList(devset *s)
{
    if (!s || s->magic != SET_MAGIC) return fail(ERROR_INVALID_HANDLE);
    s->magic = 0;
    free(s);
    return 1;
}
