using System;

namespace DravoVo
{
  /// <summary>
  /// This is not a Flags enum, so Listening and Sending never combine. None is 0.
  /// </summary>
  [Serializable]
  public enum UltrasonicMode
  {
    None,
    NotConfigured,
    Listening,
    Sending,
  }
}
