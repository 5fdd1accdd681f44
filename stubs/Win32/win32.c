/* Stand-in for the Windows calls of the add-in (user32, kernel32) and its native logger, for Mono on
 * Linux: a plain stand-in, not Windows. There is no keyboard and no real window: window searches find
 * only the top-level windows made by CreateWindowEx, by class; the foreground window is 0, no window is
 * disabled, hooks and message windows get handles but never receive messages. WriteLogMessage appends
 * "severity message" lines to the file named by the ADDIN_LOG setting, and writes nothing when unset. Built into libuser32.so, libkernel32.so and
 * libpwofficelogger.so, which Mono loads for the DllImports of NativeMethods. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>
#include <sys/syscall.h>

typedef void *HANDLE;
static intptr_t next_handle = 0x1000;

static HANDLE new_handle(void) { return (HANDLE)(next_handle += 4); }

/* Top-level windows made by CreateWindowEx (message-only ones excepted), kept with their class. */
#define MAX_WINDOWS 16
static struct { HANDLE hwnd; uint16_t cls[64]; } windows[MAX_WINDOWS];

static int same_class(const uint16_t *a, const uint16_t *b)
{
    while (*a && *a == *b) ++a, ++b;
    return *a == *b;
}

/* Searches by class only, among the top-level windows after the one given. */
HANDLE FindWindowEx(HANDLE parent, HANDLE after, const uint16_t *cls, const uint16_t *title)
{
    int i = 0;
    while (after && i < MAX_WINDOWS && windows[i++].hwnd != after)
        ;
    for (; !parent && cls && !title && i < MAX_WINDOWS; ++i)
        if (windows[i].hwnd && same_class(windows[i].cls, cls))
            return windows[i].hwnd;
    return 0;
}
uint32_t GetWindowThreadProcessId(HANDLE hwnd, uint32_t *pid) { if (pid) *pid = 0; return 0; }
int IsWindowEnabled(HANDLE hwnd) { return 1; }
int EnableWindow(HANDLE hwnd, int enable) { return 0; }
HANDLE GetParent(HANDLE hwnd) { return 0; }
HANDLE GetForegroundWindow(void) { return 0; }
int SetForegroundWindow(HANDLE hwnd) { return hwnd != 0; }
/* Focus moves to the window given; the answer is that window, as no other had the focus. */
HANDLE SetFocus(HANDLE hwnd) { return hwnd; }
int16_t GetAsyncKeyState(int key) { return 0; }
HANDLE SetWindowsHookEx(int id, void *proc, HANDLE module, uint32_t thread) { return new_handle(); }
int UnhookWindowsHookEx(HANDLE hook) { return hook != 0; }
HANDLE CallNextHookEx(HANDLE hook, int code, HANDLE wparam, HANDLE lparam) { return 0; }
uint16_t RegisterClassEx(const void *wndclass) { return 1; }
HANDLE CreateWindowEx(uint32_t exstyle, const uint16_t *cls, const uint16_t *name, uint32_t style, int x, int y,
                      int w, int h, HANDLE parent, HANDLE menu, HANDLE instance, void *param)
{
    HANDLE hwnd = new_handle();
    for (int i = 0, n; !parent && cls && i < MAX_WINDOWS; ++i)
        if (!windows[i].hwnd)
        {
            for (n = 0; n < 63 && cls[n]; ++n)
                windows[i].cls[n] = cls[n];
            windows[i].cls[n] = 0;
            windows[i].hwnd = hwnd;
            break;
        }
    return hwnd;
}
int DestroyWindow(HANDLE hwnd)
{
    for (int i = 0; hwnd && i < MAX_WINDOWS; ++i)
        if (windows[i].hwnd == hwnd)
            windows[i].hwnd = 0;
    return hwnd != 0;
}
int PostMessage(HANDLE hwnd, uint32_t msg, HANDLE wparam, HANDLE lparam) { return hwnd != 0; }
HANDLE DefWindowProc(HANDLE hwnd, uint32_t msg, HANDLE wparam, HANDLE lparam) { return 0; }
uint32_t GetCurrentProcessId(void) { return (uint32_t)getpid(); }
uint32_t GetCurrentThreadId(void) { return (uint32_t)syscall(SYS_gettid); }
HANDLE GetModuleHandle(const uint16_t *name) { return (HANDLE)0x400000; }

/* The message arrives as UTF-16 and is written as UTF-8. */
void WriteLogMessage(int severity, const uint16_t *message)
{
    const char *name = getenv("ADDIN_LOG");
    FILE *log;
    if (!name || !*name || !(log = fopen(name, "a")))
        return;
    fprintf(log, "%d ", severity);
    for (; message && *message; ++message)
    {
        uint32_t c = *message;
        if (c >= 0xD800 && c < 0xDC00 && message[1] >= 0xDC00 && message[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++message - 0xDC00);
        if (c < 0x80) fputc((int)c, log);
        else if (c < 0x800) { fputc(0xC0 | (c >> 6), log); fputc(0x80 | (c & 0x3F), log); }
        else if (c < 0x10000) { fputc(0xE0 | (c >> 12), log); fputc(0x80 | ((c >> 6) & 0x3F), log); fputc(0x80 | (c & 0x3F), log); }
        else { fputc(0xF0 | (c >> 18), log); fputc(0x80 | ((c >> 12) & 0x3F), log); fputc(0x80 | ((c >> 6) & 0x3F), log); fputc(0x80 | (c & 0x3F), log); }
    }
    fputc('\n', log);
    fclose(log);
}
