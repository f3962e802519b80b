using System;

namespace DravoVo
{
  /// <summary>
  /// Normal is 0 and the default; Password is 1.
  /// </summary>
  [Serializable]
  public enum TextBoxMode
  {
    Normal,
    Password,
  }
}
