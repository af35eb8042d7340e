using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

// 视觉验收：把作品目录中的图片、PDF、PPT/Word 或视频渲染成一张真实画面，并记下所渲染版本的 SHA-256。
// 渲染在临时目录里的副本上进行（LibreOffice 的锁文件、独立配置都不落在作品目录），结束后删除。
internal static class AgentVisualReview {
  private static readonly Regex Images = new Regex(@"(?i)^\.(png|jpe?g|bmp|gif)$"), Videos = new Regex(@"(?i)^\.(mp4|mov|m4v|webm)$"), Office = new Regex(@"(?i)^\.(pptx|docx)$");
  internal static bool CanRender(string extension) { extension = extension ?? ""; return Images.IsMatch(extension) || Videos.IsMatch(extension) || Office.IsMatch(extension) || extension.Equals(".pdf", StringComparison.OrdinalIgnoreCase); }

  internal static Task<AgentObservation> Render(string workspace, string path, int page, CancellationToken token) { return Task.Run(() => Draw(workspace, path, page, token), token); }
  private static async Task<AgentObservation> Draw(string workspace, string path, int page, CancellationToken token) {
    string full = AgentLocalTools.WorkspacePath(workspace, path, false), ext = Path.GetExtension(full).ToLowerInvariant();
    if (!File.Exists(full)) throw new Exception("文件不存在：" + path);
    if (!CanRender(ext)) throw new Exception("视觉验收只支持 PDF、PPTX、DOCX、MP4/MOV/M4V/WEBM 视频和 PNG/JPG/BMP/GIF 图片：" + path);
    if (page < 1) throw new Exception("页码或秒数必须从 1 开始。");
    bool video = Videos.IsMatch(ext), office = Office.IsMatch(ext), image = Images.IsMatch(ext);
    string poppler = video || image ? null : Need(AdvancedTool.Poppler, office ? "PPT / Word" : "PDF"), soffice = office ? Need(AdvancedTool.Office, "PPT / Word") : null, ffmpeg = video ? Need(AdvancedTool.Video, "视频") : null;
    string temp = Path.Combine(Path.GetTempPath(), "DesignAssistant-review-" + Guid.NewGuid().ToString("N")), input = Path.Combine(temp, "input" + ext), output = Path.Combine(temp, "page.png");
    Directory.CreateDirectory(temp);
    try {
      File.Copy(full, input); string hash; // 哈希取自实际渲染的副本，与 AgentArtifacts.Verify 的 sha256 同一写法
      using (var stream = File.OpenRead(input)) using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
      token.ThrowIfCancellationRequested();
      string rendered = input;
      if (video) {
        string log = await Run(ffmpeg, "-nostdin -hide_banner -loglevel error -ss " + page + " -i \"" + input + "\" -frames:v 1 -y \"" + output + "\"", temp, token, TimeSpan.FromMinutes(2));
        if (!File.Exists(output) || new FileInfo(output).Length == 0) throw new Exception("视频在第 " + page + " 秒没有画面，可能超过了视频时长。" + Tail(log));
        rendered = output;
      } else if (!image) {
        string pdf = input;
        if (office) {
          string profile = new Uri(Path.Combine(temp, "profile")).AbsoluteUri, outdir = Path.Combine(temp, "pdf"); // 独立配置，不与用户已打开的 LibreOffice 冲突
          string log = await Run(soffice, "-env:UserInstallation=" + profile + " --headless --norestore --convert-to pdf --outdir \"" + outdir + "\" \"" + input + "\"", temp, token, TimeSpan.FromMinutes(5));
          pdf = Path.Combine(outdir, "input.pdf");
          if (!File.Exists(pdf)) throw new Exception("LibreOffice 未能把 " + Path.GetFileName(full) + " 转成 PDF，文件可能已损坏。" + Tail(log));
        }
        string text = await Run(poppler, "-f " + page + " -l " + page + " -png -r 100 -singlefile \"" + pdf + "\" \"" + Path.Combine(temp, "page") + "\"", temp, token, TimeSpan.FromMinutes(2));
        if (!File.Exists(output)) { var last = Regex.Match(text, @"last page \((\d+)\)"); throw new Exception(last.Success ? "文件没有第 " + page + " 页（共 " + last.Groups[1].Value + " 页）。" : "第 " + page + " 页渲染失败，可能超出页数或文件已损坏。" + Tail(text)); }
        rendered = output;
      }
      var observation = AgentLocalTools.ViewImage(rendered);
      observation.Source = full; observation.ReviewPath = full; observation.ReviewHash = hash;
      return observation;
    } finally { try { Directory.Delete(temp, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
  }
  private static string Need(AdvancedTool tool, string what) {
    string path = tool.Resolve();
    if (path == null) throw new Exception("未找到 " + tool.Title + " 的 " + tool.FileName + "，无法渲染 " + what + " 文件。请在“高级功能检查”中安装或选择：" + Environment.NewLine + tool.Help);
    return path;
  }
  private static string Tail(string log) { log = (log ?? "").Trim(); return log.Length == 0 ? "" : "（" + (log.Length > 300 ? log.Substring(log.Length - 300) : log) + "）"; }

  // 启动外部组件并收集输出；取消或超时结束其进程及子进程（如 soffice.bin）：同命令一样由 DesktopInput.End 结束。
  internal static async Task<string> Run(string file, string arguments, string folder, CancellationToken token, TimeSpan limit) {
    var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = folder ?? Path.GetTempPath() };
    Process process;
    try { process = Process.Start(info); } catch (System.ComponentModel.Win32Exception e) { throw new Exception("无法启动 " + file + "：" + e.Message); }
    if (process == null) throw new Exception("无法启动 " + file + "。");
    using (process) {
      Task<string> output = process.StandardOutput.ReadToEndAsync(), error = process.StandardError.ReadToEndAsync();
      var clock = Stopwatch.StartNew();
      try {
        while (!process.HasExited) {
          if (clock.Elapsed > limit) throw new TimeoutException(Path.GetFileName(file) + " 超过 " + (int)limit.TotalSeconds + " 秒未结束，已停止。");
          await Task.Delay(100, token);
        }
      } catch { DesktopInput.End(process); throw; }
      await Task.WhenAny(Task.WhenAll(output, error), Task.Delay(5000));
      return (output.IsCompleted ? output.Result : "") + (error.IsCompleted ? error.Result : "");
    }
  }
}

// 成品验收用到的三个外部组件：用户手动选择的路径存在当前用户注册表下，否则按 PATH 与常见安装目录自动查找。
internal sealed class AdvancedTool {
  internal static readonly AdvancedTool Poppler = new AdvancedTool("Poppler", "PDF 渲染（Poppler）", "pdftoppm.exe", "-v", "https://github.com/oschwartz10612/poppler-windows/releases", "从下载页取 Release-*.zip，解压到 C:\\Program Files\\poppler，" + Environment.NewLine + "程序会找到 Library\\bin\\pdftoppm.exe；也可用“选择文件”指定它，或 winget install oschwartz10612.Poppler。", "oschwartz10612.Poppler_", "poppler*", "Library/bin", "bin");
  internal static readonly AdvancedTool Office = new AdvancedTool("Office", "PPT / Word 转换（LibreOffice）", "soffice.exe", "--version", "https://www.libreoffice.org/download/download-libreoffice/", "安装 LibreOffice（默认目录 C:\\Program Files\\LibreOffice），" + Environment.NewLine + "程序会找到 program\\soffice.exe；也可 winget install TheDocumentFoundation.LibreOffice。PPT / Word 验收还需要 Poppler。", "TheDocumentFoundation.LibreOffice_", "LibreOffice*", "program");
  internal static readonly AdvancedTool Video = new AdvancedTool("Video", "视频抽帧（FFmpeg）", "ffmpeg.exe", "-version", "https://ffmpeg.org/download.html#build-windows", "下载 FFmpeg 的 Windows 版压缩包，解压到 C:\\Program Files\\ffmpeg，" + Environment.NewLine + "程序会找到 bin\\ffmpeg.exe；也可用“选择文件”指定它，或 winget install Gyan.FFmpeg。", "Gyan.FFmpeg_", "ffmpeg*", "bin");
  internal static readonly AdvancedTool[] All = { Poppler, Office, Video };
  private const string Key = @"Software\DesignAssistant\Tools";
  internal readonly string Title, FileName, Download, Help;
  private readonly string name, version, package, folders; private readonly string[] subfolders;
  private AdvancedTool(string name, string title, string file, string version, string download, string help, string package, string folders, params string[] subfolders) { this.name = name; Title = title; FileName = file; this.version = version; Download = download; Help = help; this.package = package; this.folders = folders; this.subfolders = subfolders; }

  internal string Configured { get { try { using (var key = Registry.CurrentUser.OpenSubKey(Key)) return key == null ? null : key.GetValue(name) as string; } catch (Exception) { return null; } } }
  internal void Save(string path) {
    using (var key = Registry.CurrentUser.CreateSubKey(Key)) if (string.IsNullOrEmpty(path)) key.DeleteValue(name, false); else key.SetValue(name, Path.GetFullPath(path));
  }
  internal string Resolve() {
    string chosen = Configured;
    if (!string.IsNullOrEmpty(chosen) && File.Exists(chosen)) return chosen;
    foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)) {
      try { string f = dir.Trim().Trim('"'); if (f.Length > 0 && File.Exists(f = Path.Combine(f, FileName))) return Path.GetFullPath(f); } catch (ArgumentException) { }
    }
    string drive = Environment.GetEnvironmentVariable("SystemDrive") ?? "", local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), winget = local.Length == 0 ? "" : Path.Combine(local, "Microsoft", "WinGet");
    if (winget.Length > 0 && File.Exists(Path.Combine(winget, "Links", FileName))) return Path.Combine(winget, "Links", FileName);
    var roots = new List<string> { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), local.Length == 0 ? "" : Path.Combine(local, "Programs"), drive.Length == 0 ? "" : drive + Path.DirectorySeparatorChar };
    try { if (winget.Length > 0 && Directory.Exists(Path.Combine(winget, "Packages"))) roots.AddRange(Directory.GetDirectories(Path.Combine(winget, "Packages"), package + "*")); } catch (Exception) { }
    foreach (var root in roots) {
      if (root.Length == 0 || !Directory.Exists(root)) continue;
      try {
        foreach (var dir in Directory.GetDirectories(root, folders))
          foreach (var sub in subfolders) { string f = Path.Combine(Path.Combine(dir, sub.Replace('/', Path.DirectorySeparatorChar)), FileName); if (File.Exists(f)) return f; }
      } catch (Exception) { }
    }
    return null;
  }
  // 用版本参数启动一次，返回第一行版本信息（pdftoppm 写在 stderr）。
  internal async Task<string> Probe(string path, CancellationToken token) {
    if (string.IsNullOrEmpty(path) || !File.Exists(path)) throw new Exception("文件不存在：" + path);
    string console = Path.ChangeExtension(path, ".com"); // Windows 上 soffice.exe 不向控制台输出，版本由同目录的 soffice.com 给出
    if (this == Office && File.Exists(console)) path = console;
    string text = await AgentVisualReview.Run(path, version, null, token, TimeSpan.FromSeconds(60));
    foreach (var line in text.Split('\r', '\n')) if (Regex.IsMatch(line, @"\d+\.\d+")) return Regex.Replace(line, @"\s+Copyright.*$", "").Trim();
    throw new Exception(Path.GetFileName(path) + " 没有返回版本信息，可能不是 " + Title + " 组件。");
  }
}
