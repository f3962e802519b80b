using System;

namespace DravoVo
{
  /// <summary>
  /// Ordered in columns of three, so value / 3 gives the column and value % 3 the row. For example,
  /// RightTop = 8 gives column 2 and row 2.
  /// </summary>
  [Serializable]
  public enum PopupPosition
  {
    LeftBottom,
    LeftMiddle,
    LeftTop,
    CenterBottom,
    CenterMiddle,
    CenterTop,
    RightBottom,
    RightMiddle,
    RightTop,
  }
}
