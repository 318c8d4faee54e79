using anjianjingling.Lua;

namespace anjianjingling.Tests;

[Collection("MainForm")]
public sealed class StartTests(MainFormFixture app)
{
    [Fact]
    public void MainWindowOpensWithDemoTaskSelected()
    {
        var list = app.Field<ListBox>("_taskList");
        Assert.Equal("演示任务", app.Ui(() => (list.SelectedItem as LuaTask)?.Name));
        Assert.Contains("run(\"notepad.exe\")", app.Ui(() => app.Field<anjianjingling.Forms.LuaEditor>("_editor").Script));
    }
}
