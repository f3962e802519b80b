using System;

namespace DravoVo
{
  /// <summary>
  /// Default is 0; the values follow declaration order, so only append new members.
  /// </summary>
  [Serializable]
  public enum FolderType
  {
    Default,
    Meeting,
    Drive,
    Web,
    Email,
    MeetingScreenshot,
    ADDrive,
  }
}
