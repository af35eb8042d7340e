using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

// 截屏、模拟鼠标键盘（SendInput）与 PowerShell 命令。按键只接受提示词列出的名称；命令停止或超时时结束整个进程树。
internal static class DesktopInput {
  [StructLayout(LayoutKind.Sequential)] struct MouseInput { public int X, Y; public uint Data, Flags, Time; public IntPtr Extra; }
  [StructLayout(LayoutKind.Sequential)] struct KeyInput { public ushort Vk, Scan; public uint Flags, Time; public IntPtr Extra; }
  [StructLayout(LayoutKind.Explicit)] struct InputUnion { [FieldOffset(0)] public MouseInput Mouse; [FieldOffset(0)] public KeyInput Key; }
  [StructLayout(LayoutKind.Sequential)] struct Input { public uint Type; public InputUnion U; }
  [DllImport("user32.dll")] static extern uint SendInput(uint count, Input[] inputs, int size);
  [DllImport("user32.dll")] static extern bool SetCursorPos(int x, int y);
  [DllImport("user32.dll")] static extern IntPtr OpenInputDesktop(uint flags, bool inherit, uint access);
  [DllImport("user32.dll")] static extern bool SwitchDesktop(IntPtr desktop);
  [DllImport("user32.dll")] static extern bool CloseDesktop(IntPtr desktop);
  const uint LeftDown = 0x02, LeftUp = 0x04, RightDown = 0x08, RightUp = 0x10, Wheel = 0x800, KeyUp = 0x02, Unicode = 0x04;

  static readonly Dictionary<string, ushort[]> Named = Names();
  static Dictionary<string, ushort[]> Names() {
    var d = new Dictionary<string, ushort[]>(StringComparer.OrdinalIgnoreCase);
    string[] names = { "ENTER", "TAB", "ESC", "BACKSPACE", "DELETE", "UP", "DOWN", "LEFT", "RIGHT", "HOME", "END", "PAGEUP", "PAGEDOWN" };
    ushort[] codes = { 0x0D, 0x09, 0x1B, 0x08, 0x2E, 0x26, 0x28, 0x25, 0x27, 0x24, 0x23, 0x21, 0x22 };
    for (int i = 0; i < names.Length; i++) d[names[i]] = new[] { codes[i] };
    for (int i = 1; i <= 12; i++) d["F" + i] = new[] { (ushort)(0x6F + i) };
    foreach (char c in "ACVSL") d["CTRL+" + c] = new[] { (ushort)0x11, (ushort)c };
    d["ALT+TAB"] = new ushort[] { 0x12, 0x09 }; d["WIN+R"] = new ushort[] { 0x5B, 0x52 };
    return d;
  }
  // 虚拟键码，修饰键在前；其他名称一律拒绝。
  internal static ushort[] KeyCodes(string text) {
    ushort[] codes;
    if (!Named.TryGetValue(Regex.Replace(text ?? "", @"\s+", ""), out codes)) throw new Exception("不支持的按键：" + text + "。只能用ENTER、TAB、ESC、BACKSPACE、DELETE、UP、DOWN、LEFT、RIGHT、HOME、END、PAGEUP、PAGEDOWN、F1..F12、CTRL+A/C/V/S/L、ALT+TAB、WIN+R。");
    return codes;
  }
  // 锁屏或安全桌面时输入桌面无法切换。
  internal static bool Available() {
    IntPtr desktop = OpenInputDesktop(0, false, 0x0100);
    if (desktop == IntPtr.Zero) return false;
    try { return SwitchDesktop(desktop); } finally { CloseDesktop(desktop); }
  }
  // 与 view_image 相同：最长边不超过1440像素的 JPEG data URL。
  internal static string Screenshot(Rectangle area, out int width, out int height) {
    double scale = Math.Min(1, 1440.0 / Math.Max(area.Width, area.Height));
    width = Math.Max(1, (int)Math.Round(area.Width * scale)); height = Math.Max(1, (int)Math.Round(area.Height * scale));
    using (var shot = new Bitmap(area.Width, area.Height)) {
      try { using (var g = Graphics.FromImage(shot)) g.CopyFromScreen(area.Location, Point.Empty, area.Size); }
      catch (Win32Exception e) { throw new Exception("无法截取屏幕（桌面可能已锁定）：" + e.Message); }
      using (var small = new Bitmap(shot, width, height)) using (var memory = new MemoryStream()) {
        small.Save(memory, ImageFormat.Jpeg);
        return "data:image/jpeg;base64," + Convert.ToBase64String(memory.ToArray());
      }
    }
  }
  internal static async Task<string> Execute(AgentAction action, Rectangle screen, int width, int height, CancellationToken token, Action<string> progress) {
    token.ThrowIfCancellationRequested();
    int x = 0, y = 0; string at = "";
    if (action.Data.ContainsKey("x")) {
      x = screen.Left + action.Int("x") * screen.Width / width; y = screen.Top + action.Int("y") * screen.Height / height; at = "（屏幕 " + x + "," + y + "）";
      if (!SetCursorPos(x, y)) throw new Exception("无法移动鼠标到 " + x + "," + y + "。");
    }
    var list = new List<Input>();
    switch (action.Kind) {
      case "click": Send(Mouse(LeftDown), Mouse(LeftUp)); return "已单击" + at + "。";
      case "double_click": Send(Mouse(LeftDown), Mouse(LeftUp), Mouse(LeftDown), Mouse(LeftUp)); return "已双击" + at + "。";
      case "right_click": Send(Mouse(RightDown), Mouse(RightUp)); return "已右键单击" + at + "。";
      case "type":
        foreach (char c in action.Text.Replace("\r\n", "\n")) {
          if (c == '\n') { list.Add(Key(0x0D, 0, 0)); list.Add(Key(0x0D, 0, KeyUp)); }
          else { list.Add(Key(0, c, Unicode)); list.Add(Key(0, c, Unicode | KeyUp)); }
        }
        Send(list.ToArray()); return "已输入" + action.Text.Length + "个字符。";
      case "key": {
        ushort[] codes = KeyCodes(action.Text);
        foreach (ushort vk in codes) list.Add(Key(vk, 0, Extended(vk)));
        for (int i = codes.Length - 1; i >= 0; i--) list.Add(Key(codes[i], 0, Extended(codes[i]) | KeyUp));
        Send(list.ToArray()); return "已按下 " + action.Text.Trim().ToUpperInvariant() + "。";
      }
      case "scroll": { int delta = action.Int("delta"); Send(Mouse(Wheel, delta * 120)); return "已" + (delta > 0 ? "向上" : "向下") + "滚动" + Math.Abs(delta) + "格" + at + "。"; }
      case "wait": await Task.Delay(2000, token); return "已等待2秒。";
      default: throw new Exception("不支持的桌面操作：" + action.Kind);
    }
  }
  static uint Extended(ushort vk) { return (vk >= 0x21 && vk <= 0x2E) || vk == 0x5B ? 1u : 0u; }
  static Input Mouse(uint flags, int data = 0) { var i = new Input { Type = 0 }; i.U.Mouse.Flags = flags; i.U.Mouse.Data = unchecked((uint)data); return i; }
  static Input Key(ushort vk, ushort scan, uint flags) { var i = new Input { Type = 1 }; i.U.Key.Vk = vk; i.U.Key.Scan = scan; i.U.Key.Flags = flags; return i; }
  static void Send(params Input[] inputs) {
    if (SendInput((uint)inputs.Length, inputs, Marshal.SizeOf(typeof(Input))) != inputs.Length) throw new Exception("系统拒绝了模拟输入（目标程序可能以管理员身份运行），本步未完成。");
  }

