/* Stand-in for the Windows user32.dll calls of SyncApp's Program.cs (SetForegroundWindow,
   ShowWindowAsync, IsIconic, SetFocus). Mono's windows are X windows that these cannot reach, so
   they report success and change nothing. */
#include <stdint.h>

int SetForegroundWindow(void *hwnd) { return hwnd != 0; }
int ShowWindowAsync(void *hwnd, int cmd) { (void)cmd; return hwnd != 0; }
int IsIconic(void *hwnd) { (void)hwnd; return 0; }
void *SetFocus(void *hwnd) { return hwnd; }
