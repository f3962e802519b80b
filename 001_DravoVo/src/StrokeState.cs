using System;

namespace DravoVo
{
  /// <summary>
  /// Up is 0, so a fresh StrokeState reads as Up.
  /// </summary>
  [Serializable]
  public enum StrokeState
  {
    Up,
    Down,
    Move,
  }
}
