/*
 * Stand-in for the Windows user32.dll functions PictureDis calls, for Linux/X11
 * (Mono loads libuser32.so for user32.dll). Not part of Windows.
 *
 * Build: make -C stubs/user32   (gcc -shared -fPIC user32.c -lX11 -lXtst -lpthread)
 * Use:   put stubs/user32 on LD_LIBRARY_PATH before starting mono.
 *
 * HWNDs are X window ids (what Mono's Control.Handle returns). Messages reach a
 * window as the ClientMessage Mono's X11 driver treats as a posted message.
 */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/keysym.h>
#include <X11/extensions/XTest.h>
#include <pthread.h>
#include <poll.h>
#include <stdint.h>
#include <string.h>

typedef int BOOL;
typedef struct { int left, top, right, bottom; } RECT;
typedef BOOL (*WNDENUMPROC)(intptr_t hwnd, intptr_t lparam);

#define WM_HOTKEY 0x0312
#define MAX_HOTKEYS 64

/* One connection of our own, shared with the hotkey reader thread; every Xlib
 * call on it happens with `mu` held. */
static Display *dpy;
static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static pthread_once_t once = PTHREAD_ONCE_INIT;

static struct hotkey {
    Window hwnd; int id; unsigned vk, mods;   /* as given by the caller */
    KeyCode keycode; unsigned mask;           /* as grabbed on the X server */
} hotkeys[MAX_HOTKEYS];
static int nhotkeys;

/* ---- X errors: trap them on our connection, pass others to the old handler ---- */

static XErrorHandler prev_handler;
static int x_error;

static int on_error(Display *d, XErrorEvent *e)
{
    if (d != dpy)
        return prev_handler ? prev_handler(d, e) : 0;
    if (!x_error)
        x_error = e->error_code;
    return 0;
}

static void trap(void) { x_error = 0; prev_handler = XSetErrorHandler(on_error); }

/* Waits for the server to process everything sent so far; returns the first error code. */
static int untrap(void)
{
    XSync(dpy, False);
    XSetErrorHandler(prev_handler);
    return x_error;
}

/* ---- connection and messages ---- */

static void send_message(Window w, long msg, long wparam, long lparam)
{
    XEvent ev;
    memset(&ev, 0, sizeof ev);
    ev.xclient.type = ClientMessage;
    ev.xclient.window = w;
    ev.xclient.message_type = XInternAtom(dpy, "_SWF_PostMessageAtom", False);
    ev.xclient.format = 32;
    ev.xclient.data.l[0] = (long)w;
    ev.xclient.data.l[1] = msg;
    ev.xclient.data.l[2] = wparam;
    ev.xclient.data.l[3] = lparam;
    XSendEvent(dpy, w, False, 0, &ev);
}

/* Hotkey presses arrive on our connection because of the grabs; turn them into WM_HOTKEY. */
static void *reader(void *unused)
{
    struct pollfd p = { ConnectionNumber(dpy), POLLIN, 0 };
    (void)unused;
    for (;;) {
        pthread_mutex_lock(&mu);
        while (XPending(dpy)) {
            XEvent ev;
            XNextEvent(dpy, &ev);
            if (ev.type != KeyPress)
                continue;
            unsigned mask = ev.xkey.state & (ShiftMask | ControlMask | Mod1Mask | Mod4Mask);
            trap();              /* the registering window may be gone by now */
            for (int i = 0; i < nhotkeys; i++) {
                struct hotkey *h = &hotkeys[i];
                if (h->keycode == ev.xkey.keycode && h->mask == mask)
                    send_message(h->hwnd, WM_HOTKEY, h->id, (long)(h->vk << 16 | h->mods));
            }
            untrap();
        }
        pthread_mutex_unlock(&mu);
        /* Bounded wait: another thread's XSync may already have queued our events. */
        poll(&p, 1, 100);
    }
    return NULL;
}

static void open_display(void)
{
    pthread_t t;
    XInitThreads();
    dpy = XOpenDisplay(NULL);
    if (dpy && pthread_create(&t, NULL, reader, NULL) == 0)
        pthread_detach(t);
}

/* Locks and returns the connection, or NULL (unlocked) when there is no X server. */
static Display *lock(void)
{
    pthread_once(&once, open_display);
    if (!dpy)
        return NULL;
    pthread_mutex_lock(&mu);
    return dpy;
}

static void unlock(void) { pthread_mutex_unlock(&mu); }

/* ---- virtual-key codes ---- */

