using System;

namespace DravoVo
{
  /// <summary>
  /// Numbering must match what ITablet2.GetDeviceKind writes: Mouse 0, Pen 1, Touch 2.
  /// </summary>
  [Serializable]
  public enum TouchDeviceKind
  {
    Mouse,
    Pen,
    Touch,
  }
}
