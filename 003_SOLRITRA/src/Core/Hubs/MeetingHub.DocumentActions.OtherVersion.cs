/*
 * Manages a meeting's document list and provides lock-guarded helpers for the meeting's shared
 * data. AddDocuments and DeleteDocument take the meeting's write lock. Under that lock they mirror
 * each change to the hub node client when one exists, update the in-memory Meeting and call
 * SaveData(5000). They release the lock before notifying connected users, passing a timestamp
 * captured while the lock was held. The remaining helpers check roles before running an action,
 * hook telemetry to meeting save and dispose events, and flush pending strokes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Entities;
using SOLRITRA.Core.Extensions;
using SOLRITRA.Core.HubsNode;
using SOLRITRA.Shared;
using SOLRITRA.Core.StateFile;
using SOLRITRA.Core.Helpers;
using SOLRITRA.Models;
using Newtonsoft.Json;
namespace SOLRITRA.Core.Hubs
{
    public partial class MeetingHub : Hub<IMeetingClient>,
        IMeetingHub
    {
        [LogInterceptor]
        [MeetingConnectionRequired]
        public void AddDocuments(List<MeetingFileServerInfo> files, string folderName)
        {
            // Each file goes to the hub node client first and then to the local Meeting. An empty
            // list still saves and, when users are present, still sends OnDocumentAdded.
            var meetingData = Context.GetMeetingData();
            bool hasUsers = false;
            DateTimeOffset serverTimestamp = default(DateTimeOffset);
            meetingData.Lock.EnterWriteLock();
            try
            {
                foreach (MeetingFileServerInfo file in files)
                {
                    if (meetingData.HubNodeClient != null)
                    {
                        meetingData.HubNodeClient.AddDocument(file.Name, folderName);
                        meetingData.HubNodeClient.SetDocumentFile(file.Name, folderName, file.FileId);
                    }

                    meetingData.Meeting.GetOrAddDocument(file.Name, folderName, TelemetryContext.User.DeviceUniqueId);
                    meetingData.Meeting.SetDocumentFiles(file.Name, folderName, file.FileId);
                }

                meetingData.Meeting.SaveData(5000);
                // Both values are read while the write lock is held, so the later notification
                // matches the saved state. A null UserInfos counts as having no users.
                hasUsers = meetingData.UserInfos?.Any() ?? false;
                serverTimestamp = DateTimeOffset.Now;
            }
            finally
            {
                meetingData.Lock.ExitWriteLock();
            }

            // The client callback runs after the lock is released, so the write lock is not held
            // during the broadcast.
            if (hasUsers)
            {
                Clients.Clients(meetingData.UserInfos.GetAllConnectionIds(), meetingData.MeetingId)
                    .OnDocumentAdded(serverTimestamp);
            }
        }

        [LogInterceptor]
        [HostAuthorized]
        [MeetingConnectionRequired]
        public bool DeleteDocument(string fileName, string folderName)
        {
            // The hub node deletion runs whether or not the local deletion succeeds. Saving and
            // notifying happen only when Meeting.DeleteDocument returns true, and that same value
            // is returned to the caller.
            var meetingData = Context.GetMeetingData();
            bool result;
            bool hasUsers = false;
            DateTimeOffset serverTimestamp = default(DateTimeOffset);
            meetingData.Lock.EnterWriteLock();
            try
            {
                if (meetingData.HubNodeClient != null)
                {
                    meetingData.HubNodeClient.DeleteDocument(fileName, folderName);
                }

                result = meetingData.Meeting.DeleteDocument(fileName, folderName);

                if (result)
                {
                    meetingData.Meeting.SaveData(5000);
                    hasUsers = meetingData.UserInfos?.Any() ?? false;
                    serverTimestamp = DateTimeOffset.Now;
                }
            }
            finally
            {
                meetingData.Lock.ExitWriteLock();
            }

            if (result && hasUsers)
            {
                Clients.Clients(meetingData.UserInfos.GetAllConnectionIds(), meetingData.MeetingId)
                    .OnDocumentDeleted(serverTimestamp);
            }

            return result;
        }

        /// <summary>
        /// The upgradeable read lock lets the role check run and then move to the write lock
        /// without letting go in between. The two finally blocks release the locks in reverse
        /// order.
        /// </summary>
        private static void ExecuteWriteForRoles(MeetingData meetingData, MeetingConnectionIdentity meetingConnection,
            string[] requiredGroupName, Action<MeetingData> action)
        {
            meetingData.Lock.EnterUpgradeableReadLock();
            try
            {
                var hasRole = meetingData.FindUserInfo(meetingConnection.User.DeviceUniqueId)?.Roles?
                    .Any(role => requiredGroupName?.Contains(role, StringComparer.OrdinalIgnoreCase) ?? false);
                // hasRole is a nullable bool. A missing user, null Roles, a null requiredGroupName
                // or no matching role all end in UnauthorizedAccessException. Roles are compared
                // case-insensitively, so a role "host" passes a requirement of "Host".
                if (hasRole != true)
                {
                    throw new UnauthorizedAccessException();
                }

                meetingData.Lock.EnterWriteLock();
                try
                {
                    action(meetingData);
                }
                finally
                {
                    meetingData.Lock.ExitWriteLock();
                }
            }
            finally
            {
                meetingData.Lock.ExitUpgradeableReadLock();
            }
        }

        /// <summary>
        /// This performs the same role check as the write variant but under a plain read lock, so
        /// the action runs alongside other readers.
        /// </summary>
        private static void ExecuteReadForRoles(MeetingData meetingData, MeetingConnectionIdentity meetingConnection,
            string[] requiredGroupName, Action<MeetingData> action)
        {
            meetingData.Lock.EnterReadLock();
            try
            {
                var hasRole = meetingData.FindUserInfo(meetingConnection.User.DeviceUniqueId)?.Roles?
                    .Any(role => requiredGroupName?.Contains(role, StringComparer.OrdinalIgnoreCase) ?? false);
                if (hasRole != true)
                {
                    throw new UnauthorizedAccessException();
                }

                action(meetingData);
            }
            finally
            {
                meetingData.Lock.ExitReadLock();
            }
        }

        private static void SubscribeMeetingTracking(Guid meetingId, MeetingData meetingData)
        {
            // Both handlers start as null so the dispose handler can refer to itself and to the
            // save handler when it unsubscribes.
            EventHandler onMeetingDataSaved = null;
            EventHandler onMeetingDisposed = null;
            onMeetingDataSaved = (sender, e) =>
                TrackMeetingDataAsync(meetingId, !meetingData.Meeting.GetIsEmpty(), meetingData.Meeting.Documents.Count).Forget();
            onMeetingDisposed = (sender, e) =>
            {
                // Unhooking both handlers on dispose stops them from keeping the meeting data
                // referenced. Afterwards, clearing of connections is tracked without awaiting.
                meetingData.Meeting.DataSaved -= onMeetingDataSaved;
                meetingData.Meeting.Disposed -= onMeetingDisposed;
                TrackClearConnectionsAsync(meetingId).Forget();
            };
            meetingData.Meeting.DataSaved += onMeetingDataSaved;
            meetingData.Meeting.Disposed += onMeetingDisposed;
        }

        private static Meeting GetMeetingWithUpdatedStrokes(MeetingData meetingData, out DateTimeOffset serverTimestamp)
        {
            Meeting meeting;
            // The write lock is taken only when strokes are pending. When none are pending, the
            // method holds only the upgradeable read lock.
            meetingData.Lock.EnterUpgradeableReadLock();
            try
            {
                meeting = meetingData.Meeting;
                if (meeting.HasPendingStrokesData)
                {
                    meetingData.Lock.EnterWriteLock();
                    try
                    {
                        meeting.EnsureStrokesUpdated();
                        meeting.SaveData(5000);
                    }
                    finally
                    {
                        meetingData.Lock.ExitWriteLock();
                    }
                }

                // The timestamp is taken after any stroke flush and save, while the lock is still
                // held.
                serverTimestamp = DateTimeOffset.Now;
            }
            finally
            {
                meetingData.Lock.ExitUpgradeableReadLock();
            }

            return meeting;
        }

        private static Task AddTelemetryDataNowAsync(ITelemetryService telemetryService, TelemetryKeys typeKey,
            List<KeyValuePair<string, object>> dataValue)
        {
            // The telemetry entry is stamped with the current time and passed a default,
            // non-cancelling token.
            return telemetryService.AddTelemetryDataAsync(typeKey, dataValue, DateTimeOffset.Now, default(CancellationToken));
        }
    }
}
