using System;

namespace GpuTool.Simple {
 public static class LaunchCommand {
  const string Scheme="gputool-web:";
  /// <summary>
  /// Both link forms name the action: "gputool-web:open" and "gputool-web://install-driver/".
  /// </summary>
  public static string Parse(string link){
   string action=link.StartsWith(Scheme,StringComparison.OrdinalIgnoreCase)?link.Substring(Scheme.Length).Trim('/'):"";
   if(action!="open"&&action!="install-driver")throw new ArgumentException("Unsupported launch link: "+link);
   return action;
  }
 }
}
