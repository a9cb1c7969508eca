using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;

namespace GpuTool.Web {
 /// <summary>
 /// The engine behind the local bridge: settings, the adapter of the mode, readings and monitoring.
 /// Requests arrive on several threads and the tray's timer calls too, so one lock guards the state.
 /// </summary>
 public sealed class Bridge : IDisposable {
  public const int DefaultAddress=0x20;
  readonly string settingsFile;readonly bool test;readonly object gate=new object();readonly List<Snapshot> readings=new List<Snapshot>();
  string mode;int address=DefaultAddress,interval=1000;IAdapter adapter;Timer timer;bool usb,driverReady;string error="";object last;
  /// <summary>
  /// Every caller passes "" for the string arguments of the constructor, State and Action.
  /// </summary>
  public Bridge(string reserved,string dataDirectory,bool test){this.test=test;settingsFile=Path.Combine(dataDirectory,"settings.json");mode=test?"simulation":"hardware";}
  public void Start(){
   lock(gate){
    if(File.Exists(settingsFile))Configure(new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(settingsFile)));
    Ch341Adapter.Check(out usb,out driverReady);
   }
  }
  public object State(string reserved){lock(gate)return new{mode,address,interval,connected=adapter!=null,monitoring=timer!=null,error,device=new{usb,driverReady},last};}
  /// <summary>
  /// A value that is not an integer becomes -1, which every range check refuses.
  /// </summary>
  static int Number(Dictionary<string,object> body,string name,int current){object value;return !body.TryGetValue(name,out value)?current:value is int?(int)value:-1;}
  void Configure(Dictionary<string,object> body){
   object value;string nextMode=body.TryGetValue("mode",out value)?value as string:mode;int nextAddress=Number(body,"address",address),nextInterval=Number(body,"interval",interval);
   if(nextMode!="simulation"&&(nextMode!="hardware"||test))throw new ArgumentException(test?"Test mode allows only simulation":"Unknown mode");
   if(nextAddress<1||nextAddress>127)throw new ArgumentException("Address must be 1 to 127");
   if(nextInterval<100)throw new ArgumentException("Interval must be at least 100 ms");
   mode=nextMode;address=nextAddress;interval=nextInterval;
  }
  void ReadOnce(){
   Snapshot snapshot=new Snapshot();Diagnostics.Read(snapshot,adapter,address);readings.Add(snapshot);
   error=string.Join("; ",snapshot.DiagnosticErrors.Values.Distinct());last=new{time=snapshot.Csv(),registers=Diagnostics.Data(snapshot)};
  }
  void Tick(object unused){lock(gate){if(timer==null)return;ReadOnce();timer.Change(interval,Timeout.Infinite);}}
  void Stop(){if(timer!=null)timer.Dispose();timer=null;}
  void Disconnect(){Stop();if(adapter!=null)adapter.Dispose();adapter=null;}
  public object Action(string action,Dictionary<string,object> body,string reserved){
   lock(gate){
    if(action=="configure"){
     Configure(body);Directory.CreateDirectory(Path.GetDirectoryName(settingsFile));
     File.WriteAllText(settingsFile,new JavaScriptSerializer().Serialize(new{mode,address,interval}));
    }
    else if(action=="connect"){
     Disconnect();
     if(mode=="hardware"){Ch341Adapter.Check(out usb,out driverReady);if(!usb||!driverReady)throw new InvalidOperationException(!usb?"未偵測到 CH341 USB 轉接器，請確認已插上。":"CH341 驅動未就緒，請先安裝驅動。");}
     adapter=mode=="hardware"?(IAdapter)new Ch341Adapter():new SimulatedChip();readings.Clear();last=null;error="";
    }
    else if(action=="disconnect")Disconnect();
    else if(action=="stop")Stop();
    else if(action=="inspect"){
     // While connected, device 0 is held open and is not opened a second time.
     if(!(adapter is Ch341Adapter))Ch341Adapter.Check(out usb,out driverReady);
     return new{usb,driverReady};
    }
    else if(adapter==null&&(action=="read"||action=="start"))throw new InvalidOperationException("晶片尚未連線，請先連線。");
    else if(action=="read"){ReadOnce();return last;}
    else if(action=="start"){if(timer==null)timer=new Timer(Tick,null,interval,Timeout.Infinite);}
    else throw new ArgumentException("Unknown action");
    return State("");
   }
  }
  /// <summary>
  /// Every reading since connect, one line each under a header; "" when there is none.
  /// </summary>
  public string Csv(){
   lock(gate){
    if(readings.Count==0)return "";
    return "time,"+string.Join(",",Diagnostics.Registers.Select(r=>"0x"+r.ToString("X2")))+",errors\r\n"+string.Concat(readings.Select(s=>Diagnostics.Csv(s)+"\r\n"));
   }
  }
  public void Dispose(){lock(gate)Disconnect();}
 }
}
