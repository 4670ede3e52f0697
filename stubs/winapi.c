/*
 * Stand-in for the Windows host: the user32, dwmapi, shell32 and kernel32 entry points that
 * TaskPreview declares, answered on the X display named by $DISPLAY. Built once and installed as
 * libuser32.so, libdwmapi.so, libshell32.so and libkernel32.so, which is where Mono looks for
 * "user32.dll" and the others. Not a Windows: a window handle is an X window id, a top-level
 * window is a child of the root, DWM is a plain painter (no compositor), icons are "none".
 * A vanished window answers as Windows does (FALSE, 0), never with a crash.
 */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/Xatom.h>
#include <X11/extensions/shape.h>
#include <X11/extensions/XRes.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef intptr_t HWND;
typedef int BOOL;
typedef uint16_t WCHAR;
typedef struct { int x, y; } POINT;
typedef struct { int left, top, right, bottom; } RECT;
typedef struct { int cx, cy; } SIZE;
typedef struct {
    uint32_t flags; RECT dest; RECT source; uint8_t opacity; BOOL visible; BOOL client_only;
} THUMB_PROPS;
typedef BOOL (*ENUMPROC)(HWND, intptr_t);

#define E_INVALIDARG ((int)0x80070057)
#define GWL_STYLE (-16)
#define GWL_EXSTYLE (-20)
#define WS_CHILD 0x40000000L
#define WS_VISIBLE 0x10000000L
#define WS_MINIMIZE 0x20000000L
#define WS_EX_TOOLWINDOW 0x80L
#define WS_EX_TRANSPARENT 0x20L
#define WM_HOTKEY 0x0312

static Display *dpy, *keys_dpy, *paint_dpy;
static __thread int failed;
static int keys_failed;
static int (*mono_handler)(Display *, XErrorEvent *);

/* Errors on the stand-in's own connections only mark the call as failed; Mono's go on to Mono's handler. */
static int on_error(Display *d, XErrorEvent *e)
{
    if (d == keys_dpy) { if (e->error_code == BadAccess) keys_failed = 1; return 0; }
    if (d == dpy || d == paint_dpy || !mono_handler) { failed = 1; return 0; }
    return mono_handler(d, e);
}

static void install_handler(void)
{
    int (*current)(Display *, XErrorEvent *) = XSetErrorHandler(on_error);
    if (current != on_error) mono_handler = current;
}

/* Every call runs with errors caught, so a window that vanished mid-call only makes it answer 0. */
static Display *begin(void)
{
    if (!dpy) dpy = XOpenDisplay(NULL);
    if (!dpy) return NULL;
    install_handler();
    failed = 0;
    return dpy;
}
static void end(void) { XSync(dpy, False); }

static Window root(void) { return DefaultRootWindow(dpy); }

static int exists_on(Display *d, Window w, XWindowAttributes *a)
{
    XWindowAttributes tmp;
    if (!w) return 0;
    failed = 0;
    return XGetWindowAttributes(d, w, a ? a : &tmp) && !failed;
}
static int exists(Window w, XWindowAttributes *a) { return exists_on(dpy, w, a); }

static Window parent_of(Window w)
{
    Window r, p = 0, *kids = NULL;
    unsigned n;
    if (!XQueryTree(dpy, w, &r, &p, &kids, &n)) return 0;
    if (kids) XFree(kids);
    return p;
}

/* Children of a window, topmost first (X lists them bottom first). */
static Window *children(Window w, unsigned *n)
{
    Window r, p, *kids = NULL;
    *n = 0;
    if (!XQueryTree(dpy, w, &r, &p, &kids, n) || !kids) return NULL;
    for (unsigned i = 0; i < *n / 2; i++) { Window t = kids[i]; kids[i] = kids[*n - 1 - i]; kids[*n - 1 - i] = t; }
    return kids;
}

