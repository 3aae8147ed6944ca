/*
 * Stand-in for Windows' user32.dll, for running the agent under Mono on an X display.
 * Mono loads it as libuser32.so through LD_LIBRARY_PATH. It answers the four calls that
 * MonitorService makes, from the display in $DISPLAY:
 *   GetForegroundWindow       - the window holding the X input focus (none for the root)
 *   GetWindowThreadProcessId  - the pid of the X client that owns it (X-Resource extension)
 *   GetWindowTextW            - its name (_NET_WM_NAME, else WM_NAME in its encoding), as UTF-16
 *   GetLastInputInfo          - the X idle time, against the monotonic clock in ms (TickCount)
 * Build: gcc -shared -fPIC -o libuser32.so user32.c -lX11 -lXss -lXRes
 */
#include <iconv.h>
#include <stdint.h>
#include <string.h>
#include <time.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/extensions/scrnsaver.h>
#include <X11/extensions/XRes.h>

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
    XResClientIdSpec spec = { (XID)hwnd, XRES_CLIENT_ID_PID_MASK };
    XResClientIdValue *ids = NULL;
    long count = 0;
    uint32_t pid = 0;
    if (open_display() && hwnd && XResQueryClientIds(display, 1, &spec, &count, &ids) == Success) {
        for (long i = 0; i < count; i++)
            if (XResGetClientPid(&ids[i]) > 0)
                pid = (uint32_t)XResGetClientPid(&ids[i]);
        XResClientIdsDestroy(count, ids);
    }
    if (process_id)
        *process_id = pid;
    return pid;
}

/* Converts a UTF-8 name to UTF-16 into text, of max_count units with the closing 0; returns its length. */
static int to_utf16(char *name, uint16_t *text, int max_count)
{
    size_t in_left = strlen(name), out_left = (size_t)(max_count - 1) * 2;
    char *out = (char *)text;
    iconv_t cd = iconv_open("UTF-16LE", "UTF-8");
    if (cd != (iconv_t)-1) {
        iconv(cd, &name, &in_left, &out, &out_left);
        iconv_close(cd);
    }
    int length = (int)((uint16_t *)out - text);
    text[length] = 0;
    return length;
}

int GetWindowTextW(void *hwnd, uint16_t *text, int max_count)
{
    Atom type;
    int format, length = 0;
    unsigned long items, after;
    unsigned char *utf8 = NULL;
    XTextProperty property;
    char **list = NULL;
    int count = 0;
    if (max_count <= 0)
        return 0;
    text[0] = 0;
    if (!open_display() || !hwnd)
        return 0;
    if (XGetWindowProperty(display, (Window)hwnd, XInternAtom(display, "_NET_WM_NAME", False), 0, 4096,
                           False, XInternAtom(display, "UTF8_STRING", False), &type, &format, &items,
                           &after, &utf8) == Success && utf8 && format == 8) {
        length = to_utf16((char *)utf8, text, max_count);
        XFree(utf8);
        return length;
    }
    if (utf8)
        XFree(utf8);
    if (!XGetWMName(display, (Window)hwnd, &property))
        return 0;
    if (Xutf8TextPropertyToTextList(display, &property, &list, &count) >= Success && count > 0) {
        length = to_utf16(list[0], text, max_count);
        XFreeStringList(list);
    }
    XFree(property.value);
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
