using Microsoft.Azure.Storage;
using Newtonsoft.Json.Linq;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Entities;
using SOLRITRA.Core.Http;
using SOLRITRA.Core.Hubs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;

namespace SOLRITRA.Core.Controllers
{
    [MeetingTokenFilter]
    public partial class MeetingController: ApiController
    {
       [HttpGet]
       [Route("api/Meeting/GetMeeting")]
        public async Task<IHttpActionResult> GetMeeting()
        {
            try
            {
                // Meeting.JsonSettings is applied only here. GetShortMeeting serializes the same
                // object with the default settings.
                var content = await MeetingHub.GetServerMeetingAsync((User.Identity as MeetingConnectionIdentity).MeetingId);
                return Json(content, Meeting.JsonSettings);
            }
            catch (CodedException ex)
            {
                // A CodedException keeps its error code and message in a 400 reply. Any other
                // exception becomes a bare 500.
                return new BadRequestFailureResult(Request, ex.ErrorCode, ex.Message);
            }
            catch (Exception)
            {
                return InternalServerError();
            }
        }

        [Route("api/Meeting/GetMeetingPage/{id}")]
        [HttpGet]
        public async Task<IHttpActionResult> GetMeetingPage(string id)
        {
            try
            {
                var content = await MeetingHub.GetServerMeetingPageAsync((User.Identity as MeetingConnectionIdentity).MeetingId, id);
                return Json(content);
            }
            catch (CodedException ex)
            {
                return new BadRequestFailureResult(Request, ex.ErrorCode, ex.Message);
            }
            catch (Exception)
            {
                return InternalServerError();
            }
        }

        [Route("api/Meeting/GetUsers")]
        [HttpGet]
        public IHttpActionResult GetUsers()
        {
            try
            {
                var content = MeetingHub.GetUsers((User.Identity as MeetingConnectionIdentity).MeetingId);
                return Ok(content);
            }
            catch (CodedException ex)
            {
                return new BadRequestFailureResult(Request, ex.ErrorCode, ex.Message);
            }
            catch (Exception)
            {
                return InternalServerError();
            }
        }

#if CLOUD // the cloud service's blob storage and session data, which exist nowhere here (README)
        /// <summary>
        /// Return file attributes based on file identification. 
        /// If the file is just an picture or pdf where information about page count is necessary
        /// othervise the answer is file basic info
        /// </summary>
        [Route("api/Meeting/GetFileInfo/{id}")]
        [Route("api/GetFileInfo/{id}")]
        [HttpGet]
        public async Task<IHttpActionResult> GetFileInfo(Guid id, CancellationToken cancel = default(CancellationToken))
        {
            // An empty id is answered with 416 without touching storage.
            if (id == Guid.Empty)
            {
                return StatusCode(HttpStatusCode.RequestedRangeNotSatisfiable);
            }

            var resultStream = new System.IO.MemoryStream();
            var container = getBlobContainer((User.Identity as MeetingConnectionIdentity).MeetingId);
            var blob = container.GetBlockBlobReference(id.ToString());
            await blob.FetchAttributesAsync();
            // The stored name is URL-decoded here to match how Post encodes it.
            var name = HttpUtility.UrlDecode(blob.Metadata["name"]);

            var fileAttributes = new FileAttributes();
            // A null MIME type becomes an empty string, so the checks below fall through and
            // PagesCount stays unset.
            var mimeType = (getMimeType(name) ?? "").ToLower();

            if (mimeType == "application/pdf")
            {
                await blob.DownloadToStreamAsync(resultStream);
                // The download leaves the position at the end, so the stream is rewound before the
                // PDF processor reads it.
                resultStream.Seek(0, System.IO.SeekOrigin.Begin);
                var pdfDocument = new DevExpress.Pdf.PdfDocumentProcessor();
                pdfDocument.LoadDocument(resultStream);
                fileAttributes.PagesCount = pdfDocument.Document.Pages.Count;
            }
            else if (mimeType.StartsWith("image")) 
            {
                // An image is reported as a single page.
                fileAttributes.PagesCount = 1;
            }
            
            return Json(fileAttributes);

        }
#endif

