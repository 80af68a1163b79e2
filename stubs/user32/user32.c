/* Stand-in for the Windows host's user32.dll, built as libuser32.so for runs under Mono.
 * Only the functions IrisUserAgent imports; there is no Windows session, taskbar or keyboard hook here. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <time.h>

typedef struct { uint32_t cbSize; uint32_t dwTime; } LASTINPUTINFO;

/* Logging off cannot be done here: say on stderr that the Windows session would log off now. */
int ExitWindowsEx(int flags, int reason)
{
    fprintf(stderr, "ExitWindowsEx(flags=%d, reason=%d): the Windows session would log off now.\n", flags, reason);
    fflush(stderr);
    return 1;
}

int SetForegroundWindow(void *hWnd) { return hWnd != NULL; }
void *SetFocus(void *hWnd) { return hWnd; }
void mouse_event(uint32_t flags, uint32_t dx, uint32_t dy, uint32_t buttons, uintptr_t extra) { }

/* The last input was USER32_IDLE_SECONDS ago (default: a second ago, as Mono's Environment.TickCount lags the clock by a few ms). */
int GetLastInputInfo(LASTINPUTINFO *info)
{
    struct timespec ts;
    const char *idle = getenv("USER32_IDLE_SECONDS");
    clock_gettime(CLOCK_MONOTONIC, &ts);
    info->dwTime = (uint32_t)(ts.tv_sec * 1000 + ts.tv_nsec / 1000000) - (idle ? (uint32_t)atoi(idle) * 1000 : 1000);
    return 1;
}

/* No taskbar: there is no window to find, so showing or hiding it does nothing. */
void *FindWindow(const char *className, const char *windowName) { return NULL; }
int ShowWindow(void *hWnd, int nCmdShow) { return 0; }

/* No low-level keyboard hook: the handle only pairs SetWindowsHookEx with UnhookWindowsHookEx. */
void *SetWindowsHookEx(int idHook, void *proc, void *hMod, uint32_t threadId) { return (void *)(intptr_t)idHook; }
int UnhookWindowsHookEx(void *hhk) { return hhk != NULL; }
intptr_t CallNextHookEx(void *hhk, int nCode, intptr_t wParam, intptr_t lParam) { return 0; }
