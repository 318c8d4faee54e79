using System.Net;
using System.Net.Sockets;
using System.Text;
using anjianjingling.Lua;

namespace anjianjingling.Tests;

/// <summary>内嵌浏览器：地址栏与 ILuaHost 的 browser.* 成员，页面由测试在 127.0.0.1 上提供。</summary>
[Collection("MainForm")]
public sealed class BrowserTests(MainFormFixture app)
{
    private static readonly string Base = Serve();

    private static string Serve()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        var http = new HttpListener();
        http.Prefixes.Add(url);
        http.Start();
        Task.Run(() =>
        {
            while (true)
            {
                var c = http.GetContext();
                var body = Encoding.UTF8.GetBytes(c.Request.Url.AbsolutePath == "/form"
                    ? "<title>表单页</title><body style='background:#00c000'><input id=who><button id=go onclick=\"document.querySelector('#out').textContent='你好，'+document.querySelector('#who').value\">确定</button><div id=out></div><script>setTimeout(()=>document.body.insertAdjacentHTML('beforeend','<p class=late>到</p>'),800)</script>"
                    : "<title>第二页</title><p>B</p>");
                c.Response.ContentType = "text/html; charset=utf-8";
                c.Response.OutputStream.Write(body, 0, body.Length);
                c.Response.Close();
            }
        });
        return url;
    }

    /// <summary>Shown 时启动的初始化（之后日志写「内嵌浏览器已就绪」；别的测试会清空日志，所以等它的任务）。</summary>
    private ILuaHost Host
    {
        get { Assert.True(app.Field<Task>("_webInit").Wait(60000)); return app.Form; }
    }

    private string Js(string code) { try { return Host.BrowserExecJs(code); } catch (Exception) { return ""; } }

    static void WaitFor(Func<bool> ok) => Assert.True(MainFormFixture.Until(ok, 20000), "等待超时");

    [Fact]
    public void BrowserIsReadyAfterStart() => Assert.Equal("2", Host.BrowserExecJs("1+1"));

    [Fact]
    public void AddressBarShowsPagesAndFollowsBackForwardRefresh()
    {
        var url = app.Field<TextBox>("_txtUrl");
        var tabs = app.Field<TabControl>("_detailTabs");
        var web = app.Field<Control>("_web");
        string Text() => app.Ui(() => url.Text);
        void Go(string u) { app.Ui(() => { url.Text = u; app.Call("NavigateUrl"); url.Text = ""; }); WaitFor(() => Text() == u); }
        void Press(string b) => app.Ui(() => url.Parent.Controls.OfType<Button>().First(x => x.Text == b).PerformClick());
        var old = app.Ui(() => tabs.SelectedIndex);
        app.Ui(() => tabs.SelectedIndex = 3);
        try
        {
            Go(Base + "form");
            Go(Base + "b");
            Press("←");
            WaitFor(() => Text() == Base + "form");
            // 控件画出页面截图：表单页的绿色背景
            WaitFor(() => app.Ui(() =>
            {
                using var bmp = new Bitmap(web.Width, web.Height);
                web.DrawToBitmap(bmp, new Rectangle(Point.Empty, bmp.Size));
                return bmp.GetPixel(bmp.Width / 2, bmp.Height - 5).ToArgb() == Color.FromArgb(0, 192, 0).ToArgb();
            }));
            Press("→");
            WaitFor(() => Text() == Base + "b" && Js("document.title") == "第二页");
            Js("document.title='改过'");
            Press("⟳");
            WaitFor(() => Js("document.title") == "第二页");
        }
        finally { app.Ui(() => tabs.SelectedIndex = old); }
    }

    [Fact]
    public void ScriptFillsFormClicksReadsAndShoots()
    {
        Host.BrowserOpen(Base + "form");
        Assert.True(Host.BrowserWaitFor(".late", 5000));
        Assert.True(Host.BrowserType("#who", "小明"));
        Assert.True(Host.BrowserClick("#go"));
        Assert.Equal("你好，小明", Host.BrowserGetText("#out"));
        Assert.Equal("表单页", Host.BrowserExecJs("document.title"));
        var shot = Path.Combine(AppContext.BaseDirectory, "web.png");
        File.Delete(shot);
        Host.BrowserShot("web.png");
        using var png = Image.FromFile(shot);
        Assert.True(png.RawFormat.Equals(System.Drawing.Imaging.ImageFormat.Png) && png.Width > 100);
    }

    [Fact]
    public void ScriptGoesBackForwardAndReloads()
    {
        Host.BrowserOpen(Base + "form");
        Host.BrowserOpen(Base + "b");
        Host.BrowserBack();
        WaitFor(() => Js("document.title") == "表单页");
        Host.BrowserForward();
        WaitFor(() => Js("document.title") == "第二页");
        Js("document.title='改过'");
        Host.BrowserReload();
        WaitFor(() => Js("document.title") == "第二页");
    }

    [Fact]
    public void MissingSelectorGivesFalseOrEmpty()
    {
        Host.BrowserOpen(Base + "b");
        var t = DateTime.UtcNow;
        Assert.False(Host.BrowserWaitFor("#none", 600));
        Assert.True(DateTime.UtcNow - t >= TimeSpan.FromMilliseconds(600));
        Assert.False(Host.BrowserClick("#none"));
        Assert.False(Host.BrowserType("#none", "x"));
        Assert.Equal("", Host.BrowserGetText("#none"));
        Assert.Equal("", Host.BrowserExecJs("undefined"));
    }
}
