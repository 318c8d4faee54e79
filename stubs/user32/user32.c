/* user32.dll 的替身（stand-in for user32.dll on X11）：非 Windows 构建时编译成 libuser32.so 放在 exe 旁，
 * Mono 的 [DllImport("user32.dll")] 加载它。项目导入的 user32 入口交给 X11 / XTest（$DISPLAY）：
 * 光标、SendInput 键鼠注入、顶层窗口枚举与激活。
 * 三个钩子函数在 hooks.c，热键与 SendMessage 在 messages.c；这里导出 VK ↔ keysym 对照给它们用。 */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/XKBlib.h>
#include <X11/keysym.h>
#include <X11/Xproto.h>
#include <X11/extensions/XTest.h>
#include <X11/extensions/record.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t dx, dy, mouseData; uint32_t dwFlags, time; uintptr_t extra; } MOUSEINPUT;
typedef struct { uint16_t wVk, wScan; uint32_t dwFlags, time; uintptr_t extra; } KEYBDINPUT;
typedef struct { uint32_t type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;
_Static_assert(sizeof(INPUT) == 40, "INPUT 布局须与 x64 的 C# 结构一致");

/* 一个连接，多线程调用时用互斥量串行化 */
static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy, *rec;     /* rec：XRecord 数据连接（见 borrow），第一次借键码时打开，之后一直留着 */
static Window root;
static XErrorHandler prev_handler;
static KeyCode spare[64];     /* 键盘映射里空着的键码，轮流借来映射 Unicode 字符 */
static KeySym spare_ks[64];
static int nspare, next_spare;

/* 本文件两个连接的错误（窗口已消失等）忽略，其他连接的交回原处理器 */
static int on_error(Display *d, XErrorEvent *e) { return d == dpy || d == rec ? 0 : prev_handler ? prev_handler(d, e) : 0; }

static Display *X(void)
{
    if (dpy) return dpy;
    if (!(dpy = XOpenDisplay(NULL))) return NULL;
    root = DefaultRootWindow(dpy);
    prev_handler = XSetErrorHandler(on_error);
    int min, max, per;
    XDisplayKeycodes(dpy, &min, &max);
    KeySym *map = XGetKeyboardMapping(dpy, min, max - min + 1, &per);
    for (int kc = min; kc <= max && nspare < 64; kc++) {
        int empty = 1;
        for (int i = 0; i < per; i++) if (map[(kc - min) * per + i] != NoSymbol) empty = 0;
        if (empty) spare[nspare++] = kc;
    }
    XFree(map);
    return dpy;
}

#define LOCKED(fail) pthread_mutex_lock(&mu); if (!X()) { pthread_mutex_unlock(&mu); return fail; }
#define UNLOCK pthread_mutex_unlock(&mu)

/* ---------- VK ↔ keysym（一张表两个方向；左右修饰键排在通用键前，反查得到 VK_LSHIFT 等，与低级钩子一致） ---------- */
static const struct { uint16_t vk; uint16_t ks; } T[] = {
    {0xA0, XK_Shift_L}, {0xA1, XK_Shift_R}, {0xA2, XK_Control_L}, {0xA3, XK_Control_R}, {0xA4, XK_Alt_L}, {0xA5, XK_Alt_R},
    {0x10, XK_Shift_L}, {0x11, XK_Control_L}, {0x12, XK_Alt_L},
    {0x08, XK_BackSpace}, {0x09, XK_Tab}, {0x09, XK_ISO_Left_Tab}, {0x0D, XK_Return}, {0x0D, XK_KP_Enter}, {0x13, XK_Pause},
    {0x14, XK_Caps_Lock}, {0x1B, XK_Escape}, {0x20, XK_space}, {0x21, XK_Prior}, {0x22, XK_Next}, {0x23, XK_End},
    {0x24, XK_Home}, {0x25, XK_Left}, {0x26, XK_Up}, {0x27, XK_Right}, {0x28, XK_Down}, {0x2C, XK_Print},
    {0x2D, XK_Insert}, {0x2E, XK_Delete}, {0x5B, XK_Super_L}, {0x5C, XK_Super_R}, {0x5D, XK_Menu},
    {0x6A, XK_KP_Multiply}, {0x6B, XK_KP_Add}, {0x6D, XK_KP_Subtract}, {0x6E, XK_KP_Decimal}, {0x6F, XK_KP_Divide},
    {0x90, XK_Num_Lock}, {0x91, XK_Scroll_Lock},
    {0xBA, XK_semicolon}, {0xBB, XK_equal}, {0xBC, XK_comma}, {0xBD, XK_minus}, {0xBE, XK_period}, {0xBF, XK_slash},
    {0xC0, XK_grave}, {0xDB, XK_bracketleft}, {0xDC, XK_backslash}, {0xDD, XK_bracketright}, {0xDE, XK_apostrophe},
};
#define NT (sizeof T / sizeof T[0])

unsigned long aj_vk_to_keysym(unsigned vk)
{
    if (vk >= 'A' && vk <= 'Z') return XK_a + vk - 'A';
    if (vk >= '0' && vk <= '9') return vk;
    if (vk >= 0x70 && vk <= 0x87) return XK_F1 + vk - 0x70;
    if (vk >= 0x60 && vk <= 0x69) return XK_KP_0 + vk - 0x60;
    for (size_t i = 0; i < NT; i++) if (T[i].vk == vk) return T[i].ks;
    return NoSymbol;
}

unsigned aj_keysym_to_vk(unsigned long ks)
{
    if (ks >= XK_a && ks <= XK_z) return 'A' + ks - XK_a;
    if ((ks >= XK_A && ks <= XK_Z) || (ks >= '0' && ks <= '9')) return ks;
    if (ks >= XK_F1 && ks <= XK_F24) return 0x70 + ks - XK_F1;
    if (ks >= XK_KP_0 && ks <= XK_KP_9) return 0x60 + ks - XK_KP_0;
    for (size_t i = 0; i < NT; i++) if (T[i].ks == ks) return T[i].vk;
    return 0;
}

/* ---------- 光标 ---------- */
int GetCursorPos(POINT *p)
{
    Window r, c; int rx = 0, ry = 0, wx, wy; unsigned m;
    LOCKED(0);
    int ok = XQueryPointer(dpy, root, &r, &c, &rx, &ry, &wx, &wy, &m);
    UNLOCK;
    p->x = rx; p->y = ry;
    return ok;
}

int SetCursorPos(int x, int y)
{
    LOCKED(0);
    XTestFakeMotionEvent(dpy, -1, x, y, CurrentTime);
    XSync(dpy, False);
    UNLOCK;
    return 1;
}

/* ---------- SendInput ---------- */
static void click(int button, int times) { while (times-- > 0) { XTestFakeButtonEvent(dpy, button, True, CurrentTime); XTestFakeButtonEvent(dpy, button, False, CurrentTime); } }

static void mouse(const MOUSEINPUT *m)
{
    static const struct { uint32_t flag; int button, down; } B[] = {
        {0x02, 1, 1}, {0x04, 1, 0}, {0x08, 3, 1}, {0x10, 3, 0}, {0x20, 2, 1}, {0x40, 2, 0} };
    uint32_t f = m->dwFlags;
    if (f & 0x0001) {   /* MOVE：0x8000 ABSOLUTE 为 0..65535 归一化坐标，否则相对 */
        int s = DefaultScreen(dpy);
        if (f & 0x8000) XTestFakeMotionEvent(dpy, -1, (int)((int64_t)m->dx * DisplayWidth(dpy, s) / 65536), (int)((int64_t)m->dy * DisplayHeight(dpy, s) / 65536), CurrentTime);
        else XTestFakeRelativeMotionEvent(dpy, m->dx, m->dy, CurrentTime);
    }
    for (size_t i = 0; i < sizeof B / sizeof B[0]; i++) if (f & B[i].flag) XTestFakeButtonEvent(dpy, B[i].button, B[i].down, CurrentTime);
    int notches = (abs(m->mouseData) + 119) / 120;   /* 每 120 一格：滚轮 4 上 5 下，水平 6 左 7 右 */
    if (f & 0x0800) click(m->mouseData > 0 ? 4 : 5, notches);
    if (f & 0x1000) click(m->mouseData > 0 ? 7 : 6, notches);
}

static int is_spare(int kc) { for (int i = 0; i < nspare; i++) if (spare[i] == kc) return 1; return 0; }

/* 字符所在的键（借来的不算）：按键码从小到大找第一、二层（第二层要按 Shift），主键区的键在前
 * （'(' 取 Shift+9，不取键码 187 这类 Mono 不认的键） */
static KeyCode on_keyboard(KeySym ks, int *level1)
{
    int min, max;
    XDisplayKeycodes(dpy, &min, &max);
    for (int kc = min; kc <= max; kc++)
        for (int l = 0; l < 2 && !is_spare(kc); l++)
            if (XkbKeycodeToKeysym(dpy, kc, 0, l) == ks) { *level1 = l; return kc; }
    return 0;
}

/* 借来的键码要等目标查过上次发在它上面的键才能改映射。Xlib 读到映射通知只记下「待取」，到查键时（Xt 程序如 xterm
 * 分派每个 MappingNotify 时也会）才向服务器取映射（XkbGetMap / GetKeyboardMapping），取到的是那一刻的映射：目标还没
 * 处理完的旧键会按新映射查。所以改映射后、下次改之前，用 XRecord 看焦点窗口所属的程序：等它取过这次改后的映射，
 * 且 10 ms 不再取（收到的映射通知都处理完了，之前的键也就查过了）；不取映射的程序最多等 250 ms。 */
static int rec_state;                          /* 0 未开 1 在截取 -1 不可用 */
static unsigned long changed, seen, fetched;   /* 本连接改映射次数；XRecord 已看到的次数；目标取映射时已看到的次数 */
static long fetch_at;                          /* 目标最近一次取映射的时刻（ms） */
static XID target;                             /* 焦点窗口所属程序的资源号基址 */
#define ID_BASE (((_XPrivDisplay)dpy)->private3)   /* Xlibint.h 里的 resource_base / resource_mask */
#define ID_MASK (((_XPrivDisplay)dpy)->private4)

static long now_ms(void) { struct timespec t; clock_gettime(CLOCK_MONOTONIC, &t); return t.tv_sec * 1000L + t.tv_nsec / 1000000; }

static void on_request(XPointer unused, XRecordInterceptData *d)
{
    (void)unused;
    const unsigned char *r = d->data;
    if (d->category == XRecordStartOfData) rec_state = 1;
    else if (d->category == XRecordFromClient && r) {
        if (r[0] == X_ChangeKeyboardMapping) seen += d->id_base == ID_BASE;
        else if (d->id_base == target) { fetched = seen; fetch_at = now_ms(); }
    }
    XRecordFreeData(d);
}

/* 处理 XRecord 送来的数据，直到截取已开始、目标取过上次改后的映射且已 10 ms 不再取，或超时 */
static void rec_wait(int timeout)
{
    for (long end = now_ms() + timeout, now; XRecordProcessReplies(rec), (now = now_ms()) < end; ) {
        long left = rec_state < 1 || fetched != changed ? end - now : fetch_at + 10 - now;
        if (left <= 0) break;
        struct pollfd p = { ConnectionNumber(rec), POLLIN, 0 };
        poll(&p, 1, (int)left);
    }
}

/* 截取各程序取键盘映射的请求（和本连接改映射的请求，用来定先后） */
static void rec_start(void)
{
    int v, m, op, e;
    rec_state = -1;
    if (!XRecordQueryVersion(dpy, &v, &m) || !(rec = XOpenDisplay(NULL))) return;
    XRecordRange *r[2] = { XRecordAllocRange(), XRecordAllocRange() };
    r[0]->core_requests.first = X_ChangeKeyboardMapping;
    r[0]->core_requests.last = X_GetKeyboardMapping;
    int n = XQueryExtension(dpy, "XKEYBOARD", &op, &e, &e) ? 2 : 1;
    r[1]->ext_requests.ext_major.first = r[1]->ext_requests.ext_major.last = op;
    r[1]->ext_requests.ext_minor.first = r[1]->ext_requests.ext_minor.last = X_kbGetMap;
    XRecordClientSpec all = XRecordAllClients;
    XRecordContext ctx = XRecordCreateContext(dpy, 0, &all, 1, r, n);
    XFree(r[0]); XFree(r[1]);
    XSync(dpy, False);
    rec_state = 0;
    if (ctx && XRecordEnableContextAsync(rec, ctx, on_request, NULL)) rec_wait(1000);
    if (rec_state != 1) rec_state = -1;
}

/* 键盘事件将送去的窗口（焦点，或焦点为根/PointerRoot 时指针下最深的窗口）所属程序的资源号基址，没有为 0 */
static XID focus_client(void)
{
    Window w, r, c; int rev, x; unsigned m;
    XGetInputFocus(dpy, &w, &rev);
    if (w == PointerRoot || w == root)
        for (w = root; XQueryPointer(dpy, w, &r, &c, &x, &x, &x, &x, &m) && c; w = c) {}
    return w == None || w == root ? 0 : w & ~ID_MASK;
}

/* 键盘上没有的 keysym：借一个空键码映射上去（轮流借用，已映射的直接复用） */
static KeyCode borrow(KeySym ks)
{
    for (int i = 0; i < nspare; i++) if (spare_ks[i] == ks) return spare[i];
    if (!nspare) return 0;
    if (!rec_state) rec_start();
    if (rec_state > 0 && target) rec_wait(250);
    int i = next_spare++ % nspare;
    KeySym syms[2] = { ks, ks };
    XChangeKeyboardMapping(dpy, spare[i], 2, syms, 1);
    spare_ks[i] = ks;
    XSync(dpy, False);
    changed++;
    target = focus_client();
    return spare[i];
}

/* 键盘焦点所在的顶层窗口没有 WM_CLASS = Mono 的 WinForms 窗口（别的工具包都设它）。Mono 只认它启动时
 * 键盘映射里已有的键码：借来的键码上的字符（如中文）它收不到，还会走 VK_NONAME 分支、偶尔在
 * Xutf8LookupString 里崩溃，所以这类字符不发给它；xterm 等 X 程序（记事本替身）照常收到。 */
static int focus_is_mono(void)
{
    Window w, r, p, *kids; int rev, x; unsigned n, m;
    XGetInputFocus(dpy, &w, &rev);
    if (w == None) return 0;
    if ((w == PointerRoot || w == root) && (!XQueryPointer(dpy, root, &r, &w, &x, &x, &x, &x, &m) || !w)) return 0;
    for (;; w = p) {
        if (!XQueryTree(dpy, w, &r, &p, &kids, &n)) return 0;
        if (kids) XFree(kids);
        if (p == root) break;
    }
    XClassHint h;
    if (!XGetClassHint(dpy, w, &h)) return 1;
    XFree(h.res_name);
    XFree(h.res_class);
    return 0;
}

static void unicode(unsigned unit)
{
    static unsigned high, last;
    unsigned cp = unit;
    if (unit >= 0xD800 && unit < 0xDC00) { high = unit; return; }
    if (unit >= 0xDC00 && unit < 0xE000) { if (!high) return; cp = 0x10000 + ((high - 0xD800) << 10) + (unit - 0xDC00); }
    high = 0;
    int skip = unit == '\n' && last == '\r';   /* "\r\n" 只算一次回车 */
    last = unit;
    if (skip) return;
    KeySym ks = cp == '\r' || cp == '\n' ? XK_Return : cp == '\t' ? XK_Tab : cp == '\b' ? XK_BackSpace
              : (cp >= 0x20 && cp < 0x7F) || (cp >= 0xA0 && cp <= 0xFF) ? cp : 0x01000000 | cp;
    int level1 = 0;
    KeyCode kc = on_keyboard(ks, &level1);
    if (!kc && !focus_is_mono()) kc = borrow(ks);
    if (!kc) return;
    KeyCode shift = level1 ? XKeysymToKeycode(dpy, XK_Shift_L) : 0;
    if (shift) XTestFakeKeyEvent(dpy, shift, True, CurrentTime);
    XTestFakeKeyEvent(dpy, kc, True, CurrentTime);
    XTestFakeKeyEvent(dpy, kc, False, CurrentTime);
    if (shift) XTestFakeKeyEvent(dpy, shift, False, CurrentTime);
}

static void key(const KEYBDINPUT *k)
{
    int up = k->dwFlags & 0x0002;
    if (k->dwFlags & 0x0004) { if (!up) unicode(k->wScan); return; }   /* UNICODE：按下时输入字符 */
    KeySym ks = aj_vk_to_keysym(k->wVk);
    KeyCode kc = ks ? XKeysymToKeycode(dpy, ks) : 0;
    if (ks && !kc) kc = borrow(ks);
    if (kc) XTestFakeKeyEvent(dpy, kc, !up, CurrentTime);
}

unsigned SendInput(unsigned n, INPUT *in, int cb)
{
    if (cb != sizeof(INPUT)) return 0;
    LOCKED(0);
    for (unsigned i = 0; i < n; i++) {
        if (in[i].type == 0) mouse(&in[i].u.mi);
        else if (in[i].type == 1) key(&in[i].u.ki);
        XSync(dpy, False);
    }
    UNLOCK;
    return n;
}

/* ---------- 顶层窗口：根窗口的子窗口，HWND 即 X 窗口号 ---------- */
typedef int (*WNDENUMPROC)(intptr_t hwnd, intptr_t lparam);

int EnumWindows(WNDENUMPROC proc, intptr_t lparam)
{
    Window r, p, *kids = NULL; unsigned n = 0;
    LOCKED(0);
    XQueryTree(dpy, root, &r, &p, &kids, &n);
    Window *list = malloc((n + 1) * sizeof(Window));
    if (n) memcpy(list, kids, n * sizeof(Window));
    if (kids) XFree(kids);
    UNLOCK;
    for (unsigned i = n; i-- > 0;) if (!proc((intptr_t)list[i], lparam)) break;   /* 从最上层起，同 Z 序 */
    free(list);
    return 1;
}

/* 标题：_NET_WM_NAME (UTF-8)，否则 WM_NAME；返回 malloc 的 UTF-8 串（调用者持锁） */
static char *title(Window w)
{
    Atom type; int fmt; unsigned long n = 0, after; unsigned char *data = NULL; char *s = NULL;
    if (XGetWindowProperty(dpy, w, XInternAtom(dpy, "_NET_WM_NAME", False), 0, 4096, False,
                           XInternAtom(dpy, "UTF8_STRING", False), &type, &fmt, &n, &after, &data) == Success && data && n)
        s = strdup((char *)data);
    if (data) XFree(data);
    XTextProperty tp;
    if (!s && XGetWMName(dpy, w, &tp) && tp.value) {
        char **list; int cnt = 0;
        if (Xutf8TextPropertyToTextList(dpy, &tp, &list, &cnt) >= Success && cnt) { s = strdup(list[0]); XFreeStringList(list); }
        else s = strndup((char *)tp.value, tp.nitems);
        XFree(tp.value);
    }
    return s;
}

/* UTF-8 → UTF-16，写入至多 max 个单元，返回总单元数 */
static int utf16(const char *s, uint16_t *out, int max)
{
    int n = 0;
    for (const unsigned char *p = (const unsigned char *)s; p && *p;) {
        unsigned c = *p++, extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (extra) c &= 0x3F >> extra;
        while (extra-- && (*p & 0xC0) == 0x80) c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000) { c -= 0x10000; if (n < max) out[n] = 0xD800 | c >> 10; n++; c = 0xDC00 | (c & 0x3FF); }
        if (n < max) out[n] = c;
        n++;
    }
    return n;
}

