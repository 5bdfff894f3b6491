/*
 * Stand-in for Windows' user32.dll, built into libuser32.so. Only the entry points the programs call:
 * there is no Windows window manager here, so the cursor is the default one (LoadCursorFromFile answers 0),
 * no other program's window is found (FindWindow answers 0), messages and class styles change nothing.
 */
#include <stdint.h>

intptr_t LoadCursorFromFile(const void *fileName) { (void)fileName; return 0; }
intptr_t LoadCursorFromFileW(const void *fileName) { (void)fileName; return 0; }

int SetProcessDPIAware(void) { return 1; }

unsigned int SetClassLong(void *hWnd, int index, unsigned int value) { (void)hWnd; (void)index; (void)value; return 0; }

intptr_t FindWindow(const void *className, const void *windowName) { (void)className; (void)windowName; return 0; }
intptr_t FindWindowW(const void *className, const void *windowName) { (void)className; (void)windowName; return 0; }

intptr_t SendMessage(intptr_t hWnd, unsigned int msg, intptr_t wParam, intptr_t lParam) { (void)hWnd; (void)msg; (void)wParam; (void)lParam; return 0; }
intptr_t SendMessageW(intptr_t hWnd, unsigned int msg, intptr_t wParam, intptr_t lParam) { (void)hWnd; (void)msg; (void)wParam; (void)lParam; return 0; }
