// 替身（stand-in）：skeleton
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
    }

    public sealed class CoreWebView2SourceChangedEventArgs : EventArgs { }

    public sealed class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string? userDataFolder)
            => throw new NotImplementedException();
    }

    public sealed class CoreWebView2
    {
        public bool CanGoBack => false;
        public bool CanGoForward => false;
        public event EventHandler<CoreWebView2SourceChangedEventArgs>? SourceChanged;
        public void Navigate(string uri) => throw new NotImplementedException();
        public Task<string> ExecuteScriptAsync(string javaScript) => throw new NotImplementedException();
        public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat format, Stream imageStream) => throw new NotImplementedException();
        public void GoBack() { }
        public void GoForward() { }
        public void Reload() { }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; } = null!;
        public Uri? Source { get; set; }
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null) => throw new NotImplementedException();
    }
}
