/*
 * Builds a detached copy of a meeting together with the time the copy was taken. The in-memory
 * meeting is tried first: pending stroke data is flushed under a write lock, then the meeting is
 * serialized and read back as a ServerMeeting. If that yields nothing, the copy is loaded from the
 * meeting file server. The short variant passes the same copy through ShrinkServerMeeting.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Entities;

namespace SOLRITRA.Core.Hubs
{
    public partial class MeetingHub : Hub<IMeetingClient>, IMeetingHub
    {
        public static async Task<Tuple<ServerMeeting, DateTimeOffset>> GetServerMeetingAsync(Guid meetingId)
        {
            // This stays null unless the callback below runs, which is what triggers the
            // file-server fallback.
            ServerMeeting serverMeeting = null;
            DateTimeOffset serverTimestamp = new DateTimeOffset();

            ExecuteMeetingAction(meetingId, (meetingData) =>
            {
                // The upgradeable read lock allows moving to the write lock without releasing it,
                // so nothing else can write between the pending-data check and the flush.
                meetingData.Lock.EnterUpgradeableReadLock();

                try
                {
                    if (meetingData.Meeting.HasPendingStrokesData)
                    {
                        meetingData.Lock.EnterWriteLock();

                        try
                        {
                            // Strokes are updated and saved first so the snapshot includes them.
                            meetingData.Meeting.EnsureStrokesUpdated();
                            meetingData.Meeting.SaveData(5000);
                        }
                        finally
                        {
                            meetingData.Lock.ExitWriteLock();
                        }
                    }

                    // Serializing and deserializing produces a new object graph, so the returned
                    // ServerMeeting is separate from the live meeting.
                    string meetingJson = JsonConvert.SerializeObject(meetingData.Meeting, Meeting.JsonSettings);
                    serverMeeting = JsonConvert.DeserializeObject<ServerMeeting>(meetingJson);
                    serverTimestamp = DateTimeOffset.Now;
                }
                finally
                {
                    meetingData.Lock.ExitUpgradeableReadLock();
                }
            }, false);

            if (serverMeeting == null)
            {
                using (IMeetingFileServer meetingFileServer = ServiceLocator.Default.Resolve<IMeetingFileServer>())
                {
                    Tuple<MeetingFileServerInfo, byte[]> fileData = await meetingFileServer.GetMeetingFileAsync(meetingId, meetingId);

                    // When the file server returns null, the result carries a null meeting and the
                    // default timestamp.
                    if (fileData != null)
                    {
                        string meetingDataJson = Encoding.UTF8.GetString(fileData.Item2);
                        serverMeeting = JsonConvert.DeserializeObject<ServerMeeting>(meetingDataJson);
                        serverTimestamp = DateTimeOffset.Now;
                    }
                }
            }

            return new Tuple<ServerMeeting, DateTimeOffset>(serverMeeting, serverTimestamp);
        }

        public static async Task<Tuple<ServerMeeting, DateTimeOffset>> GetServerMeetingShortAsync(Guid meetingId)
        {
            Tuple<ServerMeeting, DateTimeOffset> serverMeetingData = await MeetingHub.GetServerMeetingAsync(meetingId);

            // The meeting may be null here when neither source had it; the original timestamp is
            // kept.
            MeetingHub.ShrinkServerMeeting(serverMeetingData.Item1);

            return new Tuple<ServerMeeting, DateTimeOffset>(serverMeetingData.Item1, serverMeetingData.Item2);
        }
    }
}
