/* Stands in for the Windows DLLs (user32, kernel32, …) that SymeRex calls through DllImport.
   Built by SymeRex.csproj into libwin32.so; App.config maps each DLL to it with <dllmap>.
   SendInput injects through XTest, GetForegroundWindow answers the X input focus,
   GetClipboardSequenceNumber counts CLIPBOARD owner changes (XFixes), and SetClipboardTarget,
   GetClipboardOwner, GetClipboardTarget (at the end) serve stubs/Clipboard.cs. Everything else
   answers as Windows does when there is nothing to report: one NOTHING(name) line per entry point. */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/keysym.h>
#include <X11/extensions/XTest.h>
#include <X11/extensions/Xfixes.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

/* Answers 0 (FALSE, NULL) whatever the arguments; the caller's arguments are ignored. */
#define NOTHING(name) intptr_t name() { return 0; }
NOTHING(GetCursorInfo)   /* FALSE: no cursor to composite, so its icon is never read or drawn */
NOTHING(SendMessageW)    /* also SendMessage with CharSet.Unicode: Mono tries the W name */
NOTHING(WindowFromPoint)
NOTHING(GetAncestor)
NOTHING(GetUserObjectInformationW)
NOTHING(WTSGetActiveConsoleSessionId) /* kernel32: 0, the services session, which the service never uses */
NOTHING(CloseHandle)
NOTHING(OpenProcessToken)     /* advapi32 */
NOTHING(DuplicateTokenEx)
NOTHING(SetTokenInformation)
NOTHING(CreateProcessAsUserW)
NOTHING(SHChangeNotify)       /* shell32: no icon cache to refresh */

typedef struct
{
    uint32_t type;
    union
    {
        struct { int32_t dx, dy, data; uint32_t flags, time; uintptr_t extra; } mi;
        struct { uint16_t vk, scan; uint32_t flags, time; uintptr_t extra; } ki;
    };
} INPUT;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy;
static int fixes = -1;
static uint32_t changes = 1;

static Display *display(void)
{
    if (!dpy) dpy = XOpenDisplay(NULL);
    return dpy;
}

static KeySym keysym(int vk)
{
    static const struct { uint8_t vk; KeySym sym; } map[] = {
        {0x08, XK_BackSpace}, {0x09, XK_Tab}, {0x0C, XK_Clear}, {0x0D, XK_Return}, {0x10, XK_Shift_L},
        {0x11, XK_Control_L}, {0x12, XK_Alt_L}, {0x13, XK_Pause}, {0x14, XK_Caps_Lock}, {0x1B, XK_Escape},
        {0x20, XK_space}, {0x21, XK_Prior}, {0x22, XK_Next}, {0x23, XK_End}, {0x24, XK_Home},
        {0x25, XK_Left}, {0x26, XK_Up}, {0x27, XK_Right}, {0x28, XK_Down}, {0x2C, XK_Print},
        {0x2D, XK_Insert}, {0x2E, XK_Delete}, {0x5B, XK_Super_L}, {0x5C, XK_Super_R}, {0x5D, XK_Menu},
        {0x6A, XK_KP_Multiply}, {0x6B, XK_KP_Add}, {0x6D, XK_KP_Subtract}, {0x6E, XK_KP_Decimal},
        {0x6F, XK_KP_Divide}, {0x90, XK_Num_Lock}, {0x91, XK_Scroll_Lock}, {0xA0, XK_Shift_L},
        {0xA1, XK_Shift_R}, {0xA2, XK_Control_L}, {0xA3, XK_Control_R}, {0xA4, XK_Alt_L}, {0xA5, XK_Alt_R},
        {0xBA, XK_semicolon}, {0xBB, XK_equal}, {0xBC, XK_comma}, {0xBD, XK_minus}, {0xBE, XK_period},
        {0xBF, XK_slash}, {0xC0, XK_grave}, {0xDB, XK_bracketleft}, {0xDC, XK_backslash},
        {0xDD, XK_bracketright}, {0xDE, XK_apostrophe}};
    if (vk >= 'A' && vk <= 'Z') return XK_a + vk - 'A';
    if (vk >= '0' && vk <= '9') return XK_0 + vk - '0';
    if (vk >= 0x60 && vk <= 0x69) return XK_KP_0 + vk - 0x60;
    if (vk >= 0x70 && vk <= 0x87) return XK_F1 + vk - 0x70;
    for (size_t i = 0; i < sizeof map / sizeof *map; i++)
        if (map[i].vk == vk) return map[i].sym;
    return NoSymbol;
}

