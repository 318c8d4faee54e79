using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using anjianjingling.Forms;
using anjianjingling.Input;
using anjianjingling.Lua;
using anjianjingling.Native;

using static anjianjingling.Tests.MainFormFixture;

namespace anjianjingling.Tests;

[Collection("MainForm")]
public sealed class RecorderTests(MainFormFixture app)
{
    [Fact]
    public void RecordToggleTurnsDisplayInputIntoLuaThatFillsRunsAndClears()
    {
        var host = (ILuaHost)app.Form;
        var box = app.Field<TextBox>("_txtRecPreview");
        var label = app.Field<Label>("_lblRecState");
        var editor = app.Field<LuaEditor>("_editor");
        var tabs = app.Field<TabControl>("_detailTabs");
        var old = app.Ui(() => editor.Script);
        var p = app.Ui(() =>
        {
            tabs.SelectedIndex = 2;
            app.Field<NumericUpDown>("_numRecDelay").Value = 200;
            return box.PointToScreen(new Point(30, 8));
        });
        Assert.True(Until(() => app.Ui(() => box.Height > 6 * box.Font.Height)));   // 预览框铺满选项与按钮之间
        app.Call("ToggleRecord");
        Assert.True(Until(() => app.Ui(() => label.Text.Contains("录制中") && FindButton(app.Form, "■ 停止录制 (F12)") != null)));
        host.MouseClick("left", p.X, p.Y);
        host.MouseWheel(-2);
        host.KeyPress("H");
        host.KeyPress("I");
        Thread.Sleep(400);
        host.HotKey("Ctrl+A");
        // 预览框有焦点：看到全选就说明最后一个键已经过了 X 服务器
        Assert.True(Until(() => app.Ui(() => box.Text == "hi" && box.SelectionLength == 2)));
        app.Call("ToggleRecord");

        var text = app.Ui(() => box.Text);
        Assert.Matches(@"leftClick\(\d+, \d+\)", text);   // 拟人化点击带小偏移
        foreach (var line in new[] { "wheel(-2)", "typeText(\"hi\")", "hotkey(\"Ctrl+A\")" })
            Assert.Contains(line, text);
        Assert.All(Regex.Matches(text, @"delay\((\d+)\)").Cast<Match>(), m => Assert.InRange(int.Parse(m.Groups[1].Value), 1, 200));
        Assert.Equal($"已停止，生成 {text.Split('\n').Length} 行", app.Ui(() => label.Text));
        Assert.True(app.Ui(() => box.GetPositionFromCharIndex(box.GetFirstCharIndexFromLine(3)).Y + box.Font.Height < box.ClientSize.Height));   // 看得到前几行
        Assert.Null(app.Field<LuaEngine>("_engine").Validate(text));
        Assert.DoesNotContain(BlockCatalog.FromLua(text), b => b.Key == "lua");

        app.Ui(() => FindButton(box.Parent!, "填入当前任务 →").PerformClick());
        Assert.Equal(text.Replace("\r", ""), app.Ui(() => editor.Script.Replace("\r", "")));
        app.Ui(() => { editor.Script = old; tabs.SelectedIndex = 2; box.Focus(); });
        app.ClearLog();
        app.Ui(() => FindButton(box.Parent!, "▶ 直接运行").PerformClick());
        Assert.True(app.WaitLog("脚本执行完毕"));
        Assert.True(Until(() => app.Ui(() => box.TextLength == text.Length + 2)));   // 重放：点进预览框，输入了 hi
        app.Ui(() => FindButton(box.Parent!, "清空").PerformClick());
        Assert.Equal("", app.Ui(() => box.Text));
        app.Ui(() => { app.Field<NumericUpDown>("_numRecDelay").Value = 2000; tabs.SelectedIndex = 0; });
    }

    // 事件：K/k 键按下/弹起(VK)，M 移动，D/U 左键按下/弹起(x,y)，W 滚轮(delta)，T 时间前进(ms)
    [Theory]
    [InlineData(true, true, "K160 K72 k72 k160 K73 K188 T5000 K162 K65 k65 k162 K123 k123", "typeText(\"Hi,\")|delay(1000)|hotkey(\"Ctrl+A\")")]
    [InlineData(false, true, "K160 K72 k72 k160 K73 K188 T5000 K162 K65 k65 k162 K123 k123", "hotkey(\"Shift+H\")|keyPress(\"I\")|typeText(\",\")|delay(1000)|hotkey(\"Ctrl+A\")")]
    [InlineData(true, true, "M5,5 T50 M6,6 T300 M7,7 D7,7 U7,7 T300 D7,7 M9,9 U20,30 W120 W120 W-120",
        "moveTo(6, 6)|delay(300)|moveTo(7, 7)|leftClick(7, 7)|delay(300)|moveTo(7, 7)|mouse.down(\"left\")|moveTo(9, 9)|moveTo(20, 30)|mouse.up(\"left\")|wheel(2)|wheel(-1)")]
    [InlineData(true, false, "M5,5 T50 M6,6 T300 M7,7 D7,7 U7,7 T300 D7,7 M9,9 U20,30 W120 W120 W-120",
        "leftClick(7, 7)|delay(300)|moveTo(7, 7)|mouse.down(\"left\")|moveTo(20, 30)|mouse.up(\"left\")|wheel(2)|wheel(-1)")]
    [InlineData(true, true, "K162 D7,7 U7,7 T300 k162", "keyDown(\"CTRL\")|leftClick(7, 7)|delay(300)|keyUp(\"CTRL\")")]   // 按住 Ctrl 点击
    public void HookEventsBecomeLuaByTheRules(bool smartText, bool moves, string events, string lua)
    {
        var r = new InputRecorder { SmartText = smartText, RecordMouseMove = moves, MaxDelayMs = 1000 };
        var ptr = Marshal.AllocHGlobal(64);
        uint t = 1;
        foreach (var e in events.Split(' '))
        {
            var v = e.Substring(1).Split(',').Select(int.Parse).ToArray();
            if (e[0] == 'T') { t += (uint)v[0]; continue; }
            bool key = e[0] is 'K' or 'k';
            if (key) Marshal.StructureToPtr(new Win32.KBDLLHOOKSTRUCT { vkCode = (uint)v[0], time = t }, ptr, false);
            else Marshal.StructureToPtr(new Win32.MSLLHOOKSTRUCT { pt = new() { X = v[0], Y = v[^1] }, mouseData = v[0] << 16, time = t }, ptr, false);
            int msg = e[0] switch { 'K' => Win32.WM_KEYDOWN, 'k' => Win32.WM_KEYUP, 'M' => Win32.WM_MOUSEMOVE, 'D' => Win32.WM_LBUTTONDOWN, 'U' => Win32.WM_LBUTTONUP, _ => Win32.WM_MOUSEWHEEL };
            typeof(InputRecorder).GetMethod(key ? "OnKey" : "OnMouse", BindingFlags.Instance | BindingFlags.NonPublic)!
                .Invoke(r, new object[] { 0, (IntPtr)msg, ptr });
        }
        Marshal.FreeHGlobal(ptr);
        Assert.Equal(lua, r.Stop().Replace("\r\n", "|"));
    }
}
