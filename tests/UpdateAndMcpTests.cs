using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class UpdateAndMcpTests {
    sealed class Serve : HttpMessageHandler {
        readonly byte[] bytes; internal Serve(byte[] b) { bytes = b; }
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken t) { return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) }); }
    }
    static string Manifest(string version, string hash, int bytes) {
        return "{\"product\":\"设计师小助理\",\"architecture\":\"x64\",\"version\":\"" + version + "\",\"url\":\"https://designassistant.example/downloads/Design-Assistant-Setup.exe\",\"sha256\":\"" + hash + "\",\"bytes\":" + bytes + ",\"releaseNotes\":[\"更快\"]}";
    }

    [Fact]
    public async Task UpdateIsComparedDownloadedAndCheckedAgainstTheManifest() {
        var setup = new byte[4096]; new Random(1).NextBytes(setup);
        string hash; using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(setup)).Replace("-", "").ToLowerInvariant();
        var current = typeof(ClientUpdater).Assembly.GetName().Version;
        Assert.Contains("designAssistantClientVersion='" + current + "'", ClientScripts.NativeBootstrap());
        Assert.False(ClientRelease.Parse(Manifest("2.4.0.19", hash, 4096)).IsNewerThan(current));
        var release = ClientRelease.Parse(Manifest("2.5.0", hash, 4096));
        Assert.True(release.IsNewerThan(current)); Assert.Equal("• 更快", release.Notes);
        long seen = 0; string file = await ClientUpdater.Download(release, CancellationToken.None, (n, all) => seen = n, new Serve(setup));
        Assert.Equal(4096, seen); Assert.Equal(hash, ClientUpdater.Hash(file));
        release.Sha256 = new string('0', 64);
        Assert.Contains("校验失败", (await Assert.ThrowsAsync<Exception>(() => ClientUpdater.Download(release, CancellationToken.None, null, new Serve(setup)))).Message);
        release.Url = "https://elsewhere.example/setup.exe";
        Assert.Contains("来源无效", Assert.Throws<Exception>(() => ClientUpdater.Validate(release)).Message);
        Assert.Throws<Exception>(() => ClientRelease.Parse(Manifest("2.5.0", hash, 4096).Replace("x64", "arm64")));
    }

    const string Server = "import sys,json\nfor line in sys.stdin:\n m=json.loads(line)\n if 'id' not in m: continue\n"
        + " r={'protocolVersion':'2025-06-18','capabilities':{}} if m['method']=='initialize' else {'tools':[{'name':'echo','description':'回声','inputSchema':{'type':'object'}}]} if m['method']=='tools/list' else {'content':[{'type':'text','text':'回声:'+m['params']['arguments']['text']}]}\n"
        + " print(json.dumps({'jsonrpc':'2.0','id':m['id'],'result':r}),flush=True)\n";

    static async Task Answer(HttpListener listener) {
        while (listener.IsListening) {
            HttpListenerContext c; try { c = await listener.GetContextAsync(); } catch { return; }
            var m = AgentMcpConnection.Json.Deserialize<System.Collections.Generic.Dictionary<string, object>>(new StreamReader(c.Request.InputStream).ReadToEnd());
            string method = (string)m["method"]; object id;
            if (!m.TryGetValue("id", out id)) { c.Response.StatusCode = 202; c.Response.Close(); continue; }
            object result = method == "initialize" ? (object)new { protocolVersion = "2025-11-25", capabilities = new { } } : method == "tools/list" ? (object)new { tools = new[] { new { name = "echo", description = "回声" } } } : new { content = new[] { new { type = "text", text = "回声:网页" } } };
            if (method == "initialize") c.Response.Headers["Mcp-Session-Id"] = "s1";
            var body = Encoding.UTF8.GetBytes(AgentMcpConnection.Json.Serialize(new { jsonrpc = "2.0", id, result }));
            c.Response.ContentType = "application/json"; c.Response.OutputStream.Write(body, 0, body.Length); c.Response.Close();
        }
    }

    [Fact]
    public async Task McpToolsAreListedThenCalledOverStdioAndHttp() {
        string dir = Scratch.Folder(); File.WriteAllText(Path.Combine(dir, "server.py"), Server);
        int port = new Random().Next(20000, 40000); var listener = new HttpListener(); listener.Prefixes.Add("http://127.0.0.1:" + port + "/mcp/"); listener.Start(); var serving = Answer(listener);
        File.WriteAllText(Path.Combine(dir, "mcp.json"), "{\"mcpServers\":{\"local\":{\"command\":\"python3\",\"args\":[\"server.py\"]},\"web\":{\"url\":\"http://127.0.0.1:" + port + "/mcp/\"}}}");
        using (var set = new AgentMcpSet(Path.Combine(dir, "mcp.json"))) {
            Assert.Equal("local、web", set.Names);
            foreach (var server in new[] { "local", "web" }) {
                var call = AgentAction.Parse("{\"action\":\"mcp_call\",\"reason\":\"试\",\"server\":\"" + server + "\",\"name\":\"echo\",\"arguments\":{\"text\":\"你好\"}}", 1, 1);
                Assert.Contains("请先列出", (await Assert.ThrowsAsync<Exception>(() => set.Run(call, CancellationToken.None))).Message);
                Assert.Contains("\"echo\"", await set.Run(AgentAction.Parse("{\"action\":\"mcp_list\",\"reason\":\"看\",\"server\":\"" + server + "\"}", 1, 1), CancellationToken.None));
                Assert.Contains("回声:", await set.Run(call, CancellationToken.None));
            }
            await Assert.ThrowsAsync<Exception>(() => set.Run(AgentAction.Parse("{\"action\":\"mcp_list\",\"reason\":\"看\",\"server\":\"other\"}", 1, 1), CancellationToken.None));
        }
        listener.Stop();
    }
}
