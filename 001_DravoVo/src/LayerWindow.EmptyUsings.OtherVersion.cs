using System.Collections.Concurrent;
using System.Diagnostics.Contracts;
using System.Runtime.CompilerServices;
using System.Timers;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using AxHost = System.Windows.Forms.AxHost;
using MessageBox = DravoVo.Utils.MessageBox;
using System.Windows.Threading;
using Newtonsoft.Json;
using SharedXDelta;
using DravoVo.Utils;
using System.Web.Services.Description;
using Newtonsoft.Json.Linq;
using System.Threading.Channels;
using System.DirectoryServices;

namespace DravoVo
{
    public partial class LayerWindow : BaseWindow
    {

    }
}
