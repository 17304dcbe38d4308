/*
 * Stand-in for Windows' user32.dll and kernel32.dll on X11, so PSnap runs under Mono on Linux.
 * It holds only the functions src/Native.cs declares, under the entry names Mono looks up.
 * Window handles are X window ids. Built as libuser32.so by stubs/run.
 */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/keysym.h>
#include <X11/extensions/XRes.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int BOOL;
typedef uintptr_t HWND;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef BOOL (*EnumProc)(HWND, intptr_t);

#define WM_HOTKEY 0x0312
#define HWND_BROADCAST 0xFFFF

static Display *dpy;

static Display *D(void)
{
    if (!dpy)
        dpy = XOpenDisplay(NULL);
    return dpy;
}

/* UTF-16 from C# into an ASCII C string the caller frees; other characters become '?'. */
static char *Narrow(const uint16_t *s)
{
    size_t n = 0;
    while (s[n])
        n++;
    char *r = malloc(n + 1);
    for (size_t i = 0; i <= n; i++)
        r[i] = s[i] < 128 ? (char)s[i] : '?';
    return r;
}

/* Top-level windows, front-most first; XQueryTree lists the bottom one first. */
static Window *TopLevels(Display *d, unsigned *count)
{
    Window root, parent, *kids = NULL;
    if (!XQueryTree(d, DefaultRootWindow(d), &root, &parent, &kids, count))
        *count = 0;
    for (unsigned i = 0; i < *count / 2; i++)
    {
        Window t = kids[i];
        kids[i] = kids[*count - 1 - i];
        kids[*count - 1 - i] = t;
    }
    return kids;
}

static Window TopLevelOf(Display *d, Window w)
{
    Window root, parent, *kids;
    unsigned n;
    while (w && XQueryTree(d, w, &root, &parent, &kids, &n))
    {
        if (kids)
            XFree(kids);
        if (parent == root)
            return w;
        w = parent;
    }
    return 0;
}

BOOL EnumWindows(EnumProc cb, intptr_t lParam)
{
    unsigned n;
    Window *kids = TopLevels(D(), &n);
    for (unsigned i = 0; i < n && cb(kids[i], lParam); i++)
        ;
    if (kids)
        XFree(kids);
    return 1;
}

BOOL IsWindowVisible(HWND h)
{
    XWindowAttributes a;
    return XGetWindowAttributes(D(), h, &a) && a.map_state == IsViewable;
}

BOOL IsIconic(HWND h) { return 0; }
int GetWindowLongW(HWND h, int index) { return 0; }

BOOL GetWindowRect(HWND h, RECT *r)
{
    XWindowAttributes a;
    Window child;
    int x, y;
    if (!h || !XGetWindowAttributes(D(), h, &a))
        return 0;
    XTranslateCoordinates(dpy, h, a.root, 0, 0, &x, &y, &child);
    r->left = x;
    r->top = y;
    r->right = x + a.width;
    r->bottom = y + a.height;
    return 1;
}

uint32_t GetWindowThreadProcessId(HWND h, uint32_t *pid)
{
    XResClientIdSpec spec = { h, XRES_CLIENT_ID_PID_MASK };
    XResClientIdValue *ids = NULL;
    long n = 0;
    *pid = 0;
    if (XResQueryClientIds(D(), 1, &spec, &n, &ids) == Success)
    {
        for (long i = 0; i < n; i++)
            if (XResGetClientPid(&ids[i]) > 0)
                *pid = XResGetClientPid(&ids[i]);
        XResClientIdsDestroy(n, ids);
    }
    return *pid;
}

int GetClassName(HWND h, uint16_t *buf, int max)
{
    XClassHint hint = { 0 };
    int n = 0;
    if (XGetClassHint(D(), h, &hint))
    {
        for (; hint.res_class[n] && n < max - 1; n++)
            buf[n] = (unsigned char)hint.res_class[n];
        XFree(hint.res_name);
        XFree(hint.res_class);
    }
    if (max > 0)
        buf[n] = 0;
    return n;
}

HWND GetForegroundWindow(void)
{
    Window focus;
    int revert;
    XGetInputFocus(D(), &focus, &revert);
    /* PointerRoot (1) and None mean no window holds the focus. */
    return focus > PointerRoot ? TopLevelOf(dpy, focus) : 0;
}

BOOL SetForegroundWindow(HWND h)
{
    if (!IsWindowVisible(h))
        return 0;
    XRaiseWindow(dpy, TopLevelOf(dpy, h));
    XSetInputFocus(dpy, h, RevertToParent, CurrentTime);
    XFlush(dpy);
    return 1;
}

