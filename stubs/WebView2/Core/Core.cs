// 替身：Microsoft.Web.WebView2.Core（Edge WebView2 运行时只在 Windows 上有；Windows 上用真正的 NuGet 包）。
// 只有程序调用的成员；没有渲染和脚本。导航、资源拦截与消息由 WinForms 控件替身（WinForms.cs）驱动。
// Cookie 来自环境变量 WEBVIEW2_COOKIES（如 "master_session=abc; other=1"），代替在网页中完成的登录。
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

[assembly: InternalsVisibleTo("Microsoft.Web.WebView2.WinForms")]

namespace Microsoft.Web.WebView2.Core {
    public enum CoreWebView2WebResourceContext { All, Document, Stylesheet, Image, Media, Font, Script, XmlHttpRequest, Fetch, TextTrack, EventSource, Websocket, Manifest, SignedExchange, Ping, CspViolationReport, Other }
    [Flags] public enum CoreWebView2WebResourceRequestSourceKinds { None = 0, Document = 1, SharedWorker = 2, ServiceWorker = 4, All = -1 }

    public sealed class CoreWebView2Cookie {
        internal CoreWebView2Cookie(string name, string value) { Name = name; Value = value; }
        public string Name { get; private set; }
        public string Value { get; private set; }
    }
    public sealed class CoreWebView2CookieManager {
        public Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri) {
            var list = new List<CoreWebView2Cookie>();
            foreach (string part in (Environment.GetEnvironmentVariable("WEBVIEW2_COOKIES") ?? "").Split(';')) {
                int eq = part.IndexOf('='); if (eq > 0) list.Add(new CoreWebView2Cookie(part.Substring(0, eq).Trim(), part.Substring(eq + 1).Trim()));
            }
            return Task.FromResult(list);
        }
    }
    public sealed class CoreWebView2WebResourceRequest {
        internal CoreWebView2WebResourceRequest(string uri, string method) { Uri = uri; Method = method; }
        public string Uri { get; private set; }
        public string Method { get; private set; }
    }
    public sealed class CoreWebView2WebResourceResponse {
        internal CoreWebView2WebResourceResponse(Stream content, int status, string reason, string headers) { Content = content; StatusCode = status; ReasonPhrase = reason; Headers = headers; }
        public Stream Content { get; private set; }
        public int StatusCode { get; private set; }
        public string ReasonPhrase { get; private set; }
        internal string Headers { get; private set; }
    }
    public sealed class CoreWebView2Environment {
        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers) {
            return new CoreWebView2WebResourceResponse(content, statusCode, reasonPhrase, headers ?? "");
        }
    }
    public sealed class CoreWebView2Deferral : IDisposable {
        internal readonly TaskCompletionSource<bool> Done = new TaskCompletionSource<bool>();
        public void Complete() { Done.TrySetResult(true); }
        public void Dispose() { Complete(); }
    }
    public sealed class CoreWebView2WebResourceRequestedEventArgs : EventArgs {
        internal CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request) { Request = request; }
        internal CoreWebView2Deferral Deferral;
        public CoreWebView2WebResourceRequest Request { get; private set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
        public CoreWebView2Deferral GetDeferral() { return Deferral = Deferral ?? new CoreWebView2Deferral(); }
    }
    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string json) { Source = source; WebMessageAsJson = json; }
        public string Source { get; private set; }
        public string WebMessageAsJson { get; private set; }
        public string TryGetWebMessageAsString() {
            var text = new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(WebMessageAsJson) as string;
            if (text == null) throw new ArgumentException("The message posted is not a string.");
            return text;
        }
    }
    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs {
        internal CoreWebView2NavigationCompletedEventArgs(bool ok, int status) { IsSuccess = ok; HttpStatusCode = status; }
        public bool IsSuccess { get; private set; }
        public int HttpStatusCode { get; private set; }
    }
    public sealed class CoreWebView2InitializationCompletedEventArgs : EventArgs {
        internal CoreWebView2InitializationCompletedEventArgs(Exception error) { InitializationException = error; }
        public bool IsSuccess { get { return InitializationException == null; } }
        public Exception InitializationException { get; private set; }
    }

    public sealed class CoreWebView2 {
        readonly List<Regex> filters = new List<Regex>();
        internal readonly List<string> DocumentScripts = new List<string>();
        internal Action<string> Posted, Ran; internal Func<string, Task> Navigator;
        internal CoreWebView2() { CookieManager = new CoreWebView2CookieManager(); Environment = new CoreWebView2Environment(); Source = "about:blank"; }
        public string Source { get; internal set; }
        public CoreWebView2CookieManager CookieManager { get; private set; }
        public CoreWebView2Environment Environment { get; private set; }
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context, CoreWebView2WebResourceRequestSourceKinds kinds) {
            filters.Add(new Regex("^" + Regex.Escape(uri).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase));
        }
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string script) { DocumentScripts.Add(script); return Task.FromResult("script-" + DocumentScripts.Count); }
        // 替身没有脚本引擎：脚本只记录下来，结果总是 null。
        public Task<string> ExecuteScriptAsync(string script) { if (Ran != null) Ran(script); return Task.FromResult("null"); }
        public void Navigate(string uri) { if (Navigator != null) Navigator(uri); }
        public void PostWebMessageAsJson(string json) { if (Posted != null) Posted(json); }
        public void PostWebMessageAsString(string text) { PostWebMessageAsJson(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(text)); }

        // 过滤命中的地址交给 WebResourceRequested 处理（可延期）；返回 null 表示由网络加载。
        internal async Task<CoreWebView2WebResourceResponse> Intercept(string uri, string method) {
            var handler = WebResourceRequested;
            if (handler == null || !filters.Exists(f => f.IsMatch(uri))) return null;
            var args = new CoreWebView2WebResourceRequestedEventArgs(new CoreWebView2WebResourceRequest(uri, method));
            handler(this, args);
            if (args.Deferral != null) await args.Deferral.Done.Task;
            return args.Response;
        }
        internal void Received(string json) { var h = WebMessageReceived; if (h != null) h(this, new CoreWebView2WebMessageReceivedEventArgs(Source, json)); }
        internal void Completed(bool ok, int status) { var h = NavigationCompleted; if (h != null) h(this, new CoreWebView2NavigationCompletedEventArgs(ok, status)); }
    }
}
