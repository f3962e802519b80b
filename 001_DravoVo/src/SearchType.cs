using System;

namespace DravoVo
{
  /// <summary>
  /// Image is 0 and the default; the values follow declaration order.
  /// </summary>
  [Serializable]
  public enum SearchType
  {
    Image,
    Video,
    Web,
  }
}
