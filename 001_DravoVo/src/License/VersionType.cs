using System;

namespace DravoVo.License
{
  /// <summary>
  /// NONE is 0 and the default; the tiers follow as 1 to 3.
  /// </summary>
  [Serializable]
  public enum VersionType
  {
    NONE,
    PERSONAL,
    ROOM,
    CONNECTED,
  }
}
