/* Stand-in for NVIDIA's nvapi64.dll: nvapi_QueryInterface hands out the seven Digital Vibrance
   functions that NvApi asks for. There is one NVIDIA display per display the user32 stand-in
   reports attached, and each keeps its own level: the Ex calls read and write it in a signed
   range with the default inside, the original calls see the part above the default as 0..63. */
#include <stdint.h>
#include <string.h>
#include <math.h>
#include "display.h"

#define OK 0
#define ERR_INVALID_ARGUMENT (-5)
#define ERR_END_ENUMERATION (-7)
#define ERR_INCOMPATIBLE_STRUCT_VERSION (-9)
#define ERR_API_NOT_INITIALIZED (-4)
#define MAX_DISPLAYS 8
#define HANDLE_BASE 0x4e00
#define EX_MIN (-50)
#define EX_MAX 100
#define EX_DEFAULT 0

typedef struct { uint32_t version, current, min, max; } DvcInfo;
typedef struct { uint32_t version; int32_t current, min, max, def; } DvcInfoEx;

static int initialized;
static int32_t level[MAX_DISPLAYS];   /* every display starts at the default, 0 */

static int display_of(void *handle)
{
    intptr_t i = (intptr_t)handle - HANDLE_BASE;
    return (initialized && i >= 0 && i < attached_count() && i < MAX_DISPLAYS) ? (int)i : -1;
}

static int Initialize(void) { initialized = 1; return OK; }

static int EnumNvidiaDisplayHandle(uint32_t index, void **handle)
{
    if (!initialized) return ERR_API_NOT_INITIALIZED;
    if (!handle) return ERR_INVALID_ARGUMENT;
    if (index >= (uint32_t)attached_count() || index >= MAX_DISPLAYS) return ERR_END_ENUMERATION;
    *handle = (void *)(intptr_t)(HANDLE_BASE + index);
    return OK;
}

static int GetAssociatedNvidiaDisplayName(void *handle, char name[64])
{
    DISPLAY_DEVICEW dd;
    int i = display_of(handle);
    if (i < 0 || !name || !attached_display(i, &dd)) return ERR_INVALID_ARGUMENT;
    memset(name, 0, 64);
    narrow(dd.DeviceName, name, 64);
    return OK;
}

static int GetDVCInfoEx(void *handle, uint32_t output, DvcInfoEx *info)
{
    int i = display_of(handle);
    (void)output;
    if (i < 0 || !info) return ERR_INVALID_ARGUMENT;
    if (info->version != (sizeof *info | 0x10000)) return ERR_INCOMPATIBLE_STRUCT_VERSION;
    info->current = level[i]; info->min = EX_MIN; info->max = EX_MAX; info->def = EX_DEFAULT;
    return OK;
}

static int SetDVCLevelEx(void *handle, uint32_t output, DvcInfoEx *info)
{
    int i = display_of(handle);
    (void)output;
    if (i < 0 || !info) return ERR_INVALID_ARGUMENT;
    if (info->version != (sizeof *info | 0x10000)) return ERR_INCOMPATIBLE_STRUCT_VERSION;
    if (info->current < EX_MIN || info->current > EX_MAX) return ERR_INVALID_ARGUMENT;
    level[i] = info->current;
    return OK;
}

static int GetDVCInfo(void *handle, uint32_t output, DvcInfo *info)
{
    int i = display_of(handle);
    (void)output;
    if (i < 0 || !info) return ERR_INVALID_ARGUMENT;
    if (info->version != (sizeof *info | 0x10000)) return ERR_INCOMPATIBLE_STRUCT_VERSION;
    int32_t above = level[i] > EX_DEFAULT ? level[i] - EX_DEFAULT : 0;
    info->current = (uint32_t)lround(above * 63.0 / (EX_MAX - EX_DEFAULT));
    info->min = 0; info->max = 63;
    return OK;
}

static int SetDVCLevel(void *handle, uint32_t output, uint32_t raw)
{
    int i = display_of(handle);
    (void)output;
    if (i < 0 || raw > 63) return ERR_INVALID_ARGUMENT;
    level[i] = EX_DEFAULT + (int32_t)lround(raw * (EX_MAX - EX_DEFAULT) / 63.0);
    return OK;
}

void *nvapi_QueryInterface(uint32_t id)
{
    switch (id) {
    case 0x0150E828: return (void *)Initialize;
    case 0x9ABDD40D: return (void *)EnumNvidiaDisplayHandle;
    case 0x22A78B05: return (void *)GetAssociatedNvidiaDisplayName;
    case 0x4085DE45: return (void *)GetDVCInfo;
    case 0x172409B4: return (void *)SetDVCLevel;
    case 0x0E45002D: return (void *)GetDVCInfoEx;
    case 0x4A82C2B1: return (void *)SetDVCLevelEx;
    default: return 0;
    }
}
