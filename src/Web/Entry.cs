using System;
using System.IO;

namespace GpuTool.Web {
 public static class Entry {
  /// <summary>
  /// Per-user folder for the settings and runtime.json.
  /// </summary>
  public static string DataDirectory{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ZALMETRO","GPUTOOLWeb");}}
 }
}
