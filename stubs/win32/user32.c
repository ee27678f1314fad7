/* Stand-in for Windows' user32.dll, used only here (Linux, Mono, Xvfb): the calls Native makes,
   done on the X display in DISPLAY. Mono's Control.Handle is the X window id, so an HWND here is
   an X window. */
#define _GNU_SOURCE
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/XKBlib.h>
#include <X11/keysym.h>
#include <poll.h>
#include <pthread.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>
#include <sys/syscall.h>
#include "win32.h"

typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t cx, cy; } SIZE;
typedef struct { void *hwnd; uint32_t message; uintptr_t wParam; intptr_t lParam; uint32_t time; POINT pt; } MSG;
typedef struct { POINT pt; uint32_t mouseData, flags, time; uintptr_t dwExtraInfo; } MSLLHOOKSTRUCT;
typedef struct { uint8_t BlendOp, BlendFlags, SourceConstantAlpha, AlphaFormat; } BLENDFUNCTION;
typedef intptr_t (*HOOKPROC)(int code, uintptr_t wParam, intptr_t lParam);

enum { WM_QUIT = 0x12, WM_MOUSEMOVE = 0x200, WM_LBUTTONDOWN, WM_LBUTTONUP, WM_RBUTTONDOWN = 0x204, WM_RBUTTONUP,
       WM_HOTKEY = 0x312, WH_MOUSE_LL = 14, ULW_ALPHA = 2,
       MOD_ALT = 1, MOD_CONTROL = 2, MOD_SHIFT = 4, MOD_NOREPEAT = 0x4000, VK_ESCAPE = 0x1B, VK_SPACE = 0x20 };

/* dpy serves the calls of any thread; hk belongs to the hotkey thread, since key events come to
   the connection that grabbed the keys. */
static Display *dpy, *hk;
static Atom post_atom;
static pthread_mutex_t hk_lock = PTHREAD_MUTEX_INITIALIZER;

static void open_display(void)
{
    XInitThreads();
    dpy = XOpenDisplay(NULL);
    hk = XOpenDisplay(NULL);
    /* Mono turns a ClientMessage of this type into a message posted to the window's WndProc. */
    post_atom = XInternAtom(hk, "_SWF_PostMessageAtom", False);
    /* Held keys then repeat without releases between, so MOD_NOREPEAT can see the repeats. */
    XkbSetDetectableAutoRepeat(hk, True, NULL);
}

static Display *display(void)
{
    static pthread_once_t once = PTHREAD_ONCE_INIT;
    pthread_once(&once, open_display);
    return dpy;
}

static uint32_t now_ms(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (uint32_t)(t.tv_sec * 1000 + t.tv_nsec / 1000000);
}

int GetCursorPos(POINT *p)
{
    Display *d = display();
    Window root, child;
    int wx, wy;
    unsigned mask;
    return XQueryPointer(d, DefaultRootWindow(d), &root, &child, &p->x, &p->y, &wx, &wy, &mask);
}

/* ---- low-level mouse hook: GetMessage on the hook thread feeds it from the X pointer ---- */

static HOOKPROC hook_proc;
static volatile pid_t quit_tid;

void *SetWindowsHookExW(int id, HOOKPROC proc, void *mod, uint32_t tid)
{
    if (id != WH_MOUSE_LL) return NULL;
    hook_proc = proc;
    return &hook_proc;
}

int UnhookWindowsHookEx(void *hook) { hook_proc = NULL; return 1; }

intptr_t CallNextHookEx(void *hook, int code, uintptr_t wParam, intptr_t lParam) { return 0; }

static void call_hook(uint32_t msg, int x, int y)
{
    MSLLHOOKSTRUCT h = { { x, y }, 0, 0, now_ms(), 0 };
    if (hook_proc) hook_proc(0 /* HC_ACTION */, msg, (intptr_t)&h);
}

/* Only WM_QUIT is ever posted, so the queue is just the thread it was posted to. */
int PostThreadMessageW(uint32_t tid, uint32_t msg, uintptr_t wParam, intptr_t lParam)
{
    if (msg != WM_QUIT) return 0;
    quit_tid = tid;
    return 1;
}

/* Returns 0 on WM_QUIT. Until then it samples the pointer about every 10 ms and calls the hook
   for each move and each change of the left or right button. */
