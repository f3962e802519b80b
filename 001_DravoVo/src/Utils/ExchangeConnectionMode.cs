/*
 * Chooses whether an Exchange connection targets an on-premises server or the online service.
 */
namespace DravoVo.Utils
{
    using System.Security.Cryptography.X509Certificates;
    using System.Windows;
    using Microsoft.Exchange.WebServices.Data;

    public enum ExchangeConnectionMode
    {
        OnPremises,
        OnLine
    }
}
