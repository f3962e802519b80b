namespace DravoVo.Utils
{
    using System.Runtime.CompilerServices;
    using System.Windows.Threading;
}
