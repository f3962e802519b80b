using System.Windows;
using Microsoft.WindowsAPICodePack.Dialogs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DravoVo.Utils;
using ParallelExtensionsExtras;
using DravoVo.Controls;
using DravoVo.Shapes;
using DravoVo.Utils.Extensions;

namespace DravoVo
{
    public partial class LayerWindow : BaseWindow
    {
    }
}
