/*
 * Builds Web API action results and computes request signatures. RawJsonActionResult returns
 * caller-supplied text as a JSON 200 response, and BadRequestFailureResult returns a 400 response
 * whose body is a serialized error code and message. AuthenticationResultWithChallenge wraps
 * another result and adds a challenge header when that result comes back as 401. HMacAuthUtils
 * turns a request, a key, a nonce and a timestamp into a Base64 HMAC-SHA256 signature; both sides
 * must call it with the same inputs to get matching signatures.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;

namespace SOLRITRA.Core.Http
{
    /// <summary>
    /// 完全需要编写的ActionResult， 输出的结果是原始的json文本
    /// </summary>
    public class RawJsonActionResult : IHttpActionResult
    {
        private readonly HttpRequestMessage _Request;
        private readonly string _JsonText;

        public HttpRequestMessage Request
        {
            get { return _Request; }
        }

        public string JsonText
        {
            get { return _JsonText; }
        }

        public RawJsonActionResult(HttpRequestMessage request, string jsonText)
        {
            this._Request = request;
            this._JsonText = jsonText;
        }

        /// <summary>
        /// The synchronous Execute result is wrapped in a completed task, and the cancellation
        /// token is ignored.
        /// </summary>
        public Task<HttpResponseMessage> ExecuteAsync(CancellationToken cancellationToken)
        {
            return Task.FromResult(Execute());
        }

        public HttpResponseMessage Execute()
        {
            var response = Request.CreateResponse(HttpStatusCode.OK);
            // JsonText is sent unparsed and unvalidated, encoded as UTF-8 with an application/json
            // content type.
            response.Content = new StringContent(JsonText, System.Text.Encoding.UTF8, "application/json");
            return response;
        }
    }

    /// <summary>
    /// 带质询验证的 actionResult
    /// </summary>
    public class AuthenticationResultWithChallenge : IHttpActionResult
    {
        private readonly IHttpActionResult _Next;
        private readonly HttpRequestMessage _Request;
        private readonly string _Scheme;

        public AuthenticationResultWithChallenge(string scheme, HttpRequestMessage request, IHttpActionResult next)
        {
            this._Scheme = scheme;
            this._Request = request;
            this._Next = next;
        }

        /// <summary>
        /// The wrapped result runs first, so the challenge depends on the status it actually
        /// produced.
        /// </summary>
        public async Task<HttpResponseMessage> ExecuteAsync(CancellationToken cancellationToken)
        {
            HttpResponseMessage message = await _Next.ExecuteAsync(cancellationToken);

            // Only a 401 gets a WWW-Authenticate header naming the scheme with no parameter; any
            // other status passes through untouched.
            if(message.StatusCode == HttpStatusCode.Unauthorized)
            {
                message.Headers.WwwAuthenticate.Add(new System.Net.Http.Headers.AuthenticationHeaderValue(this._Scheme));
            }

            return message;
        }
    }

    /// <summary>
    /// 错误的请求结果，返回包含错误码和错误信息的json对象
    /// </summary>
    public class BadRequestFailureResult : IHttpActionResult
    {
        public BadRequestFailureResult(HttpRequestMessage request, string errorCode, string errorMessage)
        {
            this.ErrorCode = errorCode;
            this.Request = request;
            this.ErrorMessage = errorMessage;
        }

        public string ErrorMessage { get; private set; }
        public string ErrorCode { get; private set; }

        public HttpRequestMessage Request { get; private set; }

        public Task<HttpResponseMessage> ExecuteAsync(CancellationToken cancellationToken)
        {
            return Task.FromResult(Execute());
        }

        private HttpResponseMessage Execute()
        {
            var response = new HttpResponseMessage(HttpStatusCode.BadRequest);
            response.RequestMessage = Request;
            response.ReasonPhrase = "BadRequest";
            // ErrorCode "E1" with ErrorMessage "bad" serializes to
            // {"ErrorCode":"E1","ErrorMessage":"bad"}; null values are written as null.
            string content = JsonConvert.SerializeObject(new { ErrorCode = this.ErrorCode, ErrorMessage = this.ErrorMessage }, Formatting.None);
            // No media type is given, so StringContent falls back to its default text/plain
            // instead of application/json.
            response.Content = new StringContent(content);
            return response;
        }
    }

    /// <summary>
    /// 基于 HMAC-SHA256 , 实现自定义签名验证
    /// 
    /// 签名的原理是使用 Nonce + TimeStamp + ReqType + ReqUrl + 请求内容中的 UniqueId 生成签名
    /// TIMESTAMP : unix utc timestamp
    /// </summary>
    public class HMacAuthUtils
    {
        /// <summary>
        /// The one key that MeetingAuthDelegatingHandler signs requests with and that
        /// MeetingAuthFilterAttribute checks them against.
        /// </summary>
        public const string SharedKey = "HMAC_SECRET_PLACEHOLDER";

        public static async Task<string> CalculateRequestSignatureAsync(HttpRequestMessage request, string sharedKey, string nonce, long timeStamp)
        {
            string content = string.Empty;
            string actionPath = null;
            string method = null;


            //{method},{url}
            actionPath = request.RequestUri.AbsoluteUri.ToLower();
            method = request.Method.Method.ToUpper();

            //body
            string body = "";
            if (request.Content != null)
            {
                body = await request.Content.ReadAsStringAsync();

                // A body that is not a JSON object, including an empty one, makes Parse throw and
                // faults the returned task.
                JObject jObj = JObject.Parse(body);
                //append content
                object uid = jObj.SelectToken("UniqueId");
                // Without a UniqueId token, content stays empty and the signed text ends with a
                // bare newline.
                if (uid != null)
                {
                    content = uid.ToString();
                }
            }

            byte[] sharedKeyBytes = System.Text.Encoding.UTF8.GetBytes(sharedKey);

            //build data
            string dataForSign = string.Format("{0}\n{1}\n{2}\n{3}\n{4}", nonce, timeStamp, method, actionPath, content);
            byte[] dataBytes = System.Text.Encoding.UTF8.GetBytes(dataForSign);

            string digestString = null;
            using (var hmac = new System.Security.Cryptography.HMACSHA256(sharedKeyBytes))
            {
                // The 32-byte digest becomes a 44-character Base64 string.
                digestString = Convert.ToBase64String(hmac.ComputeHash(dataBytes));
            }

            return digestString;
        }
    }
}
