/*
 * Stand-in for the Windows DLLs that FennoNo calls (user32, kernel32, ole32), for running it
 * where Windows isn't the host. Built three times (see build): -DUSER32 gives libuser32.so,
 * -DKERNEL32 libkernel32.so and -DOLE32 libole32.so, each exporting only its own functions.
 * Every answer comes from the laptop's files in $LAPTOP_DIR: win32.txt for system metrics,
 * keyboard and display modes, PhysicalDriveN-health.hex for an NVMe drive's health log.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int BOOL;
typedef uint16_t WCHAR;

#ifndef OLE32
/* Opens a file of the laptop's folder. */
static FILE *laptop_file(const char *name)
{
    const char *dir = getenv("LAPTOP_DIR");
    char path[4096];
    snprintf(path, sizeof path, "%s/%s", dir ? dir : ".", name);
    return fopen(path, "r");
}

/* UTF-16 to ASCII, enough for device names and paths. */
static void narrow(const WCHAR *w, char *out, size_t size)
{
    size_t i = 0;
    for (; w && w[i] && i + 1 < size; i++) out[i] = (char)w[i];
    out[i] = 0;
}
#endif

#ifdef USER32
/* win32.txt: "metric N V", "keyboard N V", then per adapter "adapter NAME DESCRIPTION",
 * its "monitor INTERFACE-NAME DESCRIPTION" lines, "current W H HZ" and "mode W H HZ" lines. */
static int lookup(const char *kind, int index)
{
    FILE *f = laptop_file("win32.txt");
    char line[1024], word[32];
    int n, v, result = 0;
    if (!f) return 0;
    while (fgets(line, sizeof line, f))
        if (sscanf(line, "%31s %d %d", word, &n, &v) == 3 && !strcmp(word, kind) && n == index) result = v;
    fclose(f);
    return result;
}

int GetSystemMetrics(int index) { return lookup("metric", index); }

int GetKeyboardType(int flag) { return lookup("keyboard", flag); }

static void widen(const char *s, WCHAR *out, size_t count)
{
    size_t i = 0;
    for (; s[i] && s[i] != '\n' && i + 1 < count; i++) out[i] = (unsigned char)s[i];
    out[i] = 0;
}

/* Finds the line of the given kind numbered `index` under the adapter named `adapter`, or the
 * index-th adapter line when adapter is NULL. */
static int find(const char *adapter, const char *kind, int index, char *line, size_t size)
{
    FILE *f = laptop_file("win32.txt");
    char word[32], name[256];
    int in = adapter == NULL, found = 0;
    if (!f) return 0;
    while (!found && fgets(line, (int)size, f))
    {
        if (sscanf(line, "%31s %255s", word, name) < 1) continue;
        if (!strcmp(word, "adapter") && adapter) in = !strcmp(name, adapter);
        if (in && !strcmp(word, kind) && index-- == 0) found = 1;
    }
    fclose(f);
    return found;
}

/* DISPLAY_DEVICEW: cb, DeviceName[32], DeviceString[128], StateFlags, DeviceID[128], DeviceKey[128]. */
BOOL EnumDisplayDevicesW(const WCHAR *device, uint32_t index, uint8_t *info, uint32_t flags)
{
    char adapter[256], line[1024], name[256];
    int skip = 0;
    if (device) narrow(device, adapter, sizeof adapter);
    if (!find(device ? adapter : NULL, device ? "monitor" : "adapter", (int)index, line, sizeof line)) return 0;
    sscanf(line, "%*s %255s %n", name, &skip);
    memset(info + 4, 0, 836);
    if (device)
    {
        char monitor[300];
        snprintf(monitor, sizeof monitor, "%s\\Monitor%u", adapter, index);
        widen(monitor, (WCHAR *)(info + 4), 32);
        /* The interface name is only given when asked for (EDD_GET_DEVICE_INTERFACE_NAME). */
        if (flags & 1) widen(name, (WCHAR *)(info + 328), 128);
    }
    else widen(name, (WCHAR *)(info + 4), 32);
    widen(line + skip, (WCHAR *)(info + 68), 128);
    return 1;
}

/* DEVMODEW: dmPelsWidth at 172, dmPelsHeight at 176, dmDisplayFrequency at 184. */
BOOL EnumDisplaySettingsW(const WCHAR *device, int mode, uint8_t *devmode)
{
    char adapter[256], line[1024];
    int32_t w, h, hz;
    narrow(device, adapter, sizeof adapter);
    /* ENUM_CURRENT_SETTINGS is -1; other numbers index the mode list. */
    if (!find(adapter, mode == -1 ? "current" : "mode", mode == -1 ? 0 : mode, line, sizeof line)) return 0;
    if (sscanf(line, "%*s %d %d %d", &w, &h, &hz) != 3) return 0;
    memcpy(devmode + 172, &w, 4);
    memcpy(devmode + 176, &h, 4);
    memcpy(devmode + 184, &hz, 4);
    return 1;
}
#endif

#ifdef KERNEL32
#define INVALID_HANDLE_VALUE ((void *)-1)