static Window top_level(Window w)
{
    Window p;
    if (!w || w == root()) return 0;
    while ((p = parent_of(w)) && p != root()) w = p;
    return p ? w : 0;
}

static long prop_long(Window w, const char *name, Atom type, long fallback)
{
    Atom t; int f; unsigned long n, left; unsigned char *data = NULL; long v = fallback;
    if (XGetWindowProperty(dpy, w, XInternAtom(dpy, name, False), 0, 1, False, type, &t, &f, &n, &left, &data) == Success
        && data && n > 0 && f == 32)
        v = *(long *)data;
    if (data) XFree(data);
    return v;
}

static Window owner_of(Window w)
{
    Window o = 0;
    return XGetTransientForHint(dpy, w, &o) ? o : 0;
}

static int iconic(Window w)
{
    Atom s = XInternAtom(dpy, "WM_STATE", False);
    return prop_long(w, "WM_STATE", s, 0) == IconicState;
}

/* ---------------------------------------------------------------- what the program set */

typedef struct { Window w; int has_ex; long ex; } Kept;
static Kept kept[512];

static Kept *keep(Window w, int add)
{
    for (int i = 0; i < 512; i++) if (kept[i].w == w) return &kept[i];
    if (!add) return NULL;
    for (int i = 0; i < 512; i++) if (!kept[i].w) { kept[i].w = w; return &kept[i]; }
    return NULL;
}

/* ---------------------------------------------------------------- user32: windows */

BOOL EnumWindows(ENUMPROC proc, intptr_t param)
{
    unsigned n;
    if (!begin()) return 0;
    Window *kids = children(root(), &n);
    end();
    for (unsigned i = 0; i < n; i++) if (!proc((HWND)kids[i], param)) break;
    if (kids) XFree(kids);
    return 1;
}

BOOL IsWindow(HWND h)
{
    if (!h || !begin()) return 0;
    int ok = exists(h, NULL);
    end();
    return ok;
}

BOOL IsWindowVisible(HWND h)
{
    XWindowAttributes a;
    if (!h || !begin()) return 0;
    int ok = exists(h, &a) && a.map_state == IsViewable;
    end();
    return ok;
}

BOOL IsIconic(HWND h)
{
    if (!h || !begin()) return 0;
    int ok = exists(h, NULL) && iconic(h);
    end();
    return ok;
}

HWND GetAncestor(HWND h, int flags)
{
    Window r = 0;
    if (!h || !begin()) return 0;
    if (exists(h, NULL) && h != (HWND)root()) {
        if (flags == 1) r = parent_of(h);
        else {
            r = top_level(h);
            for (int i = 0; flags == 3 && r && i < 16; i++) {
                Window o = top_level(owner_of(r));
                if (!o || o == r) break;
                r = o;
            }
        }
    }
    end();
    return (HWND)r;
}

HWND GetWindow(HWND h, unsigned cmd)
{
    Window r = 0;
    if (!h || !begin()) return 0;
    if (exists(h, NULL)) {
        if (cmd == 4) r = top_level(h) == (Window)h ? owner_of(h) : 0;
        else if (cmd == 2) {
            unsigned n;
            Window *kids = children(parent_of(h), &n);
            for (unsigned i = 0; i + 1 < n; i++) if (kids[i] == (Window)h) { r = kids[i + 1]; break; }
            if (kids) XFree(kids);
        }
    }
    end();
    return (HWND)r;
}

HWND GetShellWindow(void) { return 0; }

/* Whether a window takes input at a point in its own coordinates: its input shape, when it has one. */
static int takes_input(Window w, int x, int y)
{
    int ev, er, count, order;
    if (!XShapeQueryExtension(dpy, &ev, &er)) return 1;
    XRectangle *rects = XShapeGetRectangles(dpy, w, ShapeInput, &count, &order);
    int in = 0;
    for (int i = 0; i < count; i++)
        if (x >= rects[i].x && y >= rects[i].y && x < rects[i].x + rects[i].width && y < rects[i].y + rects[i].height) in = 1;
    if (rects) XFree(rects);
    return in;
}

