/* Stand-in for Magnification.dll: the full-screen colour effect. It keeps the last colour matrix
   set, and refuses one while the API is not initialised, as Windows does. */
#include <string.h>

typedef struct { float transform[25]; } MAGCOLOREFFECT;

static int sessions;
static MAGCOLOREFFECT effect = { { 1,0,0,0,0, 0,1,0,0,0, 0,0,1,0,0, 0,0,0,1,0, 0,0,0,0,1 } };

int MagInitialize(void) { sessions++; return 1; }

int MagUninitialize(void)
{
    if (sessions == 0) return 0;
    sessions--;
    return 1;
}

int MagSetFullscreenColorEffect(const MAGCOLOREFFECT *e)
{
    if (sessions == 0 || !e) return 0;
    memcpy(&effect, e, sizeof effect);
    return 1;
}
