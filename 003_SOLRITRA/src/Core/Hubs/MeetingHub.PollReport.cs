/*
 * Builds a detailed PDF report for one poll and stores it. The poll's detailed rows come from the
 * poll service, are copied into the reporting library's entities and rendered through an RDLC
 * template. A missing result or a rendering error gives back an empty Guid and an empty name.
 * Otherwise the bytes are saved to the poll file server under a new file id, and optionally to the
 * meeting's files and document list. The returned tuple pairs that file id with the generated file
 * name.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Entities;
using SOLRITRA.Core.Extensions;
using Core.Reporting;
using Core.Reporting.Entities;

namespace SOLRITRA.Core.Hubs
{
    public partial class MeetingHub
    {
        public async Task<Tuple<Guid, string>> GenerateReports(Guid meetingId, Guid pollId, MeetingUser user, bool addToMeetingDocuments)
        {
            var detailedEntities = new List<ReportDetailedEntity>();
            byte[] bytesData = null;

            var fileName = $"{"PollDetailed"}_{DateTimeOffset.Now.ToString("yyyy.MM.dd_HH.mm.ss")}.pdf";

            List<PollReportDetailed> pollDetailed;

            using (var service = ServiceLocator.Default.Resolve<IMeetingPollService>())
                pollDetailed = await service.GetReportDetailedAsync(pollId);

            // A null result from the service ends the method the same way a rendering error does,
            // so callers can detect failure by the empty Guid.
            if (pollDetailed == null)
                return new Tuple<Guid, string>(new Guid(), string.Empty);

            var pollReporting = new PollReporting();

            // Each row goes into the reporting library's own entity type, whose properties have the
            // same names; the RDLC template binds to it.
            pollDetailed.ForEach(d =>
            {
                var entity = new ReportDetailedEntity();
                entity.CopyPropertiesFrom(d);
                detailedEntities.Add(entity);
            });

            var reportDetailedPath = FileUtils.GetAbsolutePath("{AppFolder}/Reports/PollReportDetailed.rdlc");
            // Collapses doubled backslashes in the resolved path to single ones before the path
            // reaches the renderer.
            reportDetailedPath = reportDetailedPath.Replace(@"\\", @"\");
            // In the result, Item1 holds error text (non-empty means failure), Item2 the PDF bytes
            // and Item3 the elapsed time that is traced below.
            var result = pollReporting.GetDetailedReport(detailedEntities, reportDetailedPath);

            if (!string.IsNullOrEmpty(result.Item1))
            {
                var siteLoggerById = ServiceLocator.Default.Resolve<ISiteLogger>();

                if (siteLoggerById != null)
                    siteLoggerById.Error(new Exception(result.Item1));

                return new Tuple<Guid, string>(new Guid(), string.Empty);
            }

            var siteLogger = ServiceLocator.Default.Resolve<ISiteLogger>();

            if (siteLogger != null)
                siteLogger.Trace("Detailed Report Elapsed " + result.Item3);

            bytesData = result.Item2;

            // The same id is used for the poll file, the meeting file and the return value, so all
            // three refer to one document.
            var fileId = Guid.NewGuid();

            using (var service = ServiceLocator.Default.Resolve<IPollFileServer>())
            {
                var serviceInfo = new PollFileServerInfo();
                serviceInfo.PollId = pollId;
                serviceInfo.FileId = fileId;
                serviceInfo.Name = fileName;
                // The meeting id is stored as text in the tags, linking the poll file back to its
                // meeting.
                serviceInfo.Tags = Converter.ToString(meetingId);
                serviceInfo.Lenght = bytesData.Length;
                serviceInfo.FileType = FileType.PollDetailedReport;
                serviceInfo.CreationDate = DateTimeOffset.Now;

                await service.SetPollFileAsync(serviceInfo, pollId, bytesData);
            }

            if (addToMeetingDocuments)
            {
                var List = new List<MeetingFileServerInfo>();
                var fileServerItem = new MeetingFileServerInfo
                {
                    DeviceUniqueId = user.DeviceUniqueId,
                    Name = fileName,
                    FileId = fileId,
                    Lenght = bytesData.Length,
                    FileType = FileType.PollDetailedReport
                };
                List.Add(fileServerItem);

                using (var fileServer = ServiceLocator.Default.Resolve<IMeetingFileServer>())
                {
                    // Waiting inside the using block keeps the file server from being disposed
                    // before the upload completes, and ensures the file exists before it is added
                    // to the documents.
                    Task.Run(() => fileServer.SetMeetingFileAsync(fileServerItem, meetingId,
                        bytesData)).Wait();
                }

                // Registers the one new file with the meeting's documents on behalf of the
                // requesting user.
                MeetingHub.AddDocuments(meetingId, List, user);
            }

            return new Tuple<Guid, string>(fileId, fileName);
        }
    }
}
