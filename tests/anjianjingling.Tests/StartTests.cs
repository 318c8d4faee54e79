using anjianjingling.Forms;
using anjianjingling.Lua;
using System.ComponentModel;
using System.Reflection;

using static anjianjingling.Tests.MainFormFixture;

namespace anjianjingling.Tests;

[Collection("MainForm")]
public sealed class StartTests(MainFormFixture app)
{
    BindingList<LuaTask> Tasks => app.Field<BindingList<LuaTask>>("_tasks");
    LuaTask? Current => app.Field<LuaTask?>("_current");
    LuaEditor Editor => app.Field<LuaEditor>("_editor");
    ILuaHost Host => app.Form;
    string Footer => app.Ui(() => app.Field<ListBox>("_taskList").Parent!.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<Label>()).Single(l => l.Text.StartsWith("共")).Text);
    string Counted => $"共 {Tasks.Count} 个任务 · 已勾选 {Tasks.Count(t => t.Enabled)} 个";

    [Fact]
    public void MainWindowOpensWithDemoTaskSelected()
    {
        var list = app.Field<ListBox>("_taskList");
        Assert.Equal("演示任务", app.Ui(() => (list.SelectedItem as LuaTask)?.Name));
        Assert.Contains("run(\"notepad.exe\")", app.Ui(() => Editor.Script));
    }

    [Fact]
    public void TaskListAddDuplicateMoveDeleteAndFields()
    {
        var demo = app.Ui(() => Current)!;
        app.Call("AddTask");
        var added = app.Ui(() => Current)!;
        Assert.Equal(Tasks.Count - 1, Tasks.IndexOf(added));
        app.Ui(() =>
        {
            app.Field<TextBox>("_txtName").Text = "改名";
            app.Field<NumericUpDown>("_numLoop").Value = 3;
            app.Field<NumericUpDown>("_numInterval").Value = 200;
            app.Field<CheckBox>("_chkInfinite").Checked = true;
            app.Field<CheckBox>("_chkEnabled").Checked = false;
            app.Field<ComboBox>("_cboHotkey").SelectedItem = "F3";
        });
        Assert.Equal(("改名", 3, 200, true, false, "F3"),
            (added.Name, added.LoopCount, added.IntervalMs, added.Infinite, added.Enabled, added.Hotkey));
        Assert.Equal(Counted, Footer);
        var list = app.Field<ListBox>("_taskList");
        var box = app.Ui(() => list.PointToScreen(new Point(list.ClientSize.Width - 22, 48 * Tasks.IndexOf(added) + 26)));
        Host.MouseClick("left", box.X, box.Y);   // 列表里的勾
        Assert.True(Until(() => added.Enabled && Footer == Counted));

        app.Call("DuplicateTask");
        var copy = app.Ui(() => Current)!;
        Assert.Equal(("改名 副本", Tasks.IndexOf(added) + 1, "F3"), (copy.Name, Tasks.IndexOf(copy), copy.Hotkey));
        app.Call("MoveTask", -1);
        Assert.Equal(Tasks.IndexOf(added) - 1, Tasks.IndexOf(copy));
        app.Call("MoveTask", -100);
        app.Call("DeleteTask");
        app.Ui(() => app.Field<ListBox>("_taskList").SelectedItem = added);
        app.Call("DeleteTask");
        Assert.Equal(new[] { demo }, Tasks.ToArray());
        app.Ui(() => app.Field<ListBox>("_taskList").SelectedItem = demo);
    }

    [Fact]
    public void TaskListAndScriptSaveToTheirFiles()
    {
        var dir = Path.Combine(Path.GetTempPath(), "aj_files");
        Directory.CreateDirectory(dir);
        var ajt = Path.Combine(dir, "tasks.ajt");
        var lua = Path.Combine(dir, "a.lua");
        app.SetField("_taskPath", ajt);
        app.SetField("_luaPath", lua);
        app.Call("SaveTaskList");
        app.Call("SaveLua", false);
        var back = LuaTaskFile.FromJson(File.ReadAllText(ajt));
        Assert.Equal(Tasks.Select(t => (t.Name, t.Script)), back.Select(t => (t.Name, t.Script)));
        Assert.Equal(app.Ui(() => Editor.Script), File.ReadAllText(lua));
        Assert.True(app.WaitLog("任务列表已保存：" + ajt) && app.WaitLog("脚本已保存：" + lua));

        app.OpenFile("OpenTaskList", ajt);   // 打开刚存的列表
        Assert.True(app.WaitLog("已打开任务列表：" + ajt));
        var opened = Tasks.ToArray();
        Assert.Equal(back.Select(t => (t.Name, t.Script)), opened.Select(t => (t.Name, t.Script)));
        var bad = Path.Combine(dir, "bad.ajt");
        File.WriteAllText(bad, "[{\"Name\": \"坏\", \"LoopCount\": \"x\"}]");
        app.OpenFile("OpenTaskList", bad);   // 坏文件：报错，原列表不动，之后的改动照常显示
        Assert.True(app.WaitLog("任务列表读取失败："));
        Assert.Equal(opened, Tasks.ToArray());
        app.Call("AddTask");
        Assert.Equal(opened.Length + 1, app.Ui(() => app.Field<ListBox>("_taskList").Items.Count));
        app.Call("DeleteTask");
    }

    [Fact]
    public void EditorHighlightsTracksCaretAndResizesFont()
    {
        app.Ui(() =>
        {
            Editor.Script = "local x = 1\nlog(\"hi\")";
            Editor.Inner.Select(13, 0);
        });
        Assert.Equal("行 2, 列 2", app.Ui(() => app.Field<ToolStripStatusLabel>("_ssCaret").Text));
        Color Kw() => app.Ui(() => { Editor.Inner.Select(1, 3); var c = Editor.Inner.SelectionColor; Editor.Inner.Select(0, 0); return c; });
        Assert.Equal(Color.FromArgb(175, 45, 130), Kw());
        var size = app.Ui(() => Editor.Inner.Font.Size);
        Thread.Sleep(400);
        app.Ui(() => FindButton(app.Form, "A＋").PerformClick());
        Assert.Equal(size + 1, app.Ui(() => Editor.Inner.Font.Size));
        Assert.True(Until(() => Kw() == Color.FromArgb(175, 45, 130)));   // 换字号后仍着色
        // 打字、等着色、全选后改写，再让编辑器重画
        app.Ui(() => { Editor.Script = ""; Editor.FocusEditor(); });
        Host.TypeText("x = 1");
        Thread.Sleep(400);
        Host.HotKey("Ctrl+A");
        Host.TypeText("y");
        Assert.True(Until(() => app.Ui(() => { Editor.Inner.Refresh(); return Editor.Script == "y"; })));
        app.Ui(() => FindButton(app.Form, "插入示例").PerformClick());
        Assert.StartsWith("-- 按键精灵", app.Ui(() => Current!.Script));

        // 示例脚本着色后换回字号，再在第 2 行行尾之后点一下打字：字留在第 2 行末
        Thread.Sleep(500);
        app.Ui(() => FindButton(app.Form, "A－").PerformClick());
        Assert.Equal(size, app.Ui(() => Editor.Inner.Font.Size));
        Thread.Sleep(500);
        var p = app.Ui(() => Editor.Inner.PointToScreen(new Point(Editor.Inner.ClientSize.Width - 40, Editor.Inner.GetPositionFromCharIndex(Editor.Inner.GetFirstCharIndexFromLine(1)).Y + 6)));
        Host.MouseClick("left", p.X, p.Y);
        Host.TypeText("XY");
        Assert.True(Until(() => app.Ui(() => Editor.Script.Split('\n')[1].TrimEnd('\r').EndsWith("录制操作XY")
            && app.Field<ToolStripStatusLabel>("_ssCaret").Text == "行 2, 列 51")), app.Ui(() => Editor.Script));
        // 选中第 1 行重新着色：选区里照常着色，字符串里的 -- 不算注释
        app.Ui(() => Editor.Script = "log(\"a--b\") -- c\nlocal x");
        Thread.Sleep(400);
        var colors = app.Ui(() => { Editor.Inner.Select(0, 16); Editor.Highlight(); return new[] { 0, 7, 13 }.Select(i => { Editor.Inner.Select(i, 1); return Editor.Inner.SelectionColor; }).ToArray(); });
        Assert.Equal(new[] { Color.FromArgb(30, 90, 200), Color.FromArgb(20, 130, 80), Color.FromArgb(140, 150, 165) }, colors);
        app.Ui(() => FindButton(app.Form, "插入示例").PerformClick());
        // 行号边栏问的第一可见行：滚到末尾后不是 0，回到开头是 0
        const BindingFlags S = BindingFlags.NonPublic | BindingFlags.Static;
        var ask = typeof(LuaEditor).GetMethod("SendMessage", S)!;
        var msg = typeof(LuaEditor).GetField("EM_GETFIRSTVISIBLELINE", S)!.GetValue(null)!;
        int Top(int at) => app.Ui(() =>
        {
            Editor.Inner.Select(at, 0);
            Editor.Inner.ScrollToCaret();
            return (int)(IntPtr)ask.Invoke(null, new object[] { Editor.Inner.Handle, msg, IntPtr.Zero, IntPtr.Zero })!;
        });
        Assert.True(Top(app.Ui(() => Editor.Inner.TextLength)) > 0);
        Assert.Equal(0, Top(0));
    }

    [Fact]
    public void LogPaneShowsLinesAndClears()
    {
        app.Form.Log("日志测试行");
        Assert.True(app.WaitLog("日志测试行"));
        app.Ui(() => FindButton(app.Field<RichTextBox>("_logBox").Parent!, "清空").PerformClick());
        Assert.DoesNotContain("日志测试行", app.LogText);
    }
}
