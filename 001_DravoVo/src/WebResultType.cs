using System;

namespace DravoVo
{
  /// <summary>
  /// File is 0 and the default; Url is 1.
  /// </summary>
  [Serializable]
  public enum WebResultType
  {
    File,
    Url,
  }
}
