using System;

namespace DravoVo.TouchUtils
{
  /// <summary>
  /// Bit values follow the Win32 POINTER_FLAG constants. For example, INRANGE | INCONTACT | DOWN is
  /// 0x10006.
  /// </summary>
  [Flags]
  public enum POINTER_FLAGS
  {
    NONE = 0,
    NEW = 1,
    INRANGE = 2,
    /// <summary>
    /// Bit 0x8 is left undefined between INCONTACT and FIRSTBUTTON.
    /// </summary>
    INCONTACT = 4,
    FIRSTBUTTON = 16, // 0x00000010
    SECONDBUTTON = 32, // 0x00000020
    THIRDBUTTON = 64, // 0x00000040
    FOURTHBUTTON = 128, // 0x00000080
    FIFTHBUTTON = 256, // 0x00000100
    PRIMARY = 8192, // 0x00002000
    CONFIDENCE = 16384, // 0x00004000
    CANCELED = 32768, // 0x00008000
    DOWN = 65536, // 0x00010000
    UPDATE = 131072, // 0x00020000
    UP = 262144, // 0x00040000
    WHEEL = 524288, // 0x00080000
    HWHEEL = 1048576, // 0x00100000
    CAPTURECHANGED = 2097152, // 0x00200000
  }
}
