using System.ComponentModel;
using System.Diagnostics;
using anjianjingling.Forms;
using anjianjingling.Lua;
using anjianjingling.Native;

using static anjianjingling.Tests.MainFormFixture;

namespace anjianjingling.Tests;

[Collection("MainForm")]
public sealed class ScriptTests(MainFormFixture app)
{
    BindingList<LuaTask> Tasks => app.Field<BindingList<LuaTask>>("_tasks");
    LuaEngine Engine => app.Field<LuaEngine>("_engine");
    string State => app.Ui(() => app.Field<ToolStripStatusLabel>("_ssState").Text);
    void Click(string button) => app.Ui(() => app.Field<Button>(button).PerformClick());

    static LuaTask T(string name, string script, int loops = 1, bool on = true, int interval = 0, bool inf = false) =>
        new() { Name = name, Script = script, LoopCount = loops, Enabled = on, IntervalMs = interval, Infinite = inf };

    /// <summary>换上临时任务（选中第一个）跑 body，结束后停引擎、还原任务列表与选中项。</summary>
    void With(LuaTask[] tasks, Action body)
    {
        var saved = app.Ui(() => Tasks.ToArray());
        var cur = app.Field<LuaTask?>("_current");
        app.Ui(() => { Tasks.Clear(); foreach (var t in tasks) Tasks.Add(t); app.Call("SelectTask", tasks[0]); });
        app.ClearLog();
        try { body(); }
        finally
        {
            app.Ui(() => Engine.Stop());
            Until(() => Engine.State == LuaState.Idle);
            Win32.SetCursorPos(400, 300);
            app.Ui(() =>
            {
                Tasks.Clear();
                foreach (var t in saved) Tasks.Add(t);
                app.Field<ListBox>("_taskList").SelectedItem = cur;
            });
        }
    }

