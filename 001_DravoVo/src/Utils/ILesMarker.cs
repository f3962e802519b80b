namespace DravoVo.Utils
{
}
