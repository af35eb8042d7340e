/*
 * Runs a PowerShell script inside Windows Sandbox instead of on the host. Run copies the chosen
 * workspace files and the script into a fresh per-run folder, then WriteConfig writes a .wsb file.
 * That file maps the run's input read-only and its output writable, and its logon command starts
 * the Bootstrap script inside the guest. Run launches the sandbox and polls for the exit.code file
 * that Bootstrap writes last, then returns the exit code and the captured console log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

internal static class AgentIsolation {
 private static readonly string SandboxExe = Path.Combine(
   Environment.SystemDirectory, "WindowsSandbox.exe");
 internal static bool Available {
  get { return File.Exists(SandboxExe); }
 }
 /// <summary>
 /// Writes the .wsb XML without a BOM, with every device listed here disabled. Input is mapped
 /// read-only at C:\AgentInput and output writable at C:\AgentOutput, and the logon command runs
 /// bootstrap.ps1 from the mapped input folder.
 /// </summary>
 internal static void WriteConfig(string path, string input,
   string output) {
  XmlWriterSettings xs = new XmlWriterSettings {
   Indent = true, Encoding = new UTF8Encoding(false) };
  using (XmlWriter xml = XmlWriter.Create(path, xs)) {
   xml.WriteStartElement("Configuration");
   foreach (string setting in new[] { "Networking", "vGPU",
     "ClipboardRedirection", "AudioInput", "VideoInput",
     "PrinterRedirection" })
    xml.WriteElementString(setting, "Disable");
   xml.WriteElementString("ProtectedClient", "Enable");
   xml.WriteStartElement("MappedFolders");
    Mapping(xml, input, Input, true);
    Mapping(xml, output, Output, false);
   xml.WriteEndElement();
   xml.WriteStartElement("LogonCommand");
   xml.WriteElementString("Command", "powershell.exe -NoLogo " +
     "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File " +
     "C:\\AgentInput\\bootstrap.ps1");
   xml.WriteEndElement();
   xml.WriteEndElement();
  }
 }
 private static void Mapping(XmlWriter xml, string host, string guest,
   bool readOnly) {
  xml.WriteStartElement("MappedFolder");
   xml.WriteElementString("HostFolder", host);
   xml.WriteElementString("SandboxFolder", guest);
   // The value is written as lowercase "true" or "false".
   xml.WriteElementString("ReadOnly", readOnly ? "true" : "false");
  xml.WriteEndElement();
 }
 internal static async Task<string> Run(string script, string[] inputs,
   string workspace, CancellationToken token, Action<string> progress) {
  if (!Available)
   throw new Exception("系统未启用 Windows Sandbox。请在 Windows 功能中" +
     "启用后重启；本次未在宿主机执行。");
  // The "N" format gives 32 hex digits without dashes, so each run gets its own folder; the same
  // id is shown to the user as the output location.
  string id = "Sandbox-" + Guid.NewGuid().ToString("N");
  string root = AgentLocalTools.WorkspacePath(workspace, id, true);
  string stagedInput = Path.Combine(root, "input");
  string stagedOutput = Path.Combine(root, "output");
  Directory.CreateDirectory(stagedInput);
  Directory.CreateDirectory(stagedOutput);
  Directory.CreateDirectory(Path.Combine(stagedInput, "files"));
  // The total is cumulative, so with three 50 MB inputs the third pushes it to 150 MB and throws,
  // after the first two are already copied.
  long size = 0;
  foreach (string input in inputs) {
   token.ThrowIfCancellationRequested();
   string src = AgentLocalTools.WorkspacePath(workspace, input, false);
   FileInfo info = new FileInfo(src);
   size += info.Length;
   if (size > 128L * 1024 * 1024)
    throw new Exception("沙箱输入合计最多128 MB。");
   // Strips the workspace path plus one separator: workspace C:\ws and source C:\ws\a\b.txt give
   // a\b.txt under input\files. File.Copy does not overwrite, so listing the same input twice
   // throws.
   string dest = Path.Combine(stagedInput, "files",
     src.Substring(Path.GetFullPath(workspace).TrimEnd('\\').Length + 1));
   Directory.CreateDirectory(Path.GetDirectoryName(dest));
   File.Copy(src, dest);
  }
  // Both scripts are written with a BOM so Windows PowerShell reads any non-ASCII text in them as
  // UTF-8.
  File.WriteAllText(Path.Combine(stagedInput, "bootstrap.ps1"), Bootstrap,
    new UTF8Encoding(true));
  File.WriteAllText(Path.Combine(stagedInput, "script.ps1"), script,
    new UTF8Encoding(true));
  string wsb = Path.Combine(root, "run.wsb");
  WriteConfig(wsb, stagedInput, stagedOutput);
  string exit = Path.Combine(stagedOutput, "exit.code");
  token.ThrowIfCancellationRequested();
  Process p = Process.Start(new ProcessStartInfo(SandboxExe,
   "\"" + wsb + "\"") {
   UseShellExecute = false
  });
  if (p == null) throw new Exception("Windows Sandbox 未能启动。");
  Stopwatch wait = Stopwatch.StartNew();
  bool complete = false;
  try {
   if (progress != null) progress("已启动 Windows Sandbox，网络和" +
     "剪贴板已禁用。");
  // Polls every 350 ms, up to 10 minutes after launch; cancelling the token makes Task.Delay
  // throw, which also leads to the finally block.
  while (!File.Exists(exit)) {
   if (wait.Elapsed > TimeSpan.FromMinutes(10))
    throw new TimeoutException("等待沙箱结果超过10分钟。");
   await Task.Delay(350, token);
  }
  // Reads at most 32 characters, resolved through the workspace-relative path.
  string raw = ReadOutput(workspace,
    Path.Combine(id, "output", "exit.code"), 32);
  int code;
  if (!int.TryParse(raw.Trim(), out code))
   throw new Exception("沙箱未返回有效退出码。");
  string outPath = Path.Combine(stagedOutput, "console.log");
  string log = File.Exists(outPath) ?
   ReadOutput(workspace, Path.Combine(id, "output", "console.log"),
     10000) : "";
  // Set only after the exit code and log are read, so a timeout, a cancellation or a bad exit code
  // all produce the "stopped waiting" progress message.
  complete = true;
  return "沙箱退出码 " + code + "；输出目录：" +
   Path.Combine(id, "output") + "\n" + log;
  } finally {
   try {
    // A kill failure is ignored: the process may exit between the check and Kill, or access may be
    // denied. The staged folders are left in place either way.
    if (!p.HasExited) p.Kill();
   } catch (InvalidOperationException) {
   } catch (System.ComponentModel.Win32Exception) {
   }
   if (!complete && progress != null) progress("已停止等待沙箱；若沙箱窗口仍打开，" +
     "请关闭它。隔离输出保留在 " + id);
   p.Dispose();
  }
 }
 /// <summary>
 /// Reads at most limit characters, so a console.log longer than 10000 characters is cut off.
 /// </summary>
 private static string ReadOutput(string workspace, string path,
   int limit) {
  using (StreamReader sr = File.OpenText(
    AgentLocalTools.WorkspacePath(workspace, path, false))) {
   char[] buffer = new char[limit];
   return new string(buffer, 0, sr.ReadBlock(buffer, 0, buffer.Length));
  }
 }
 /// <summary>
 /// Runs script.ps1 in a child PowerShell with all output streams sent to console.log. $code starts
 /// at 1, so a thrown error reports 1. The code is written to exit.tmp and then moved to exit.code,
 /// so the host, which polls for exit.code, never reads a half-written file.
 /// </summary>
 private const string Bootstrap =
"$ErrorActionPreference='Stop'\r\n" +
"Set-Location 'C:\\AgentOutput'\r\n" +
"$env:AGENT_INPUT='C:\\AgentInput\\files'\r\n" +
"$env:AGENT_OUTPUT='C:\\AgentOutput'\r\n" +
"$code=1\r\n" +
"try {\r\n" +
"  & powershell.exe -NoLogo -NoProfile -NonInteractive " +
"-ExecutionPolicy Bypass -File 'C:\\AgentInput\\script.ps1' *>&1 |\r\n" +
"    Out-File -LiteralPath 'C:\\AgentOutput\\console.log' " +
"-Encoding utf8\r\n" +
"  $code=$LASTEXITCODE\r\n" +
"} catch {\r\n" +
"  $_ | Out-File -LiteralPath 'C:\\AgentOutput\\console.log' -Append " +
"-Encoding utf8\r\n" +
"} finally {\r\n" +
"  [IO.File]::WriteAllText('C:\\AgentOutput\\exit.tmp',[string]$code)\r\n" +
"  [IO.File]::Move('C:\\AgentOutput\\exit.tmp'," +
"'C:\\AgentOutput\\exit.code')\r\n" +
"}\r\n";
 private const string Input = @"C:\AgentInput";
 private const string Output = @"C:\AgentOutput";
}
