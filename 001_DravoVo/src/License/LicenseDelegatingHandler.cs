using System.Net.Http;

namespace Galvitia.SOLRITRA.Connectors
{
    /// <summary>
    /// Message handler that the licence requests are sent through; HttpClientFactory.Create
    /// chains it in front of the default HTTP handler.
    /// </summary>
    public class LicenseDelegatingHandler : DelegatingHandler
    {
    }
}
