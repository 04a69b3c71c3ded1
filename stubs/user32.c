/* Stand-in for Windows' user32.dll: exactly the functions that Program.cs imports, with their
 * signatures, doing the window work with Xlib on the display that Mono's Windows Forms uses
 * ($DISPLAY). A form's Handle is an X window; its top-level window is its ancestor just below
 * the root. Built to libuser32.so beside the exe, where Mono finds DllImport("user32.dll"). */
#include <stdlib.h>
#include <X11/Xlib.h>
#include <X11/Xatom.h>

#define GWL_EXSTYLE (-20)
#define WS_EX_LAYERED 0x00080000
#define LWA_ALPHA 0x00000002
#define SW_HIDE 0
#define SW_SHOW 5

typedef struct { int left, top, right, bottom; } RECT;

typedef struct Style { Window window; int ex; struct Style *next; } Style;

static Display *display;
static XErrorHandler previous_handler;
static int failed;
static Style *styles;

/* An X error on our connection fails the call instead of ending the process; errors on
 * Mono's own connection go on to its handler. */
static int on_error(Display *d, XErrorEvent *e)
{
    if (d == display || !previous_handler) {
        failed = 1;
        return 0;
    }
    return previous_handler(d, e);
}

static Display *get_display(void)
{
    if (!display) {
        previous_handler = XSetErrorHandler(on_error);
        display = XOpenDisplay(NULL);
    }
    failed = 0;
    return display;
}

static int sync_ok(Display *d)
{
    XSync(d, False);
    return !failed;
}

static Window top_level(Display *d, Window w)
{
    Window root, parent, *children;
    unsigned int n;
    while (XQueryTree(d, w, &root, &parent, &children, &n)) {
        if (children) {
            XFree(children);
        }
        if (parent == root || parent == None) {
            break;
        }
        w = parent;
    }
    return w;
}

static Style *style_of(Window h)
{
    Style *s = styles;
    while (s && s->window != h) {
        s = s->next;
    }
    return s;
}

/* Runs before any window exists, also without a display: nothing to open. */
int SetProcessDPIAware(void)
{
    return 1;
}

/* Returns whether the window was visible before. */
int ShowWindow(Window h, int cmd)
{
    Display *d = get_display();
    XWindowAttributes a;
    Window top;
    int was_visible;
    if (!d) {
        return 0;
    }
    top = top_level(d, h);
    was_visible = XGetWindowAttributes(d, top, &a) && a.map_state == IsViewable;
    if (cmd == SW_SHOW) {
        XMapWindow(d, h);
        XMapWindow(d, top);
    } else if (cmd == SW_HIDE) {
        XUnmapWindow(d, top);
    }
    XSync(d, False);
    return was_visible;
}

/* The window holding the input focus, 0 when none does. */
Window GetForegroundWindow(void)
{
    Display *d = get_display();
    Window focus;
    int revert;
    if (!d) {
        return None;
    }
    XGetInputFocus(d, &focus, &revert);
    return focus == PointerRoot ? None : focus;
}

int SetForegroundWindow(Window h)
{
    Display *d = get_display();
    if (!d) {
        return 0;
    }
    XRaiseWindow(d, top_level(d, h));
    XSetInputFocus(d, h, RevertToParent, CurrentTime);
    return sync_ok(d);
}

/* X has no thread ids: returns the pid, which is 0 when the owner is unknown. */
unsigned int GetWindowThreadProcessId(Window h, unsigned int *pid)
{
    Display *d = get_display();
    Atom type;
    int format;
    unsigned long n, after;
    unsigned char *data = NULL;
    *pid = 0;
    if (d && h && XGetWindowProperty(d, top_level(d, h), XInternAtom(d, "_NET_WM_PID", False), 0, 1,
            False, XA_CARDINAL, &type, &format, &n, &after, &data) == Success && data) {
        if (n == 1 && format == 32) {
            *pid = (unsigned int)*(unsigned long *)data;
        }
        XFree(data);
    }
    return *pid;
}

int GetWindowRect(Window h, RECT *rect)
{
    Display *d = get_display();
    XWindowAttributes a;
    Window child;
    if (!d || !XGetWindowAttributes(d, h, &a)
            || !XTranslateCoordinates(d, h, a.root, 0, 0, &rect->left, &rect->top, &child)) {
        return 0;
    }
    rect->right = rect->left + a.width;
    rect->bottom = rect->top + a.height;
    return 1;
}

int GetWindowLong(Window h, int index)
{
    Style *s = style_of(h);
    return (index == GWL_EXSTYLE && s) ? s->ex : 0;
}

/* Keeps the window's extended style and returns the previous one. */
int SetWindowLong(Window h, int index, int value)
{
    Style *s = style_of(h);
    int previous;
    if (index != GWL_EXSTYLE) {
        return 0;
    }
    if (!s) {
        s = calloc(1, sizeof *s);
        s->window = h;
        s->next = styles;
        styles = s;
    }
    previous = s->ex;
    s->ex = value;
    return previous;
}

/* Fails unless the window is layered; LWA_ALPHA sets the top-level window's opacity. */
int SetLayeredWindowAttributes(Window h, unsigned int key, unsigned char alpha, unsigned int flags)
{
    Display *d = get_display();
    unsigned long opacity = alpha * 0xffffffffUL / 255;
    if (!d || !(GetWindowLong(h, GWL_EXSTYLE) & WS_EX_LAYERED)) {
        return 0;
    }
    if (flags & LWA_ALPHA) {
        XChangeProperty(d, top_level(d, h), XInternAtom(d, "_NET_WM_WINDOW_OPACITY", False),
            XA_CARDINAL, 32, PropModeReplace, (unsigned char *)&opacity, 1);
    }
    return sync_ok(d);
}
