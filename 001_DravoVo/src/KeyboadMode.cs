using System;

namespace DravoVo
{
  /// <summary>
  /// None is 0 and the default; WindowKeyboard is 1.
  /// </summary>
  [Serializable]
  public enum KeyboadMode
  {
    None,
    WindowKeyboard,
  }
}
