namespace DravoVo
{
  public partial class LayerWindow : BaseWindow
  {
  }
}
