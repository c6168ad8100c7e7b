/* Stand-in for one simulated wired Xbox pad: the setupapi.dll, kernel32.dll and xinput1_4.dll
   functions that AlnoMex Connect and Firmware-Host import, answering as the pad, its driver and
   XInput would. Built as one shared library; see README (stand-ins). */
#define _GNU_SOURCE
#include <errno.h>
#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } Guid;
typedef struct { int32_t size; Guid cls; int32_t flags; void *reserved; } InterfaceData;
typedef struct { uint32_t packet; uint16_t buttons; uint8_t lt, rt; int16_t lx, ly, rx, ry; } PadState;

#define PAD_HANDLE 0x7AD00000L
#define GIP_HANDLE 0x7AE00000L
#define EVENT_HANDLE 0x7AF00000L
#define GIP_SLOTS 256

static uint8_t sticks[16], triggers[8];
static int blocks_ready, gip_used[GIP_SLOTS], gip_state[GIP_SLOTS];
static long last_read = -100000, capture_start, moved, commit_time = -100000;
static int present[6];

static long now_ms(void) { struct timespec t; clock_gettime(CLOCK_MONOTONIC, &t); return t.tv_sec * 1000L + t.tv_nsec / 1000000; }
static const char *env(const char *name, const char *fallback) { const char *v = getenv(name); return v && *v ? v : fallback; }
static int pad_count(void) { return atoi(env("STUB_PAD_COUNT", "1")); }
static int pad_pid(void) { return (int)strtol(env("STUB_PAD_PID", "02EA"), NULL, 16); }
static void numbers(const char *name, const char *fallback, int *out, int n)
{
    const char *p = env(name, fallback);
    for (int i = 0; i < n; i++) { out[i] = (int)strtol(p, (char **)&p, 10); if (*p == ',') p++; }
}
static void put16(uint8_t *b, int v) { b[0] = v & 0xFF; b[1] = (v >> 8) & 0xFF; }
static void fill(uint8_t *block, int axes, int high, int low) { for (int i = 0; i < axes; i++) { put16(block + i * 4, high); put16(block + i * 4 + 2, low); } }
static void ready_blocks(void) { if (!blocks_ready) { fill(sticks, 4, 3900, 200); fill(triggers, 2, 3800, 300); blocks_ready = 1; } }

static void pad_path(int pad, const Guid *g, char *out, size_t size)
{
    char serial[64]; snprintf(serial, sizeof serial, "%s", env("STUB_PAD_SERIAL", "3039373330303937"));
    if (pad > 0) serial[strlen(serial) - 1] = (char)('0' + (serial[strlen(serial) - 1] - '0' + pad) % 10);
    snprintf(out, size, "\\\\?\\usb#vid_045e&pid_%04x#%s#{%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x}", pad_pid(), serial,
        g->a, g->b, g->c, g->d[0], g->d[1], g->d[2], g->d[3], g->d[4], g->d[5], g->d[6], g->d[7]);
}

/* The user does what each step asks: rest for 1500 ms from the start of a capture, then both sticks
   go round and both triggers travel end to end. */
static void rest(int *center, int *ends)
{
    numbers("STUB_PAD_CENTER", "2048,2048,2048,2048", center, 4);
    numbers("STUB_PAD_TRIGGERS", "120,3950", ends, 2);
    memcpy(present, center, 4 * sizeof(int)); present[4] = present[5] = ends[0];
}
static void sample(void)
{
    long now = now_ms();
    int center[4], reach, ends[2];
    rest(center, ends);
    numbers("STUB_PAD_REACH", "1900", &reach, 1);
    if (now - last_read >= 500) { capture_start = now; moved = 0; }
    last_read = now;
    if (now - capture_start < 1500) return;
    double angle = moved * 7.5 * M_PI / 180.0;
    int step = moved % 40, travel = step <= 20 ? step : 40 - step;
    for (int s = 0; s < 2; s++) { present[s * 2] = center[s * 2] + (int)lround(reach * cos(angle)); present[s * 2 + 1] = center[s * 2 + 1] + (int)lround(reach * sin(angle)); }
    present[4] = present[5] = ends[0] + (ends[1] - ends[0]) * travel / 20;
    moved++;
}

