using System;

namespace DravoVo.TouchUtils
{
  /// <summary>
  /// Bit values follow the Win32 PEN_FLAG constants and may combine; NONE is 0.
  /// </summary>
  [Flags]
  public enum PEN_FLAGS
  {
    NONE = 0,
    BARREL = 1,
    INVERTED = 2,
    ERASER = 4,
  }
}
