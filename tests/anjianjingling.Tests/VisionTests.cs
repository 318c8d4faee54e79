using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using anjianjingling.Lua;
using anjianjingling.Vision;

namespace anjianjingling.Tests;

/// <summary>Arm64 上没有 OpenCV 原生库：找图测试跳过。</summary>
public sealed class OpenCvFactAttribute : FactAttribute
{
    public OpenCvFactAttribute()
    {
        if (RuntimeInformation.ProcessArchitecture == Architecture.Arm64)
            Skip = "Arm64 没有 OpenCvSharp 原生运行库（只有 x64），跳过找图";
    }
}

[Collection("MainForm")]
public sealed class VisionTests(MainFormFixture app) : IDisposable
{
    const int X0 = 40, Y0 = 860; // 图案窗体位置，避开居中的对话框
    static readonly Bitmap Pattern = Draw();
    static readonly Rectangle Crop = new(40, 30, 50, 40); // 模板在图案中的位置，中心 (65, 50)
    readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "aj_vision")).FullName;
    Form? _form;
    ILuaHost Host => app.Form;

    /// <summary>随机色块（通道 &lt; 200）与两块 FAFBFC：(120, 20)、(30, 50)。</summary>
    static Bitmap Draw()
    {
        var rnd = new Random(1);
        var b = new Bitmap(160, 100);
        using var g = Graphics.FromImage(b);
        using var br = new SolidBrush(default);
        for (int y = 0; y < 100; y += 10)
            for (int x = 0; x < 160; x += 10)
            {
                br.Color = Color.FromArgb(rnd.Next(200), rnd.Next(200), rnd.Next(200));
                g.FillRectangle(br, x, y, 10, 10);
            }
        br.Color = Color.FromArgb(0xFA, 0xFB, 0xFC);
        g.FillRectangles(br, [new(120, 20, 10, 10), new(30, 50, 10, 10)]);
        return b;
    }

    string Save(string name, Action<Bitmap>? change = null)
    {
        using var b = Pattern.Clone(Crop, PixelFormat.Format32bppArgb);
        change?.Invoke(b);
        var path = Path.Combine(_dir, name);
        b.Save(path, ImageFormat.Png);
        return path;
    }

    void ShowPattern()
    {
        _form = app.Ui(() =>
        {
            var f = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, BackgroundImage = Pattern };
            f.Show();
            f.Bounds = new(X0, Y0, 160, 100);
            return f;
        });
        WaitFor(() => Host.ColorAt(X0 + 35, Y0 + 55) == "FAFBFC");
    }

    static void WaitFor(Func<bool> ok) => Assert.True(MainFormFixture.Until(ok, 20000), "等待超时");

    public void Dispose()
    {
        if (_form != null) app.Ui(() => { _form.Close(); app.Form.Activate(); });
    }

    [OpenCvFact]
    public void FindImageReturnsCentreOnScreenOrMinusOne()
    {
        ShowPattern();
        var (w, h) = Host.ScreenSize();
        var hit = Host.FindImage(0, 0, w - 1, h - 1, Save("模板.png"), 0.85);
        Assert.Equal((X0 + 65, Y0 + 50), (hit.X, hit.Y));
        var miss = Host.FindImage(0, 0, w - 1, h - 1, Save("倒置.png", b => b.RotateFlip(RotateFlipType.Rotate180FlipNone)), 0.85);
        Assert.Equal((-1, -1), (miss.X, miss.Y));
    }

    [Fact]
    public void FindImageMissingFileNamesIt()
    {
        var path = Path.Combine(_dir, "不存在.png");
        var e = Assert.Throws<FileNotFoundException>(() => Host.FindImage(0, 0, 99, 99, path, 0.85));
        Assert.Contains(path, e.Message);
    }

    [Theory]
    [InlineData("FAFBFC", 0, 0, 120, 20)]  // 行优先的第一个
    [InlineData("#fafbfc", 0, 30, 30, 50)] // 区域从第 30 行开始
    [InlineData("FFFFFF", 5, 0, 120, 20)]  // 差 5/4/3：恰在容差上
    [InlineData("#FFFFFF", 4, 0, -1, -1)]  // 超出 1
    public void FindColorFirstPixelWithinTolerance(string hex, int tol, int top, int x, int y)
    {
        ShowPattern();
        var p = Host.FindColor(X0, Y0 + top, X0 + 159, Y0 + 99, hex, tol);
        Assert.Equal(x < 0 ? (-1, -1) : (X0 + x, Y0 + y), p);
    }

    [OpenCvFact]
    public void SimilarityThresholdIsInclusiveAndOffsetIsAdded()
    {
        var finder = new ImageFinder();
        var path = Save("划线.png", b => { using var g = Graphics.FromImage(b); g.DrawLine(Pens.White, 0, 0, 49, 39); });
        var best = finder.Find(Pattern, path, 0, 0, 0).Similarity;
        Assert.InRange(best, 0.3, 0.99);
        Assert.Equal((65 + 7, 50 - 3, best), finder.Find(Pattern, path, best, 7, -3));
        Assert.Equal((-1, -1, best), finder.Find(Pattern, path, best + 1e-9, 7, -3));
        using var small = new Bitmap(40, 40); // 模板比截图大：找不到
        Assert.Equal(-1, finder.Find(small, path, 0, 0, 0).X);
    }

    [OpenCvFact]
    public void FindImageTestMenuLogsHit()
    {
        ShowPattern();
        var path = Save("模板.png");
        app.ClearLog();
        app.OpenFile("TestFindImage", path);
        Assert.True(app.WaitLog($"找图测试：命中 ({X0 + 65}, {Y0 + 50})，相似度 1.000"), app.LogText);
    }
}
