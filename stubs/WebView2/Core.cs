// 替身（stand-in）：代替 Microsoft.Web.WebView2 包的 Core 部分（Windows 的 Edge WebView2 运行时）。
// 只有本项目调用的成员，交给 Debian 的 chromium（headless）经 DevTools 协议（WebSocket + JSON）执行。
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.WebSockets;
using System.Text.Json;

namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }

public sealed class CoreWebView2NavigationCompletedEventArgs(bool isSuccess) : EventArgs
{
    public bool IsSuccess { get; } = isSuccess;
}

public sealed class CoreWebView2SourceChangedEventArgs : EventArgs { }

/// <summary>启动 headless chromium，从它的 stderr 读出 DevTools 端口。</summary>
public sealed class CoreWebView2Environment
{
    readonly Process _browser;
    internal int Port { get; private set; }

    CoreWebView2Environment(Process browser) => _browser = browser;

    public static async Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string? userDataFolder)
    {
        var p = new Process
        {
            StartInfo = new("chromium", "--headless --no-sandbox --disable-gpu --remote-debugging-port=0 " +
                $"--user-data-dir=\"{userDataFolder}\" --no-first-run --disable-background-networking " +
                "--disable-component-update --disable-sync about:blank")
            { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true }
        };
        var ws = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var first = "";
        p.ErrorDataReceived += (s, e) =>
        {
            if (e.Data == null) ws.TrySetException(new InvalidOperationException("chromium 已退出：" + first));
            else if (e.Data.StartsWith("DevTools listening on ")) ws.TrySetResult(e.Data.Substring(22));
            else if (first == "" && !e.Data.Contains("dbus")) first = e.Data.Substring(e.Data.IndexOf("] ") + 1).Trim();
        };
        p.OutputDataReceived += (s, e) => { };
        try { p.Start(); }
        catch (System.ComponentModel.Win32Exception) { throw new FileNotFoundException("找不到 chromium（Debian 包 chromium）"); }
        p.BeginErrorReadLine();
        p.BeginOutputReadLine();
        var env = new CoreWebView2Environment(p);
        AppDomain.CurrentDomain.ProcessExit += (s, e) => env.Kill();
        if (await Task.WhenAny(ws.Task, Task.Delay(30000)) != ws.Task) { env.Kill(); throw new TimeoutException("chromium 未能启动"); }
        env.Port = new Uri(await ws.Task).Port;
        return env;
    }

    internal void Kill()
    {
        try { if (!_browser.HasExited) _browser.Kill(); } catch { }
    }
}

/// <summary>chromium 里的一个页面（type "page"），经它自己的 DevTools WebSocket 驱动。</summary>
public sealed class CoreWebView2
{
    readonly WinForms.WebView2 _view;
    readonly ClientWebSocket _ws = new();
    readonly SemaphoreSlim _sending = new(1, 1);
    readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> _pending = new();
    readonly ConcurrentDictionary<int, int> _navigates = new();   // Page.navigate 的命令 id → 导航序号
    Task _events = Task.CompletedTask;                             // 事件按到达顺序处理
    int _id, _ackSeq;
    bool _ok = true;
    string? _mainFrame;
    int[] _entries = [];
    int _index;

    internal CoreWebView2(WinForms.WebView2 view) => _view = view;

    /// <summary>UI 线程上最后一次 Navigate 的序号：只有它（及其后的历史/刷新）触发 NavigationCompleted。</summary>
    internal int Seq { get; private set; }

    public bool CanGoBack => _index > 0;
    public bool CanGoForward => _index < _entries.Length - 1;
    public event EventHandler<CoreWebView2SourceChangedEventArgs>? SourceChanged;

    public void Navigate(string uri) => _ = Send("Page.navigate", new { url = uri }, ++Seq);
    public void Reload() => _ = Send("Page.reload");
    public void GoBack() => Go(-1);
    public void GoForward() => Go(1);

    void Go(int step)
    {
        if (_index + step < 0 || _index + step >= _entries.Length) return;
        _index += step;   // 先记下新位置（紧接着的 GoBack/GoForward 以它为准），导航后再由历史校正
        _ = Send("Page.navigateToHistoryEntry", new { entryId = _entries[_index] });
    }

    /// <summary>返回值的 JSON；undefined、异常或不能序列化的值为 "null"（同真控件）。</summary>
    public async Task<string> ExecuteScriptAsync(string javaScript)
    {
        var r = await Send("Runtime.evaluate", new { expression = javaScript, returnByValue = true, awaitPromise = true });
        _view.RefreshShot();
        return !r.TryGetProperty("exceptionDetails", out _) && r.GetProperty("result").TryGetProperty("value", out var v) ? v.GetRawText() : "null";
    }

