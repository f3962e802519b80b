using System;

namespace DravoVo
{
  /// <summary>
  /// Folder is 0, so an unset ItemType reads as Folder.
  /// </summary>
  [Serializable]
  public enum ItemType
  {
    Folder,
    File,
  }
}