static KeySym vk_to_keysym(unsigned vk)
{
    static const struct { unsigned char vk; KeySym sym; } table[] = {
        {0x08, XK_BackSpace}, {0x09, XK_Tab}, {0x0D, XK_Return}, {0x1B, XK_Escape},
        {0x20, XK_space}, {0x21, XK_Prior}, {0x22, XK_Next}, {0x23, XK_End},
        {0x24, XK_Home}, {0x25, XK_Left}, {0x26, XK_Up}, {0x27, XK_Right},
        {0x28, XK_Down}, {0x2C, XK_Print}, {0x2D, XK_Insert}, {0x2E, XK_Delete},
        {0x10, XK_Shift_L}, {0xA0, XK_Shift_L}, {0xA1, XK_Shift_R},
        {0x11, XK_Control_L}, {0xA2, XK_Control_L}, {0xA3, XK_Control_R},
        {0x12, XK_Alt_L}, {0xA4, XK_Alt_L}, {0xA5, XK_Alt_R},
        {0x5B, XK_Super_L}, {0x5C, XK_Super_R}, {0xBB, XK_equal}, {0xBD, XK_minus},
    };
    if (vk >= 'A' && vk <= 'Z') return XK_a + (vk - 'A');
    if (vk >= '0' && vk <= '9') return XK_0 + (vk - '0');
    if (vk >= 0x70 && vk <= 0x87) return XK_F1 + (vk - 0x70);
    for (size_t i = 0; i < sizeof table / sizeof table[0]; i++)
        if (table[i].vk == vk)
            return table[i].sym;
    return NoSymbol;
}

static KeyCode vk_to_keycode(unsigned vk)
{
    KeySym sym = vk_to_keysym(vk);
    return sym == NoSymbol ? 0 : XKeysymToKeycode(dpy, sym);
}

/* ---- hotkeys ---- */

/* The grab is repeated with Caps Lock and Num Lock so the hotkey works with either on. */
static const unsigned lock_masks[] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };

static void grab(KeyCode kc, unsigned mask, int on)
{
    Window root = DefaultRootWindow(dpy);
    for (int i = 0; i < 4; i++) {
        if (on)
            XGrabKey(dpy, kc, mask | lock_masks[i], root, False, GrabModeAsync, GrabModeAsync);
        else
            XUngrabKey(dpy, kc, mask | lock_masks[i], root);
    }
}

BOOL RegisterHotKey(intptr_t hwnd, int id, unsigned fsModifiers, unsigned vk)
{
    unsigned mask = 0;
    BOOL ok = 0;
    if (fsModifiers & 1) mask |= Mod1Mask;      /* MOD_ALT */
    if (fsModifiers & 2) mask |= ControlMask;   /* MOD_CONTROL */
    if (fsModifiers & 4) mask |= ShiftMask;     /* MOD_SHIFT */
    if (fsModifiers & 8) mask |= Mod4Mask;      /* MOD_WIN; MOD_NOREPEAT is ignored */

    if (!hwnd || !lock())
        return 0;
    KeyCode kc = vk_to_keycode(vk);
    int taken = !kc || nhotkeys == MAX_HOTKEYS;
    for (int i = 0; i < nhotkeys && !taken; i++)
        taken = hotkeys[i].keycode == kc && hotkeys[i].mask == mask;
    if (!taken) {
        trap();
        grab(kc, mask, 1);
        if (untrap()) {          /* BadAccess: another client holds it; drop our part */
            trap();
            grab(kc, mask, 0);
            untrap();
        } else {
            hotkeys[nhotkeys++] = (struct hotkey){ (Window)hwnd, id, vk, fsModifiers & 0xF, kc, mask };
            ok = 1;
        }
    }
    unlock();
    return ok;
}

BOOL UnregisterHotKey(intptr_t hwnd, int id)
{
    BOOL found = 0;
    if (!lock())
        return 0;
    for (int i = nhotkeys - 1; i >= 0; i--) {
        if (hotkeys[i].hwnd != (Window)hwnd || hotkeys[i].id != id)
            continue;
        trap();
        grab(hotkeys[i].keycode, hotkeys[i].mask, 0);
        untrap();
        hotkeys[i] = hotkeys[--nhotkeys];
        found = 1;
    }
    unlock();
    return found;
}

/* ---- messages and input ---- */

BOOL PostMessage(intptr_t h, int msg, intptr_t wparam, intptr_t lparam)
{
    if (!h || !lock())
        return 0;
    trap();
    send_message((Window)h, msg, (long)wparam, (long)lparam);
    BOOL ok = !untrap();         /* BadWindow for a window that no longer exists */
    unlock();
    return ok;
}

BOOL SetCursorPos(int x, int y)
{
    if (!lock())
        return 0;
    XTestFakeMotionEvent(dpy, DefaultScreen(dpy), x, y, CurrentTime);
    XFlush(dpy);
    unlock();
    return 1;
}

