/*
 * Reads a JSON file's mcpServers object into at most eight named connections, routes each agent
 * action to the connection its server value names, and disposes all of them together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
internal sealed class AgentMcpSet : IDisposable {
readonly Dictionary<string, AgentMcpConnection> servers =
new Dictionary<string, AgentMcpConnection>(StringComparer.Ordinal);
internal string Names { get { return string.Join("、",
new List<string>(servers.Keys).ToArray()); } }
/// <summary>
/// A null path leaves the set empty, so every Run throws; a missing file or one over 64 KB fails
/// before parsing.
/// </summary>
internal AgentMcpSet(string path) {
if (path == null) { return; }
FileInfo file=new FileInfo(path);
if (!file.Exists || file.Length > 65536) {
throw new Exception("MCP 配置不可读或超过64 KB。"); }
var root=AgentMcpConnection.Json.Deserialize<Dictionary<string, object>>(
File.ReadAllText(path));
object value;
if (root==null || !root.TryGetValue("mcpServers", out value) ||
!(value is Dictionary<string, object>)) { throw new Exception(
"MCP 配置需要 mcpServers 对象。"); }
try {
foreach (KeyValuePair<string, object> item in
(Dictionary<string, object>)value) {
var config=item.Value as Dictionary<string, object>;
// Checked before Add, so a ninth entry throws with eight already open; the catch disposes them
// before rethrowing.
if (servers.Count>=8 || config==null ||
!Regex.IsMatch(item.Key, "^[A-Za-z0-9_.-]{1,64}$")) { throw new Exception(
"MCP 最多配置八个服务器；名称只支持字母、数字、点、横线和下划线。"); }
servers.Add(item.Key, new AgentMcpConnection(
config, file.DirectoryName, null));
}
} catch { Dispose(); throw; }
}
internal async Task<string> Run(AgentAction action, CancellationToken token) {
AgentMcpConnection connection;
if (!servers.TryGetValue(action.Value("server"), out connection)) {
throw new Exception("该 MCP 服务器未由用户连接。"); }
// Any kind other than mcp_list is treated as a tool call.
return action.Kind=="mcp_list" ? await connection.List(token)
: await connection.Call(action.Value("name"),
(Dictionary<string, object>)action.Data["arguments"], token);
}
public void Dispose() {
foreach (AgentMcpConnection server in servers.Values) { server.Dispose(); }
}
}
