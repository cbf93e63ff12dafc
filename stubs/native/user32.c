/* Stand-in for user32.dll: EnumDisplayDevicesW, the only user32 call that runs headless. It
   reports two displays attached to the desktop (the first primary) and one that is not. */
#include <string.h>
#include "display.h"

static const struct { const char *name, *adapter; uint32_t flags; } devices[] = {
    { "\\\\.\\DISPLAY1", "Stand-in Display Adapter", DISPLAY_DEVICE_ATTACHED_TO_DESKTOP | DISPLAY_DEVICE_PRIMARY_DEVICE },
    { "\\\\.\\DISPLAY2", "Stand-in Display Adapter", DISPLAY_DEVICE_ATTACHED_TO_DESKTOP },
    { "\\\\.\\DISPLAY3", "Stand-in Display Adapter", 0 },
};

static void widen(const char *s, uint16_t *out, int size)
{
    int i = 0;
    for (; i < size - 1 && s[i]; i++) out[i] = (uint16_t)(unsigned char)s[i];
    out[i] = 0;
}

int EnumDisplayDevicesW(const uint16_t *device, uint32_t devNum, DISPLAY_DEVICEW *dd, uint32_t flags)
{
    (void)flags;
    /* Only the adapter list is stood in for, not the monitors under one adapter. */
    if (device || !dd || dd->cb < sizeof *dd) return 0;
    if (devNum >= sizeof devices / sizeof devices[0]) return 0;
    uint32_t cb = dd->cb;
    memset(dd, 0, sizeof *dd);
    dd->cb = cb;
    widen(devices[devNum].name, dd->DeviceName, 32);
    widen(devices[devNum].adapter, dd->DeviceString, 128);
    dd->StateFlags = devices[devNum].flags;
    return 1;
}
