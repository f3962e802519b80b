/*
 * Serves and accepts file attachments for the caller's meeting over HTTP. GET resolves a file
 * server from the service locator and asks it for one file's metadata and bytes, passing the
 * meeting id from the caller's identity. It returns them as an attachment, with the metadata
 * copied into custom content headers. POST hands the whole request to the file server and returns
 * the files it added. Both actions dispose the resolved server in finally, turn a CodedException
 * into an error response with its code, turn any other exception into a 500, and send telemetry
 * without awaiting it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Entities;
using SOLRITRA.Core.Extensions;
using SOLRITRA.Core.Http;

namespace SOLRITRA.Core.Controllers
{
    public partial class MeetingController : ApiController
    {
        [Route("api/Meeting/Files/{id}")]
        [HttpGet]
        public async Task<HttpResponseMessage> Get(Guid id, CancellationToken cancel)
        {
            // If the identity is not a MeetingConnectionIdentity, this is null and the later
            // dereference throws inside the try, so the request ends as a 500.
            var identity = User.Identity as MeetingConnectionIdentity;
            var start = DateTimeOffset.Now;
            IMeetingFileServer fileServer = null;
            try
            {
                fileServer = ServiceLocator.Default.Resolve<IMeetingFileServer>();
                // Item1 holds the file's metadata and Item2 its bytes; a null result means the
                // server found no such file for this meeting.
                var fileStream = await fileServer.GetMeetingFileAsync(id, identity.MeetingId, cancel);
                if (fileStream == null)
                    return Request.CreateResponse(HttpStatusCode.NotFound);

                var requestUri = new Uri(Request.RequestUri.AbsoluteUri);
                var serverUrl = $"{requestUri.Scheme}://{requestUri.Host}";
                var mimeType = getMimeType(fileStream.Item1.Name);
                // The file comes back as a single in-memory byte array, so Content-Length below is
                // simply its length.
                var response = new HttpResponseMessage { Content = new ByteArrayContent(fileStream.Item2) };
                response.Content.Headers.Add("DeviceUniqueId", fileStream.Item1.DeviceUniqueId);
                response.Content.Headers.Add("FileId", fileStream.Item1.FileId.ToString());
                response.Content.Headers.Add("CustomData", fileStream.Item1.CustomData);
                response.Content.Headers.Add("FileType", ((int)fileStream.Item1.FileType).ToString());
                response.Content.Headers.ContentDisposition =
                    new ContentDispositionHeaderValue("attachment")
                    {
                        FileName = fileStream.Item1.Name
                    };
                response.Content.Headers.ContentType = new MediaTypeHeaderValue(mimeType);
                response.Content.Headers.ContentLength = fileStream.Item2.Length;

                // Forget leaves the telemetry call unawaited, so Elapsed covers lookup and header
                // building but not sending the response.
                AddTelemetry(TelemetryKeys.REQUEST_FILE, new List<KeyValuePair<string, object>>
                {
                    new KeyValuePair<string, object>("ServerUrl", serverUrl),
                    new KeyValuePair<string, object>("FileId", id),
                    new KeyValuePair<string, object>("MeetingId", identity.MeetingId),
                    new KeyValuePair<string, object>("Length", fileStream.Item2.Length),
                    new KeyValuePair<string, object>("Elapsed", (DateTimeOffset.Now - start).TotalSeconds),
                }).Forget();
                return response;
            }
            catch (CodedException ex)
            {
                return new BadResponseMessage(ex.ErrorCode, ex.Message);
            }
            catch (Exception)
            {
                return Request.CreateResponse(HttpStatusCode.InternalServerError);
            }
            finally
            {
                // Runs on every path, including the early 404; the null check covers a failure
                // inside Resolve.
                if (fileServer != null)
                    fileServer.Dispose();
            }
        }
        
        [Route("api/Meeting/Files")]
        [HttpPost]
        public async Task<IHttpActionResult> Post(CancellationToken cancel)
        {
            var identity = User.Identity as MeetingConnectionIdentity;
            var start = DateTimeOffset.Now;
            IMeetingFileServer fileServer = null;
            IHttpActionResult response;

            //make sure request contains multipart
            if (!Request.Content.IsMimeMultipartContent()) 
                throw new HttpResponseException(HttpStatusCode.UnsupportedMediaType);

            // The multipart check above sits outside the try, so a non-multipart request escapes
            // as a 415 before any file server is resolved.
            try
            {
                var requestUri = new Uri(Request.RequestUri.AbsoluteUri);
                var serverUrl = $"{requestUri.Scheme}://{requestUri.Host}";
                fileServer = ServiceLocator.Default.Resolve<IMeetingFileServer>();
                // The request itself is passed so the file server reads the multipart body; the
                // uploader's device id comes from the identity.
                var addedFiles = await fileServer.SetMeetingFilesAsync(identity.MeetingId, identity.User.DeviceUniqueId, Request, cancel);
                response = Ok(addedFiles);
				
                AddTelemetry(TelemetryKeys.ADD_FILE, new List<KeyValuePair<string, object>>
                {
                    new KeyValuePair<string, object>("ServerUrl", serverUrl),
                    new KeyValuePair<string, object>("FileId", addedFiles.Select(f => f.FileId)),
                    new KeyValuePair<string, object>("MeetingId", identity.MeetingId),
                    new KeyValuePair<string, object>("Length", addedFiles.Sum(f => f.Lenght)),
                    new KeyValuePair<string, object>("Elapsed", (DateTimeOffset.Now - start).TotalSeconds),
                }).Forget();
            }
            catch (CodedException ex)
            {
                // The result carries the exception's error code and message to the client.
                response = new BadRequestFailureResult(Request, ex.ErrorCode, ex.Message);
            }
            catch (Exception)
            {
                response = InternalServerError();
            }
            finally
            {
                if (fileServer != null)
                    fileServer.Dispose();
            }

            // Every branch only assigns response, so disposal in finally has already run when it
            // is returned.
            return response;
        }
    }
}
