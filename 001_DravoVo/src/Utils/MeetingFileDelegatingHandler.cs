/*
 * Puts the token given to the constructor on every outgoing request as a Bearer Authorization
 * header, replacing any Authorization value already set, then hands the request to the inner
 * handler without awaiting it.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;

namespace DravoVo.Utils
{
    public class MeetingFileDelegatingHandler : DelegatingHandler
    {
        private readonly string _Token;

        public MeetingFileDelegatingHandler(string token)
        {
            _Token = token;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _Token);
           
            return base.SendAsync(request, cancellationToken);
        }

    }
}
