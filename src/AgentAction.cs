/*
 * Parses and checks a JSON action object sent back by a model, then wraps the deserialized
 * dictionary in AgentAction, whose accessors read fields through ComputerAgentWindow helpers.
 * Parse removes a Markdown code fence, deserializes the text, requires a reason and then runs
 * checks for each action kind, throwing an exception with a Chinese message when one fails.
 * ReadBatch, Delegates and ArtifactPaths check nested lists; Parse calls them, and Describe calls
 * them again when it builds its text. Summary gives a one-line label for a parsed action and
 * Describe gives a longer one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
sealed class AgentAction {
    public Dictionary<string, object> Data;
    public string Kind { get { return ComputerAgentWindow.Value(Data, "action"); } }
    public string Reason { get { return ComputerAgentWindow.Value(Data, "reason"); } }
    public string Text { get { return ComputerAgentWindow.Value(Data, "text"); } }
    public int Int(string key) { return ComputerAgentWindow.Number(Data, key); }
    public string Value(string key) { return ComputerAgentWindow.Value(Data, key); }
    /// <summary>
    /// Falls back when the value does not parse as an int, so "abc" or "2.5" returns fallback.
    /// </summary>
    public int Optional(string key, int fallback) { int value; return int.TryParse(Value(key), out value) ? value : fallback; }
    public static AgentAction Parse(string raw, int width, int height) {
        // This length cap is checked before deserializing; the serializer's own limit of
        // 12,000,000 is higher, so this 2,100,000 bound is the one that applies.
        if (string.IsNullOrWhiteSpace(raw) || raw.Length > 2100000) throw new Exception("模型返回的操作无效。");
        raw = raw.Trim();
        // For a fenced reply such as ```json then {...} then ```, keeps the text from the first
        // '{' to the last '}'; with no such pair, the raw text is left as it is.
        if (raw.StartsWith("```")) {
            int start = raw.IndexOf('{'), end = raw.LastIndexOf('}');
            if (start >= 0 && end > start) raw = raw.Substring(start, end - start + 1);
        }
        var serializer = new JavaScriptSerializer { MaxJsonLength = 12000000 };
        var action = new AgentAction { Data = serializer.Deserialize<Dictionary<string, object>>(raw) };
        // Every kind needs a reason of 1 to 1000 characters, and this is checked before the switch
        // on kind.
        if (action.Data == null || action.Reason.Length < 1 || action.Reason.Length > 1000) throw new Exception("操作缺少有效说明。");
        switch (action.Kind) {
            case "click": case "double_click": case "right_click": {
                int x = action.Int("x"), y = action.Int("y");
                // Coordinates must fall inside the screenshot, so a width of 1920 accepts x from 0
                // to 1919.
                if (x < 0 || y < 0 || x >= width || y >= height) throw new Exception("点击坐标超出截图。");
                break;
            }
            // The cast to long comes before Math.Abs because Math.Abs(int.MinValue) overflows on
            // int; accepted deltas are -5 to 5 except 0.
            case "scroll": if (action.Int("delta") == 0 || Math.Abs((long)action.Int("delta")) > 5) throw new Exception("滚动范围无效。"); break;
            case "type": if (action.Text.Length < 1 || action.Text.Length > 4000) throw new Exception("输入文字长度无效。"); break;
            // The return value of KeyCodes is discarded here.
            case "key": DesktopInput.KeyCodes(action.Text); break;
            case "command": if (action.Text.Length < 1 || action.Text.Length > 20000) throw new Exception("命令长度无效。"); break;
            case "create_pptx": LocalPptx.Validate(action.Text); break;
            case "plan":
                if (action.Text.Length < 1 || action.Text.Length > 4000) throw new Exception("任务计划长度无效。");
                // A plan may also carry an artifacts list, which must pass ArtifactPaths.
                action.ArtifactPaths(); break;
            case "done": case "verify_artifacts": action.ArtifactPaths(); break;
            case "read_batch": action.ReadBatch(); break;
            case "delegate_review": action.Delegates(); break;
            case "sandbox_command":
                if (action.Text.Length < 1 || action.Text.Length > 20000) throw new Exception("沙箱脚本长度无效。");
                action.ArtifactPaths("inputs"); break;
            case "visual_review":
                // A missing or non-numeric page counts as 1, which passes; a given page must be 1
                // to 3601.
                if (action.Value("path").Length < 1 || action.Optional("page", 1) < 1 || action.Optional("page", 1) > 3601) throw new Exception("视觉验收路径或页码无效。");
                break;
            case "mcp_list": case "mcp_call": {
                if (action.Value("server").Length < 1 || action.Value("server").Length > 64) throw new Exception("缺少 MCP 服务器名。");
                object arguments;
                // mcp_call also needs a name of 1 to 128 characters and an arguments value that is
                // a JSON object whose serialized form has at most 4000 characters.
                if (action.Kind == "mcp_call" && (action.Value("name").Length < 1 || action.Value("name").Length > 128 || !action.Data.TryGetValue("arguments", out arguments) || !(arguments is Dictionary<string, object>) || AgentMcpConnection.Json.Serialize(arguments).Length > 4000)) throw new Exception("MCP 工具名称或参数无效。");
                break;
            }
            case "read_file": case "list_dir": case "view_image": case "write_file": case "edit_file": if (action.Value("path").Length < 1) throw new Exception(action.Kind + "缺少path。"); break;
            case "search": if (action.Value("path").Length < 1 || action.Value("pattern").Length < 1) throw new Exception("search需要path和pattern。"); break;
            case "install": if (action.Text.Length < 2) throw new Exception("install需要winget包ID。"); break;
            case "skill_install": if (action.Value("name").Length < 1) throw new Exception("skill_install需要name。"); break;
            case "wait": case "ask": case "screenshot": break;
            default: throw new Exception("模型返回了不支持的操作：" + action.Kind);
        }
        return action;
    }
    /// <summary>
    /// Each child is serialized again and sent back through Parse with 1x1 bounds; only read_file,
    /// list_dir and search are accepted, and none of them uses the bounds. Because the count is
    /// checked before each add, a fifth element throws, so the result holds 2 to 4 actions.
    /// </summary>
    internal List<AgentAction> ReadBatch() {
        object raw;
        if (!Data.TryGetValue("actions", out raw) || !(raw is IList)) throw new Exception("read_batch需要actions数组。");
        var serializer = new JavaScriptSerializer();
        var result = new List<AgentAction>();
        foreach (object item in (IList)raw) {
            var child = item as Dictionary<string, object>;
            string childKind = ComputerAgentWindow.Value(child, "action");
            if (result.Count >= 4 || (childKind != "read_file" && childKind != "list_dir" && childKind != "search")) throw new Exception("每批仅支持2–4个只读文件动作。");
            result.Add(AgentAction.Parse(serializer.Serialize(child), 1, 1));
        }
        if (result.Count < 2) throw new Exception("批量读取至少需要2个动作。");
        return result;
    }
    /// <summary>
    /// Children do not go through Parse, so they need no reason; the rules here are 2 to 3 agents,
    /// unique names, goals of 1 to 1000 characters and at most 3 inputs each.
    /// </summary>
    internal List<AgentAction> Delegates() {
        object raw;
        if (!Data.TryGetValue("agents", out raw) || !(raw is IList)) throw new Exception("delegate_review 需要 agents 数组。");
        var result = new List<AgentAction>();
        // OrdinalIgnoreCase makes "Alpha" and "alpha" count as duplicates, which Add rejects.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (object item in (IList)raw) {
            var child = new AgentAction { Data = item as Dictionary<string, object> };
            string name = child.Value("name"), goal = child.Value("goal");
            if (result.Count >= 3 || name.Length < 1 || name.Length > 50 || !names.Add(name) || goal.Length < 1 || goal.Length > 1000) throw new Exception("并行审查需要2–3项独立目标，名称不可重复。");
            // ArtifactPaths allows up to 8 entries; sub-agents have a tighter limit of 3.
            if (child.ArtifactPaths("inputs").Length > 3) throw new Exception("每个子任务最多读取3个文件。");
            result.Add(child);
        }
        if (result.Count < 2) throw new Exception("并行审查需要至少两个目标。");
        return result;
    }
    /// <summary>
    /// A missing key yields an empty array. A string or JSON object is rejected explicitly because
    /// both are IEnumerable. Each entry must be a non-blank string of at most 240 characters, and a
    /// ninth entry throws.
    /// </summary>
    internal string[] ArtifactPaths(string key = "artifacts") {
        object raw;
        if (!Data.TryGetValue(key, out raw)) return new string[0];
        var enumerable = raw as IEnumerable;
        if (enumerable == null || raw is string || raw is Dictionary<string, object>) throw new Exception("产物列表格式无效。");
        var result = new List<string>();
        foreach (object item in enumerable) {
            if (!(item is string) || string.IsNullOrWhiteSpace((string)item) || ((string)item).Length > 240 || result.Count >= 8) throw new Exception("产物列表无效或超过8个文件。");
            result.Add((string)item);
        }
        return result.ToArray();
    }
    /// <summary>
    /// The target comes from path, then name, then text; text longer than 80 characters is cut to
    /// 80 plus an ellipsis. With none of these set the result reads like "click · reason".
    /// </summary>
    public string Summary() {
        string target = Value("path");
        if (target.Length == 0) target = Value("name");
        if (target.Length == 0 && Text.Length > 0) target = Text.Length > 80 ? Text.Substring(0, 80) + "…" : Text;
        return Kind + (target.Length > 0 ? " " + target : "") + " · " + Reason;
    }
    public string Describe() {
        // The Data["arguments"] indexer relies on Parse having already required arguments for
        // mcp_call.
        if (Kind == "mcp_call") return Reason + "\r\nMCP 服务器：" + Value("server") + "\r\n工具：" + Value("name") + "\r\n发送参数：" + AgentMcpConnection.Json.Serialize(Data["arguments"]);
        if (Kind == "mcp_list") return Reason + "\r\n连接 MCP 服务器并发现工具：" + Value("server") + "。本地插件会以你的 Windows 用户身份启动。";
        if (Kind == "delegate_review") {
            var lines = new List<string>();
            // Delegates runs its checks again on every call.
            foreach (AgentAction child in Delegates()) lines.Add(child.Value("name") + ": " + child.Value("goal") + "；文件：" + string.Join("、", child.ArtifactPaths("inputs")));
            return Reason + "\r\n子任务将按账户余额独立请求所选模型：\r\n" + string.Join("\r\n", lines.ToArray());
        }
        // Falls back to the "new" field when there is no text; content longer than 1500 characters
        // is cut and followed by its full length.
        string content = Text.Length > 0 ? Text : Value("new");
        if (content.Length > 1500) content = content.Substring(0, 1500) + "\r\n…（共" + content.Length + "字）";
        // Coordinates are added whenever an x key is present.
        return Reason + "\r\n操作：" + Kind + (Value("path").Length > 0 ? "\r\n路径：" + Value("path") : "") + (Value("name").Length > 0 ? "\r\n名称：" + Value("name") : "") + (Value("url").Length > 0 ? "\r\n地址：" + Value("url") : "") + (content.Length > 0 ? "\r\n内容：" + content : "") + (Data.ContainsKey("x") ? "\r\n截图坐标：" + Int("x") + ", " + Int("y") : "");
    }
}
