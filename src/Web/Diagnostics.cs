/*
 * Reads a fixed list of registers into a Snapshot, keeping either a value or an error message per
 * register so one failure does not stop the others, and renders the results as keyed data or CSV
 * columns.
 */
using System;
using System.Linq;

namespace GpuTool.Web {
 public static class Diagnostics {
  /// <summary>
  /// This order fixes the order of dictionary keys and CSV columns.
  /// </summary>
  public static readonly byte[] Registers={0x22,0x23,0x24,0x2A,0x38,0x3C};
  public static void Read(Snapshot snapshot,IAdapter adapter,int address){
   foreach(byte register in Registers)try{snapshot.Diagnostics[register]=adapter.Read(address,register);}catch(Exception error){snapshot.Diagnostics[register]=null;snapshot.DiagnosticErrors[register]=error.Message;}
  }
  public static object Data(Snapshot snapshot){
   return Registers.ToDictionary(r=>r.ToString("X2"),r=>{
    byte?value;snapshot.Diagnostics.TryGetValue(r,out value);string error;snapshot.DiagnosticErrors.TryGetValue(r,out error);
    return new{value=value,hex=value.HasValue?"0x"+value.Value.ToString("X2"):null,error=error??""};
   });
  }
  public static string Csv(Snapshot snapshot){
   // A missing value becomes an empty column; all errors join into one quoted field with quotes
   // doubled.
   return snapshot.Csv()+","+string.Join(",",Registers.Select(r=>{byte? value;snapshot.Diagnostics.TryGetValue(r,out value);return value.HasValue?"0x"+value.Value.ToString("X2"):"";}))+",\""+string.Join("; ",snapshot.DiagnosticErrors.Select(p=>"0x"+p.Key.ToString("X2")+": "+p.Value)).Replace("\"","\"\"")+"\"";
  }
 }
}