static int frame(uint8_t *out, int index, const uint8_t *payload, int n)
{
    out[0] = 0; out[1] = index & 0xFF; out[2] = (index >> 8) & 0xFF; out[3] = (uint8_t)n;
    memcpy(out + 4, payload, n);
    return 4 + n;
}

static int ep0(const uint8_t *packet, uint8_t *out)
{
    int value = packet[11] | packet[12] << 8, index = packet[13] | packet[14] << 8, length = packet[15] | packet[16] << 8;
    const uint8_t *payload = packet + 17;
    uint8_t data[16];
    ready_blocks();
    if (value == 0x0200) return 0;
    if (index == 0x1000 || index == 0x0F01)
    {
        sample();
        int first = value == 0x1004 ? 0 : 4, count = value == 0x1004 ? 4 : 2;
        for (int i = 0; i < count; i++) put16(data + i * 2, present[first + i]);
        return frame(out, index, data, count * 2);
    }
    if (index == 0x1001 || index == 0x0F02) { data[0] = now_ms() - commit_time < 300; return frame(out, index, data, 1); }
    if (index == 0x1002) return frame(out, index, sticks, 16);
    if (index == 0x0F03) return frame(out, index, triggers, 8);
    if (index == 0x1003 || index == 0x0F06)
    {
        memcpy(index == 0x1003 ? sticks : triggers, payload, length);
        if (value == 0x1004 || value == 0x0F04) { commit_time = now_ms(); return frame(out, index, data, 0); }
        return 0;
    }
    return -1;
}

static int wide_equals(const uint16_t *w, const char *s)
{
    for (; *w && *s; w++, s++)
    {
        int a = *w < 128 ? *w : -1, b = (unsigned char)*s;
        if (a >= 'A' && a <= 'Z') a += 32;
        if (b >= 'A' && b <= 'Z') b += 32;
        if (a != b) return 0;
    }
    return *w == 0 && *s == 0;
}

/* setupapi.dll */
void *SetupDiGetClassDevs(const Guid *guid, const uint16_t *name, void *parent, uint32_t flags)
{
    Guid *set = malloc(sizeof(Guid)); *set = *guid; return set;
}
int SetupDiEnumDeviceInterfaces(void *set, void *data, const Guid *guid, uint32_t index, InterfaceData *item)
{
    if ((int)index >= pad_count()) { errno = 259; return 0; }
    item->cls = *guid; item->reserved = (void *)(intptr_t)(index + 1);
    return 1;
}
int SetupDiGetDeviceInterfaceDetail(void *set, InterfaceData *item, void *detail, uint32_t length, uint32_t *needed, void *info)
{
    char path[256]; pad_path((int)(intptr_t)item->reserved - 1, (Guid *)set, path, sizeof path);
    uint32_t size = 4 + (uint32_t)(strlen(path) + 1) * 2;
    if (needed) *needed = size;
    if (!detail || length < size) { errno = 122; return 0; }
    uint16_t *w = (uint16_t *)((uint8_t *)detail + 4);
    for (size_t i = 0; i <= strlen(path); i++) w[i] = (uint8_t)path[i];
    return 1;
}
int SetupDiDestroyDeviceInfoList(void *set) { free(set); return 1; }

