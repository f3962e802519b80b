using System.Runtime.InteropServices;

namespace DravoVo
{
  /// <summary>
  /// The native side writes a TouchDeviceKind value, so its numbering must match (Mouse 0, Pen 1,
  /// Touch 2).
  /// </summary>
  [ComImport]
  [Guid("C247F616-BBEB-406A-AED3-F75E656599AE")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public interface ITablet2
  {
    void GetDeviceKind(out TouchDeviceKind kind);
  }
}
