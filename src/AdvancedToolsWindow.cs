/*
 * Checks the optional sandbox and the file-acceptance tools, lets the user pick, reset or download
 * each tool, and previews a rendered sample file. The constructor builds a header, a sandbox row,
 * one row per tool and a footer, and every button it creates goes through Run. Run uses the busy
 * flag so only one action runs at a time, and disables all buttons until that action finishes.
 * RefreshTools probes the tools concurrently and writes each result into its readout box. The
 * lifetime token is cancelled when the window closes, so probes and renders in progress can stop.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class AdvancedToolsWindow : Form {
    /// <summary>
    /// Maps each tool to its detail box. RefreshTool indexes this map directly, so any tool it is
    /// given must have been added in the constructor loop.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<AdvancedTool, TextBox> readouts = new System.Collections.Generic.Dictionary<AdvancedTool, TextBox>();
    /// <summary>
    /// Holds every button made by ActionButton, so Run can disable and re-enable them all together.
    /// </summary>
    private readonly System.Collections.Generic.List<Button> actions = new System.Collections.Generic.List<Button>();
    private readonly TextBox sandbox = new TextBox { ReadOnly = true, Multiline = true, Dock = DockStyle.Fill, BorderStyle = BorderStyle.None };
    private readonly Label message = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
    private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
    /// <summary>
    /// Re-entrancy guard for Run. It is only touched on the UI thread, because the awaits here
    /// resume on the form's context.
    /// </summary>
    private bool busy;

    internal AdvancedToolsWindow() {
        Text = "高级功能检查 · 设计师小助理";
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Microsoft YaHei UI", 9F);
        AutoScaleMode = AutoScaleMode.Font;
        Size = new Size(820, 534);
        MinimumSize = new Size(730, 500);
        BackColor = Color.White;
        var root = new TableLayoutPanel {
            Dock = DockStyle.Fill,
            Padding = new Padding(18),
            ColumnCount = 1,
            RowCount = 6,
            AutoScroll = true
        };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));
        // These four rows hold the sandbox row and the tool rows at indexes 2–4. The footer goes
        // into row 5.
        for (var index = 0; index < 4; index++) root.RowStyles.Add(new RowStyle(SizeType.Absolute, 81F));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
        root.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "检查任务沙盒和成品验收组件。手动选择的路径只保存在当前 Windows 用户下。", TextAlign = ContentAlignment.MiddleLeft }, 0, 0);

        var sandboxRow = Row("隔离运行命令", sandbox);
        ActionButton(sandboxRow, "Windows 功能", () => { Launch(Path.Combine(Environment.SystemDirectory, "OptionalFeatures.exe")); return Task.FromResult(0); });
        ActionButton(sandboxRow, "启用说明", () => { Launch("https://learn.microsoft.com/zh-cn/windows/security/application-security/application-isolation/windows-sandbox/windows-sandbox-install"); return Task.FromResult(0); });
        root.Controls.Add(sandboxRow, 0, 1);
        // Tool rows start after the header (row 0) and the sandbox row (row 1).
        var line = 2;
        foreach (var tool in AdvancedTool.All) {
            var detail = new TextBox { ReadOnly = true, Multiline = true, Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, ScrollBars = ScrollBars.Vertical };
            readouts.Add(tool, detail);
            var row = Row(tool.Title, detail);
            ActionButton(row, "选择文件", () => Choose(tool));
            // Save(null) clears the manual choice, so Resolve falls back to automatic detection on
            // the re-check that follows.
            ActionButton(row, "恢复自动", () => { tool.Save(null); return RefreshTools(); });
            ActionButton(row, "下载", () => { Launch(tool.Download); return Task.FromResult(0); });
            root.Controls.Add(row, 0, line++);
        }

        var footer = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1 };
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        footer.Controls.Add(message, 0, 0);
        ActionButton(footer, "测试示例文件", TryFile, 1);
        ActionButton(footer, "重新检查", RefreshTools, 2);
        root.Controls.Add(footer, 0, 5);
        Controls.Add(root);
        // The first check runs through Run, so the buttons stay disabled until it finishes.
        Shown += async (sender, args) => await Run(RefreshTools);
        FormClosed += (sender, args) => lifetime.Cancel();
    }

    private static TableLayoutPanel Row(string title, TextBox detail) {
        var row = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 2, Margin = new Padding(0, 0, 0, 6) };
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        for (var index = 0; index < 3; index++) row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        row.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
        row.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        row.Controls.Add(new Label { Text = title, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold) }, 0, 0);
        row.Controls.Add(detail, 0, 1);
        row.SetColumnSpan(detail, 4);
        return row;
    }

    /// <summary>
    /// A negative column puts the button after the controls already in the row. A Row starts with
    /// its title and detail box (Count 2), so successive buttons land in columns 1, 2 and 3 of row
    /// 0. The footer passes its columns explicitly.
    /// </summary>
    private void ActionButton(TableLayoutPanel row, string text, Func<Task> action, int column = -1, int line = 0) {
        if (column < 0) column = row.Controls.Count - 1;
        var button = new Button { Text = text, AutoSize = true, Margin = new Padding(4, 0, 0, 3) };
        actions.Add(button);
        row.Controls.Add(button, column, line);
        button.Click += async (sender, args) => await Run(action);
    }

    /// <summary>
    /// Clicks that arrive while busy are dropped, not queued. Cancellation ends silently. Any other
    /// failure is shown in the message label unless the form is already disposed.
    /// </summary>
    private async Task Run(Func<Task> action) {
        if (busy) return;
        busy = true;
        foreach (var button in actions) button.Enabled = false;
        try {
            await action();
        } catch(OperationCanceledException) {
        } catch(Exception exception) {
            if (!IsDisposed) message.Text = exception.Message;
        } finally {
            busy = false;
            if (!IsDisposed) foreach (var button in actions) button.Enabled = true;
        }
    }

    private static void Launch(string target) {
        // Shell execution lets one helper open both an executable path and a web address. The
        // using block only releases the process handle and does not wait for the process to exit.
        using (var process = Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })) { }
    }

    /// <summary>
    /// The dialog filter allows only the tool's exact file name. Probe runs before Save, so a file
    /// that fails its probe throws into Run and is never stored.
    /// </summary>
    private async Task Choose(AdvancedTool tool) {
        using (var dialog = new OpenFileDialog { Title = "选择 " + tool.FileName, Filter = tool.FileName + "|" + tool.FileName, CheckFileExists = true, RestoreDirectory = true }) {
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            message.Text = "正在检查所选工具…";
            await tool.Probe(dialog.FileName, lifetime.Token);
            // Stops the save if the window closed while the probe was running.
            lifetime.Token.ThrowIfCancellationRequested();
            tool.Save(dialog.FileName);
            await RefreshTools();
        }
    }

    /// <summary>
    /// All three probes are started before any await, so they run at the same time. The later
    /// IsDisposed check covers the window closing during that wait.
    /// </summary>
    private async Task RefreshTools() {
        sandbox.Text = AgentIsolation.Available ? "已检测到 Windows Sandbox。实际启动取决于系统虚拟化配置。" : "未检测到 Windows Sandbox。请打开 Windows 功能启用后按提示重启。";
        message.Text = "正在检查验收组件…";
        var poppler = RefreshTool(AdvancedTool.Poppler);
        var office = RefreshTool(AdvancedTool.Office);
        var video = RefreshTool(AdvancedTool.Video);
        await Task.WhenAll(poppler, office, video);
        if (IsDisposed) return;
        // An Office tool that is ready is still reported as incomplete without Poppler, because
        // PPT/Word acceptance also needs Poppler. The text replaces what RefreshTool wrote for
        // Office.
        if(office.Result && !poppler.Result)readouts[AdvancedTool.Office].Text="LibreOffice 已就绪，PPT / Word 验收还需要可用的 Poppler。" + Environment.NewLine + AdvancedTool.Office.Resolve();
        message.Text = "检查完成。可用示例文件验证实际渲染。";
    }

    /// <summary>
    /// With no resolved path, the state depends on Configured: empty means nothing was found,
    /// otherwise the saved file is gone. Cancellation is rethrown so Run ends quietly. Other probe
    /// failures become text, and the method returns false.
    /// </summary>
    private async Task<bool> RefreshTool(AdvancedTool tool) {
        var detail = readouts[tool];
        var path = tool.Resolve();
        var ready = false;
        var state = path == null ? string.IsNullOrEmpty(tool.Configured) ? "未找到组件" : "原先选择的文件已不可用" : null;
        if (path != null) {
            try {
                state = "已通过启动检查 · " + await tool.Probe(path, lifetime.Token);
                ready = true;
            } catch(OperationCanceledException) {
                throw;
            } catch(Exception exception) {
                state = "组件启动失败 · " + exception.Message;
            }
        }
        // The second line shows the resolved path, or the tool's help text when nothing resolved.
        if (!IsDisposed) detail.Text = state + Environment.NewLine + (path ?? tool.Help);
        return ready;
    }

    /// <summary>
    /// Renders page or frame 1 on a thread pool thread with the window's token, so the dialog stays
    /// responsive and stops when the window closes.
    /// </summary>
    private async Task TryFile() {
        using (var dialog = new OpenFileDialog { Title = "选择用于本机验收的示例文件", Filter = "支持的文件|*.pdf;*.pptx;*.docx;*.mp4;*.mov;*.m4v;*.webm;*.png;*.jpg;*.jpeg;*.bmp;*.gif", CheckFileExists = true, RestoreDirectory = true }) {
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            message.Text = "正在使用总助的实际验收流程渲染第 1 页或首帧…";
            var path = dialog.FileName;
            var token = lifetime.Token;
            var observation = await Task.Run(() => AgentVisualReview.Render(Path.GetDirectoryName(path), Path.GetFileName(path), 1, token), token);
            if (IsDisposed) return;
            // Image is treated as a data URL, and only the part after the first comma is
            // base64-decoded. If there is no comma, IndexOf gives -1, so the whole string is
            // decoded.
            using (var stream = new MemoryStream(Convert.FromBase64String(observation.Image.Substring(observation.Image.IndexOf(',') + 1))))
            using (var image = Image.FromStream(stream))
            using (var window = new Form { Text = "验收预览 · " + Path.GetFileName(dialog.FileName), StartPosition = FormStartPosition.CenterParent, Size = new Size(820, 560), ShowInTaskbar = false })
            using (var picture = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, Image = image, BackColor = Color.FromArgb(36, 39, 45) }) {
                window.Controls.Add(picture);
                window.ShowDialog(this);
            }
            // This runs only after the modal preview closes and its image and window have been
            // disposed.
            message.Text = "渲染通过 " + observation.Width + " × " + observation.Height + "。";
        }
    }
}
