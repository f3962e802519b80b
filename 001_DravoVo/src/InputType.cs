using System;

namespace DravoVo
{
  /// <summary>
  /// String is 0 and the default; the numeric kinds follow as 1 to 4.
  /// </summary>
  [Serializable]
  public enum InputType
  {
    String,
    Integer,
    PositiveNegativeInteger,
    Double,
    PositiveNegativeDouble,
  }
}
