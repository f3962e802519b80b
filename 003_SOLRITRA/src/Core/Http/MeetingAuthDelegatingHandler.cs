/*
 * Signs each outgoing request before passing it on down the handler chain. A new nonce and the
 * current Unix time are combined with the request and a shared key to compute a signature. All
 * three values then go into the Authorization header.
 */
using SOLRITRA.Core.Extensions;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace SOLRITRA.Core.Http
{
    public class MeetingAuthDelegatingHandler : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Format "N" yields 32 hex digits without hyphens, so the nonce holds no colon to
            // clash with the header's separators.
            var nonce = Guid.NewGuid().ToString("N");

            var signature = await HMacAuthUtils.CalculateRequestSignatureAsync(request, HMacAuthUtils.SharedKey, nonce, timestamp);

            // Header value is "nonce:timestamp:signature" under the SOLRITRA scheme, e.g. a
            // 32-hex-digit nonce, Unix seconds, then the signature.
            request.Headers.Authorization
                = new AuthenticationHeaderValue("SOLRITRA", string.Format("{0}:{1}:{2}", nonce, timestamp, signature));

            // The header is set before forwarding, so any inner handler or the server sees the
            // signed request.
            var res = await base.SendAsync(request, cancellationToken);

            return res;
        }
    }

}
