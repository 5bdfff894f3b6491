/*
 * Stand-in for Windows' user32.dll, built into libuser32.so. Only the entry points the programs reach:
 * there is no Windows window manager here, so the cursor is the default one (LoadCursorFromFile answers 0)
 * and class styles change nothing.
 */
#include <stdint.h>

intptr_t LoadCursorFromFile(const void *fileName) { (void)fileName; return 0; }

int SetProcessDPIAware(void) { return 1; }

unsigned int SetClassLong(void *hWnd, int index, unsigned int value) { (void)hWnd; (void)index; (void)value; return 0; }