/* The deepest viewable window at a root point, passing over windows that take no input there. */
HWND WindowFromPoint(POINT pt)
{
    Window w, hit;
    int x = pt.x, y = pt.y;
    if (!begin()) return 0;
    w = root();
    for (int depth = 0; depth < 32; depth++) {
        unsigned n;
        Window *kids = children(w, &n);
        hit = 0;
        for (unsigned i = 0; i < n && !hit; i++) {
            XWindowAttributes a;
            if (!exists(kids[i], &a) || a.map_state != IsViewable || a.class == InputOnly) continue;
            int cx = x - a.x - a.border_width, cy = y - a.y - a.border_width;
            if (cx < 0 || cy < 0 || cx >= a.width || cy >= a.height || !takes_input(kids[i], cx, cy)) continue;
            hit = kids[i];
            x = cx;
            y = cy;
        }
        if (kids) XFree(kids);
        if (!hit) break;
        w = hit;
    }
    end();
    return w == root() ? 0 : (HWND)w;
}

static char *utf8_title(Window w)
{
    Atom t; int f; unsigned long n, left; unsigned char *data = NULL;
    if (XGetWindowProperty(dpy, w, XInternAtom(dpy, "_NET_WM_NAME", False), 0, 4096, False,
                           XInternAtom(dpy, "UTF8_STRING", False), &t, &f, &n, &left, &data) == Success && data && n)
        return (char *)data;
    if (data) XFree(data);
    char *name = NULL;
    return XFetchName(dpy, w, &name) ? name : NULL;
}

/* UTF-8 into UTF-16, at most max units with the terminator; returns the units written. */
static int to_utf16(const char *s, WCHAR *out, int max)
{
    int n = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p) {
        unsigned c = *p++;
        if (c >= 0xF0 && p[0] && p[1] && p[2]) { c = ((c & 7) << 18) | ((p[0] & 63) << 12) | ((p[1] & 63) << 6) | (p[2] & 63); p += 3; }
        else if (c >= 0xE0 && p[0] && p[1]) { c = ((c & 15) << 12) | ((p[0] & 63) << 6) | (p[1] & 63); p += 2; }
        else if (c >= 0xC0 && p[0]) { c = ((c & 31) << 6) | (p[0] & 63); p += 1; }
        if (c >= 0x10000) {
            if (out && n + 2 >= max) break;
            if (out) { out[n] = 0xD800 | ((c - 0x10000) >> 10); out[n + 1] = 0xDC00 | ((c - 0x10000) & 0x3FF); }
            n += 2;
        } else {
            if (out && n + 1 >= max) break;
            if (out) out[n] = (WCHAR)c;
            n++;
        }
    }
    if (out && max > 0) out[n] = 0;
    return n;
}

static int title_into(HWND h, WCHAR *out, int max)
{
    int n = 0;
    if (!h || !begin()) { if (out && max > 0) out[0] = 0; return 0; }
    char *t = exists(h, NULL) ? utf8_title(h) : NULL;
    if (t) { n = to_utf16(t, out, max); XFree(t); }
    else if (out && max > 0) out[0] = 0;
    end();
    return n;
}

int GetWindowTextLengthW(HWND h) { return title_into(h, NULL, 0); }
int GetWindowTextW(HWND h, WCHAR *out, int max) { return title_into(h, out, max); }

int GetClassNameW(HWND h, WCHAR *out, int max)
{
    XClassHint hint = {0};
    int n = 0;
    if (max > 0) out[0] = 0;
    if (!h || !begin()) return 0;
    if (exists(h, NULL) && XGetClassHint(dpy, h, &hint)) {
        n = to_utf16(hint.res_class ? hint.res_class : "", out, max);
        if (hint.res_name) XFree(hint.res_name);
        if (hint.res_class) XFree(hint.res_class);
    }
    end();
    return n;
}

