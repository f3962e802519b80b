using System;
using System.Net.Http;

namespace DravoVo.Utils
{
    /// <summary>
    /// This machine's address on the network and whether a server can be reached.
    /// </summary>
    public static class NetworkUtils
    {
        /// <summary>
        /// The local address others reach this machine at, as SOLRITRA Core gives it.
        /// </summary>
        public static string GetLocalIp() => SOLRITRA.Core.NetworkUtils.GetLocalIp();

        /// <summary>
        /// Asks the address and waits at most five seconds. With anyAnswer, any answer of the server
        /// counts (it can be reached); without it, only a successful one does (it serves).
        /// </summary>
        public static bool TryCheckInternetAvailability(string url, bool anyAnswer)
        {
            try
            {
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) })
                using (var response = client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult())
                    return anyAnswer || response.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }
    }
}