/* kernel32.dll */
void *CreateFile(const uint16_t *path, uint32_t access, uint32_t share, void *security, uint32_t mode, uint32_t flags, void *template)
{
    if (wide_equals(path, "\\\\.\\XboxGIP"))
        for (int i = 0; i < GIP_SLOTS; i++) if (!gip_used[i]) { gip_used[i] = 1; gip_state[i] = 0; return (void *)(GIP_HANDLE + i); }
    for (int pad = 0; pad < pad_count(); pad++)
    {
        char prefix[256]; Guid none = { 0 }; pad_path(pad, &none, prefix, sizeof prefix);
        *strrchr(prefix, '#') = 0;
        uint16_t head[256]; int n = (int)strlen(prefix), i;
        for (i = 0; i < n && path[i]; i++) head[i] = path[i];
        head[i] = 0;
        if (i == n && path[n] == '#' && wide_equals(head, prefix)) return (void *)(PAD_HANDLE + pad);
    }
    errno = 2; return (void *)-1L;
}
static int gip_slot(void *h) { long v = (long)h - GIP_HANDLE; return v >= 0 && v < GIP_SLOTS && gip_used[v] ? (int)v : -1; }
int DeviceIoControl(void *h, uint32_t code, void *input, uint32_t inLength, void *output, uint32_t outLength, uint32_t *returned, void *overlapped)
{
    *returned = 0;
    if (code == 0x40001CB8 && (long)h >= PAD_HANDLE && (long)h < PAD_HANDLE + pad_count() && inLength == 81)
    {
        int n = ep0(input, output);
        if (n >= 0) { *returned = (uint32_t)n; return 1; }
        errno = 87; return 0;
    }
    if (code == 0x40001CD0 && gip_slot(h) >= 0) { gip_state[gip_slot(h)] = 1; return 1; }
    errno = 1; return 0;
}
int ReadFile(void *h, uint8_t *buffer, uint32_t length, uint32_t *read, void *overlapped)
{
    int slot = gip_slot(h);
    *read = 0;
    if (slot < 0) { errno = 6; return 0; }
    if (gip_state[slot] != 1 || length < 40) { errno = 997; return 0; }
    int part[4] = { 0 };
    sscanf(env("STUB_PAD_FIRMWARE", "5.17.3202.0"), "%d.%d.%d.%d", &part[0], &part[1], &part[2], &part[3]);
    memset(buffer, 0, 40);
    put16(buffer, 0x7AD0); buffer[8] = 0x02; buffer[12] = 20;
    put16(buffer + 28, 0x045E); put16(buffer + 30, pad_pid());
    for (int i = 0; i < 4; i++) put16(buffer + 32 + i * 2, part[i]);
    gip_state[slot] = 2; *read = 40;
    return 1;
}
void *CreateEvent(void *attributes, int manual, int initial, const uint16_t *name) { return (void *)EVENT_HANDLE; }
uint32_t WaitForSingleObject(void *h, uint32_t timeout) { usleep(timeout * 1000); return 258; }
int GetOverlappedResult(void *h, void *overlapped, uint32_t *returned, int wait) { *returned = 0; errno = 995; return 0; }
int CancelIoEx(void *h, void *overlapped) { return 1; }
int CloseHandle(void *h) { int slot = gip_slot(h); if (slot >= 0) gip_used[slot] = 0; return 1; }
uint32_t SetThreadExecutionState(uint32_t flags) { return 0x80000000u; }

/* xinput1_4.dll */
static int16_t axis(int raw) { int v = (raw - 2048) * 16; return (int16_t)(v < -32768 ? -32768 : v > 32767 ? 32767 : v); }
uint32_t XInputGetState(uint32_t index, PadState *state)
{
    if (index != 0 || pad_count() < 1) return 1167;
    int center[4], ends[2];
    if (now_ms() - last_read >= 500) rest(center, ends);
    memset(state, 0, sizeof *state);
    state->packet = (uint32_t)now_ms();
    state->lt = (uint8_t)(present[4] / 16); state->rt = (uint8_t)(present[5] / 16);
    state->lx = axis(present[0]); state->ly = axis(present[1]); state->rx = axis(present[2]); state->ry = axis(present[3]);
    return 0;
}
uint32_t XInputSetState(uint32_t index, const uint16_t *vibration) { return index == 0 && pad_count() >= 1 ? 0 : 1167; }
