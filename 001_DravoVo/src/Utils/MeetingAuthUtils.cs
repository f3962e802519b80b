/*
 * Computes an HMAC-SHA256 signature, encoded as Base64, over the nonce, timestamp, upper-cased
 * method, lower-cased absolute URI and the body's UniqueId, joined by newlines.
 * MeetingAuthDelegatingHandler sends the result in its header alongside the same nonce and
 * timestamp.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;
using System.Text;

namespace DravoVo.Utils
{ 
    public class MeetingAuthUtils
    {
        public static async Task<string> CalculateRequestSignatureAsync(HttpRequestMessage request, string sharedKey, string nonce, long timeStamp)
        {
            // nonce + "\n" +
            // timestamp + "\n" +
            // http method + "\n" +
            // request uri + "\n" +
            // UniqueId of the request body.

            var uri = request.RequestUri.AbsoluteUri.ToLower();
            var method = request.Method.Method.ToUpper();

            string UniqueId = "";
            if (request.Content != null)
            {
                var content = await request.Content.ReadAsStringAsync();
                // The body must parse as a JSON object or JObject.Parse throws. If it has no
                // UniqueId token, null interpolates as empty, just as when there is no content.
                UniqueId = JObject.Parse(content)?.SelectToken("UniqueId")?.ToString();
            }

            var signedContent = $"{nonce}\n{timeStamp}\n{method}\n{uri}\n{UniqueId}";


            byte[] key = Encoding.UTF8.GetBytes(sharedKey);
            byte[] strBytes = Encoding.UTF8.GetBytes(signedContent);

            using (var HMACSHA256 = new HMACSHA256(key))
            {
                byte[] hashBytes = HMACSHA256.ComputeHash(strBytes);

                return Convert.ToBase64String(hashBytes);
            }
        }
    }
}