int GetMessageW(MSG *m, void *hwnd, uint32_t min, uint32_t max)
{
    Display *d = display();
    pid_t self = syscall(SYS_gettid);
    Window root, child;
    int x, y, wx, wy, lx = 0, ly = 0, first = 1;
    unsigned mask, last = 0;
    while (quit_tid != self)
    {
        XQueryPointer(d, DefaultRootWindow(d), &root, &child, &x, &y, &wx, &wy, &mask);
        if (!first)
        {
            if (x != lx || y != ly) call_hook(WM_MOUSEMOVE, x, y);
            if ((mask ^ last) & Button1Mask) call_hook(mask & Button1Mask ? WM_LBUTTONDOWN : WM_LBUTTONUP, x, y);
            if ((mask ^ last) & Button3Mask) call_hook(mask & Button3Mask ? WM_RBUTTONDOWN : WM_RBUTTONUP, x, y);
        }
        first = 0; lx = x; ly = y; last = mask;
        usleep(10000);
    }
    quit_tid = 0;
    memset(m, 0, sizeof *m);
    m->message = WM_QUIT;
    return 0;
}

int TranslateMessage(const MSG *m) { return 0; }
intptr_t DispatchMessageW(const MSG *m) { return 0; }

/* ---- hotkeys: key grabs on the root window, turned into WM_HOTKEY for the window ---- */

typedef struct { Window hwnd; int id, used, down; unsigned mods, xmods; KeyCode key; } Hotkey;
static Hotkey hotkeys[16];
static int grab_failed;

static int on_grab_error(Display *d, XErrorEvent *e) { grab_failed = 1; return 0; }

/* Windows ignores Caps Lock and Num Lock (Mod2) for hotkeys, so each is grabbed with all four. */
static void grab(Hotkey *h, int on)
{
    static const unsigned locks[] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };
    for (int i = 0; i < 4; i++)
        if (on) XGrabKey(hk, h->key, h->xmods | locks[i], DefaultRootWindow(hk), False, GrabModeAsync, GrabModeAsync);
        else XUngrabKey(hk, h->key, h->xmods | locks[i], DefaultRootWindow(hk));
}

static void *hotkey_thread(void *arg)
{
    for (;;)
    {
        struct pollfd p = { ConnectionNumber(hk), POLLIN, 0 };
        poll(&p, 1, 100);
        pthread_mutex_lock(&hk_lock);
        while (XPending(hk))
        {
            XEvent e;
            XNextEvent(hk, &e);
            if (e.type != KeyPress && e.type != KeyRelease) continue;
            for (Hotkey *h = hotkeys; h < hotkeys + 16; h++)
            {
                if (!h->used || h->key != e.xkey.keycode) continue;
                if (e.type == KeyRelease) { h->down = 0; continue; }
                if ((e.xkey.state & (ShiftMask | ControlMask | Mod1Mask)) != h->xmods) continue;
                int repeat = h->down;
                h->down = 1;
                if (repeat && (h->mods & MOD_NOREPEAT)) continue;
                XEvent m = { 0 };
                m.xclient.type = ClientMessage;
                m.xclient.window = h->hwnd;
                m.xclient.message_type = post_atom;
                m.xclient.format = 32;
                m.xclient.data.l[0] = h->hwnd;
                m.xclient.data.l[1] = WM_HOTKEY;
                m.xclient.data.l[2] = h->id;
                XSendEvent(hk, h->hwnd, False, NoEventMask, &m);
                XFlush(hk);
            }
        }
        pthread_mutex_unlock(&hk_lock);
    }
    return NULL;
}

static void start_hotkey_thread(void)
{
    pthread_t t;
    pthread_create(&t, NULL, hotkey_thread, NULL);
    pthread_detach(t);
}

int RegisterHotKey(void *hwnd, int id, unsigned mods, unsigned vk)
{
    static pthread_once_t once = PTHREAD_ONCE_INIT;
    display();
    pthread_once(&once, start_hotkey_thread);
    KeySym sym = vk == VK_SPACE ? XK_space : vk == VK_ESCAPE ? XK_Escape : NoSymbol;   /* the keys Native's callers use */
    unsigned xmods = (mods & MOD_ALT ? Mod1Mask : 0) | (mods & MOD_CONTROL ? ControlMask : 0) | (mods & MOD_SHIFT ? ShiftMask : 0);
    Hotkey *free_slot = NULL;
    int ok = 0;
    pthread_mutex_lock(&hk_lock);
    KeyCode key = sym == NoSymbol ? 0 : XKeysymToKeycode(hk, sym);
    for (Hotkey *h = hotkeys; h < hotkeys + 16; h++)
    {
        if (h->used && ((h->hwnd == (Window)hwnd && h->id == id) || (h->key == key && h->xmods == xmods))) key = 0;
        if (!h->used && !free_slot) free_slot = h;
    }
    if (key && free_slot)
    {
        Hotkey h = { (Window)hwnd, id, 1, 0, mods, xmods, key };
        /* A combination another X client holds fails with BadAccess, as RegisterHotKey fails
           for one another program has registered. */
        XSync(hk, False);
        XErrorHandler old = XSetErrorHandler(on_grab_error);
        grab_failed = 0;
        grab(&h, 1);
        XSync(hk, False);
        XSetErrorHandler(old);
        if (grab_failed) { grab(&h, 0); XFlush(hk); }
        else { *free_slot = h; ok = 1; }
    }
    pthread_mutex_unlock(&hk_lock);
    return ok;
}

