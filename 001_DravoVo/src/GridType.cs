using System;

namespace DravoVo
{
  /// <summary>
  /// None is 0, so an unset GridType means no grid.
  /// </summary>
  [Serializable]
  public enum GridType
  {
    None,
    Line,
    Square,
  }
}
