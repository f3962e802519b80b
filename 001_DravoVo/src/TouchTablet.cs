using System;
using System.Runtime.InteropServices;

namespace DravoVo
{
    /// <summary>
    /// One tablet of the system's tablet manager: its name and its kind (mouse, pen or touch).
    /// </summary>
    public class TouchTablet
    {
        public TouchTablet(ITabletManager manager, int index)
        {
            manager.GetTablet(index, out ITablet tablet);
            tablet.GetName(out IntPtr pname);
            Name = Marshal.PtrToStringUni(pname);
            Marshal.FreeCoTaskMem(pname);
            ((ITablet2)tablet).GetDeviceKind(out TouchDeviceKind kind);
            Kind = kind;
        }

        public string Name { get; }

        public TouchDeviceKind Kind { get; }
    }
}