static Window find_titled(Window w, const char *title, int depth)
{
    unsigned n;
    Window found = 0, *kids = children(w, &n);
    for (unsigned i = 0; i < n && !found; i++) {
        char *t = utf8_title(kids[i]);
        if (t && !strcmp(t, title)) found = kids[i];
        if (t) XFree(t);
        if (!found && depth < 2) found = find_titled(kids[i], title, depth + 1);
    }
    if (kids) XFree(kids);
    return found;
}

/* By title only (the class is not compared here); Mono titles a form's outer window, which is searched too. */
HWND FindWindowW(const WCHAR *cls, const WCHAR *name)
{
    char title[1024];
    int n = 0;
    (void)cls;
    if (!name || !begin()) return 0;
    for (; name[n] && n < 1023; n++) title[n] = name[n] < 0x80 ? (char)name[n] : '?';
    title[n] = 0;
    Window w = find_titled(root(), title, 0);
    end();
    return (HWND)w;
}

static pid_t pid_of(Window w)
{
    pid_t pid = 0;
    int ev, er;
    if (XResQueryExtension(dpy, &ev, &er)) {
        XResClientIdSpec spec = { .client = w, .mask = XRES_CLIENT_ID_PID_MASK };
        XResClientIdValue *ids = NULL;
        long count = 0;
        if (XResQueryClientIds(dpy, 1, &spec, &count, &ids) == Success) {
            for (long i = 0; i < count && pid <= 0; i++) pid = XResGetClientPid(&ids[i]);
            XResClientIdsDestroy(count, ids);
        }
    }
    if (pid <= 0) pid = (pid_t)prop_long(top_level(w) ? top_level(w) : w, "_NET_WM_PID", XA_CARDINAL, 0);
    return pid > 0 ? pid : 0;
}

unsigned GetWindowThreadProcessId(HWND h, unsigned *pid)
{
    unsigned p = 0;
    if (h && begin()) {
        if (exists(h, NULL)) p = (unsigned)pid_of(h);
        end();
    }
    if (pid) *pid = p;
    return p;
}

intptr_t GetWindowLongPtrW(HWND h, int index)
{
    long v = 0;
    XWindowAttributes a;
    if (!h || !begin()) return 0;
    if (exists(h, &a)) {
        Kept *k = keep(h, 0);
        if (index == GWL_STYLE) {
            if (top_level(h) != (Window)h) v |= WS_CHILD;
            if (a.map_state == IsViewable) v |= WS_VISIBLE;
            if (iconic(h)) v |= WS_MINIMIZE;
        } else if (index == GWL_EXSTYLE && k && k->has_ex) v = k->ex;
        else if (index == GWL_EXSTYLE) {
            Atom t; int f; unsigned long n, left; unsigned char *data = NULL;
            Atom utility = XInternAtom(dpy, "_NET_WM_WINDOW_TYPE_UTILITY", False);
            if (XGetWindowProperty(dpy, h, XInternAtom(dpy, "_NET_WM_WINDOW_TYPE", False), 0, 16, False, XA_ATOM,
                                   &t, &f, &n, &left, &data) == Success && data)
                for (unsigned long i = 0; i < n; i++) if (((Atom *)data)[i] == utility) v |= WS_EX_TOOLWINDOW;
            if (data) XFree(data);
        }
    }
    end();
    return v;
}

/* Kept and read back; click-through becomes an empty input shape on the window's top level. */
intptr_t SetWindowLongPtrW(HWND h, int index, intptr_t value)
{
    intptr_t old = GetWindowLongPtrW(h, index);
    if (!h || index != GWL_EXSTYLE || !begin()) return old;
    Kept *k = exists(h, NULL) ? keep(h, 1) : NULL;
    Window top = top_level(h);
    if (k && top) {
        k->has_ex = 1;
        k->ex = value;
        if (value & WS_EX_TRANSPARENT) XShapeCombineRectangles(dpy, top, ShapeInput, 0, 0, NULL, 0, ShapeSet, Unsorted);
        else XShapeCombineMask(dpy, top, ShapeInput, 0, 0, None, ShapeSet);
    }
    end();
    return old;
}

