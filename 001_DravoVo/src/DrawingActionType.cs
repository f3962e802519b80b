using System;

namespace DravoVo
{
  /// <summary>
  /// Adding is 0 and the default; Replacement is 2.
  /// </summary>
  [Serializable]
  public enum DrawingActionType
  {
    Adding,
    Deleting,
    Replacement,
  }
}
