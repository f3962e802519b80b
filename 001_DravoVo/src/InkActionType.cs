using System;

namespace DravoVo
{
  /// <summary>
  /// Add is 0 and the default; Remove is 1.
  /// </summary>
  [Serializable]
  public enum InkActionType
  {
    Add,
    Remove,
  }
}
