using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using anjianjingling.Capture;
using anjianjingling.Forms;

using static anjianjingling.Tests.MainFormFixture;

namespace anjianjingling.Tests;

[Collection("MainForm")]
public sealed class CaptureTests(MainFormFixture app)
{
    static readonly Rectangle Vs = SystemInformation.VirtualScreen;
    static string Full(string p) => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, p));
    static string[] Clips() => Directory.Exists(Full("images")) ? Directory.GetFiles(Full("images"), "clip_*.png") : [];
    ScreenRecorder Rec => app.Field<ScreenRecorder>("_screenRec");

    static void Raise(Control c, string name, EventArgs e) =>
        c.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(c, [e]);
    static MouseEventArgs At(Point p) => new(MouseButtons.Left, 1, p.X, p.Y, 0);
    Action Begin(string handler) => () => app.Form.BeginInvoke(new Action(() => app.Call(handler)));

    // 打开遮罩（start 触发），从 a 拖到 b 或按 Esc，等遮罩关闭
    void Drive(Action start, Point a, Point b, bool esc = false)
    {
        start();
        OverlayForm? ov = null;
        Assert.True(SpinWait.SpinUntil(() => (ov = app.Ui(() => Application.OpenForms.OfType<OverlayForm>().FirstOrDefault(f => f.Visible))) != null, 20000));
        app.Ui(() =>
        {
            if (esc) { Raise(ov!, "OnKeyDown", new KeyEventArgs(Keys.Escape)); return; }
            Raise(ov!, "OnMouseDown", At(a));
            Raise(ov!, "OnMouseMove", At(b));
            Raise(ov!, "OnMouseUp", At(b));
        });
        Assert.True(SpinWait.SpinUntil(() => app.Ui(() => ov!.IsDisposed), 10000));
    }

    [Theory, InlineData(false), InlineData(true)]
    public void RecordingWritesMjpgAviWithHeaderAndIndex(bool region)
    {
        app.Ui(() => { app.Field<NumericUpDown>("_numFps").Value = 8; app.Field<CheckBox>("_chkCursor").Checked = !region; });
        app.ClearLog();
        if (region) Drive(Begin("PickCaptureRegion"), new(150, 120), new(20, 31));   // 反向拖动也得到正矩形
        else app.Call("StartCapture", [null]);
        Assert.True(SpinWait.SpinUntil(() => Rec.FrameCount >= 4, 20000));
        app.Call("StartCapture", [null]);
        Assert.True(app.WaitLog("正在录像中"));
        Assert.Contains("录制中", app.Ui(() => { app.Call("UpdateCapStatus"); return app.Field<Label>("_lblCapState").Text; }));
        app.Ui(() => Raise(FindButton(app.Form, "停止录像"), "OnClick", EventArgs.Empty));
        Assert.True(app.WaitLog("录屏完成"));
        int n = Rec.FrameCount;
        Assert.Contains($"（{n} 帧）", app.LogText);
        Assert.False(Rec.IsRecording);

        var size = region ? new Size(130, 89) : Vs.Size;
        var b = File.ReadAllBytes(Rec.OutputPath!);
        int I(int o) => BitConverter.ToInt32(b, o);
        string S(int o) => Encoding.ASCII.GetString(b, o, 4);
        // RIFF 大小、strh 编码与帧率、avih/strh 帧数、avih 宽高
        Assert.Equal(("RIFF", b.Length - 8, "MJPG", 8, n, n, size.Width, size.Height),
                     (S(0), I(4), S(112), I(132), I(48), I(140), I(64), I(68)));
        int idx = 220 + I(216);
        Assert.Equal(("movi", "idx1", n * 16, b.Length), (S(220), S(idx), I(idx + 4), idx + 8 + n * 16));
        for (int k = 0, e = idx + 8; k < n; k++, e += 16)
        {
            int chunk = 220 + I(e + 8);
            Assert.Equal(("00dc", "00dc", I(e + 12)), (S(e), S(chunk), I(chunk + 4)));
            using var img = Image.FromStream(new MemoryStream(b, chunk + 8, I(chunk + 4)));
            Assert.Equal(size, img.Size);
        }
        File.Delete(Rec.OutputPath!);
    }


    [Fact]
    public void ClipShotSavesDraggedRegionClampedToScreenAndEscSavesNothing()
    {
        var before = Clips();
        app.ClearLog();
        Drive(Begin("TakeClipShot"), default, default, esc: true);
        Assert.Equal(before, Clips());
        app.Call("FlushLog");
        Assert.DoesNotContain("截图已保存", app.LogText);

        app.Ui(() => app.Form.Refresh());
        using var screen = new ScreenCapture().CaptureRegion(Vs.Right - 40, Vs.Bottom - 30, 40, 30);
        Drive(Begin("TakeClipShot"), new(Vs.Width - 40, Vs.Height - 30), new(Vs.Width + 50, Vs.Height + 9));
        var file = Assert.Single(Clips().Except(before));
        Assert.True(app.WaitLog("截图已保存"));
        Assert.Contains(file, app.LogText);
        using (var bmp = new Bitmap(file))
        {
            Assert.Equal(screen.Size, bmp.Size);
            for (int x = 0; x < 40; x += 7) for (int y = 0; y < 30; y += 7)
                Assert.Equal(screen.GetPixel(x, y).ToArgb(), bmp.GetPixel(x, y).ToArgb());
        }
        File.Delete(file);
    }

    [Fact]
    public async Task FullScreenShotColorAtAndScriptPickSaveWhereAsked()
    {
        app.Form.ScreenShot("images/cap_full.png");
        using (var full = new Bitmap(Full("images/cap_full.png")))
        {
            Assert.Equal(Vs.Size, full.Size);
            var c = full.GetPixel(Vs.Width - 3, 3);
            Assert.Equal($"{c.R:X2}{c.G:X2}{c.B:X2}", app.Form.ColorAt(Vs.Right - 3, Vs.Top + 3));
        }
        File.Delete(Full("images/cap_full.png"));

        Task<string?> pick = null!;
        Drive(() => pick = Task.Run(() => app.Form.PickRegion("images/sub/cap_pick.png")), new(10, 10), new(60, 35));
        var saved = await pick;
        Assert.Equal(Full("images/sub/cap_pick.png"), Path.GetFullPath(saved!));
        using (var bmp = new Bitmap(saved!)) Assert.Equal(new Size(50, 25), bmp.Size);
        Directory.Delete(Full("images/sub"), true);
    }

    [Fact]
    public void PickerOpensOnceFollowsCursorAndCtrlLogsPositionAndColour()
    {
        app.ClearLog();
        app.Ui(() => Cursor.Position = new(Vs.Right - 5, Vs.Top + 5));
        app.Call("OpenPicker");
        app.Call("OpenPicker");
        var p = Assert.Single(app.Ui(() => Application.OpenForms.OfType<PickerForm>().ToArray()));
        Assert.True(SpinWait.SpinUntil(() => app.Ui(() => p.Controls.OfType<Label>().Single().Text).StartsWith($"X: {Vs.Right - 5}   Y: {Vs.Top + 5}"), 5000));
        Assert.False(app.Ui(() => p.Bounds.Contains(Cursor.Position)));
        app.Ui(() =>
        {
            Raise(p, "OnKeyDown", new KeyEventArgs(Keys.ControlKey));
            Raise(p, "OnKeyDown", new KeyEventArgs(Keys.ControlKey));   // 按住时的重复不再记录
            Raise(p, "OnKeyUp", new KeyEventArgs(Keys.ControlKey));
        });
        Assert.True(app.WaitLog("颜色"));
        var m = Assert.Single(Regex.Matches(app.LogText, @"坐标 \((\d+), (\d+)\) 颜色 (\w+)").Cast<Match>());
        Assert.Equal(($"{Vs.Right - 5}", $"{Vs.Top + 5}", app.Form.ColorAt(Vs.Right - 5, Vs.Top + 5)),
                     (m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value));
        app.Ui(() => Raise(p, "OnKeyDown", new KeyEventArgs(Keys.Escape)));
        Assert.True(app.Ui(() => p.IsDisposed));
    }
}
