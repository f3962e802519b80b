using System;

namespace DravoVo.License
{
  /// <summary>
  /// Invalid is 0, so an unset LicenseStatus reads as Invalid.
  /// </summary>
  [Serializable]
  public enum LicenseStatus
  {
    Invalid,
    Expired,
    Active,
  }
}
