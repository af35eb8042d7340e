// 替身：Microsoft.Web.WebView2.WinForms.WebView2 控件（Edge WebView2 只在 Windows 上有；Windows 上用真正的 NuGet 包）。
// 不渲染、不执行脚本：一个地址栏；显示文档的文字；一个以当前页面身份发送 JSON 消息的输入框；显示程序发给页面的消息。
// 过滤命中的地址由 CoreWebView2.WebResourceRequested 应答（如 LocalWorkbench），其余地址用 HttpClient 真实加载。
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms {
    public class WebView2 : Control {
        readonly TextBox address = new TextBox { Dock = DockStyle.Fill };
        readonly TextBox document = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false };
        readonly TextBox message = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical };
        readonly TextBox posted = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        public WebView2() {
            var go = new Button { Text = "转到", AutoSize = true }; var send = new Button { Text = "以当前页面发送 JSON", AutoSize = true };
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 5 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 55));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 60)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 22)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 45));
            layout.Controls.Add(address, 0, 0); layout.Controls.Add(go, 1, 0);
            layout.Controls.Add(document, 0, 1); layout.SetColumnSpan(document, 2);
            layout.Controls.Add(message, 0, 2); layout.Controls.Add(send, 1, 2);
            layout.Controls.Add(new Label { Text = "程序发给页面的消息：", Dock = DockStyle.Fill }, 0, 3);
            layout.Controls.Add(posted, 0, 4); layout.SetColumnSpan(posted, 2);
            Controls.Add(layout);
            go.Click += delegate { if (CoreWebView2 != null) CoreWebView2.Navigate(address.Text.Trim()); };
            address.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter && CoreWebView2 != null) CoreWebView2.Navigate(address.Text.Trim()); };
            send.Click += delegate {
                if (CoreWebView2 == null) return;
                try { new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(message.Text); }
                catch (Exception e) { Log("不是有效的 JSON：" + e.Message); return; }
                CoreWebView2.Received(message.Text.Trim());
            };
        }
        [Browsable(false)] public CoreWebView2 CoreWebView2 { get; private set; }
        public event EventHandler<CoreWebView2InitializationCompletedEventArgs> CoreWebView2InitializationCompleted;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        [Browsable(false)] public Uri Source {
            get { Uri uri; return CoreWebView2 != null && Uri.TryCreate(CoreWebView2.Source, UriKind.Absolute, out uri) ? uri : null; }
            set { EnsureCoreWebView2Async().ContinueWith(t => CoreWebView2.Navigate(value.ToString()), TaskScheduler.FromCurrentSynchronizationContext()); }
        }
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null) {
            if (CoreWebView2 == null) {
                CoreWebView2 = new CoreWebView2();
                CoreWebView2.Navigator = Go;
                CoreWebView2.Posted = json => Log(json);
                CoreWebView2.Ran = script => Log("（替身不执行脚本，已忽略 " + script.Length + " 字的脚本）");
                var h = CoreWebView2InitializationCompleted; if (h != null) h(this, new CoreWebView2InitializationCompletedEventArgs(null));
            }
            return Task.FromResult(0);
        }
        void Log(string text) { if (!IsDisposed) posted.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + text + Environment.NewLine); }

        async Task Go(string uri) {
            address.Text = uri;
            int status = 0;
            try {
                for (int hop = 0; hop < 10; hop++) {
                    string headers, body, location = null;
                    var answer = await CoreWebView2.Intercept(uri, "GET");
                    if (answer != null) {
                        status = answer.StatusCode; headers = answer.Headers;
                        using (var reader = new StreamReader(answer.Content, Encoding.UTF8)) body = reader.ReadToEnd();
                        foreach (string line in headers.Split('\n')) if (line.StartsWith("Location:", StringComparison.OrdinalIgnoreCase)) location = line.Substring(9).Trim();
                    } else {
                        var cookies = new CookieContainer(); var target = new Uri(uri);
                        if (target.Scheme == "http" || target.Scheme == "https")
                            foreach (var c in await CoreWebView2.CookieManager.GetCookiesAsync(uri)) cookies.Add(target, new Cookie(c.Name, c.Value, "/"));
                        using (var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = cookies }) { Timeout = TimeSpan.FromSeconds(20) })
                        using (var response = await client.GetAsync(target)) {
                            status = (int)response.StatusCode; headers = response.Headers + response.Content.Headers.ToString();
                            body = await response.Content.ReadAsStringAsync();
                            if (response.Headers.Location != null) location = response.Headers.Location.ToString();
                        }
                    }
                    if (status >= 300 && status < 400 && location != null) { uri = new Uri(new Uri(uri), location).ToString(); continue; }
                    CoreWebView2.Source = uri; address.Text = uri;
                    document.Text = "HTTP " + status + "\r\n" + headers.Replace("\r\n", "\n").Replace("\n", "\r\n") + "\r\n" + body.Replace("\r\n", "\n").Replace("\n", "\r\n");
                    if (CoreWebView2.DocumentScripts.Count > 0) Log("（替身不执行脚本：新文档的 " + CoreWebView2.DocumentScripts.Count + " 段注入脚本未运行）");
                    break;
                }
            } catch (Exception e) { CoreWebView2.Source = uri; document.Text = "无法打开 " + uri + "：" + e.Message; status = 0; }
            bool ok = status >= 200 && status < 300;
            CoreWebView2.Completed(ok, status);
            var h = NavigationCompleted; if (h != null) h(this, new CoreWebView2NavigationCompletedEventArgs(ok, status));
        }
    }
}
