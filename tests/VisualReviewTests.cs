using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[CollectionDefinition("PATH", DisableParallelization = true)] public sealed class VisualReviewPathCollection { }

// 视觉验收与高级工具检查。改 PATH 的测试不与其他测试并行；非 Windows 上把替身所在目录（测试输出目录或 stubs/bin）放到 PATH 最前。
[Collection("PATH")]
public sealed class VisualReviewTests : IDisposable {
  readonly string dir = Path.Combine(Path.GetTempPath(), "vr-test-" + Guid.NewGuid().ToString("N")), path = Environment.GetEnvironmentVariable("PATH");
  public VisualReviewTests() {
    Directory.CreateDirectory(dir);
    if (Environment.OSVersion.Platform == PlatformID.Win32NT) return;
    for (var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
      foreach (var b in new[] { d.FullName, Path.Combine(d.FullName, "stubs", "bin") })
        if (File.Exists(Path.Combine(b, "pdftoppm.exe"))) { Environment.SetEnvironmentVariable("PATH", b + Path.PathSeparator + path); return; }
  }
  public void Dispose() { Environment.SetEnvironmentVariable("PATH", path); try { Directory.Delete(dir, true); } catch (IOException) { } }

  [Fact] public async Task PdfPagePastTheEndIsRefused() {
    File.WriteAllText(Path.Combine(dir, "a.pdf"), "%PDF-1.4\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj\n2 0 obj<</Type/Pages/Kids[3 0 R]/Count 1>>endobj\n3 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 144 72]>>endobj\ntrailer<</Root 1 0 R>>\n%%EOF\n", Encoding.ASCII);
    var o = await AgentVisualReview.Render(dir, "a.pdf", 1, CancellationToken.None);
    Assert.Equal(200, o.Width); Assert.Equal(100, o.Height);
    var e = await Assert.ThrowsAnyAsync<Exception>(() => AgentVisualReview.Render(dir, "a.pdf", 2, CancellationToken.None));
    Assert.Contains("没有第 2 页（共 1 页）", e.Message);
    Assert.Empty(Directory.GetFiles(dir, "*.png"));
  }

  [Fact] public async Task PptxFromCreatePptxRendersItsSecondSlide() {
    LocalPptx.Create("{\"name\":\"方案.pptx\",\"slides\":[{\"title\":\"封面\",\"body\":\"客厅\"},{\"title\":\"第二页\",\"body\":\"材料与色彩\"}]}", dir, CancellationToken.None, null);
    var o = await AgentVisualReview.Render(dir, "方案.pptx", 2, CancellationToken.None);
    Assert.True(o.Width > o.Height && o.Width > 1000);
    Assert.Equal(AgentArtifacts.Verify(dir, new[] { "方案.pptx" }, CancellationToken.None)[0]["sha256"], o.ReviewHash);
    Assert.Equal(new[] { Path.Combine(dir, "方案.pptx") }, Directory.GetFileSystemEntries(dir));
  }

  [Fact] public async Task MissingToolSaysWhatToInstall() {
    string saved = AdvancedTool.Video.Configured; AdvancedTool.Video.Save(null);
    Environment.SetEnvironmentVariable("PATH", dir);
    try {
      if (AdvancedTool.Video.Resolve() != null) return; // 本机常见目录里装有 FFmpeg
      File.WriteAllBytes(Path.Combine(dir, "v.mp4"), new byte[16]);
      var e = await Assert.ThrowsAnyAsync<Exception>(() => AgentVisualReview.Render(dir, "v.mp4", 2, CancellationToken.None));
      Assert.Contains("未找到 视频抽帧（FFmpeg） 的 ffmpeg.exe", e.Message); Assert.Contains("winget install Gyan.FFmpeg", e.Message);
    } finally { AdvancedTool.Video.Save(saved); }
  }

  [Fact] public async Task EachToolIsFoundProbedAndChosenByHand() {
    foreach (var tool in AdvancedTool.All) {
      string found = tool.Resolve(), saved = tool.Configured;
      Assert.NotNull(found);
      Assert.Matches(@"\d+\.\d+", await tool.Probe(found, CancellationToken.None));
      var copy = Path.Combine(dir, tool.FileName); File.Copy(found, copy);
      try { tool.Save(copy); Assert.Equal(copy, tool.Resolve()); tool.Save(null); Assert.Equal(found, tool.Resolve()); } finally { tool.Save(saved); }
    }
    await Assert.ThrowsAnyAsync<Exception>(() => AdvancedTool.Poppler.Probe(Path.Combine(dir, "none.exe"), CancellationToken.None));
  }
}
