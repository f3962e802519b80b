using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Threading;

namespace DravoVo
{
    public partial class LayerWindow// WhiteBoard_Events.xaml.cs
    {
    }
}
