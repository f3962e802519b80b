/*
 * Serves one page of a meeting's PDF file as a PNG image. The action fetches the file's metadata
 * and bytes for the caller's meeting, writes the bytes to a temporary file, and renders the
 * requested page with the DevExpress PDF processor. The page image goes back with metadata headers
 * and is logged to telemetry. Coded errors become bad-request responses, any other exception is
 * logged and becomes a 500, and the temporary file is deleted on every path out of the inner
 * block.
 */
using System;
using System.IO;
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
using DevExpress.Pdf;

namespace SOLRITRA.Core.Controllers
{
    using System.Collections.Generic;

    public partial class MeetingController : ApiController
    {
        [Route("api/Meeting/GetPdfPageAsImage/{id}/{pageNumber}")]
        [Route("api/GetPdfPageAsImage/{id}/{pageNumber}")]
        [HttpGet]
        public async Task<HttpResponseMessage> Get(Guid id, int pageNumber, CancellationToken cancel)
        {
            try
            {
                // If the identity is not a MeetingConnectionIdentity, user is null and reading
                // MeetingId below throws, which the outer catch turns into a 500.
                var user = User.Identity as MeetingConnectionIdentity;
                IMeetingFileServer fileServer = null;

                HttpResponseMessage response = null;
                string fileName = null;
                var serverUrl = string.Empty;
                int pagesCount = 0;

                var startDate = DateTimeOffset.Now;

                try
                {
                    fileServer = ServiceLocator.Default.Resolve<IMeetingFileServer>();
                    Uri url = new Uri(Request.RequestUri.AbsoluteUri);
                    serverUrl = url.Scheme + Uri.SchemeDelimiter + url.Host;

                    // The lookup is scoped to the caller's meeting; Item1 holds the file metadata
                    // and Item2 the raw bytes.
                    var fileInfo =
                        await fileServer.GetMeetingFileAsync(id, user.MeetingId, cancel);

                    if (fileInfo == null)
                    {
                        return Request.CreateResponse(HttpStatusCode.NotFound);
                    }

                    // Passes when ".pdf" occurs anywhere in the lowercased name, for example
                    // "Report.PDF" gives index 6.
                    if (fileInfo.Item1.Name.ToLower().LastIndexOf(".pdf") < 0)
                    {
                        throw new CodedException("600", $"File with id {fileInfo.Item1.FileId} is not a pdf file {fileInfo.Item1.Name}");
                    }

                    var imagePath = FileUtils.GetAbsolutePath(@"{AppFolder}/PdfToImage");
                    // The temp name combines the file id with a per-request suffix, so concurrent
                    // requests for the same file write to separate paths.
                    fileName = $"{imagePath}\\{fileInfo.Item1.FileId}_{Guid.NewGuid():N}.pdf";

                    // Writes in 81920-byte chunks (1024 * 80).
                    await FileUtils.WriteAllBytesAsync(fileName, fileInfo.Item2, 1024 * 80, cancel);

                    byte[] bytes = null;

                    if (File.Exists(fileName))
                    {
                        using (var processor = new PdfDocumentProcessor())
                        {
                            processor.LoadDocument(fileName);
                            var document = processor.Document;
                            pagesCount = document.Pages.Count;

                            // Only a number above the page count is rejected here, with code 601;
                            // other rendering failures reach the outer handler.
                            if (pageNumber > pagesCount)
                                throw new CodedException("601", $"Total pages {pagesCount} is less than page number request{pageNumber}");

                            // The second argument sets the bitmap's largest edge length in pixels.
                            bytes = processor.CreateBitmap(pageNumber, 1000).BitmapToPngBytes();
                        }
                    }

                    var mediaType = "image/png";
                    HttpResponseMessage result = new HttpResponseMessage { Content = new ByteArrayContent(bytes) };
                    result.Content.Headers.Add("DeviceUniqueId", fileInfo.Item1.DeviceUniqueId);
                    // The page number is appended so each page has its own id, such as
                    // "<fileId>_3", matching the download name below.
                    result.Content.Headers.Add("FileId", fileInfo.Item1.FileId.ToString() + $"_{pageNumber}");
                    result.Content.Headers.Add("CustomData", fileInfo.Item1.CustomData);
                    result.Content.Headers.Add("FileType", ((int)fileInfo.Item1.FileType).ToString());
                    result.Content.Headers.Add("PagesCount", pagesCount.ToString());
                    result.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment") { FileName = fileInfo.Item1.FileId.ToString() + $"_{pageNumber}.png" };
                    result.Content.Headers.ContentType = new MediaTypeHeaderValue(mediaType);
                    result.Content.Headers.ContentLength = bytes.Length;

                    // The telemetry call is not awaited, so the response does not wait on it.
                    AddTelemetry(TelemetryKeys.MeetingGetFile, new List<KeyValuePair<string, object>>
                    {
                        new KeyValuePair<string, object>("ServerUrl", serverUrl),
                        new KeyValuePair<string, object>("FileId", id),
                        new KeyValuePair<string, object>("MeetingId", user.MeetingId),
                        new KeyValuePair<string, object>("Length", bytes?.Length),
                        new KeyValuePair<string, object>("Elapsed", (DateTimeOffset.Now - startDate).TotalSeconds)
                    }).Forget();

                    response = result;
                }
                catch (CodedException ce)
                {
                    // Codes 600 and 601 raised above end here as a coded bad response, not a 500.
                    response = new BadResponseMessage(ce.ErrorCode, ce.Message);
                }
                finally
                { 
                    // This also runs after the NotFound return, when fileName is still null and no
                    // temporary file exists.
                    fileServer?.Dispose();
                    if (fileName != null)
                        File.Delete(fileName);
                }

                return response;
            }
            catch (Exception ex)
            {
                var log = ServiceLocator.Default.Resolve<ISiteLogger>();

                // The resolved logger may be null, in which case the error is not logged but the
                // 500 is still returned.
                log?.Error(ex);

                return Request.CreateResponse(HttpStatusCode.InternalServerError);
            }
        }
    }
}
