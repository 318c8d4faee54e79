using anjianjingling.Forms;
using anjianjingling.Input;
using anjianjingling.Lua;

namespace anjianjingling.Tests;

[Collection("MainForm")]
public sealed class InputTests(MainFormFixture app)
{
    ILuaHost Host => app.Form;
    LuaEditor Editor => app.Field<LuaEditor>("_editor");
    readonly System.Collections.Concurrent.ConcurrentQueue<string> _seen = new();
    string[] Seen => _seen.ToArray();
    void E(string s) => _seen.Enqueue(s);

    static void Poll(Func<bool> ok, string what) => Assert.True(MainFormFixture.Until(ok, 15000), what);

    bool HasWindow(string title) => Host.ListWindows().Any(t => t.Contains(title));

    // 小窗：面板记鼠标事件，文本框记按键
    (Form, Panel, TextBox) TestWindow() => app.Ui(() =>
    {
        var f = new Form { Text = "输入测试窗", StartPosition = FormStartPosition.Manual, Location = new(200, 200), Size = new(420, 320), TopMost = true };
        var p = new Panel { Dock = DockStyle.Fill };
        var t = new TextBox { Dock = DockStyle.Top };
        p.MouseDown += (s, e) => E($"D{e.Button}@{e.X},{e.Y}");
        p.MouseUp += (s, e) => E($"U{e.Button}@{e.X},{e.Y}");
        p.DoubleClick += (s, e) => E("Dbl");
        MouseEventHandler wheel = (s, e) => E($"W{e.Delta}");
        p.MouseWheel += wheel; t.MouseWheel += wheel;
        t.KeyDown += (s, e) => E("K" + e.KeyData);
        f.Controls.AddRange(new Control[] { p, t });
        f.Show();
        return (f, p, t);
    });

    [Fact]
    public void MouseJobsReachAControlAndReadBack()
    {
        var (f, panel, _) = TestWindow();
        try
        {
            var o = app.Ui(() => panel.PointToScreen(Point.Empty));
            Host.MouseMove(o.X + 100, o.Y + 100);
            Host.MouseMoveR(20, -10);
            Assert.Equal((o.X + 120, o.Y + 90), Host.MousePosition());
            Host.MouseClick("left", o.X + 50, o.Y + 60); // 拟人化开
            app.Ui(() => app.Field<CheckBox>("_chkJitter").Checked = false);
            Host.MouseClick("right", o.X + 70, o.Y + 80);
            Host.MouseClick("middle", null, null);
            Host.MouseWheel(1);
            Host.MouseWheel(-2);
            Host.MouseDown("left");
            Host.MouseUp("left");
            Host.MouseDrag(o.X + 10, o.Y + 20, o.X + 200, o.Y + 150, 200);
            Poll(() => Seen.Length >= 13, "事件未到齐");
            Thread.Sleep(800); // 免得与上次左键连成双击
            Host.MouseDoubleClick(null, null);
            Poll(() => Seen.Contains("Dbl"), string.Join(" ", Seen));
            Assert.Equal((o.X + 200, o.Y + 150), Host.MousePosition());

            var s = Seen;
            var j = s[0].Substring(6).Split(',').Select(int.Parse).ToArray();
            Assert.True(s[0].StartsWith("DLeft@") && s[1] == "U" + s[0].Substring(1) && Math.Abs(j[0] - 50) <= 2 && Math.Abs(j[1] - 60) <= 2, s[0]);
            Assert.Equal(new[] { "DRight@70,80", "URight@70,80", "DMiddle@70,80", "UMiddle@70,80", "W120", "W-120", "W-120",
                "DLeft@70,80", "ULeft@70,80", "DLeft@10,20", "ULeft@200,150", "DLeft@200,150", "ULeft@200,150", "DLeft@200,150", "Dbl" },
                s.Skip(2).TakeWhile(e => e != "Dbl").Append("Dbl"));
        }
        finally { app.Ui(() => { f.Close(); app.Field<CheckBox>("_chkJitter").Checked = true; }); }
    }

    [Fact]
    public void KeyboardJobsReachATextBoxAfterActivate()
    {
        var (f, _, box) = TestWindow();
        try
        {
            Assert.True(Host.ActivateWindow("输入测试"));
            Assert.True(app.WaitLog("已激活窗口：输入测试"));
            app.Ui(() => box.Focus());
            Host.TypeText("Hi, A&B!");
            Host.KeyDown("SHIFT");
            Host.KeyPress("x");
            Host.KeyUp("shift");
            Poll(() => app.Ui(() => box.Text) == "Hi, A&B!X", app.Ui(() => box.Text));
            Host.HotKey("Ctrl+A");
            Host.KeyPress("Delete");
            Poll(() => app.Ui(() => box.Text) == "", app.Ui(() => box.Text));
            Assert.Contains("KA, Control", Seen);
        }
        finally { app.Ui(() => f.Close()); }
    }

