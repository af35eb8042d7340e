using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

// 测试用的云端：报价、作业与结果，按顺序给出模型回复。
sealed class FakeCloud : HttpMessageHandler {
    readonly Queue<string> replies; readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    internal int Balance = 1000, Quotes, Jobs; internal readonly List<string> Log = new List<string>(); internal readonly List<string> Bodies = new List<string>();
    internal FakeCloud(params object[] actions) { replies = new Queue<string>(actions.Select(a => a as string ?? json.Serialize(a))); }
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) {
        string path = request.RequestUri.AbsolutePath, body = request.Content == null ? "" : await request.Content.ReadAsStringAsync();
        object answer;
        lock (Log) {
            if (path == "/api/chat") { Quotes++; Log.Add("quote"); answer = new { points = 3, balance = Balance, version = "v1" }; }
            else if (path == "/api/jobs") {
                Jobs++; Log.Add("job " + request.Headers.GetValues("X-Master-Max-Points").Single()); Bodies.Add(body); Balance -= 3;
                answer = new { id = Guid.NewGuid().ToString(), state = "done" };
            } else if (path.EndsWith("/result")) answer = new { text = replies.Count > 0 ? replies.Dequeue() : "" };
            else answer = new { id = path.Split('/').Last(), state = "done" };
        }
        return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json.Serialize(answer), Encoding.UTF8, "application/json") };
    }
    internal static HttpClient Client(FakeCloud cloud) { return new HttpClient(cloud) { BaseAddress = new Uri("https://workbench.example/") }; }
}

static class Scratch {
    internal static string Folder() { string d = Path.Combine(Path.GetTempPath(), "da-test-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }
}
