/*
 * Gives an agent a fixed set of local tools: reading, listing, searching, writing and editing
 * files inside a project folder, installing a winget package or a skill, turning an image into a
 * JPEG data URL, and saving pasted images as attachments. Run dispatches an AgentAction by its
 * Kind. Reading kinds resolve paths through ReadPath, and writing kinds go through WorkspacePath
 * with writing set; both build on Resolve. SaveAttachments fills the attachments folder, while
 * WorkspacePath refuses writes into it. Text results pass through Clip so they stay near
 * OutputChars.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

// 只包含项目作品范围、资料读取与固定的winget/Skill安装入口；
// 没有删除命令、快捷方式、扩展加载、本机改名、切换窗口或任意自动化。
internal static class AgentLocalTools {
  /// <summary>
  /// Folder under the workspace that holds saved attachments; it also serves as the fallback
  /// attachment name prefix.
  /// </summary>
  internal const string InputFolder = "附件";
  /// <summary>
  /// True exactly for the eight kinds that Run's switch handles.
  /// </summary>
  internal static bool Handles(string kind) { return Kinds.Contains(kind); }
  private static readonly HashSet<string> Kinds = new HashSet<string> { "read_file", "list_dir", "search", "write_file", "edit_file", "install", "skill_install", "read_batch" };
  /// <summary>
  /// Cap on tool output; Clip keeps 11940 characters plus a short notice so the result stays under
  /// it.
  /// </summary>
  internal const int OutputChars = 12000;

  // 相对路径按作品目录解析，并拒绝备用数据流写法。
  internal static string Resolve(string workspace, string path) {
    // The length check runs before environment variables are expanded, so an expanded path can
    // exceed 500 characters.
    if (string.IsNullOrWhiteSpace(path) || path.Length > 500) throw new Exception("路径无效。");
    path = Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'));
    // The colon search starts at index 2 when the path begins with a drive letter, so "C:\a.txt"
    // passes but "a.txt:s" or "C:\a.txt:s" throws.
    if (path.IndexOf(':', Path.IsPathRooted(path) && path.Length > 1 && path[1] == ':' ? 2 : 0) >= 0) throw new Exception("不支持备用数据流路径。");
    // GetFullPath collapses ".." so the containment check in WorkspacePath sees the real target.
    return Path.GetFullPath(Path.IsPathRooted(path) ? path : Path.Combine(workspace, path));
  }
  internal static string WorkspacePath(string workspace, string candidate, bool writing) {
    // Trimming the separator gives the prefix exactly one; the root itself then fails the prefix
    // test, which is why ReadPath handles it separately.
    string root = Path.GetFullPath(workspace).TrimEnd(Path.DirectorySeparatorChar);
    string f = Resolve(root, candidate), prefix = root + Path.DirectorySeparatorChar;
    // Example: with workspace D:\w, "..\x" resolves to D:\x and "D:\w2\a" does not start with
    // "D:\w\", so both are rejected.
    if (!f.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) throw new Exception("文件必须位于作品目录内。");
    // Windows会忽略设备名尾部的句点/空格，还兼容上标COM/LPT名称，统一拒绝整个路径段。
    foreach (var part in f.Substring(prefix.Length).Split(Path.DirectorySeparatorChar)) if (part.EndsWith(".") || part.EndsWith(" ") || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || Regex.IsMatch(part, @"^(CON|PRN|AUX|NUL|COM[1-9¹²³]|LPT[1-9¹²³])(?:\.|$)", RegexOptions.IgnoreCase)) throw new Exception("文件名不支持 Windows 设备名或异常尾缀。");
    string input = Path.Combine(root, InputFolder);
    // Covers the attachments folder itself as well as anything below it.
    if (writing && (f.Equals(input, StringComparison.OrdinalIgnoreCase) || f.StartsWith(input + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))) throw new Exception("附件原件只读，请在作品目录中另存副本。");
    // 沿路径逐级向上检查，经过任何reparse point/symlink都拒绝，避免在作品目录之外产生副作用。
    for (string d = f; d != null; d = Path.GetDirectoryName(d)) {
      FileAttributes a;
      try { a = File.GetAttributes(d); } catch (FileNotFoundException) { continue; } catch (DirectoryNotFoundException) { continue; }
      if ((a & FileAttributes.ReparsePoint) != 0) throw new Exception("作品路径不能经过符号链接或目录联接。");
    }
    return f;
  }
  /// <summary>
  /// Returns "" when there is no AGENTS.md; otherwise the file is validated like any read and
  /// limited to 12000 bytes.
  /// </summary>
  internal static string ProjectGuidance(string workspace) {
    string p = Path.Combine(workspace, "AGENTS.md");
    if (!File.Exists(p)) return "";
    p = WorkspacePath(workspace, p, false); if (new FileInfo(p).Length > 12000) throw new Exception("作品目录 AGENTS.md 超过12 KB，请精简后再继续。");
    return File.ReadAllText(p, Encoding.UTF8);
  }
  /// <summary>
  /// Second guard for write_file and edit_file: paths under the Windows or Program Files folders
  /// are refused, and empty folder lookups are ignored.
  /// </summary>
  private static void Writable(string path) {
    Environment.SpecialFolder[] roots = { Environment.SpecialFolder.Windows, Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 };
    foreach (var kind in roots) { string r = Environment.GetFolderPath(kind); if (r.Length > 0 && path.StartsWith(r.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)) throw new Exception("不能写入系统目录：" + r); }
  }
  private static string Clip(string text) { return text.Length <= OutputChars ? text : text.Substring(0, 11940) + "\n（输出过长已截短）"; }
  // 读取、列目录与搜索同样限定在作品目录内，作品目录本身也可直接读取。
  private static string ReadPath(string workspace, string path) {
    string root = Path.GetFullPath(workspace).TrimEnd(Path.DirectorySeparatorChar);
    // The workspace root may be read directly because WorkspacePath rejects the root itself; every
    // other path gets the full checks.
    if (Resolve(root, path).Equals(root, StringComparison.OrdinalIgnoreCase)) return root;
    return WorkspacePath(workspace, path, false);
  }

  /// <summary>
  /// Cancellation is checked once before dispatch; progress is used only by install.
  /// </summary>
  internal static async Task<string> Run(AgentAction action, string workspace, string skillsRoot, CancellationToken token, Action<string> progress) {
    token.ThrowIfCancellationRequested();
      switch (action.Kind) {
        case "read_file": return ReadFile(ReadPath(workspace, action.Value("path")), action.Optional("offset", 1), action.Optional("limit", 400));
        case "list_dir": return ListDir(ReadPath(workspace, action.Value("path")));
        case "search": return Search(ReadPath(workspace, action.Value("path")), action.Value("pattern"), action.Value("glob"), token);
        // Append is on only when the value is "True", ignoring case.
        case "write_file": return WriteFile(WorkspacePath(workspace, action.Value("path"), true), action.Text, action.Value("append").Equals("True", StringComparison.OrdinalIgnoreCase));
        case "edit_file": return EditFile(WorkspacePath(workspace, action.Value("path"), true), action.Value("old"), action.Value("new"));
        case "read_batch": {
          var reads = new List<Task<string>>();
          foreach (var read in action.ReadBatch()) {
            // Each nested action runs through Run in parallel with no progress callback. Its text
            // is cut to 2500 characters and labelled with its kind and path. Errors other than
            // cancellation become a line of text, so one failing read does not fail the batch.
            reads.Add(Task.Run(async () => {
              try { string text = await Run(read, workspace, skillsRoot, token, null); return read.Kind + " " + read.Value("path") + ":" + Environment.NewLine + (text.Length > 2500 ? text.Substring(0, 2500) + "…（已截短）" : text); }
              catch (OperationCanceledException) { throw; } catch (Exception ex) { return read.Kind + " " + read.Value("path") + ": " + ex.Message; }
            }, token));
          }
          // WhenAll keeps results in input order; the joined text is clipped again.
          return Clip(string.Join(Environment.NewLine, await Task.WhenAll(reads)));
        }
        case "install": return await Install(action.Text, token, progress);
        case "skill_install": return await AgentSkills.Install(skillsRoot, action.Value("name"), action.Value("url"), action.Text, token);
        default: throw new Exception("不支持的本机工具。");
      }
  }
  internal static string ReadFile(string path, int offset, int limit) {
    if (!File.Exists(path)) throw new Exception("文件不存在：" + path);
    // The size limit is checked before the whole file is read into memory.
    if (new FileInfo(path).Length > 20 * 1024 * 1024) throw new Exception("文件超过20MB，请用command分段处理。");
    var lines = File.ReadAllLines(path, Encoding.UTF8); offset = Math.Max(1, offset); limit = Math.Max(1, Math.Min(2000, limit));
    var sb = new StringBuilder("文件 " + path + " 共" + lines.Length + "行，显示第" + offset + "-" + Math.Min(lines.Length, offset + limit - 1) + "行\n");
    // Long lines are cut to 2000 characters, and the loop stops once the builder passes
    // OutputChars.
    for (int i = offset - 1; i < lines.Length && i < offset - 1 + limit; i++) { sb.Append(i + 1).Append('\t').AppendLine(lines[i].Length > 2000 ? lines[i].Substring(0, 2000) + "…" : lines[i]); if (sb.Length > OutputChars) break; }
    return Clip(sb.ToString());
  }
  internal static string ListDir(string path) {
    if (!Directory.Exists(path)) throw new Exception("目录不存在：" + path);
    var sb = new StringBuilder("目录 " + path + "\n");
    // Directories are listed first, then files with their byte size.
    foreach (var d in Directory.GetDirectories(path)) sb.AppendLine("[目录] " + Path.GetFileName(d));
    foreach (var f in Directory.GetFiles(path)) sb.AppendLine("[文件] " + Path.GetFileName(f) + "\t" + new FileInfo(f).Length + "字节");
    return Clip(sb.ToString());
  }
  internal static string Search(string root, string pattern, string glob, CancellationToken token) {
    if (string.IsNullOrEmpty(pattern)) throw new Exception("缺少搜索内容pattern。");
    // The pattern is a case-insensitive regex with a 2-second limit per match.
    var rx = new Regex(pattern, RegexOptions.IgnoreCase, TimeSpan.FromSeconds(2)); var sb = new StringBuilder(); int hits = 0, scanned = 0;
    // The root may be a single file or a directory searched recursively; the glob defaults to "*".
    foreach (var f in File.Exists(root) ? new[] { root } : Directory.EnumerateFiles(root, string.IsNullOrEmpty(glob) ? "*" : glob, SearchOption.AllDirectories)) {
      token.ThrowIfCancellationRequested();
      // Skips paths that contain these folder names as backslash-delimited segments.
      if (Regex.IsMatch(f, @"\\(node_modules|\.git|bin|obj|dist)\\")) continue;
      // Files past the first 5000 counted are not read.
      if (++scanned > 5000) continue;
      try { if (new FileInfo(f).Length > 5 * 1024 * 1024) continue; int n = 0;
        // Files over 5 MB are skipped. Line numbers are 1-based, each hit line is cut to 300
        // characters, and the 200th hit returns at once.
        foreach (var line in File.ReadLines(f)) { n++; if (rx.IsMatch(line)) { sb.AppendLine(f + ":" + n + ":" + (line.Length > 300 ? line.Substring(0, 300) : line)); if (++hits >= 200) return Clip(sb + "（已达200条上限）"); } }
      } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
    return hits == 0 ? "没有命中：" + pattern : Clip(sb.ToString());
  }
  internal static string WriteFile(string path, string text, bool append) {
    // The 2,000,000 limit counts characters, not bytes; missing parent folders are created.
    Writable(path); if (text.Length > 2000000) throw new Exception("写入内容超过200万字。"); Directory.CreateDirectory(Path.GetDirectoryName(path));
    // Whether the file existed is captured before writing so the message can tell an overwrite
    // from a new file; text is written as UTF-8 without BOM.
    bool existed = File.Exists(path); if (append) File.AppendAllText(path, text, new UTF8Encoding(false)); else File.WriteAllText(path, text, new UTF8Encoding(false));
    return (append ? "已追加" : existed ? "已覆盖" : "已新建") + "：" + path + "，当前" + new FileInfo(path).Length + "字节。";
  }
  internal static string EditFile(string path, string old, string replacement) {
    Writable(path); if (!File.Exists(path)) throw new Exception("文件不存在：" + path); if (string.IsNullOrEmpty(old)) throw new Exception("edit_file缺少old。");
    // The old text must occur exactly once under ordinal comparison. The second search starts
    // after the first match, so overlaps don't count: "aa" in "aaa" is accepted.
    string text = File.ReadAllText(path, Encoding.UTF8); int i = text.IndexOf(old, StringComparison.Ordinal); if (i < 0) throw new Exception("没有找到old原文，请先read_file核对后照抄。"); if (text.IndexOf(old, i + old.Length, StringComparison.Ordinal) >= 0) throw new Exception("old在文件中出现多次，请补充上下文使其唯一。");
    File.WriteAllText(path, text.Substring(0, i) + (replacement ?? "") + text.Substring(i + old.Length), new UTF8Encoding(false));
    // The reported line is the number of '\n' before the match plus one.
    return "已修改：" + path + "（第" + text.Substring(0, i).Split('\n').Length + "行附近）。";
  }
  // 只接受格式规范的winget包ID；-e避免同名包，安静模式不弹安装器交互。
  internal static async Task<string> Install(string id, CancellationToken token, Action<string> progress) {
    // An ID is 2 to 121 characters, starting with a letter or digit, so spaces and shell symbols
    // can't enter the command string.
    if (!Regex.IsMatch(id ?? "", @"^[A-Za-z0-9][A-Za-z0-9.\-_+]{1,120}$")) throw new Exception("winget包ID无效，例如 Gyan.FFmpeg。");
    string command = "winget install --id " + id + " -e --silent --accept-source-agreements --accept-package-agreements --disable-interactivity";
    // Runs with a 20-minute timeout.
    return await DesktopInput.Run(command, token, progress, TimeSpan.FromMinutes(20), null);
  }
  // 统一缩放到1440像素以内并转为JPEG data URL。
  internal static AgentObservation ViewImage(string path) {
    if (!File.Exists(path)) throw new Exception("图片不存在：" + path);
    if (!Regex.IsMatch(Path.GetExtension(path), @"(?i)^\.(png|jpe?g|webp|bmp|gif)$")) throw new Exception("只支持png/jpg/webp/bmp/gif图片。");
    if (new FileInfo(path).Length > 40 * 1024 * 1024) throw new Exception("图片超过40MB。");
    using (var source = Image.FromFile(path)) {
      // Only shrinks images: 2880x1800 gives scale 0.5 and 1440x900, while 800x600 keeps scale 1.
      double scale = Math.Min(1, 1440.0 / Math.Max(source.Width, source.Height)); int width = Math.Max(1, (int)Math.Round(source.Width * scale)), height = Math.Max(1, (int)Math.Round(source.Height * scale));
      using (var bitmap = new Bitmap(width, height)) using (var graphics = Graphics.FromImage(bitmap)) using (var memory = new MemoryStream()) {
        // The white background fills transparent areas, since JPEG has no alpha.
        graphics.Clear(Color.White); graphics.DrawImage(source, 0, 0, width, height); bitmap.Save(memory, ImageFormat.Jpeg);
        // The limit applies to the encoded JPEG bytes.
        if (memory.Length > 1400000) throw new Exception("图片压缩后仍过大。");
        return new AgentObservation { Image = "data:image/jpeg;base64," + Convert.ToBase64String(memory.ToArray()), Width = width, Height = height, Source = path, Screen = Rectangle.Empty };
      }
    }
  }
  // 仅作为图片查看资料保存，不执行内容；附件目录对写入工具只读。
  internal static string SaveAttachments(string workspace, IList<KeyValuePair<string, string>> items) {
    if (items == null || items.Count == 0) return "";
    string dir = Path.Combine(workspace, InputFolder); Directory.CreateDirectory(dir); var saved = new List<string>();
    // Only png, jpeg, webp or gif base64 data URLs are saved; anything else is skipped silently.
    foreach (var item in items) { var m = Regex.Match(item.Value ?? "", @"^data:image/(png|jpeg|webp|gif);base64,([A-Za-z0-9+/=]+)$"); if (!m.Success) continue;
      // Strips characters Windows forbids in names; an empty result becomes the folder name plus a
      // running number.
      string name = Regex.Replace(Path.GetFileNameWithoutExtension(item.Key ?? ""), @"[\\/:*?""<>|]", ""); if (name.Length == 0) name = InputFolder + (saved.Count + 1);
      // Name clashes are checked only among files saved in this call, by prefixing "_"; files left
      // from earlier calls are overwritten.
      name += "." + (m.Groups[1].Value == "jpeg" ? "jpg" : m.Groups[1].Value); while (saved.Contains(name)) name = "_" + name;
      File.WriteAllBytes(Path.Combine(dir, name), Convert.FromBase64String(m.Groups[2].Value)); saved.Add(name); }
    // Returns "" when nothing was saved; otherwise it names the folder and files and points to
    // view_image.
    return saved.Count == 0 ? "" : "\n用户附件已保存到 " + dir + "：" + string.Join("、", saved.ToArray()) + "。需要查看时用view_image读取，例如 " + InputFolder + "\\" + saved[0] + "。";
  }
}
