using System;

namespace DravoVo.TouchUtils
{
  /// <summary>
  /// Marks which of Pressure, Rotation, TiltX and TiltY hold valid data.
  /// </summary>
  [Flags]
  public enum PEN_MASK
  {
    NONE = 0,
    PRESSURE = 1,
    ROTATION = 2,
    TILT_X = 4,
    TILT_Y = 8,
  }
}
