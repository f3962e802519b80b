/*
 * Builds a poll's PDF reports from the meeting hub. GeneratePollReportsAsync takes the meeting and
 * user from the caller's connection identity, then runs the aggregate report and GenerateReports
 * side by side. The aggregate path fetches aggregate rows from the poll service and maps them to
 * reporting entities. It renders them with an RDLC template and stores the bytes on the poll file
 * server. If asked, it also stores them on the meeting file server and registers them through
 * AddDocuments. A null aggregate list or a rendering error returns an empty Guid and an empty
 * name.
 */
using System;
using System.Collections.Generic;
using System.Management.Instrumentation;
using System.Threading.Tasks;
using Core.Reporting;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Entities;

namespace SOLRITRA.Core.Hubs
{
    using global::Core.Reporting.Entities;
    using Microsoft.AspNet.SignalR;

    public partial class MeetingHub : Hub<IMeetingClient>, IMeetingHub
    {

      /// <summary>
      ///Generates the poll aggregate report and upload it to the file server.
      /// </summary>
      /// <param name="pollId">The poll identifier.</param>
      /// <param name="meetingId">The meeting identifier.</param>
      /// <param name="user">The user.</param>
      /// <param name="addToMeetingDocuments">Whether the report is added to the meeting documents.</param>
      async Task<Tuple<Guid, string>> GeneratePollAggregateReportAsync(Guid pollId, Guid meetingId, MeetingUser user,  bool addToMeetingDocuments)
      {
        const string fileTypeSuffix = "PollAggregate";
        const string nameFormat = "{0}_{1}.pdf";
        var aggregateEntities = new List<ReportAggregateEntity>();
        byte[] bytesData = null;

        // The name is PollAggregate_ followed by the local time as yyyy.MM.dd_HH.mm.ss and .pdf,
        // and it is used for both the poll file and the meeting document.
        string name = string.Format(nameFormat, fileTypeSuffix, DateTimeOffset.Now.ToString("yyyy.MM.dd_HH.mm.ss"));
        List<PollReportAggregate> aggregates;
        // The service is disposed right after the fetch, and only the returned list is kept.
        using (var pollService = ServiceLocator.Default.Resolve<IMeetingPollService>())
        {
          aggregates = await pollService.GetReportAggregateAsync(pollId);
        }

        // Returns the same empty tuple as a rendering failure, so a caller cannot tell the two
        // cases apart.
        if (aggregates == null)
        {
          return new Tuple<Guid, string>(default(Guid), string.Empty);
        }

        PollReporting reporting = new PollReporting();

        // Copies each aggregate field one for one, keeping the list's order.
        aggregates.ForEach(e =>
          aggregateEntities.Add(new ReportAggregateEntity() { Name = e.Name, Description = e.Description, Question = e.Question, Response = e.Response, ItemId = e.ItemId, ResponseId = e.ResponseId, CountByItemId = e.CountByItemId, CountByResponseId = e.CountByResponseId, Percentage = e.Percentage }));
        string reportPath = string.Empty;
        reportPath = FileUtils.GetAbsolutePath("{AppFolder}/Reports/PollReportAggregate.rdlc");
        // Turns doubled backslashes in the resolved path into single ones.
        reportPath = reportPath.Replace(@"\\", @"\");
        var result = reporting.GetAggregateReport(aggregateEntities, reportPath);

        // Item1 holds an error message, and an empty value means success. Item2 is the PDF bytes
        // and Item3 an elapsed time that is only traced.
        if (String.IsNullOrEmpty(result.Item1))
        {
          bytesData = result.Item2;
          var logger = ServiceLocator.Default.Resolve<ISiteLogger>();
          logger?.Trace($"Aggregate Report Elapsed {result.Item3}");
        }
        else
        {
          var logger = ServiceLocator.Default.Resolve<ISiteLogger>();
          logger?.Error(new Exception(result?.Item1));
          return new Tuple<Guid, string>(default(Guid), string.Empty);
        }

        // One id is shared by the poll file and the meeting document, so both point at the same
        // report.
        Guid fileId = Guid.NewGuid();
        using (IPollFileServer fileServer = ServiceLocator.Default.Resolve<IPollFileServer>())
        {
          var file = new PollFileServerInfo
          {
            PollId = pollId,
            FileId = fileId,
            Name = name,
            Tags = Converter.ToString(meetingId, null),
            Lenght = bytesData.Length,
            FileType = FileType.PollAggregateReport,
            CreationDate = DateTimeOffset.Now,
          };

          await fileServer.SetPollFileAsync(file, pollId, bytesData);
        }

        if (addToMeetingDocuments)
        {
          var fileServerInfos = new List<MeetingFileServerInfo>();

          var fileServerInfo = new MeetingFileServerInfo()
          {
            DeviceUniqueId = user.DeviceUniqueId,
            Name = name,
            FileId = fileId,
            Lenght = bytesData.Length,
            FileType = FileType.PollAggregateReport
          };

          fileServerInfos.Add(fileServerInfo);

          using (var meetingFileServer = ServiceLocator.Default.Resolve<IMeetingFileServer>())
          {
            // The wait keeps the upload running inside the using block, so the file server is not
            // disposed before the upload ends.
            Task.Run(() => meetingFileServer.SetMeetingFileAsync(fileServerInfo, meetingId, bytesData)).Wait();
          }

          // Documents are registered only after the meeting upload has finished.
          AddDocuments(meetingId, fileServerInfos, user);
        }

        return new Tuple<Guid, string>(fileId, name);
      }

      /// <summary>
      /// Generates the poll aggregate and detail reports.
      /// </summary>
      /// <param name="pollId">The poll identifier.</param>
      /// <param name="addToMeetingDocuments">Whether the reports are added to the meeting documents.</param>
      async Task<Tuple<Guid, string, Guid, string>> GeneratePollReportsAsync(Guid pollId, bool addToMeetingDocuments)
      {
        // Both reports take the meeting id and user from this identity.
        var meetingConnection = Context.User.Identity as MeetingConnectionIdentity;
        var serverTimestamp = DateTimeOffset.Now;
        Tuple<Guid, string> aggregateResult = null;
        Tuple<Guid, string> detailResult = null;
        // The two reports run at once, each writing to its own local. WhenAll rethrows if either
        // report throws.
        await Task.WhenAll(
          Task.Run(async () => aggregateResult = await GeneratePollAggregateReportAsync(pollId, meetingConnection.MeetingId, meetingConnection.User, addToMeetingDocuments)),
          Task.Run(async () => detailResult = await GenerateReports(meetingConnection.MeetingId, pollId, meetingConnection.User, addToMeetingDocuments)));
        // The aggregate id and name come first, followed by the detail id and name.
        return new Tuple<Guid, string, Guid, string>(aggregateResult.Item1, aggregateResult.Item2, detailResult.Item1, detailResult.Item2);
      }
    }
}
