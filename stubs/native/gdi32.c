/* Stand-in for gdi32.dll: display DCs and their gamma ramps. A DC opens only for a display that
   the user32 stand-in reports attached; each display keeps its own ramp, the identity at first. */
#include <stdint.h>
#include <string.h>
#include "display.h"

#define MAX_DISPLAYS 8
#define DC_BASE 0x6d00

static uint16_t ramps[MAX_DISPLAYS][768];
static int ramp_set[MAX_DISPLAYS];

static int same(const uint16_t *a, const uint16_t *b)
{
    for (; *a && *b; a++, b++) if (*a != *b) return 0;
    return *a == *b;
}

static int dc_index(void *hdc)
{
    intptr_t i = (intptr_t)hdc - DC_BASE;
    return (i >= 0 && i < attached_count() && i < MAX_DISPLAYS) ? (int)i : -1;
}

static uint16_t *ramp_of(int i)
{
    if (!ramp_set[i]) {
        for (int v = 0; v < 256; v++) ramps[i][v] = ramps[i][256 + v] = ramps[i][512 + v] = (uint16_t)(v * 257);
        ramp_set[i] = 1;
    }
    return ramps[i];
}

void *CreateDC(const uint16_t *driver, const uint16_t *device, const uint16_t *output, void *init)
{
    (void)output; (void)init;
    const uint16_t *name = device ? device : driver;
    DISPLAY_DEVICEW dd;
    if (!name) return 0;
    for (int i = 0; i < MAX_DISPLAYS && attached_display(i, &dd); i++)
        if (same(dd.DeviceName, name)) return (void *)(intptr_t)(DC_BASE + i);
    return 0;
}

int DeleteDC(void *hdc) { return dc_index(hdc) >= 0; }

int GetDeviceGammaRamp(void *hdc, uint16_t *ramp)
{
    int i = dc_index(hdc);
    if (i < 0 || !ramp) return 0;
    memcpy(ramp, ramp_of(i), sizeof ramps[0]);
    return 1;
}

int SetDeviceGammaRamp(void *hdc, const uint16_t *ramp)
{
    int i = dc_index(hdc);
    if (i < 0 || !ramp) return 0;
    memcpy(ramp_of(i), ramp, sizeof ramps[0]);
    return 1;
}
