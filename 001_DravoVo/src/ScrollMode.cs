using System;

namespace DravoVo
{
  /// <summary>
  /// Auto is 0, meaning neither bit is set. Horizontal | Vertical is 3.
  /// </summary>
  [Flags]
  [Serializable]
  public enum ScrollMode
  {
    Auto = 0,
    Horizontal = 1,
    Vertical = 2,
  }
}
