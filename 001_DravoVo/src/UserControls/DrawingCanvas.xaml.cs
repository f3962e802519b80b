namespace DravoVo.UserControls
{
    using System.Security.Cryptography;
    using System.Security.RightsManagement;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Interop;
    using System.Windows.Threading;
    using DravoVo.Utils;
}
