using System;

namespace DravoVo
{
  /// <summary>
  /// None is 0, so an unset value means no hit on any scroll part.
  /// </summary>
  [Serializable]
  public enum ScrollInputPosition
  {
    None,
    Thumb,
    Scrollbar,
    Panel,
  }
}