    [Fact]
    public void DemoTaskTypesIntoNotepadWhichListAndActivateFind()
    {
        var typed = Path.GetTempFileName();
        Environment.SetEnvironmentVariable("AJ_NOTEPAD_OUT", typed);
        app.ClearLog();
        app.Call("RunSelectedTask");
        Assert.True(app.WaitLog("脚本执行完毕", 20000), app.LogText);
        Plugin("窗口列表");
        Assert.True(app.WaitLog("- 记事本  [0x"), app.LogText);
        Assert.True(Host.ActivateWindow("记事本"));
        // 64 个不同的汉字和一行中英混排：借来的键码轮流改映射，每个字都要原样到达
        const string more = "\n天地玄黄宇宙洪荒日月盈昃辰宿列张寒来暑往秋收冬藏闰余成岁律吕调阳云腾致雨露结为霜金生丽水玉出昆冈剑号巨阙珠称夜光果珍李柰菜重芥姜\n第一行：你好，世界 ABC 123";
        Host.TypeText(more);
        Host.KeyPress("ENTER");
        Host.HotKey("Ctrl+D");
        Poll(() => !HasWindow("记事本"), "记事本未关闭");
        Assert.Equal("你好，这是按键精灵自动输入的文字\naaaaa" + more + "\n", File.ReadAllText(typed));
        Assert.False(Host.ActivateWindow("记事本"));
        Assert.True(app.WaitLog("未找到窗口：记事本"));
    }

    [Fact]
    public void FolderPluginsCreateTheFolderAndOpenExplorer()
    {
        foreach (var (item, dir) in new[] { ("打开图库目录", "images"), ("打开录像目录", "recordings") })
        {
            var path = Path.Combine(AppContext.BaseDirectory, dir);
            if (Directory.Exists(path) && !Directory.EnumerateFileSystemEntries(path).Any()) Directory.Delete(path);
            Plugin(item);
            Assert.True(Directory.Exists(path));
            Poll(() => HasWindow(dir + " - 文件资源管理器"), dir);
            Host.ActivateWindow(dir + " - 文件资源管理器");
            Host.HotKey("Ctrl+D");
            Poll(() => !HasWindow(dir + " - 文件资源管理器"), dir);
        }
    }

    [Fact]
    public void HotkeysPressedAnywhereRunTheirHandlersAndTaskHotkeysRebind()
    {
        var demo = app.Field<LuaTask?>("_current")!;
        var engine = app.Field<LuaEngine>("_engine");
        void Idle() => Poll(() => engine.State == LuaState.Idle, "未停");
        app.Call("AddTask");
        var t = app.Field<LuaTask?>("_current")!;
        app.Ui(() => { demo.Enabled = false; Editor.Script = "delay(8000)"; app.Field<ComboBox>("_cboHotkey").SelectedItem = "F5"; });
        app.ClearLog();
        Host.KeyPress("F8"); // 启动队列：只勾选了新任务
        Assert.True(app.WaitLog("开始任务 1/1：" + t.Name), app.LogText);
        Host.KeyPress("F9");
        Poll(() => engine.State == LuaState.Paused, "F9 暂停");
        Host.KeyPress("F9");
        Poll(() => engine.State == LuaState.Running, "F9 继续");
        Host.KeyPress("F10");
        Assert.True(app.WaitLog("■ 脚本已停止"));
        Idle();
        app.Ui(() => app.Field<ListBox>("_taskList").SelectedItem = demo);
        Host.KeyPress("F5"); // 列表里选着别的任务：热键任务被选中并运行
        Assert.True(app.WaitLog("运行任务：" + t.Name));
        Assert.Same(t, app.Ui(() => app.Field<ListBox>("_taskList").SelectedItem));
        Host.KeyPress("F10");
        Idle();
        app.Ui(() => app.Field<ComboBox>("_cboHotkey").SelectedItem = "无");
        app.ClearLog();
        Host.KeyPress("F5"); // 已解绑：不再运行任务（它先于 F12 到）
        Host.KeyPress("F12"); // 开始/停止录制
        Host.KeyPress("F12");
        Assert.True(app.WaitLog("录制结束"), app.LogText);
        Assert.DoesNotContain("运行任务", app.LogText);
        Host.KeyPress("F11"); // 框选截图（模态）
        Poll(() => app.Ui(() => Application.OpenForms.OfType<OverlayForm>().Any()), "F11");
        app.Ui(() => Application.OpenForms.OfType<OverlayForm>().Single().Close());
        app.Call("DeleteTask");
        app.Ui(() => { demo.Enabled = true; app.Field<ListBox>("_taskList").SelectedItem = demo; });
    }

    [Fact]
    public void UnknownKeyNameIsARunErrorNotACrash()
    {
        var old = app.Ui(() => Editor.Script);
        app.ClearLog();
        app.Ui(() => Editor.Script = "keyPress(\"NOPE\")");
        app.Call("RunEditorScript");
        Assert.True(app.WaitLog("运行错误"), app.LogText);
        Assert.Contains("未知键名", app.LogText);
        app.Ui(() => Editor.Script = old);
    }

    [Theory]
    [InlineData(" Enter ", new ushort[] { 0x0D })]
    [InlineData("f12", new ushort[] { 0x7B })]
    [InlineData("Ctrl+Shift+s", new ushort[] { 0x11, 0x10, 0x53 })]
    [InlineData("alt + 5", new ushort[] { 0x12, 0x35 })]
    [InlineData("Win+pageDown", new ushort[] { 0x5B, 0x22 })]
    public void KeyNamesParseInAnyCase(string expr, ushort[] vks) => Assert.Equal(vks, KeyboardInput.Combo(expr));

    [Theory]
    [InlineData("NOPE")]
    [InlineData("F13")]
    [InlineData("Ctrl+")]
    public void UnknownKeyNamesThrowInChinese(string expr) =>
        Assert.Contains("未知键名", Assert.Throws<ArgumentException>(() => KeyboardInput.Combo(expr)).Message);

    void Plugin(string text) => app.Ui(() => app.Field<FlowLayoutPanel>("_pluginPanel").Controls.OfType<Button>().Single(b => b.Text.Trim() == text).PerformClick());
}
