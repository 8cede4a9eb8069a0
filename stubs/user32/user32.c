/* Stand-in for Windows' user32.dll, built into libuser32.so: the two calls the launcher makes when
   its top bar is pressed, so that the press does not end the program under Mono. It moves nothing. */
#include <stdint.h>

int ReleaseCapture(void) { return 1; }

intptr_t SendMessage(void *hWnd, int msg, intptr_t wParam, intptr_t lParam) { return 0; }
