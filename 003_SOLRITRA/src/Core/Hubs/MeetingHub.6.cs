using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR;
using SOLRITRA.BusinessLogic.Classes;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Entities;
using SOLRITRA.Core.Enums;
using SOLRITRA.Core.Extensions;
using SOLRITRA.Core.Helpers;
using SOLRITRA.Core.Managers;
using SOLRITRA.Core.Managers.Interfaces;
using SOLRITRA.Service;

namespace SOLRITRA.Core.Hubs
{
    public partial class MeetingHub : Hub<IMeetingClient>, IMeetingHub
    {
        #region Public Methods

        public bool SetDocumentFile(string name, string folderName, Guid fileId)
        {
            try
            {
                if (String.IsNullOrWhiteSpace(name) || String.IsNullOrWhiteSpace(folderName))
                    return false;

                var serverTimestamp = default(DateTimeOffset);
                var meetingConnection = Context.User.Identity as MeetingConnectionIdentity;
                ExecuteUserWriteAction(meetingConnection, data => { data.SetFileName(name, folderName, fileId, out serverTimestamp); },
                    "Writer", "Moderator");
                Clients.Group(meetingConnection.MeetingId.ToString().ToLower(), Context.ConnectionId)
                    .OnSetDocumentFile(name, folderName, fileId, meetingConnection.User, serverTimestamp);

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

        public MeetingChatMessageInfo SendMessage(string message, Guid? fileId)
        {
            MeetingChatMessageInfo chatMessageInfo = null;
            try
            {
                var meetingConnection = Context.User.Identity as MeetingConnectionIdentity;
                using (var chatManager = ServiceLocator.Default.Resolve<IMeetingChatService>())
                {
                    chatMessageInfo =
                        Task.Run(
                            async() =>
                            {
                                return await chatManager.StoreMessageAsync(message, fileId, meetingConnection.MeetingId,
                                    meetingConnection.User.UserId, null);
                            }).Result;
                }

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

        public MeetingChatMessageInfo SendUserMessage(string deviceUniqueId, string message, Guid? fileId)
        {
            MeetingChatMessageInfo chatMessageInfo = null;
            try
            {
                var meetingConnection = Context.User.Identity as MeetingConnectionIdentity;

                //Get Connections Ids
                var connectionIds = new List<string>();
                ExecuteMeetingAction(meetingConnection.MeetingId, data =>
                {
                    var connectionsByDeviceUniqueId = data.Connections.Where(p => p.User.DeviceUniqueId.Equals(deviceUniqueId)).ToList();

                    var connectionsByUserId = connectionsByDeviceUniqueId.Where(p => p.User.UserId.Equals(Guid.Empty)).ToList();
                    connectionIds = connectionsByUserId.SafeAny()
                        ? connectionsByUserId.Select(p => p.ConnectionId).ToList()
                        : connectionsByDeviceUniqueId.Select(p => p.ConnectionId).ToList();
                });

                if (connectionIds.Count > 0)
                {
                    using (var chatManager = ServiceLocator.Default.Resolve<IMeetingChatService>())
                    {
                        chatMessageInfo =
                            Task.Run(
                                async() =>
                                {
                                    return await chatManager.StoreMessageAsync(message, fileId, meetingConnection.MeetingId,
                                        meetingConnection.User.UserId, deviceUniqueId);
                                }).Result;
                    }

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
                        return await chatManager.DeleteMessageAsync(messageId, meetingConnection.MeetingId);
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
                    var connectionsByDeviceUniqueId = data.Connections.Where(p => p.User.DeviceUniqueId.Equals(deviceUniqueId)).ToList();

                    var connectionsByUserId = connectionsByDeviceUniqueId.Where(p => p.User.UserId.Equals(Guid.Empty)).ToList();
                    connectionIds = connectionsByUserId.SafeAny()
                        ? connectionsByUserId.Select(p => p.ConnectionId).ToList()
                        : connectionsByDeviceUniqueId.Select(p => p.ConnectionId).ToList();
                });

                if (connectionIds.Count > 0)
                {
                    using (var chatManager = ServiceLocator.Default.Resolve<IMeetingChatService>())
                    {
                        deleted = Task.Run(async () =>
                        {
                            return await chatManager.DeleteMessageAsync(messageId, meetingConnection.MeetingId);
                        }).Result;
                    }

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

        public bool SetPollItemResponse(UserPollItemResponse itemResponse)
        {
            try
            {
                if (itemResponse == null)
                    return false;

                var meetingConnection = Context.User.Identity as MeetingConnectionIdentity;
                MeetingConnectionData creatorUser = null;
                var serverTimestamp = default(DateTimeOffset);
                ExecuteMeetingAction(meetingConnection.MeetingId,
                    data => { data.SetPollItem(itemResponse, out creatorUser, out serverTimestamp); });
                if (creatorUser != null)
                    Clients.Clients(creatorUser.ConnectionIds).OnSetPollItem(itemResponse, meetingConnection.User,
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

        public Tuple<UserPollResponseInfo, DateTimeOffset> GetPoll()
        {
            try
            {
                var meetingConnection = Context.User.Identity as MeetingConnectionIdentity;
                var result = new UserPollResponseInfo();
                var serverTimestamp = default(DateTimeOffset);
                ExecuteMeetingAction(meetingConnection.MeetingId, data => { data.GetPollItems(result, out serverTimestamp); });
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

        public bool StartPoll(PollInfo poll)
        {
            try
            {
                var meetingConnection = Context.User.Identity as MeetingConnectionIdentity;
                poll.CreatedByDeviceUniqueId = meetingConnection.User.DeviceUniqueId;
                var started = false;
                var serverTimestamp = default(DateTimeOffset);

                ExecuteMeetingAction(meetingConnection.MeetingId,
                    data => { data.PollHandler.TryAddPoll(poll, out started, out serverTimestamp); });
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

        public bool StopPoll(Guid pollId, PollReportTypeRequest reportTypeRequest, bool addToMeetingDocuments)
        {
            var stopped = false;
            try
            {
                var meetingConnection = Context.User.Identity as MeetingConnectionIdentity;
                var serverTimestamp = default(DateTimeOffset);
                ExecuteMeetingAction(meetingConnection.GetMeetingFirstSession(),
                    data => { data.PollHandler.TryStopPoll(pollId, out stopped, out serverTimestamp); });
                if (stopped)
                {
                    Clients.Group(meetingConnection.GetMeetingFirstSession().ToString().ToLower(), Context.ConnectionId)
                        .OnStopPoll(pollId, meetingConnection.User, serverTimestamp);

                    GenerateReportAsync(pollId, reportTypeRequest, addToMeetingDocuments).Forget();
                }
            }
            catch (UnauthorizedAccessException e)
            {
            }
            catch (Exception e)
            {
                ServiceLocator.Default.Resolve<ISiteLogger>()?.Error(e);
            }
            return stopped;
        }

        public static void DisconnectAllUsersFromMeeting(Guid meetingId)
        {
            var meetingGroupId = meetingId.ToString().ToLower();
            GetHubContext().Clients.Group(meetingGroupId).OnDisconnectCurrentUser();
        }

        public bool SetWebinarOptions(List<string> devicesUniqueIds, WebinarSettingsInfo settings)
        {
            try
            {
                if (settings == null)
                    return false;

                var meetingConnection = Context.User.Identity as MeetingConnectionIdentity;

                var serverTimestamp = default(DateTimeOffset);
                var localConnectionsIds = new List<string>();
                ExecuteUserWriteAction(
                    meetingConnection,
                    data => { data.SetWebinarSettings(devicesUniqueIds, settings, out localConnectionsIds, out serverTimestamp); },
                    "Moderator");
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
