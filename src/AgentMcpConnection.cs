/*
 * Connects to an MCP server and speaks JSON-RPC to it, either by HTTP POST to a URL or through a
 * child process that exchanges newline-delimited JSON over stdin and stdout. The constructor
 * validates the config and prepares only one of the two transports: an HttpClient or a
 * ProcessStartInfo. List runs the handshake once through Initialize, pages through tools/list, and
 * records the tool names it accepts. Call forwards only those recorded names. Request and Send
 * give each call a new id, and ReadReply skips any incoming message until one carries that id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal sealed class AgentMcpConnection : IDisposable
{
    /// <summary>
    /// Sent in the initialize request, and also the first entry in the list of versions Initialize
    /// accepts back.
    /// </summary>
    private const string RequestedVersion = "2025-11-25";
    private readonly Uri url;
    private readonly HttpClient http;
    private readonly ProcessStartInfo launch;
    private Process process;
    /// <summary>
    /// Stays null until the handshake completes, so Initialize runs again on the next List. Once
    /// set, it is sent as the MCP-Protocol-Version header on HTTP requests.
    /// </summary>
    private string version;
    /// <summary>
    /// Taken only from the initialize response's Mcp-Session-Id header and echoed on every later
    /// HTTP request.
    /// </summary>
    private string session;
    /// <summary>
    /// Incremented before use, so the first request id is 1. Notifications carry no id.
    /// </summary>
    private int requestId;
    /// <summary>
    /// Each access builds a fresh serializer capped at 262144 characters and 32 levels of nesting.
    /// </summary>
    internal static JavaScriptSerializer Json { get { return new JavaScriptSerializer { MaxJsonLength = 262144, RecursionLimit = 32 }; } }
    /// <summary>
    /// Replaced only when a whole List succeeds; Call rejects any name not in it.
    /// </summary>
    private readonly HashSet<string> listed = new HashSet<string>(StringComparer.Ordinal);

    internal AgentMcpConnection(Dictionary<string, object> config, string directory, HttpMessageHandler testTransport = null)
    {
        string destination = ComputerAgentWindow.Value(config, "url");
        string executable = ComputerAgentWindow.Value(config, "command");
        // Exactly one of url and command must be non-empty. If both are empty, both sides are
        // false, so they compare equal and the constructor throws.
        if ((destination.Length > 0) == (executable.Length > 0)) throw new Exception("每个 MCP 服务器需要且只需要 url 或 command。");
        if (destination.Length > 0)
        {
            if (!Uri.TryCreate(destination, UriKind.Absolute, out url) || url.UserInfo.Length > 0 || url.Fragment.Length > 0 || (url.Scheme != "https" && (url.Scheme != "http" || !url.IsLoopback))) throw new Exception("MCP 地址需使用 HTTPS 或本机 HTTP，且不得带 URL 用户凭据。");
            // Redirects, cookies and default credentials are off. A supplied testTransport
            // replaces the real handler.
            HttpMessageHandler transport = testTransport ?? new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, UseDefaultCredentials = false };
            // No client-level timeout is set, because Send enforces its own 45-second limit
            // through a linked token.
            http = new HttpClient(transport) { Timeout = Timeout.InfiniteTimeSpan };
            try
            {
                http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
                http.DefaultRequestHeaders.Accept.ParseAdd("text/event-stream");
                foreach (KeyValuePair<string, object> item in Map(config, "headers"))
                {
                    // Host, Accept and any MCP-* name are refused because this class sets Accept
                    // and the protocol/session headers itself. The catch disposes the client so a
                    // rejected config does not leave it open.
                    if (item.Key.Equals("Host", StringComparison.OrdinalIgnoreCase) || item.Key.StartsWith("MCP-", StringComparison.OrdinalIgnoreCase) || item.Key.Equals("Accept", StringComparison.OrdinalIgnoreCase)) throw new Exception("MCP 配置包含保留 HTTP 头。");
                    http.DefaultRequestHeaders.Add(item.Key, Expand(item.Value));
                }
            }
            catch { http.Dispose(); throw; }
        }
        else
        {
            // The expanded command becomes the process file name; more than 500 characters, CR,
            // LF, NUL or a double quote is refused.
            executable = Expand(executable);
            if (executable.Length > 500 || executable.IndexOfAny(new[] { '\r', '\n', '\0', '"' }) >= 0) throw new Exception("MCP command 无效。");
            List<string> arguments = new List<string>();
            object raw;
            if (config.TryGetValue("args", out raw))
            {
                IList values = raw as IList;
                if (values == null || values.Count > 64) throw new Exception("MCP args 必须是最多64项的数组。");
                // Each argument is expanded and quoted on its own, then all are joined with single
                // spaces into one command line.
                foreach (object value in values) arguments.Add(Quote(Expand(value)));
            }
            // UseShellExecute must be false for the stream redirection to work. Stdout is decoded
            // as UTF-8 without expecting a BOM.
            launch = new ProcessStartInfo(executable, string.Join(" ", arguments.ToArray())) { WorkingDirectory = directory, UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = new UTF8Encoding(false) };
            foreach (KeyValuePair<string, object> item in Map(config, "env")) launch.EnvironmentVariables[item.Key] = Expand(item.Value);
        }
    }

    /// <summary>
    /// Accepts only a string of at most 8192 characters with no NUL, then expands %NAME%
    /// environment references.
    /// </summary>
    private static string Expand(object value)
    {
        string text = value as string;
        if (text == null || text.Length > 8192 || text.IndexOf('\0') >= 0) throw new Exception("MCP 配置值必须是有效字符串。");
        return Environment.ExpandEnvironmentVariables(text);
    }

    /// <summary>
    /// A missing key yields an empty map. A value that is not an object, or one with more than 32
    /// entries, throws.
    /// </summary>
    private static Dictionary<string, object> Map(Dictionary<string, object> config, string key)
    {
        object raw;
        if (!config.TryGetValue(key, out raw)) return new Dictionary<string, object>();
        Dictionary<string, object> values = raw as Dictionary<string, object>;
        if (values == null || values.Count > 32) throw new Exception("MCP " + key + " 必须是对象。");
        return values;
    }

    /// <summary>
    /// Builds one quoted command-line argument. Backslashes are doubled only when they precede a
    /// quote or the closing quote. For example, a\"b becomes "a\\\"b" (one backslash turns into
    /// three before the quote), and C:\dir\ becomes "C:\dir\\".
    /// </summary>
    private static string Quote(string value)
    {
        StringBuilder result = new StringBuilder("\"");
        int slashes = 0;
        foreach (char character in value)
        {
            if (character == '\\') { slashes++; continue; }
            result.Append('\\', character == '"' ? slashes * 2 + 1 : slashes);
            result.Append(character);
            slashes = 0;
        }
        return result.Append('\\', slashes * 2).Append('"').ToString();
    }

    private async Task Initialize(CancellationToken token)
    {
        if (version != null) return;
        if (launch != null)
        {
            // A process that exists while version is still null means an earlier handshake failed.
            // The same connection cannot start a second process.
            if (process != null) throw new Exception("该 MCP 进程初始化曾失败；请重新连接。");
            process = Process.Start(launch);
            if (process == null) throw new Exception("MCP 服务器无法启动。");
            // Stderr is redirected and read asynchronously with no handler attached.
            process.BeginErrorReadLine();
        }
        Dictionary<string, object> response = await Request("initialize", new { protocolVersion = RequestedVersion, capabilities = new { }, clientInfo = new { name = "DesignAssistant", version = "2.4" } }, token);
        string negotiated = ComputerAgentWindow.Value(response, "protocolVersion");
        // The server may answer with any of these four versions; anything else ends the connection
        // attempt.
        if (Array.IndexOf(new[] { RequestedVersion, "2025-06-18", "2025-03-26", "2024-11-05" }, negotiated) < 0) throw new Exception("MCP 服务器协议版本不兼容。");
        version = negotiated;
        // If the initialized notification fails, version is reset so a later List retries. For a
        // process transport, that retry then stops at the existing-process check.
        try { await Send("notifications/initialized", null, null, token); }
        catch { version = null; throw; }
    }

    internal async Task<string> List(CancellationToken token)
    {
        await Initialize(token);
        HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);
        StringBuilder builder = new StringBuilder();
        string cursor = null;
        // At most 8 pages are requested, following nextCursor until it is empty.
        for (int pageNumber = 0; pageNumber < 8; pageNumber++)
        {
            Dictionary<string, object> result = await Request("tools/list", cursor == null ? null : new { cursor }, token);
            object rawList;
            if (!result.TryGetValue("tools", out rawList) || !(rawList is IList)) throw new Exception("MCP 返回无效工具列表。");
            bool full = false;
            foreach (object item in (IList)rawList)
            {
                Dictionary<string, object> tool = item as Dictionary<string, object>;
                string name = ComputerAgentWindow.Value(tool, "name");
                string description = ComputerAgentWindow.Value(tool, "description");
                // Skips names that are empty, longer than 128 characters, or already seen on an
                // earlier page.
                if (name.Length < 1 || name.Length > 128 || names.Contains(name)) continue;
                object schema; tool.TryGetValue("inputSchema", out schema);
                // Each tool is summarised as one JSON line with its description cut to 500
                // characters. A summary longer than 5000 characters is dropped.
                string summary = Json.Serialize(new { name, description = description.Length > 500 ? description.Substring(0, 500) : description, inputSchema = schema });
                if (summary.Length > 5000) continue;
                // Stops before the output would exceed 10000 characters or hold more than 48
                // tools. Setting full also ends the paging.
                if (builder.Length + summary.Length + 1 > 10000 || names.Count >= 48) { full = true; break; }
                builder.AppendLine(summary);
                names.Add(name);
            }
            cursor = ComputerAgentWindow.Value(result, "nextCursor");
            if (full || cursor.Length == 0) break;
        }
        listed.Clear();
        listed.UnionWith(names);
        return builder.Length == 0 ? "此服务器没有发现可用工具。" : builder.ToString();
    }

    internal async Task<string> Call(string name, Dictionary<string, object> arguments, CancellationToken token)
    {
        // There is no Initialize here: a name can only be in listed after List has completed the
        // handshake.
        if (!listed.Contains(name)) throw new Exception("请先列出该服务器的工具，再调用已发现的工具。");
        Dictionary<string, object> result = await Request("tools/call", new { name, arguments }, token);
        string text = Json.Serialize(result);
        // The whole result object is serialized and cut to 10000 characters plus a marker.
        return text.Length > 10000 ? text.Substring(0, 10000) + "…（MCP 结果已截短）" : text;
    }

    private async Task<Dictionary<string, object>> Request(string method, object parameters, CancellationToken token)
    {
        requestId++;
        int id = requestId;
        Dictionary<string, object> response = await Send(method, parameters, id, token);
        object result;
        // An error reply, or one whose result is not a JSON object, surfaces as a generic failure.
        if (response == null || !response.TryGetValue("result", out result) || !(result is Dictionary<string, object>)) throw new Exception("MCP 操作失败或服务器未返回有效结果。");
        return (Dictionary<string, object>)result;
    }

    private async Task<Dictionary<string, object>> Send(string method, object parameters, int? id, CancellationToken token)
    {
        Dictionary<string, object> envelope = new Dictionary<string, object> { { "jsonrpc", "2.0" }, { "method", method } };
        if (id.HasValue) envelope["id"] = id.Value;
        if (parameters != null) envelope["params"] = parameters;
        string json = Json.Serialize(envelope);
        using (CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(token))
        {
            // The caller's token and a 45-second limit are combined, so either one cancels the
            // exchange.
            linked.CancelAfter(TimeSpan.FromSeconds(45));
            try
            {
                if (launch != null)
                {
                    // On cancel or timeout the child is killed, which ends any pending write or
                    // read on its pipes.
                    using (linked.Token.Register(StopProcess))
                    {
                        byte[] input = Encoding.UTF8.GetBytes(json + "\n");
                        await process.StandardInput.BaseStream.WriteAsync(input, 0, input.Length, linked.Token);
                        await process.StandardInput.BaseStream.FlushAsync(linked.Token);
                        // Notifications have no id and get no reply, so nothing is read for them.
                        return id.HasValue ? await ReadReply(process.StandardOutput, false, id.Value, linked.Token) : null;
                    }
                }

                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url))
                {
                    request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                    // Before the handshake, version and session are both null, so the initialize
                    // request goes out without these headers.
                    if (version != null) request.Headers.Add("MCP-Protocol-Version", version);
                    if (session != null) request.Headers.Add("Mcp-Session-Id", session);
                    using (HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token))
                    {
                        if (!response.IsSuccessStatusCode) throw new Exception("MCP 服务器返回 HTTP " + (int)response.StatusCode + "。");
                        IEnumerable<string> values;
                        // Only the first header value is used, and it must be 1 to 256 characters
                        // long.
                        if (method == "initialize" && response.Headers.TryGetValues("Mcp-Session-Id", out values)) foreach (string value in values) { if (value.Length > 256 || value.Length < 1) throw new Exception("MCP 会话编号无效。"); session = value; break; }
                        if (!id.HasValue) return null;
                        string mime = response.Content.Headers.ContentType == null ? "" : response.Content.Headers.ContentType.MediaType;
                        if (mime != "application/json" && mime != "text/event-stream") throw new Exception("MCP 响应类型无效。");
                        // Disposing the stream when the token fires interrupts a read that would
                        // otherwise wait on the network.
                        using (Stream stream = await response.Content.ReadAsStreamAsync())
                        using (linked.Token.Register(stream.Dispose))
                        using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                            return await ReadReply(reader, mime == "text/event-stream", id.Value, linked.Token, mime == "application/json");
                    }
                }
            }
            catch (Exception)
            {
                // If the caller cancelled, that cancellation propagates. If only the 45-second
                // limit fired, a TimeoutException is thrown instead. Other errors are rethrown
                // unchanged.
                token.ThrowIfCancellationRequested();
                if (linked.IsCancellationRequested) throw new TimeoutException("MCP 等待超时，未重试工具调用。");
                throw;
            }
        }
    }

    /// <summary>
    /// Plain JSON (single) is read in 4096-character chunks and matched once at end of stream.
    /// Streams are read one character at a time and split at '\n'. For SSE, the data: lines are
    /// joined until a blank line ends the event. Messages with another id are skipped, and more
    /// than 262144 characters in total throws.
    /// </summary>
    private static async Task<Dictionary<string, object>> ReadReply(StreamReader reader, bool sse, int id, CancellationToken token, bool single = false)
    {
        StringBuilder data = new StringBuilder();
        StringBuilder line = new StringBuilder();
        char[] buffer = new char[single ? 4096 : 1];
        int bytes = 0;
        while (true)
        {
            token.ThrowIfCancellationRequested();
            int count = await reader.ReadAsync(buffer, 0, buffer.Length);
            if (count == 0)
            {
                if (single && line.Length > 0)
                {
                    Dictionary<string, object> exact = Match(line.ToString(), id);
                    if (exact != null) return exact;
                }
                throw new Exception("MCP 响应结束，未收到对应请求的结果。");
            }
            bytes += count;
            if (bytes > 262144) throw new Exception("MCP 响应超过256 KB。");
            // With a one-character buffer, buffer[0] is the character just read; single mode never
            // splits lines.
            if (single || buffer[0] != '\n') { line.Append(buffer, 0, count); continue; }
            string text = line.ToString().TrimEnd('\r');
            line.Clear();
            if (sse)
            {
                // The prefix and any leading spaces are removed; several data lines in one event
                // are joined with newlines.
                if (text.StartsWith("data:", StringComparison.Ordinal)) data.AppendLine(text.Substring(5).TrimStart());
                if (text.Length != 0) continue;
                text = data.ToString();
                data.Clear();
            }
            if (string.IsNullOrWhiteSpace(text)) continue;
            Dictionary<string, object> response = Match(text, id);
            if (response != null) return response;
        }
    }

    private static Dictionary<string, object> Match(string raw, int id)
    {
        Dictionary<string, object> message = Json.Deserialize<Dictionary<string, object>>(raw);
        // Accepts only a jsonrpc 2.0 message carrying result or error whose id, as invariant text,
        // equals the request id.
        if (message == null || (!message.ContainsKey("result") && !message.ContainsKey("error")) || ComputerAgentWindow.Value(message, "jsonrpc") != "2.0" || ComputerAgentWindow.Value(message, "id") != id.ToString(System.Globalization.CultureInfo.InvariantCulture)) return null;
        return message;
    }

    private void StopProcess()
    {
        // A process that has already exited or cannot be killed is left as is, without throwing.
        try { if (process != null && !process.HasExited) process.Kill(); }
        catch (InvalidOperationException) { }
        catch (System.ComponentModel.Win32Exception) { }
    }

    public void Dispose()
    {
        if (http != null) http.Dispose();
        // A process that is still running is killed before its handle is released.
        if (process != null) { StopProcess(); process.Dispose(); }
    }
}
