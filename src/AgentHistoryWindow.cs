/*
 * Supports a local agent's task records with two dialogs and a path helper. AgentQuestionWindow
 * asks the user for more input and exposes the reply as a task that ends with text, with null, or
 * as cancelled. AgentHistoryWindow reads the newest JSON records from a folder, validates each one
 * and lists it. For each row it keeps a four-element array in the item's Tag, and the buttons read
 * from that array. Resuming sets ResumeId and closes with OK, and the cloud check passes the
 * record's job ids to a function the caller supplies. AgentPaths places per-task GUID folders
 * under the user's documents folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal sealed class AgentQuestionWindow : Form {
    /// <summary>
    /// The source resolves only once and later TrySet calls are ignored, so the first of send,
    /// cancel, close or CancelFromToken decides the answer.
    /// </summary>
    private readonly TaskCompletionSource<string> answer=new TaskCompletionSource<string>();
    internal Task<string> Answer { get { return answer.Task; } }
    internal AgentQuestionWindow(string question) {
        Text="小助理需要你的补充"; Size=new Size(600,420); MinimumSize=new Size(480,360); StartPosition=FormStartPosition.CenterScreen;
        Font=new Font("Microsoft YaHei UI",9F);
        TableLayoutPanel root=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(18),ColumnCount=1,RowCount=4};
        root.RowStyles.Add(new RowStyle(SizeType.Percent,45F)); root.RowStyles.Add(new RowStyle(SizeType.Absolute,44F));
        root.RowStyles.Add(new RowStyle(SizeType.Percent,55F)); root.RowStyles.Add(new RowStyle(SizeType.Absolute,44F));
        TextBox q=new TextBox{Multiline=true,ReadOnly=true,Dock=DockStyle.Fill,ScrollBars=ScrollBars.Vertical,Text=question};
        Label note=new Label{Dock=DockStyle.Fill,Text="可以先在其他软件中完成手动操作，再回来继续。不要在此填写密码、验证码或密钥。"};
        TextBox input=new TextBox{Multiline=true,Dock=DockStyle.Fill,MaxLength=2000,ScrollBars=ScrollBars.Vertical};
        FlowLayoutPanel buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft};
        Button cancel=new Button{Text="结束任务",AutoSize=true};
        Button send=new Button{Text="继续任务",AutoSize=true};
        buttons.Controls.AddRange(new Control[]{send,cancel});
        // Empty or whitespace input still means continue and yields a fixed message asking the
        // agent to look at the screen again; other input is trimmed. The FormClosed handler that
        // Close then raises cannot overwrite the result.
        send.Click+=delegate { answer.TrySetResult(String.IsNullOrWhiteSpace(input.Text) ? "已完成所需的手动操作，请重新观察屏幕继续。" : input.Text.Trim()); Close(); };
        cancel.Click+=delegate { answer.TrySetResult(null); Close(); };
        // Closing from the title bar gives null, the same result as the cancel button.
        FormClosed+=delegate { answer.TrySetResult(null); };
        root.Controls.Add(q,0,0); root.Controls.Add(note,0,1); root.Controls.Add(input,0,2); root.Controls.Add(buttons,0,3); Controls.Add(root);
        Shown+=delegate { input.Focus(); };
    }
    /// <summary>
    /// BeginInvoke moves the cancellation and Close onto the window's UI thread. Nothing happens if
    /// the window is disposed or has no handle, and an InvalidOperationException from a close
    /// racing with this call is swallowed.
    /// </summary>
    internal void CancelFromToken() {
        if (!IsDisposed && IsHandleCreated) { try { BeginInvoke(new Action(delegate { answer.TrySetCanceled(); Close(); })); } catch (InvalidOperationException) { } }
    }
}

internal sealed class AgentHistoryWindow : Form {
    private readonly ListView list=new ListView{Dock=DockStyle.Fill,View=View.Details,FullRowSelect=true,MultiSelect=false,HideSelection=false};
    private readonly TextBox detail=new TextBox{Dock=DockStyle.Fill,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical};
    /// <summary>
    /// Status strings that are missing from this map leave the label null, and the list then shows
    /// the unknown-state text.
    /// </summary>
    private readonly string root; private readonly string active; private readonly Dictionary<string,string> labels=new Dictionary<string,string>{{"running","未正常结束，需核对"},{"paused","已暂停或已中断"},{"waiting_user","等待补充或已中断"},{"completed","已完成"},{"stopped","已停止"},{"failed","失败"},{"limit","达到步数上限"},{"needs_input","需要补充"},{"cancelled","已取消"}};
    /// <summary>
    /// Only the resume button sets this, copying the selected row's id column; otherwise it stays
    /// null.
    /// </summary>
    internal string ResumeId { get; private set; }
    /// <summary>
    /// When inspect is null the cloud-check button starts disabled. allowResume must be true before
    /// any row can enable resume.
    /// </summary>
    internal AgentHistoryWindow(string root,string active,Func<IList<string>,CancellationToken,Task<string>> inspect=null,bool allowResume=false) {
        this.root=root; this.active=active; Text="任务历史 · 设计师小助理"; Size=new Size(880,650); MinimumSize=new Size(650,480); StartPosition=FormStartPosition.CenterScreen; Font=new Font("Microsoft YaHei UI",9F);
        TableLayoutPanel layout=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(14),RowCount=4,ColumnCount=1};
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute,46F)); layout.RowStyles.Add(new RowStyle(SizeType.Percent,48F));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent,52F)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute,72F));
        layout.Controls.Add(new Label{Dock=DockStyle.Fill,Text="仅显示本机任务记录。累计预扣上限并非实际扣费；中断记录不会自动重放。云端结果与扣费请在登录账号的任务和流水中核对。"},0,0);
        list.Columns.Add("开始时间",150); list.Columns.Add("状态",165); list.Columns.Add("步数",50); list.Columns.Add("预扣上限",85); list.Columns.Add("本机任务编号",280);
        layout.Controls.Add(list,0,1); layout.Controls.Add(detail,0,2);
        FlowLayoutPanel commands=new FlowLayoutPanel{Dock=DockStyle.Fill}; Button refresh=new Button{Text="刷新",AutoSize=true},openFolder=new Button{Text="打开记录目录",AutoSize=true},export=new Button{Text="导出所选记录",AutoSize=true},openWorkspace=new Button{Text="打开作品目录",AutoSize=true}; Button resume=new Button{Text="从检查点继续",AutoSize=true,Enabled=false};
        commands.Controls.AddRange(new Control[]{refresh,openFolder,export,openWorkspace,resume}); layout.Controls.Add(commands,0,3); Controls.Add(layout);
        // Closing with DialogResult.OK lets a caller of ShowDialog detect the resume and read
        // ResumeId.
        resume.Click+=delegate { if(!resume.Enabled || list.SelectedItems.Count!=1){return;} ResumeId=list.SelectedItems[0].SubItems[4].Text; DialogResult=DialogResult.OK; Close(); };
        // Closing the window cancels the token given to an inspect call that is still running; the
        // resulting OperationCanceledException is swallowed below.
        var inspectButton=new Button{Text="核对云端状态",AutoSize=true,Enabled=inspect!=null}; commands.Controls.Add(inspectButton); var stopQuery=new CancellationTokenSource(); FormClosed+=delegate { stopQuery.Cancel(); };
        inspectButton.Click+=async delegate { if(list.SelectedItems.Count!=1){return;}
            inspectButton.Enabled=false;
            try {
                // Tag[0] holds the record re-serialized without its checkpoint, so it is parsed
                // again here to reach the requests.
                Dictionary<string,object> data=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>((string)((object[])list.SelectedItems[0].Tag)[0]);
                List<string> jobs=new List<string>(); object requests;
                // Requests with an empty or missing cloudJobId are skipped.
                if(data.TryGetValue("requests",out requests) && requests is System.Collections.IEnumerable) { foreach(object item in (System.Collections.IEnumerable)requests){ var record=item as Dictionary<string,object>; string job=ComputerAgentWindow.Value(record,"cloudJobId"); if(!String.IsNullOrEmpty(job)){ jobs.Add(job); } } }
                // After reversing, the last-recorded request's job comes first.
                jobs.Reverse();
                // This message reaches the detail box through the general catch below, and inspect
                // is never called.
                if(jobs.Count==0){ throw new Exception("记录未保存云端任务编号。请到账号任务和流水中核对请求编号，勿重复提交。"); }
                string result=await inspect(jobs,stopQuery.Token);
                // The window may have closed while the await was pending, so its controls are
                // touched only if it is not disposed.
                if(!IsDisposed){ detail.Text=result; }
            } catch(OperationCanceledException) {
            } catch(Exception ex) { if(!IsDisposed){ detail.Text="核对失败："+ex.Message+"\r\n查询失败不代表云端没有接受任务，不会自动重新提交。"; } }
            finally { if(!IsDisposed){ inspectButton.Enabled=true; } }
        };
        refresh.Click+=delegate { LoadRecords(); };
        // Creating the directory first lets the folder open even before any record exists.
        openFolder.Click+=delegate { try { Directory.CreateDirectory(root); Process.Start(new ProcessStartInfo(root){UseShellExecute=true}); } catch(Exception ex) { MessageBox.Show(this,ex.Message); } };
        // Tag layout: [0] JSON without checkpoint, [1] workspace path, [2] description text, [3]
        // resumable flag.
        list.SelectedIndexChanged+=delegate { detail.Text=list.SelectedItems.Count==1 ? (string)((object[])list.SelectedItems[0].Tag)[2] : ""; resume.Enabled=allowResume && list.SelectedItems.Count==1 && (bool)((object[])list.SelectedItems[0].Tag)[3]; };
        // The export writes the checkpoint-free JSON as UTF-8 without a byte-order mark, and the
        // default file name is the record id plus .json.
        export.Click+=delegate { if(list.SelectedItems.Count!=1) {return;} using(SaveFileDialog dialog=new SaveFileDialog{Filter="JSON记录|*.json",FileName=list.SelectedItems[0].SubItems[4].Text+".json"}) { if(dialog.ShowDialog(this)==DialogResult.OK) { try { File.WriteAllText(dialog.FileName,(string)((object[])list.SelectedItems[0].Tag)[0],new UTF8Encoding(false)); } catch(Exception ex) { MessageBox.Show(this,ex.Message); } } } };
        // The appended separator makes the prefix test exact: with root ...\任务, a path such as
        // ...\任务2\x fails, while ...\任务\<id> passes; the comparison ignores case.
        openWorkspace.Click+=delegate { if(list.SelectedItems.Count!=1) {return;} string path=(string)((object[])list.SelectedItems[0].Tag)[1]; try { if(String.IsNullOrEmpty(path)||!Directory.Exists(path)) {throw new Exception("此任务没有可打开的作品目录。");} string baseDir=AgentPaths.Workspaces.TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar; if(!Path.GetFullPath(path).StartsWith(baseDir,StringComparison.OrdinalIgnoreCase)) {throw new Exception("记录中的作品目录不在本产品任务目录内。");} Process.Start(new ProcessStartInfo(path){UseShellExecute=true}); } catch(Exception ex) {MessageBox.Show(this,ex.Message);} };
        LoadRecords();
    }
    /// <summary>
    /// The list and detail are cleared first, and a missing root simply leaves both empty.
    /// </summary>
    private void LoadRecords() {
        list.Items.Clear(); detail.Clear(); if(!Directory.Exists(root)) {return;}
        int bad=0;
        // Only the 200 most recently written files are read; older ones are not listed.
        foreach(FileInfo file in new DirectoryInfo(root).EnumerateFiles("*.json").OrderByDescending(f=>f.LastWriteTimeUtc).Take(200)) {
            try {
                // Files over 1048576 bytes count as bad, and the serializer limit below uses the
                // same number.
                if(file.Length > 1048576) { throw new Exception(); }
                string json=File.ReadAllText(file.FullName);
                JavaScriptSerializer serializer=new JavaScriptSerializer { MaxJsonLength=1048576 };
                Dictionary<string,object> data=serializer.Deserialize<Dictionary<string,object>>(json);
                string id=ComputerAgentWindow.Value(data,"id"); Guid parsedId;
                // The id must parse as a GUID and the file name must equal id + ".json" (case
                // ignored); copied or renamed files are counted as bad.
                if(!Guid.TryParse(id,out parsedId) || !file.Name.Equals(id+".json",StringComparison.OrdinalIgnoreCase)) { throw new Exception(); }
                string state=ComputerAgentWindow.Value(data,"status"); string label;
                labels.TryGetValue(state,out label);
                // For completed records, two known verification values give more specific labels;
                // any other value keeps the mapped label.
                if(state=="completed") {
                    string verification=ComputerAgentWindow.Value(data,"verification");
                    if(verification=="local_files_checked") { label="完成（本机文件检查）"; }
                    else if(verification=="screen_observed") { label="完成（屏幕观察）"; }
                }
                // The task that is currently active gets a live label based on waiting_user,
                // paused or otherwise running, replacing the stored mapping.
                if(id==active) { label=state=="waiting_user"?"等待你的补充":state=="paused"?"已暂停":"正在执行"; }
                string displayTime; DateTime created;
                // A missing or unparseable createdAtUtc shows fallback text; a parsed value is
                // shown in local time.
                if(!DateTime.TryParse(ComputerAgentWindow.Value(data,"createdAtUtc"),out created)) { displayTime="时间未知"; }
                else { displayTime=created.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"); }
                ListViewItem item=new ListViewItem(new[] { displayTime, label??"未知状态", ComputerAgentWindow.Value(data,"steps"), ComputerAgentWindow.Value(data,"reservedUpperBound"), id });
                // Resumability is judged on the full record. The checkpoint is then removed so it
                // is kept out of the row's JSON, the export and the details.
                bool resumable=AgentTaskRecord.CanResume(data);
                data.Remove("checkpoint");
                item.Tag=new object[] { serializer.Serialize(data), ComputerAgentWindow.Value(data,"workspace"), Describe(data,label??"未知状态"), resumable }; list.Items.Add(item);
            } catch { bad++; }
        }
        // Skipped files are only counted, and the files are left in place on disk.
        if(bad>0) { detail.Text="有"+bad+"条损坏或过大的记录未加载。原文件保留，可从记录目录检查。"; }
        // The newest valid record is selected.
        if(list.Items.Count>0) { list.Items[0].Selected=true; }
    }
    /// <summary>
    /// Builds the plain-text detail. It shows status, id, the summed reserve, steps and workspace,
    /// then one line per artifact and a block per request with its id, cloud job and local state,
    /// and ends with a note.
    /// </summary>
    private static string Describe(Dictionary<string,object> data,string state) {
        StringBuilder text=new StringBuilder();
        text.AppendLine("状态："+state);
        text.AppendLine("本机任务："+ComputerAgentWindow.Value(data,"id"));
        text.AppendLine("任务累计积分不设上限；各步预扣上限合计："+ComputerAgentWindow.Value(data,"reservedUpperBound")+"积分（实际扣费以账本为准）");
        text.AppendLine("已处理步骤："+ComputerAgentWindow.Value(data,"steps"));
        text.AppendLine("作品目录："+ComputerAgentWindow.Value(data,"workspace"));
        object files;
        if(data.TryGetValue("artifacts",out files) && files is System.Collections.IEnumerable) { foreach(object raw in (System.Collections.IEnumerable)files) { var item=raw as Dictionary<string,object>; text.AppendLine("产物："+ComputerAgentWindow.Value(item,"name")+"；"+ComputerAgentWindow.Value(item,"bytes")+"字节；检查："+ComputerAgentWindow.Value(item,"verification")); } }
        text.AppendLine(); text.AppendLine("云端请求记录：");
        object requests;
        if(data.TryGetValue("requests",out requests) && requests is System.Collections.IEnumerable) { foreach(object raw in (System.Collections.IEnumerable)requests) { var item=raw as Dictionary<string,object>; text.AppendLine("请求："+ComputerAgentWindow.Value(item,"requestId")); text.AppendLine("云端作业："+ComputerAgentWindow.Value(item,"cloudJobId")); text.AppendLine("本机记录状态："+ComputerAgentWindow.Value(item,"state")); text.AppendLine(); } }
        text.AppendLine("中断任务不会自动重放。可点击核对云端状态；云端推理完成不代表本机动作已执行。");
        return text.ToString();
    }
}

internal static class AgentPaths {
    /// <summary>
    /// Recomputed on each access from the Personal special folder plus two fixed segments.
    /// </summary>
    internal static string Workspaces { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),"设计师小助理","任务"); } }
    /// <summary>
    /// True only for a rooted path whose parent is Workspaces and whose last segment is a GUID. For
    /// example, Workspaces\&lt;guid&gt;\ is accepted, but Workspaces\&lt;guid&gt;\sub and a
    /// relative path are rejected; any exception gives false.
    /// </summary>
    internal static bool IsWorkspace(string path) {
        try {
            if(String.IsNullOrEmpty(path) || !Path.IsPathRooted(path)) { return false; }
            string full=Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
            Guid id;
            return Path.GetDirectoryName(full).Equals(Path.GetFullPath(Workspaces).TrimEnd(Path.DirectorySeparatorChar),StringComparison.OrdinalIgnoreCase) && Guid.TryParse(Path.GetFileName(full),out id);
        } catch { return false; }
    }
    /// <summary>
    /// Requiring a GUID keeps the id from adding extra path segments. CreateDirectory leaves an
    /// existing folder as it is and returns its path.
    /// </summary>
    internal static string CreateWorkspace(string id) {
        Guid parsed;
        if(!Guid.TryParse(id,out parsed)) { throw new Exception("任务编号无效。"); }
        string path=Path.Combine(Workspaces,id);
        Directory.CreateDirectory(path);
        return path;
    }
}