/* The atom gives every process on the display the same number for one name. */
unsigned RegisterWindowMessage(const uint16_t *name)
{
    char *s = Narrow(name);
    unsigned r = 0xC000 + (unsigned)XInternAtom(D(), s, False);
    free(s);
    return r;
}

HWND FindWindow(const uint16_t *cls, const uint16_t *title)
{
    char *c = cls ? Narrow(cls) : NULL, *t = title ? Narrow(title) : NULL;
    unsigned n;
    HWND found = 0;
    Window *kids = TopLevels(D(), &n);
    for (unsigned i = 0; i < n && !found; i++)
    {
        char *name = NULL;
        XClassHint hint = { 0 };
        BOOL ok = 1;
        if (t)
            ok = XFetchName(dpy, kids[i], &name) && strcmp(name, t) == 0;
        if (ok && c)
            ok = XGetClassHint(dpy, kids[i], &hint) && strcmp(hint.res_class, c) == 0;
        if (ok)
            found = kids[i];
        if (name)
            XFree(name);
        if (hint.res_name)
            XFree(hint.res_name);
        if (hint.res_class)
            XFree(hint.res_class);
    }
    if (kids)
        XFree(kids);
    free(c);
    free(t);
    return found;
}

/* Mono's X11 driver takes this client message as a posted message for the window it is sent to. */
static void Post(Display *d, Window w, unsigned msg, intptr_t wp, intptr_t lp)
{
    XEvent e;
    memset(&e, 0, sizeof e);
    e.xclient.type = ClientMessage;
    e.xclient.window = w;
    e.xclient.message_type = XInternAtom(d, "_SWF_PostMessageAtom", False);
    e.xclient.format = 32;
    e.xclient.data.l[0] = w;
    e.xclient.data.l[1] = msg;
    e.xclient.data.l[2] = wp;
    e.xclient.data.l[3] = lp;
    XSendEvent(d, w, False, NoEventMask, &e);
}

BOOL PostMessage(HWND h, unsigned msg, intptr_t wp, intptr_t lp)
{
    if (h != HWND_BROADCAST)
        Post(D(), h, msg, wp, lp);
    else
    {
        /* A form's handle is the client window inside its top-level X window, so both get one. */
        unsigned n, m;
        Window *tops = TopLevels(D(), &n), root, parent, *kids;
        for (unsigned i = 0; i < n; i++)
        {
            Post(dpy, tops[i], msg, wp, lp);
            if (XQueryTree(dpy, tops[i], &root, &parent, &kids, &m) && kids)
            {
                for (unsigned j = 0; j < m; j++)
                    Post(dpy, kids[j], msg, wp, lp);
                XFree(kids);
            }
        }
        if (tops)
            XFree(tops);
    }
    XFlush(dpy);
    return 1;
}

/* Hotkeys: grabs on a connection of their own, read by a thread that posts WM_HOTKEY. */
typedef struct { HWND hwnd; int id, mods, vk; KeyCode code; unsigned state; } HotKey;
static HotKey keys[32];
static int keyCount;
static Display *hk;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int grabFailed;

static KeySym KeySymOf(int vk)
{
    static const struct { int vk; KeySym sym; } table[] = {
        { 0x08, XK_BackSpace }, { 0x09, XK_Tab }, { 0x0D, XK_Return }, { 0x10, XK_Shift_L },
        { 0x11, XK_Control_L }, { 0x12, XK_Alt_L }, { 0x13, XK_Pause }, { 0x1B, XK_Escape },
        { 0x20, XK_space }, { 0x21, XK_Prior }, { 0x22, XK_Next }, { 0x23, XK_End },
        { 0x24, XK_Home }, { 0x25, XK_Left }, { 0x26, XK_Up }, { 0x27, XK_Right },
        { 0x28, XK_Down }, { 0x2C, XK_Print }, { 0x2D, XK_Insert }, { 0x2E, XK_Delete },
        { 0x91, XK_Scroll_Lock }, { 0xA1, XK_Shift_R }, { 0xA3, XK_Control_R }, { 0xA5, XK_Alt_R },
    };
    if (vk >= '0' && vk <= '9')
        return XK_0 + (vk - '0');
    if (vk >= 'A' && vk <= 'Z')
        return XK_a + (vk - 'A');
    if (vk >= 0x60 && vk <= 0x69)
        return XK_KP_0 + (vk - 0x60);
    if (vk >= 0x70 && vk <= 0x87)
        return XK_F1 + (vk - 0x70);
    for (size_t i = 0; i < sizeof table / sizeof table[0]; i++)
        if (table[i].vk == vk)
            return table[i].sym;
    return NoSymbol;
}