BOOL SetLayeredWindowAttributes(HWND h, unsigned key, uint8_t alpha, unsigned flags)
{
    (void)key;
    if (!h || !begin()) return 0;
    Window top = exists(h, NULL) ? top_level(h) : 0;
    if (top && (flags & 2)) {
        unsigned long opacity = (unsigned long)alpha * 0x01010101UL;
        XChangeProperty(dpy, top, XInternAtom(dpy, "_NET_WM_WINDOW_OPACITY", False), XA_CARDINAL, 32,
                        PropModeReplace, (unsigned char *)&opacity, 1);
    }
    end();
    return top != 0;
}

static int window_rect(Window w, RECT *r)
{
    XWindowAttributes a;
    Window child;
    int x, y;
    if (!exists(w, &a) || !XTranslateCoordinates(dpy, w, root(), 0, 0, &x, &y, &child)) return 0;
    r->left = x - a.border_width;
    r->top = y - a.border_width;
    r->right = x + a.width + a.border_width;
    r->bottom = y + a.height + a.border_width;
    return 1;
}

BOOL GetWindowRect(HWND h, RECT *r)
{
    if (!h || !begin()) return 0;
    int ok = window_rect(h, r);
    end();
    return ok;
}

BOOL ShowWindow(HWND h, int cmd)
{
    XWindowAttributes a;
    if (!h || !begin()) return 0;
    int was = exists(h, &a) && a.map_state != IsUnmapped;
    if (!failed) {
        if (cmd == 0) XUnmapWindow(dpy, h);
        else XMapWindow(dpy, h);
    }
    end();
    return was;
}

BOOL SetForegroundWindow(HWND h)
{
    if (!h || !begin()) return 0;
    Window top = exists(h, NULL) ? top_level(h) : 0;
    if (top) {
        XRaiseWindow(dpy, top);
        XSetInputFocus(dpy, top, RevertToParent, CurrentTime);
    }
    end();
    return top != 0;
}

static void expose_all(Window w, int depth)
{
    unsigned n;
    XClearArea(dpy, w, 0, 0, 0, 0, True);
    Window *kids = depth < 8 ? children(w, &n) : NULL;
    for (unsigned i = 0; kids && i < n; i++) expose_all(kids[i], depth + 1);
    if (kids) XFree(kids);
}

/* A repaint poke: an exposure of the window and, with RDW_ALLCHILDREN, of all below it. */
BOOL RedrawWindow(HWND h, void *rect, void *region, unsigned flags)
{
    (void)rect; (void)region;
    if (!h || !begin()) return 0;
    int ok = exists(h, NULL);
    if (ok) expose_all(h, (flags & 0x80) ? 0 : 8);
    end();
    return ok;
}

unsigned GetDpiForWindow(HWND h) { return IsWindow(h) ? 96 : 0; }

/* No window here advertises an icon, and no message crosses a process: both answer 0. */
intptr_t SendMessageTimeoutW(HWND h, unsigned msg, intptr_t w, intptr_t l, unsigned f, unsigned t, intptr_t *res)
{
    (void)h; (void)msg; (void)w; (void)l; (void)f; (void)t;
    if (res) *res = 0;
    return 0;
}
intptr_t SendMessageW(HWND h, unsigned msg, intptr_t w, intptr_t l) { (void)h; (void)msg; (void)w; (void)l; return 0; }
intptr_t GetClassLongPtrW(HWND h, int index) { (void)h; (void)index; return 0; }
BOOL DestroyIcon(intptr_t icon) { (void)icon; return 1; }

/* shell32 */
unsigned ExtractIconExW(const WCHAR *file, int index, intptr_t *large, intptr_t *small, unsigned n)
{
    (void)file; (void)index; (void)large; (void)small; (void)n;
    return 0;
}

