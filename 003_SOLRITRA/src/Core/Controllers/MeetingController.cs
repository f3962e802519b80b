using Microsoft.Azure.Storage;
using Newtonsoft.Json.Linq;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.DB;
using SOLRITRA.Core.Entities;
using SOLRITRA.Core.Http;
using SOLRITRA.Core.Hubs;
using SOLRITRA.Core.RemoteBrowser;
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

        [Route("api/Meeting/GetShortMeeting")]
        [HttpGet]
        public async Task<IHttpActionResult> GetShortMeeting()
        {
            try
            {
                var content = await MeetingHub.GetServerMeetingAsync((User.Identity as MeetingConnectionIdentity).MeetingId);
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

        [Route("api/Meeting/GetDocuments")]
        [HttpGet]
        public async Task<IHttpActionResult> GetDocuments()
        {
            try
            {
                // Only Normal documents are listed. Other types, such as documents added for
                // casting, are excluded.
                var content = await MeetingHub.GetServerMeetingDocumentsAsync((User.Identity as MeetingConnectionIdentity).MeetingId, new[] { MeetingDocument.Types.Normal });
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

        [Route("api/Meeting/GetDocumentsCount")]
        [HttpGet]
        public async Task<IHttpActionResult> GetDocumentsCount()
        {
            try
            {
                // This count uses the same Normal-only filter as GetDocuments, so the two agree.
                var content = await MeetingHub.GetServerMeetingDocumentsCountAsync ((User.Identity as MeetingConnectionIdentity).MeetingId, new[] { MeetingDocument.Types.Normal });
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

        [Route("api/Meeting/GetChatHistory")]
        [HttpGet]
        public async Task<IHttpActionResult> GetChatHistory(Guid? startMessageId = null, int? length = null, CancellationToken cancel = default(CancellationToken))
        {
            try
            {
                // Null startMessageId or length are passed through, and the hub decides what they
                // mean.
                var content = await MeetingHub.GetServerMeetingChatHistoryAsync((User.Identity as MeetingConnectionIdentity).MeetingId, startMessageId, length);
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

        [Route("api/Meeting/GetUserAvatar/{userId}")]
        [HttpGet]
        public async Task<HttpResponseMessage> GetUserAvatar(string userId, CancellationToken cancel = default(CancellationToken))
        {
            // A user without a stored avatar gets a generated default. It is built on the thread
            // pool, and both cases are sent as PNG.
            var avatarData = await DB.UserDataService.GetUserAvatarAsync(userId);
            if (avatarData == null)
            {
                var thumbnail = new Thumbnail();
                avatarData = await Task.Run(() => { return thumbnail.getDefaultAvatar(userId); });
            }

            var result = new HttpResponseMessage(HttpStatusCode.OK);
            result.Content = new ByteArrayContent(avatarData);
            result.Content.Headers.ContentType = new MediaTypeHeaderValue("image/png"); 
            return result;
        }

        /// <summary>
        ///  Should return Error if is not possible upload file to meeting directly wich provided file size.
        ///  It is usefull during upload document process, when file is not provided yet.
        /// </summary>
        /// <returns>Ok - file could be posted ; StatusCodeResult-Conflict - could not because of some reason </returns>
        [Route("api/Files/CanPostFile/{fileSize}")]
        [Route("api/Meeting/Files/CanPostFile/{fileSize}")]
        [HttpGet]
        public async Task<IHttpActionResult> CanPostFile(int fileSize, CancellationToken cancel = default(CancellationToken))
        {
            // The meeting is loaded first, so an unknown meeting throws before the size is
            // checked.
            var meeting = await MeetingHub.GetServerMeetingAsync((User.Identity as MeetingConnectionIdentity).MeetingId);
            // Config.MaxFileSize is counted in gigabytes, and gb is 1073741824 bytes. With a limit
            // of 2 the bound is 2147483648, above int.MaxValue. fileSize is an int, so it can
            // never exceed that bound.
            var gb = (long)Math.Pow(1024, 3);
            // Multiplying in long keeps the bound from overflowing int for limits of 2 GB or more.
            if (fileSize > Config.MaxFileSize * gb)
            {
                return StatusCode(HttpStatusCode.RequestEntityTooLarge);
            }
            return Ok();
        }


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

        [Route("api/Meeting/GetPdfPageAsImage/{id}/{pageNumber}")]
        [Route("api/GetPdfPageAsImage/{id}/{pageNumber}")]
        [HttpGet]
        public async Task<HttpResponseMessage> GetPdfPageAsImage(Guid id, int pageNumber, CancellationToken cancel = default(CancellationToken))
        {
            // An empty id gives 204 with no image.
            if (id == Guid.Empty)
            {
                return new HttpResponseMessage(HttpStatusCode.NoContent);
            }
            var resultStream = new System.IO.MemoryStream();
            var container = getBlobContainer((User.Identity as MeetingConnectionIdentity).MeetingId);
            var blob = container.GetBlockBlobReference(id.ToString());
            await blob.DownloadToStreamAsync(resultStream);
            // The stream is rewound so the converter reads the PDF from its first byte.
            resultStream.Seek(0, System.IO.SeekOrigin.Begin);

            // Callers send a 1-based page number, and the converter is given a 0-based index. Page
            // 1 becomes index 0; page 0 becomes -1.
            var pdfPage = PdfToImageConverter.ConvertPdfPageToImage(resultStream, pageNumber-1);

            var result = new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new ByteArrayContent(pdfPage)
            };
            result.Content.Headers.ContentType = new MediaTypeHeaderValue("image/png");
            result.Content.Headers.ContentLength = pdfPage.Length;

            return result;
        }

        /// <summary>
        ///  Standard Http or Head request for file Get
        /// </summary>
        [Route("api/Meeting/Files/{id}")]
        [Route("api/Files/{id}")]
        [HttpGet]
        public async Task<HttpResponseMessage> Get(Guid id, CancellationToken cancel = default(CancellationToken))
        {
            // An empty id gives 204 with no body.
            if (id == Guid.Empty)
            {
                return new HttpResponseMessage(HttpStatusCode.NoContent);
            }

            var resultStream = new System.IO.MemoryStream();
            var container = getBlobContainer((User.Identity as MeetingConnectionIdentity).MeetingId);
            var blob = container.GetBlockBlobReference(id.ToString());

            // A HEAD request fetches only attributes, so resultStream stays empty. A GET download
            // also fills Metadata and Properties, which the headers below read.
            if (this.Request.Method == HttpMethod.Head)
            {
                await blob.FetchAttributesAsync();
            }
            else
            {
                await blob.DownloadToStreamAsync(resultStream);
            }

            var name = HttpUtility.UrlDecode(blob.Metadata[CloudConfig.BlobContainer.Metadatas.Name]);

            // The download leaves the stream position at the end. It must be rewound, or
            // StreamContent would send nothing.
            resultStream.Position = 0;
            var result = new HttpResponseMessage();
            if (this.Request.Method == HttpMethod.Head)
            {
                // A HEAD reply is sent as 204 with an empty body. Content-Length below still gives
                // the blob's full size.
                result.StatusCode = HttpStatusCode.NoContent;
                result.Content = new StreamContent(resultStream);
            }
            else
            {
                result.StatusCode = HttpStatusCode.OK;
                result.Content = new StreamContent(resultStream);
            }

            var mimeType = getMimeType(name);

            // Disable cache
            // https://msdn.microsoft.com/en-us/library/ie/ms533020(v=vs.85).aspx#cache_for_downloads
            result.Headers.CacheControl = new CacheControlHeaderValue();
            result.Headers.CacheControl.NoCache = true;
            result.Headers.CacheControl.NoStore = true;
            result.Headers.CacheControl.MustRevalidate = true;

            // Type
            result.Content.Headers.ContentType = new MediaTypeHeaderValue(mimeType);
            result.Content.Headers.LastModified = blob.Properties.LastModified;
            // PDFs open inline in the browser; every other type is offered as a download.
            if (string.Equals(mimeType, "application/pdf", StringComparison.InvariantCultureIgnoreCase))
            {
                result.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("inline");
            }
            else
            {
                result.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment");
            }
            result.Content.Headers.ContentDisposition.FileName = name;
            // The length comes from blob properties, not from the stream, so it is correct for
            // HEAD too.
            result.Content.Headers.ContentLength = blob.Properties.Length;
            // The range is only set when bytes were downloaded. A 10-byte file gives "bytes
            // 0-9/10"; HEAD and empty blobs get no Content-Range.
            if (resultStream.Length > 0)
            {
                result.Content.Headers.ContentRange = new ContentRangeHeaderValue((Int64)0, resultStream.Length - 1, resultStream.Length);
            }

            // Try to determine correct filename.
            result.Content.Headers.Add("X-Filename", blob.Metadata[CloudConfig.BlobContainer.Metadatas.Name]);
            // The storage ETag is wrapped in quotes here before it is sent as a strong tag.
            result.Headers.ETag = new EntityTagHeaderValue("\"" + blob.Properties.ETag + "\"", false);
            return result;
        }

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

        /// <summary>
        ///  File upload is processed first via URL+\Files and later the upload processed via another process.
        ///  Notice that real upload can fail. In such case API provide replay with error. User has to engage API from the beginning.
        /// </summary>
        [Route("api/Meeting/Files")]
        [Route("api/Files")]
        [HttpPost]
        public async Task<IHttpActionResult> Post(CancellationToken cancel = default(CancellationToken))
        {
            // The meeting is loaded first, so the upload fails before anything is read for a
            // meeting that cannot be found.
            var meeting = await MeetingHub.GetServerMeetingAsync((User.Identity as MeetingConnectionIdentity).MeetingId);

            var provider = new MultipartMemoryStreamProvider();
            await Request.Content.ReadAsMultipartAsync(provider, cancel);
            if (provider.Contents == null || provider.Contents.Count == 0)
            {
                return BadRequest("No content.");
            }

            var content = provider.Contents[0];
            var name = content.Headers.ContentDisposition.FileName;
            // The client file name is URL-encoded before it goes into blob metadata. Readers
            // URL-decode it again.
            name = HttpUtility.UrlEncode(name);

            // MIME type if supplied.
            if (content.Headers.ContentType != null)
            {
                // The content type is appended after a tab, so the stored value is
                // "encodedName\tcontent/type". Everything that reads this metadata receives both
                // parts.
                name += "\t" + content.Headers.ContentType.ToString();
            }

            var tempContainer = getTempContainer((User.Identity as MeetingConnectionIdentity).MeetingId);
            var blob = tempContainer.GetBlockBlobReference(Guid.NewGuid().ToString());
            blob.Metadata[CloudConfig.BlobContainer.Metadatas.Name] = name; // name contain also ContenType
            // Only the first multipart section is stored; any further sections are ignored. The
            // blob name is a fresh GUID in the meeting's temp container.
            await content.CopyToAsync(await blob.OpenWriteAsync());

            // The identifier is what AddCastElementToMeeting later looks up in the temp container.
            return Json(new
            {
                identifier = (string)HttpUtility.UrlEncode(blob.Name),
                url = (string)HttpUtility.UrlEncode(UriHelper.GetFileBaseUrl() + string.Format("api/Meeting/Files/{0}", blob.Name))
            });
        }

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

        [Route("api/Meeting/GetMeetingWebinarInfo")]
        [HttpGet]
        public async Task<IHttpActionResult> GetMeetingWebinarInfo(CancellationToken cancel = default(CancellationToken))
        {
            try
            {
                var meeting = await MeetingHub.GetServerMeetingAsync((User.Identity as MeetingConnectionIdentity).MeetingId);
                // connection is always "default" here.
                return Content(HttpStatusCode.OK,
                    new
                    {
                        url = GenerateConnectUrl(meeting.Id),
                        meetingName = meeting.Name,
                        connection = "default"
                    });
            }
            catch(Exception ex)
            {
                Logger.Error(ex);
                return InternalServerError();
            }
        }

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
