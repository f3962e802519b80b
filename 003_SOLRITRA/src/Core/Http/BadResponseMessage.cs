/*
 * Builds a 400 response whose body is a compact JSON object, e.g.
 * {"errorCode":"A08","errorMessage":"Token not valid"}, with property names taken from the
 * parameters.
 */
using Newtonsoft.Json;
using System.Net;
using System.Net.Http;


namespace SOLRITRA.Core.Http
{
    public class BadResponseMessage : HttpResponseMessage
    {
        public BadResponseMessage(string errorCode, string errorMessage)
        {
            StatusCode = HttpStatusCode.BadRequest;

            ReasonPhrase = "BadRequest";

            var json = JsonConvert.SerializeObject(new { errorCode, errorMessage }, Formatting.None);

            Content = new StringContent(json);
        }
    }
}
