/*
 * Reads authentication data from an incoming HTTP request and checks it against a recomputed
 * signature. The constructor splits the Authorization header parameter into nonce, timestamp and
 * signature and records the client IP. ValidateSignatureAsync first requires IsComplete, then
 * recomputes the signature from the stored request, the given key, the nonce and the timestamp,
 * and compares the result with the signature that was sent.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Extensions;
using SOLRITRA.Core.Http;

namespace SOLRITRA.Core.Entities
{
    public class MeetingAuthRequest
    {
        [MethodImpl(MethodImplOptions.NoInlining)] 
        public MeetingAuthRequest(HttpRequestMessage httpRequest)
        {
            request = httpRequest;
            IPAddress = httpRequest.GetClientIpAddress();

            var headerValue = request?.Headers?.Authorization?.Parameter;
            if (!string.IsNullOrWhiteSpace(headerValue))
            {
                var parts = headerValue.Split(':');

                // A parameter such as "n1:42:sig" fills all three values, while "n1:42" or one
                // with a fourth colon sets none of them, so IsComplete later returns false.
                if (parts.Length == 3)
                {
                    Nonce = parts[0];
                    TimeStamp = parts[1].ToLong();
                    Signature = parts[2];
                }
            }
        }

        /// <summary>
        /// Kept so the signature can later be recomputed over this same request.
        /// </summary>
        private readonly HttpRequestMessage request;

        public long TimeStamp { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] private set; }

        public string Nonce { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] private set; }

        public string Signature { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] private set; }

        public string IPAddress { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] private set; }

        [MethodImpl(MethodImplOptions.NoInlining)] 
        public bool IsComplete()
        {
            if (string.IsNullOrWhiteSpace(Nonce))
                return false;
            
            // Zero is also the value left when no header was parsed.
            if (TimeStamp == 0)
                return false;

            return !string.IsNullOrWhiteSpace(Signature);
        }

        [MethodImpl(MethodImplOptions.NoInlining)] 
        public async Task<bool> ValidateSignatureAsync(string key)
        {
            if (!IsComplete())
                return false;

            var signature = await HMacAuthUtils.CalculateRequestSignatureAsync(request, key, Nonce, TimeStamp);
            return signature.SecureEquals(Signature);
        }
    }
}
