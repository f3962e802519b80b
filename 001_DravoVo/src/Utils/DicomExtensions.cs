namespace DravoVo.Utils
{
    using System.Windows;
}
