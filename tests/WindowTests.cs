using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class WindowTests {
    static IEnumerable<T> All<T>(Control root) where T : Control {
        foreach (Control c in root.Controls) { if (c is T) yield return (T)c; foreach (var d in All<T>(c)) yield return d; }
    }
    static void Pump(Func<bool> until, int seconds = 15) {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!until() && DateTime.UtcNow < end) { Application.DoEvents(); Thread.Sleep(20); }
        Assert.True(until(), "等待超时");
    }
    sealed class Profile : HttpMessageHandler {
        internal HttpStatusCode Status = HttpStatusCode.OK;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken t) {
            var response = new HttpResponseMessage(Status) { Content = new StringContent("<meta name=\"master-local-owner\" content=\"designer01\">") };
            if (Status == HttpStatusCode.Found) response.Headers.Location = new Uri("https://designhub.example/login");
            return Task.FromResult(response);
        }
    }
    static WebView2 Browser(Form form) { var web = new WebView2 { Dock = DockStyle.Fill }; form.Controls.Add(web); web.EnsureCoreWebView2Async().Wait(); return web; }
    static void Open(WebView2 web, string url) { bool done = false; EventHandler<Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs> h = (s, e) => done = true; web.NavigationCompleted += h; web.CoreWebView2.Navigate(url); Pump(() => done); web.NavigationCompleted -= h; }

    [Fact]
    public void ClosingHidesToTrayAndRestoreBringsItBack() {
        using (var main = new AssistantWindow("about:blank", null)) {
            main.Show(); Application.DoEvents();
            main.Close(); Application.DoEvents();
            Assert.False(main.Visible); Assert.False(main.IsDisposed);
            main.RestoreFromTray(); Assert.True(main.Visible);
        }
    }

    [Fact]
    public void WorkbenchShowsOwnerFromProfileCacheOrOffline() {
        string cache = Path.Combine(Scratch.Folder(), "owner.json"); var profile = new Profile();
        using (var form = new Form()) {
            var web = Browser(form); var bench = new LocalWorkbench(web.CoreWebView2, cache, c => profile);
            Environment.SetEnvironmentVariable("WEBVIEW2_COOKIES", "master_session=s1");
            profile.Status = HttpStatusCode.Found; Open(web, "https://designhub.example/");
            Assert.Equal("请登录云端账户", bench.Mode); Assert.Equal("https://designhub.example/login", web.CoreWebView2.Source);
            profile.Status = HttpStatusCode.OK; Open(web, "https://designhub.example/");
            Assert.Equal("本机工作台 · 云端账号与计费", bench.Mode); Assert.Contains("designer01", File.ReadAllText(cache));
            profile.Status = HttpStatusCode.InternalServerError; Open(web, "https://designhub.example/");
            Assert.Equal("本机工作台 · 云端账号与计费", bench.Mode);
            Environment.SetEnvironmentVariable("WEBVIEW2_COOKIES", null); Open(web, "https://designhub.example/");
            Assert.Equal("本机工作台 · 暂未连接云端", bench.Mode);
            Assert.Contains("content=\"desktop-offline\"", LocalWorkbench.Document(null, true));
            Assert.Equal("beta.js", LocalWorkbench.AssetName(new Uri("https://designhub.example/beta.js"), "GET"));
            Assert.Null(LocalWorkbench.AssetName(new Uri("https://designhub.example/beta.js"), "POST"));
            bench.Dispose();
        }
    }

    [Fact]
    public void InlineTaskAsksConsentThenNeedsASession() {
        using (var main = new AssistantWindow("https://localhost:8443/", null)) {
            main.Show(); var web = All<WebView2>(main).Single(); Pump(() => web.CoreWebView2 != null && web.CoreWebView2.Source == "https://localhost:8443/");
            var boxes = All<TextBox>(web).ToList(); var send = All<Button>(web).Single(b => b.Text.Contains("JSON"));
            Action<string> page = json => { boxes[2].Text = json; send.PerformClick(); }; string run = "{\"type\":\"agent-run\",\"prompt\":\"整理桌面\",\"mode\":\"normal\"}";
            page(run);
            var end = DateTime.UtcNow.AddSeconds(2); Pump(() => DateTime.UtcNow >= end);
            Assert.DoesNotContain("agent-", boxes[3].Text);
            Open(web, "https://designhub.example/");
            page(run);
            Pump(() => boxes[3].Text.Contains("\"type\":\"agent-interaction\""));
            var ask = System.Text.RegularExpressions.Regex.Match(boxes[3].Text, "\\{[^\\n]*\"type\":\"agent-interaction\"[^\\n]*\\}").Value;
            var request = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(ask);
            Assert.Equal("authorize", request["kind"]);
            page("{\"type\":\"agent-answer\",\"id\":\"" + request["id"] + "\",\"answer\":\"allow\"}");
            Pump(() => boxes[3].Text.Contains("agent-result") || boxes[3].Text.Contains("agent-error"));
            Assert.Contains("\"type\":\"agent-result\",\"result\":{\"status\":\"failed\",\"message\":\"请先登录总助账号。\"}", boxes[3].Text);
            page("{\"type\":\"agent-message\",\"text\":\"补充\"}"); Pump(() => boxes[3].Text.Contains("agent-notice"));
        }
    }

    [Fact]
    public void DictationAsksConsentAndSendsRecognizedText() {
        string mic = Path.Combine(Scratch.Folder(), "mic.txt"); File.WriteAllText(mic, "客厅效果图\n");
        Environment.SetEnvironmentVariable("DESIGNASSISTANT_MICROPHONE", mic);
        using (var form = new Form()) {
            form.Show(); var web = Browser(form); var bench = new LocalWorkbench(web.CoreWebView2, Path.Combine(Scratch.Folder(), "o.json"), c => { throw new Exception("offline"); });
            var dictation = new NativeDictation(form, web); Assert.True(dictation.Available);
            Open(web, "https://designhub.example/");
            var boxes = All<TextBox>(web).ToList(); var send = All<Button>(web).Single(b => b.Text.Contains("JSON"));
            var yes = new System.Windows.Forms.Timer { Interval = 200 }; yes.Tick += delegate { var b = Application.OpenForms.Cast<Form>().Where(f => f != form).SelectMany(f => All<Button>(f)).FirstOrDefault(x => x.Text == "Yes" || x.Text == "是"); if (b != null) b.PerformClick(); }; yes.Start();
            boxes[2].Text = "{\"type\":\"dictation-start\",\"id\":\"" + Guid.NewGuid() + "\"}"; send.PerformClick();
            Pump(() => boxes[3].Text.Contains("dictation-end"));
            yes.Stop(); Assert.Contains("\"text\":\"客厅效果图\"", boxes[3].Text);
            dictation.Dispose(); bench.Dispose();
        }
        Environment.SetEnvironmentVariable("DESIGNASSISTANT_MICROPHONE", null);
    }

    [Fact]
    public void HistoryListsRecordsAndResumesFromACheckpoint() {
        string root = Scratch.Folder();
        var done = new AgentTaskRecord(root, false); done.Artifacts(new List<Dictionary<string, object>> { new Dictionary<string, object> { { "name", "a.png" }, { "bytes", 3 }, { "verification", "image_decode_sha256" } } }); done.Finish("completed");
        var paused = new AgentTaskRecord(root, true); paused.SaveCheckpoint(new { plan = "p" }); paused.Submitting(Guid.NewGuid().ToString()); paused.Accepted(Guid.NewGuid().ToString()); paused.Stage("paused");
        using (var history = new AgentHistoryWindow(root, null, (ids, t) => Task.FromResult("查询 " + ids.Count), true)) {
            history.Show(); var list = All<ListView>(history).Single(); var detail = All<TextBox>(history).Single();
            Assert.Equal(2, list.Items.Count);
            var item = list.Items.Cast<ListViewItem>().Single(i => i.SubItems[4].Text == paused.Id);
            Assert.Equal("已暂停或已中断", item.SubItems[1].Text);
            list.SelectedItems.Clear(); item.Selected = true; Application.DoEvents();
            Assert.Contains("云端作业：", detail.Text);
            All<Button>(history).Single(b => b.Text == "核对云端状态").PerformClick(); Pump(() => detail.Text.StartsWith("查询 1"));
            var resume = All<Button>(history).Single(b => b.Text == "从检查点继续"); Assert.True(resume.Enabled);
            resume.PerformClick(); Assert.Equal(paused.Id, history.ResumeId);
            Assert.Contains("完成（本机文件检查）", list.Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text));
        }
    }
}
