/*
 * Saves each uploaded multipart file part under a new GUID as its local file name, ignoring the
 * name the client sent.
 */
using System.Net.Http;
using System.Net.Http.Headers;

namespace SOLRITRA.Core.Providers
{
	public class CustomMultipartFormDataStreamProvider : MultipartFormDataStreamProvider
	{
		public CustomMultipartFormDataStreamProvider(string path) : base(path)
		{
		}

		public override string GetLocalFileName(HttpContentHeaders headers)
		{
			headers.ContentDisposition.FileName.Replace("\"", string.Empty);
			return System.Guid.NewGuid().ToString();
		}
	}
}
