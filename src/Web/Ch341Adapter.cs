using System;
using System.IO;
using System.Runtime.InteropServices;

namespace GpuTool.Web {
 /// <summary>
 /// The chip of hardware mode, behind device 0 of the CH341 vendor DLL.
 /// </summary>
 public sealed class Ch341Adapter : IAdapter {
  const string Library="CH341DLL.DLL";static readonly IntPtr Invalid=new IntPtr(-1);
  [DllImport(Library)]static extern IntPtr CH341OpenDevice(uint index);
  [DllImport(Library)]static extern bool CH341ReadI2C(uint index,byte device,byte register,out byte value);
  [DllImport(Library)]static extern void CH341CloseDevice(uint index);
  [DllImport(Library)]static extern uint CH341GetDrvVersion();
  /// <summary>
  /// Without the DLL there is neither driver nor USB.
  /// </summary>
  public static void Check(out bool usb,out bool driverReady){
   try{driverReady=CH341GetDrvVersion()!=0;usb=CH341OpenDevice(0)!=Invalid;if(usb)CH341CloseDevice(0);}catch(DllNotFoundException){usb=driverReady=false;}
  }
  public Ch341Adapter(){if(CH341OpenDevice(0)==Invalid)throw new InvalidOperationException("無法開啟 CH341 USB 轉接器。");}
  public byte Read(int address,byte register){
   byte value;if(!CH341ReadI2C(0,(byte)address,register,out value))throw new IOException("I2C 位址 0x"+address.ToString("X2")+" 沒有回應");
   return value;
  }
  public void Dispose(){CH341CloseDevice(0);}
 }
}
