/* user32.dll 替身（X11）的消息部分：RegisterHotKey / UnregisterHotKey / SendMessage(W)。与 user32.c、hooks.c 一起编译。
 * 热键：在自己的 X 连接上对根窗口 XGrabKey（另抓 NumLock / CapsLock 开着的组合），按下时别的窗口收不到；
 * 一个线程读键，把 WM_HOTKEY 作为 _SWF_PostMessageAtom 类型的 ClientMessage（data.l = hWnd, 消息, wParam, lParam）
 * 发给登记它的窗口，Mono 的 X11 驱动把它当投递的消息交给该窗口的 WndProc。
 * SendMessage 只答 EM_GETFIRSTVISIBLELINE：经宿主 mono 进程导出的嵌入 API（dlsym，不另链运行时）
 * 问 hWnd 背后的托管文本框顶端是第几行；其余消息（WM_SETREDRAW 等）答 0。 */
#include <X11/Xlib.h>
#include <X11/XKBlib.h>
#include <X11/keysym.h>
#include <dlfcn.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>

extern unsigned long aj_vk_to_keysym(unsigned vk);   /* user32.c */

enum { MOD_ALT = 1, MOD_CONTROL = 2, MOD_SHIFT = 4, MOD_WIN = 8, MOD_NOREPEAT = 0x4000, WM_HOTKEY = 0x0312 };
#define XMODS (ShiftMask | ControlMask | Mod1Mask | Mod4Mask)

typedef struct { intptr_t hwnd; int id; unsigned mods, vk, xmods; KeyCode kc; int down; } HOTKEY;
static HOTKEY hk[64];
static int nhk, x_error;
static pthread_mutex_t hmu = PTHREAD_MUTEX_INITIALIZER;
static Display *hd;            /* 热键的连接：抓键、读键、发消息都在它上面，持 hmu 才用 */
static Atom post_atom;
static unsigned locks[4];      /* 无、CapsLock、NumLock、两者 */
static XErrorHandler prev_handler;

/* 本连接的错误（抓键冲突、窗口已消失）记下不报，其他连接的交回原处理器 */
static int on_error(Display *d, XErrorEvent *e) { if (d != hd) return prev_handler ? prev_handler(d, e) : 0; x_error = e->error_code; return 0; }

static void post(const HOTKEY *h)
{
    XEvent e = { .xclient = { .type = ClientMessage, .window = (Window)h->hwnd, .message_type = post_atom, .format = 32 } };
    long l[4] = { (long)h->hwnd, WM_HOTKEY, h->id, (long)((h->mods & 0xF) | h->vk << 16) };
    for (int i = 0; i < 4; i++) e.xclient.data.l[i] = l[i];
    XSendEvent(hd, (Window)h->hwnd, False, 0, &e);
    XFlush(hd);
}

static void *hotkey_main(void *unused)
{
    (void)unused;
    struct pollfd p = { ConnectionNumber(hd), POLLIN, 0 };
    for (;;) {
        pthread_mutex_lock(&hmu);
        while (XPending(hd)) {
            XEvent e;
            XNextEvent(hd, &e);
            if (e.type != KeyPress && e.type != KeyRelease) continue;
            for (int i = 0; i < nhk; i++) {
                if (hk[i].kc != e.xkey.keycode) continue;
                if (e.type == KeyRelease) hk[i].down = 0;   /* 放开：不论此时按着哪些修饰键 */
                else if (hk[i].xmods == (e.xkey.state & XMODS)) {
                    if (!hk[i].down || !(hk[i].mods & MOD_NOREPEAT)) post(&hk[i]);
                    hk[i].down = 1;
                }
            }
        }
        pthread_mutex_unlock(&hmu);
        poll(&p, 1, 100);   /* XSync 等可能已把事件读进队列，所以也定时看一眼 */
    }
    return NULL;
}

/* 持 hmu 调用 */
static int start(void)
{
    pthread_t t;
    if (hd) return 1;
    if (!(hd = XOpenDisplay(NULL))) return 0;
    prev_handler = XSetErrorHandler(on_error);
    post_atom = XInternAtom(hd, "_SWF_PostMessageAtom", False);
    XkbSetDetectableAutoRepeat(hd, True, NULL);   /* 按住不放只来 KeyPress，MOD_NOREPEAT 才认得出 */
    unsigned num = XkbKeysymToModifiers(hd, XK_Num_Lock);
    locks[1] = LockMask; locks[2] = num; locks[3] = num | LockMask;
    if (pthread_create(&t, NULL, hotkey_main, NULL)) { XCloseDisplay(hd); hd = NULL; return 0; }
    pthread_detach(t);
    return 1;
}

static void grab(KeyCode kc, unsigned xmods, int on)
{
    for (int i = 0; i < 4; i++)
        if (on) XGrabKey(hd, kc, xmods | locks[i], DefaultRootWindow(hd), False, GrabModeAsync, GrabModeAsync);
        else XUngrabKey(hd, kc, xmods | locks[i], DefaultRootWindow(hd));
}