void mouse_event(unsigned flags, int x, int y, unsigned data, intptr_t extra)
{
    static const struct { unsigned flag, button; int down; } buttons[] = {
        {0x02, 1, 1}, {0x04, 1, 0}, {0x08, 3, 1}, {0x10, 3, 0}, {0x20, 2, 1}, {0x40, 2, 0},
    };
    (void)data; (void)extra;
    if (!lock())
        return;
    if (flags & 0x0001) {                     /* MOUSEEVENTF_MOVE */
        if (flags & 0x8000) {                 /* ABSOLUTE: 0..65535 across the screen */
            int s = DefaultScreen(dpy);
            XTestFakeMotionEvent(dpy, s, (int)((long)x * DisplayWidth(dpy, s) / 65536),
                                 (int)((long)y * DisplayHeight(dpy, s) / 65536), CurrentTime);
        } else {
            XTestFakeRelativeMotionEvent(dpy, x, y, CurrentTime);
        }
    }
    for (size_t i = 0; i < sizeof buttons / sizeof buttons[0]; i++)
        if (flags & buttons[i].flag)
            XTestFakeButtonEvent(dpy, buttons[i].button, buttons[i].down, CurrentTime);
    XFlush(dpy);
    unlock();
}

void keybd_event(unsigned char vk, unsigned char scan, unsigned flags, intptr_t extra)
{
    (void)scan; (void)extra;
    if (!lock())
        return;
    KeyCode kc = vk_to_keycode(vk);
    if (kc) {
        XTestFakeKeyEvent(dpy, kc, !(flags & 0x2), CurrentTime);   /* KEYEVENTF_KEYUP */
        XFlush(dpy);
    }
    unlock();
}

/* Bit 15 set (a negative SHORT) while the key is held down, from the server's keymap. */
short GetKeyState(int vk)
{
    char keys[32];
    if (!lock())
        return 0;
    KeyCode kc = vk_to_keycode((unsigned)vk);
    XQueryKeymap(dpy, keys);
    unlock();
    return kc && (keys[kc / 8] & (1 << (kc % 8))) ? (short)0x8000 : 0;
}

BOOL SetForegroundWindow(intptr_t h)
{
    Window w = (Window)h, root, parent, *children;
    unsigned n;
    if (!h || !lock())
        return 0;
    trap();
    /* Walk up to the top-level window (the child of the root) and raise it. */
    while (XQueryTree(dpy, w, &root, &parent, &children, &n)) {
        if (children)
            XFree(children);
        if (!parent || parent == root)
            break;
        w = parent;
    }
    XRaiseWindow(dpy, w);
    /* With no window manager to pick the next window, a closed window hands the focus back
     * to the pointer's window; RevertToParent would end in no focus at all once the
     * top-level window goes, and no key (global shortcuts included) would arrive. */
    XSetInputFocus(dpy, (Window)h, RevertToPointerRoot, CurrentTime);
    BOOL ok = !untrap();
    unlock();
    return ok;
}

/* ---- windows ---- */

BOOL EnumWindows(WNDENUMPROC cb, intptr_t lparam)
{
    Window root, parent, *children = NULL;
    unsigned n = 0;
    BOOL ok = 1;
    if (!cb || !lock())
        return 0;
    XQueryTree(dpy, DefaultRootWindow(dpy), &root, &parent, &children, &n);
    unlock();   /* the callback may call back into this library */
    /* XQueryTree lists children bottom to top; Windows enumerates topmost first. */
    for (unsigned i = n; i-- > 0; )
        if (!cb((intptr_t)children[i], lparam)) {
            ok = 0;
            break;
        }
    if (children)
        XFree(children);
    return ok;
}

BOOL IsWindowVisible(intptr_t hwnd)
{
    XWindowAttributes a;
    BOOL ok;
    if (!hwnd || !lock())
        return 0;
    trap();
    ok = XGetWindowAttributes(dpy, (Window)hwnd, &a);
    ok = !untrap() && ok && a.map_state == IsViewable;
    unlock();
    return ok;
}

/* The outer rectangle (border included) in root coordinates. */
BOOL GetWindowRect(intptr_t hwnd, RECT *r)
{
    XWindowAttributes a;
    Window child;
    int x = 0, y = 0;
    BOOL ok;
    memset(r, 0, sizeof *r);
    if (!hwnd || !lock())
        return 0;
    trap();
    ok = XGetWindowAttributes(dpy, (Window)hwnd, &a)
         && XTranslateCoordinates(dpy, (Window)hwnd, a.root, 0, 0, &x, &y, &child);
    ok = !untrap() && ok;
    unlock();
    if (ok) {
        r->left = x - a.border_width;
        r->top = y - a.border_width;
        r->right = x + a.width + a.border_width;
        r->bottom = y + a.height + a.border_width;
    }
    return ok;
}
