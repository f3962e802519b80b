using System;

namespace DravoVo
{
  /// <summary>
  /// Erase is pinned to 13 and Draw to 0. No other values are defined.
  /// </summary>
  [Serializable]
  public enum StrokeMode
  {
    Draw = 0,
    Erase = 13, // 0x0000000D
  }
}