int GetWindowTextW(intptr_t hwnd, uint16_t *buf, int max)
{
    if (max <= 0) return 0;
    LOCKED(0);
    char *s = title((Window)hwnd);
    UNLOCK;
    int n = utf16(s, buf, max - 1);
    if (n > max - 1) n = max - 1;
    buf[n] = 0;
    free(s);
    return n;
}

int GetWindowTextLengthW(intptr_t hwnd)
{
    LOCKED(0);
    char *s = title((Window)hwnd);
    UNLOCK;
    int n = utf16(s, NULL, 0);
    free(s);
    return n;
}

static int iconic(Window w)
{
    Atom type; int fmt; unsigned long n = 0, after; unsigned char *data = NULL; int r = 0;
    Atom wm_state = XInternAtom(dpy, "WM_STATE", False);
    if (XGetWindowProperty(dpy, w, wm_state, 0, 1, False, wm_state, &type, &fmt, &n, &after, &data) == Success && data && n)
        r = *(long *)data == IconicState;
    if (data) XFree(data);
    return r;
}

static int visible(Window w)
{
    XWindowAttributes a;
    return (XGetWindowAttributes(dpy, w, &a) && a.map_state == IsViewable) || iconic(w);
}

int IsIconic(intptr_t hwnd) { LOCKED(0); int r = iconic((Window)hwnd); UNLOCK; return r; }

int IsWindowVisible(intptr_t hwnd) { LOCKED(0); int r = visible((Window)hwnd); UNLOCK; return r; }

int ShowWindow(intptr_t hwnd, int cmd)
{
    Window w = (Window)hwnd;
    LOCKED(0);
    int was = visible(w);
    if (cmd == 0) XUnmapWindow(dpy, w);                                                   /* SW_HIDE */
    else if (cmd == 2 || cmd == 6 || cmd == 7) XIconifyWindow(dpy, w, DefaultScreen(dpy));  /* 最小化 */
    else XMapRaised(dpy, w);                                                              /* SW_RESTORE / SW_SHOW … */
    XSync(dpy, False);
    UNLOCK;
    return was;
}

int SetForegroundWindow(intptr_t hwnd)
{
    Window w = (Window)hwnd;
    LOCKED(0);
    XRaiseWindow(dpy, w);
    XSetInputFocus(dpy, w, RevertToPointerRoot, CurrentTime);
    XSync(dpy, False);
    UNLOCK;
    return 1;
}
