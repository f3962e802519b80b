/*
 * Callback type that receives a raw Windows Forms window message, passed by value.
 */
namespace DravoVo.Utils
{
    using System.Management;

    public delegate void DeviceNotifyDelegate(System.Windows.Forms.Message msg);
}
