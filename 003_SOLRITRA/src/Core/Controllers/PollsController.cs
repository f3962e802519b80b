/*
 * Serves poll files and poll reports over Web API. Get returns one stored poll file as a binary
 * attachment, with its metadata in custom headers, and Post hands a multipart upload to the poll
 * file server. ReportAggregate and ReportDetailed return report data from the meeting poll
 * service. GeneratePollDetailedReport first checks that the caller belongs to the target meeting.
 * It then renders the detailed report to PDF through an RDLC template, stores the PDF as a poll
 * file and can also add it as a meeting document. Every action resolves its services from
 * ServiceLocator.Default on each call and disposes them through a using block.
 */
#region references
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Entities;
using SOLRITRA.Core.Http;

using System.Web;


using Core.Reporting;
using Core.Reporting.Entities;

#endregion

namespace SOLRITRA.Core.Controllers
{
    /// <summary>
    /// The filter applies to every action here; GeneratePollDetailedReport also reads the caller's
    /// identity as a MeetingConnectionIdentity.
    /// </summary>
    [MeetingTokenFilter]
    public class PollsController : ApiController
    {
        [Route("api/Polls/Files/{pollId}/{fileId}")]
        [HttpGet]
        public async Task<HttpResponseMessage> Get(Guid pollId, Guid fileId, CancellationToken cancel = default(CancellationToken))
        {
            HttpResponseMessage response;

            try
            {
                var user = User.Identity;

                using (var pollFilesManager = ServiceLocator.Default.Resolve<IPollFileServer>())
                {
                    // The server is called with fileId before pollId and returns a tuple: Item1 is
                    // the file's metadata and Item2 its raw bytes. A null result means no such
                    // file for that pair and becomes a 404.
                    var pollFile = await pollFilesManager.GetPollFileAsync(fileId, pollId, cancel);
                    if (pollFile == null)
                    {
                        response = Request.CreateResponse(HttpStatusCode.NotFound);
                    }
                    else
                    {
                        response = new HttpResponseMessage
                        {
                            Content = new ByteArrayContent(pollFile.Item2)
                        };

                        // The metadata travels in content headers, so a client can read it without
                        // parsing the body. FileType is sent as its integer value, so an enum
                        // member whose value is 2 is sent as "2".
                        response.Content.Headers.Add("FileId", pollFile.Item1.FileId.ToString());
                        response.Content.Headers.Add("CustomData", pollFile.Item1.CustomData);
                        response.Content.Headers.Add("FileType", ((int)pollFile.Item1.FileType).ToString());

                        // Sending the body as an attachment with the stored name makes a browser
                        // save the file under that name rather than display it.
                        response.Content.Headers.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("attachment")
                        {
                            FileName = pollFile.Item1.Name
                        };
                        response.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
                        response.Content.Headers.ContentLength = pollFile.Item2.Length;
                    }
                }
            }
            catch (CodedException codedException)
            {
                // A CodedException keeps its error code and message in the response; any other
                // exception becomes a bare 500.
                response = new BadResponseMessage(codedException.ErrorCode, codedException.Message);
            }
            catch (Exception)
            {
                response = Request.CreateResponse(HttpStatusCode.InternalServerError);
            }

            return response;
        }


        [Route("api/Polls/Files/{pollId}")]
        [HttpPost]
        public async Task<IHttpActionResult> Post(Guid pollId, CancellationToken cancel = default(CancellationToken))
        {
            IHttpActionResult actionResult;

            // The media type is checked before the try, so the 415 HttpResponseException is not
            // caught below and reaches the client as thrown.
            if (!Request.Content.IsMimeMultipartContent())
            {
                throw new HttpResponseException(System.Net.HttpStatusCode.UnsupportedMediaType);
            }

            try
            {
                var user = User.Identity;

                using (var pollFilesManager = ServiceLocator.Default.Resolve<IPollFileServer>())
                {
                    // The whole request is passed on, so the poll file server reads the multipart
                    // parts itself; its result becomes the 200 body.
                    var result = await pollFilesManager.SetPollFilesAsync(pollId, this.Request, cancel);
                    actionResult = Ok(result);
                }

            }
            catch (CodedException codedException)
            {
                // CodedException becomes a 400 that carries the code, matching how Get reports the
                // same exception.
                actionResult = new BadRequestFailureResult(Request, codedException.ErrorCode, codedException.Message);
            }
            catch (Exception)
            {
                actionResult = InternalServerError();
            }

            return actionResult;
        }