  // 以 Windows PowerShell 运行完整脚本；返回退出码与输出（stdout+stderr），停止或超时则结束进程树。
  internal static async Task<string> Run(string command, CancellationToken token, Action<string> progress, TimeSpan timeout, string workingDirectory) {
    token.ThrowIfCancellationRequested();
    string script = Path.Combine(Path.GetTempPath(), "DesignAssistant-" + Guid.NewGuid().ToString("N") + ".ps1");
    File.WriteAllText(script, "[Console]::OutputEncoding=[Text.Encoding]::UTF8;" + command, new UTF8Encoding(true));
    var info = new ProcessStartInfo("powershell.exe", "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + script + "\"") {
      UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
    if (!string.IsNullOrEmpty(workingDirectory)) info.WorkingDirectory = workingDirectory;
    var output = new StringBuilder(); string ending = null;
    DataReceivedEventHandler add = (s, e) => { if (e.Data != null) lock (output) if (output.Length <= AgentLocalTools.OutputChars) output.AppendLine(e.Data); };
    try {
      using (var p = new Process { StartInfo = info }) {
        p.OutputDataReceived += add; p.ErrorDataReceived += add;
        try { p.Start(); } catch (Win32Exception e) { throw new Exception("无法启动 PowerShell：" + e.Message); }
        p.BeginOutputReadLine(); p.BeginErrorReadLine();
        if (progress != null) progress("正在运行 PowerShell 命令（进程 " + p.Id + "）…");
        var clock = Stopwatch.StartNew();
        while (!p.HasExited) {
          if (token.IsCancellationRequested) ending = "命令已被停止";
          else if (clock.Elapsed > timeout) ending = "命令运行超过" + (timeout.TotalMinutes >= 1 ? timeout.TotalMinutes + "分钟" : timeout.TotalSeconds + "秒") + "，已超时";
          if (ending != null) { End(p); break; }
          await Task.Delay(200);
        }
        await Task.WhenAny(Task.Run(() => p.WaitForExit()), Task.Delay(3000));
        string text; lock (output) text = output.ToString();
        text = (ending != null ? ending + "，已结束其进程及子进程。" : "退出码 " + p.ExitCode + "。") + "\n" + text;
        return text.Length <= AgentLocalTools.OutputChars ? text : text.Substring(0, AgentLocalTools.OutputChars - 20) + "\n（输出过长已截短）";
      }
    } finally { try { File.Delete(script); } catch (IOException) { } }
  }
  internal static void End(Process p) {
    try {
      using (var kill = Process.Start(new ProcessStartInfo("taskkill", "/T /F /PID " + p.Id) { UseShellExecute = false, CreateNoWindow = true })) kill.WaitForExit(10000);
      if (!p.HasExited) p.Kill();
    } catch (InvalidOperationException) { } catch (Win32Exception) { }
  }
}
