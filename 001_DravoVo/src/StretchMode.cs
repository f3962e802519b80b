using System;

namespace DravoVo
{
  /// <summary>
  /// Auto is 0 and the default; Fill is 1.
  /// </summary>
  [Serializable]
  public enum StretchMode
  {
    Auto,
    Fill,
  }
}
