using System.Runtime.InteropServices;

namespace DravoVo
{
  /// <summary>
  /// Method order fixes the vtable slots: IsMultiTouch first, then GetMaximumCursors.
  /// </summary>
  [ComImport]
  [Guid("AC0E3951-0A2F-448E-88D0-49DA0C453460")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public interface ITablet3
  {
    void IsMultiTouch(out bool multi);

    void GetMaximumCursors(out int cursors);
  }
}