        /// <summary>
        /// The report shape comes entirely from GetReportAggregateAsync. On any exception the error
        /// is logged, if a logger resolves, and the action result is left null.
        /// </summary>
        [Route("api/Polls/ReportAggregate/{pollId}")]
        [HttpGet]
        public async Task<IHttpActionResult> ReportAggregate(Guid pollId, CancellationToken cancel = default(CancellationToken))
        {
            IHttpActionResult actionResult;
            try
            {

                using (var pollsManager = ServiceLocator.Default.Resolve<IMeetingPollService>())
                {
                    var result = await pollsManager.GetReportAggregateAsync(pollId, cancel);
                    actionResult = Ok(result);
                }

            }
            catch (Exception ex)
            {
                actionResult = null;
                ServiceLocator.Default.Resolve<ISiteLogger>()?.Error(ex);
            }

            return actionResult;
        }

        /// <summary>
        /// Same pattern as ReportAggregate, using the detailed report query.
        /// </summary>
        [Route("api/Polls/ReportDetailed/{pollId}")]
        [HttpGet]
        public async Task<IHttpActionResult> ReportDetailed(Guid pollId, CancellationToken cancel = default(CancellationToken))
        {
            IHttpActionResult actionResult;
            try
            {

                using (var pollsManager = ServiceLocator.Default.Resolve<IMeetingPollService>())
                {
                    var result = await pollsManager.GetReportDetailedAsync(pollId, cancel);
                    actionResult = Ok(result);
                }

            }
            catch (Exception ex)
            {
                actionResult = null;
                ServiceLocator.Default.Resolve<ISiteLogger>()?.Error(ex);
            }

            return actionResult;
        }

        /// <summary>
        /// addToMeetingDocuments is bound from the last path segment as a bool, and deviceUniqueId
        /// is recorded on the meeting document when one is added.
        /// </summary>
        [Route("api/Polls/GeneratePollDetailedReport/{pollId}/{meetingId}/{deviceUniqueId}/{addToMeetingDocuments}")]
        [HttpGet]
        public async Task<IHttpActionResult> GeneratePollDetailedReport(Guid pollId, Guid meetingId, string deviceUniqueId, bool addToMeetingDocuments, CancellationToken cancel = default(CancellationToken))
        {
            // The report may only go into the caller's own meeting.
            if ((User.Identity as MeetingConnectionIdentity)?.MeetingId != meetingId)
                return StatusCode(HttpStatusCode.Forbidden);

            IHttpActionResult actionResult;
            try
            {

                // A 200 is returned even when nothing was produced; in that case the tuple holds
                // Guid.Empty and an empty string.
                var result = await GeneratePollDetailedReportAsync(pollId, meetingId, deviceUniqueId, addToMeetingDocuments);
                actionResult = Ok<Tuple<Guid, string>>(result);

            }
            catch (Exception ex)
            {
                actionResult = null;
                ServiceLocator.Default.Resolve<ISiteLogger>()?.Error(ex);
            }

            return actionResult;
        }