/* kernel32: Mono already writes to the terminal that started it. */
BOOL AttachConsole(int pid) { (void)pid; return 1; }

/* ---------------------------------------------------------------- user32: hotkeys */

typedef struct { HWND hwnd; int id; unsigned mods, vk; KeyCode code; unsigned mask; int down; } Hotkey;
static Hotkey hotkeys[64];
static pthread_mutex_t keys_lock = PTHREAD_MUTEX_INITIALIZER;

/* Delivers WM_HOTKEY to the registering window: Mono posts a _SWF_PostMessageAtom client message as a message.
 * Waits on the socket, not in XNextEvent, and reads under keys_lock: Xlib aborts when RegisterHotKey's XSync
 * meets a refused grab while another thread waits for events on the same connection. The poll's 100 ms bound
 * picks up key events that such an XSync has already read into Xlib's queue. */
static void *listen_keys(void *unused)
{
    (void)unused;
    Atom post = XInternAtom(keys_dpy, "_SWF_PostMessageAtom", False);
    struct pollfd fd = { ConnectionNumber(keys_dpy), POLLIN, 0 };
    for (;;) {
        XEvent ev;
        pthread_mutex_lock(&keys_lock);
        if (!XPending(keys_dpy)) { pthread_mutex_unlock(&keys_lock); poll(&fd, 1, 100); continue; }
        XNextEvent(keys_dpy, &ev);
        if (ev.type != KeyPress && ev.type != KeyRelease) { pthread_mutex_unlock(&keys_lock); continue; }
        unsigned mask = ev.xkey.state & (ShiftMask | ControlMask | Mod1Mask | Mod4Mask);
        for (int i = 0; i < 64; i++) {
            Hotkey *k = &hotkeys[i];
            if (!k->hwnd || k->code != ev.xkey.keycode) continue;
            if (ev.type == KeyRelease) { k->down = 0; continue; }
            if (k->mask != mask) continue;
            if (k->down && (k->mods & 0x4000)) continue;
            k->down = 1;
            XEvent msg = {0};
            msg.xclient.type = ClientMessage;
            msg.xclient.window = (Window)k->hwnd;
            msg.xclient.message_type = post;
            msg.xclient.format = 32;
            msg.xclient.data.l[0] = (long)k->hwnd;
            msg.xclient.data.l[1] = WM_HOTKEY;
            msg.xclient.data.l[2] = k->id;
            msg.xclient.data.l[3] = (long)((k->mods & 0xF) | (k->vk << 16));
            XSendEvent(keys_dpy, (Window)k->hwnd, False, NoEventMask, &msg);
            XFlush(keys_dpy);
        }
        pthread_mutex_unlock(&keys_lock);
    }
    return NULL;
}

static void grab(Hotkey *k, int on)
{
    static const unsigned extra[] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };
    for (int i = 0; i < 4; i++) {
        if (on) XGrabKey(keys_dpy, k->code, k->mask | extra[i], DefaultRootWindow(keys_dpy), False, GrabModeAsync, GrabModeAsync);
        else XUngrabKey(keys_dpy, k->code, k->mask | extra[i], DefaultRootWindow(keys_dpy));
    }
}

