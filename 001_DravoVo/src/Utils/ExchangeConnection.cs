namespace DravoVo.Utils
{
    using System.Net.NetworkInformation;
}
