using System.Diagnostics;
using System.Text.RegularExpressions;
using MoonSharp.Interpreter;

namespace anjianjingling.Lua;

/// <summary>Lua 脚本引擎：在后台线程执行脚本，所有自动化操作均为阻塞调用。
/// 控制（暂停/停止）机制：脚本的一切动作都会经过 <see cref="Tick"/>，
/// 取消、暂停、急停都在该入口处理 —— 脚本无法屏蔽它们。</summary>
public sealed class LuaEngine
{
    private readonly ILuaHost _host;
    private CancellationTokenSource? _cts;
    private Task? _task;
    private volatile bool _paused;
    private volatile bool _byPanic;
    private long _lastPanicCheckTick;
    private readonly object _stateLock = new();   // 暂停/停止与执行线程收尾互斥：不对已释放的令牌源取消，收尾后不再留下「已暂停」

    public LuaState State { get; private set; } = LuaState.Idle;

    /// <summary>执行速度倍率（影响等待时长）。</summary>
    public double Speed { get; set; } = 1d;

    /// <summary>状态变更通知（从执行线程触发）。</summary>
    public event Action<LuaState>? StateChanged;

    /// <summary>
    /// When the gate is set the script is not paused. Tick blocks on it while the script is paused.
    /// </summary>
    private readonly ManualResetEventSlim _pauseGate = new(initialState: true);

    public LuaEngine(ILuaHost host) => _host = host;