static int OnGrabError(Display *d, XErrorEvent *e)
{
    grabFailed = 1;
    return 0;
}

/* A grab is made also with Caps Lock and Num Lock on, which X counts as modifiers. */
static const unsigned Locks[] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };

static void *HotKeyLoop(void *arg)
{
    struct pollfd p = { ConnectionNumber(hk), POLLIN, 0 };
    for (;;)
    {
        pthread_mutex_lock(&lock);
        while (XPending(hk))
        {
            XEvent e;
            XNextEvent(hk, &e);
            if (e.type != KeyPress)
                continue;
            unsigned state = e.xkey.state & ~(LockMask | Mod2Mask);
            for (int i = 0; i < keyCount; i++)
                if (keys[i].code == e.xkey.keycode && keys[i].state == state)
                    Post(hk, keys[i].hwnd, WM_HOTKEY, keys[i].id, (keys[i].mods & 0xF) | (keys[i].vk << 16));
            XFlush(hk);
        }
        pthread_mutex_unlock(&lock);
        poll(&p, 1, 50);
    }
    return NULL;
}

BOOL RegisterHotKey(HWND h, int id, int mods, int vk)
{
    pthread_t t;
    KeySym sym = KeySymOf(vk);
    if (sym == NoSymbol || keyCount == 32)
        return 0;
    pthread_mutex_lock(&lock);
    if (!hk && (hk = XOpenDisplay(NULL)) != NULL)
        pthread_create(&t, NULL, HotKeyLoop, NULL);
    HotKey k = { h, id, mods, vk, XKeysymToKeycode(hk, sym), 0 };
    /* Keycode 0 would grab every key (AnyKey); a key this keyboard lacks is refused instead. */
    if (!k.code)
    {
        pthread_mutex_unlock(&lock);
        return 0;
    }
    if (mods & 1) k.state |= Mod1Mask;
    if (mods & 2) k.state |= ControlMask;
    if (mods & 4) k.state |= ShiftMask;
    if (mods & 8) k.state |= Mod4Mask;
    Window root = DefaultRootWindow(hk);
    /* The handler is swapped only around this grab, so Mono's own handler sees its own errors. */
    XSync(hk, False);
    grabFailed = 0;
    int (*old)(Display *, XErrorEvent *) = XSetErrorHandler(OnGrabError);
    for (int i = 0; i < 4; i++)
        XGrabKey(hk, k.code, k.state | Locks[i], root, False, GrabModeAsync, GrabModeAsync);
    XSync(hk, False);
    if (grabFailed)
    {
        for (int i = 0; i < 4; i++)
            XUngrabKey(hk, k.code, k.state | Locks[i], root);
        XSync(hk, False);
    }
    XSetErrorHandler(old);
    if (!grabFailed)
        keys[keyCount++] = k;
    pthread_mutex_unlock(&lock);
    return !grabFailed;
}

BOOL UnregisterHotKey(HWND h, int id)
{
    BOOL found = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < keyCount; i++)
        if (keys[i].hwnd == h && keys[i].id == id)
        {
            for (int j = 0; j < 4; j++)
                XUngrabKey(hk, keys[i].code, keys[i].state | Locks[j], DefaultRootWindow(hk));
            XFlush(hk);
            keys[i--] = keys[--keyCount];
            found = 1;
        }
    pthread_mutex_unlock(&lock);
    return found;
}

short GetAsyncKeyState(int vk)
{
    char map[32];
    KeySym syms[2] = { KeySymOf(vk), NoSymbol };
    /* The generic modifier codes stand for either the left or the right key. */
    if (vk >= 0x10 && vk <= 0x12)
        syms[1] = KeySymOf(vk == 0x10 ? 0xA1 : vk == 0x11 ? 0xA3 : 0xA5);
    XQueryKeymap(D(), map);
    for (int i = 0; i < 2; i++)
    {
        KeyCode c = syms[i] == NoSymbol ? 0 : XKeysymToKeycode(dpy, syms[i]);
        if (c && (map[c / 8] & (1 << (c % 8))))
            return (short)0x8000;
    }
    return 0;
}

/* The low-level keyboard hook is plain here: it hands back a handle and is never called. */
intptr_t SetWindowsHookEx(int id, void *proc, intptr_t mod, uint32_t thread) { return 1; }
BOOL UnhookWindowsHookEx(intptr_t h) { return 1; }
intptr_t CallNextHookEx(intptr_t h, int code, intptr_t w, intptr_t l) { return 0; }

/* kernel32: Mono's own config maps kernel32.dll to the runtime itself, where this symbol is found
 * because Mono loads this library globally at the first user32 call, which comes first. */
intptr_t GetModuleHandle(const uint16_t *name) { return 1; }
