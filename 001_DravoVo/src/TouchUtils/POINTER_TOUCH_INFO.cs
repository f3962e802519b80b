using DravoVo.Utils;
using System.Runtime.InteropServices;

namespace DravoVo.TouchUtils
{
  /// <summary>
  /// The sequential field order is the marshaled layout; keep it matching the Win32
  /// POINTER_TOUCH_INFO.
  /// </summary>
  public struct POINTER_TOUCH_INFO
  {
    [MarshalAs(UnmanagedType.Struct)]
    public POINTER_INFO PointerInfo;
    public TOUCH_FLAGS TouchFlags;
    public TOUCH_MASK TouchMask;
    [MarshalAs(UnmanagedType.Struct)]
    public RECT ContactArea;
    [MarshalAs(UnmanagedType.Struct)]
    public RECT ContactAreaRaw;
    public uint Orientation;
    public uint Pressure;
  }
}
