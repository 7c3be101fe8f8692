/* Stand-in for Windows' user32.dll where there is none (Mono on Linux and macOS).
   It holds only the two calls that App makes, and registers no hotkey: RegisterHotKey
   returns 0 (FALSE), as user32 does when a hotkey cannot be registered, so Ctrl+Alt+C
   does nothing here. Built as libuser32.dll.so beside QuareDex.exe, where Mono looks. */
int RegisterHotKey(void *hwnd, int id, unsigned int mods, unsigned int vk) { return 0; }
int UnregisterHotKey(void *hwnd, int id) { return 0; }
