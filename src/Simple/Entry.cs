/*
 * Starts the program in one of several modes chosen by its arguments: it signals a running tray to
 * exit, runs a console test host, starts driver setup elevated, or runs one tray instance per
 * login session. The tray owns a LocalBridge, a loopback HTTP listener that accepts JSON calls
 * only from one allowed origin carrying a random token, and passes them to a Bridge engine. A
 * two-second timer polls the engine to update the menu and icon, handles open and exit signals
 * from other launches, and ends the tray when it has been idle too long.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using GpuTool.Web;

namespace GpuTool.Simple {
 public static class Entry {
  /// <summary>
  /// Session-scoped kernel object name, so the mutex and events of one login session never collide
  /// with another's.
  /// </summary>
  static string Name(string part){return @"Local\ZALMETRO.GPUTOOLWeb."+Process.GetCurrentProcess().SessionId+"."+part;}
  /// <summary>
  /// Opening fails when no instance has created the event, and the signal is then dropped silently.
  /// </summary>
  static void Signal(string part){try{using(EventWaitHandle e=EventWaitHandle.OpenExisting(Name(part)))e.Set();}catch(WaitHandleCannotBeOpenedException){}}
  [STAThread] public static int Main(string[] args){
   try{
    if(args.Length==1&&args[0]=="/exit-tray"){Signal("Exit");return 0;}
    if(args.Length==1&&args[0]=="/service")return 1;
    if(args.Contains("/test-host")){
     // The test host also requires --test-mode and passes true for the bridge's test flag, which
     // makes driver installation fail.
     if(!args.Contains("--test-mode"))throw new ArgumentException("Explicit simulation test mode required");
     string data=args[Array.IndexOf(args,"--data-dir")+1],ready=args[Array.IndexOf(args,"--ready-file")+1];
     using(LocalBridge host=new LocalBridge(data,true)){
      ManualResetEvent quit=new ManualResetEvent(false);
      host.ShutdownRequested+=delegate{quit.Set();};
      // Either an HTTP shutdown request or a line (or end of input) on standard input releases the
      // wait, and the using block then disposes the host.
      ThreadPool.QueueUserWorkItem(delegate{Console.ReadLine();quit.Set();});
      host.Start();
      // Written only after Start, because Origin holds the port chosen there.
      File.WriteAllText(ready,new JavaScriptSerializer().Serialize(new{origin=host.Origin,token=host.Token,website=host.WebsiteUrl,pid=Process.GetCurrentProcess().Id}));
      quit.WaitOne();
     }return 0;
    }
    string action="open";
    // A lone gputool-web: URI is turned into an action; no arguments or a lone /launch keep the
    // default open action, and anything else is rejected.
    if(args.Length==1&&args[0].StartsWith("gputool-web:",StringComparison.OrdinalIgnoreCase))action=LaunchCommand.Parse(args[0]);
    else if(args.Length>0&&(args.Length!=1||args[0]!="/launch"))throw new ArgumentException("Unsupported launch arguments");
    // The runas verb asks for elevation; this path exits without starting the tray.
    if(action=="install-driver"){Process.Start(new ProcessStartInfo{FileName=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"GPUTOOL-Driver-Setup.exe"),UseShellExecute=true,Verb="runas"});return 0;}
    // created is false when another process in this session already owns the mutex, and this
    // launch then only asks that tray to open the website.
    bool created;using(Mutex once=new Mutex(true,Name("Tray"),out created)){
     if(!created){Signal("Open");return 0;}
     try{
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      // Run returns once the context calls ExitThread, and the finally then frees the mutex so a
      // later launch can become the tray.
      using(TrayContext tray=new TrayContext(Name("Open"),Name("Exit")))Application.Run(tray);
     }
     finally{once.ReleaseMutex();}
    }
    return 0;
   }catch(Exception exception){
    // Both paths return 1; only the reporting channel differs.
    if(args.Contains("/test-host"))Console.Error.WriteLine(exception);
    else MessageBox.Show(exception.Message,"GPUTOOL 啟動失敗");
    return 1;
   }
  }
 }
 /// <summary>
 /// Owns the bridge, the tray icon and menu, the polling timer and the two named events, and
 /// releases all of them once in ExitThreadCore.
 /// </summary>
 public sealed class TrayContext : ApplicationContext {
  readonly LocalBridge host;readonly NotifyIcon tray;readonly System.Windows.Forms.Timer timer=new System.Windows.Forms.Timer();
  readonly EventWaitHandle open,exit;
  /// <summary>
  /// ui is a hidden control used to marshal calls from worker threads onto the UI thread; colour is
  /// the last painted colour.
  /// </summary>
  readonly Control ui=new Control();string colour="";Icon icon;bool closing;
  [System.Runtime.InteropServices.DllImport("user32.dll",EntryPoint="DestroyIcon")]static extern bool DestroyIcon(IntPtr handle);
  void PaintIcon(string next){
   // An unchanged colour skips repainting, so every tick can call this without creating new icon
   // handles.
   if(colour==next)return;colour=next;
   using(Bitmap bitmap=new Bitmap(32,32))using(Graphics graphics=Graphics.FromImage(bitmap))using(SolidBrush paint=new SolidBrush(ColorTranslator.FromHtml(next))){
    graphics.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;graphics.Clear(Color.Transparent);
    graphics.FillEllipse(paint,2,2,28,28);
    using(Pen line=new Pen(Color.White,3))graphics.DrawLines(line,new[]{new Point(9,16),new Point(14,21),new Point(23,11)});
    IntPtr handle=bitmap.GetHicon();Icon painted;
    // The handle from GetHicon is not owned by Icon.FromHandle, so a managed clone is kept and the
    // raw handle destroyed at once.
    try{using(Icon created=Icon.FromHandle(handle))painted=(Icon)created.Clone();}finally{DestroyIcon(handle);}
    // The new icon is assigned before the old one is disposed, so the tray never shows a disposed
    // icon.
    tray.Icon=painted;if(icon!=null)icon.Dispose();icon=painted;
   }
  }
  void OpenWebsite(){try{Process.Start(new ProcessStartInfo{FileName=host.WebsiteUrl,UseShellExecute=true});}catch(Exception error){MessageBox.Show(error.Message,"無法開啟診斷網頁");}}
  public TrayContext(string openName,string exitName){
   // Reading Handle creates the hidden window now, on the UI thread, so BeginInvoke from request
   // threads has a target.
   _=ui.Handle;
   // Auto-reset events: each Set is consumed by a single WaitOne, so one signal opens the website
   // once.
   open=new EventWaitHandle(false,EventResetMode.AutoReset,openName);exit=new EventWaitHandle(false,EventResetMode.AutoReset,exitName);
   host=new LocalBridge(Web.Entry.DataDirectory,false);
   host.Start();
   // Shutdown is raised on a request thread, so it is marshalled to the UI thread; the catch
   // covers a control that is already gone.
   host.ShutdownRequested+=delegate{if(!closing)try{ui.BeginInvoke((Action)(()=>ExitThread()));}catch{}};
   ContextMenuStrip menu=new ContextMenuStrip();
   menu.Items.Add("GPUTOOL V3.0.0 · 網頁簡易版").Enabled=false;
   ToolStripItem state=menu.Items.Add("本機工具已啟動");state.Enabled=false;
   ToolStripItem usb=menu.Items.Add("CH341：正在檢查");usb.Enabled=false;
   menu.Items.Add("開啟診斷網頁",null,delegate{OpenWebsite();});
   menu.Items.Add("停止診斷並結束",null,delegate{ExitThread();});
   tray=new NotifyIcon{Visible=true,Text="GPUTOOL V3.0.0",ContextMenuStrip=menu};PaintIcon("#b8860b");tray.DoubleClick+=delegate{OpenWebsite();};
   Directory.CreateDirectory(Web.Entry.DataDirectory);File.WriteAllText(Path.Combine(Web.Entry.DataDirectory,"runtime.json"),new JavaScriptSerializer().Serialize(new{pid=Process.GetCurrentProcess().Id,origin=host.Origin,version="3.0.0"}));
   // The timer is started and the website opened once the constructor finishes setup.
   timer.Interval=2000;timer.Tick+=delegate{
    try{
     // Exit is checked before open, so both arriving in one tick end the tray.
     if(exit.WaitOne(0)){ExitThread();return;}
     if(open.WaitOne(0))OpenWebsite();
     // CheckIdle runs before the state read so an idle stop shows up in this tick; Data turns the
     // state into dictionaries read by key.
     host.CheckIdle();var response=LocalBridge.Data(host.State());var device=(Dictionary<string,object>)response["device"];
     bool connected=(bool)response["connected"],simulation=(string)response["mode"]=="simulation",monitoring=(bool)response["monitoring"];
     string error=Convert.ToString(response["error"]);
     usb.Text=!(bool)device["usb"]?"CH341：未偵測到 USB":!(bool)device["driverReady"]?"CH341：驅動未就緒":"CH341：USB 與驅動已就緒";
     // Priority order: idle disconnection, any error, monitoring, connection, else waiting;
     // simulation changes the wording of the middle two.
     state.Text=host.IdleDisconnected?"網頁已離線 · 監測已停止":error.Length>0?"讀取異常："+error:monitoring?(simulation?"模擬資料監測中":"實機監測中"):connected?(simulation?"模擬通道已連接":"晶片已連線"):"本機工具已啟動 · 等待晶片連線";
     // Same order as the text without the idle case: error, then connected (simulated or real),
     // else the waiting colour.
     PaintIcon(error.Length>0?"#d23939":connected?(simulation?"#2373c8":"#168462"):"#b8860b");
     // Five minutes without an authorised request ends the tray; CheckIdle has already stopped the
     // engine at three.
     if((DateTime.UtcNow-host.LastRequest).TotalMinutes>5)ExitThread();
    }catch(Exception error){state.Text="本機工具異常："+error.Message;PaintIcon("#d23939");}
   };timer.Start();OpenWebsite();
  }
  protected override void ExitThreadCore(){
   // Makes shutdown run once, whichever of the menu, exit event, idle timeout or shutdown request
   // arrives first.
   if(closing)return;closing=true;
   timer.Stop();
   // The timer stops before the bridge is disposed so no tick reads a disposed engine.
   host.Dispose();tray.Visible=false;
   tray.ContextMenuStrip.Dispose();tray.Dispose();if(icon!=null)icon.Dispose();open.Dispose();exit.Dispose();timer.Dispose();ui.Dispose();
   try{File.Delete(Path.Combine(Web.Entry.DataDirectory,"runtime.json"));}catch{}base.ExitThreadCore();
  }
 }
 /// <summary>
 /// Start binds a loopback port and accepts connections, each handled on a worker up to eight at a
 /// time; Handle checks host, origin, token, method and body before dispatching the action.
 /// </summary>
 public sealed class LocalBridge : IDisposable {
  public const string Website="https://zalmetro.com/tool/?zalmetro_tools_gpu=1";public const string AllowedOrigin="https://zalmetro.com";
  /// <summary>
  /// The token is two GUIDs in hex, 64 characters, new for each bridge; exportGate guards the
  /// chunked export state.
  /// </summary>
  readonly Bridge engine;readonly bool test;TcpListener listener;readonly string token=Guid.NewGuid().ToString("N")+Guid.NewGuid().ToString("N");readonly SemaphoreSlim clients=new SemaphoreSlim(8);readonly object exportGate=new object();
  bool closing;byte[] exportBytes;int exportOffset;
  /// <summary>
  /// WebsiteUrl is valid only after Start sets Origin; for port 50123 the fragment is
  /// #port=50123&amp;token= followed by the token.
  /// </summary>
  public string Origin{get;private set;}public string Token{get{return token;}}public string WebsiteUrl{get{return Website+"#port="+new Uri(Origin).Port+"&token="+token;}}public event Action ShutdownRequested;
  public DateTime LastRequest{get;private set;}public bool IdleDisconnected{get;private set;}
  public LocalBridge(string data,bool test){this.test=test;engine=new Bridge("",data,test);LastRequest=DateTime.UtcNow;}
  public void Start(){
   // Port 0 lets the system choose a free port; exclusive use stops other sockets sharing it.
   listener=new TcpListener(IPAddress.Loopback,0);listener.Server.ExclusiveAddressUse=true;listener.Start();
   Origin="http://127.0.0.1:"+((IPEndPoint)listener.LocalEndpoint).Port;engine.Start();
   Task.Run(()=>Accept());
  }
  /// <summary>
  /// Stop and disconnect are issued once after 180 seconds without a request; a new request clears
  /// IdleDisconnected.
  /// </summary>
  public object State(){return engine.State("");}public void CheckIdle(){if((DateTime.UtcNow-LastRequest).TotalSeconds>180&&!IdleDisconnected){engine.Action("stop",new Dictionary<string,object>(),"");engine.Action("disconnect",new Dictionary<string,object>(),"");IdleDisconnected=true;}}
  async Task Accept(){
   // Dispose stops the listener, which ends the pending accept with one of these exceptions; any
   // other socket error, such as a client that reset while it waited, loses only that connection.
   while(!closing){TcpClient client;try{client=await listener.AcceptTcpClientAsync();}catch(ObjectDisposedException){break;}catch(SocketException){if(closing)break;continue;}
    // With all eight slots busy the connection is closed instead of queued; the slot is released
    // whether handling succeeds or fails.
    if(!clients.Wait(0)){client.Close();continue;}_=Task.Run(delegate{
     try{Handle(LocalContext.Parse(client,Origin));}
     catch{client.Close();}finally{clients.Release();}
    });
   }
  }
  void Send(LocalContext c,int code,object value){
   byte[] bytes=Encoding.UTF8.GetBytes(new JavaScriptSerializer{MaxJsonLength=8*1024*1024}.Serialize(value));
   c.Response.StatusCode=code;c.Response.ContentType="application/json; charset=utf-8";c.Response.Headers["Cache-Control"]="no-store";c.Response.Headers["X-Content-Type-Options"]="nosniff";c.Response.OutputStream.Write(bytes,0,bytes.Length);
  }
  static bool Allowed(string action){return action=="status"||action=="configure"||action=="connect"||action=="disconnect"||action=="read"||action=="start"||action=="stop"||action=="inspect"||action=="export"||action=="install-driver"||action=="shutdown";}
  /// <summary>
  /// ArgumentException becomes 400 and other errors 409; the response is always closed, and
  /// ShutdownRequested fires only afterwards, so the shutdown reply is sent first.
  /// </summary>
  void Handle(LocalContext c){
   bool stop=false;
   try{
    // Requires a loopback peer and a Host header naming exactly this listener's address and port.
    if(!IPAddress.IsLoopback(c.Request.RemoteEndPoint.Address)||c.Request.Headers["Host"]!=new Uri(Origin).Authority){Send(c,403,new{Error="Host rejected"});return;}
    // A missing Origin header leaves origin null and is rejected as well.
    string origin;c.Request.Headers.TryGetValue("Origin",out origin);if(origin!=AllowedOrigin){Send(c,403,new{Error="Origin rejected"});return;}
    c.Response.Headers["Access-Control-Allow-Origin"]=AllowedOrigin;c.Response.Headers["Vary"]="Origin";
    string path=c.Request.Url.AbsolutePath;string action=path.StartsWith("/api/")?path.Substring(5):"";
    // Any query string is refused, so parameters travel only in the JSON body.
    if(!Allowed(action)||c.Request.Url.Query!=""){Send(c,404,new{Error="Unknown action"});return;}
    // Preflights are answered before the token check because browsers send them without custom
    // headers; approval is cached for 300 seconds.
    if(c.Request.HttpMethod=="OPTIONS"){
     string method,headers;c.Request.Headers.TryGetValue("Access-Control-Request-Method",out method);c.Request.Headers.TryGetValue("Access-Control-Request-Headers",out headers);
     if(method!="GET"&&method!="POST"){Send(c,405,new{Error="Unsupported method"});return;}
     foreach(string header in (headers??"").Split(',')){string normalized=header.Trim().ToLowerInvariant();if(normalized!=""&&normalized!="content-type"&&normalized!="x-gputool-token"){Send(c,403,new{Error="Header rejected"});return;}}
     c.Response.Headers["Access-Control-Allow-Methods"]="GET, POST, OPTIONS";c.Response.Headers["Access-Control-Allow-Headers"]="Content-Type, X-GPUTOOL-Token";c.Response.Headers["Access-Control-Max-Age"]="300";
     Send(c,200,new{Accepted=true});return;
    }
    string provided;c.Request.Headers.TryGetValue("X-GPUTOOL-Token",out provided);
    if(provided!=token){Send(c,403,new{Error="請從工具選單重新啟動 GPUTOOL，以取得新的本機連線。"});return;}
    // status is the only GET action; every other action must be POST.
    string expected=action=="status"?"GET":"POST";if(c.Request.HttpMethod!=expected){Send(c,405,new{Error="Method rejected"});return;}
    Dictionary<string,object> body=new Dictionary<string,object>();
    if(expected=="POST"){
     if(c.Request.ContentType==null||!c.Request.ContentType.StartsWith("application/json",StringComparison.OrdinalIgnoreCase)){Send(c,400,new{Error="JSON body required"});return;}
     // The decoder throws on invalid UTF-8, and the body is capped at 4096 characters and ten
     // nesting levels; failures reach the catch below.
     using(StreamReader reader=new StreamReader(c.Request.InputStream,new UTF8Encoding(false,true)))body=new JavaScriptSerializer{RecursionLimit=10,MaxJsonLength=4096}.Deserialize<Dictionary<string,object>>(reader.ReadToEnd());
     if(body==null)throw new ArgumentException("JSON object required");
    }
    // Only requests that pass every check count as activity for the idle timers.
    LastRequest=DateTime.UtcNow;IdleDisconnected=false;
    object value;
    if(action=="status")value=engine.State("");
    else if(action=="export"){
     lock(exportGate){
      // Chunks of 49152 bytes, a multiple of three, so chunk base64 has no padding; for 100000
      // bytes, offsets 0, 49152 and 98304 return 49152, 49152 and 1696 bytes.
      int offset=body.ContainsKey("offset")?Convert.ToInt32(body["offset"]):0;
      // Offset 0 always builds a fresh copy; later calls must pass exactly the previous reply's
      // next value.
      if(offset==0){exportBytes=Encoding.UTF8.GetBytes(engine.Csv());exportOffset=0;}
      if(exportBytes==null||offset!=exportOffset||offset>exportBytes.Length)throw new ArgumentException("Invalid CSV offset");
      const int limit=49152;int count=Math.Min(limit,exportBytes.Length-offset);value=new{base64=Convert.ToBase64String(exportBytes,offset,count),next=offset+count,total=exportBytes.Length};
      // The finished buffer is dropped, so a further call must restart at 0.
      exportOffset=offset+count;if(exportOffset==exportBytes.Length)exportBytes=null;
     }
    }
    else if(action=="install-driver"){
     // Refused in test mode and while a chip is connected; the reply reports only that setup
     // started.
     if(test)throw new InvalidOperationException("Test mode prohibits driver installation");var state=Data(engine.State(""));
     if((bool)state["connected"])throw new InvalidOperationException("請先中斷晶片連線，再安裝驅動。");
     Process.Start(new ProcessStartInfo{FileName=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"GPUTOOL-Driver-Setup.exe"),Verb="runas",UseShellExecute=true});value=new{Started=true};
    }
    else if(action=="shutdown"){value=new{Shutdown=true};stop=true;}
    else value=engine.Action(action,body,"");
    // Other allowed actions go to engine.Action with the parsed body.
    Send(c,200,value);
   }
   catch(Exception error){try{Send(c,error is ArgumentException?400:409,new{Error=error.Message});}catch{}}
   finally{try{c.Response.Close();}catch{}if(stop&&ShutdownRequested!=null)ShutdownRequested();}
  }
  /// <summary>
  /// Round-trips through JSON so anonymous-typed values can be read as nested dictionaries.
  /// </summary>
  public static Dictionary<string,object> Data(object value){JavaScriptSerializer serializer=new JavaScriptSerializer();return serializer.Deserialize<Dictionary<string,object>>(serializer.Serialize(value));}
  /// <summary>
  /// closing is set before the listener stops so Accept can tell its own shutdown from a socket
  /// error.
  /// </summary>
  public void Dispose(){closing=true;if(listener!=null)listener.Stop();engine.Dispose();}
 }
}
