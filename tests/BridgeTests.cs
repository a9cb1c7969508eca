/*
 * Drives the bridge over raw sockets, the way the diagnostics page does, and checks its guards,
 * engine rules, persistence and launch links. Each test either starts an in-process LocalBridge
 * through Open or runs the assembly as a separate test host that announces its origin, token and
 * pid in a ready file. Call writes one request with the Origin and token headers and reads until
 * the server closes the connection. Post, Export, Time and Registers build on Call to unpack the
 * JSON answers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using GpuTool.Simple;
using Xunit;

namespace GpuTool.Tests {
 public class BridgeTests : IDisposable {
  /// <summary>
  /// Each test instance gets its own temporary data folder, and Dispose deletes it. Open or the
  /// ready file fills in origin and token before Call is used.
  /// </summary>
  readonly string data=Path.Combine(Path.GetTempPath(),"gputool-"+Guid.NewGuid().ToString("N"));string origin,token;
  public void Dispose(){if(Directory.Exists(data))Directory.Delete(data,true);}
  LocalBridge Open(bool test){LocalBridge bridge=new LocalBridge(data,test);bridge.Start();origin=bridge.Origin;token=bridge.Token;return bridge;}
  /// <summary>
  /// One raw HTTP/1.1 exchange as the diagnostics page sends it: the status, the head and the JSON body.
  /// </summary>
  (int status,string head,Dictionary<string,object> body) Call(string method,string action,string json="{}",string headers="Origin: "+LocalBridge.AllowedOrigin+"\r\n",string key=null){
   Uri uri=new Uri(origin);
   using(TcpClient client=new TcpClient(uri.Host,uri.Port)){
    // Passing key "" sends an empty token header, not the real one, because only null falls back
    // to the stored token.
    byte[] request=Encoding.UTF8.GetBytes(method+" /api/"+action+" HTTP/1.1\r\nHost: "+uri.Authority+"\r\n"+headers+"X-GPUTOOL-Token: "+(key??token)+"\r\nContent-Type: application/json\r\nContent-Length: "+Encoding.UTF8.GetByteCount(json)+"\r\n\r\n"+json);
    client.GetStream().Write(request,0,request.Length);
    // ReadToEnd only returns because the server closes the connection after every answer. The head
    // is split from the body at the first blank line.
    string[] response=new StreamReader(client.GetStream()).ReadToEnd().Split(new[]{"\r\n\r\n"},2,StringSplitOptions.None);
    return (int.Parse(response[0].Split(' ')[1]),response[0],new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(response[1]));
   }
  }
  Dictionary<string,object> Post(string action,string json="{}"){return Call("POST",action,json).body;}
  /// <summary>
  /// Takes the CSV chunk by chunk, from offset 0 on through each "next".
  /// </summary>
  string Export(){
   StringBuilder csv=new StringBuilder();
   // Total starts at -1 so the first request always happens. With an empty log the answer has next
   // 0 and total 0, so the loop stops after one call.
   for(int offset=0,total=-1;offset!=total;){var chunk=Post("export","{\"offset\":"+offset+"}");csv.Append(Encoding.UTF8.GetString(Convert.FromBase64String((string)chunk["base64"])));offset=(int)chunk["next"];total=(int)chunk["total"];}
   return csv.ToString();
  }
  string Time(){return (string)((Dictionary<string,object>)Call("GET","status").body["last"])["time"];}
  static IEnumerable<object> Registers(Dictionary<string,object> reading){return ((Dictionary<string,object>)reading["registers"]).Values.Cast<Dictionary<string,object>>().Select(r=>r["value"]);}
  static Process Host(string arguments){
   string exe=typeof(LocalBridge).Assembly.Location;bool mono=Type.GetType("Mono.Runtime")!=null;
   // Under Mono the assembly is passed to the mono executable. Otherwise it runs directly.
   // Standard error is redirected so the refusal message can be read.
   return Process.Start(new ProcessStartInfo{FileName=mono?"mono":exe,Arguments=(mono?"\""+exe+"\" ":"")+"/test-host "+arguments,UseShellExecute=false,RedirectStandardInput=true,RedirectStandardError=true});
  }

  [Fact] public void TestHostDoesEveryJobAndEndsOnShutdown(){
   string ready=Path.Combine(data,"ready.json");Directory.CreateDirectory(data);
   // Without --test-mode the host must refuse, write "test mode" to standard error and exit with
   // code 1.
   using(Process refused=Host("--data-dir "+data+" --ready-file "+ready)){Assert.Contains("test mode",refused.StandardError.ReadToEnd());refused.WaitForExit();Assert.Equal(1,refused.ExitCode);}
   using(Process host=Host("--test-mode --data-dir "+data+" --ready-file "+ready)){
    // Waits up to 300 × 100 ms for the ready file, then pauses 100 ms more before reading it.
    for(int wait=0;!File.Exists(ready)&&wait<300;wait++)Thread.Sleep(100);Thread.Sleep(100);
    Dictionary<string,object> link=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(ready));origin=(string)link["origin"];token=(string)link["token"];
    Assert.Equal(host.Id,link["pid"]);
    Assert.Equal(false,Call("GET","status").body["connected"]);
    Assert.Equal(100,Post("configure","{\"interval\":100}")["interval"]);
    Assert.Equal(true,Post("connect")["connected"]);
    Assert.DoesNotContain(null,Registers(Post("read")));
    Assert.Equal(true,Post("start")["monitoring"]);
    // With the interval set to 100 ms, two status readings taken 500 ms apart must carry different
    // sample times, which shows monitoring is running.
    Thread.Sleep(500);string first=Time();Thread.Sleep(500);Assert.NotEqual(first,Time());
    Assert.Equal(false,Post("stop")["monitoring"]);
    Assert.Contains("usb",Post("inspect").Keys);
    string[] lines=Export().Split(new[]{"\r\n"},StringSplitOptions.RemoveEmptyEntries);
    // The export header lists six register columns and an errors column, and some row must be
    // stamped with the earlier sample time.
    Assert.Equal("time,0x22,0x23,0x24,0x2A,0x38,0x3C,errors",lines[0]);Assert.Contains(lines,l=>l.StartsWith(first+",0x"));
    Assert.Equal(false,Post("disconnect")["connected"]);
    Assert.Equal(409,Call("POST","install-driver").status);
    // Shutdown still answers 200 before the host process ends with exit code 0.
    Assert.Equal(200,Call("POST","shutdown").status);
    Assert.True(host.WaitForExit(10000));Assert.Equal(0,host.ExitCode);
   }
   // A new engine on the same folder reads the saved settings back.
   using(LocalBridge again=Open(true))Assert.Equal(100,LocalBridge.Data(again.State())["interval"]);
  }
  [Fact] public void GuardsRefuseForeignRequests(){
   using(Open(true)){
    string preflight="Origin: "+LocalBridge.AllowedOrigin+"\r\nAccess-Control-Request-Method: POST\r\nAccess-Control-Request-Headers: ";
    // A request without an Origin header, or with an empty token, gets 403 even for status.
    Assert.Equal(403,Call("GET","status",headers:"").status);
    Assert.Equal(403,Call("GET","status",key:"").status);
    Assert.Equal(405,Call("GET","connect").status);
    // A preflight is allowed without a token only when it asks for exactly these headers. The
    // answer names them in canonical case, while any other requested header gets 403.
    var allowed=Call("OPTIONS","connect",headers:preflight+"content-type, x-gputool-token\r\n",key:"");
    Assert.Equal(200,allowed.status);Assert.Contains("Access-Control-Allow-Headers: Content-Type, X-GPUTOOL-Token",allowed.head);
    Assert.Equal(403,Call("OPTIONS","connect",headers:preflight+"x-other\r\n",key:"").status);
    Assert.Equal(404,Call("GET","nothing").status);
    // A request that can't be read is closed without an answer.
    Uri uri=new Uri(origin);
    // A request line of only "x" fails to parse, so the reader sees an empty stream rather than a
    // status line.
    using(TcpClient client=new TcpClient(uri.Host,uri.Port)){client.GetStream().Write(new byte[]{(byte)'x',13,10,13,10},0,5);Assert.Equal("",new StreamReader(client.GetStream()).ReadToEnd());}
   }
  }
  [Fact] public void EngineRefusesBadSettingsAndActionsWithoutChip(){
   using(Open(true)){
    // Each setting is refused: an address of 200, an address sent as a string, an interval of 99
    // ms just below the accepted 100, and an unknown mode.
    foreach(string bad in new[]{"{\"address\":200}","{\"address\":\"32\"}","{\"interval\":99}","{\"mode\":\"hardware\"}"})Assert.Equal(400,Call("POST","configure",bad).status);
    Assert.False(File.Exists(Path.Combine(data,"settings.json")));
    Assert.Equal(409,Call("POST","read").status);Assert.Equal(409,Call("POST","start").status);
    Assert.Equal(200,Call("POST","stop").status);Assert.Equal(200,Call("POST","disconnect").status);
    // An empty log exports a total of 0, and an offset of 5 past that total is refused with 400.
    Assert.Equal(0,Post("export")["total"]);Assert.Equal(400,Call("POST","export","{\"offset\":5}").status);
   }
  }
  [Fact] public void ReadAtAnotherAddressReportsEveryRegisterError(){
   using(Open(true)){
    // Address 80 is 0x50, so every register read fails and comes back null.
    Post("connect");Post("configure","{\"address\":80}");
    Assert.All(Registers(Post("read")),Assert.Null);
    Assert.Equal("I2C 位址 0x50 沒有回應",Call("GET","status").body["error"]);
    // The failed row keeps all six register cells empty and puts each register's error message
    // into the quoted errors column.
    Assert.Contains(",,,,,,\"0x22: I2C 位址 0x50 沒有回應; 0x23: I2C",Export());
    Post("configure","{\"address\":32}");Post("read");
    Assert.Equal("",Call("GET","status").body["error"]);
   }
  }
  [Fact] public void HardwareWithoutTheVendorDllRefusesToConnect(){
   using(Open(false)){
    var refused=Call("POST","connect");
    // The refusal carries its text under "Error", capitalised unlike the other JSON fields.
    Assert.Equal(409,refused.status);Assert.Contains("CH341",(string)refused.body["Error"]);
    Assert.Equal(false,Post("inspect")["driverReady"]);
   }
  }
  [Fact] public void LaunchLinksNameTheirAction(){
   Assert.Equal("open",LaunchCommand.Parse("gputool-web:open"));
   Assert.Equal("install-driver",LaunchCommand.Parse("GPUTOOL-WEB://install-driver/"));
   Assert.Throws<ArgumentException>(()=>LaunchCommand.Parse("gputool-web://format/"));
  }
 }
}