/* Grabs the chord on the root window; fails when X refuses the grab (another client holds it). */
BOOL RegisterHotKey(HWND h, int id, unsigned mods, unsigned vk)
{
    char name[2] = { (char)(vk >= 'A' && vk <= 'Z' ? vk - 'A' + 'a' : vk), 0 };
    if (!(vk >= 'A' && vk <= 'Z') && !(vk >= '0' && vk <= '9')) return 0;
    if (!keys_dpy) {
        pthread_t thread;
        if (!(keys_dpy = XOpenDisplay(NULL))) return 0;
        pthread_create(&thread, NULL, listen_keys, NULL);
        pthread_detach(thread);
    }
    KeyCode code = XKeysymToKeycode(keys_dpy, XStringToKeysym(name));
    if (!code) return 0;
    pthread_mutex_lock(&keys_lock);
    Hotkey *slot = NULL;
    for (int i = 0; i < 64 && !slot; i++) if (!hotkeys[i].hwnd) slot = &hotkeys[i];
    if (slot) {
        *slot = (Hotkey){ h, id, mods, vk, code,
            ((mods & 1) ? Mod1Mask : 0) | ((mods & 2) ? ControlMask : 0) | ((mods & 4) ? ShiftMask : 0) | ((mods & 8) ? Mod4Mask : 0), 0 };
        install_handler();
        XLockDisplay(keys_dpy);
        keys_failed = 0;
        grab(slot, 1);
        XSync(keys_dpy, False);
        XUnlockDisplay(keys_dpy);
        if (keys_failed) { grab(slot, 0); XFlush(keys_dpy); slot->hwnd = 0; slot = NULL; }
    }
    pthread_mutex_unlock(&keys_lock);
    return slot != NULL;
}

BOOL UnregisterHotKey(HWND h, int id)
{
    int found = 0;
    if (!keys_dpy) return 0;
    pthread_mutex_lock(&keys_lock);
    for (int i = 0; i < 64; i++)
        if (hotkeys[i].hwnd == h && hotkeys[i].id == id) { grab(&hotkeys[i], 0); hotkeys[i].hwnd = 0; found = 1; }
    XFlush(keys_dpy);
    pthread_mutex_unlock(&keys_lock);
    return found;
}

/* ---------------------------------------------------------------- dwmapi */

typedef struct { Window dest, src; THUMB_PROPS props; int due; } Thumb;
static Thumb thumbs[64];
static pthread_mutex_t thumbs_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t thumbs_due = PTHREAD_COND_INITIALIZER;

static Thumb *thumb(intptr_t key) { return key > 0 && key <= 64 && thumbs[key - 1].dest ? &thumbs[key - 1] : NULL; }

/* Paints the source's current pixels, scaled, into the destination rectangle, faded toward black by the opacity. */
static void paint(Display *d, Thumb *t)
{
    XWindowAttributes sa, da;
    RECT r = t->props.dest;
    int w = r.right - r.left, h = r.bottom - r.top;
    if (!t->props.visible || w <= 1 || h <= 1) return;
    if (!exists_on(d, t->src, &sa) || sa.map_state != IsViewable || !exists_on(d, t->dest, &da) || da.map_state != IsViewable) return;
    if (sa.depth != da.depth) return;
    XImage *from = XGetImage(d, t->src, 0, 0, sa.width, sa.height, AllPlanes, ZPixmap);
    XSync(d, False);
    if (!from || failed) { if (from) XDestroyImage(from); return; }
    XImage *to = XGetImage(d, t->dest, r.left, r.top, w, h, AllPlanes, ZPixmap);
    XSync(d, False);
    if (!to || failed) { XDestroyImage(from); if (to) XDestroyImage(to); return; }
    unsigned a = t->props.opacity;
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++) {
            unsigned long s = XGetPixel(from, x * sa.width / w, y * sa.height / h);
            if (a < 255) {
                unsigned long m = 0;
                for (int shift = 0; shift < 24; shift += 8) m |= (((s >> shift) & 255) * a / 255) << shift;
                s = m;
            }
            XPutPixel(to, x, y, s);
        }
    XGCValues over = { .subwindow_mode = IncludeInferiors };   /* over the window's child controls too */
    GC gc = XCreateGC(d, t->dest, GCSubwindowMode, &over);
    XPutImage(d, t->dest, gc, to, 0, 0, r.left, r.top, w, h);
    XFreeGC(d, gc);
    XSync(d, False);
    XDestroyImage(from);
    XDestroyImage(to);
}

/* DWM draws a thumbnail over the window's own paint; so the painting is done a moment after each
   properties update, on the stand-in's own connection, once the program has painted its window. */
