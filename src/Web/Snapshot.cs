using System;
using System.Collections.Generic;

namespace GpuTool.Web {
 /// <summary>
 /// One reading of the chip; a register that failed has a null value and a message.
 /// </summary>
 public sealed class Snapshot {
  public DateTime Time{get;}=DateTime.UtcNow;
  public Dictionary<byte,byte?> Diagnostics{get;}=new Dictionary<byte,byte?>();public Dictionary<byte,string> DiagnosticErrors{get;}=new Dictionary<byte,string>();
  /// <summary>
  /// The row's leading column; Diagnostics.Csv appends the registers.
  /// </summary>
  public string Csv(){return Time.ToString("o");}
 }
}
