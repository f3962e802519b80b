namespace DravoVo.Effects
{
    using System.Windows;
    using System.Windows.Media.Media3D;
}
