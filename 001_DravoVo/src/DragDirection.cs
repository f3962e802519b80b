using System;

namespace DravoVo
{
  /// <summary>
  /// LeftRight is 0, so default(DragDirection) means horizontal dragging.
  /// </summary>
  [Serializable]
  public enum DragDirection
  {
    LeftRight,
    UpDown,
  }
}
