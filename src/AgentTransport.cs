/*
 * Talks to a cloud model service over HTTP and keeps a local JSON receipt for each agent task.
 * AgentTransport serializes request bodies, posts either a quote request or a paid job, polls the
 * job until it ends and then fetches its result. AgentTaskRecord writes the task's status,
 * reserved points, per-request receipts and an encrypted checkpoint to one file, rewriting it
 * after every change so an interrupted run can be inspected or resumed. HttpAgentBackend joins the
 * two, passing record callbacks into each job submission so a receipt is saved before the request
 * is sent and updated once a job id comes back.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Text;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Security.Principal;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Collections;

internal static class AgentTransport {
    static AgentTransport() {
        // Runs once, before AgentTransport is first used, and sets TLS 1.2 for the whole process
        // through the global ServicePointManager setting.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
    }

    private static JavaScriptSerializer Serializer() {
        // A new serializer is built on every call; bodies or responses longer than 12,000,000
        // characters make it throw.
        return new JavaScriptSerializer { MaxJsonLength = 12000000 };
    }

    /// <summary>
    /// Measures the request size that the quote is priced on, as the UTF-8 byte count of all
    /// message contents joined by newlines.
    /// </summary>
    internal static int TextBytes(List<object> messages) {
        // The leading empty entry adds one newline per message. For example, one message with
        // content "ab" joins to "\nab", which is 3 bytes, and an empty list gives 0.
        var texts = new List<string> { "" };
        var serializer = Serializer();
        foreach (object message in messages) {
            // Each message is round-tripped through JSON so that anonymous objects and
            // dictionaries can both be read by key.
            texts.Add(ComputerAgentWindow.Value(
                serializer.Deserialize<Dictionary<string, object>>(serializer.Serialize(message)), "content"));
        }
        return Encoding.UTF8.GetByteCount(string.Join("\n", texts.ToArray()));
    }

    internal static async Task<Dictionary<string, object>> Get(
            HttpClient client, string path, System.Threading.CancellationToken token) {
        using (HttpResponseMessage response = await client.GetAsync(path, token)) {
            return await Read(response);
        }
    }

    internal static async Task<Dictionary<string, object>> Post(
            HttpClient client,
            object body,
            bool quote,
            Dictionary<string, object> offer,
            System.Threading.CancellationToken token,
            Action<string> submitting = null,
            Action<string> accepted = null) {
        // Both paths are relative, so they resolve against the client's base address. A quote goes
        // to api/chat and a paid job goes to api/jobs.
        using (var message = new HttpRequestMessage(
                HttpMethod.Post, quote ? "api/chat" : "api/jobs")) {
            message.Content = new StringContent(
                Serializer().Serialize(body), Encoding.UTF8, "application/json");
            if (quote) {
                message.Headers.Add("X-Master-Quote", "1");
            } else {
                // The request id is created and reported through submitting before anything is
                // sent. This lets a receipt exist even if the send fails or its outcome is
                // unknown.
                string requestId = Guid.NewGuid().ToString();
                if (submitting != null) { submitting(requestId); }
                message.Headers.Add("X-Master-Task-Path", "/api/chat");
                // The offer returned by the quote supplies the price version and the maximum
                // points the server may charge for this job.
                message.Headers.Add("X-Master-Price-Version",
                    ComputerAgentWindow.Value(offer, "version"));
                message.Headers.Add("X-Master-Max-Points",
                    ComputerAgentWindow.Value(offer, "points"));
                message.Headers.Add("X-Master-Request-Id", requestId);
            }
            Dictionary<string, object> created;
            using (HttpResponseMessage response = await client.SendAsync(message, token)) {
                created = await Read(response);
            }
            // A quote returns the raw response. Only jobs go on to the id check and polling.
            if (quote) { return created; }
            string jobId = ComputerAgentWindow.Value(created, "id");
            Guid parsed;
            // Without a valid job id there is nothing to poll. The method throws instead of
            // resubmitting, so a paid job is never sent twice.
            if (!Guid.TryParse(jobId, out parsed)) {
                throw new Exception("无法确认云端任务编号，请检查账户中的云端任务，勿重复提交。");
            }
            if (accepted != null) { accepted(jobId); }
            var wait = Stopwatch.StartNew();
            // The state of the creation response is checked first, so a job that is already done
            // is fetched with no delay. After that the job is re-read every 1.5 seconds.
            while (true) {
                token.ThrowIfCancellationRequested();
                string state = ComputerAgentWindow.Value(created, "state");
                if (state == "done" || state == "rejected") {
                    // Both done and rejected end normally by fetching the result endpoint. Failed
                    // or interrupted states throw with the server's error text.
                    return await Get(client, "api/jobs/" + jobId + "/result", token);
                }
                if (state == "failed" || state == "interrupted") {
                    throw new Exception("云端任务未完成，请核对流水：" + ComputerAgentWindow.Value(created, "error"));
                }
                await Task.Delay(1500, token);
                created = await Get(client, "api/jobs/" + jobId, token);
                // The limit is checked after each fetch and before that response's state is looked
                // at. A run that passes five minutes throws and names the job id rather than
                // retrying.
                if (wait.Elapsed.TotalMinutes >= 5) {
                    throw new Exception("云端任务等待超过5分钟。不会自动重提，请在账户的云端任务查看 " + jobId);
                }
            }
        }
    }

    private static async Task<Dictionary<string, object>> Read(
            HttpResponseMessage response) {
        // The body is parsed before the status is checked, so an error response can supply its own
        // error field in the message.
        string text = await response.Content.ReadAsStringAsync();
        Dictionary<string, object> value;
        try {
            value = Serializer().Deserialize<Dictionary<string, object>>(text);
        } catch {
            throw new Exception("服务器未返回有效数据，请检查登录和网络。");
        }
        // A body that parses to null, such as the literal null, is rejected separately from an
        // unparsable one.
        if (value == null) {
            throw new Exception("服务器返回了空数据。");
        }
        if (!response.IsSuccessStatusCode) {
            throw new Exception(ComputerAgentWindow.Value(value, "error") +
                "（HTTP " + (int)response.StatusCode + "）；不会自动重试付费请求。");
        }
        return value;
    }
}

/// <summary>
/// One task's receipt file. Every mutator changes the in-memory dictionary and then calls Save, so
/// the file always reflects the last change.
/// </summary>
internal sealed class AgentTaskRecord {
    internal readonly string Id;
    /// <summary>
    /// This limit matches the 1 MiB file-size check in Open.
    /// </summary>
    private static readonly JavaScriptSerializer ReceiptJson =
        new JavaScriptSerializer { MaxJsonLength = 1048576 };
    private readonly string path;
    private readonly Dictionary<string, object> data;
    /// <summary>
    /// This same list object is stored under "requests" in data, so receipts added here are
    /// serialized with the record.
    /// </summary>
    private readonly List<object> requests = new List<object>();
    /// <summary>
    /// Guards the per-request receipts created by BindSubmission, whose delegates may run on
    /// parallel submissions.
    /// </summary>
    private readonly object requestGate = new object();
    /// <summary>
    /// Receipt for the main submission path. It is set by Submitting, filled by Accepted and marked
    /// answered by Step.
    /// </summary>
    private Dictionary<string, object> current;

    internal static string DefaultRoot {
        get {
            return Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),
                "DesignAssistant", "TaskRecords");
        }
    }
    internal long Reserved {
        // Convert is used because the stored number may come back from JSON as a different numeric
        // type.
        get { return Convert.ToInt64(data["reservedUpperBound"]); }
    }
    internal int Steps {
        get { return ComputerAgentWindow.Number(data, "steps"); }
    }
    internal bool Advanced {
        get { return ComputerAgentWindow.Value(data, "permission") == "advanced"; }
    }
    internal string WorkspacePath {
        get { return ComputerAgentWindow.Value(data, "workspace"); }
    }

    /// <summary>
    /// Gives each parallel submission its own captured receipt. Returned delegate creates it,
    /// accepted records the job id and received marks the answer. Accepted throws if it runs before
    /// submitting; received does nothing in that case.
    /// </summary>
    internal Action<string> BindSubmission(
            out Action<string> accepted, out Action received) {
        Dictionary<string, object> request = null;
        accepted = delegate(string id) {
            lock (requestGate) {
                if (request == null) {
                    throw new InvalidOperationException("Missing child request receipt");
                }
                request["cloudJobId"] = id;
                request["state"] = "accepted_result_unverified";
                Save();
            }
        };
        received = delegate() {
            lock (requestGate) {
                if (request != null) {
                    request["state"] = "response_received";
                    Save();
                }
            }
        };
        return delegate(string id) {
            lock (requestGate) {
                request = new Dictionary<string, object> {
                    { "requestId", id },
                    { "submittedAtUtc", DateTime.UtcNow.ToString("o") },
                    { "state", "submission_unknown" }
                };
                requests.Add(request);
                Save();
            }
        };
    }

    internal AgentTaskRecord(string root, bool advanced) {
        // A fresh GUID names both the record and its file. The initial Save writes the file before
        // any request is made.
        Id = Guid.NewGuid().ToString();
        Directory.CreateDirectory(root);
        path = Path.Combine(root, Id + ".json");
        data = new Dictionary<string, object> {
            { "schemaVersion", 1 }, { "id", Id },
            { "createdAtUtc", DateTime.UtcNow.ToString("o") },
            { "status", "running" },
            { "permission", advanced ? "advanced" : "normal" },
            { "reservedUpperBound", 0 }, { "steps", 0 },
            { "requests", requests },
            { "billingNote", "预扣上限不是实际扣费；请以服务端账本为准。中断后不会自动重放任务。" }
        };
        Save();
    }

    private AgentTaskRecord(string path, Dictionary<string, object> existing) {
        this.path = path;
        data = existing;
        Id = ComputerAgentWindow.Value(data, "id");
        // The loaded requests are copied into this instance's list and the entry is replaced.
        // Later receipts then land in the serialized data whatever collection type the
        // deserializer produced.
        var stored = (IEnumerable)data["requests"];
        foreach (object request in stored) { requests.Add(request); }
        data["requests"] = requests;
    }

    internal static AgentTaskRecord Open(string root, string id) {
        Guid parsed;
        // Only the hyphenated GUID form is accepted. The file name is built from the parsed GUID,
        // not the raw input.
        if (!Guid.TryParseExact(id, "D", out parsed)) { throw new Exception("任务编号无效。"); }
        var file = new FileInfo(Path.Combine(root, parsed + ".json"));
        // Missing files, files over 1 MiB and reparse points are refused before anything is read.
        if (!file.Exists || file.Length > 1048576 ||
                (file.Attributes & FileAttributes.ReparsePoint) != 0) {
            throw new Exception("任务记录不可读。");
        }
        Dictionary<string, object> value = ReceiptJson.Deserialize<
            Dictionary<string, object>>(File.ReadAllText(file.FullName));
        // The id stored inside the file must match its file name, and the record must pass
        // CanResume.
        if (ComputerAgentWindow.Value(value, "id") != parsed.ToString() || !CanResume(value)) {
            throw new Exception("该任务没有可续跑的检查点。");
        }
        return new AgentTaskRecord(file.FullName, value);
    }

    internal static bool CanResume(Dictionary<string, object> value) {
        string status = ComputerAgentWindow.Value(value, "status");
        // A record is resumable only if it is not completed or at its limit, holds a checkpoint,
        // and has no checkpoint write marked pending.
        return status != "completed" && status != "limit" &&
            ComputerAgentWindow.Value(value, "checkpoint").Length > 0 &&
            ComputerAgentWindow.Value(value, "checkpointPending") != "True";
    }

    internal Dictionary<string, object> ReadCheckpoint() {
        byte[] protectedBytes = Convert.FromBase64String(
            ComputerAgentWindow.Value(data, "checkpoint"));
        // The record id is the entropy for the current-user protection, so a checkpoint only
        // decrypts for the same Windows user and the same record.
        byte[] bytes = ProtectedData.Unprotect(
            protectedBytes, Encoding.UTF8.GetBytes(Id), DataProtectionScope.CurrentUser);
        return ReceiptJson.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(bytes));
    }
    internal void SaveCheckpoint(object state) {
        byte[] bytes = Encoding.UTF8.GetBytes(ReceiptJson.Serialize(state));
        data["checkpoint"] = Convert.ToBase64String(ProtectedData.Protect(
            bytes, Encoding.UTF8.GetBytes(Id), DataProtectionScope.CurrentUser));
        // A successful save clears the pending flag that MarkCheckpointPending sets. While that
        // flag is set, CanResume rejects the record.
        data["checkpointPending"] = false;
        Save();
    }
    internal void MarkCheckpointPending() {
        data["checkpointPending"] = true;
        Save();
    }
    internal void Reserve(long points) {
        // The reservation is a running upper bound, not a charge. For example, reserving 120 and
        // then 80 on a new record stores 200.
        data["reservedUpperBound"] = Reserved + points; Save();
    }
    internal void Submitting(string id) {
        current = new Dictionary<string, object> { { "requestId", id },
            { "submittedAtUtc", DateTime.UtcNow.ToString("o") }, { "state", "submission_unknown" } };
        requests.Add(current);
        Save();
    }
    internal void Accepted(string id) {
        if (current == null) { throw new InvalidOperationException("Missing request receipt"); }
        current["cloudJobId"] = id; current["state"] = "accepted_result_unverified"; Save();
    }
    internal void Step(int step, string kind) {
        data["steps"] = step; data["lastActionKind"] = kind;
        // Completing a step also marks the latest main receipt as having received its response.
        if (current != null) { current["state"] = "response_received"; }
        Save();
    }
    internal void Stage(string status) { data["status"] = status; Save(); }
    internal void SetPermission(bool advanced) {
        data["permission"] = advanced ? "advanced" : "normal";
        Save();
    }
    internal void Workspace(string workspace) { data["workspace"] = workspace; Save(); }
    internal void Artifacts(List<Dictionary<string, object>> artifacts) {
        data["artifacts"] = artifacts;
        // With no artifact files, the result is recorded as observed on screen only.
        data["verification"] = artifacts.Count > 0 ? "local_files_checked" : "screen_observed";
        Save();
    }
    internal void Finish(string status) {
        data["status"] = status; data["finishedAtUtc"] = DateTime.UtcNow.ToString("o"); Save();
    }

    private void Save() {
        data["updatedAtUtc"] = DateTime.UtcNow.ToString("o");
        byte[] bytes = Encoding.UTF8.GetBytes(ReceiptJson.Serialize(data));
        string temp = path + ".tmp";
        // The record is written to a temp file and flushed to disk, then swapped in. This way a
        // crash leaves either the old or the new file, not a partial one.
        using (var file = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None)) {
            file.Write(bytes, 0, bytes.Length); file.Flush(true);
        }
        // File.Replace needs an existing target, so the first save moves the temp file into place
        // instead.
        if (File.Exists(path)) { File.Replace(temp, path, null); } else { File.Move(temp, path); }
    }
}

// 云端模型：每步先报价（按消息字节数和是否附图），再带着报价提交作业并等待结果。
internal sealed class HttpAgentBackend : IAgentBackend {
    private readonly HttpClient client;
    private readonly AgentTaskRecord record;

    internal HttpAgentBackend(HttpClient client, AgentTaskRecord record) {
        this.client = client; this.record = record;
    }

    public Task<Dictionary<string, object>> Quote(
            List<object> messages, bool image, System.Threading.CancellationToken token) {
        // The quote carries only the text byte count and whether an image is attached, never the
        // messages themselves.
        return AgentTransport.Post(client,
            new { textBytes = AgentTransport.TextBytes(messages), image }, true, null, token);
    }

    public Task<Dictionary<string, object>> Submit(List<object> messages, AgentObservation observation,
            Dictionary<string, object> quote, System.Threading.CancellationToken token) {
        // The quote is passed as the offer whose version and points go into the job headers. The
        // record's main receipt callbacks track this submission.
        return AgentTransport.Post(client, new {
            messages, image = observation == null ? null : observation.Image
        }, false, quote, token, record.Submitting, record.Accepted);
    }

    // 并行子任务各有自己的回执，互不覆盖。
    internal async Task<Dictionary<string, object>> SubmitReview(List<object> messages,
            Dictionary<string, object> quote, System.Threading.CancellationToken token) {
        Action<string> accepted; Action received;
        Action<string> submitting = record.BindSubmission(out accepted, out received);
        var response = await AgentTransport.Post(client, new {
            messages, image = (string)null
        }, false, quote, token, submitting, accepted);
        // This runs only when Post returns normally. If it throws, the receipt keeps its earlier
        // state.
        received();
        return response;
    }
}