    /// <summary>编译检查（不执行），返回 null 表示语法正确。</summary>
    public string? Validate(string code)
    {
        try
        {
            var script = CreateScript();
            script.LoadString(code, null, "脚本");
            return null;
        }
        catch (SyntaxErrorException ex)
        {
            return Localize(ex.Message);
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    /// <summary>运行脚本（非阻塞，立即返回）。</summary>
    public void Run(string code)
    {
        if (State != LuaState.Idle)
        {
            _host.Log("已有脚本在运行");
            return;
        }
        DynValue chunk;
        try
        {
            var script = CreateScript();
            chunk = script.LoadString(code, null, "脚本");
        }
        catch (SyntaxErrorException ex)
        {
            _host.Log("语法错误：" + Localize(ex.Message));
            return;
        }

        RunBackground(() =>
        {
            chunk.Function.Call();
            _host.Log("脚本执行完毕");
        });
    }

    /// <summary>「执行全部」：按顺序依次执行任务队列中勾选的任务。
    /// 每个任务的循环数/间隔来自该任务自身。</summary>
    public void RunQueue(IReadOnlyList<LuaTask> tasks)
    {
        if (State != LuaState.Idle)
        {
            _host.Log("已有脚本在运行");
            return;
        }
        var target = tasks.Where(t => t.Enabled).ToList();
        if (target.Count == 0)
        {
            _host.Log("没有勾选的任务");
            return;
        }

        // 启动前先整体编译检查，避免跑到一半才发现语法错误
        var prepared = new List<(LuaTask Task, DynValue? Chunk)>();
        foreach (var t in target)
        {
            try
            {
                // Each task gets its own Script, so globals never pass between tasks. They do
                // persist across rounds of the same task, because the chunk is reused.
                var s = CreateScript();
                prepared.Add((t, s.LoadString(t.Script, null, t.Name)));
            }
            catch (SyntaxErrorException ex)
            {
                _host.Log($"任务「{t.Name}」语法错误：{Localize(ex.Message)}");
                return;
            }
        }

        RunBackground(() =>
        {
            for (var ti = 0; ti < prepared.Count; ti++)
            {
                var (task, chunk) = prepared[ti];
                _host.Log($"▶ 开始任务 {ti + 1}/{prepared.Count}：{task.Name}（{task.ModeText}）");
                var done = 0;
                while (true)
                {
                    Tick(); // 每轮之间检查停止/暂停
                    // The check runs before the call, so a LoopCount of 0 or below runs no rounds
                    // unless Infinite is set.
                    if (!task.Infinite && done >= task.LoopCount) break;
                    chunk!.Function.Call();
                    done++;
                    // No interval follows the last round. For example, 3 loops give 3 calls and 2
                    // sleeps.
                    if ((task.Infinite || done < task.LoopCount) && task.IntervalMs > 0)
                        Sleep(task.IntervalMs);
                }
                _host.Log($"✔ 任务完成：{task.Name}（{done} 轮）");
            }
            _host.Log("★ 任务队列全部执行完毕");
        });
    }

    /// <summary>在后台线程执行一段脚本体（中止/急停语义统一在此处理）。</summary>
    private void RunBackground(Action body)
    {
        _paused = false;
        _byPanic = false;
        _pauseGate.Set();
        _cts = new CancellationTokenSource();
        // The state becomes Running before the worker starts, so a following Run or RunQueue call
        // sees that the engine is busy.
        SetState(LuaState.Running);

        _task = Task.Run(() =>
        {
            try
            {
                body();
            }
            catch (AbortSignal ab)
            {
                _host.Log(ab.ByPanic ? "■ 鼠标触及屏幕左上角，紧急停止" : "■ 脚本已停止");
            }
            catch (SyntaxErrorException ex)
            {
                _host.Log("语法错误：" + Localize(ex.Message));
            }
            catch (ScriptRuntimeException ex)
            {
                _host.Log("运行错误：" + Localize(ex.Message));
            }
            catch (InterpreterException ex)
            {
                _host.Log("运行错误：" + Localize(ex.Message));
            }
            catch (Exception ex)
            {
                _host.Log("运行错误：" + ex.Message);
            }
            finally
            {
                lock (_stateLock)
                {
                    _cts?.Dispose();
                    _cts = null;
                    _pauseGate.Set();
                    _paused = false;
                    // Idle is set last, after the token source is cleared, so a new run never sees
                    // the old source.
                    SetState(LuaState.Idle);
                }
            }
        });
    }

    private Script CreateScript()
    {
        // Only these modules are registered. Others, such as IO and OS_System, cannot be used by
        // scripts.
        var script = new Script(
            CoreModules.GlobalConsts | CoreModules.TableIterators | CoreModules.String |
            CoreModules.Table | CoreModules.Basic | CoreModules.Math |
            CoreModules.Coroutine | CoreModules.Bit32);
        // Lua print output goes to the host log.
        script.Options.DebugPrint = s => _host.Log(s);
        ScriptApi.Bind(script, this, _host);
        return script;
    }

    // ---------------- 控制 ----------------

    public void PauseOrResume()
    {
        lock (_stateLock)
        {
            if (State == LuaState.Running)
            {
                _paused = true;
                _pauseGate.Reset();
                _host.Log("‖ 已暂停（F9 继续）");
                SetState(LuaState.Paused);
            }
            else if (State == LuaState.Paused)
            {
                _paused = false;
                _pauseGate.Set();
                _host.Log("▶ 继续执行");
                SetState(LuaState.Running);
            }
        }
    }

    public void Stop()
    {
        if (State == LuaState.Idle) return;
        // A manual stop must not be reported as an emergency stop, so the flag is cleared before
        // cancelling.
        _byPanic = false;
        _paused = false;
        _pauseGate.Set(); // 解除暂停以便线程尽快退出
        lock (_stateLock) _cts?.Cancel();
    }

    private void SetState(LuaState s)
    {
        State = s;
        StateChanged?.Invoke(s);
    }

    /// <summary>脚本的每个动作之前必须调用：处理急停、暂停、停止。</summary>
    internal void Tick()
    {
        // The field is read once because the run's finally block disposes the token source and
        // sets it to null.
        var cts = _cts;
        if (cts != null && cts.IsCancellationRequested)
            throw new AbortSignal(_byPanic);

        if (_paused)
        {
            // Stop opens the gate, so cancellation is checked again here and a stop while paused
            // aborts instead of running one more action.
            _pauseGate.Wait();
            if (cts != null && cts.IsCancellationRequested)
                throw new AbortSignal(_byPanic);
        }

        // 鼠标移到左上角 = 急停（二次确认排除抖动）
        var now = Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;
        // The cursor is polled at most once per 100 ms, which keeps the native call out of tight
        // loops.
        if (now - _lastPanicCheckTick < 100) return;
        _lastPanicCheckTick = now;
        Native.Win32.GetCursorPos(out var p);
        if (p.X <= 0 && p.Y <= 0)
        {
            // The cursor must still be in the corner 120 ms later, so passing through it does not
            // stop the script.
            Thread.Sleep(120);
            Native.Win32.GetCursorPos(out var p2);
            if (p2.X <= 0 && p2.Y <= 0)
            {
                _byPanic = true;
                // Cancelling the source makes every later Tick throw as well, not just this one.
                _cts?.Cancel();
                throw new AbortSignal(true);
            }
        }
    }

    /// <summary>可中断的等待：分片等待，每片都检查停止/暂停。</summary>
    internal void Sleep(double ms)
    {
        // Speed is floored at 0.05, so a wait stretches at most 20 times. For example, 1000 ms at
        // Speed 2 waits 500 ms, and at Speed 0 waits 20000 ms.
        ms = Math.Max(0, ms / Math.Max(0.05, Speed));
        var sw = Stopwatch.StartNew();
        while (sw.Elapsed.TotalMilliseconds < ms)
        {
            Tick();
            var slice = (int)Math.Min(20, Math.Max(1, ms - sw.Elapsed.TotalMilliseconds));
            _pauseGate.Wait(slice);
        }
    }

    private static readonly (string en, string cn)[] Dict =
    {
        ("unexpected symbol near '<eof>'", "语句未写完（意外到达文件结尾）"),
        ("unexpected symbol", "意外的符号"),
        ("'end' expected", "缺少 end"),
        ("'=' expected", "缺少 ="),
        ("'then' expected", "缺少 then"),
        ("'do' expected", "缺少 do"),
        ("unfinished string", "字符串未闭合"),
        ("malformed number", "数字格式错误"),
        ("attempt to index a nil value", "访问了空值（nil）"),
        ("attempt to call a nil value", "调用了不存在的函数"),
        ("attempt to perform arithmetic", "算术运算类型错误"),
        ("attempt to compare", "比较运算类型错误"),
        ("index out of range", "索引越界"),
        ("cannot convert", "类型转换失败"),
        ("invalid arguments", "参数不合法"),
    };

    private static string Localize(string msg)
    {
        if (string.IsNullOrEmpty(msg)) return msg;
        foreach (var (en, cn) in Dict)
            if (msg.Contains(en, StringComparison.OrdinalIgnoreCase))
                msg = Regex.Replace(msg, Regex.Escape(en), cn, RegexOptions.IgnoreCase);
        return msg.Trim();
    }
}
