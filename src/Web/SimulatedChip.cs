using System.IO;

namespace GpuTool.Web {
 /// <summary>
 /// The chip of simulation mode: it answers only at the default address, and each read moves the
 /// values on so that monitoring shows change.
 /// </summary>
 public sealed class SimulatedChip : IAdapter {
  int reads;
  public byte Read(int address,byte register){
   if(address!=Bridge.DefaultAddress)throw new IOException("I2C 位址 0x"+address.ToString("X2")+" 沒有回應");
   return (byte)(register+reads++);
  }
  public void Dispose(){}
 }
}
