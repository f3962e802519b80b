using System.Windows;
using System.Windows.Controls;

namespace DravoVo
{
	public partial class LayerWindow : BaseWindow
	{
	}

}
