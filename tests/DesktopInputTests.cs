using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// 电脑任务的按键、命令（PowerShell）与隔离命令。像程序一样从输出目录运行，且该目录在 PATH 上（脚本里再调用 powershell.exe）。
public class DesktopInputTests {
  static DesktopInputTests() { Environment.SetEnvironmentVariable("PATH", AppDomain.CurrentDomain.BaseDirectory + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH")); }
  static string Folder() { return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "da-desk-" + Guid.NewGuid().ToString("N"))).FullName; }

  [Fact] public void KeyActionTakesOnlyThePromptKeys() {
    Assert.Equal(new ushort[] { 0x11, 0x53 }, DesktopInput.KeyCodes(AgentAction.Parse("{\"action\":\"key\",\"text\":\"CTRL+S\",\"reason\":\"保存\"}", 800, 600).Text));
    Assert.Contains("不支持的按键", Assert.Throws<Exception>(() => AgentAction.Parse("{\"action\":\"key\",\"text\":\"ALT+F4\",\"reason\":\"关闭\"}", 800, 600)).Message);
  }

  [Fact] public async Task CommandReturnsExitCodeAndOutputFromTheWorkspace() {
    string dir = Folder();
    string result = await DesktopInput.Run("Set-Content 结果.txt 好; Get-Content 结果.txt; [Console]::Error.WriteLine('警告'); exit 3", CancellationToken.None, null, TimeSpan.FromMinutes(2), dir);
    Assert.StartsWith("退出码 3。", result); Assert.Contains("好", result); Assert.Contains("警告", result);
    Assert.True(File.Exists(Path.Combine(dir, "结果.txt")));
  }

  [Fact] public async Task StopAndTimeoutEndTheCommandWithItsChildren() {
    string dir = Folder(), started = Path.Combine(dir, "started"), survived = Path.Combine(dir, "survived");
    var stop = new CancellationTokenSource();
    var run = DesktopInput.Run("powershell.exe -NoProfile -Command 'Set-Content started 1; Start-Sleep 3; Set-Content survived 1'", stop.Token, null, TimeSpan.FromMinutes(2), dir);
    for (int i = 0; i < 300 && !File.Exists(started); i++) await Task.Delay(100);
    stop.Cancel();
    Assert.Contains("命令已被停止", await run);
    await Task.Delay(4000);
    Assert.True(File.Exists(started)); Assert.False(File.Exists(survived));
    var clock = Stopwatch.StartNew();
    Assert.Contains("已超时", await DesktopInput.Run("Start-Sleep 60", CancellationToken.None, null, TimeSpan.FromSeconds(1), dir));
    Assert.True(clock.Elapsed < TimeSpan.FromSeconds(20));
  }

  [Fact] public async Task SandboxCommandReturnsTheScriptsExitCodeAndLog() {
    string dir = Folder(); File.WriteAllText(Path.Combine(dir, "a.txt"), "资料");
    string result = await AgentIsolation.Run("Get-Content (Join-Path $env:AGENT_INPUT 'a.txt'); Set-Content (Join-Path $env:AGENT_OUTPUT 'r.txt') 完成; exit 4", new[] { "a.txt" }, dir, CancellationToken.None, null);
    Assert.StartsWith("沙箱退出码 4", result); Assert.Contains("资料", result);
  }
}
