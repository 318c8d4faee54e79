/*
 * Lets synchronous callers drive a WebView2 page. Each call queues its work onto the control's UI
 * thread with BeginInvoke and blocks the calling thread on a TaskCompletionSource until the work
 * finishes or the timeout passes. Page actions are built as JavaScript strings, with selectors and
 * text JSON-quoted, run through ExecuteScriptAsync, and the JSON result is decoded to a plain
 * string. Callers must not be on the control's UI thread: the blocking wait would stop the queued
 * work from running, so every call would time out.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace anjianjingling.Browser;

public sealed class WebViewBridge
{
    private readonly WebView2 _web;
    private const int DefaultTimeoutMs = 30000;

    public WebViewBridge(WebView2 web)
    {
        _web = web;
    }

    /// <summary>
    /// The async lambda routes both the result and any exception into tcs. If the wait expires, a
    /// TimeoutException is thrown while the work may still be running. A fault in func resurfaces
    /// from Result wrapped in an AggregateException.
    /// </summary>
    private T Invoke<T>(Func<Task<T>> func, int timeoutMs = DefaultTimeoutMs)
    {
        var tcs = new TaskCompletionSource<T>();
        _web.BeginInvoke(new Action(async () =>
        {
            try { tcs.TrySetResult(await func()); }
            catch (Exception ex) { tcs.TrySetException(ex); }
        }));
        if (!tcs.Task.Wait(timeoutMs)) throw new TimeoutException("浏览器操作超时");
        return tcs.Task.Result;
    }

    private void InvokeAction(Func<Task> func, int timeoutMs = DefaultTimeoutMs)
    {
        Invoke<bool>(async () => { await func(); return true; }, timeoutMs);
    }

    /// <summary>
    /// ExecuteScriptAsync returns JSON text. "null" or an empty string becomes "", a JSON string
    /// such as "\"ok\"" becomes ok, and a boolean or number such as true or 3 keeps its raw text.
    /// Text that will not parse is returned unchanged.
    /// </summary>
    private static string DecodeJsResult(string json)
    {
        if (json == "null" || string.IsNullOrEmpty(json)) return "";
        try
        {
            var elem = JsonSerializer.Deserialize<JsonElement>(json);
            return elem.ValueKind == JsonValueKind.String ? (elem.GetString() ?? "") : elem.GetRawText();
        }
        catch
        {
            return json;
        }
    }

    /// <summary>
    /// Serializes code as a JSON string literal, which is also a valid JavaScript string literal,
    /// so quotes inside a selector or text cannot end the script early.
    /// </summary>
    private static string Js(string code) => JsonSerializer.Serialize(code);

    public void Open(string url)
    {
        Invoke<bool>(async () =>
        {
            // The handler is attached before Navigate so a fast completion is not missed, and it
            // detaches itself on its first call. The success flag it sets is not checked by Open.
            var nav = new TaskCompletionSource<bool>();
            EventHandler<CoreWebView2NavigationCompletedEventArgs>? handler = null;
            handler = (s, e) =>
            {
                _web.NavigationCompleted -= handler;
                nav.TrySetResult(e.IsSuccess);
            };
            _web.NavigationCompleted += handler;
            _web.CoreWebView2.Navigate(url);
            return await nav.Task;
        }, DefaultTimeoutMs);
    }

    public string ExecJs(string js)
    {
        var json = Invoke<string>(() => _web.CoreWebView2.ExecuteScriptAsync(js));
        return DecodeJsResult(json);
    }

    public bool Click(string selector)
    {
        var js = $@"(()=>{{
  const el=document.querySelector({Js(selector)});
  if(!el) return false;
  el.scrollIntoView({{block:'center'}});
  el.dispatchEvent(new MouseEvent('mousedown',{{bubbles:true}}));
  el.dispatchEvent(new MouseEvent('mouseup',{{bubbles:true}}));
  el.click();
  return true;
}})()";
        // A found element returns JS true, which DecodeJsResult leaves as the text "true". A
        // missing element gives "false".
        return ExecJs(js) == "true";
    }

    public bool Type(string selector, string text)
    {
        // Writes through the prototype's value setter instead of assigning el.value, which skips
        // any setter defined on the element itself. It then dispatches bubbling input and change
        // events as typing would.
        var js = $$"""
(()=>{
  const el=document.querySelector({{Js(selector)}});
  if(!el) return false;
  const proto = el.tagName==='TEXTAREA' ? HTMLTextAreaElement.prototype : HTMLInputElement.prototype;
  const setter = Object.getOwnPropertyDescriptor(proto,'value').set;
  setter.call(el, {{Js(text)}});
  el.dispatchEvent(new Event('input',{bubbles:true}));
  el.dispatchEvent(new Event('change',{bubbles:true}));
  return true;
})()
""";
        return ExecJs(js) == "true";
    }

    private bool Exists(string selector) => ExecJs($"!!document.querySelector({Js(selector)})") == "true";

    /// <summary>
    /// Polls Exists every 200 ms on a pool thread, and each poll is itself a blocking Invoke. Poll
    /// errors are ignored and retried. The outer wait allows 5 s beyond timeoutMs so a slow last
    /// poll can finish; either timeout yields false.
    /// </summary>
    public bool WaitFor(string selector, int timeoutMs)
    {
        var tcs = new TaskCompletionSource<bool>();
        Task.Run(async () =>
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                try { if (Exists(selector)) { tcs.TrySetResult(true); return; } } catch { }
                await Task.Delay(200);
            }
            tcs.TrySetResult(false);
        });
        return tcs.Task.Wait(timeoutMs + 5000) && tcs.Task.Result;
    }

    public string GetText(string selector)
    {
        // A missing element returns JS null, which DecodeJsResult turns into "". Form fields
        // report value; other elements fall back to innerText, then textContent.
        var js = $@"(()=>{{
  const el=document.querySelector({Js(selector)});
  if(!el) return null;
  return el.value!==undefined ? el.value : (el.innerText||el.textContent);
}})()";
        return ExecJs(js);
    }

    public void Shot(string path)
    {
        InvokeAction(async () =>
        {
            // Creates the target folder first. FileMode.Create overwrites an existing file with a
            // PNG of the control's current view.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            using var fs = new FileStream(path, FileMode.Create);
            await _web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, fs);
        });
    }
}