    string[] Lines() { app.Call("FlushLog"); return app.LogText.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimEnd('\r')).ToArray(); }

    [Theory]
    [InlineData("for i = 1, 3 do log(i) end", "✔ 语法校验通过")]
    [InlineData("if x then log(1)", "✘ 语法错误：语句未写完（意外到达文件结尾）")]
    public void ValidateLogsResult(string script, string expected) => With(new[] { T("校验", script) }, () =>
    {
        app.Call("ValidateScript");
        Assert.True(app.WaitLog(expected));
    });

    [Fact]
    public void RunEditorScriptLogsRealValues() => With(new[] { T("编辑器", "") }, () =>
    {
        app.Ui(() => app.Field<LuaEditor>("_editor").Script =
            "clipSet(\"剪贴板ok\") local t = now() delayRandom(300, 300) local w, h = screen.size()\n" +
            "local x, y = mouse.pos() local r = random()\n" +
            "log(clipGet(), now() - t >= 300, w, h, x, y, random(7, 7), random(1), r >= 0 and r < 1)");
        app.Call("RunEditorScript");
        Assert.True(app.WaitLog("脚本执行完毕"));
        var s = SystemInformation.VirtualScreen;
        Win32.GetCursorPos(out var p);
        Assert.Contains($"剪贴板ok true {s.Width} {s.Height} {p.X} {p.Y} 7 1 true", app.LogText);
    });

    [Fact]
    public void RunSelectedTaskRunsItsScript() => With(new[] { T("选中任务", "log('任务' .. 1)") }, () =>
    {
        app.Call("RunSelectedTask");
        Assert.True(app.WaitLog("脚本执行完毕"));
        Assert.Equal(new[] { "运行任务：选中任务", "任务1", "脚本执行完毕" }, Lines());
    });

    [Fact]
    public void StartRunsTickedTasksInOrderWithLoopsAndIntervals() => With(new[]
    {
        T("甲", "log('甲')", loops: 2, interval: 400), T("乙", "log('乙')", on: false), T("丙", "log('丙')", loops: 3),
    }, () =>
    {
        var sw = Stopwatch.StartNew();
        Click("_btnStart");
        Assert.True(Until(() => State == "状态：运行中" && !app.Ui(() => app.Field<Button>("_btnStart").Enabled)));
        Assert.True(app.WaitLog("★ 任务队列全部执行完毕"));
        Assert.True(sw.ElapsedMilliseconds >= 400);
        Assert.Equal(new[]
        {
            "▶ 开始任务 1/2：甲（2 次）", "甲", "甲", "✔ 任务完成：甲（2 轮）",
            "▶ 开始任务 2/2：丙（3 次）", "丙", "丙", "丙", "✔ 任务完成：丙（3 轮）", "★ 任务队列全部执行完毕",
        }, Lines());
        Assert.True(Until(() => State == "状态：空闲" && app.Ui(() => app.Field<Button>("_btnStart").Enabled)));
    });

    [Fact]
    public void PauseHoldsAndResumesStopEnds() => With(new[] { T("循环", "log('tick') delay(50)", inf: true) }, () =>
    {
        Click("_btnStart");
        Assert.True(app.WaitLog("tick"));
        Click("_btnPause");
        Assert.True(Until(() => State == "状态：已暂停") && app.WaitLog("‖ 已暂停"));
        var n = Lines().Count(l => l == "tick");
        Thread.Sleep(400);
        Assert.Equal(n, Lines().Count(l => l == "tick"));
        Click("_btnPause");
        Assert.True(app.WaitLog("▶ 继续执行") && Until(() => Lines().Count(l => l == "tick") > n + 2));
        Click("_btnStop");
        Assert.True(app.WaitLog("■ 脚本已停止") && Until(() => State == "状态：空闲"));
    });

    [Fact]
    public void PauseJustAsTheScriptEndsLeavesTheEngineIdle()
    {
        LuaEngine? engine = null;
        var host = new Moq.Mock<ILuaHost>();
        host.Setup(h => h.Log("‖ 已暂停（F9 继续）")).Callback(() => Until(() => engine!.State == LuaState.Idle, 3000));   // 暂停记日志时脚本恰好跑完
        engine = new LuaEngine(host.Object);
        engine.Run("for i = 1, 100000 do end");
        engine.PauseOrResume();
        Assert.True(Until(() => engine.State == LuaState.Idle));
        host.Verify(h => h.Log("‖ 已暂停（F9 继续）"));
    }

    /// <summary>第一个任务怎样结束，队列就怎样结束：stop()（含协程里）、F10 打断长等待、光标到 (0, 0) 急停、运行错误；后续任务都不再执行。</summary>
    [Theory]
    [InlineData("log('前') stop() log('后')", false, "■ 脚本已停止")]
    [InlineData("log('前') coroutine.wrap(function() stop() end)() log('后')", false, "■ 脚本已停止")]
    [InlineData("log('前') delay(60000) log('后')", true, "■ 脚本已停止")]
    [InlineData("log('前') moveTo(0, 0) delay(60000) log('后')", false, "■ 鼠标触及屏幕左上角，紧急停止")]
    [InlineData("log('前') error('坏了') log('后')", false, "运行错误：坏了")]
    public void QueueEndsWithFirstTask(string script, bool pressStop, string expected) =>
        With(new[] { T("一", script, loops: 2), T("二", "log('二')") }, () =>
        {
            Click("_btnStart");
            Assert.True(app.WaitLog("前"));
            if (pressStop) Click("_btnStop");
            Assert.True(app.WaitLog(expected, 3000), app.LogText);
            Assert.True(Until(() => Engine.State == LuaState.Idle));
            var log = app.LogText;
            Assert.DoesNotContain("后", log);
            Assert.DoesNotContain("二", log);
            Assert.DoesNotContain("★", log);
            if (!expected.StartsWith("运行")) Assert.DoesNotContain("运行错误", log);
        });
}
