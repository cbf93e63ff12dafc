/* Stand-in for Windows' display device record (DISPLAY_DEVICEW), shared by the native stand-ins
   so that gdi32, nvapi64 and atiadlxx see the same displays as the user32 stand-in reports. */
#ifndef STUB_DISPLAY_H
#define STUB_DISPLAY_H
#include <stdint.h>

#define DISPLAY_DEVICE_ATTACHED_TO_DESKTOP 0x1
#define DISPLAY_DEVICE_PRIMARY_DEVICE 0x4

typedef struct {
    uint32_t cb;
    uint16_t DeviceName[32];
    uint16_t DeviceString[128];
    uint32_t StateFlags;
    uint16_t DeviceID[128];
    uint16_t DeviceKey[128];
} DISPLAY_DEVICEW;

int EnumDisplayDevicesW(const uint16_t *device, uint32_t devNum, DISPLAY_DEVICEW *dd, uint32_t flags);

/* Copies the n-th display attached to the desktop into dd; 0 when there is none. */
static inline int attached_display(int n, DISPLAY_DEVICEW *dd)
{
    for (uint32_t i = 0; ; i++) {
        dd->cb = sizeof *dd;
        if (!EnumDisplayDevicesW(0, i, dd, 0)) return 0;
        if ((dd->StateFlags & DISPLAY_DEVICE_ATTACHED_TO_DESKTOP) && n-- == 0) return 1;
    }
}

static inline int attached_count(void)
{
    DISPLAY_DEVICEW dd;
    int n = 0;
    while (attached_display(n, &dd)) n++;
    return n;
}

/* UTF-16 to ASCII, for names that are plain ASCII. */
static inline void narrow(const uint16_t *w, char *out, int size)
{
    int i = 0;
    for (; i < size - 1 && w[i]; i++) out[i] = (char)w[i];
    out[i] = 0;
}
#endif
