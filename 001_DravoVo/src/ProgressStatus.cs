using System;

namespace DravoVo
{
  /// <summary>
  /// Fields are public and unchecked. The default has a null Status and a Percentage of 0.
  /// </summary>
  [Serializable]
  public struct ProgressStatus
  {
    public string Status;
    public double Percentage;
  }
}
