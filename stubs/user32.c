/* Stand-in for Windows' user32.dll on other systems (built into libuser32.so for Mono):
   accepts the three calls that Native declares. No global hotkey exists, so none fires. */
int RegisterHotKey(void *hWnd, int id, int fsModifiers, int vk) { return 1; }
int UnregisterHotKey(void *hWnd, int id) { return 1; }
int SetProcessDPIAware(void) { return 1; }
