/* Stand-in for the user32.dll window calls, over X11: WinForms windows under Mono are X windows
 * whose WM_NAME is the form's Text. A window handle is the X window id. */
#include <stdint.h>
#include <string.h>
#include <X11/Xlib.h>

#define WM_CLOSE 0x10

static int ignore_errors(Display *display, XErrorEvent *error)
{
    return 0;
}

static Display *open_display(void)
{
    XSetErrorHandler(ignore_errors);
    return XOpenDisplay(NULL);
}

static Window find_by_title(Display *display, Window window, const char *title)
{
    char *name = NULL;
    Window root, parent, *children = NULL, found = 0;
    unsigned int count = 0, i;
    if (XFetchName(display, window, &name) && name) {
        int match = strcmp(name, title) == 0;
        XFree(name);
        if (match)
            return window;
    }
    if (!XQueryTree(display, window, &root, &parent, &children, &count))
        return 0;
    for (i = 0; i < count && !found; i++)
        found = find_by_title(display, children[i], title);
    if (children)
        XFree(children);
    return found;
}

/* Finds a window by its title; the class name is not matched here. 0 without a display or a match. */
void *FindWindow(const char *className, const char *windowName)
{
    Display *display;
    Window found;
    if (!windowName || !(display = open_display()))
        return NULL;
    found = find_by_title(display, DefaultRootWindow(display), windowName);
    XCloseDisplay(display);
    return (void *)(uintptr_t)found;
}

/* WM_CLOSE asks the window to close (WM_PROTOCOLS / WM_DELETE_WINDOW); any other message goes to
 * the window as a WIN32_MESSAGE client message holding the message, wParam and lParam. */
static int deliver(void *hWnd, unsigned int msg, long wParam, long lParam)
{
    Display *display = open_display();
    XEvent event;
    Status sent;
    if (!display)
        return 0;
    memset(&event, 0, sizeof event);
    event.xclient.type = ClientMessage;
    event.xclient.window = (Window)(uintptr_t)hWnd;
    event.xclient.format = 32;
    if (msg == WM_CLOSE) {
        event.xclient.message_type = XInternAtom(display, "WM_PROTOCOLS", False);
        event.xclient.data.l[0] = (long)XInternAtom(display, "WM_DELETE_WINDOW", False);
        event.xclient.data.l[1] = CurrentTime;
    } else {
        event.xclient.message_type = XInternAtom(display, "WIN32_MESSAGE", False);
        event.xclient.data.l[0] = msg;
        event.xclient.data.l[1] = wParam;
        event.xclient.data.l[2] = lParam;
    }
    sent = XSendEvent(display, event.xclient.window, False, NoEventMask, &event);
    XSync(display, False);
    XCloseDisplay(display);
    return sent != 0;
}

int PostMessage(void *hWnd, unsigned int msg, unsigned int wParam, unsigned int lParam)
{
    return deliver(hWnd, msg, wParam, lParam);
}

intptr_t SendMessage(void *hWnd, unsigned int msg, intptr_t wParam, intptr_t lParam)
{
    deliver(hWnd, msg, (long)wParam, (long)lParam);
    return 0;
}