int UnregisterHotKey(void *hwnd, int id)
{
    int ok = 0;
    pthread_mutex_lock(&hk_lock);
    for (Hotkey *h = hotkeys; h < hotkeys + 16; h++)
        if (h->used && h->hwnd == (Window)hwnd && h->id == id)
        {
            grab(h, 0);
            XFlush(hk);
            h->used = 0;
            ok = 1;
        }
    pthread_mutex_unlock(&hk_lock);
    return ok;
}

/* ---- windows: the foreground window and its class ---- */

/* With no window manager the focus is often PointerRoot; then the top-level window under the
   pointer is the one in front. */
void *GetForegroundWindow(void)
{
    Display *d = display();
    Window w, root = DefaultRootWindow(d), r, child;
    int revert, x, y, wx, wy;
    unsigned mask;
    XGetInputFocus(d, &w, &revert);
    if (w == None || w == PointerRoot || w == root)
    {
        XQueryPointer(d, root, &r, &child, &x, &y, &wx, &wy, &mask);
        w = child ? child : root;
    }
    return (void *)w;
}

/* GA_ROOT, the only flag Native passes: the child of the root window that holds hwnd. */
void *GetAncestor(void *hwnd, unsigned flags)
{
    Display *d = display();
    Window w = (Window)hwnd, root, parent, *kids;
    unsigned n;
    while (w && XQueryTree(d, w, &root, &parent, &kids, &n))
    {
        if (kids) XFree(kids);
        if (w == root || parent == root) break;
        w = parent;
    }
    return (void *)w;
}

/* The WM_CLASS class, so an X window of class CabinetWClass stands in for Explorer. */
int GetClassNameW(void *hwnd, uint16_t *name, int max)
{
    XClassHint ch;
    int n = 0;
    if (hwnd && max > 0 && XGetClassHint(display(), (Window)hwnd, &ch))
    {
        for (; ch.res_class && ch.res_class[n] && n < max - 1; n++) name[n] = (unsigned char)ch.res_class[n];
        XFree(ch.res_name);
        XFree(ch.res_class);
    }
    if (max > 0) name[n] = 0;
    return n;
}

/* Raises the top-level window; the callers pass SWP_NOMOVE | SWP_NOSIZE. */
int SetWindowPos(void *hwnd, void *after, int x, int y, int cx, int cy, unsigned flags)
{
    XRaiseWindow(display(), (Window)GetAncestor(hwnd, 2));
    XFlush(dpy);
    return 1;
}

/* ---- the layered window ---- */

DC *GetDC(void *hwnd) { return calloc(1, sizeof(DC)); }
int ReleaseDC(void *hwnd, DC *dc) { free(dc); return 1; }

/* The DC's bitmap becomes the window's background, so X repaints it on every expose, also before
   the window is first shown. Without a compositor X has no window alpha: the premultiplied pixels
   come out as if over black, dimmed by the fade's constant alpha. */
int UpdateLayeredWindow(void *hwnd, DC *dst, POINT *pdst, SIZE *size, DC *src, POINT *psrc, uint32_t key, BLENDFUNCTION *blend, uint32_t flags)
{
    Display *d = display();
    Bitmap *b = src->bmp;
    int w = size->cx, h = size->cy, scr = DefaultScreen(d);
    unsigned a = flags & ULW_ALPHA ? blend->SourceConstantAlpha : 255;
    if (!b || psrc->x + w > b->w || psrc->y + h > b->h) return 0;
    uint32_t *px = malloc((size_t)w * h * 4);
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
        {
            uint32_t s = b->bits[(size_t)(psrc->y + y) * b->w + psrc->x + x];
            px[y * w + x] = ((s >> 16 & 255) * a / 255) << 16 | ((s >> 8 & 255) * a / 255) << 8 | (s & 255) * a / 255;
        }
    XImage *img = XCreateImage(d, DefaultVisual(d, scr), DefaultDepth(d, scr), ZPixmap, 0, (char *)px, w, h, 32, w * 4);
    Pixmap pm = XCreatePixmap(d, (Window)hwnd, w, h, DefaultDepth(d, scr));
    GC gc = XCreateGC(d, pm, 0, NULL);
    XPutImage(d, pm, gc, img, 0, 0, 0, 0, w, h);
    XFreeGC(d, gc);
    XSetWindowBackgroundPixmap(d, (Window)hwnd, pm);
    XFreePixmap(d, pm);
    XClearWindow(d, (Window)hwnd);
    XFlush(d);
    XDestroyImage(img);
    return 1;
}
