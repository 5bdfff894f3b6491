/*
 * Stand-in for Windows' gdi32.dll, built into libgdi32.so (the programs' .config maps gdi32.dll to it, as
 * Mono otherwise maps it to libgdiplus). Only GetDeviceCaps: a 96 dpi screen whose logical and physical
 * heights are equal, so the programs scale nothing.
 */
#include <stdint.h>

#define LOGPIXELSX 88
#define LOGPIXELSY 90
#define VERTRES 10
#define DESKTOPVERTRES 117

int GetDeviceCaps(intptr_t hdc, int index)
{
    (void)hdc;
    switch (index)
    {
    case LOGPIXELSX:
    case LOGPIXELSY:
        return 96;
    case VERTRES:
    case DESKTOPVERTRES:
        return 768;
    default:
        return 0;
    }
}
