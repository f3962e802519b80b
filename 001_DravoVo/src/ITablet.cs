using System;
using System.Runtime.InteropServices;

namespace DravoVo
{
  /// <summary>
  /// Dummy1 and Dummy2 occupy the first two vtable slots. GetName must stay third,
  /// Dummy3 fourth and GetHardwareCaps fifth.
  /// </summary>
  [ComImport]
  [Guid("1CB2EFC3-ABC7-4172-8FCB-3BC9CB93E29F")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public interface ITablet
  {
    void Dummy1();

    void Dummy2();

    void GetName(out IntPtr pname);

    void Dummy3();

    void GetHardwareCaps(out uint caps);
  }
}
