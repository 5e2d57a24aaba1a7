/* Stand-in for the Windows DLLs dwmapi, uxtheme and user32, for running the launcher under
   Mono off Windows. Built into libdwmapi.so, libuxtheme.so and libuser32.so; each call does
   nothing: no dark title bar, no dark scrollbars, and PrintWindow leaves the snapshot blank. */

int DwmSetWindowAttribute(void *hwnd, int attr, int *val, int size) { return 0; }

int SetWindowTheme(void *hwnd, const void *app, const void *idList) { return 0; }

int PrintWindow(void *hwnd, void *hdc, unsigned flags) { return 0; }
