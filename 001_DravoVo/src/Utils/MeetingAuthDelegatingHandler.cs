using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;

namespace DravoVo.Utils
{
    /// <summary>
    /// Adds a shared key authorization header to every request it sends.
    /// The header holds a nonce, a Unix timestamp and the request signature.
    /// </summary>
    public class MeetingAuthDelegatingHandler : DelegatingHandler
    {
        private readonly string _RequestKey;

        public MeetingAuthDelegatingHandler()
        {
            // The key is fixed at construction, so every request this handler sends is signed with
            // the same shared key.
            _RequestKey = SOLRITRA.Core.Http.HMacAuthUtils.SharedKey;
        }

        protected async override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // A fresh nonce and timestamp per request make each signature differ even for
            // identical requests.
            string nonce = Guid.NewGuid().ToString("N");
            long timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var signature = await MeetingAuthUtils.CalculateRequestSignatureAsync(request, _RequestKey, nonce, timestamp);

            // The scheme is SOLRITRA and the parameter is nonce:timestamp:signature, in the same order
            // the values were signed.
            request.Headers.Authorization = new AuthenticationHeaderValue("SOLRITRA", String.Format("{0}:{1}:{2}", nonce, timestamp, signature));

            return await base.SendAsync(request, cancellationToken);
        }
       
    }

}