static void mouse(Display *d, int32_t dx, int32_t dy, int32_t data, uint32_t flags)
{
    static const uint32_t bits[] = {2, 4, 8, 0x10, 0x20, 0x40};
    if ((flags & 0x8001) == 0x8001)
        XTestFakeMotionEvent(d, -1, (int)((int64_t)dx * DisplayWidth(d, DefaultScreen(d)) / 65536),
            (int)((int64_t)dy * DisplayHeight(d, DefaultScreen(d)) / 65536), CurrentTime);
    for (int i = 0; i < 6; i++)
        if (flags & bits[i]) XTestFakeButtonEvent(d, (unsigned)"\1\1\3\3\2\2"[i], i % 2 == 0, CurrentTime);
    for (int n = (abs(data) + 119) / 120; (flags & 0x800) && n > 0; n--)
    {
        XTestFakeButtonEvent(d, data > 0 ? 4 : 5, True, CurrentTime);
        XTestFakeButtonEvent(d, data > 0 ? 4 : 5, False, CurrentTime);
    }
}

uint32_t SendInput(uint32_t count, INPUT *inputs, int size)
{
    uint32_t done = 0;
    if (size != sizeof(INPUT)) return 0;
    pthread_mutex_lock(&lock);
    Display *d = display();
    for (; d && done < count; done++)
    {
        INPUT *in = &inputs[done];
        KeyCode code = in->type == 1 ? XKeysymToKeycode(d, keysym(in->ki.vk)) : 0;
        if (in->type == 0) mouse(d, in->mi.dx, in->mi.dy, in->mi.data, in->mi.flags);
        else if (code) XTestFakeKeyEvent(d, code, !(in->ki.flags & 2), CurrentTime);
    }
    if (d) XSync(d, False);
    pthread_mutex_unlock(&lock);
    return done;
}

void *GetForegroundWindow(void)
{
    Window focus = None, root;
    int revert, i;
    unsigned u;
    pthread_mutex_lock(&lock);
    Display *d = display();
    if (d) XGetInputFocus(d, &focus, &revert);
    if (d && focus == PointerRoot) XQueryPointer(d, DefaultRootWindow(d), &root, &focus, &i, &i, &i, &i, &u);
    pthread_mutex_unlock(&lock);
    return (void *)focus;
}

uint32_t GetClipboardSequenceNumber(void)
{
    int error;
    XEvent event;
    pthread_mutex_lock(&lock);
    Display *d = display();
    if (d && fixes < 0 && XFixesQueryExtension(d, &fixes, &error))
        XFixesSelectSelectionInput(d, DefaultRootWindow(d), XInternAtom(d, "CLIPBOARD", False),
            XFixesSetSelectionOwnerNotifyMask | XFixesSelectionWindowDestroyNotifyMask | XFixesSelectionClientCloseNotifyMask);
    if (d && fixes >= 0) XSync(d, False);
    while (d && fixes >= 0 && XPending(d))
        if (XNextEvent(d, &event), event.type == fixes + XFixesSelectionNotify) changes++;
    pthread_mutex_unlock(&lock);
    return changes;
}

/* The X display is the one input desktop: open while the display can be reached. */
intptr_t OpenInputDesktop(void)
{
    pthread_mutex_lock(&lock);
    intptr_t desktop = display() != NULL;
    pthread_mutex_unlock(&lock);
    return desktop;
}

int CloseDesktop(void) { return 1; }

/* CLIPBOARD for stubs/Clipboard.cs: Mono offers no file list to other X clients and misreads their
   text. SetClipboardTarget owns the selection on its own connection and thread, answering TARGETS
   and its one target (text/uri-list for a file list) until another client takes it (SelectionClear). */
typedef struct { Display *d; Atom target; char *data; int length; } Owner;

