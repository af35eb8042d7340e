// 替身：厂商的安装程序 Design-Assistant-Setup.exe（本机无法获得）。不是重建：
//   以 "/S /D=目录" 运行（ClientUpdater.Apply 的调用方式）时，把自己复制为 目录/DesignAssistant.exe 并以 0 退出，
//   于是装好的程序带着本安装包的文件版本（由 Installer.csproj 的 InstallerVersion 决定）；
//   设置环境变量 INSTALLER_FAIL=1 时不安装，以 3 退出（用来看更新回滚）。
//   不带这些参数运行（作为更新后重启的“程序”）时，只显示一个小窗口：“设计师小助理 <版本>（安装程序替身）”。
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

static class Installer {
    [STAThread]
    static int Main(string[] args) {
        string self = Assembly.GetExecutingAssembly().Location, version = FileVersionInfo.GetVersionInfo(self).FileVersion;
        int at = Array.FindIndex(args, a => a.StartsWith("/D=", StringComparison.OrdinalIgnoreCase));
        if (args.Contains("/S", StringComparer.OrdinalIgnoreCase) || at >= 0) {
            // NSIS 约定：/D= 放在最后，其后整段（可含空格）都是目录。
            if (at < 0) { Console.Error.WriteLine("安装程序替身：缺少 /D=目录"); return 2; }
            string target = string.Join(" ", args.Skip(at).ToArray()).Substring(3).Trim('"');
            if (Environment.GetEnvironmentVariable("INSTALLER_FAIL") == "1") { Console.Error.WriteLine("安装程序替身：INSTALLER_FAIL=1，未安装，退出码 3"); return 3; }
            try {
                Directory.CreateDirectory(target);
                File.Copy(self, Path.Combine(target, "DesignAssistant.exe"), true);
                Console.Error.WriteLine("安装程序替身：已把 " + version + " 装到 " + target);
                return 0;
            } catch (Exception e) { Console.Error.WriteLine("安装程序替身：安装失败：" + e.Message); return 4; }
        }
        Application.EnableVisualStyles();
        var form = new Form { Text = "设计师小助理", Width = 420, Height = 140, StartPosition = FormStartPosition.CenterScreen };
        form.Controls.Add(new Label { Text = "设计师小助理 " + version + "（安装程序替身）", Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter });
        Application.Run(form);
        return 0;
    }
}