static void *painter(void *unused)
{
    (void)unused;
    Display *d = paint_dpy = XOpenDisplay(NULL);
    pthread_mutex_lock(&thumbs_lock);
    for (;;) {
        int any = 0;
        for (int i = 0; i < 64; i++) any |= thumbs[i].dest && thumbs[i].due;
        if (!any) { pthread_cond_wait(&thumbs_due, &thumbs_lock); continue; }
        pthread_mutex_unlock(&thumbs_lock);
        usleep(150 * 1000);
        pthread_mutex_lock(&thumbs_lock);
        for (int i = 0; i < 64; i++)
            if (thumbs[i].dest && thumbs[i].due) { thumbs[i].due = 0; if (d) paint(d, &thumbs[i]); }
    }
    return NULL;
}

int DwmIsCompositionEnabled(BOOL *enabled)
{
    int op, ev, er;
    *enabled = begin() && XQueryExtension(dpy, "Composite", &op, &ev, &er);
    if (dpy) end();
    return 0;
}

int DwmRegisterThumbnail(HWND dest, HWND src, intptr_t *key)
{
    static pthread_t thread;
    *key = 0;
    if (!begin()) return E_INVALIDARG;
    int ok = exists(dest, NULL) && exists(src, NULL);
    end();
    if (ok && !thread && pthread_create(&thread, NULL, painter, NULL) == 0) pthread_detach(thread);
    pthread_mutex_lock(&thumbs_lock);
    for (int i = 0; ok && i < 64 && !*key; i++)
        if (!thumbs[i].dest) {
            thumbs[i] = (Thumb){ dest, src, {0}, 0 };
            *key = i + 1;
        }
    pthread_mutex_unlock(&thumbs_lock);
    return *key ? 0 : E_INVALIDARG;
}

int DwmUnregisterThumbnail(intptr_t key)
{
    pthread_mutex_lock(&thumbs_lock);
    Thumb *t = thumb(key);
    if (t) t->dest = 0;
    pthread_mutex_unlock(&thumbs_lock);
    return t ? 0 : E_INVALIDARG;
}

int DwmQueryThumbnailSourceSize(intptr_t key, SIZE *size)
{
    XWindowAttributes a;
    pthread_mutex_lock(&thumbs_lock);
    Thumb *t = thumb(key);
    Window src = t ? t->src : 0;
    pthread_mutex_unlock(&thumbs_lock);
    if (!src || !begin()) return E_INVALIDARG;
    int ok = exists(src, &a);
    end();
    if (!ok) return E_INVALIDARG;
    size->cx = a.width;
    size->cy = a.height;
    return 0;
}

int DwmUpdateThumbnailProperties(intptr_t key, const THUMB_PROPS *p)
{
    pthread_mutex_lock(&thumbs_lock);
    Thumb *t = thumb(key);
    if (t) {
        if (p->flags & 0x01) t->props.dest = p->dest;
        if (p->flags & 0x04) t->props.opacity = p->opacity;
        if (p->flags & 0x08) t->props.visible = p->visible;
        if (p->flags & 0x10) t->props.client_only = p->client_only;
        t->due = 1;
        pthread_cond_signal(&thumbs_due);
    }
    pthread_mutex_unlock(&thumbs_lock);
    return t ? 0 : E_INVALIDARG;
}

/* Frame bounds are the window rectangle; nothing is ever cloaked. */
int DwmGetWindowAttribute(HWND h, unsigned attr, void *out, unsigned size)
{
    if (!h || !begin()) return E_INVALIDARG;
    int ok = exists(h, NULL);
    if (ok && attr == 9 && size >= sizeof(RECT)) ok = window_rect(h, out);
    else if (ok && attr == 14 && size >= sizeof(int)) *(int *)out = 0;
    else ok = 0;
    end();
    return ok ? 0 : E_INVALIDARG;
}
