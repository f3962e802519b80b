/*
 * Hub calls for a meeting's shared documents, chat messages, polls and webinar settings, each run
 * for the caller identified by the MeetingConnectionIdentity on the hub context. Writes to
 * in-memory meeting state go through ExecuteMeetingAction or ExecuteUserWriteAction, which pass
 * the meeting data to a lambda. Chat messages are stored through a resolved IMeetingChatService.
 * After a successful change, the other clients are notified, either as the meeting's group (the
 * meeting id in lower case, with the caller's own connection excluded) or as a chosen list of
 * connection ids. Failures are caught, and the methods return false or null instead of throwing to
 * the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Entities;
using SOLRITRA.Core.Extensions;

namespace SOLRITRA.Core.Hubs
{
    public partial class MeetingHub : Hub<IMeetingClient>, IMeetingHub
    {
        #region Public Methods

        /// <summary>
        /// Records a file under a name and folder in the meeting data, passing the role names
        /// Writer and Moderator to the write helper, then tells every other meeting connection.
        /// Blank name or folder returns false before any state is touched.
        /// </summary>
        public bool SetDocumentFile(string name, string folderName, Guid fileId)
        {
            try
            {
                if (String.IsNullOrWhiteSpace(name) || String.IsNullOrWhiteSpace(folderName))
                    return false;

                // The lambda assigns this through an out parameter, but the compiler cannot see
                // that the lambda runs, so the variable must already be assigned before it is read
                // below.
                var serverTimestamp = default(DateTimeOffset);
                var meetingConnection = Context.User.Identity as MeetingConnectionIdentity;
                ExecuteUserWriteAction(meetingConnection, data => { data.SetFileName(name, folderName, fileId, out serverTimestamp); },
                    "Writer", "Moderator");
                // Passing Context.ConnectionId as the excluded id sends the notice to all meeting
                // members except the caller, who already has the result from the return value.
                Clients.Group(meetingConnection.MeetingId.ToString().ToLower(), Context.ConnectionId)
                    .OnSetDocumentFile(name, folderName, fileId, meetingConnection.User, serverTimestamp);

                // An UnauthorizedAccessException from any step above falls through to return false
                // without being logged; all other exceptions are logged first.
                return true;
            }
            catch (UnauthorizedAccessException e)
            {
            }
            catch (Exception e)
            {
                ServiceLocator.Default.Resolve<ISiteLogger>()?.Error(e);
            }
            return false;
        }

        /// <summary>
        /// Removes a named file from a folder in the meeting data, using the same roles as
        /// SetDocumentFile, and tells the other meeting members. Blank name or folder returns
        /// false.
        /// </summary>
        public bool DeleteDocument(string name, string folderName)
        {
            try
            {
                if (String.IsNullOrWhiteSpace(name) || String.IsNullOrWhiteSpace(folderName))
                    return false;

                var serverTimestamp = default(DateTimeOffset);
                var meetingConnection = Context.User.Identity as MeetingConnectionIdentity;
                ExecuteUserWriteAction(meetingConnection, data => { data.RemoveFileName(name, folderName, out serverTimestamp); },
                    "Writer", "Moderator");
                Clients.Group(meetingConnection.MeetingId.ToString().ToLower(), Context.ConnectionId)
                    .OnDeleteDocument(name, folderName, meetingConnection.User, serverTimestamp);

                return true;
            }
            catch (UnauthorizedAccessException e)
            {
            }
            catch (Exception e)
            {
                ServiceLocator.Default.Resolve<ISiteLogger>()?.Error(e);
            }
            return false;
        }

        /// <summary>
        /// Stores a chat message for the whole meeting and returns it, or null if storing gave
        /// nothing or failed.
        /// </summary>
        public MeetingChatMessageInfo SendMessage(string message, Guid? fileId)
        {
            MeetingChatMessageInfo chatMessageInfo = null;
            try
            {
                var meetingConnection = Context.User.Identity as MeetingConnectionIdentity;
                using (var chatManager = ServiceLocator.Default.Resolve<IMeetingChatService>())
                {
                    // The async create call runs on a pool thread, and Result blocks this hub call
                    // until the stored message comes back, so the message is saved before anyone
                    // is told of it.
                    chatMessageInfo =
                        Task.Run(
                            async() =>
                            {
                                return await chatManager.CreateChatMessageAsync(meetingConnection.MeetingId,
                                    meetingConnection.User, message, fileId);
                            }).Result;
                }

                // The notice carries the hub's local time at send, not a timestamp from the
                // meeting data.
                if (chatMessageInfo != null)
                    Clients.Group(meetingConnection.MeetingId.ToString().ToLower(), Context.ConnectionId)
                        .OnMessageReceived(chatMessageInfo, meetingConnection.User, DateTimeOffset.Now);
            }
            catch (Exception e)
            {
                ServiceLocator.Default.Resolve<ISiteLogger>()?.Error(e);
            }
            return chatMessageInfo;
        }

        /// <summary>
        /// Sends a private chat message to the connections of one device instead of the whole
        /// group. If that device has no connection in the meeting, nothing is stored and null is
        /// returned.
        /// </summary>
        public MeetingChatMessageInfo SendUserMessage(string deviceUniqueId, string message, Guid? fileId)
        {
            MeetingChatMessageInfo chatMessageInfo = null;
            try
            {
                var meetingConnection = Context.User.Identity as MeetingConnectionIdentity;

                //Get Connections Ids
                var connectionIds = new List<string>();
                // Picks the target connections from the meeting's connection map, whose keys are
                // connection ids.
                ExecuteMeetingAction(meetingConnection.MeetingId, data =>
                {
                    var connectionsByDeviceUniqueId = data.Connections.Where(p => p.Value.DeviceUniqueId.Equals(deviceUniqueId)).ToList();

                    // Connections with an empty UserId are preferred. Example: a device with three
                    // connections, one having UserId Guid.Empty, gets only that one; if none have
                    // an empty UserId, all three are used.
                    var connectionsByUserId = connectionsByDeviceUniqueId.Where(p => p.Value.UserId.Equals(Guid.Empty)).ToList();
                    connectionIds = connectionsByUserId.Any()
                        ? connectionsByUserId.Select(p => p.Key).ToList()
                        : connectionsByDeviceUniqueId.Select(p => p.Key).ToList();
                });

                // An empty list means the device is not connected, so the message is neither
                // stored nor sent.
                if (connectionIds.Count > 0)
                {
                    using (var chatManager = ServiceLocator.Default.Resolve<IMeetingChatService>())
                    {
                        chatMessageInfo =
                            Task.Run(
                                async() =>
                                {
                                    return await chatManager.CreateChatUserMessageAsync(meetingConnection.MeetingId,
                                        meetingConnection.User, deviceUniqueId, message, fileId);
                                }).Result;
                    }

                    // Only the chosen device's connections get the message; the caller's other
                    // connections are not told.
                    if (chatMessageInfo != null)
                        Clients.Clients(connectionIds).OnUserMessageReceived(chatMessageInfo, meetingConnection.User, DateTimeOffset.Now);
                }
            }
            catch (Exception e)
            {
                ServiceLocator.Default.Resolve<ISiteLogger>()?.Error(e);
            }
            return chatMessageInfo;
        }

        /// <summary>
        /// Deletes a chat message through the chat service, passing the caller's user, and returns
        /// whether it was deleted. Only a true result is broadcast to the other meeting members.
        /// </summary>
        public bool DeleteMessage(Guid messageId)
        {
            bool deleted = false;
            try
            {
                var meetingConnection = Context.User.Identity as MeetingConnectionIdentity;
                using (var chatManager = ServiceLocator.Default.Resolve<IMeetingChatService>())
                {
                    deleted = Task.Run(async () =>
                    {
                        return await chatManager.DeleteChatMessageAsync(meetingConnection.MeetingId, messageId, meetingConnection.User);
                    }).Result;
                }

                if (deleted)
                    Clients.Group(meetingConnection.MeetingId.ToString().ToLower(), Context.ConnectionId)
                        .OnMessageDeleted(messageId, meetingConnection.User, DateTimeOffset.Now);
            }
            catch (Exception e)
            {
                ServiceLocator.Default.Resolve<ISiteLogger>()?.Error(e);
            }
            return deleted;
        }

        /// <summary>
        /// Deletes a private message sent to one device, choosing that device's connections by the
        /// same rule as SendUserMessage. With no live connection for the device, nothing is deleted
        /// and false is returned.
        /// </summary>
        public bool DeleteUserMessage(Guid messageId, string deviceUniqueId)
        {
            bool deleted = false;
            try
            {
                var meetingConnection = Context.User.Identity as MeetingConnectionIdentity;

                //Get Connections Ids
                var connectionIds = new List<string>();
                ExecuteMeetingAction(meetingConnection.MeetingId, data =>
                {
                    var connectionsByDeviceUniqueId = data.Connections.Where(p => p.Value.DeviceUniqueId.Equals(deviceUniqueId)).ToList();

                    var connectionsByUserId = connectionsByDeviceUniqueId.Where(p => p.Value.UserId.Equals(Guid.Empty)).ToList();
                    connectionIds = connectionsByUserId.Any()
                        ? connectionsByUserId.Select(p => p.Key).ToList()
                        : connectionsByDeviceUniqueId.Select(p => p.Key).ToList();
                });

                if (connectionIds.Count > 0)
                {
                    using (var chatManager = ServiceLocator.Default.Resolve<IMeetingChatService>())
                    {
                        deleted = Task.Run(async () =>
                        {
                            return await chatManager.DeleteChatUserMessageAsync(meetingConnection.MeetingId, messageId, meetingConnection.User, deviceUniqueId);
                        }).Result;
                    }

                    // Members outside the device's connections are not told, since they never got
                    // the private message.
                    if (deleted)
                        Clients.Clients(connectionIds).OnMessageDeleted(messageId, meetingConnection.User, DateTimeOffset.Now);
                }
            }
            catch (Exception e)
            {
                ServiceLocator.Default.Resolve<ISiteLogger>()?.Error(e);
            }
            return deleted;
        }

        /// <summary>
        /// Records the caller's answer to a poll item in the meeting data and returns true, even
        /// when no creator is found to notify. A null response returns false.
        /// </summary>
        public bool SetPollItemResponse(UserPollItemResponse itemResponse)
        {
            try
            {
                if (itemResponse == null)
                    return false;

                var meetingConnection = Context.User.Identity as MeetingConnectionIdentity;
                MeetingUserInfo creatorUser = null;
                var serverTimestamp = default(DateTimeOffset);
                // SetPollItem hands back the poll's creator; the answer is sent only to that
                // user's connections, not to the meeting group.
                ExecuteMeetingAction(meetingConnection.MeetingId,
                    data => { data.SetPollItem(itemResponse, meetingConnection.User, out creatorUser, out serverTimestamp); });
                if (creatorUser != null)
                    Clients.Clients(creatorUser.ConnectionIds).OnSetPollItemResponse(itemResponse, meetingConnection.User,
                        serverTimestamp);
                return true;
            }
            catch (UnauthorizedAccessException e)
            {
            }
            catch (Exception e)
            {
                ServiceLocator.Default.Resolve<ISiteLogger>()?.Error(e);
            }
            return false;
        }

        /// <summary>
        /// Returns the poll items for the caller, filled into a fresh UserPollResponseInfo, paired
        /// with the timestamp from the meeting data. Any failure gives null instead of a tuple.
        /// </summary>
        public Tuple<UserPollResponseInfo, DateTimeOffset> GetPoll()
        {
            try
            {
                var meetingConnection = Context.User.Identity as MeetingConnectionIdentity;
                var result = new UserPollResponseInfo();
                var serverTimestamp = default(DateTimeOffset);
                ExecuteMeetingAction(meetingConnection.MeetingId, data => { data.GetPollItems(result, meetingConnection.User, out serverTimestamp); });
                return new Tuple<UserPollResponseInfo, DateTimeOffset>(result, serverTimestamp);
            }
            catch (UnauthorizedAccessException e)
            {
            }
            catch (Exception e)
            {
                ServiceLocator.Default.Resolve<ISiteLogger>()?.Error(e);
            }
            return null;
        }

        /// <summary>
        /// Starts a poll and returns whether the meeting data accepted it; only an accepted poll is
        /// broadcast to the other members.
        /// </summary>
        public bool StartPoll(PollInfo poll)
        {
            try
            {
                var meetingConnection = Context.User.Identity as MeetingConnectionIdentity;
                // The caller's device id is written onto the poll before it is added, so the
                // stored poll records which device created it.
                poll.CreatedByDeviceUniqueId = meetingConnection.User.DeviceUniqueId;
                var started = false;
                var serverTimestamp = default(DateTimeOffset);

                ExecuteMeetingAction(meetingConnection.MeetingId,
                    data => { data.TryAddPoll(poll, out started, out serverTimestamp); });
                if (started)
                {
                    Clients.Group(meetingConnection.MeetingId.ToString().ToLower(), Context.ConnectionId)
                        .OnStartPoll(poll, meetingConnection.User, serverTimestamp);
                }
                return started;
            }
            catch (UnauthorizedAccessException e)
            {
            }
            catch (Exception e)
            {
                ServiceLocator.Default.Resolve<ISiteLogger>()?.Error(e);
            }
            return false;
        }

        /// <summary>
        /// Stops a poll, tells the other members, and starts building its report.
        /// </summary>
        public bool StopPoll(Guid pollId, PollReportTypeRequest reportTypeRequest, bool addToMeetingDocuments)
        {
            var stopped = false;
            try
            {
                var meetingConnection = Context.User.Identity as MeetingConnectionIdentity;
                var serverTimestamp = default(DateTimeOffset);
                ExecuteMeetingAction(meetingConnection.MeetingId,
                    data => { data.TryStopPoll(pollId, out stopped, out serverTimestamp); });
                if (stopped)
                {
                    Clients.Group(meetingConnection.MeetingId.ToString().ToLower(), Context.ConnectionId)
                        .OnStopPoll(pollId, meetingConnection.User, serverTimestamp);

                    // The report task is handed to Forget rather than awaited, so this call
                    // returns as soon as the poll is stopped and does not wait for the report.
                    StartPollReportGenerationAsync(pollId, reportTypeRequest, addToMeetingDocuments).Forget();
                }
            }
            catch (UnauthorizedAccessException e)
            {
            }
            catch (Exception e)
            {
                ServiceLocator.Default.Resolve<ISiteLogger>()?.Error(e);
            }
            // Declared before the try so a failure after the stop still returns the value
            // TryStopPoll set.
            return stopped;
        }

        /// <summary>
        /// Tells every connection in the meeting's group, with none excluded, to disconnect. The
        /// method is static, with no hub call context, so it reaches clients through GetHubContext
        /// and uses the same lower-case group name as the instance methods.
        /// </summary>
        public static void DisconnectAllUsersFromMeeting(Guid meetingId)
        {
            var meetingGroupId = meetingId.ToString().ToLower();
            GetHubContext().Clients.Group(meetingGroupId).Disconnect();
        }

        /// <summary>
        /// Applies webinar settings for the listed devices, passing only the Moderator role to the
        /// write helper. A null settings object returns false.
        /// </summary>
        public bool SetWebinarOptions(List<string> devicesUniqueIds, WebinarSettingsInfo settings)
        {
            try
            {
                if (settings == null)
                    return false;

                var meetingConnection = Context.User.Identity as MeetingConnectionIdentity;

                var serverTimestamp = default(DateTimeOffset);
                var localConnectionsIds = new List<string>();
                // SetWebinarSettings replaces the empty list through its out parameter with the
                // connection ids to notify.
                ExecuteUserWriteAction(
                    meetingConnection,
                    data => { data.SetWebinarSettings(devicesUniqueIds, settings, out localConnectionsIds, out serverTimestamp); },
                    "Moderator");
                // When connection ids were returned, only those connections get the settings; with
                // an empty list, the settings go to the whole meeting group except the caller.
                if (localConnectionsIds.Any())
                    Clients.Clients(localConnectionsIds).OnSetWebinarOptions(settings, meetingConnection.User, serverTimestamp);
                else
                    Clients.Group(meetingConnection.MeetingId.ToString().ToLower(), Context.ConnectionId)
                        .OnSetWebinarOptions(settings, meetingConnection.User, serverTimestamp);
                return true;
            }
            catch (UnauthorizedAccessException e)
            {
            }
            catch (Exception e)
            {
                ServiceLocator.Default.Resolve<ISiteLogger>()?.Error(e);
            }
            return false;
        }
        #endregion

    }
}
