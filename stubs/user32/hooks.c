/* user32.dll 替身（X11）的钩子部分：SetWindowsHookExW / CallNextHookEx / UnhookWindowsHookEx，
 * 只支持 WH_KEYBOARD_LL、WH_MOUSE_LL。一个 XRecord 线程截取 X 设备事件，
 * 转成 KBDLLHOOKSTRUCT / MSLLHOOKSTRUCT 调用钩子过程（nCode 0）。与 user32.c 一起编译。 */
#include <X11/Xlib.h>
#include <X11/XKBlib.h>
#include <X11/Xproto.h>
#include <X11/extensions/record.h>
#include <pthread.h>
#include <stdint.h>
#include <time.h>

extern unsigned aj_keysym_to_vk(unsigned long keysym);   /* user32.c */

typedef intptr_t (*HOOKPROC)(int nCode, uintptr_t wParam, intptr_t lParam);
typedef struct { uint32_t vkCode, scanCode, flags, time; uintptr_t dwExtraInfo; } KBDLLHOOKSTRUCT;
typedef struct { int32_t x, y, mouseData; uint32_t flags, time; uintptr_t dwExtraInfo; } MSLLHOOKSTRUCT;

enum { WH_KEYBOARD_LL = 13, WH_MOUSE_LL = 14 };

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t started_cv = PTHREAD_COND_INITIALIZER;
static HOOKPROC volatile kb_proc, ms_proc;
static Display *ctrl, *data;
static XRecordContext ctx;
static pthread_t thread;
static int running, started;
static unsigned vk_of[256];

static void on_record(XPointer unused, XRecordInterceptData *d)
{
    (void)unused;
    if (d->category == XRecordStartOfData) {
        pthread_mutex_lock(&lock); started = 1; pthread_cond_signal(&started_cv); pthread_mutex_unlock(&lock);
    }
    if (d->category != XRecordFromServer || !d->data) { XRecordFreeData(d); return; }
    xEvent *ev = (xEvent *)d->data;
    int type = ev->u.u.type & 0x7f, detail = ev->u.u.detail;
    uint32_t t = ev->u.keyButtonPointer.time;
    HOOKPROC kp = kb_proc, mp = ms_proc;
    if ((type == KeyPress || type == KeyRelease) && kp) {
        KBDLLHOOKSTRUCT k = { vk_of[detail & 255], (uint32_t)(detail - 8), type == KeyRelease ? 0x80u : 0u, t, 0 };
        kp(0, type == KeyPress ? 0x0100 : 0x0101, (intptr_t)&k);
    } else if (type >= ButtonPress && type <= MotionNotify && mp) {
        MSLLHOOKSTRUCT m = { ev->u.keyButtonPointer.rootX, ev->u.keyButtonPointer.rootY, 0, 0, t, 0 };
        int msg = 0;
        if (type == MotionNotify) msg = 0x0200;
        else if (detail >= 1 && detail <= 3)   /* 1 左 2 中 3 右 → WM_?BUTTONDOWN / UP */
            msg = (detail == 1 ? 0x0201 : detail == 2 ? 0x0207 : 0x0204) + (type == ButtonRelease);
        else if ((detail == 4 || detail == 5) && type == ButtonPress) {
            msg = 0x020A;   /* WM_MOUSEWHEEL：高字为 ±WHEEL_DELTA */
            m.mouseData = (int32_t)((uint32_t)(uint16_t)(int16_t)(detail == 4 ? 120 : -120) << 16);
        }
        if (msg) mp(0, (uintptr_t)msg, (intptr_t)&m);
    }
    XRecordFreeData(d);
}

static void *record_main(void *unused)
{
    (void)unused;
    if (!XRecordEnableContext(data, ctx, on_record, NULL)) {
        pthread_mutex_lock(&lock); started = -1; pthread_cond_signal(&started_cv); pthread_mutex_unlock(&lock);
    }
    return NULL;
}

static void stop_record(void)
{
    if (started >= 0) { XRecordDisableContext(ctrl, ctx); XSync(ctrl, False); }   /* -1：线程已自行结束 */
    pthread_join(thread, NULL);
    XRecordFreeContext(ctrl, ctx);
    XCloseDisplay(data);
    XCloseDisplay(ctrl);
    running = 0;
}

/* 调用方线程持锁；开 XRecord 线程并等它真正开始截取 */
static int start_record(void)
{
    if (!(ctrl = XOpenDisplay(NULL))) return 0;
    if (!(data = XOpenDisplay(NULL))) { XCloseDisplay(ctrl); return 0; }
    XSynchronize(ctrl, True);
    for (int kc = 8; kc < 256; kc++) vk_of[kc] = aj_keysym_to_vk(XkbKeycodeToKeysym(ctrl, (KeyCode)kc, 0, 0));
    XRecordRange *range = XRecordAllocRange();
    XRecordClientSpec clients = XRecordAllClients;
    range->device_events.first = KeyPress;
    range->device_events.last = MotionNotify;
    ctx = XRecordCreateContext(ctrl, 0, &clients, 1, &range, 1);
    XFree(range);
    started = 0;
    if (!ctx || pthread_create(&thread, NULL, record_main, NULL)) {
        if (ctx) XRecordFreeContext(ctrl, ctx);
        XCloseDisplay(data); XCloseDisplay(ctrl);
        return 0;
    }
    running = 1;
    struct timespec until;
    clock_gettime(CLOCK_REALTIME, &until);
    until.tv_sec += 5;
    while (!started && pthread_cond_timedwait(&started_cv, &lock, &until) == 0) {}
    if (started <= 0) { stop_record(); return 0; }
    return 1;
}

void *SetWindowsHookExW(int idHook, HOOKPROC proc, void *hMod, uint32_t threadId)
{
    (void)hMod; (void)threadId;
    if (idHook != WH_KEYBOARD_LL && idHook != WH_MOUSE_LL) return NULL;
    pthread_mutex_lock(&lock);
    int ok = running || start_record();
    if (ok) { if (idHook == WH_KEYBOARD_LL) kb_proc = proc; else ms_proc = proc; }
    pthread_mutex_unlock(&lock);
    return ok ? (void *)(intptr_t)idHook : NULL;
}

intptr_t CallNextHookEx(void *hhk, int nCode, uintptr_t wParam, intptr_t lParam)
{
    (void)hhk; (void)nCode; (void)wParam; (void)lParam;
    return 0;
}

int UnhookWindowsHookEx(void *hhk)
{
    intptr_t id = (intptr_t)hhk;
    if (id != WH_KEYBOARD_LL && id != WH_MOUSE_LL) return 0;
    pthread_mutex_lock(&lock);
    /* 像 Windows 一样，卸下前发生的事件都要先交给钩子过程：停掉 XRecord（它会先送完已截取的数据），
     * 再去掉这个钩子；另一个钩子还在就重新开始 */
    if (running) stop_record();
    if (id == WH_KEYBOARD_LL) kb_proc = NULL; else ms_proc = NULL;
    if (kb_proc || ms_proc) start_record();
    pthread_mutex_unlock(&lock);
    return 1;
}