        /// <summary>
        /// The pipeline runs in this order: fetch the report rows, map them to reporting entities,
        /// render a PDF, store it as a poll file, then optionally copy it into the meeting's
        /// documents.
        /// </summary>
        async Task<Tuple<Guid, string>> GeneratePollDetailedReportAsync (Guid pollId, Guid meetingId, string deviceUniqueId, bool addToMeetingDocuments)
        {
            Tuple<Guid, string> result;

            var detailedEntities = new List<ReportDetailedEntity>();
            byte[] bytesData = null;

            // The name uses local time in yyyy.MM.dd_HH.mm.ss form, so two reports made in the
            // same second share a name but still get different file ids.
            var fileName = $"{"PollDetailed"}_{DateTimeOffset.Now.ToString("yyyy.MM.dd_HH.mm.ss")}.pdf";

            List<PollReportDetailed> reports;
            using (var pollsManager = ServiceLocator.Default.Resolve<IMeetingPollService>())
            {
                // The query runs on a thread-pool task that is waited on synchronously, and no
                // cancellation token is passed to it.
                reports = Task.Run(() => pollsManager.GetReportDetailedAsync(pollId)).Result;
            }

            // Only a null list stops the pipeline here; an empty list is still rendered.
            if (reports == null)
            {
                return new Tuple<Guid, string>(Guid.Empty, string.Empty);
            }

            global::Core.Reporting.PollReporting pollReporting = new PollReporting();

            // Each row becomes one ReportDetailedEntity, copied field by field in list order,
            // because the reporting library takes its own entity type.
            reports.ForEach(d => detailedEntities.Add(new ReportDetailedEntity
            {
                Name = d.Name,
                ItemId = d.ItemId,
                ItemOrder = d.ItemOrder,
                ItemType = d.ItemType,
                ItemTypeDescription = d.ItemTypeDescription,
                Question = d.Question,
                Response = d.Response,
                ResponseId = d.ResponseId,
                IsTrue = d.IsTrue,
                IsCorrect = d.IsCorrect,
                MustBeVerified = d.MustBeVerified,
                DeviceUniqueId = d.DeviceUniqueId,
                UserNickName = d.UserNickName,
                UserResponse = d.UserResponse,
                UserResponseId = d.UserResponseId,
                UserResponseResponse = d.UserResponseResponse,
            }));

            ServiceLocator.Default.Resolve<ISiteLogger>()?.Trace($"Enter ");

            // The template path is resolved from the program's folder, so the .rdlc file must be
            // deployed under Reports.
            string reportPath = FileUtils.GetAbsolutePath("{AppFolder}/Reports/PollReportDetailed.rdlc");

            // The result tuple holds an error message in Item1 (empty on success), the rendered
            // bytes in Item2 and the elapsed time in Item3.
            var resultRDLC = pollReporting.GetDetailedReport(detailedEntities, reportPath);

            ServiceLocator.Default.Resolve<ISiteLogger>()?.Trace($"Exit ");

            if (string.IsNullOrEmpty(resultRDLC.Item1))
            {
                ServiceLocator.Default.Resolve<ISiteLogger>()?.Trace($"Detailed Report Elapsed {resultRDLC.Item3}");

                bytesData = resultRDLC.Item2;

                // One id is used for both the poll file and the meeting document, so both records
                // refer to the same file id.
                var fileId = Guid.NewGuid();

                using (var pollFileServer = ServiceLocator.Default.Resolve<IPollFileServer>())
                {
                    // Tags holds the meeting id as a string, which links the stored report back to
                    // its meeting.
                    var pollFileInfo = new PollFileServerInfo
                    {
                        PollId = pollId,
                        FileId = fileId,
                        Name = fileName,
                        Tags = Converter.ToString(meetingId, null),
                        Lenght = bytesData.Length,
                        FileType = FileType.PollDetailedReport,
                        CreationDate = DateTimeOffset.Now
                    };
                    // The poll file is written before the meeting document. If this call throws,
                    // no meeting document is added and the exception reaches the calling action,
                    // which logs it.
                    await pollFileServer.SetPollFileAsync(pollFileInfo, pollId, bytesData, default(System.Threading.CancellationToken));
                }

                if (addToMeetingDocuments)
                {
                    var fileServerInfo = new MeetingFileServerInfo { DeviceUniqueId = deviceUniqueId, Name = fileName, FileId = fileId, Lenght = bytesData.Length, FileType = FileType.PollDetailedReport };
                    var meetingFiles = new List<MeetingFileServerInfo>();
                    meetingFiles.Add(fileServerInfo);

                    using (var fileServer = ServiceLocator.Default.Resolve<IMeetingFileServer>())
                    {
                        // The upload is waited on before the using block disposes fileServer, so
                        // the write completes while the server is still alive.
                        Task.Run(() => fileServer.SetMeetingFileAsync(fileServerInfo, meetingId, bytesData, default(System.Threading.CancellationToken))).Wait();
                    }

                }

                result = new Tuple<Guid, string>(fileId, fileName);
            }
            else
            {
                // The rendering error is wrapped in an Exception only so the logger can record it;
                // the caller receives the empty tuple.
                ServiceLocator.Default.Resolve<ISiteLogger>()?.Error(new Exception(resultRDLC.Item1));
                result = new Tuple<Guid, string>(Guid.Empty, string.Empty);
            }

            return result;
        }
    }
}
