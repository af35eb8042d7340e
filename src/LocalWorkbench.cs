/*
 * Connects the hosted web page to desktop features in two ways. NativeDictation takes start and
 * stop messages from the WebView2 page, asks the user for consent, runs local zh-CN speech
 * recognition and posts results back as JSON. LocalWorkbench intercepts document requests to the
 * site's root and a few asset paths and answers them from embedded resources. For the root page it
 * injects account metadata: the owner comes from a cache keyed by a hash of the session cookie, or
 * from a fresh fetch of the remote page, or it falls back to an offline owner. The enum and
 * interface set out consent outcomes and the quote-then-submit backend contract.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Script.Serialization;
using System.Speech.Recognition;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
/// <summary>
/// Runs at most one dictation session at a time; session holds the page's GUID id, engine is the
/// recognizer bound to it, and both are set and cleared together.
/// </summary>
internal sealed class NativeDictation:IDisposable
{
 readonly Form owner;
 readonly WebView2 web;
 SpeechRecognitionEngine engine;
 string session;
 bool disposed;
 readonly JavaScriptSerializer json=new JavaScriptSerializer();
 /// <summary>
 /// Sixty seconds after a start the Tick handler calls Stop, which caps each listening session.
 /// </summary>
 readonly System.Windows.Forms.Timer timer=new System.Windows.Forms.Timer{Interval=60000};
 /// <summary>
 /// Any exception while listing recognizers counts as unavailable.
 /// </summary>
 internal bool Available{get{try{return SpeechRecognitionEngine.InstalledRecognizers().Any(delegate(RecognizerInfo item){return item.Culture.Name=="zh-CN";});}catch{return false;}}}
 internal NativeDictation(Form form,WebView2 browser){owner=form;web=browser;web.CoreWebView2.WebMessageReceived+=new EventHandler<CoreWebView2WebMessageReceivedEventArgs>(Receive);timer.Tick+=delegate{Stop();};}
 void Reply(string type,string id,string text)
 {
  if(disposed || owner.IsDisposed || !owner.IsHandleCreated) return;
  // Speech events can arrive off the UI thread, so posting is marshalled through BeginInvoke, and
  // the page source is checked again at that point so a page that has navigated elsewhere gets
  // nothing.
  owner.BeginInvoke(new Action(delegate{if(disposed || web.IsDisposed || web.CoreWebView2==null)return;Uri page;if(!Uri.TryCreate(web.CoreWebView2.Source,UriKind.Absolute,out page) || !Trusted(page))return;web.CoreWebView2.PostWebMessageAsJson(json.Serialize(new{type=type,id=id,text=text}));}));
 }
 static bool Trusted(Uri uri){return uri.Scheme=="https" && (uri.Host=="designhub.example" || uri.Host=="www.designhub.example");}
 void Receive(object sender,CoreWebView2WebMessageReceivedEventArgs args)
 {
  Uri origin;
  // Messages from an unparsable or untrusted source are dropped without a reply.
  if(disposed || !Uri.TryCreate(args.Source,UriKind.Absolute,out origin) || !Trusted(origin))return;
  try
  {
   // An id that is not a GUID ends handling silently, so every reply carries a GUID-shaped id.
   var message=json.Deserialize<Dictionary<string,object>>(args.WebMessageAsJson);var type=ComputerAgentWindow.Value(message,"type");string id=ComputerAgentWindow.Value(message,"id");Guid parsed;if(!Guid.TryParse(id,out parsed))return;
   // A stop for an older session id is ignored, which keeps a late click from ending a newer
   // session.
   if(type=="dictation-stop"){if(session==id)Stop();return;}
   // Any start first ends the current session, so that session's page receives dictation-end
   // before the new one begins.
   if(type!="dictation-start")return;Stop();
   // Consent is asked on every start; answering No replies not-allowed and leaves no session open.
   if(MessageBox.Show(owner,"是否允许语音输入使用电脑麦克风？\r\n语音在本机识别，识别文字只填入输入框，不会自动发送。\r\n每次最多监听60秒，可再次点击麦克风停止。","语音输入",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes){Reply("dictation-error",id,"not-allowed");return;}
   var recognizer=SpeechRecognitionEngine.InstalledRecognizers().FirstOrDefault(delegate(RecognizerInfo item){return item.Culture.Name=="zh-CN";});
   if(recognizer==null){Reply("dictation-error",id,"language-not-supported");return;}
   // current is captured so handlers of a replaced engine see engine!=current and do nothing.
   session=id;engine=new SpeechRecognitionEngine(recognizer);SpeechRecognitionEngine current=engine;
   engine.LoadGrammar(new DictationGrammar());
   engine.SpeechRecognized+=new EventHandler<SpeechRecognizedEventArgs>(delegate(object s,SpeechRecognizedEventArgs e){
    if(engine==current && session==id && !string.IsNullOrWhiteSpace(e.Result.Text))
    {
     // With confidence 0.10 the page gets no-match; with 0.15 or higher it gets the recognized
     // text.
     if(e.Result.Confidence<0.15f)Reply("dictation-error",id,"no-match");else Reply("dictation-result",id,e.Result.Text);
    }
   });
   // The completion handler stops only if the same engine is still active, so a finished old
   // engine cannot end a newer session.
   engine.RecognizeCompleted+=new EventHandler<RecognizeCompletedEventArgs>(delegate{if(!disposed && !owner.IsDisposed && owner.IsHandleCreated)owner.BeginInvoke(new Action(delegate{if(engine==current)Stop();}));});
   engine.SetInputToDefaultAudioDevice();
   // Multiple mode keeps recognizing phrases until Stop cancels it; the timer starts only after
   // capture has begun.
   engine.RecognizeAsync(RecognizeMode.Multiple);timer.Start();
  }
  catch{string failed=session;Stop();if(failed!=null)Reply("dictation-error",failed,"audio-capture");}
 }
 internal void Stop()
 {
  // Fields are cleared before the old engine is cancelled and disposed, so its late events fail
  // the engine==current check.
  timer.Stop();SpeechRecognitionEngine old=engine;string oldSession=session;engine=null;session=null;
  if(old!=null){try{old.RecognizeAsyncCancel();}catch{}old.Dispose();}
  if(oldSession!=null)Reply("dictation-end",oldSession,"");
 }
 /// <summary>
 /// Stop runs before disposed is set so the dictation-end reply can still be posted.
 /// </summary>
 public void Dispose(){Stop();disposed=true;timer.Dispose();if(web.CoreWebView2!=null)web.CoreWebView2.WebMessageReceived-=new EventHandler<CoreWebView2WebMessageReceivedEventArgs>(Receive);}
}
/// <summary>
/// Serves the bundled workbench in place of the remote site's documents, using a
/// CookieContainer-based HTTP fetch to learn the account owner.
/// </summary>
internal sealed class LocalWorkbench:IDisposable
{
 /// <summary>
 /// The whitelist of embedded files; index.html is served only for the root path, never by name.
 /// </summary>
 internal static readonly string[] Assets=new string[]{"index.html","beta.js","beta.css","assistant-agent.js","task-client.js","local-workbench.js"};
 internal string Mode{get;private set;}
 readonly CoreWebView2 core;readonly string cache;readonly Func<CookieContainer,HttpMessageHandler> profileHandler;readonly CancellationTokenSource stop=new CancellationTokenSource();
 bool disposed;
 internal LocalWorkbench(CoreWebView2 core,string cache,Func<CookieContainer,HttpMessageHandler> profileHandler=null)
 {
  this.core=core;this.cache=cache;this.profileHandler=profileHandler;Mode="本机工作台 · 云端账号与计费";
  // Only document-type requests to the site reach Requested.
  core.AddWebResourceRequestedFilter("https://designhub.example/*",CoreWebView2WebResourceContext.All,CoreWebView2WebResourceRequestSourceKinds.Document);
  core.WebResourceRequested+=new EventHandler<CoreWebView2WebResourceRequestedEventArgs>(Requested);
 }
 internal static string AssetName(Uri uri,string method)
 {
  // Returns null unless the request is a GET over https on port 443 to that exact host with no
  // user info; for example /beta.js maps to beta.js, while /index.html maps to null.
  if(uri==null || !uri.IsAbsoluteUri || uri.Scheme!="https" || uri.Host!="designhub.example" || uri.Port!=443 || uri.UserInfo.Length!=0 || method!="GET")return null;
  if(uri.AbsolutePath=="/")return "index.html";
  foreach(string asset in Assets)if(asset!="index.html" && uri.AbsolutePath=="/"+asset)return asset;return null;
 }
 internal static byte[] ReadAsset(string name)
 {
  // Names outside Assets are refused before any resource lookup; resources over 4 MiB are treated
  // as missing.
  if(Array.Find(Assets,delegate(string value){return value==name;})==null)throw new Exception("Unknown bundled workbench asset");
  using(var stream=typeof(LocalWorkbench).Assembly.GetManifestResourceStream("DesignAssistant.UI."+name)){if(stream==null || stream.Length>4194304)throw new Exception("Missing bundled workbench asset: "+name);using(var memory=new MemoryStream()){stream.CopyTo(memory);return memory.ToArray();}}
 }
 /// <summary>
 /// Accepts 3 to 64 characters starting with a lowercase letter or digit; "ab" fails, "a.b" passes.
 /// </summary>
 internal static bool OwnerValid(string name){return name!=null && Regex.IsMatch(name,"^[a-z0-9][a-z0-9._-]{2,63}$");}
 /// <summary>
 /// Produces 64 lowercase hex characters; a null session hashes the same as an empty one.
 /// </summary>
 internal static string SessionHash(string session){using(SHA256 sha=SHA256.Create()){return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(session??""))).Replace("-","").ToLowerInvariant();}}
 internal static string ProfileOwner(string remoteHtml)
 {
  // The content attribute is limited to 256 characters, URL-unescaped, then validated, so the
  // result is null or a valid owner.
  Match m=Regex.Match(remoteHtml,"<meta\\s+name=\"master-local-owner\"\\s+content=\"([^\"]{1,256})\"",RegexOptions.IgnoreCase);
  if(!m.Success)return null;
  string value=Uri.UnescapeDataString(m.Groups[1].Value);return OwnerValid(value)?value:null;
 }
 internal static string Document(string owner,bool offline)
 {
  // Invalid owners are replaced, so only characters the owner pattern allows reach the injected
  // meta tag.
  if(!OwnerValid(owner))owner="desktop-offline";
  string html=Encoding.UTF8.GetString(ReadAsset("index.html"));
  // Both markers must exist because the injections below are plain string replacements.
  if(!html.Contains("<meta charset=\"utf-8\">") || !html.Contains("<script src=\"/beta.js\"></script>"))throw new Exception("Bundled workbench template changed");
  html=html.Replace("<meta charset=\"utf-8\">","<meta charset=\"utf-8\"><meta name=\"master-customer\" content=\"active\"><meta name=\"master-local-owner\" content=\""+owner+"\"><meta name=\"master-billing\" content=\"active\"><meta name=\"master-task-queue\" content=\"enabled\"><meta name=\"master-local-workbench\" content=\"bundled\">");
  html=html.Replace("<script src=\"/beta.js\"></script>","<script src=\"/beta.js\"></script><script src=\"/task-client.js\"></script><script src=\"/local-workbench.js\"></script>");
  if(!html.Contains("<body>"))throw new Exception("Bundled workbench body missing");
  html=html.Replace("<body>","<body><div id=\"local-workbench-state\" role=\"status\" style=\"position:fixed;bottom:12px;left:50%;transform:translateX(-50%);max-width:calc(100vw - 160px);border-radius:8px;z-index:9999;padding:8px 14px;background:#fff0cc;color:#593d08;text-align:center\">当前已加载本机工作台。登录、模型与积分需联网核验；离线不会提交生成。 <a href=\"/login\">连接账户</a></div>");
  return html;
 }
 Dictionary<string,object> Cached(string fingerprint)
 {
  // Files over 16384 bytes, unreadable files, and entries whose hash differs from the current
  // session are all ignored.
  try{if(new FileInfo(cache).Length>16384)return null;var value=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(cache));return OwnerValid(ComputerAgentWindow.Value(value,"owner"))&&ComputerAgentWindow.Value(value,"sessionHash")==fingerprint?value:null;}catch{return null;}}
 void Save(string owner,string fingerprint)
 {
  // Writing to a .next file and then replacing or moving it means readers see either the old file
  // or the new one.
  Directory.CreateDirectory(Path.GetDirectoryName(cache));string next=cache+".next";File.WriteAllText(next,new JavaScriptSerializer().Serialize(new{owner=owner,sessionHash=fingerprint,savedAt=DateTime.UtcNow.ToString("o")}),new UTF8Encoding(false));if(File.Exists(cache))File.Replace(next,cache,null);else File.Move(next,cache);
 }
 void Reply(CoreWebView2WebResourceRequestedEventArgs args,byte[] bytes,string mime,int status=200,string extra="")
 {if(disposed)return;args.Response=core.Environment.CreateWebResourceResponse(new MemoryStream(bytes),status,status==200?"OK":status==302?"Found":"Unavailable","Content-Type: "+mime+"\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nX-DesignAssistant-Workbench: bundled\r\n"+extra);}
 async void Requested(object sender,CoreWebView2WebResourceRequestedEventArgs args)
 {
  // Requests that AssetName rejects are left without a response, so WebView2 loads them normally.
  if(disposed)return;Uri uri;if(!Uri.TryCreate(args.Request.Uri,UriKind.Absolute,out uri))return;string asset=AssetName(uri,args.Request.Method);if(asset==null)return;
  // The deferral keeps the request pending across the awaits below; disposing it completes the
  // request.
  using(CoreWebView2Deferral deferral=args.GetDeferral())
  {
   try{
    if(asset!="index.html"){Reply(args,ReadAsset(asset),asset.EndsWith(".css")?"text/css; charset=utf-8":"application/javascript; charset=utf-8");return;}
    var cookies=await core.CookieManager.GetCookiesAsync("https://designhub.example/");if(disposed)return;
    // If several master_session cookies exist, the last one wins; with none, the empty string is
    // hashed.
    string session="";foreach(var cookie in cookies)if(cookie.Name=="master_session")session=cookie.Value;string fingerprint=SessionHash(session);var cached=Cached(fingerprint);
    // The cache is used only when a session cookie exists and its hash matches the saved one.
    if(session.Length>0 && cached!=null){Mode="本机工作台 · 云端账号与计费";Reply(args,Encoding.UTF8.GetBytes(Document(ComputerAgentWindow.Value(cached,"owner"),true)),"text/html; charset=utf-8");return;}
    var container=new CookieContainer();foreach(var cookie in cookies)container.Add(new Uri("https://designhub.example/"),new System.Net.Cookie(cookie.Name,cookie.Value,"/"));
    // Redirects are disabled so a 302 or 303 from the site can be seen and turned into a login
    // redirect.
    HttpMessageHandler handler=profileHandler!=null?profileHandler(container):new HttpClientHandler{AllowAutoRedirect=false,CookieContainer=container};using(handler){using(var client=new HttpClient(handler)){client.Timeout=TimeSpan.FromSeconds(6);client.MaxResponseContentBufferSize=2097152;System.Net.ServicePointManager.SecurityProtocol=System.Net.SecurityProtocolType.Tls12;
      // Other non-success statuses and a missing owner throw into the offline fallback; a failed
      // cache write does not block the page.
      using(var response=await client.GetAsync("https://designhub.example/",stop.Token)){if(disposed)return;if(response.StatusCode==System.Net.HttpStatusCode.Found || response.StatusCode==System.Net.HttpStatusCode.SeeOther){Mode="请登录云端账户";Reply(args,new byte[0],"text/html",302,"Location: https://designhub.example/login\r\n");return;}response.EnsureSuccessStatusCode();string ownerSource=await response.Content.ReadAsStringAsync();string owner=ProfileOwner(ownerSource);if(owner==null)throw new Exception("Invalid account profile");try{Save(owner,fingerprint);}catch{}Mode="本机工作台 · 云端账号与计费";Reply(args,Encoding.UTF8.GetBytes(Document(owner,false)),"text/html; charset=utf-8");}}}
   }catch(OperationCanceledException){if(!disposed){Mode="本机工作台 · 暂未连接云端";Reply(args,Encoding.UTF8.GetBytes(Document("desktop-offline",true)),"text/html; charset=utf-8");}}
   catch{if(!disposed){Mode="本机工作台 · 暂未连接云端";Reply(args,Encoding.UTF8.GetBytes(Document("desktop-offline",true)),"text/html; charset=utf-8");}}
  }
 }
 /// <summary>
 /// Repeated calls do nothing; cancelling the token aborts any profile fetch still running.
 /// </summary>
 public void Dispose(){if(disposed)return;disposed=true;stop.Cancel();core.WebResourceRequested-=new EventHandler<CoreWebView2WebResourceRequestedEventArgs>(Requested);}
}
internal enum AgentConsent{Denied,Approved,PermissionChanged}
/// <summary>
/// Submit receives a quote dictionary along with the messages and an observation; both calls take a
/// cancellation token.
/// </summary>
internal interface IAgentBackend
{
 Task<Dictionary<string,object>> Quote(List<object> messages,bool image,CancellationToken token);
 Task<Dictionary<string,object>> Submit(List<object> messages,AgentObservation observation,Dictionary<string,object> quote,CancellationToken token);
}
