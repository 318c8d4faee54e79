// 替身（stand-in）：代替 Microsoft.Web.WebView2 包的 WinForms 控件。
// 页面由 headless chromium 渲染（见 Core.cs），控件画出页面最近一张截图，大小与控件一致。
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };
    CoreWebView2Environment? _env;
    Bitmap? _shot;
    bool _capturing;

    public WebView2()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
        BackColor = Color.White;
        _timer.Tick += (s, e) => RefreshShot();
    }

    public CoreWebView2 CoreWebView2 { get; private set; } = null!;
    public Uri? Source { get; internal set; }
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

    public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
    {
        _env = environment;
        var core = new CoreWebView2(this);
        await core.ConnectAsync(environment.Port);
        CoreWebView2 = core;
        ResizePage();
        _timer.Start();
    }

    internal void Post(Action a)
    {
        try { if (!IsDisposed) BeginInvoke(a); } catch (InvalidOperationException) { }
    }

    internal void Completed(bool ok, int seq)
    {
        if (seq == CoreWebView2.Seq) NavigationCompleted?.Invoke(this, new(ok));
        RefreshShot();
    }

    /// <summary>取页面截图来画（可见时；导航、执行脚本之后和每秒一次）。</summary>
    internal async void RefreshShot()
    {
        if (CoreWebView2 == null || _capturing || !Visible) return;
        _capturing = true;
        try
        {
            using var png = Image.FromStream(new MemoryStream(await CoreWebView2.Capture()));
            var img = new Bitmap(png);   // 复制成独立位图：Mono 下直接由流建的位图画不出来
            _shot?.Dispose();
            _shot = img;
            Invalidate();
        }
        catch { }
        finally { _capturing = false; }
    }

    void ResizePage()
    {
        if (CoreWebView2 != null && Width > 0 && Height > 0)
            _ = CoreWebView2.Send("Emulation.setDeviceMetricsOverride", new { width = Width, height = Height, deviceScaleFactor = 1, mobile = false });
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        ResizePage();
        RefreshShot();
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        RefreshShot();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (_shot != null) e.Graphics.DrawImageUnscaled(_shot, 0, 0);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _timer.Dispose();
            _env?.Kill();
            _shot?.Dispose();
        }
        base.Dispose(disposing);
    }
}
