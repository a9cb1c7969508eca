using System;

namespace GpuTool.Web {
 /// <summary>
 /// A way to the chip; Read throws when nothing answers at the 7-bit I2C address.
 /// </summary>
 public interface IAdapter : IDisposable {
  byte Read(int address,byte register);
 }
}