        private string getMimeType(string fileName)
        {
            try
            {
                // Images
                var images = new string[] { ".jpg", ".jpeg", ".gif", ".png", ".bmp", ".tif", ".tiff" };
                // Documents as other applications (Word, PowerPoint, Excel...)
                var documents = new string[] { ".pdf" };

                var mediaType = "application/octet-stream";
                if (!string.IsNullOrEmpty(fileName))
                {
                    // A name without a dot makes LastIndexOf return -1, and Substring(-1) throws.
                    // The catch below turns that into application/octet-stream.
                    var ext = fileName.Substring(fileName.LastIndexOf(".")).ToLower();
                    if (images.Contains(ext))
                    {
                        // The extension becomes the subtype as written, so ".JPG" gives
                        // "image/jpg" and ".tif" gives "image/tif", not image/jpeg or image/tiff.
                        mediaType = "image/" + ext.Substring(1);
                    }
                    else
                    if (documents.Contains(ext))
                    {
                        mediaType = "application/" + ext.Substring(1);
                    }
                }

                return mediaType;
            }
            catch(Exception ex)
            {
                ServiceLocator.Default.Resolve<ISiteLogger>()?.Error(ex);
                return "application/octet-stream";
            }
        }

#if CLOUD // the cloud service's blob storage and session data, which exist nowhere here (README)
        [Route("api/Meeting/AddCastElementToMeeting/{identifier}/{screenWidth}/{screenHeight}")]
        [HttpGet]
        public async Task<IHttpActionResult> AddCastElementToMeeting(string identifier, double screenWidth, double screenHeight, CancellationToken cancel = default(CancellationToken))
        {
            // The identifier must name a blob in this meeting's temp container; a missing blob
            // gives 409.
            var tempContainer = getTempContainer((User.Identity as MeetingConnectionIdentity).MeetingId);
            var tempBlob = tempContainer.GetBlockBlobReference(identifier);
            if (!await tempBlob.ExistsAsync())
            {
                return Content(HttpStatusCode.Conflict, "Selected file is not present anymore in temp space.");
            }

            var container = getBlobContainer((User.Identity as MeetingConnectionIdentity).MeetingId);
            var blob = container.GetBlockBlobReference(Guid.NewGuid().ToString());

            // The name metadata is set on the target before the copy starts, so the new blob
            // carries the same stored name as the temp upload.
            blob.Metadata[CloudConfig.BlobContainer.Metadatas.Name] = tempBlob.Metadata[CloudConfig.BlobContainer.Metadatas.Name];
            // StartCopyFromBlob only starts a server-side copy and does not wait for it to finish.
            // The new blob may still be copying when the hub receives its name.
            blob.StartCopyFromBlob(tempBlob);

            // Non-blocking long for now - remote browser session iteraction.
            int castDocumentCounterThreshold = 999;
            // The counter wraps before it is used. Once the stored value reaches the 999 threshold
            // it is reset to 100 and written back, so this request casts with index 100. A stored
            // 998 is used as is, and the next call sees the updated value.
            var castDocumentIndex = DB.SessionManager.State.MeetingDocumentCounter;
            if (castDocumentIndex >= castDocumentCounterThreshold)
            {
                castDocumentIndex = 100;
                DB.SessionManager.State.MeetingDocumentCounter = castDocumentIndex;
            }

            // This update runs after castDocumentIndex has been read. The index passed to the hub
            // is therefore the value from before this update, not newCastDocumentIndex.
            int newCastDocumentIndex = DB.SessionManager.UpdateMeetingDocumentCounter(castDocumentCounterThreshold);

            var castDocument = await MeetingHub.AddMeetingDocumentForCastAsync((User.Identity as MeetingConnectionIdentity).MeetingId, blob.Name, screenWidth, screenHeight, castDocumentIndex);
            return Json(new
            {
                server = castDocument.CastSession.CastServerUrl,
                url = castDocument.CastSession.Url,
                id = castDocument.Id,
                name = castDocument.Name,
                size = new
                {
                    width = castDocument.CastSession.DisplayWidth,
                    height = castDocument.CastSession.DisplayHeight
                },
                position = new
                {
                    col = castDocument.Column,
                    row = castDocument.Row
                }
            });
        }
#endif

        private static string GenerateConnectUrl(Guid meetingId)
        {
            var baseUri = HttpUtils.GetBaseUrl();
            // The meeting id bytes are protected with the machine key and made URL-safe by
            // UrlTokenEncode. Whatever handles Connect must unprotect them with the same machine
            // key.
            var token = HttpServerUtility.UrlTokenEncode(System.Web.Security.MachineKey.Protect(meetingId.ToByteArray().ToArray()));
            // The token is URL-encoded a second time. The link is relative, because baseUri is not
            // part of it.
            return string.Format("Connect?id={0}", HttpUtility.UrlEncode(token));
        }

        private static async Task AddTelemetryDataAsync(TelemetryKeys typeKey, List<KeyValuePair<string, object>> dataValue)
        {
        }
    }
}
