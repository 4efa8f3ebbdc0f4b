/* Stand-in for the Windows user32.dll calls that Program and MainForm declare: no window manager is
   reached, and each returns what "nothing done" means for that call. */
#include <stddef.h>

void *FindWindow(const char *class_name, const char *window_name) { return NULL; }
int ShowWindow(void *hwnd, int cmd_show) { return 0; }
void SwitchToThisWindow(void *hwnd, int alt_tab) { }
int ReleaseCapture(void) { return 0; }
int SendMessage(void *hwnd, int msg, int wparam, int lparam) { return 0; }
int CallNextHookEx(int hook, int code, int wparam, void *lparam) { return 0; }
