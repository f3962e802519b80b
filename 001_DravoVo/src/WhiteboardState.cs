using System;

namespace DravoVo
{
  /// <summary>
  /// FullDraw is 0, so an unset WhiteboardState means full drawing.
  /// </summary>
  [Serializable]
  public enum WhiteboardState
  {
    FullDraw,
    ElementsMove,
  }
}
