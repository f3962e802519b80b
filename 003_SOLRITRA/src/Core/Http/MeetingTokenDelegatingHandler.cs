/*
 * Attaches the token passed to the constructor as a Bearer Authorization header on every request
 * sent through this handler, replacing any header already set.
 */
using SOLRITRA.Core.Extensions;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace SOLRITRA.Core.Http
{
    public class MeetingTokenDelegatingHandler : DelegatingHandler
    {
        /// <summary>
        /// Assigned only in the constructor, so one handler instance always sends the same token.
        /// </summary>
        private readonly string _Token;

        public MeetingTokenDelegatingHandler(string token)
        {
            _Token = token;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            request.Headers.Authorization
                = new AuthenticationHeaderValue("Bearer", _Token);

            var res = await base.SendAsync(request, cancellationToken);

            return res;
        }
    }
}