/* 同一键加同样的修饰键已被登记（本进程或别的 X 程序抓着）时失败，同 Windows */
int RegisterHotKey(intptr_t hwnd, int id, unsigned mods, unsigned vk)
{
    pthread_mutex_lock(&hmu);
    KeySym ks = start() ? aj_vk_to_keysym(vk) : NoSymbol;
    KeyCode kc = ks ? XKeysymToKeycode(hd, ks) : 0;
    unsigned xm = (mods & MOD_ALT ? Mod1Mask : 0) | (mods & MOD_CONTROL ? ControlMask : 0)
                | (mods & MOD_SHIFT ? ShiftMask : 0) | (mods & MOD_WIN ? Mod4Mask : 0);
    int ok = kc && nhk < 64;
    for (int i = 0; i < nhk; i++) if (hk[i].kc == kc && hk[i].xmods == xm) ok = 0;
    if (ok) {
        x_error = 0;
        grab(kc, xm, 1);
        XSync(hd, False);
        if (x_error) { grab(kc, xm, 0); XSync(hd, False); ok = 0; }
        else hk[nhk++] = (HOTKEY){ hwnd, id, mods, vk, xm, kc, 0 };
    }
    pthread_mutex_unlock(&hmu);
    return ok;
}

int UnregisterHotKey(intptr_t hwnd, int id)
{
    int found = 0;
    pthread_mutex_lock(&hmu);
    for (int i = nhk; i-- > 0;)
        if (hk[i].hwnd == hwnd && hk[i].id == id) { grab(hk[i].kc, hk[i].xmods, 0); hk[i] = hk[--nhk]; found = 1; }
    if (found) XSync(hd, False);
    pthread_mutex_unlock(&hmu);
    return found;
}

/* ---------- SendMessage：EM_GETFIRSTVISIBLELINE = 左上角那个字符所在的行（UI 线程调用，已在运行时里） ---------- */
static void *(*invoke)(void *method, void *obj, void **args, void **exc), *(*virt)(void *obj, void *method),
            *(*unbox)(void *obj), *(*isinst)(void *obj, void *klass);
static void *from_handle, *char_at, *line_of, *textbox;

static int mono_ready(void)
{
    if (textbox) return 1;
    void *(*image_loaded)(const char *) = dlsym(RTLD_DEFAULT, "mono_image_loaded");
    void *(*class_from_name)(void *, const char *, const char *) = dlsym(RTLD_DEFAULT, "mono_class_from_name");
    void *(*method)(void *, const char *, int) = dlsym(RTLD_DEFAULT, "mono_class_get_method_from_name");
    invoke = dlsym(RTLD_DEFAULT, "mono_runtime_invoke");
    virt = dlsym(RTLD_DEFAULT, "mono_object_get_virtual_method");
    unbox = dlsym(RTLD_DEFAULT, "mono_object_unbox");
    isinst = dlsym(RTLD_DEFAULT, "mono_object_isinst");
    void *swf = image_loaded && class_from_name && method && invoke && virt && unbox && isinst ? image_loaded("System.Windows.Forms") : NULL;
    void *control = swf ? class_from_name(swf, "System.Windows.Forms", "Control") : NULL;
    void *tbb = swf ? class_from_name(swf, "System.Windows.Forms", "TextBoxBase") : NULL;
    if (!control || !tbb) return 0;
    from_handle = method(control, "FromHandle", 1);
    char_at = method(tbb, "GetCharIndexFromPosition", 1);
    line_of = method(tbb, "GetLineFromCharIndex", 1);
    if (from_handle && char_at && line_of) textbox = tbb;
    return textbox != NULL;
}

static intptr_t first_visible_line(intptr_t hwnd)
{
    void *exc = NULL, *ctl, *r, *args[1] = { &hwnd };
    if (!mono_ready() || !(ctl = invoke(from_handle, NULL, args, &exc)) || exc || !isinst(ctl, textbox)) return 0;
    int32_t pt[2] = { 0, 0 }, index;   /* System.Drawing.Point，控件客户区坐标；RichTextBox 自己加上滚动位置 */
    args[0] = pt;
    if (!(r = invoke(virt(ctl, char_at), ctl, args, &exc)) || exc) return 0;
    index = *(int32_t *)unbox(r);
    args[0] = &index;
    if (!(r = invoke(virt(ctl, line_of), ctl, args, &exc)) || exc) return 0;
    return *(int32_t *)unbox(r);
}

intptr_t SendMessageW(intptr_t hwnd, unsigned msg, intptr_t w, intptr_t l) { (void)w; (void)l; return msg == 0x00CE ? first_visible_line(hwnd) : 0; }
intptr_t SendMessage(intptr_t hwnd, unsigned msg, intptr_t w, intptr_t l) { return SendMessageW(hwnd, msg, w, l); }
