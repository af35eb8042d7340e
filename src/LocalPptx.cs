/*
 * Builds a minimal Office Open XML presentation (.pptx) from a JSON description, and checks
 * delivered files in a workspace folder. Create runs the JSON through Validate, which also
 * normalizes the file name, and writes every package part into a temporary zip in the workspace.
 * It then runs AgentArtifacts.Verify on the temporary file, moves it to the final name and
 * verifies it again; a finally block deletes any leftover temporary file. Verify keeps each
 * relative path inside the root and rejects reparse points along the path. It checks structure by
 * file type (ISO media boxes, image decoding, Office package XML, PDF header) and returns each
 * file's size and SHA-256.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using Microsoft.Win32;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security;
using System.Speech.Recognition;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
internal static class LocalPptx
{
private const string A="http://schemas.openxmlformats.org/drawingml/2006/main";
private const string P="http://schemas.openxmlformats.org/presentationml/2006/main";
private const string R="http://schemas.openxmlformats.org/officeDocument/2006/relationships";
/// <summary>
/// Returns the deserialized dictionary with "name" replaced by its normalized form, so Create reads
/// the final file name from the result. Limits: raw JSON up to 10000 characters, 1 to 20 slides,
/// titles of 1 to 80 characters, bodies up to 1200 characters, and an accent that is empty or
/// exactly six hex digits.
/// </summary>
internal static Dictionary<string,object> Validate(string raw)
{
if(string.IsNullOrWhiteSpace(raw) || raw.Length>10000)throw new Exception("PPT内容为空或超过10000字。");
var data=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(raw);
string name=NormalizeName(ComputerAgentWindow.Value(data,"name"));
data["name"]=name;
// NormalizeName keeps the stem to 90 characters plus ".pptx", so a normalized name is at most 95
// characters and passes the length test here.
if(name.Length>100 || name.IndexOfAny(Path.GetInvalidFileNameChars())>=0 || !name.EndsWith(".pptx",StringComparison.OrdinalIgnoreCase) || Path.GetFileName(name)!=name)
throw new Exception("PPT文件名必须为作品目录中的.pptx文件。");
object slidesValue; var slides=data.TryGetValue("slides",out slidesValue)?slidesValue as System.Collections.IList:null;
if(slides==null||slides.Count<1||slides.Count>20)throw new Exception("PPT需要1至20页内容。");
foreach(object item in slides){var s=item as Dictionary<string,object>;string t=ComputerAgentWindow.Value(s,"title"),b=ComputerAgentWindow.Value(s,"body"),a=ComputerAgentWindow.Value(s,"accent");if(t.Length<1||t.Length>80||b.Length>1200||(a.Length>0&&!Regex.IsMatch(a,"^[A-Fa-f0-9]{6}$")))throw new Exception("PPT页面标题、正文或配色无效。");}
return data;
}
/// <summary>
/// Trace for " plans/Lobby.PPTX ": it is trimmed and the slash becomes a backslash, leaving
/// "plans\Lobby.PPTX". Everything after the last backslash is kept, giving "Lobby.PPTX". The
/// extension is stripped case-insensitively to "Lobby", and the result is "Lobby.pptx".
/// </summary>
internal static string NormalizeName(string raw)
{
// Slashes are turned into backslashes before invalid characters are removed, so folder parts are
// dropped rather than glued onto the file name.
string n=(raw??"").Trim().Replace('/', '\\');int slash=n.LastIndexOf('\\');if(slash>=0)n=n.Substring(slash+1);
foreach(char c in Path.GetInvalidFileNameChars())n=n.Replace(c.ToString(),"");
// Trailing dots are trimmed before the extension test, so "deck.pptx." still reduces to "deck". A
// ".ppt" extension is also stripped and later replaced by ".pptx".
n=n.Trim().TrimEnd('.');if(n.EndsWith(".pptx",StringComparison.OrdinalIgnoreCase))n=n.Substring(0,n.Length-5).Trim();else if(n.EndsWith(".ppt",StringComparison.OrdinalIgnoreCase))n=n.Substring(0,n.Length-4).Trim();
// If nothing usable is left, a timestamped default stem is used, so the result is never just
// ".pptx".
if(n.Length==0)n="设计方案_"+DateTime.Now.ToString("yyyyMMdd_HHmmss");
if(n.Length>90)n=n.Substring(0,90);return n+".pptx";
}
/// <summary>
/// Escapes the XML special characters in slide text; a null input gives an empty string.
/// </summary>
private static string E(string value){return SecurityElement.Escape(value)??"";}
/// <summary>
/// Each call adds a new zip entry holding an XML declaration plus the given markup, encoded as
/// UTF-8 without a byte order mark.
/// </summary>
private static void Put(ZipArchive zip,string path,string xml){using(var w=new StreamWriter(zip.CreateEntry(path).Open(),new UTF8Encoding(false)))w.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"+xml);}
/// <summary>
/// Id and target are inserted unescaped inside single quotes, so callers pass only fixed ids and
/// package paths.
/// </summary>
private static string Rel(string id,string type,string target){return "<Relationship Id='"+id+"' Type='http://schemas.openxmlformats.org/officeDocument/2006/relationships/"+type+"' Target='"+target+"'/>";}
private static string Rels(string content){return "<Relationships xmlns='http://schemas.openxmlformats.org/package/2006/relationships'>"+content+"</Relationships>";}
/// <summary>
/// Group properties that every spTree needs, using shape id 1; the text shapes on each slide use
/// ids 2 to 5 so ids stay unique within a slide.
/// </summary>
private static string Group(){return "<p:nvGrpSpPr><p:cNvPr id='1' name='Group'/><p:cNvGrpSpPr/><p:nvPr/></p:nvGrpSpPr><p:grpSpPr><a:xfrm><a:off x='0' y='0'/><a:ext cx='0' cy='0'/><a:chOff x='0' y='0'/><a:chExt cx='0' cy='0'/></a:xfrm></p:grpSpPr>";}
/// <summary>
/// Every line of text becomes its own paragraph, so empty text yields one empty paragraph. Size is
/// in hundredths of a point (3600 is 36 pt), and color and fill are six-digit hex inserted
/// unescaped. A null fill gives a shape with no fill.
/// </summary>
private static string Shape(int id,string text,int x,int y,int w,int h,int size,string color,bool bold,string fill)
{string p="";foreach(string line in text.Replace("\r","").Split('\n'))p+="<a:p><a:pPr marL='0' marR='0'/><a:r><a:rPr lang='zh-CN' sz='"+size+"' b='"+(bold?"1":"0")+"'><a:solidFill><a:srgbClr val='"+color+"'/></a:solidFill><a:latin typeface='Microsoft YaHei'/><a:ea typeface='Microsoft YaHei'/></a:rPr><a:t xml:space='preserve'>"+E(line)+"</a:t></a:r><a:endParaRPr lang='zh-CN' sz='"+size+"'/></a:p>";
return "<p:sp><p:nvSpPr><p:cNvPr id='"+id+"' name='Text "+id+"'/><p:cNvSpPr txBox='1'/><p:nvPr/></p:nvSpPr><p:spPr><a:xfrm><a:off x='"+x+"' y='"+y+"'/><a:ext cx='"+w+"' cy='"+h+"'/></a:xfrm><a:prstGeom prst='rect'><a:avLst/></a:prstGeom>"+(fill==null?"<a:noFill/>":"<a:solidFill><a:srgbClr val='"+fill+"'/></a:solidFill>")+"<a:ln><a:noFill/></a:ln></p:spPr><p:txBody><a:bodyPr wrap='square' lIns='0' rIns='0' tIns='0' bIns='0'><a:spAutoFit/></a:bodyPr><a:lstStyle/>"+p+"</p:txBody></p:sp>";
}
internal static string Create(string raw,string workspace,CancellationToken token,Action<string> progress)
{
var data=Validate(raw);var slides=(System.Collections.IList)data["slides"];string fileName=ComputerAgentWindow.Value(data,"name");
// The temporary file sits in the same folder as the final file, so the later File.Move is a rename
// within one directory.
string final=Path.Combine(workspace,fileName),temp=Path.Combine(workspace,Guid.NewGuid().ToString("N")+".tmp.pptx");
// Refuses to overwrite an existing file of the same name before doing any work.
if(File.Exists(final))throw new Exception("同名PPT已存在，请更换文件名以免覆盖。");
try
{
using(var zip=ZipFile.Open(temp,ZipArchiveMode.Create))
{
// Content types are built up in pieces: slide overrides are appended in the loop, and the closing
// tag is added when the part is written after the loop.
string ct="<Types xmlns='http://schemas.openxmlformats.org/package/2006/content-types'><Default Extension='rels' ContentType='application/vnd.openxmlformats-package.relationships+xml'/><Default Extension='xml' ContentType='application/xml'/><Override PartName='/ppt/presentation.xml' ContentType='application/vnd.openxmlformats-officedocument.presentationml.presentation.main+xml'/><Override PartName='/ppt/slideMasters/slideMaster1.xml' ContentType='application/vnd.openxmlformats-officedocument.presentationml.slideMaster+xml'/><Override PartName='/ppt/slideLayouts/slideLayout1.xml' ContentType='application/vnd.openxmlformats-officedocument.presentationml.slideLayout+xml'/><Override PartName='/ppt/theme/theme1.xml' ContentType='application/vnd.openxmlformats-officedocument.theme+xml'/>";
// Relationship ids are "master" and "s1" through "sN"; the sldId entries below refer to the same
// "sN" ids.
string sldIds="";string presentationRels=Rel("master","slideMaster","slideMasters/slideMaster1.xml");
for(int i=0;i<slides.Count;i++)
{
    // Cancellation is checked once per slide. An empty accent falls back to the theme's accent1
    // color.
    token.ThrowIfCancellationRequested();var s=(Dictionary<string,object>)slides[i];string title=ComputerAgentWindow.Value(s,"title"),body=ComputerAgentWindow.Value(s,"body"),accent=ComputerAgentWindow.Value(s,"accent");if(accent.Length==0)accent="A9B684";
    if(progress!=null)progress("正在生成PPT第"+(i+1)+"/"+slides.Count+"页："+title);
    // Slide ids start at 256, the lowest value allowed for a slide id. For example, the third
    // slide gets id 258, relationship s3 and target slides/slide3.xml.
    ct+="<Override PartName='/ppt/slides/slide"+(i+1)+".xml' ContentType='application/vnd.openxmlformats-officedocument.presentationml.slide+xml'/>";sldIds+="<p:sldId id='"+(256+i)+"' r:id='s"+(i+1)+"'/>";presentationRels+=Rel("s"+(i+1),"slide","slides/slide"+(i+1)+".xml");
    // Positions and sizes are in EMUs on a 12192000 × 6858000 slide (13.33 × 7.5 inches). The
    // accent bar spans the full height of the left edge. A title longer than 30 characters drops
    // from 36 pt to 28 pt, and a body longer than 450 characters drops from 22 pt to 16 pt. The
    // index label shows the slide number with two digits, such as "07".
    string accentBar=Shape(2,"",0,0,220000,6858000,100,"243329",false,accent),index=Shape(3,"INTERIOR DESIGN  /  "+(i+1).ToString("00"),700000,550000,10000000,400000,1200,"6A766B",false,null),heading=Shape(4,title,700000,1450000,10500000,1250000,title.Length>30?2800:3600,"243329",true,null),copy=Shape(5,body,730000,3050000,10000000,3000000,body.Length>450?1600:2200,"455347",false,null);
    Put(zip,"ppt/slides/slide"+(i+1)+".xml","<p:sld xmlns:p='http://schemas.openxmlformats.org/presentationml/2006/main' xmlns:a='http://schemas.openxmlformats.org/drawingml/2006/main' xmlns:r='http://schemas.openxmlformats.org/officeDocument/2006/relationships'><p:cSld><p:bg><p:bgPr><a:solidFill><a:srgbClr val='F4F2EB'/></a:solidFill><a:effectLst/></p:bgPr></p:bg><p:spTree>"+Group()+accentBar+index+heading+copy+"</p:spTree></p:cSld><p:clrMapOvr><a:masterClrMapping/></p:clrMapOvr></p:sld>");
    // Every slide links to the single blank layout, which in turn links to the single master.
    Put(zip,"ppt/slides/_rels/slide"+(i+1)+".xml.rels",Rels(Rel("layout","slideLayout","../slideLayouts/slideLayout1.xml")));
}
// Written after the loop because the content types and the presentation relationships need every
// slide's entry.
Put(zip,"[Content_Types].xml",ct+"</Types>");Put(zip,"_rels/.rels",Rels(Rel("office","officeDocument","ppt/presentation.xml")));
// Master ids must be at least 2^31, hence 2147483648; the layout id 2147483649 in the master
// follows it. The slide size is the 16:9 widescreen format.
Put(zip,"ppt/presentation.xml","<p:presentation xmlns:p='http://schemas.openxmlformats.org/presentationml/2006/main' xmlns:a='http://schemas.openxmlformats.org/drawingml/2006/main' xmlns:r='http://schemas.openxmlformats.org/officeDocument/2006/relationships'><p:sldMasterIdLst><p:sldMasterId id='2147483648' r:id='master'/></p:sldMasterIdLst><p:sldIdLst>"+sldIds+"</p:sldIdLst><p:sldSz cx='12192000' cy='6858000' type='screen16x9'/><p:notesSz cx='6858000' cy='9144000'/></p:presentation>");
Put(zip,"ppt/_rels/presentation.xml.rels",Rels(presentationRels));
Put(zip,"ppt/slideMasters/slideMaster1.xml","<p:sldMaster xmlns:p='http://schemas.openxmlformats.org/presentationml/2006/main' xmlns:a='http://schemas.openxmlformats.org/drawingml/2006/main' xmlns:r='http://schemas.openxmlformats.org/officeDocument/2006/relationships'><p:cSld><p:spTree>"+Group()+"</p:spTree></p:cSld><p:clrMap bg1='lt1' tx1='dk1' bg2='lt2' tx2='dk2' accent1='accent1' accent2='accent2' accent3='accent3' accent4='accent4' accent5='accent5' accent6='accent6' hlink='hlink' folHlink='folHlink'/><p:sldLayoutIdLst><p:sldLayoutId id='2147483649' r:id='layout'/></p:sldLayoutIdLst><p:txStyles><p:titleStyle/><p:bodyStyle/><p:otherStyle/></p:txStyles></p:sldMaster>");
Put(zip,"ppt/slideMasters/_rels/slideMaster1.xml.rels",Rels(Rel("layout","slideLayout","../slideLayouts/slideLayout1.xml")+Rel("theme","theme","../theme/theme1.xml")));
Put(zip,"ppt/slideLayouts/slideLayout1.xml","<p:sldLayout xmlns:p='http://schemas.openxmlformats.org/presentationml/2006/main' xmlns:a='http://schemas.openxmlformats.org/drawingml/2006/main' xmlns:r='http://schemas.openxmlformats.org/officeDocument/2006/relationships' type='blank' preserve='1'><p:cSld name='Blank'><p:spTree>"+Group()+"</p:spTree></p:cSld><p:clrMapOvr><a:masterClrMapping/></p:clrMapOvr></p:sldLayout>");
Put(zip,"ppt/slideLayouts/_rels/slideLayout1.xml.rels",Rels(Rel("master","slideMaster","../slideMasters/slideMaster1.xml")));
// The name and color arrays are paired by index, and their order follows the sequence a color
// scheme requires.
string colors="";string[] themeNames="dk1|lt1|dk2|lt2|accent1|accent2|accent3|accent4|accent5|accent6|hlink|folHlink".Split('|'),themeColors="243329|FFFFFF|455347|F4F2EB|A9B684|B79A74|7D9B9A|D2BB91|A39BB5|9EB3A1|447799|775588".Split('|');for(int i=0;i<themeNames.Length;i++)colors+="<a:"+themeNames[i]+"><a:srgbClr val='"+themeColors[i]+"'/></a:"+themeNames[i]+">";
// phClr is the placeholder color that the style lists take from the color in use. Each style list
// below repeats its entry three times.
string fill="<a:solidFill><a:schemeClr val='phClr'/></a:solidFill>",line="<a:ln w='9525'>"+fill+"<a:prstDash val='solid'/></a:ln>";
Put(zip,"ppt/theme/theme1.xml","<a:theme xmlns:a='http://schemas.openxmlformats.org/drawingml/2006/main' name='Natural'><a:themeElements><a:clrScheme name='Natural'>"+colors+"</a:clrScheme><a:fontScheme name='YaHei'><a:majorFont><a:latin typeface='Microsoft YaHei'/><a:ea typeface='Microsoft YaHei'/><a:cs typeface='Arial'/></a:majorFont><a:minorFont><a:latin typeface='Microsoft YaHei'/><a:ea typeface='Microsoft YaHei'/><a:cs typeface='Arial'/></a:minorFont></a:fontScheme><a:fmtScheme name='Simple'><a:fillStyleLst>"+fill+fill+fill+"</a:fillStyleLst><a:lnStyleLst>"+line+line+line+"</a:lnStyleLst><a:effectStyleLst><a:effectStyle><a:effectLst/></a:effectStyle><a:effectStyle><a:effectLst/></a:effectStyle><a:effectStyle><a:effectLst/></a:effectStyle></a:effectStyleLst><a:bgFillStyleLst>"+fill+fill+fill+"</a:bgFillStyleLst></a:fmtScheme></a:themeElements></a:theme>");
}
// The temporary file is verified before it is renamed, and the final file is verified again under
// its real name. After a successful move the temporary file no longer exists, so the finally block
// deletes it only when a step failed or was cancelled.
AgentArtifacts.Verify(workspace,new[]{Path.GetFileName(temp)},token);token.ThrowIfCancellationRequested();File.Move(temp,final);AgentArtifacts.Verify(workspace,new[]{fileName},token);return "PPT导出成功："+fileName+"；"+slides.Count+"页，标题与正文可编辑，已核验Office文件结构。";
}
finally{if(File.Exists(temp))File.Delete(temp);}
}
}
internal static class AgentArtifacts
{
/// <summary>
/// True when the folder holds at least one file or subfolder.
/// </summary>
internal static bool ContainsFiles(string root)
{
return Directory.GetFiles(root).Length>0 || Directory.GetDirectories(root).Length>0;
}
/// <summary>
/// Like the overload above, but ignores files named AGENTS.md and the one named subfolder, both
/// matched case-insensitively.
/// </summary>
internal static bool ContainsFiles(string root,string ignoredFolder)
{
foreach(string file in Directory.GetFiles(root))if(!Path.GetFileName(file).Equals("AGENTS.md",StringComparison.OrdinalIgnoreCase))return true;
foreach(string folder in Directory.GetDirectories(root))if(!string.Equals(Path.GetFileName(folder),ignoredFolder,StringComparison.OrdinalIgnoreCase))return true;
return false;
}
/// <summary>
/// Checks up to eight relative paths under root and returns one entry per path with its name, byte
/// count, lowercase SHA-256 hex and a label for the kind of check that passed. The first failure
/// throws, so no partial list is returned.
/// </summary>
internal static List<Dictionary<string,object>> Verify(string root,string[] paths,CancellationToken token)
{
var result=new List<Dictionary<string,object>>();var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
if(paths.Length>8)throw new Exception("每次交付最多8个产物。");
// The trailing separator keeps a sibling such as "C:\work2\x" from passing the prefix test for
// root "C:\work".
string basePath=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
foreach(string relativePath in paths)
{
token.ThrowIfCancellationRequested();
// Rejecting any colon also blocks drive-qualified paths and the name:stream form.
if(String.IsNullOrWhiteSpace(relativePath) || relativePath.Length>240 || Path.IsPathRooted(relativePath) || relativePath.IndexOf(':')>=0)throw new Exception("产物必须使用作品目录内的相对路径。");
string full=Path.GetFullPath(Path.Combine(root,relativePath));
// Duplicates are detected on the resolved full path, so "a.png" and ".\A.png" count as the same
// artifact.
if(!full.StartsWith(basePath,StringComparison.OrdinalIgnoreCase) || !seen.Add(full))throw new Exception("产物路径越界或重复。");
string item=full;
// Walks from the file up through each parent, ending at the root itself. For root C:\w and path
// a\b.png it checks C:\w\a\b.png, then C:\w\a, then C:\w. GetAttributes throws on a missing path,
// so a missing artifact also fails here.
while(item!=null && (item.Equals(basePath.TrimEnd(Path.DirectorySeparatorChar),StringComparison.OrdinalIgnoreCase) || item.StartsWith(basePath,StringComparison.OrdinalIgnoreCase)))
{
if((File.GetAttributes(item)&FileAttributes.ReparsePoint)!=0)throw new Exception("不接受通过目录联接或符号链接引用的产物。");
item=Path.GetDirectoryName(item);
}
using(var stream=new FileStream(full,FileMode.Open,FileAccess.Read,FileShare.Read))
{
// Files must be between 1 byte and 512 MiB.
if(stream.Length<=0 || stream.Length>512L*1024*1024)throw new Exception("产物为空或超过512MB核验上限："+relativePath);
var header=new byte[32];int read=stream.Read(header,0,header.Length);string extension=Path.GetExtension(full).ToLowerInvariant(),verification="exists_nonempty_sha256";
if(extension==".mp4" || extension==".mov" || extension==".m4v")
{
// An ISO media file starts with a box whose type at bytes 4 to 7 must be "ftyp".
if(read<12 || Encoding.ASCII.GetString(header,4,4)!="ftyp")throw new Exception("视频文件头无效，可能将网页或源码改名为视频："+relativePath);
ValidateIsoMedia(stream,token);verification="iso_media_structure_sha256";
}
else if(extension==".png" || extension==".jpg" || extension==".jpeg" || extension==".gif" || extension==".bmp")
{
// Decoding with image-data validation enabled; the stream is rewound because the header read moved
// it.
stream.Position=0;using(var image=System.Drawing.Image.FromStream(stream,true,true))if(image.Width<1 || image.Height<1)throw new Exception("图像不可解码："+relativePath);
verification="image_decode_sha256";
}
else if(extension==".docx" || extension==".xlsx" || extension==".pptx")
{
// leaveOpen is true because the same stream is rewound and hashed after the package checks.
stream.Position=0;using(var zip=new ZipArchive(stream,ZipArchiveMode.Read,true))
{
if(extension==".pptx")
{
bool hasSlide=false;
foreach(var entry in zip.Entries)if(System.Text.RegularExpressions.Regex.IsMatch(entry.FullName,"^ppt/slides/slide[0-9]+\\.xml$")){CheckXml(zip,entry.FullName,"sld");hasSlide=true;}
if(!hasSlide)throw new Exception("PPT文件没有任何有效幻灯片。");
ValidateSlideRelationships(zip,token);
}
// Every Office file needs a content types part plus its main part, whose root element depends on
// the extension: document for .docx, workbook for .xlsx, presentation for .pptx.
CheckXml(zip,"[Content_Types].xml","Types");CheckXml(zip,extension==".docx"?"word/document.xml":extension==".xlsx"?"xl/workbook.xml":"ppt/presentation.xml",extension==".docx"?"document":extension==".xlsx"?"workbook":"presentation");
}
verification="office_package_xml_sha256";
}
else if(extension==".pdf" && (read<5 || Encoding.ASCII.GetString(header,0,5)!="%PDF-"))throw new Exception("PDF文件头无效："+relativePath);
// The hash covers the whole file from offset 0, whatever the earlier checks read.
stream.Position=0;using(var sha=SHA256.Create())
{
var buffer=new byte[64*1024];int count;
while((count=stream.Read(buffer,0,buffer.Length))>0){token.ThrowIfCancellationRequested();sha.TransformBlock(buffer,0,count,buffer,0);}
sha.TransformFinalBlock(new byte[0],0,0);result.Add(new Dictionary<string,object>{{"name",relativePath},{"bytes",stream.Length},{"sha256",BitConverter.ToString(sha.Hash).Replace("-","").ToLowerInvariant()},{"verification",verification}});
}
}
}
return result;
}
/// <summary>
/// Gathers the r:id of each sldId in presentation.xml, rejecting empty or repeated ids. Each
/// matching relationship must resolve under /ppt/slides/ and point to a readable slide part. Any id
/// left without a relationship fails.
/// </summary>
private static void ValidateSlideRelationships(ZipArchive zip,CancellationToken token)
{
var slideIds=new HashSet<string>(StringComparer.Ordinal);
using(var xml=ReadPackageXml(zip,"ppt/presentation.xml","presentation"))
while(xml.Read())if(xml.NodeType==XmlNodeType.Element && xml.LocalName=="sldId"){string id=xml.GetAttribute("id","http://schemas.openxmlformats.org/officeDocument/2006/relationships");if(String.IsNullOrEmpty(id)||!slideIds.Add(id))throw new Exception("PPT 幻灯片引用无效。");}
if(slideIds.Count==0)throw new Exception("PPT 没有可显示的幻灯片。");
using(var xml=ReadPackageXml(zip,"ppt/_rels/presentation.xml.rels","Relationships"))
while(xml.Read())
{
token.ThrowIfCancellationRequested();
if(xml.NodeType==XmlNodeType.Element && xml.LocalName=="Relationship" && slideIds.Contains(xml.GetAttribute("Id")))
{
string target=xml.GetAttribute("Target");Uri uri;
// Targets are resolved against a placeholder base address for presentation.xml. For example,
// "slides/slide2.xml" becomes /ppt/slides/slide2.xml and is read as entry "ppt/slides/slide2.xml".
// An absolute address on another host, or a "../" path leading outside /ppt/slides/, is rejected.
if(xml.GetAttribute("TargetMode")=="External" || String.IsNullOrEmpty(target) || !Uri.TryCreate(new Uri("https://package.invalid/ppt/presentation.xml"),target,out uri) || uri.Host!="package.invalid" || !uri.AbsolutePath.StartsWith("/ppt/slides/",StringComparison.Ordinal))throw new Exception("PPT 幻灯片指向无效位置。");
CheckXml(zip,Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/')),"sld");
// Removing the id means a second relationship with the same Id is ignored rather than checked
// again.
slideIds.Remove(xml.GetAttribute("Id"));
}
}
if(slideIds.Count>0)throw new Exception("PPT 存在缺少关联文件的幻灯片。");
}
/// <summary>
/// Reads the whole part so that malformed XML throws an exception.
/// </summary>
private static void CheckXml(ZipArchive zip,string name,string rootName)
{
using(var xml=ReadPackageXml(zip,name,rootName))
while(xml.Read()){}
}
/// <summary>
/// The caller owns the returned reader, and CloseInput makes disposing it also close the entry
/// stream. If the root check fails, the stream is disposed here before rethrowing. Parts must be
/// between 1 byte and 8 MiB; DTDs are prohibited and no resolver is set. Only the root's local name
/// is compared, not its namespace.
/// </summary>
private static XmlReader ReadPackageXml(ZipArchive zip,string name,string rootName)
{
var entry=zip.GetEntry(name);if(entry==null || entry.Length<1 || entry.Length>8388608)throw new Exception("Office产物缺少有效的"+name);
var settings=new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,CloseInput=true,MaxCharactersInDocument=8388608};
var stream=entry.Open();
try
{
var reader=XmlReader.Create(stream,settings);reader.MoveToContent();if(reader.LocalName!=rootName)throw new Exception("Office产物XML类型不匹配。");
return reader;
}
catch{stream.Dispose();throw;}
}
/// <summary>
/// Reads a box header: a big-endian 32-bit size and a four-character type. A size of 1 means a
/// 64-bit size follows and the header is 16 bytes; a size of 0 means the box runs to end. The
/// absolute end offset is returned and the stream is left just after the header. For example, 00 00
/// 00 18 "ftyp" at offset 0 returns 24.
/// </summary>
private static long ReadBox(Stream stream,long end,out string kind)
{
byte[] buffer=new byte[8];if(end-stream.Position<8 || stream.Read(buffer,0,8)!=8)throw new Exception("视频容器存在截断的box。");
ulong size=0;for(int i=0;i<4;i++)size=(size<<8)|buffer[i];
kind=Encoding.ASCII.GetString(buffer,4,4);long start=stream.Position-8;int header=8;
if(size==1){if(stream.Read(buffer,0,8)!=8)throw new Exception("视频容器扩展box被截断。");size=0;for(int i=0;i<8;i++)size=(size<<8)|buffer[i];header=16;}
if(size==0)size=(ulong)(end-start);
if(size<(ulong)header || size>(ulong)(end-start))throw new Exception("视频容器box长度无效。");
return start+(long)size;
}
/// <summary>
/// Walks the top-level boxes and the direct children of moov, capping the combined box count at
/// 10000. It requires a non-empty mdat and at least one non-empty trak.
/// </summary>
private static void ValidateIsoMedia(Stream stream,CancellationToken token)
{
stream.Position=0;bool payload=false,track=false;int boxes=0;
while(stream.Position<stream.Length)
{
token.ThrowIfCancellationRequested();if(++boxes>10000)throw new Exception("视频容器结构过于复杂。");
string kind;long next=ReadBox(stream,stream.Length,out kind);
// Because ReadBox leaves the position after the header, next > Position means the box has content.
if(kind=="mdat" && next>stream.Position)payload=true;
if(kind=="moov")
while(stream.Position<next)
{
token.ThrowIfCancellationRequested();if(++boxes>10000)throw new Exception("视频容器结构过于复杂。");
string nested;long child=ReadBox(stream,next,out nested);if(nested=="trak" && child>stream.Position)track=true;stream.Position=child;
}
stream.Position=next;
}
if(!payload ||!track)throw new Exception("视频缺少媒体数据或轨道信息，不能作为完整成片交付。");
}
}
