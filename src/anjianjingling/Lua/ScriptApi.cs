using System.Diagnostics;
using MoonSharp.Interpreter;

namespace anjianjingling.Lua;

/// <summary>向脚本发布自动化 API：全局函数，以及 mouse / key / screen / win / sys / clip / browser 命名空间
/// （命名空间里除专有成员外，都是本领域全局函数的短名）。每个函数动作前先过 engine.Tick()，
/// 等待一律走 engine.Sleep，因此停止、暂停、急停随时生效。</summary>
internal static class ScriptApi
{
    public static void Bind(Script script, LuaEngine engine, ILuaHost host)
    {
        var rnd = new Random();
        DynValue F(Func<CallbackArguments, DynValue> body) =>
            DynValue.NewCallback((_, a) => { engine.Tick(); return body(a); });
        DynValue A(Action<CallbackArguments> body) => F(a => { body(a); return DynValue.Nil; });
        (int X, int Y, double Sim) Find(string path, double sim)
        {
            var (w, h) = host.ScreenSize();
            return host.FindImage(0, 0, w - 1, h - 1, path, sim);
        }

        var api = new Dictionary<string, DynValue>
        {
            // 控制
            ["delay"] = A(a => engine.Sleep(N(a, 0))),
            ["sleep"] = A(a => engine.Sleep(N(a, 0))),
            ["delayRandom"] = A(a => engine.Sleep(rnd.Next(I(a, 0), I(a, 1) + 1))),
            // 多个参数像 print 一样逐个转成文字，以空格连接
            ["log"] = A(a => host.Log(string.Join(" ", Enumerable.Range(0, a.Count).Select(i => a[i].ToPrintString())))),
            ["stop"] = A(_ => { engine.Stop(); throw new AbortSignal(false); }), // 引擎已取消：此后每次 Tick 也都会中止
            ["random"] = F(a => DynValue.NewNumber(a[0].IsNil() ? rnd.NextDouble()
                : a[1].IsNil() ? rnd.Next(1, I(a, 0) + 1) : rnd.Next(I(a, 0), I(a, 1) + 1))),
            ["now"] = F(_ => DynValue.NewNumber(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())),
            // 鼠标
            ["moveTo"] = A(a => host.MouseMove(I(a, 0), I(a, 1))),
            ["moveR"] = A(a => host.MouseMoveR(I(a, 0), I(a, 1))),
            ["leftClick"] = A(a => host.MouseClick("left", OptI(a, 0), OptI(a, 1))),
            ["rightClick"] = A(a => host.MouseClick("right", OptI(a, 0), OptI(a, 1))),
            ["middleClick"] = A(a => host.MouseClick("middle", OptI(a, 0), OptI(a, 1))),
            ["doubleClick"] = A(a => host.MouseDoubleClick(OptI(a, 0), OptI(a, 1))),
            ["wheel"] = A(a => host.MouseWheel(I(a, 0))),
            ["drag"] = A(a => host.MouseDrag(I(a, 0), I(a, 1), I(a, 2), I(a, 3), OptI(a, 4) ?? 500)),
            // 键盘；sayText 即按键精灵的 SayString：把文字输出到当前焦点，与 typeText 相同
            ["keyPress"] = A(a => host.KeyPress(S(a, 0))),
            ["keyDown"] = A(a => host.KeyDown(S(a, 0))),
            ["keyUp"] = A(a => host.KeyUp(S(a, 0))),
            ["hotkey"] = A(a => host.HotKey(S(a, 0))),
            ["typeText"] = A(a => host.TypeText(S(a, 0))),
            ["sayText"] = A(a => host.TypeText(S(a, 0))),
            // 找图找色（全屏）
            ["findImage"] = F(a => { var r = Find(S(a, 0), OptN(a, 1) ?? 0.85); return Xy(r.X, r.Y); }),
            ["findColor"] = F(a =>
            {
                var (w, h) = host.ScreenSize();
                var (x, y) = host.FindColor(0, 0, w - 1, h - 1, S(a, 0), OptI(a, 1) ?? 0);
                return Xy(x, y);
            }),
            ["waitImage"] = F(a =>
            {
                var (path, ms, sw) = (S(a, 0), OptI(a, 1) ?? 10000, Stopwatch.StartNew());
                while (true)
                {
                    var r = Find(path, 0.85);
                    if (r.X >= 0 || sw.ElapsedMilliseconds >= ms) return Xy(r.X, r.Y);
                    engine.Sleep(200);
                }
            }),
            ["exists"] = F(a => DynValue.NewBoolean(Find(S(a, 0), OptN(a, 1) ?? 0.85).X >= 0)),
            ["screenshot"] = A(a => host.ScreenShot(S(a, 0))),
            ["colorAt"] = F(a => DynValue.NewString(host.ColorAt(I(a, 0), I(a, 1)))),
            // 剪贴板 / 系统
            ["clipGet"] = F(_ => DynValue.NewString(host.ClipGet())),
            ["clipSet"] = A(a => host.ClipSet(S(a, 0))),
            ["run"] = A(a => host.Launch(S(a, 0), OptS(a, 1) ?? "")),
            ["activate"] = F(a => DynValue.NewBoolean(host.ActivateWindow(S(a, 0)))),
        };
        foreach (var kv in api) script.Globals.Set(kv.Key, kv.Value);

        // 命名空间：aliases 为「短名=全局名」或同名全局，空格分隔
        void Ns(string name, string aliases, params (string Key, DynValue Fn)[] own)
        {
            var t = new Table(script);
            foreach (var s in aliases.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var p = s.Split('=');
                t.Set(p[0], api[p[p.Length - 1]]);
            }
            foreach (var (k, f) in own) t.Set(k, f);
            script.Globals.Set(name, DynValue.NewTable(t));
        }

        Ns("mouse", "move=moveTo moveR click=leftClick rightClick middleClick doubleClick wheel drag",
            ("down", A(a => host.MouseDown(OptS(a, 0) ?? "left"))),
            ("up", A(a => host.MouseUp(OptS(a, 0) ?? "left"))),
            ("pos", F(_ => { var (x, y) = host.MousePosition(); return Xy(x, y); })));
        Ns("key", "press=keyPress down=keyDown up=keyUp hotkey type=typeText say=sayText");
        Ns("screen", "shot=screenshot find=findImage findColor wait=waitImage exists color=colorAt",
            ("pick", F(a => host.PickRegion(OptS(a, 0)!) is { } p ? DynValue.NewString(p) : DynValue.Nil)),
            ("size", F(_ => { var (w, h) = host.ScreenSize(); return Xy(w, h); })));
        Ns("win", "activate run",
            ("list", F(_ => DynValue.NewTable(script, host.ListWindows().Select(DynValue.NewString).ToArray()))));
        Ns("sys", "delay delayRandom sleep random now log stop run");
        Ns("clip", "get=clipGet set=clipSet");
        Ns("browser", "",
            ("open", A(a => host.BrowserOpen(S(a, 0)))),
            ("click", F(a => DynValue.NewBoolean(host.BrowserClick(S(a, 0))))),
            ("type", F(a => DynValue.NewBoolean(host.BrowserType(S(a, 0), S(a, 1))))),
            ("wait", F(a => DynValue.NewBoolean(host.BrowserWaitFor(S(a, 0), OptI(a, 1) ?? 10000)))),
            ("text", F(a => DynValue.NewString(host.BrowserGetText(S(a, 0))))),
            ("js", F(a => DynValue.NewString(host.BrowserExecJs(S(a, 0))))),
            ("shot", A(a => host.BrowserShot(S(a, 0)))),
            ("back", A(_ => host.BrowserBack())),
            ("forward", A(_ => host.BrowserForward())),
            ("reload", A(_ => host.BrowserReload())));
    }

    private static DynValue Xy(int x, int y) => DynValue.NewTuple(DynValue.NewNumber(x), DynValue.NewNumber(y));

    private static double N(CallbackArguments a, int i) =>
        a[i].CastToNumber() ?? throw new ScriptRuntimeException($"第 {i + 1} 个参数应为数字");

    private static int I(CallbackArguments a, int i) => (int)Math.Round(N(a, i));
    private static double? OptN(CallbackArguments a, int i) => a[i].IsNil() ? null : N(a, i);
    private static int? OptI(CallbackArguments a, int i) => a[i].IsNil() ? null : I(a, i);

    private static string S(CallbackArguments a, int i) =>
        a[i].CastToString() ?? throw new ScriptRuntimeException($"第 {i + 1} 个参数应为字符串");

    private static string? OptS(CallbackArguments a, int i) => a[i].IsNil() ? null : S(a, i);
}
