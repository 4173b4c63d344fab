/* Stand-in for Windows' user32.dll on X11: the five functions that ProgramAsk.cs imports, and no
 * more. Windows itself is not rebuilt here; this lets the program's own code run on the X display
 * it is started on. Built into libuser32.so next to ProgramAsk.exe, where Mono looks for it.
 * Window handles are X window ids. A hotkey is a key grab on the root window, and a press is
 * delivered to the owning WinForms window as WM_HOTKEY through Mono's posted-message atom. */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/keysym.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>

#define WM_HOTKEY 0x0312
#define MAX_HOTKEYS 16

typedef struct { intptr_t h; int id; KeyCode key; unsigned int mods; } Hotkey;

static Display *d;
static pthread_once_t once = PTHREAD_ONCE_INIT;
static Hotkey hotkeys[MAX_HOTKEYS];
static int hotkeyCount;
static int lastError;
static XErrorHandler previousHandler;
static Atom postMessageAtom, netWmName;

/* Errors on this library's own connection are recorded; the program's own are passed on. */
static int OnError(Display *dpy, XErrorEvent *e)
{
    if (dpy == d) { lastError = e->error_code; return 0; }
    return previousHandler ? previousHandler(dpy, e) : 0;
}

/* Reads the connection only while holding the display lock, so that an error is always handled by
 * the call that caused it. The timeout picks up events that another call has queued. */
static void *ReadEvents(void *unused)
{
    const unsigned int used = ShiftMask | ControlMask | Mod1Mask | Mod4Mask;
    struct pollfd fd = { ConnectionNumber(d), POLLIN, 0 };
    XEvent ev;
    (void)unused;
    for (;;)
    {
        poll(&fd, 1, 100);
        XLockDisplay(d);
        while (XPending(d))
        {
            XNextEvent(d, &ev);
            if (ev.type != KeyPress) continue;
            for (int i = 0; i < hotkeyCount; i++)
            {
                Hotkey *k = &hotkeys[i];
                if (k->key != ev.xkey.keycode || k->mods != (ev.xkey.state & used)) continue;
                XEvent msg = { 0 };
                msg.xclient.type = ClientMessage;
                msg.xclient.window = (Window)k->h;
                msg.xclient.message_type = postMessageAtom;
                msg.xclient.format = 32;
                msg.xclient.data.l[0] = k->h;
                msg.xclient.data.l[1] = WM_HOTKEY;
                msg.xclient.data.l[2] = k->id;
                XSendEvent(d, msg.xclient.window, False, NoEventMask, &msg);
                XFlush(d);
            }
        }
        XUnlockDisplay(d);
    }
    return NULL;
}

static void Init(void)
{
    pthread_t reader;
    XInitThreads();
    d = XOpenDisplay(NULL);
    if (!d) return;
    postMessageAtom = XInternAtom(d, "_SWF_PostMessageAtom", False);
    netWmName = XInternAtom(d, "_NET_WM_NAME", False);
    previousHandler = XSetErrorHandler(OnError);
    pthread_create(&reader, NULL, ReadEvents, NULL);
}

static Display *Connection(void)
{
    pthread_once(&once, Init);
    return d;
}

/* Copies UTF-8 text into a UTF-16 buffer of n characters with its terminator, as Windows does. */
static int CopyText(const unsigned char *s, uint16_t *buf, int n)
{
    int len = 0;
    while (*s)
    {
        uint32_t c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        for (; more && (*s & 0xC0) == 0x80; more--) c = (c << 6) | (*s++ & 0x3F);
        if (c >= 0x10000)
        {
            if (len + 2 > n - 1) break;
            buf[len++] = 0xD800 + ((c - 0x10000) >> 10);
            buf[len++] = 0xDC00 + (c & 0x3FF);
        }
        else
        {
            if (len + 1 > n - 1) break;
            buf[len++] = c;
        }
    }
    if (n > 0) buf[len] = 0;
    return len;
}

/* Reads the text property prop of window h, decoded from whatever encoding the window set, and
 * copies its item-th string. Returns -1 when the window has no such property. */
static int ReadText(intptr_t h, Atom prop, int item, uint16_t *buf, int n)
{
    XTextProperty tp;
    char **list;
    int count, len = -1;
    if (n > 0) buf[0] = 0;
    if (!Connection() || !h || !XGetTextProperty(d, (Window)h, &tp, prop)) return -1;
    if (tp.value && Xutf8TextPropertyToTextList(d, &tp, &list, &count) >= Success)
    {
        if (count > item) len = CopyText((unsigned char *)list[item], buf, n);
        XFreeStringList(list);
    }
    if (tp.value) XFree(tp.value);
    return len;
}

intptr_t GetForegroundWindow(void)
{
    Window focus, root, parent, *children;
    unsigned int count;
    int revert;
    if (!Connection()) return 0;
    XGetInputFocus(d, &focus, &revert);
    if (focus == None || focus == PointerRoot) return 0;
    /* The focus may sit in a child window; its top-level window is the child of the root. */
    for (;;)
    {
        if (!XQueryTree(d, focus, &root, &parent, &children, &count)) return 0;
        if (children) XFree(children);
        if (parent == root) return focus;
        focus = parent;
    }
}

int GetClassName(intptr_t h, uint16_t *buf, int n)
{
    /* WM_CLASS holds the instance name, then the class name. */
    int len = ReadText(h, XA_WM_CLASS, 1, buf, n);
    return len < 0 ? 0 : len;
}

int GetWindowText(intptr_t h, uint16_t *buf, int n)
{
    int len = Connection() ? ReadText(h, netWmName, 0, buf, n) : -1;
    if (len < 0) len = ReadText(h, XA_WM_NAME, 0, buf, n);
    return len < 0 ? 0 : len;
}

int RegisterHotKey(intptr_t h, int id, unsigned int mods, unsigned int vk)
{
    /* MOD_ALT, MOD_CONTROL, MOD_SHIFT and MOD_WIN; VK_F1 to VK_F24 are the function keys. */
    unsigned int mask = (mods & 1 ? Mod1Mask : 0) | (mods & 2 ? ControlMask : 0) |
                        (mods & 4 ? ShiftMask : 0) | (mods & 8 ? Mod4Mask : 0);
    KeyCode key;
    int ok;
    if (!Connection() || vk < 0x70 || vk > 0x87 || hotkeyCount == MAX_HOTKEYS) return 0;
    key = XKeysymToKeycode(d, XK_F1 + (vk - 0x70));
    if (!key) return 0;
    XLockDisplay(d);
    lastError = 0;
    XGrabKey(d, key, mask, DefaultRootWindow(d), False, GrabModeAsync, GrabModeAsync);
    XSync(d, False);
    /* Another client holding the same grab makes the server refuse it, as Windows refuses a
     * hotkey that is already registered. */
    ok = lastError == 0;
    if (ok) hotkeys[hotkeyCount++] = (Hotkey){ h, id, key, mask };
    XUnlockDisplay(d);
    return ok;
}

int UnregisterHotKey(intptr_t h, int id)
{
    int found = 0;
    if (!Connection()) return 0;
    XLockDisplay(d);
    for (int i = 0; i < hotkeyCount; i++)
    {
        if (hotkeys[i].h != h || hotkeys[i].id != id) continue;
        XUngrabKey(d, hotkeys[i].key, hotkeys[i].mods, DefaultRootWindow(d));
        XFlush(d);
        hotkeys[i] = hotkeys[--hotkeyCount];
        found = 1;
        break;
    }
    XUnlockDisplay(d);
    return found;
}
