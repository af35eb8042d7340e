/*
 * Manages skill folders under a root, each identified by a SKILL.md file. Summary builds a short
 * listing of the installed skills. Install builds a skill in a name.installing staging folder from
 * an https download (a zip or a single markdown file) or from given text. It then finds SKILL.md,
 * replaces any existing folder of that name with the one holding SKILL.md, and deletes the staging
 * folder on success or failure.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

internal static class AgentSkills {
 internal static string DefaultRoot {
  get {
   return Path.Combine(Environment.GetFolderPath(
     Environment.SpecialFolder.LocalApplicationData),
     "DesignAssistant", "Skills");
  }
 }
 /// <summary>
 /// Takes as each title the first line that is non-empty after trimming '#' and spaces and is not
 /// "---", so "# Draw charts" gives "Draw charts". Folders without SKILL.md are skipped. The
 /// listing stops once it passes 6000 characters, so its last entry may go past that.
 /// </summary>
 internal static string Summary(string root) {
  if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) return "";
  StringBuilder sb = new StringBuilder();
  foreach (string dir in Directory.GetDirectories(root)) {
   string doc = Path.Combine(dir, "SKILL.md");
   if (!File.Exists(doc)) continue;
   string title = "";
   foreach (string line in File.ReadLines(doc)) {
    string t = line.Trim().TrimStart('#', ' ');
    if (t.Length > 0 && t != "---") { title = t; break; }
   }
   sb.AppendLine("- " + Path.GetFileName(dir) + "：" +
     (title.Length > 160 ? title.Substring(0, 160) : title) + "（" + doc + "）");
   if (sb.Length > 6000) break;
  }
  return sb.ToString();
 }
 internal static async Task<string> Install(string root,
   string name, string url, string text, CancellationToken token) {
  // Allows word characters, hyphens and the CJK range, 1 to 60 of them. Separators and dots are
  // excluded, so the name stays a single path segment under root.
  if (!Regex.IsMatch(name ?? "", @"^[\w\-\u4e00-\u9fa5]{1,60}$"))
   throw new Exception("技能名称无效（字母、数字、中文、-、_，最多" +
     "60字）。");
  string final = Path.Combine(root, name);
  string staged = final + ".installing";
  // Clears a staging folder left over from an earlier failed install.
  if (Directory.Exists(staged)) Directory.Delete(staged, true);
  Directory.CreateDirectory(staged);
  try {
   if (!string.IsNullOrEmpty(url)) {
    Uri uri;
    if (!Uri.TryCreate(url, UriKind.Absolute, out uri) ||
        uri.Scheme != "https")
     throw new Exception("技能地址必须是https。");
    byte[] data;
    using (HttpClient http = new HttpClient()) {
     http.Timeout = TimeSpan.FromMinutes(2);
     HttpResponseMessage response = await http.GetAsync(uri, token);
     response.EnsureSuccessStatusCode();
     data = await response.Content.ReadAsByteArrayAsync();
    }
    // The size is checked only after the whole body is in memory.
    if (data.Length > 20 * 1024 * 1024)
     throw new Exception("技能包超过20MB。");
    // Data starting with the ZIP signature "PK" is unpacked; anything else is saved as SKILL.md.
    if (data.Length > 4 && data[0] == 0x50 && data[1] == 0x4B)
     Unzip(data, staged);
    else File.WriteAllBytes(Path.Combine(staged, "SKILL.md"), data);
   } else if (!string.IsNullOrWhiteSpace(text)) {
    File.WriteAllText(Path.Combine(staged, "SKILL.md"), text,
      new UTF8Encoding(false));
   } else throw new Exception("skill_install需要url或text。");
   string doc = FindSkill(staged);
   if (doc == null) throw new Exception("技能包里没有SKILL.md。");
   if (Directory.Exists(final)) Directory.Delete(final, true);
   // Moves the folder that holds SKILL.md: for staged\pkg\SKILL.md, pkg becomes the skill folder,
   // and the rest of staged is removed by the finally block.
   Directory.Move(Path.GetDirectoryName(doc), final);
   return "技能已安装：" + name + "，说明文件 " +
     Path.Combine(final, "SKILL.md") + "。使用前先read_file阅读。";
  } finally {
   if (Directory.Exists(staged))
    Directory.Delete(staged, true);
  }
 }
 /// <summary>
 /// Prefers a top-level SKILL.md; otherwise exactly one must exist somewhere below, and zero or
 /// several give null.
 /// </summary>
 private static string FindSkill(string dir) {
  string doc = Path.Combine(dir, "SKILL.md");
  if (File.Exists(doc)) return doc;
  string[] docs = Directory.GetFiles(dir, "SKILL.md",
    SearchOption.AllDirectories);
  return docs.Length == 1 ? docs[0] : null;
 }
 private static void Unzip(byte[] data, string dir) {
  // The trailing separator stops a sibling folder whose name merely starts with the same text from
  // passing the prefix check.
  string root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) +
    Path.DirectorySeparatorChar;
  using (ZipArchive zip = new ZipArchive(new MemoryStream(data))) {
   foreach (ZipArchiveEntry entry in zip.Entries) {
    // Entries ending in "/" are folders and are skipped; the folders a file needs are created from
    // its path, and a repeated entry overwrites the earlier one.
    if (entry.FullName.EndsWith("/")) continue;
    string target = Path.GetFullPath(Path.Combine(dir, entry.FullName));
    if (!target.StartsWith(root,
      StringComparison.OrdinalIgnoreCase))
     throw new Exception("技能包包含越界路径。");
    Directory.CreateDirectory(Path.GetDirectoryName(target));
    entry.ExtractToFile(target, true);
   }
  }
 }
}
