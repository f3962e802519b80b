/*
 * Web API endpoints let a meeting connection check an upload against quota, download, upload and
 * delete files. Each action reads the caller's MeetingConnectionIdentity from the request
 * principal and resolves a fresh IFileServer from ServiceLocator, which is disposed when the
 * action ends. In most actions a CodedException becomes a bad request carrying its error code,
 * while other exceptions are logged with the meeting id and answered with 500. Delete differs: a
 * missing file and any failure both answer 404.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;

using SOLRITRA.Core.Common;
using SOLRITRA.Core.Entities;
using SOLRITRA.Core.Http;
using SOLRITRA.Core.Logger;

namespace SOLRITRA.Core.Controllers
{
    /// <summary>
    /// API controller to handle file uploads.
    /// </summary>
    [MeetingTokenFilter]
    public class FilesController : ApiController
    {
        /// <summary>
        /// Checks if a file can be uploaded based on its size
        /// </summary>
        /// <param name="fileSize">The file size in bytes.</param>
        /// <returns>
        /// Ok response if file can be uploaded
        /// Bad request with the error code if file does not fit in the meeting or user quota
        /// </returns>
        [HttpGet]
        [Route("api/files/CanPostFile/{fileSize}")]
        public async Task<IHttpActionResult> CanPostFile(int fileSize, CancellationToken cancel)
        {
          // Declared outside the try so the catch can still log the meeting id; it stays null if
          // the failure happens before assignment.
          MeetingConnectionIdentity identity = null;

          try
          {
            // The as cast yields null for any other identity type, so the next member access
            // throws and the generic catch answers 500.
            identity = User.Identity as MeetingConnectionIdentity;

            using (var fileServer = ServiceLocator.Default.Resolve<IFileServer>())
            {
              // No result is inspected; a refusal surfaces only as an exception, and returning
              // normally means the size fits.
              await fileServer.CheckIsInQuotaAsync(identity.MeetingId, identity.User.DeviceUniqueId, fileSize, cancel);
              return this.Ok();
            }
          }
          catch (CodedException codedException)
          {
            // The coded error and its message reach the client so it can tell which quota blocked
            // the upload.
            return new BadRequestFailureResult(this.Request, codedException.ErrorCode, codedException.Message);
          }
          catch (Exception exception)
          {
            // The null-conditional keeps logging from throwing again when the identity cast
            // failed.
            SolritraLogger.Default.Error(exception, new KeyValuePair<string, object>("MeetingId", identity?.MeetingId));
            return this.InternalServerError();
          }
        }

        /// <summary>
        /// Gets a file.
        /// </summary>
        /// <param name="id">The file ID.</param>
        /// <returns>The file with the specified ID.</returns>
        [Route("api/files/{id}")]
        [HttpGet]
        public async Task<HttpResponseMessage> Get(Guid id, CancellationToken cancel)
        {
          MeetingConnectionIdentity identity = null;

          try
          {
            identity = this.User.Identity as MeetingConnectionIdentity;

            using (var fileServer = ServiceLocator.Default.Resolve<IFileServer>())
            {
              // The lookup is scoped by meeting id, so a file from another meeting comes back null
              // just like an unknown id.
              Tuple<MeetingFileInfo, byte[]> file = await fileServer.GetFileAsync(id, identity.MeetingId, cancel);

              if (file != null)
              {
                var content = new ByteArrayContent(file.Item2);
                // Custom headers carry the stored UserUniqueId and the file id alongside the raw
                // bytes.
                content.Headers.Add("UserUniqueId", file.Item1.UserUniqueId);
                content.Headers.Add("FileId", file.Item1.FileId.ToString());
                // The attachment disposition with the stored name lets the client save the file
                // under its original name.
                content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment") { FileName = file.Item1.Name };

                content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                // The length comes straight from the byte array, e.g. 2048 bytes gives
                // Content-Length 2048.
                content.Headers.ContentLength = file.Item2.Length;

                var result = new HttpResponseMessage();
                result.Content = content;

                return result;
              }
              else
              {
                // A null tuple means no such file in this meeting.
                return this.Request.CreateResponse(HttpStatusCode.NotFound);
              }
            }
          }
          catch (Exception exception)
          {
            SolritraLogger.Default.Error(exception, new KeyValuePair<string, object>("MeetingId", identity?.MeetingId));
            return this.Request.CreateResponse(HttpStatusCode.InternalServerError);
          }
        }

        /// <summary>
        /// Creates a new file
        /// </summary>
        /// <returns>The information of the stored files.</returns>
        [HttpPost]
        [Route("api/files")]
        public async Task<IHttpActionResult> Post(CancellationToken cancel)
        {
            // This check sits outside the try, so the 415 HttpResponseException is not caught by
            // the generic handler and turned into a 500.
            if (!this.Request.Content.IsMimeMultipartContent())
            {
                throw new HttpResponseException(HttpStatusCode.UnsupportedMediaType);
            }

            MeetingConnectionIdentity identity = null;

            try
            {
                identity = this.User.Identity as MeetingConnectionIdentity;

                using (var fileServer = ServiceLocator.Default.Resolve<IFileServer>())
                {
                  // The whole multipart body goes to the file server together with meeting and
                  // device ids; the returned list describes each stored file and is sent as 200.
                  List<MeetingFileInfo> result = await fileServer.SetFilesAsync(identity.MeetingId, identity.User.DeviceUniqueId, this.Request.Content, cancel);
                  return this.Ok(result);
                }
            }
            catch (CodedException codedException)
            {
              return new BadRequestFailureResult(this.Request, codedException.ErrorCode, codedException.Message);
            }
            catch (Exception exception)
            {
              SolritraLogger.Default.Error(exception, new KeyValuePair<string, object>("MeetingId", identity?.MeetingId));
              return this.InternalServerError();
            }
        }

        /// <summary>
        /// Deletes a file
        /// </summary>
        /// <param name="id">The file Id.</param>
        /// <returns>The response.</returns>
        [HttpDelete]
        [Route("api/files/{id}")]
        public async Task<HttpResponseMessage> Delete(Guid id, CancellationToken cancel)
        {
            // Here the using wraps the try, so the file server is disposed after the catch and the
            // final 404.
            using (var fileServer = ServiceLocator.Default.Resolve<IFileServer>())
            {
                try
                {
                    var identity = this.User.Identity as MeetingConnectionIdentity;

                    // The file is fetched first only to confirm it exists in this meeting before
                    // deleting.
                    Tuple<MeetingFileInfo, byte[]> file = await fileServer.GetFileAsync(id, identity.MeetingId, cancel);

                    if (file != null)
                    {
                        // The delete call takes a collection, so the single id is wrapped in a
                        // one-element array.
                        await fileServer.DeleteFilesAsync(identity.MeetingId, new[] { id }, cancel);
                        return this.Request.CreateResponse(HttpStatusCode.OK);
                    }
                }
                catch (Exception exception)
                {
                    // Logged without the meeting id, then control falls through to the 404 below.
                    SolritraLogger.Default.Error(exception);
                }
                // Reached both when the file was absent and after any exception.
                return this.Request.CreateResponse(HttpStatusCode.NotFound);
            }
        }
    }
}
