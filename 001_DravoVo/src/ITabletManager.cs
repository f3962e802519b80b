using System.Runtime.InteropServices;

namespace DravoVo
{
  /// <summary>
  /// Method order fixes the vtable slots: GetDefaultTablet, GetTabletCount, then GetTablet.
  /// </summary>
  [ComImport]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  [Guid("764DE8AA-1867-47C1-8F6A-122445ABD89A")]
  public interface ITabletManager
  {
    void GetDefaultTablet(out ITablet table);

    void GetTabletCount(out int count);

    void GetTablet(int index, out ITablet tablet);
  }
}