struct drive { uint8_t log[512]; };

/* \\.\PhysicalDriveN opens when the laptop has PhysicalDriveN-health.hex: 512 hex bytes. */
void *CreateFileW(const WCHAR *name, uint32_t access, uint32_t share, void *security,
                  uint32_t creation, uint32_t flags, void *template_file)
{
    char path[512], file[64];
    int number, i;
    unsigned byte;
    struct drive *d;
    FILE *f;
    narrow(name, path, sizeof path);
    if (sscanf(path, "\\\\.\\PhysicalDrive%d", &number) != 1) return INVALID_HANDLE_VALUE;
    snprintf(file, sizeof file, "PhysicalDrive%d-health.hex", number);
    if (!(f = laptop_file(file))) return INVALID_HANDLE_VALUE;
    d = calloc(1, sizeof *d);
    for (i = 0; i < 512 && fscanf(f, "%2x", &byte) == 1; i++) d->log[i] = (uint8_t)byte;
    fclose(f);
    if (i < 512) { free(d); return INVALID_HANDLE_VALUE; }
    return d;
}

/* Answers IOCTL_STORAGE_QUERY_PROPERTY for the NVMe health log page only: the reply is
 * STORAGE_PROTOCOL_DATA_DESCRIPTOR (Version, Size, the protocol data) followed by the log. */
BOOL DeviceIoControl(void *handle, uint32_t code, void *in, uint32_t in_size, void *out,
                     uint32_t out_size, uint32_t *returned, void *overlapped)
{
    uint32_t query[12], reply[12];
    struct drive *d = handle;
    if (code != 0x2D1400 || in_size < 48 || out_size < 48 + 512) return 0;
    memcpy(query, in, 48);
    /* StorageDeviceProtocolSpecificProperty, ProtocolTypeNvme, NVMeDataTypeLogPage, page 2. */
    if (query[0] != 50 || query[2] != 3 || query[3] != 2 || query[4] != 2) return 0;
    reply[0] = reply[1] = 48;
    memcpy(reply + 2, query + 2, 40);
    reply[6] = 40;
    reply[7] = 512;
    memcpy(out, reply, 48);
    memcpy((uint8_t *)out + 48, d->log, 512);
    if (returned) *returned = 48 + 512;
    return 1;
}

BOOL CloseHandle(void *handle)
{
    free(handle);
    return 1;
}
#endif

#ifdef OLE32
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;

static const GUID CLSID_SystemDeviceEnum = { 0x62BE5D10, 0x60EB, 0x11D0, { 0xBD, 0x3B, 0x00, 0xA0, 0xC9, 0x11, 0xCE, 0x86 } };
static const GUID IID_IUnknown = { 0x00000000, 0x0000, 0x0000, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_ICreateDevEnum = { 0x29840822, 0x5B84, 0x11D0, { 0xBD, 0x3B, 0x00, 0xA0, 0xC9, 0x11, 0xCE, 0x86 } };

struct dev_enum;
struct dev_enum_vtbl
{
    int32_t (*QueryInterface)(struct dev_enum *, const GUID *, void **);
    uint32_t (*AddRef)(struct dev_enum *);
    uint32_t (*Release)(struct dev_enum *);
    int32_t (*CreateClassEnumerator)(struct dev_enum *, const GUID *, void **, uint32_t);
};
struct dev_enum { const struct dev_enum_vtbl *vtbl; uint32_t refs; };

static int32_t QueryInterface(struct dev_enum *self, const GUID *iid, void **out)
{
    if (memcmp(iid, &IID_IUnknown, sizeof(GUID)) && memcmp(iid, &IID_ICreateDevEnum, sizeof(GUID)))
    {
        *out = NULL;
        return (int32_t)0x80004002; /* E_NOINTERFACE */
    }
    self->refs++;
    *out = self;
    return 0;
}

static uint32_t AddRef(struct dev_enum *self) { return ++self->refs; }

static uint32_t Release(struct dev_enum *self)
{
    uint32_t refs = --self->refs;
    if (refs == 0) free(self);
    return refs;
}

/* Mono can't marshal IEnumMoniker.Next's moniker array back, so no category lists devices:
 * S_FALSE with no enumerator, as DirectShow answers for an empty category. */
static int32_t CreateClassEnumerator(struct dev_enum *self, const GUID *category, void **out, uint32_t flags)
{
    *out = NULL;
    return 1;
}

static const struct dev_enum_vtbl dev_enum_vtbl = { QueryInterface, AddRef, Release, CreateClassEnumerator };

int32_t CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **out)
{
    struct dev_enum *e;
    *out = NULL;
    if (memcmp(clsid, &CLSID_SystemDeviceEnum, sizeof(GUID))) return (int32_t)0x80040154; /* REGDB_E_CLASSNOTREG */
    e = calloc(1, sizeof *e);
    e->vtbl = &dev_enum_vtbl;
    e->refs = 1;
    if (QueryInterface(e, iid, out)) { free(e); return (int32_t)0x80004002; }
    e->refs--;
    return 0;
}
#endif
