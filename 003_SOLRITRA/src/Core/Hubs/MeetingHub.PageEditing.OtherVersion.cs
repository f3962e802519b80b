/*
 * Applies page, element and web-conference edits to a live meeting and relays each one to the
 * other participants. Each hub method follows one pattern: inside MeetingObject.ExecuteAsync it
 * passes the edit to the meeting's HubNodeClient when one is attached, applies it to the local
 * Meeting, saves, and records a server timestamp. After the await completes, it broadcasts the
 * edit to the SignalR group for Meeting.Id. Because the broadcast comes after the await, an edit
 * is sent to clients only once the local change and the save have run without throwing.
 */
using Microsoft.AspNet.SignalR;
using SOLRITRA.Core.Entities;
using SOLRITRA.Core.HubsNode;
using SOLRITRA.Core.Managers;
using SOLRITRA.Core.Service;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace SOLRITRA.Core.Hubs
{
    public partial class MeetingHub : Hub<IMeetingClient>, IMeetingHub
    {
        #region EditMeetingPage

        /// <summary>
        /// Stores the chosen page key on the meeting so it persists, and tells every group member
        /// which page is now selected.
        /// </summary>
        public async Task SelectPage(string pageKey)
        {
            // Written inside the lambda and read after the await. If the lambda never ran, it
            // would still hold default(DateTimeOffset).
            var serverTimestamp = default(DateTimeOffset);
            await MeetingObject.ExecuteAsync(this, (meetingData) =>
            {
                // The node receives the edit before the local Meeting is changed. If this call
                // throws, the rest of the lambda is skipped and the local state stays as it was.
                if (meetingData.HubNodeClient is IHubNodeClient client)
                    client.SelectPage(pageKey);

                meetingData.Meeting.SelectedPageKey = pageKey;
                // Page-level edits pass 5000 to SaveData, while AddElement, UpdateElement and
                // DeleteElement call it with no argument.
                meetingData.Meeting.SaveData(5000);
                // The timestamp is taken after the save, so it marks when the server finished
                // applying the edit.
                serverTimestamp = DateTimeOffset.Now;
            });
            // Goes to the whole meeting group, the caller included, with the same timestamp that
            // was recorded inside the lambda.
            Clients.Group(MeetingManager.GetMeetingGroup(Meeting.Id)).selectPage(pageKey, serverTimestamp);
        }

        public async Task DeletePage(string pageKey)
        {
            var serverTimestamp = default(DateTimeOffset);
            await MeetingObject.ExecuteAsync(this, (meetingData) =>
            {
                if (meetingData.HubNodeClient is IHubNodeClient client)
                    client.DeletePage(pageKey);

                // Deletes the page through the Meeting's own method rather than through a
                // GetOrAddPage lookup.
                meetingData.Meeting.DeletePage(pageKey);
                meetingData.Meeting.SaveData(5000);
                serverTimestamp = DateTimeOffset.Now;
            });
            Clients.Group(MeetingManager.GetMeetingGroup(Meeting.Id)).deletePage(pageKey, serverTimestamp);
        }

        public async Task ClonePage(string pageKey, string newPageKey)
        {
            var serverTimestamp = default(DateTimeOffset);
            await MeetingObject.ExecuteAsync(this, (meetingData) =>
            {
                if (meetingData.HubNodeClient is IHubNodeClient client)
                    client.ClonePage(pageKey, newPageKey);

                // Copies the page held under pageKey to the key newPageKey chosen by the caller;
                // the server does not generate the new key.
                meetingData.Meeting.ClonePage(pageKey, newPageKey);
                meetingData.Meeting.SaveData(5000);
                serverTimestamp = DateTimeOffset.Now;
            });
            // Unlike select, delete and clear, this broadcast passes the caller's connection id as
            // its first argument. The same holds for RunAction and the three element methods.
            Clients.Group(MeetingManager.GetMeetingGroup(Meeting.Id)).clonePage(Context.ConnectionId, pageKey, newPageKey, serverTimestamp);
        }

        public async Task ClearPage(string pageKey)
        {
            var serverTimestamp = default(DateTimeOffset);
            await MeetingObject.ExecuteAsync(this, (meetingData) =>
            {
                if (meetingData.HubNodeClient is IHubNodeClient client)
                    client.ClearPage(pageKey);

                meetingData.Meeting.ClearPage(pageKey);
                meetingData.Meeting.SaveData(5000);
                serverTimestamp = DateTimeOffset.Now;
            });
            Clients.Group(MeetingManager.GetMeetingGroup(Meeting.Id)).clearPage(pageKey, serverTimestamp);
        }

        public async Task RunAction(string pageKey, JsonObject action)
        {
            var serverTimestamp = default(DateTimeOffset);
            await MeetingObject.ExecuteAsync(this, (meetingData) =>
            {
                if (meetingData.HubNodeClient is IHubNodeClient client)
                    client.RunAction(pageKey, action);

                // The page is reached through GetOrAddPage, not a plain lookup, and the action
                // object is passed to it unchanged.
                meetingData.Meeting.GetOrAddPage(pageKey).RunAction(action);
                meetingData.Meeting.SaveData(5000);
                serverTimestamp = DateTimeOffset.Now;
            });
            Clients.Group(MeetingManager.GetMeetingGroup(Meeting.Id)).runAction(Context.ConnectionId, pageKey, action, serverTimestamp);
        }

        public async Task AddElement(string pageKey, ElementInfo element)                                     
        {
            var serverTimestamp = default(DateTimeOffset);
            await MeetingObject.ExecuteAsync(this, (meetingData) =>
            {
                if (meetingData.HubNodeClient is IHubNodeClient client)
                    client.AddElement(pageKey, element);

                // Add and update take the same local path. The element is looked up by element.Id
                // through GetOrAddElement and then overwritten with Set. Sending a second add with
                // an existing Id replaces that element instead of creating a duplicate.
                meetingData.Meeting.GetOrAddPage(pageKey).GetOrAddElement(element.Id).Set(element);
                meetingData.Meeting.SaveData();
                serverTimestamp = DateTimeOffset.Now;
            }); 
            Clients.Group(MeetingManager.GetMeetingGroup(Meeting.Id)).addElement(Context.ConnectionId, pageKey, element, serverTimestamp);
        }

        public async Task UpdateElement(string pageKey, ElementInfo element)
        {
            var serverTimestamp = default(DateTimeOffset);
            await MeetingObject.ExecuteAsync(this, (meetingData) =>
            {
                if (meetingData.HubNodeClient is IHubNodeClient client)
                    client.UpdateElement(pageKey, element);

                // Matches AddElement step for step; only the node call and the client callback
                // name differ.
                meetingData.Meeting.GetOrAddPage(pageKey).GetOrAddElement(element.Id).Set(element);
                meetingData.Meeting.SaveData();
                serverTimestamp = DateTimeOffset.Now;
            });
            Clients.Group(MeetingManager.GetMeetingGroup(Meeting.Id)).updateElement(Context.ConnectionId, pageKey, element, serverTimestamp);
        }

        public async Task DeleteElement(string pageKey, long elementId)
        {
            var serverTimestamp = default(DateTimeOffset);
            await MeetingObject.ExecuteAsync(this, (meetingData) =>
            {
                if (meetingData.HubNodeClient is IHubNodeClient client)
                    client.DeleteElement(pageKey, elementId);

                // Also goes through GetOrAddPage, so a delete aimed at an unknown page key still
                // reaches that lookup before DeleteElement runs.
                meetingData.Meeting.GetOrAddPage(pageKey).DeleteElement(elementId);
                meetingData.Meeting.SaveData();
                serverTimestamp = DateTimeOffset.Now;
            });
            Clients.Group(MeetingManager.GetMeetingGroup(Meeting.Id)).deleteElement(Context.ConnectionId, pageKey, elementId, serverTimestamp);
        }

        public async Task SetPageThumb(string pageKey, Guid fileId)
        {
            var serverTimestamp = default(DateTimeOffset);
            await MeetingObject.ExecuteAsync(this, (meetingData) =>
            {
                if (meetingData.HubNodeClient != null)
                {
                    // Blocks until the node has synced the local file. The node is then given the
                    // server-side FileId, not the local fileId.
                    var serverInfo = meetingData.HubNodeClient.TrySyncLocalFileAsync(fileId).Result;
                    // When the sync returns null, the node gets no thumb update at all. The local
                    // page and the clients still receive fileId.
                    if(serverInfo != null)
                    {
                        meetingData.HubNodeClient.SetPageThumb(pageKey, serverInfo.FileId);
                    }
                }

                // The local page stores the local fileId, whatever happened with the node sync.
                meetingData.Meeting.GetOrAddPage(pageKey).ThumbFileId = fileId;
                meetingData.Meeting.SaveData(5000);
                serverTimestamp = DateTimeOffset.Now;
            });
            Clients.Group(MeetingManager.GetMeetingGroup(Meeting.Id)).setPageThumb(pageKey, fileId, serverTimestamp);
        }

        public async Task SetPageBackgroundFile(string pageKey, Guid fileId)
        {
            var serverTimestamp = default(DateTimeOffset);
            await MeetingObject.ExecuteAsync(this, (meetingData) =>
            {
                if (meetingData.HubNodeClient != null)
                {
                    var serverInfo = meetingData.HubNodeClient.TrySyncLocalFileAsync(fileId).Result;
                    // Unlike SetPageThumb, a failed sync still updates the node, sending
                    // Guid.Empty as the background. For example, if the sync returns null, the
                    // node's page shows no background while the local page stores fileId.
                    if (serverInfo == null)
                    {
                        meetingData.HubNodeClient.SetPageBackgroundFile(pageKey, Guid.Empty);
                    }
                    else
                    {
                        meetingData.HubNodeClient.SetPageBackgroundFile(pageKey, serverInfo.FileId);
                    }
                }

                // Stores the local fileId, just as SetPageThumb does.
                meetingData.Meeting.GetOrAddPage(pageKey).BackgroundFileId = fileId;
                meetingData.Meeting.SaveData(5000);
                serverTimestamp = DateTimeOffset.Now;
            });
            Clients.Group(MeetingManager.GetMeetingGroup(Meeting.Id)).setPageBackgroundFile(pageKey, fileId, serverTimestamp);
        }

        public async Task SetPageGridType(string pageKey, GridType gridType)
        {
            var serverTimestamp = default(DateTimeOffset);
            await MeetingObject.ExecuteAsync(this, (meetingData) =>
            {
                if (meetingData.HubNodeClient is IHubNodeClient client)
                    client.SetPageGridType(pageKey, gridType);

                meetingData.Meeting.GetOrAddPage(pageKey).GridType = gridType;
                meetingData.Meeting.SaveData(5000);
                serverTimestamp = DateTimeOffset.Now;
            });
            // This broadcast sends only the page key and the grid type.
            Clients.Group(MeetingManager.GetMeetingGroup(Meeting.Id)).setPageGridType(pageKey, gridType);
        }

        #endregion
        #region EditMeetingPlugin

        /// <summary>
        /// Turns the meeting-wide web-conference flag on or off. It follows the same node, save and
        /// broadcast order as the page edits, but it takes no page key.
        /// </summary>
        public async Task SetWebConferenceStatus(bool isActive)
        {
            var serverTimestamp = default(DateTimeOffset);
            await MeetingObject.ExecuteAsync(this, (meetingData) =>
            {
                if (meetingData.HubNodeClient is IHubNodeClient client)
                    client.SetWebConferenceStatus(isActive);

                meetingData.Meeting.WebConferenceActive = isActive;
                meetingData.Meeting.SaveData(5000);
                serverTimestamp = DateTimeOffset.Now;
            });
            Clients.Group(MeetingManager.GetMeetingGroup(Meeting.Id)).setWebConferenceStatus(isActive, serverTimestamp);
        }

        #endregion
    }
}
