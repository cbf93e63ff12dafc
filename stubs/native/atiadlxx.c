/* Stand-in for AMD's atiadlxx.dll: the eight ADL_ calls that Adl makes. One active adapter
   drives every display the user32 stand-in reports attached, and each display keeps its own
   saturation (0..200, default 100). Display lists are allocated through the caller's callback,
   as the driver does, and the records are laid out as Adl's structs. */
#include <stdint.h>
#include <string.h>
#include "display.h"

#define ADL_OK 0
#define ADL_ERR (-1)
#define ADL_ERR_NOT_INIT (-2)
#define ADL_ERR_INVALID_PARAM (-3)
#define ADL_MAX_PATH 256
#define ADL_DISPLAY_COLOR_SATURATION 4
#define MAX_DISPLAYS 8
#define SAT_MIN 0
#define SAT_MAX 200
#define SAT_DEFAULT 100

typedef struct {
    int iSize, iAdapterIndex;
    char strUDID[ADL_MAX_PATH];
    int iBusNumber, iDeviceNumber, iFunctionNumber, iVendorID;
    char strAdapterName[ADL_MAX_PATH], strDisplayName[ADL_MAX_PATH];
    int iPresent, iExist;
    char strDriverPath[ADL_MAX_PATH], strDriverPathExt[ADL_MAX_PATH], strPNPString[ADL_MAX_PATH];
    int iOSDisplayIndex;
} AdapterInfo;

typedef struct {
    int iDisplayLogicalIndex, iDisplayPhysicalIndex, iDisplayLogicalAdapterIndex, iDisplayPhysicalAdapterIndex;
} ADLDisplayID;

typedef struct {
    ADLDisplayID displayID;
    int iDisplayControllerIndex;
    char strDisplayName[ADL_MAX_PATH], strDisplayManufacturerName[ADL_MAX_PATH];
    int iDisplayType, iDisplayOutputType, iDisplayConnector, iDisplayInfoMask, iDisplayInfoValue;
} ADLDisplayInfo;

typedef void *(*AllocCallback)(int size);

static AllocCallback alloc;
static int saturation[MAX_DISPLAYS];
static int saturation_set[MAX_DISPLAYS];

static int displays(void)
{
    int n = attached_count();
    return n < MAX_DISPLAYS ? n : MAX_DISPLAYS;
}

int ADL_Main_Control_Create(AllocCallback callback, int enumConnectedAdapters)
{
    (void)enumConnectedAdapters;
    if (!callback) return ADL_ERR_INVALID_PARAM;
    alloc = callback;
    return ADL_OK;
}

int ADL_Main_Control_Destroy(void) { alloc = 0; return ADL_OK; }

int ADL_Adapter_NumberOfAdapters_Get(int *count)
{
    if (!alloc) return ADL_ERR_NOT_INIT;
    if (!count) return ADL_ERR_INVALID_PARAM;
    *count = 1;
    return ADL_OK;
}

int ADL_Adapter_AdapterInfo_Get(AdapterInfo *info, int size)
{
    DISPLAY_DEVICEW dd;
    if (!alloc) return ADL_ERR_NOT_INIT;
    if (!info || size < (int)sizeof *info) return ADL_ERR_INVALID_PARAM;
    memset(info, 0, sizeof *info);
    info->iSize = sizeof *info;
    info->iAdapterIndex = 0;
    info->iVendorID = 1002;
    info->iPresent = info->iExist = 1;
    strcpy(info->strAdapterName, "Stand-in AMD Adapter");
    if (attached_display(0, &dd)) narrow(dd.DeviceName, info->strDisplayName, ADL_MAX_PATH);
    return ADL_OK;
}

int ADL_Adapter_Active_Get(int adapter, int *status)
{
    if (!alloc) return ADL_ERR_NOT_INIT;
    if (adapter != 0 || !status) return ADL_ERR_INVALID_PARAM;
    *status = 1;
    return ADL_OK;
}

int ADL_Display_DisplayInfo_Get(int adapter, int *count, ADLDisplayInfo **info, int forceDetect)
{
    (void)forceDetect;
    if (!alloc) return ADL_ERR_NOT_INIT;
    if (adapter != 0 || !count || !info) return ADL_ERR_INVALID_PARAM;
    int n = displays();
    ADLDisplayInfo *list = alloc(n * (int)sizeof *list);
    if (!list) return ADL_ERR;
    memset(list, 0, n * sizeof *list);
    for (int i = 0; i < n; i++) {
        DISPLAY_DEVICEW dd;
        list[i].displayID.iDisplayLogicalIndex = list[i].displayID.iDisplayPhysicalIndex = i;
        list[i].iDisplayControllerIndex = i;
        list[i].iDisplayInfoMask = list[i].iDisplayInfoValue = 3; /* connected | mapped */
        if (attached_display(i, &dd)) narrow(dd.DeviceName, list[i].strDisplayName, ADL_MAX_PATH);
    }
    *count = n;
    *info = list;
    return ADL_OK;
}

int ADL_Display_Color_Get(int adapter, int display, int type, int *current, int *def, int *min, int *max, int *step)
{
    if (!alloc) return ADL_ERR_NOT_INIT;
    if (adapter != 0 || display < 0 || display >= displays() || type != ADL_DISPLAY_COLOR_SATURATION) return ADL_ERR_INVALID_PARAM;
    if (!current || !def || !min || !max || !step) return ADL_ERR_INVALID_PARAM;
    *current = saturation_set[display] ? saturation[display] : SAT_DEFAULT;
    *def = SAT_DEFAULT; *min = SAT_MIN; *max = SAT_MAX; *step = 1;
    return ADL_OK;
}

int ADL_Display_Color_Set(int adapter, int display, int type, int current)
{
    if (!alloc) return ADL_ERR_NOT_INIT;
    if (adapter != 0 || display < 0 || display >= displays() || type != ADL_DISPLAY_COLOR_SATURATION) return ADL_ERR_INVALID_PARAM;
    if (current < SAT_MIN || current > SAT_MAX) return ADL_ERR_INVALID_PARAM;
    saturation[display] = current;
    saturation_set[display] = 1;
    return ADL_OK;
}
