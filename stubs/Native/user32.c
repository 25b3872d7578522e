/*
 * Stand-in for the user32.dll functions that ZENUpdateWatcher calls (WindowsDesktop,
 * MessageBoxCloser, Form1), on a Linux host whose desktop is the X display named by DISPLAY.
 * The watcher's windows are Mono's own X11 windows, not native windows of a thread, so no
 * native dialog window belongs to any thread here. There is no lock screen: the input desktop
 * can be opened whenever the X display's socket is there.
 */
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define ERROR_INVALID_WINDOW_HANDLE 1400
#define ERROR_ACCESS_DENIED 5

typedef int (*EnumThreadWndProc)(void *hwnd, void *lParam);

/* The desktop that receives input: the X display of DISPLAY (":N" or ":N.S"), if its server runs. */
void *OpenInputDesktop(int flags, int inherit, int desiredAccess)
{
    const char *display = getenv("DISPLAY");
    char socketPath[64];
    int number;
    if (display == NULL || sscanf(display, ":%d", &number) != 1)
    {
        errno = ERROR_ACCESS_DENIED;
        return NULL;
    }
    snprintf(socketPath, sizeof socketPath, "/tmp/.X11-unix/X%d", number);
    if (access(socketPath, F_OK) != 0)
    {
        errno = ERROR_ACCESS_DENIED;
        return NULL;
    }
    int *desktop = malloc(sizeof(int));
    *desktop = number;
    return desktop;
}

int CloseDesktop(void *desktop)
{
    free(desktop);
    return 1;
}

/* Calls back for each native window of the thread; there are none, which Windows reports as FALSE. */
int EnumThreadWindows(int threadId, EnumThreadWndProc callback, void *lParam)
{
    return 0;
}

/* No native window handle is valid here. */
int GetClassName(void *hwnd, char *className, int maxCount)
{
    if (className != NULL && maxCount > 0)
        className[0] = '\0';
    errno = ERROR_INVALID_WINDOW_HANDLE;
    return 0;
}

void *SendMessage(void *hwnd, int msg, void *wParam, void *lParam)
{
    return NULL;
}

/* Nothing keeps a process from bringing its window to the front on an X display. */
int AllowSetForegroundWindow(int processId)
{
    return 1;
}
