using System.Runtime.InteropServices;

namespace DravoVo.TouchUtils
{
  /// <summary>
  /// Field order sets the marshaled layout and must match the Win32 POINTER_PEN_INFO.
  /// </summary>
  public struct POINTER_PEN_INFO
  {
    [MarshalAs(UnmanagedType.Struct)]
    public POINTER_INFO PointerInfo;
    public PEN_FLAGS PenFlags;
    public PEN_MASK PenMask;
    public uint Pressure;
    public uint Rotation;
    public int TiltX;
    public int TiltY;
  }
}