    public async Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat format, Stream imageStream)
    {
        var bytes = await Capture(format == CoreWebView2CapturePreviewImageFormat.Png ? "png" : "jpeg");
        await imageStream.WriteAsync(bytes, 0, bytes.Length);
    }

    internal async Task<byte[]> Capture(string format = "png")
    {
        for (var i = 0; ; i++)
        {
            // 跨进程导航那一刻发出的截图请求可能永远没有回复：超时重发
            var shot = Send("Page.captureScreenshot", new { format });
            if (await Task.WhenAny(shot, Task.Delay(5000)) == shot) return Convert.FromBase64String((await shot).GetProperty("data").GetString()!);
            if (i == 3) throw new TimeoutException("截图超时");
        }
    }

    internal async Task ConnectAsync(int port)
    {
        string? url = null;
        for (var i = 0; url == null; i++)
        {
            using var wc = new WebClient { Proxy = null };
            using var list = JsonDocument.Parse(await wc.DownloadStringTaskAsync($"http://127.0.0.1:{port}/json/list"));
            url = list.RootElement.EnumerateArray().Where(t => t.GetProperty("type").GetString() == "page")
                .Select(t => t.GetProperty("webSocketDebuggerUrl").GetString()).FirstOrDefault();
            if (url == null && i == 50) throw new TimeoutException("chromium 没有页面");
            if (url == null) await Task.Delay(200);
        }
        await _ws.ConnectAsync(new Uri(url), CancellationToken.None);
        _ = Task.Run(Receive);
        await Send("Page.enable");
    }

    internal async Task<JsonElement> Send(string method, object? args = null, int navSeq = 0)
    {
        for (var tries = 0; ; tries++)
        {
            var id = Interlocked.Increment(ref _id);
            var done = _pending[id] = new(TaskCreationOptions.RunContinuationsAsynchronously);
            if (navSeq > 0) _navigates[id] = navSeq;
            var bytes = JsonSerializer.SerializeToUtf8Bytes(new { id, method, @params = args ?? new { } });
            await _sending.WaitAsync();
            try { await _ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None); }
            finally { _sending.Release(); }
            try { return await done.Task; }
            // 跨进程导航提交的一瞬间页面还没接上，稍后重发
            catch (InvalidOperationException ex) when (ex.Message == "Not attached to an active page" && tries < 50) { await Task.Delay(100); }
        }
    }

    async Task Receive()
    {
        var buf = new byte[1 << 16];
        var ms = new MemoryStream();
        try
        {
            while (true)
            {
                var r = await _ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close) break;
                ms.Write(buf, 0, r.Count);
                if (!r.EndOfMessage) continue;
                using (var doc = JsonDocument.Parse(new ReadOnlyMemory<byte>(ms.GetBuffer(), 0, (int)ms.Length)))
                    OnMessage(doc.RootElement);
                ms.SetLength(0);
            }
        }
        catch { }
        foreach (var t in _pending.Values) t.TrySetException(new InvalidOperationException("chromium 连接已断开"));
    }

    // 在接收线程上按到达顺序执行：命令回复、以及为事件排队
    void OnMessage(JsonElement m)
    {
        if (m.TryGetProperty("id", out var idp))
        {
            var id = idp.GetInt32();
            var ok = m.TryGetProperty("result", out var result);
            if (_navigates.TryRemove(id, out var seq) && ok)
            {
                _ackSeq = seq;
                if (result.TryGetProperty("errorText", out _)) _ok = false;
            }
            if (_pending.TryRemove(id, out var done))
            {
                if (ok) done.TrySetResult(result.Clone());
                else done.TrySetException(new InvalidOperationException(m.GetProperty("error").GetProperty("message").GetString()));
            }
            return;
        }
        var p = m.GetProperty("params");
        switch (m.GetProperty("method").GetString())
        {
            case "Page.frameNavigated" when !p.GetProperty("frame").TryGetProperty("parentId", out _):
                var f = p.GetProperty("frame");
                _mainFrame = f.GetProperty("id").GetString();
                _ok = !f.TryGetProperty("unreachableUrl", out var bad);
                var url = _ok ? f.GetProperty("url").GetString() + (f.TryGetProperty("urlFragment", out var h) ? h.GetString() : "") : bad.GetString()!;
                Queue(() => Changed(url));
                break;
            case "Page.navigatedWithinDocument" when p.GetProperty("frameId").GetString() == _mainFrame:
                var inDoc = p.GetProperty("url").GetString()!;
                Queue(() => Changed(inDoc));
                break;
            case "Page.frameStoppedLoading" when p.GetProperty("frameId").GetString() == _mainFrame:
                var (success, tag) = (_ok, _ackSeq);
                Queue(() => { _view.Post(() => _view.Completed(success, tag)); return Task.CompletedTask; });
                break;
        }
    }

    void Queue(Func<Task> handler) => _events = _events.ContinueWith(_ => handler()).Unwrap();

    // 主框架换了地址：先取导航历史（CanGoBack/CanGoForward），再在 UI 线程上更新 Source 并触发 SourceChanged
    async Task Changed(string url)
    {
        var h = await Send("Page.getNavigationHistory");
        var entries = h.GetProperty("entries").EnumerateArray().Select(e => e.GetProperty("id").GetInt32()).ToArray();
        var index = h.GetProperty("currentIndex").GetInt32();
        _view.Post(() =>
        {
            (_entries, _index) = (entries, index);
            _view.Source = new Uri(url);
            SourceChanged?.Invoke(this, new());
            _view.RefreshShot();
        });
    }
}
