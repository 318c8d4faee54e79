using System.Reflection;
using anjianjingling.Forms;
using anjianjingling.Lua;

namespace anjianjingling.Tests;

[Collection("MainForm")]
public sealed class BlockTests(MainFormFixture app) : IDisposable
{
    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic;
    // 切到「积木编程」页（会按当前脚本显示积木），结束时还原演示任务的脚本
    private readonly string _saved = app.Ui(() => { app.Field<TabControl>("_detailTabs").SelectedIndex = 1; return app.Field<LuaEditor>("_editor").Script; });

    private BlockCanvas Canvas => app.Field<BlockCanvas>("_canvas");
    private string Script => app.Ui(() => app.Field<LuaEditor>("_editor").Script).Replace("\r", "");
    private string Keys(Func<BlockCanvas, List<LuaBlock>> list) => app.Ui(() => string.Join("|", list(Canvas).Select(b => b.Key)));
    private void Do(Action<BlockCanvas> a) => app.Ui(() => a(Canvas));
    private void Add(params string[] keys) { foreach (var k in keys) app.Call("AddBlockFromLibrary", k); }
    private void Load(string lua) => app.Ui(() => { app.Field<LuaEditor>("_editor").Script = lua; app.Call("SyncScriptToBlocks"); });
    private void Mouse(string what, int x, int y) => app.Ui(() => typeof(BlockCanvas).GetMethod("OnMouse" + what, Any)!
        .Invoke(Canvas, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) }));

    [Fact]
    public void LibraryBlockGoesAfterSelectionOrIntoContainer_ParamsAndScriptFollow()
    {
        Assert.Equal(BlockCatalog.FromLua(_saved).Count, app.Ui(() => Canvas.Blocks.Count));
        Do(c => c.ClearAll());   // 工具栏「清空」：脚本也跟着清空
        Assert.Equal("", Script);
        Add("loopN", "delay", "log");   // 循环选中 → 等待进循环；等待选中 → 日志跟在它后面
        Assert.Equal("for i = 1, 10 do\n    delay(500)\n    log(\"提示信息\")\nend\n", Script);
        var host = app.Ui(() => app.Field<Panel>("_paramPanel").Controls[0]);
        app.Ui(() => host.Controls.OfType<TextBox>().Single().Text = "你好");   // 参数面板是新加的「日志」
        Assert.Contains("    log(\"你好\")\n", Script);
        Assert.Equal("日志 \"你好\"", app.Ui(() => host.Controls[0].Text));
        Add("delay");   // 换选积木：旧参数控件释放
        Assert.True(app.Ui(() => host.IsDisposed));
    }

    [Fact]
    public void ToolbarEditsStayInTheirListAndElseToggles()
    {
        Do(c => c.ClearAll());
        Add("loopN", "delay", "log");
        foreach (var (act, keys) in new (Action<BlockCanvas>, string)[]
        {
            (c => c.MoveSelected(1), "delay|log"),    // 已在末尾：不动
            (c => c.MoveSelected(-1), "log|delay"),
            (c => c.MoveSelected(-1), "log|delay"),   // 已在开头：不动
            (c => c.DuplicateSelected(), "log|log|delay"),
            (c => c.RemoveSelected(), "log|delay"),
        })
        {
            Do(act);
            Assert.Equal(keys, Keys(c => c.Blocks[0].Children));
            Assert.Equal(app.Ui(() => BlockCatalog.ToLua(Canvas.Blocks)).Replace("\r", ""), Script);
        }
        Add("if");   // 删除后没有选中：加在最后
        Assert.Equal("loopN|if", Keys(c => c.Blocks));
        Do(c => c.ToggleElse());
        Assert.EndsWith("if x >= 0 then\nelse\nend\n", Script);

        Load("if a then\n    log(\"1\")\nelse\n    log(\"2\")\nend\n");
        Mouse("Down", 20, 20); Mouse("Up", 20, 20);   // 单击选中「如果」
        Do(c => c.ToggleElse());
        Assert.Equal("if a then\n    log(\"1\")\nend\n", Script);
        Do(c => c.ToggleElse());
        Assert.Equal("if a then\n    log(\"1\")\nelse\nend\n", Script);
    }

    [Fact]
    public void DraggingMovesBlockAndLibraryDropInsertsAtPoint()
    {
        Load("log(\"a\")\nlog(\"b\")\nfor i = 1, 2 do\nend\n");   // 行：a 12–42，b 46–76，循环 80–110
        Mouse("Down", 20, 20); Mouse("Move", 20, 100); Mouse("Up", 20, 100);   // 拖到循环下半部 → 成为它的第一个子积木
        const string moved = "log(\"b\")\nfor i = 1, 2 do\n    log(\"a\")\nend\n";
        Assert.Equal(moved, Script);
        Mouse("Down", 20, 90); Mouse("Move", 20, 130); Mouse("Up", 20, 130);   // 循环不能拖进自己里面
        Assert.Equal(moved, Script);
        app.Ui(() =>
        {
            var p = Canvas.PointToScreen(new Point(20, 20));   // b 的上半部 → 插在 b 之前
            var e = new DragEventArgs(new DataObject("aj_block_key", "delay"), 0, p.X, p.Y, DragDropEffects.Copy, DragDropEffects.Copy);
            typeof(BlockCanvas).GetMethod("OnDragDrop", Any)!.Invoke(Canvas, new object[] { e });
        });
        Assert.Equal("delay(500)\n" + moved, Script);
    }

    [Fact]
    public void ScriptToBlocksAndBack_RunAndSaveBlocks()
    {
        app.ClearLog();
        const string lua = "print(\"积木跑通\")\nif x then\n    log(\"y\")\nend\n";
        Load(lua);
        Assert.Equal("lua|if", Keys(c => c.Blocks));   // 认不出的语句 → 自定义代码
        app.Call("BlocksToLua");
        Assert.True(app.WaitLog("积木已写回脚本（3 个积木）"));
        Assert.Equal(lua, Script);
        Assert.Equal(0, app.Ui(() => app.Field<TabControl>("_detailTabs").SelectedIndex));
        app.Call("RunBlocks");
        Assert.True(app.WaitLog("积木跑通") && app.WaitLog("脚本执行完毕"));

        var path = Path.Combine(Path.GetTempPath(), "aj_blocks_test.ajb");
        var field = typeof(MainForm).GetField("_blockPath", Any)!;
        field.SetValue(app.Form, path);
        try { app.Call("SaveBlocks", false); }
        finally { field.SetValue(app.Form, null); }
        Assert.True(app.WaitLog("积木已保存：" + path));
        Do(c => c.ClearAll());
        Do(c => c.LoadBlocks(BlockCatalog.FromJson(File.ReadAllText(path))));
        Assert.Equal(lua, app.Ui(() => BlockCatalog.ToLua(Canvas.Blocks)).Replace("\r", ""));
        Do(c => c.ClearAll());
        app.Call("RunBlocks");
        Assert.True(app.WaitLog("画布上没有积木"));
    }

    [Fact]
    public void CatalogRoundTripsNestedBlocksAndJsonFiles()
    {
        const string lua = "if x >= 0 then\n    do\n        local __ix, __iy = findImage(\"a.png\", 0.9)\n        if __ix >= 0 then\n"
            + "            for i = 1, 3 do\n                while true do\n                    break\n                end\n            end\n"
            + "        else\n            log(\"无\")\n        end\n    end\nelse\n    while i < 10 do\n        delay(100)\n"
            + "        x, y = findImage(\"b.png\", 0.8)\n        run(\"C:\\\\new\\\\a.exe\")\n        log(\"第\" .. i)\n    end\nend\n";
        var blocks = BlockCatalog.FromLua(lua);   // 也含返回变量、反斜杠路径、文本槽位里的表达式
        Assert.Equal(lua, BlockCatalog.ToLua(blocks).Replace("\r", ""));
        var json = BlockCatalog.ToJson(blocks);
        Assert.Equal(json, BlockCatalog.ToJson(BlockCatalog.FromJson(json)));
        // 自定义代码自带的 end 原样保留；不是 for i = 1 的循环也原样保留
        const string custom = "function f(a)\n    log(a)\nend\nfor i = 1, 2 do\n    do\n        local z = 1\n    end\n    log(\"在循环里\")\n"
            + "    for j = 0, 3 do\n        log(j)\n    end\n    g = function(k)\n        return k\n    end\n    pcall(function()\n    end)\nend\n";
        Assert.Equal(custom.Replace("    ", ""), BlockCatalog.ToLua(BlockCatalog.FromLua(custom)).Replace("\r", "").Replace("    ", ""));
        var tasks = LuaTaskFile.ToJson(new[] { new LuaTask { Name = "甲", Infinite = true, IntervalMs = 5, Script = lua, Blocks = json, Hotkey = "F1" } });
        Assert.Equal(tasks, LuaTaskFile.ToJson(LuaTaskFile.FromJson(tasks)));
    }

    public void Dispose()
    {
        var engine = app.Field<LuaEngine>("_engine");
        for (int i = 0; i < 200 && engine.State != LuaState.Idle; i++) Thread.Sleep(50);
        app.Ui(() => { app.Field<TabControl>("_detailTabs").SelectedIndex = 0; app.Field<LuaEditor>("_editor").Script = _saved; });
        app.Call("SyncScriptToBlocks");
    }
}
