/*
 * Returns details of a meeting file that the caller's meeting connection may read, adding a page
 * count when the file is a PDF. The file is fetched through IMeetingFileServer, scoped to the
 * MeetingId of the current MeetingConnectionIdentity. For PDFs, the bytes are kept in one disk
 * copy per FileId under the PdfToImage folder, and that copy is opened with PdfDocumentProcessor
 * to count pages. Other files report a page count of zero. A CodedException becomes 400, and any
 * other exception is logged when a logger resolves and becomes 500.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using DevExpress.Pdf;

using SOLRITRA.Core.Common;
using SOLRITRA.Core.Entities;
using SOLRITRA.Core.Http;
using SOLRITRA.Core.Services;

namespace SOLRITRA.Core.Controllers
{
    public partial class MeetingController : ApiController
    {
        [HttpGet, Route("api/meetings/getpdfimage/{id}/{pageNumber}"), ResponseType(typeof(IHttpActionResult))]
        public async Task<IHttpActionResult> GetPdfAsync(Guid id, int pageNumber, CancellationToken cancel)
        {
            try
            {
                // If the user identity is not a MeetingConnectionIdentity, this is null, and
                // reading MeetingId below throws into the general handler, giving 500.
                var identity = (User.Identity as MeetingConnectionIdentity);
                using (var meetingFileServer = ServiceLocator.Default.Resolve<IMeetingFileServer>())
                {
                    // Item1 holds the file's details and Item2 its bytes; null means no such file
                    // for this meeting, answered with 404.
                    var result = await meetingFileServer.GetMeetingFileAsync(id, identity.MeetingId, cancel);
                    if (result != null)
                    {
                        string mimeType = getMimeType(result.Item1.Name);

                        int pageCount = 0;
                        // This is an exact, case-sensitive match, so only this exact string counts
                        // as a PDF.
                        if (String.Equals(mimeType, "application/pdf"))
                        {
                            Guid uniqueId = result.Item1.FileId;
                            var dicName = uniqueId.ToString();

                            var directory = FileUtils.GetAbsolutePath("{AppFolder}/PdfToImage");
                            // The name depends only on FileId, so every request for the same file
                            // reuses one disk copy.
                            var fileName = directory + "\\" + dicName + ".pdf";

                            if (!File.Exists(fileName))
                            {
                                // Writing under a unique temporary name and then moving it means
                                // no reader ever opens a half-written PDF.
                                var tempName = fileName + "." + Guid.NewGuid().ToString("N") + ".tmp";
                                try
                                {
                                    await FileUtils.WriteAllBytesAsync(tempName, result.Item2, 81920, cancel);
                                    // Move throws IOException if the target already exists, and
                                    // the filter below ignores only that case.
                                    File.Move(tempName, fileName);
                                }
                                catch (IOException) when (File.Exists(fileName))
                                {
                                    // Another request stored the same file first.
                                }
                                finally
                                {
                                    // This removes the temporary file whenever the move did not
                                    // happen.
                                    if (File.Exists(tempName))
                                        File.Delete(tempName);
                                }
                            }

                            using (var pdfProcessor = new PdfDocumentProcessor())
                            {
                                pdfProcessor.LoadDocument(fileName);
                                pageCount = pdfProcessor.Document.Pages.Count;
                            }
                        }

                        return Ok(new { FileName = result.Item1.Name, Id = result.Item1.FileId, CustomData = result.Item1.CustomData, Length = result.Item1.Lenght, MimeType = mimeType, PageCount = pageCount });
                    }
                    else
                    {
                        return NotFound();
                    }
                }
            }
            catch (CodedException)
            {
                return BadRequest();
            }
            catch (Exception exc)
            {
                var logger = SOLRITRA.Core.Common.ServiceLocator.Default.Resolve<ISiteLogger>();
                if (logger != null)
                {
                    logger.Error(exc);
                }
                return InternalServerError();
            }
        }
    }
}
