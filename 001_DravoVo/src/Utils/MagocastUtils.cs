/*
 * Asks a broadcast server over HTTP whether a stream is registered under an identifier. It returns
 * true only when the JSON reply carries a non-empty streamId, and returns false on any exception,
 * including cancellation, network failure or a body that is not JSON.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Threading;
using System.Web;

namespace DravoVo.Utils
{
    public abstract class MagocastUtils
    {
        public static bool TryFindCaster(string serverUrl, string identifier, CancellationToken cancel)
        {
            try
            {
                var serverHttpUrl = serverUrl;

                if (serverUrl.StartsWith("wss:"))
                    serverHttpUrl = "https:" + serverUrl.Substring(4);
                else if (serverHttpUrl.StartsWith("ws:"))
                    serverHttpUrl = "http:" + serverUrl.Substring(3);

                using (var httpClient = new HttpClient())
                {
                    var streamData = JObject.Parse(httpClient.GetAsync(serverHttpUrl.TrimEnd('/') + "/rest/broadcast/get?id=" + HttpUtility.UrlEncode(identifier), cancel).Result.Content.ReadAsStringAsync().Result);
                    if (streamData == null)
                        return false;

                    return !string.IsNullOrEmpty(streamData.SelectToken("streamId")?.ToString());
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
