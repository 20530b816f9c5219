/*
 * Stand-in for user32.dll and dwmapi.dll (stubs/): only the calls that Overlay.ListWindows makes,
 * answered by the X server. Built as libuser32.so and libdwmapi.so, which Mono's DllImport finds
 * beside the exe or on LD_LIBRARY_PATH. SetProcessDpiAwarenessContext stays absent on purpose.
 */
#include <stdint.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/extensions/XRes.h>

typedef int (*EnumProc)(void *h, void *l);
typedef struct { int32_t l, t, r, b; } RECT;

static Display *dpy;
static int failed;
static int (*before)(Display *, XErrorEvent *);

static int Ignore(Display *d, XErrorEvent *e) { failed = 1; return 0; }

/* A window may vanish between two calls: its error is noted, not fatal, and the handler of the
   toolkit in the same process is given back afterwards. */
static int Begin(void)
{
    if (!dpy) dpy = XOpenDisplay(NULL);
    if (!dpy) return 0;
    failed = 0;
    before = XSetErrorHandler(Ignore);
    return 1;
}

static int End(void)
{
    XSync(dpy, False);
    XSetErrorHandler(before);
    return !failed;
}

int EnumWindows(EnumProc cb, void *l)
{
    Window root, parent, *kids = NULL;
    unsigned int n = 0, i;
    if (!Begin()) return 0;
    XQueryTree(dpy, DefaultRootWindow(dpy), &root, &parent, &kids, &n);
    if (!End()) return 0;
    for (i = n; i-- > 0;) /* XQueryTree lists bottom to top */
        if (!cb((void *)(uintptr_t)kids[i], l)) break;
    if (kids) XFree(kids);
    return 1;
}

static int Attributes(void *h, XWindowAttributes *a)
{
    if (!Begin()) return 0;
    int ok = XGetWindowAttributes(dpy, (Window)(uintptr_t)h, a);
    return End() && ok;
}

int IsWindowVisible(void *h)
{
    XWindowAttributes a;
    return Attributes(h, &a) && a.map_state == IsViewable;
}

int IsIconic(void *h)
{
    Atom type;
    int format, iconic = 0;
    unsigned long n = 0, after;
    unsigned char *p = NULL;
    if (!Begin()) return 0;
    XGetWindowProperty(dpy, (Window)(uintptr_t)h, XInternAtom(dpy, "WM_STATE", False), 0, 1, False,
                       AnyPropertyType, &type, &format, &n, &after, &p);
    if (End() && p && n > 0 && format == 32) iconic = ((long *)p)[0] == IconicState;
    if (p) XFree(p);
    return iconic;
}

uint32_t GetWindowThreadProcessId(void *h, uint32_t *pid)
{
    XResClientIdSpec spec = { (XID)(uintptr_t)h, XRES_CLIENT_ID_PID_MASK };
    XResClientIdValue *values = NULL;
    long count = 0;
    *pid = 0;
    if (!Begin()) return 0;
    if (XResQueryClientIds(dpy, 1, &spec, &count, &values) == Success)
    {
        for (long i = 0; i < count; i++)
            if (XResGetClientIdType(&values[i]) == XRES_CLIENT_ID_PID) *pid = (uint32_t)XResGetClientPid(&values[i]);
        XResClientIdsDestroy(count, values);
    }
    End();
    return *pid;
}

int GetClassName(void *h, uint16_t *text, int size)
{
    XClassHint hint = { NULL, NULL };
    int n = 0;
    if (size <= 0 || !Begin()) return 0;
    XGetClassHint(dpy, (Window)(uintptr_t)h, &hint);
    if (End() && hint.res_class)
        for (; hint.res_class[n] && n < size - 1; n++) text[n] = (unsigned char)hint.res_class[n];
    text[n] = 0;
    if (hint.res_name) XFree(hint.res_name);
    if (hint.res_class) XFree(hint.res_class);
    return n;
}

/* 9: the bounds in screen coordinates; 14: cloaked, never here. 0 is success. */
int DwmGetWindowAttribute(void *h, int attribute, void *value, int size)
{
    XWindowAttributes a;
    Window child;
    int x = 0, y = 0;
    if (attribute == 14 && size >= 4) { *(int32_t *)value = 0; return 0; }
    if (attribute != 9 || size < (int)sizeof(RECT) || !Attributes(h, &a) || !Begin()) return 0x80070057;
    XTranslateCoordinates(dpy, (Window)(uintptr_t)h, a.root, 0, 0, &x, &y, &child);
    if (!End()) return 0x80070057;
    RECT r = { x, y, x + a.width, y + a.height };
    *(RECT *)value = r;
    return 0;
}
