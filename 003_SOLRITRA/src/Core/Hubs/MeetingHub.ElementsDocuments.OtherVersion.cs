/*
 * Hub methods that apply a caller's edits to a meeting's pages, elements and documents, create
 * chat messages, and relay each change to the meeting's other connections. The edit methods share
 * one sequence: they resolve the caller's meeting from the connection context and hand a callback
 * to GetMeetingData. The callback forwards the change to HubNodeClient when one is attached,
 * applies it to the Meeting model and calls SaveData. After the callback, the method broadcasts to
 * everyone else in the meeting group with a server timestamp and the caller's CreatedBy value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using SOLRITRA.Core.Entities;
using SOLRITRA.Core.Manager;
using SOLRITRA.Core.Common;

namespace SOLRITRA.Core.Hubs
{
    public partial class MeetingHub : Hub<IMeetingClient>, IMeetingHub
    {
        /// <summary>
        /// Adds the element to the page, creating the page when pageKey is new, and tells the other
        /// participants.
        /// </summary>
        public Task AddElementToPage(string pageKey, ElementInfo element)
        {
            var meetingConnection = Context.GetMeetingConnectionIdentity();

            // The timestamp is set before the callback and reset inside it after saving, so the
            // broadcast uses the post-save time when the callback has run, and otherwise this
            // earlier value.
            var serverTimestamp = DateTimeOffset.Now;
            GetMeetingData(meetingConnection.MeetingId, meetingData =>
            {
                // Only meetings with an attached node client get the change forwarded; the local
                // model update below happens either way.
                if (meetingData.HubNodeClient != null)
                {
                    meetingData.HubNodeClient.AddElementToPage(pageKey, element);
                }

                meetingData.Meeting.GetOrAddPage(pageKey).AddElement(element);
                meetingData.Meeting.SaveData(5000);

                serverTimestamp = DateTimeOffset.Now;
            });

            // The caller is left out because it already holds the change; peers receive CreatedBy
            // so they can tell who made it.
            Clients.OthersInGroup(meetingConnection.MeetingGroupName).AddElementToPage(pageKey, element, serverTimestamp, meetingConnection.CreatedBy);

            return Task.CompletedTask;
        }

        /// <summary>
        /// GetOrAddPage means deleting from an unknown page key creates an empty page first rather
        /// than failing.
        /// </summary>
        public Task DeleteElementFromPage(string pageKey, string elementKey)
        {
            var meetingConnection = Context.GetMeetingConnectionIdentity();

            var serverTimestamp = DateTimeOffset.Now;
            GetMeetingData(meetingConnection.MeetingId, meetingData =>
            {
                if (meetingData.HubNodeClient != null)
                {
                    meetingData.HubNodeClient.DeleteElementFromPage(pageKey, elementKey);
                }

                meetingData.Meeting.GetOrAddPage(pageKey).DeleteElement(elementKey);
                meetingData.Meeting.SaveData(5000);

                serverTimestamp = DateTimeOffset.Now;
            });

            Clients.OthersInGroup(meetingConnection.MeetingGroupName).DeleteElementFromPage(pageKey, elementKey, serverTimestamp, meetingConnection.CreatedBy);

            return Task.CompletedTask;
        }

        /// <summary>
        /// The element's state is passed through unchanged to the node client, the page model and
        /// the peers.
        /// </summary>
        public Task UpdatePageElement(string pageKey, string elementKey, ElementState state)
        {
            var meetingConnection = Context.GetMeetingConnectionIdentity();

            var serverTimestamp = DateTimeOffset.Now;
            GetMeetingData(meetingConnection.MeetingId, meetingData =>
            {
                if (meetingData.HubNodeClient != null)
                {
                    meetingData.HubNodeClient.UpdatePageElement(pageKey, elementKey, state);
                }

                meetingData.Meeting.GetOrAddPage(pageKey).UpdateElement(elementKey, state);
                meetingData.Meeting.SaveData(5000);

                serverTimestamp = DateTimeOffset.Now;
            });

            Clients.OthersInGroup(meetingConnection.MeetingGroupName).UpdatePageElement(pageKey, elementKey, state, serverTimestamp, meetingConnection.CreatedBy);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Stores the element's file and PDF file ids. When a node client exists, it also syncs
        /// those files to the node and sends the ids the node returns.
        /// </summary>
        public Task SetPageElementFiles(string pageKey, string elementKey, Guid fileId, Guid pdfFileId)
        {
            var meetingConnection = Context.GetMeetingConnectionIdentity();

            var serverTimestamp = DateTimeOffset.Now;
            GetMeetingData(meetingConnection.MeetingId, meetingData =>
            {
                if (meetingData.HubNodeClient != null)
                {
                    // The node sync runs on a thread-pool task that is not awaited, so the model
                    // update, save and broadcast do not wait for it.
                    Task.Run(() =>
                    {
                        try
                        {
                            var localSyncResult = meetingData.HubNodeClient.TrySyncLocalFileAsync(fileId).Result;

                            // Without a node-side id for the main file, the node is not told
                            // anything, even if a PDF id was supplied.
                            if (localSyncResult == null || Converter.IsEmpty(localSyncResult.FileId))
                                return;

                            // Remains Guid.Empty when no PDF id was given or its sync returned
                            // null; the node then receives an empty PDF id.
                            var localPdfFileId = Guid.Empty;

                            if (!Converter.IsEmpty(pdfFileId))
                            {
                                var pdfSyncResult = meetingData.HubNodeClient.TrySyncLocalFileAsync(pdfFileId).Result;

                                if (pdfSyncResult != null)
                                    localPdfFileId = pdfSyncResult.FileId;
                            }

                            meetingData.HubNodeClient.SetPageElementFiles(pageKey, elementKey, localSyncResult.FileId, localPdfFileId);
                        }
                        catch { }
                    });
                }

                // The meeting model keeps the caller's ids, not the node-side ids from the sync
                // above.
                meetingData.Meeting.GetOrAddPage(pageKey).SetElementFiles(elementKey, fileId, pdfFileId);
                meetingData.Meeting.SaveData(5000);

                serverTimestamp = DateTimeOffset.Now;
            });

            Clients.OthersInGroup(meetingConnection.MeetingGroupName).SetPageElementFiles(pageKey, elementKey, fileId, pdfFileId, serverTimestamp, meetingConnection.CreatedBy);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Creates a chat message through the chat service. Returns it, or null when the service
        /// returns null, in which case nobody is notified.
        /// </summary>
        public async Task<MeetingChatMessageInfo> CreateChatMessage(string message, Guid? fileId)
        {
            var meetingConnection = Context.GetMeetingConnectionIdentity();

            IMeetingChatService chatManager = new MeetingChatService();
            MeetingChatMessageInfo createdMessageInfo = null;

            createdMessageInfo = await chatManager.CreateChatMessageAsync
            (
                meetingConnection.MeetingId,
                meetingConnection.User,
                message,
                fileId
            );

            if (createdMessageInfo != null)
            {
                // The sender's device id selects which connections get the full message. For
                // example, a user connected from two tabs on one device gets it on both.
                var deviceUniqueId = meetingConnection.User.DeviceUniqueId;
                var connectionIds = new List<string> { };

                GetMeetingData(meetingConnection.MeetingId, meetingData =>
                {
                    MeetingUserInfo userInfo;
                    // The lookup key is lowercased, so device ids that differ only in case find
                    // the same user entry.
                    if (meetingData.UserInfos.TryGetValue(deviceUniqueId.ToLower(), out userInfo))
                    {
                        connectionIds.AddRange(userInfo.ConnectionIds);
                    }
                });

                // When the device has no registered connections, no one receives the message
                // itself, but the group is still notified of a count change.
                if (connectionIds.Any())
                {
                    Clients.Clients(connectionIds).ReceiveChatMessage(createdMessageInfo, meetingConnection.User);
                }

                // 因為 SignalR 會送到自己, 所以 Group 要送給別人
                Clients.OthersInGroup(meetingConnection.MeetingGroupName).NotifyMeetingMessageCountChanged();
            }

            return createdMessageInfo;
        }

        public Task AddDocument(string name, string folderName)
        {
            var connection = Context.GetMeetingConnectionIdentity();

            var serverTimestamp = DateTimeOffset.Now;
            GetMeetingData(connection.MeetingId, meetingData =>
            {
                if (meetingData.HubNodeClient != null)
                {
                    meetingData.HubNodeClient.AddDocument(name, folderName);
                }

                // The caller's device id is passed along with the name and folder when the
                // document is looked up or created.
                meetingData.Meeting.GetOrAddDocument(name, folderName, connection.User.DeviceUniqueId);
                meetingData.Meeting.SaveData(5000);

                serverTimestamp = DateTimeOffset.Now;
            });

            Clients.OthersInGroup(connection.MeetingGroupName).AddDocument(name, folderName, serverTimestamp, connection.CreatedBy);

            return Task.CompletedTask;
        }

        public Task SetDocumentFile(string name, string folderName, Guid fileId)
        {
            var connection = Context.GetMeetingConnectionIdentity();

            var serverTimestamp = DateTimeOffset.Now;
            GetMeetingData(connection.MeetingId, meetingData =>
            {
                if (meetingData.HubNodeClient != null)
                {
                    // Unlike SetPageElementFiles, this sync blocks inside the callback, so the
                    // method does not broadcast until the node sync finishes. A null result skips
                    // the node update, but the model is still updated.
                    var localSyncResult = meetingData.HubNodeClient.TrySyncLocalFileAsync(fileId).Result;
                    if (localSyncResult != null)
                    {
                        meetingData.HubNodeClient.SetDocumentFile(name, folderName, localSyncResult.FileId);
                    }
                }

                // The model records the caller's file id; the node-side id from the sync is sent
                // only to the node client.
                meetingData.Meeting.SetDocumentFiles(name, folderName, fileId);
                meetingData.Meeting.SaveData(5000);

                serverTimestamp = DateTimeOffset.Now;
            });

            Clients.OthersInGroup(connection.MeetingGroupName).SetDocumentFile(name, folderName, fileId, serverTimestamp, connection.CreatedBy);

            return Task.CompletedTask;
        }

        public Task DeleteDocument(string name, string folderName)
        {
            var connection = Context.GetMeetingConnectionIdentity();

            var serverTimestamp = DateTimeOffset.Now;
            GetMeetingData(connection.MeetingId, meetingData =>
            {
                if (meetingData.HubNodeClient != null)
                {
                    meetingData.HubNodeClient.DeleteDocument(name, folderName);
                }

                // Deletes by name and folder from the model after the node client, if any, was
                // told.
                meetingData.Meeting.DeleteDocument(name, folderName);
                meetingData.Meeting.SaveData(5000);

                serverTimestamp = DateTimeOffset.Now;
            });

            Clients.OthersInGroup(connection.MeetingGroupName).DeleteDocument(name, folderName, serverTimestamp, connection.CreatedBy);

            return Task.CompletedTask;
        }
    }
}