static void *serve_clipboard(void *arg)
{
    Owner *o = arg;
    Atom targets = XInternAtom(o->d, "TARGETS", False), offered[] = {targets, o->target};
    XEvent e;
    for (XNextEvent(o->d, &e); e.type != SelectionClear; XNextEvent(o->d, &e))
    {
        if (e.type != SelectionRequest) continue;
        XSelectionRequestEvent *r = &e.xselectionrequest;
        XSelectionEvent reply = {SelectionNotify, 0, True, o->d, r->requestor, r->selection, r->target, None, r->time};
        Atom property = r->property ? r->property : r->target;
        if (r->target == targets)
            XChangeProperty(o->d, r->requestor, property, XA_ATOM, 32, PropModeReplace, (unsigned char *)offered, 2);
        else if (r->target == o->target)
            XChangeProperty(o->d, r->requestor, property, o->target, 8, PropModeReplace, (unsigned char *)o->data, o->length);
        if (r->target == targets || r->target == o->target) reply.property = property;
        XSendEvent(o->d, r->requestor, False, NoEventMask, (XEvent *)&reply);
        XFlush(o->d);
    }
    XCloseDisplay(o->d);
    free(o->data);
    free(o);
    return NULL;
}

/* TRUE once this process owns CLIPBOARD, offering `length` bytes of `data` as `target`. */
int SetClipboardTarget(const char *target, const char *data, int length)
{
    pthread_t thread;
    Owner *o = calloc(1, sizeof *o);
    if (o) o->d = XOpenDisplay(NULL);
    if (o && o->d && (o->data = malloc(length + 1)))
    {
        memcpy(o->data, data, length);
        o->length = length;
        o->target = XInternAtom(o->d, target, False);
        Window w = XCreateSimpleWindow(o->d, DefaultRootWindow(o->d), 0, 0, 1, 1, 0, 0, 0);
        Atom clipboard = XInternAtom(o->d, "CLIPBOARD", False);
        XSetSelectionOwner(o->d, clipboard, w, CurrentTime);
        if (XGetSelectionOwner(o->d, clipboard) == w && pthread_create(&thread, NULL, serve_clipboard, o) == 0)
            return pthread_detach(thread) == 0;
    }
    if (o && o->d) XCloseDisplay(o->d);
    if (o) free(o->data);
    free(o);
    return 0;
}

/* The X window that owns CLIPBOARD, None when nobody does. */
unsigned long GetClipboardOwner(void)
{
    Window owner = None;
    pthread_mutex_lock(&lock);
    Display *d = display();
    if (d) owner = XGetSelectionOwner(d, XInternAtom(d, "CLIPBOARD", False));
    pthread_mutex_unlock(&lock);
    return owner;
}

/* CLIPBOARD converted to `target`, NULL if the owner refuses or does not answer within 2 s (no INCR).
   TARGETS comes back as atom names, one a line. The bytes stay valid until this thread's next call. */
const char *GetClipboardTarget(const char *target, int *length)
{
    static __thread char *result;
    XEvent e = {0};
    free(result);
    result = NULL;
    *length = 0;
    Display *d = XOpenDisplay(NULL);
    if (!d) return NULL;
    Window w = XCreateSimpleWindow(d, DefaultRootWindow(d), 0, 0, 1, 1, 0, 0, 0);
    Atom property = XInternAtom(d, "SYMEREX_CLIPBOARD", False);
    XConvertSelection(d, XInternAtom(d, "CLIPBOARD", False), XInternAtom(d, target, False), property, w, CurrentTime);
    struct pollfd wait = {ConnectionNumber(d), POLLIN, 0};
    for (int waited = 0; e.type != SelectionNotify && waited < 2000;)
        if (XPending(d)) XNextEvent(d, &e);
        else if (poll(&wait, 1, 50) == 0) waited += 50;
    Atom type;
    int format;
    unsigned long count, after;
    unsigned char *data = NULL;
    if (e.type == SelectionNotify && e.xselection.property != None &&
        XGetWindowProperty(d, w, property, 0, 0x7FFFFFF, True, AnyPropertyType, &type, &format, &count, &after, &data) == Success && data)
    {
        char **names = type == XA_ATOM && format == 32 && count ? calloc(count, sizeof *names) : NULL;
        if (names && XGetAtomNames(d, (Atom *)data, (int)count, names))
        {
            for (unsigned long i = 0; i < count; i++) *length += strlen(names[i]) + 1;
            char *at = result = malloc(*length + 1);
            for (unsigned long i = 0; i < count; i++) at = at ? stpcpy(stpcpy(at, names[i]), "\n") : NULL, XFree(names[i]);
            if (!at) *length = 0;
        }
        else if (format == 8 && (result = malloc(count + 1)))
            memcpy(result, data, *length = (int)count);
        free(names);
        XFree(data);
    }
    XCloseDisplay(d);
    return result;
}
