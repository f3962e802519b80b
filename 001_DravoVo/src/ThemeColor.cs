using System;

namespace DravoVo
{
  /// <summary>
  /// White is 0, so an unset ThemeColor reads as White.
  /// </summary>
  [Serializable]
  public enum ThemeColor
  {
    White,
    Black,
    LightGray,
  }
}
