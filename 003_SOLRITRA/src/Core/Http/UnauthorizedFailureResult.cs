/*
 * Builds an HTTP 401 response for Web API whose body is JSON carrying an error code and message;
 * the action result keeps the request and texts given to its constructor and produces the response
 * when Web API executes it.
 */
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using Newtonsoft.Json;

namespace SOLRITRA.Core.Http
{
    /// <summary>
    /// Properties have private setters; the constructor sets Request, ErrorCode and ErrorMessage.
    /// </summary>
    public class UnauthorizedFailureResult : IHttpActionResult
    {
        #region Properties

        public string ErrorMessage { get; private set; }

        public string ErrorCode { get; private set; }

        public HttpRequestMessage Request { get; private set; }

        #endregion

        #region Constructor/Destructor

        public UnauthorizedFailureResult(HttpRequestMessage request, string errorCode, string errorMessage)
        {
            Request = request;
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
        }

        #endregion

        #region Functions

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Task<HttpResponseMessage> ExecuteAsync(CancellationToken cancellationToken)
        {
            // The response is built synchronously and handed back as an already completed task.
            return Task.FromResult(Execute());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private HttpResponseMessage Execute()
        {
            // RequestMessage ties the response to the incoming request.
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.Unauthorized)
            {
                RequestMessage = Request,
                ReasonPhrase = "Unauthorized"
            };

            // Serialized without indentation, code E1 and message Bad token give
            // {"Error":"E1","ErrorMessage":"Bad token"}.
            var body = new { Error = ErrorCode, ErrorMessage = ErrorMessage };
            string responseBody = JsonConvert.SerializeObject(body, Formatting.None);
            // StringContent places the serialized JSON in the response body.
            response.Content = new StringContent(responseBody);

            return response;
        }

        #endregion
    }
}
