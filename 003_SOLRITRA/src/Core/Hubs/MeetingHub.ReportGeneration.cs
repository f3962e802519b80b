/*
 * Generates poll reports when a meeting client asks, then tells only that user's connections that
 * the reports are ready. Based on the requested type, it builds an aggregate report, a detailed
 * report, or both at once, and keeps each non-empty file id with its name and file type. It then
 * reads the caller's user entry from shared meeting state under a read lock, records the server
 * time, and pushes the file list and success flag to the client. Exceptions are logged instead of
 * being passed back to the caller.
 */
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Entities;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SOLRITRA.Core.Hubs
{
    public partial class MeetingHub : Hub<IMeetingClient>, IMeetingHub
    {
        public async Task StartPollReportGenerationAsync(Guid pollId, PollReportTypeRequest reportTypeRequest,
            bool addToMeetingDocuments = false)
        {
            // Success starts true only when the request equals the enum's default (zero) value;
            // for any other request it becomes true only once a generated report returns a
            // non-empty file id.
            bool success = reportTypeRequest == default(PollReportTypeRequest);

            var meetingConnection =
                (Context.User.Identity as MeetingConnectionIdentity);

            List<PollFileInfo> fileInfos = new List<PollFileInfo>();

            DateTimeOffset serverTimestamp = default(DateTimeOffset);
            Tuple<Guid, string> aggregateResult = null;
            Tuple<Guid, string> detailResult = null;

            try
            {
                switch (reportTypeRequest)
                {
                    case PollReportTypeRequest.Aggregate:
                        aggregateResult = await GeneratePollAggregateReportAsync(pollId, meetingConnection.MeetingId,
                            meetingConnection.User, addToMeetingDocuments);

                        if (!Converter.IsEmpty(aggregateResult.Item1))
                        {
                            success = true;
                            fileInfos.Add(new PollFileInfo()
                            {
                                FileId = aggregateResult.Item1,
                                Name = aggregateResult.Item2,
                                FileType = FileType.PollAggregateReport
                            });
                        }
                        break;
                    case PollReportTypeRequest.Details:
                        detailResult = await GenerateReports(meetingConnection.MeetingId, pollId,
                            meetingConnection.User, addToMeetingDocuments);

                        if (!Converter.IsEmpty(detailResult.Item1))
                        {
                            success = true;
                            fileInfos.Add(new PollFileInfo
                            {
                                FileId = detailResult.Item1,
                                Name = detailResult.Item2,
                                FileType = FileType.PollDetailedReport
                            });
                        }
                        break;
                    case PollReportTypeRequest.All:
                        // Both generators run at the same time on the thread pool, and each lambda
                        // writes its own captured local, so the two never write the same variable.
                        // If either generator throws, awaiting WhenAll rethrows into the catch
                        // below and no completion message is sent.
                        var generateReportTasks = new Task[]
                        {
                            Task.Run(async () => aggregateResult = await GeneratePollAggregateReportAsync(pollId,
                                meetingConnection.MeetingId,
                                meetingConnection.User,
                                addToMeetingDocuments)),
                            Task.Run(async () => detailResult =
                                await GenerateReports(meetingConnection.MeetingId, pollId,
                                    meetingConnection.User,
                                    addToMeetingDocuments))
                        };

                        await Task.WhenAll(generateReportTasks);

                        // The null-conditional lets a generator that returns null be treated the
                        // same as an empty id. The other report can still be listed and count as
                        // success.
                        if (!Converter.IsEmpty(aggregateResult?.Item1))
                        {
                            success = true;
                            fileInfos.Add(new PollFileInfo()
                            {
                                FileId = aggregateResult.Item1,
                                Name = aggregateResult.Item2,
                                FileType = FileType.PollAggregateReport
                            });
                        }

                        if (!Converter.IsEmpty(detailResult?.Item1))
                        {
                            success = true;
                            fileInfos.Add(new PollFileInfo
                            {
                                FileId = detailResult.Item1,
                                Name = detailResult.Item2,
                                FileType = FileType.PollDetailedReport
                            });
                        }
                        break;
                }

                MeetingUserInfo currentUser = null;

                // UserInfos is shared meeting state, so the lookup runs under the meeting's read
                // lock. Entries are keyed by the lower-cased device id, and the timestamp is taken
                // inside the same locked section.
                ExecuteMeetingAction(meetingConnection.MeetingId, (md) =>
                {
                    md.Lock.EnterReadLock();
                    try
                    {
                        md.UserInfos.TryGetValue(meetingConnection.User.DeviceUniqueId.ToLower(),
                            out currentUser);
                        serverTimestamp = DateTimeOffset.Now;
                    }
                    finally
                    {
                        md.Lock.ExitReadLock();
                    }
                }, false);

                // The notification goes to every connection of the requesting user and to no other
                // meeting participant. It carries the poll id, the overall success flag and only
                // the reports that produced a file.
                Clients.Clients(currentUser.ConnectionIds).OnPollReportsComplete(
                    pollId,
                    success,
                    fileInfos,
                    meetingConnection.User,
                    serverTimestamp);
            }
            catch (Exception exception)
            {
                // Errors are logged, not rethrown, so the hub call itself completes normally. The
                // null-conditional skips logging if no logger resolves.
                ServiceLocator.Default.Resolve<ISiteLogger>()?.Error(exception);
            }
        }
    }
}
