/*
 * Stand-in for Windows' user32.dll, for running the agent under Mono on an X display.
 * Mono loads it as libuser32.so through LD_LIBRARY_PATH. It answers the four calls that
 * MonitorService makes, from the display in $DISPLAY:
 *   GetForegroundWindow       - the window holding the X input focus (none for the root)
 *   GetWindowThreadProcessId  - its _NET_WM_PID, looked up on it and then on its parents
 *   GetWindowTextW            - its name (XFetchName, ISO 8859-1), as UTF-16
 *   GetLastInputInfo          - the X idle time, against the monotonic clock in ms (TickCount)
 * Build: gcc -shared -fPIC -o libuser32.so user32.c -lX11 -lXss
 */
#include <stdint.h>
#include <time.h>
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/extensions/scrnsaver.h>

typedef struct { uint32_t cbSize; uint32_t dwTime; } LASTINPUTINFO;

static Display *display;
static XErrorHandler previous_handler;

/* A window may be gone by the time it is asked about: ignore errors on this connection. */
static int ignore_own_errors(Display *d, XErrorEvent *e)
{
    return d == display ? 0 : previous_handler(d, e);
}

static Display *open_display(void)
{
    if (!display && (display = XOpenDisplay(NULL)))
        previous_handler = XSetErrorHandler(ignore_own_errors);
    return display;
}

static Window parent_of(Window w)
{
    Window root, parent = None, *children = NULL;
    unsigned int count;
    if (!XQueryTree(display, w, &root, &parent, &children, &count))
        return None;
    if (children)
        XFree(children);
    return parent == root ? None : parent;
}

void *GetForegroundWindow(void)
{
    Window focus = None;
    int revert;
    if (!open_display())
        return NULL;
    XGetInputFocus(display, &focus, &revert);
    if (focus == None || focus == PointerRoot || focus == DefaultRootWindow(display))
        return NULL;
    return (void *)focus;
}

uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *process_id)
{
    uint32_t pid = 0;
    if (open_display()) {
        Atom pid_atom = XInternAtom(display, "_NET_WM_PID", False);
        for (Window w = (Window)hwnd; w != None && !pid; w = parent_of(w)) {
            Atom type;
            int format;
            unsigned long items, after;
            unsigned char *data = NULL;
            if (XGetWindowProperty(display, w, pid_atom, 0, 1, False, XA_CARDINAL, &type, &format,
                                   &items, &after, &data) == Success && data) {
                if (items == 1 && format == 32)
                    pid = (uint32_t)*(unsigned long *)data;
                XFree(data);
            }
        }
    }
    if (process_id)
        *process_id = pid;
    return pid;
}

int GetWindowTextW(void *hwnd, uint16_t *text, int max_count)
{
    char *name = NULL;
    int length = 0;
    if (max_count <= 0)
        return 0;
    if (open_display() && hwnd && XFetchName(display, (Window)hwnd, &name) && name) {
        for (; name[length] && length < max_count - 1; length++)
            text[length] = (unsigned char)name[length];
        XFree(name);
    }
    text[length] = 0;
    return length;
}

int GetLastInputInfo(LASTINPUTINFO *info)
{
    struct timespec now;
    XScreenSaverInfo *saver;
    if (!open_display() || !(saver = XScreenSaverAllocInfo()))
        return 0;
    int ok = XScreenSaverQueryInfo(display, DefaultRootWindow(display), saver);
    if (ok) {
        clock_gettime(CLOCK_MONOTONIC, &now);
        info->dwTime = (uint32_t)((uint64_t)now.tv_sec * 1000 + now.tv_nsec / 1000000 - saver->idle);
    }
    XFree(saver);
    return ok;
}
