using System.Windows;
using Microsoft.WindowsAPICodePack.Dialogs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DravoVo.Utils;
using ParallelExtensionsExtras;

namespace DravoVo
{
    public partial class LayerWindow : BaseWindow
    {
    }
}
