/*
 * Keeps the live state of one meeting in memory: the Meeting model, the users keyed by lowercased
 * device id, and the running poll, all guarded by one ReaderWriterLockSlim. Changes flow two ways.
 * A local change (PageDraw, SelectPage and the rest) goes to the hub node client first, is then
 * applied to the Meeting and saved. A change raised by the hub node is applied under the write
 * lock by a handler bound in BindHubNodeClientEvents and then broadcast to the SignalR group of
 * this meeting. Files cross over by id only after an upload or download, so a file id handed to
 * either side always refers to a file that side already holds.
 */
using System;
using Microsoft.AspNet.SignalR;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SOLRITRA.Core.Hubs;
using SOLRITRA.Core.HubsNode;
using MeetingUserDeviceUniqueId = System.String;
using HubConnectionId = System.String;
using Newtonsoft.Json;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Extensions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Ink;

namespace SOLRITRA.Core.Entities
{
    public class MeetingData : IDisposable
    {
        /// <summary>
        /// Set only by Dispose, which returns early once it is true, so a second Dispose does
        /// nothing.
        /// </summary>
        private bool isDisposed;
        private readonly Guid id;
        private readonly Meeting meeting;
        /// <summary>
        /// The one lock over the meeting, userInfos and currentPoll. It is exposed as Lock so a
        /// caller can hold it around the change methods further down, which do not take it
        /// themselves.
        /// </summary>
        private readonly ReaderWriterLockSlim rwLock;
        /// <summary>
        /// Not synchronized on its own, so every read or write must happen under Lock. Keys are
        /// lowercased on each insert here, and FindUserInfo lowercases on lookup, so "AB12" and
        /// "ab12" resolve to the same entry.
        /// </summary>
        private readonly Dictionary<MeetingUserDeviceUniqueId, MeetingUserInfo> userInfos;
        /// <summary>
        /// Stays null when no connection was given or the connect failed, and every use goes
        /// through ?., so the meeting then runs locally with nothing sent to a node.
        /// </summary>
        private IHubNodeClient hubNodeClient;
        /// <summary>
        /// At most one poll runs at a time. TryAddPoll replaces it only for the device that started
        /// it, and TryStopPoll clears it only for a matching poll id.
        /// </summary>
        private PollInfo currentPoll;

        public bool IsDisposed { get => isDisposed; private set => isDisposed = value; }
        public Guid ID { get => id; }
        public Meeting Meeting { get => meeting; }
        public ReaderWriterLockSlim Lock => rwLock;
        /// <summary>
        /// Returns the dictionary itself, not a copy, so a caller that changes it must hold Lock.
        /// </summary>
        public Dictionary<MeetingUserDeviceUniqueId, MeetingUserInfo> UserInfos => userInfos;
        public IHubNodeClient HubNodeClient { get => hubNodeClient; private set => hubNodeClient = value; }
        public PollInfo CurrentPoll { get => currentPoll; set => currentPoll = value; }

        /// <summary>
        /// Both extra arguments are optional. Without a connection the meeting starts empty and
        /// local. With one, the constructor blocks until the connect, and on success the meeting
        /// load, are done.
        /// </summary>
        public MeetingData(Guid meetingId, HubNodeConnection connection = null, IHubContext<IMeetingClient> context = null)
        {
            this.id = meetingId;
            this.meeting = new Meeting(meetingId);
            rwLock = new ReaderWriterLockSlim();
            userInfos = new Dictionary<MeetingUserDeviceUniqueId, MeetingUserInfo>();

            if (connection != null)
            {
                // Carries the connect outcome. Reading its Result below blocks the constructor
                // until TryConnectAsync has finished.
                var loadTCS = new TaskCompletionSource<bool>();

                var hubNodeClient = new HubNodeClient(meetingId, connection);

                // The handlers are bound before TryConnectAsync runs, so an event raised as soon
                // as the connection is up already finds them.
                BindHubNodeClientEvents(hubNodeClient, context);

                hubNodeClient.TryConnectAsync().ContinueWith(t => loadTCS.TrySetResult(t.Result));

                if (loadTCS.Task.Result)
                {
                    // Blocks on the node's copy of the meeting, which becomes the starting state
                    // of the local one.
                    var meetig = hubNodeClient.GetMeetingAsync().Result;

                    // The loaded meeting and each of its pages are given the local meetingId, so
                    // the copied data carries this meeting's id whatever id the node sent.
                    meetig.MeetingId = meetingId;
                    meetig.Pages.Values.ForEach(p => p.MeetingId = meetingId);

                    // The write lock is needed because handlers bound above may already be
                    // changing Meeting from incoming events.
                    Lock.EnterWriteLock();
                    try
                    {
                        // The node's meeting is serialized to JSON, and the local Meeting fills
                        // itself from that text.
                        Meeting.TryPopulateFromJson(JsonConvert.SerializeObject(meetig));
                    }
                    finally
                    {
                        Lock.ExitWriteLock();
                    }

                    // The files the loaded meeting refers to are pulled in the background, and the
                    // constructor does not wait for them.
                    hubNodeClient.TrySyncAllRemoteFilesAsync(meetig).Forget();

                    // Assigned only after the load, so a non-null HubNodeClient means the connect
                    // succeeded and the meeting was loaded.
                    this.HubNodeClient = hubNodeClient;

                    return;
                }
                else
                {
                    // A failed connect disposes the client it made. The property is never set, so
                    // the meeting stays local.
                    hubNodeClient?.Dispose();
                    hubNodeClient = null;
                }
            }
        }

        /// <summary>
        /// Does not take Lock, so callers hold it. A null id throws from ToLower, and an unknown id
        /// returns null.
        /// </summary>
        public MeetingUserInfo FindUserInfo(MeetingUserDeviceUniqueId deviceUniqueId)
        {
            if (UserInfos.TryGetValue(deviceUniqueId.ToLower(), out MeetingUserInfo userInfo))
                return userInfo;
            else
                return null;
        }

        /// <summary>
        /// Each handler follows the same pattern. It applies the change under the write lock and
        /// takes the server timestamp inside the lock. It releases the lock, then broadcasts
        /// outside it. An exception anywhere in a handler is caught and dropped there, and with a
        /// null context nothing is broadcast.
        /// </summary>
        private void BindHubNodeClientEvents(IHubNodeClient hubNodeClient, IHubContext<IMeetingClient> context)
        {
            // The SignalR group every broadcast below goes to: the client's ID as lowercase text.
            var groupName = hubNodeClient.ID.ToString().ToLower();

            hubNodeClient.OnPageDraw += (sx, ex) =>
            {
                try
                {
                    DateTimeOffset serverTimestamp = default(DateTimeOffset);

                    Lock.EnterWriteLock();
                    try
                    {
                        // GetOrAddPage creates the page when the key is new, so a stroke for an
                        // unseen page makes that page.
                        var meetingPage = Meeting.GetOrAddPage(ex.PageKey);
                        if (meetingPage != null)
                        {
                            meetingPage.AddStroke(ex.Data);
                        }

                        // Only a stroke that ends with Up is saved. Move points change the page in
                        // memory only.
                        if (ex.Data.State == StrokeState.Up)
                            Meeting.SaveData(throttleInMS: 5000);

                        // The timestamp is taken while the lock is still held, so it follows any
                        // change that finished before it.
                        serverTimestamp = DateTimeOffset.Now;
                    }
                    finally
                    {
                        Lock.ExitWriteLock();
                    }

                    // The broadcast runs after the lock is released, so no SignalR send happens
                    // while the meeting is locked.
                    context?.Clients.Group(groupName)
                        .OnPageDraw(ex.PageKey, ex.Data, ex.User, serverTimestamp);
                }
                catch { }
            };

            hubNodeClient.OnUserConnect += (sx, ex) =>
            {
                try
                {
                    // isAdded turns true only if the add lambda runs. The update lambda returns
                    // the existing entry unchanged, so a repeated connect event for the same
                    // device neither replaces it nor broadcasts again.
                    bool isAdded = false;
                    DateTimeOffset serverTimestamp = default(DateTimeOffset);

                    var deviceuuid = ex.MeetingUser.DeviceUniqueId.ToLower();

                    Lock.EnterWriteLock();
                    try
                    {
                        UserInfos.AddOrUpdate(deviceuuid,
                            (k) =>
                            {
                                isAdded = true;
                                // A device that arrives through the node gets a freshly made Guid
                                // string as its only connection id, and it records the node
                                // client's DeviceUniqueId as the hub device it came through.
                                return new MeetingUserInfo(ex.MeetingUser) { ConnectionIds = { Guid.NewGuid().ToString() }, HubDeviceUniqueId = hubNodeClient.DeviceUniqueId };
                            },
                            (k, v) => v);

                        serverTimestamp = DateTimeOffset.Now;
                    }
                    finally
                    {
                        Lock.ExitWriteLock();
                    }

                    // Hub devices are listed in UserInfos but are never announced to the group.
                    if (isAdded && !ex.MeetingUser.IsHub)
                        context?.Clients.Group(groupName)
                            .OnUserConnect(ex.MeetingUser, serverTimestamp);
                }
                catch { }
            };

            hubNodeClient.OnUserDisconnect += (sx, ex) =>
            {
                try
                {
                    bool shouldSend = false;
                    DateTimeOffset serverTimestamp = default(DateTimeOffset);

                    // The lookup uses the lowercased id, while the broadcast passes on the id
                    // exactly as the event gave it.
                    var deviceuuid = ex.DeviceUniqueId.ToLower();

                    Lock.EnterWriteLock();
                    try
                    {
                        MeetingUserInfo userInfo;
                        // shouldSend stays false when the device was not listed, so removing an
                        // unknown device sends nothing.
                        if (UserInfos.TryRemove(deviceuuid, out userInfo))
                            shouldSend = !userInfo.IsHub;

                        serverTimestamp = DateTimeOffset.Now;
                    }
                    finally
                    {
                        Lock.ExitWriteLock();
                    }
                    
                    if (shouldSend)
                        context?.Clients.Group(groupName)
                            .OnUserDisconnect(ex.DeviceUniqueId, serverTimestamp);
                }
                catch { }
            };

            hubNodeClient.OnAddRoleToUsers += (sx, ex) =>
            {
                try
                {
                    bool shouldSend = false;
                    DateTimeOffset serverTimestamp = default(DateTimeOffset);

                    try
                    {
                        Lock.EnterWriteLock();

                        // Each listed device is looked up in turn, and a device that is not in the
                        // meeting is skipped.
                        foreach (var deviceUniqueId in ex.DevicesUniqueIds)
                        {
                            var userInfo = FindUserInfo(deviceUniqueId);

                            if (userInfo == null)
                                continue;

                            // A null role list is made empty first, so the Contains check below
                            // yields false rather than null.
                            if (userInfo.Roles == null)
                                userInfo.Roles = new List<string>();

                            // The role is added only when absent, compared without regard to case.
                            // With ids [a, b], a already holding "Presenter" and the role
                            // "presenter", only b gains it. shouldSend is still true, and the
                            // broadcast lists both a and b.
                            if (userInfo.Roles?.Contains(ex.RoleName, StringComparer.OrdinalIgnoreCase) == false)
                            {
                                userInfo.Roles.Add(ex.RoleName);
                                shouldSend = true;
                            }
                        }

                        serverTimestamp = DateTimeOffset.Now;
                    }
                    finally
                    {
                        Lock.ExitWriteLock();
                    }

                    if (shouldSend)
                        context?.Clients.Group(groupName).OnAddRoleToUsers(ex.DevicesUniqueIds, ex.RoleName, serverTimestamp);
                }
                catch { }
            };

            hubNodeClient.OnRemoveRoleFromUsers += (sx, ex) =>
            {
                try
                {
                    bool shouldSend = false;
                    DateTimeOffset serverTimestamp = default(DateTimeOffset);

                    try
                    {
                        Lock.EnterWriteLock();

                        foreach (var deviceUniqueId in ex.DevicesUniqueIds)
                        {
                            // Null and empty ids are skipped before any lookup.
                            if (!string.IsNullOrEmpty(deviceUniqueId))
                            {
                                var userInfo = FindUserInfo(deviceUniqueId);

                                // A device without roles yields null here, which is not true, so
                                // that device is left alone.
                                if (userInfo?.Roles?.Contains(ex.RoleName, StringComparer.OrdinalIgnoreCase) == true)
                                {
                                    // RemoveAll drops every case-insensitive copy of the role, so
                                    // a list holding both "Admin" and "admin" loses both.
                                    userInfo.Roles.RemoveAll((n) => n.Equals(ex.RoleName, StringComparison.OrdinalIgnoreCase));
                                    shouldSend = true;
                                }
                            }
                        }
                        
                        serverTimestamp = DateTimeOffset.Now;
                    }
                    finally
                    {
                        Lock.ExitWriteLock();
                    }

                    if (shouldSend)
                        context?.Clients.Group(groupName).OnRemoveRoleFromUsers(ex.DevicesUniqueIds, ex.RoleName, serverTimestamp);
                }
                catch { }
            };

            hubNodeClient.OnUpdatePageElement += (sx, ex) =>
            {
                try
                {
                    DateTimeOffset serverTimestamp = default(DateTimeOffset);

                    try
                    {
                        Lock.EnterWriteLock();
                        
                        // A missing page is created, then the element is updated. The meeting is
                        // saved even if GetOrAddPage returned null.
                        var page = Meeting.GetOrAddPage(ex.PageKey);
                        if (page != null)
                            page.UpdateElement(ex.ElementKey, ex.State);

                        Meeting.SaveData(throttleInMS: 5000);

                        serverTimestamp = DateTimeOffset.Now;
                    }
                    finally
                    {
                        Lock.ExitWriteLock();
                    }
                    
                    context?.Clients.Group(groupName).OnUpdatePageElement(ex.PageKey, ex.ElementKey, ex.State, ex.User, serverTimestamp);
                }
                catch { }
            };

            hubNodeClient.OnSetPageGridType += (sx, ex) =>
            {
                try
                {
                    DateTimeOffset serverTimestamp = default(DateTimeOffset);

                    try
                    {
                        Lock.EnterWriteLock();
                        
                        // The result is cast to MeetingPage because GridType is set on that type.
                        // A page of another type would throw here, and the catch would drop the
                        // event.
                        var page = (MeetingPage)Meeting.GetOrAddPage(ex.PageKey);
                        if (page != null)
                        {
                            page.GridType = ex.GridType;
                            Meeting.SaveData(throttleInMS: 5000);
                        }

                        serverTimestamp = DateTimeOffset.Now;
                    }
                    finally
                    {
                        Lock.ExitWriteLock();
                    }

                    context?.Clients.Group(groupName).OnSetPageGridType(ex.PageKey, ex.GridType, ex.User, serverTimestamp);
                }
                catch { }
            };

            hubNodeClient.OnSetPageBackground += (sx, ex) =>
            {
                try
                {
                    DateTimeOffset serverTimestamp = default(DateTimeOffset);

                    try
                    {
                        Lock.EnterWriteLock();

                        // The colour is stored as the hex text received and saved only when a page
                        // was found. The broadcast goes out in either case.
                        var page = Meeting.GetOrAddPage(ex.PageKey);
                        if (page != null)
                        {
                            page.Background = ex.HexColor;
                            Meeting.SaveData(throttleInMS: 5000);
                        }

                        serverTimestamp = DateTimeOffset.Now;
                    }
                    finally
                    {
                        Lock.ExitWriteLock();
                    }

                    context?.Clients.Group(groupName).OnSetPageBackground(ex.PageKey, ex.HexColor, ex.User, serverTimestamp);
                }
                catch { }
            };

            hubNodeClient.OnSelectPage += (sx, ex) =>
            {
                try
                {
                    DateTimeOffset serverTimestamp = default(DateTimeOffset);

                    try
                    {
                        Lock.EnterWriteLock();

                        // Any key is accepted as the selected page, and no page is created for it
                        // here.
                        Meeting.SelectedPageKey = ex.PageKey;

                        Meeting.SaveData(throttleInMS: 5000);

                        serverTimestamp = DateTimeOffset.Now;
                    }
                    finally
                    {
                        Lock.ExitWriteLock();
                    }

                    context?.Clients.Group(groupName).OnSelectPage(ex.PageKey, ex.User, serverTimestamp);
                }
                catch { }
            };

            hubNodeClient.OnRunAction += (sx, ex) =>
            {
                try
                {
                    DateTimeOffset serverTimestamp = default(DateTimeOffset);

                    try
                    {
                        Lock.EnterWriteLock();

                        // The action is passed to the page, which carries it out. The same action
                        // object is then broadcast unchanged.
                        var page = Meeting.GetOrAddPage(ex.PageKey);
                        if (page != null)
                            page.RunAction(ex.Action);

                        Meeting.SaveData(throttleInMS: 5000);

                        serverTimestamp = DateTimeOffset.Now;
                    }
                    finally
                    {
                        Lock.ExitWriteLock();
                    }

                    context?.Clients.Group(groupName).OnRunAction(ex.PageKey, ex.Action, ex.User, serverTimestamp);
                }
                catch { }
            };

            hubNodeClient.OnDeletePage += (sx, ex) =>
            {
                try
                {
                    DateTimeOffset serverTimestamp = default(DateTimeOffset);

                    try
                    {
                        Lock.EnterWriteLock();

                        // Deleting a page then saving. The broadcast carries only the key and the
                        // user.
                        Meeting.DeletePage(ex.PageKey);

                        Meeting.SaveData(throttleInMS: 5000);

                        serverTimestamp = DateTimeOffset.Now;
                    }
                    finally
                    {
                        Lock.ExitWriteLock();
                    }
                    
                    context?.Clients.Group(groupName).OnDeletePage(ex.PageKey, ex.User, serverTimestamp);
                }
                catch { }
            };

            hubNodeClient.OnDisconnect += (sx, ex) =>
            {
                // The node connection ended. Every client in the group is told to disconnect, and
                // no meeting state changes.
                try
                {
                    context?.Clients.Group(groupName).Disconnect();
                }
                catch { }
            };

            hubNodeClient.OnDeleteElementFromPage += (sx, ex) =>
            {
                try
                {
                    DateTimeOffset serverTimestamp = default(DateTimeOffset);

                    try
                    {
                        Lock.EnterWriteLock();
                        
                        var page = Meeting.GetOrAddPage(ex.PageKey);
                        if (page != null)
                            page.DeleteElement(ex.ElementKey);

                        Meeting.SaveData(throttleInMS: 5000);

                        serverTimestamp = DateTimeOffset.Now;
                    }
                    finally
                    {
                        Lock.ExitWriteLock();
                    }

                    context?.Clients.Group(groupName).OnDeleteElementFromPage(ex.PageKey, ex.ElementKey, ex.User, serverTimestamp);
                }
                catch { }
            };

            hubNodeClient.OnDeleteDocument += (sx, ex) =>
            {
                try
                {
                    DateTimeOffset serverTimestamp = default(DateTimeOffset);

                    try
                    {
                        Lock.EnterWriteLock();

                        // The document is found by both its name and its folder name, so the same
                        // name in another folder is left alone.
                        Meeting.DeleteDocument(ex.Name, ex.FolderName);

                        Meeting.SaveData(throttleInMS: 5000);

                        serverTimestamp = DateTimeOffset.Now;
                    }
                    finally
                    {
                        Lock.ExitWriteLock();
                    }

                    context?.Clients.Group(groupName).OnDeleteDocument(ex.Name, ex.FolderName, ex.User, serverTimestamp);
                }
                catch { }
            };

            hubNodeClient.OnClonePage += (sx, ex) =>
            {
                try
                {
                    DateTimeOffset serverTimestamp = default(DateTimeOffset);

                    try
                    {
                        Lock.EnterWriteLock();

                        // Cloning copies the page under pageKey to newPageKey, the key given by
                        // the event.
                        Meeting.ClonePage(ex.PageKey, ex.NewPageKey);

                        Meeting.SaveData(throttleInMS: 5000);

                        serverTimestamp = DateTimeOffset.Now;
                    }
                    finally
                    {
                        Lock.ExitWriteLock();
                    }

                    context?.Clients.Group(groupName).OnClonePage(ex.PageKey, ex.NewPageKey, ex.User, serverTimestamp);
                }
                catch { }
            };

            hubNodeClient.OnClearPage += (sx, ex) =>
            {
                try
                {
                    DateTimeOffset serverTimestamp = default(DateTimeOffset);

                    try
                    {
                        Lock.EnterWriteLock();

                        Meeting.ClearPage(ex.PageKey);

                        Meeting.SaveData(throttleInMS: 5000);

                        serverTimestamp = DateTimeOffset.Now;
                    }
                    finally
                    {
                        Lock.ExitWriteLock();
                    }

                    context?.Clients.Group(groupName).OnClearPage(ex.PageKey, ex.User, serverTimestamp);
                }
                catch { }
            };

            hubNodeClient.OnAddElementToPage += (sx, ex) =>
            {
                try
                {
                    DateTimeOffset serverTimestamp = default(DateTimeOffset);

                    try
                    {
                        Lock.EnterWriteLock();

                        // The element object from the event is added as it came, and the same
                        // object is broadcast.
                        var page = Meeting.GetOrAddPage(ex.PageKey);
                        if (page != null)
                            page.AddElement(ex.Element);

                        Meeting.SaveData(throttleInMS: 5000);

                        serverTimestamp = DateTimeOffset.Now;
                    }
                    finally
                    {
                        Lock.ExitWriteLock();
                    }

                    context?.Clients.Group(groupName).OnAddElementToPage(ex.PageKey, ex.Element, ex.User, serverTimestamp);
                }
                catch { }
            };

            hubNodeClient.OnSetWebConferenceStatus += (sx, ex) =>
            {
                try
                {
                    DateTimeOffset serverTimestamp = default(DateTimeOffset);

                    try
                    {
                        Lock.EnterWriteLock();

                        // Only the flag is stored. The status goes on to the group with the user
                        // who set it.
                        Meeting.WebConferenceActive = ex.Status;

                        Meeting.SaveData(throttleInMS: 5000);

                        serverTimestamp = DateTimeOffset.Now;
                    }
                    finally
                    {
                        Lock.ExitWriteLock();
                    }

                    context?.Clients.Group(groupName).OnSetWebConferenceStatus(ex.Status, ex.User, serverTimestamp);
                }
                catch { }
            };

            hubNodeClient.OnAddDocument += (sx, ex) =>
            {
                try
                {
                    DateTimeOffset serverTimestamp = default(DateTimeOffset);

                    try
                    {
                        Lock.EnterWriteLock();

                        // The document is recorded with the device of the user who added it, and
                        // no file is attached yet.
                        Meeting.GetOrAddDocument(ex.Name, ex.FolderName, ex.User.DeviceUniqueId);

                        Meeting.SaveData(throttleInMS: 5000);

                        serverTimestamp = DateTimeOffset.Now;
                    }
                    finally
                    {
                        Lock.ExitWriteLock();
                    }

                    context?.Clients.Group(groupName).OnAddDocument(ex.Name, ex.FolderName, ex.User, serverTimestamp);
                }
                catch { }
            };

            // The handler is async so it can wait for the download. The lock is taken only after
            // the await, so it is never held during a transfer.
            hubNodeClient.OnSetDocumentFile += async (sx, ex) =>
            {
                try
                {
                    // The remote file is pulled first. The id it returns, not ex.FileId, is the
                    // one stored and broadcast. A null result drops the event with no change and
                    // no broadcast.
                    var remoteFileInfo = await hubNodeClient.TrySyncRemoteFileAsync(ex.FileId);

                    if (remoteFileInfo != null)
                    {
                        DateTimeOffset serverTimestamp = default(DateTimeOffset);

                        try
                        {
                            Lock.EnterWriteLock();
                            
                            Meeting.SetDocumentFiles(ex.Name, ex.FolderName, remoteFileInfo.FileId);

                            Meeting.SaveData(throttleInMS: 5000);

                            serverTimestamp = DateTimeOffset.Now;
                        }
                        finally
                        {
                            Lock.ExitWriteLock();
                        }

                        context?.Clients.Group(groupName).OnSetDocumentFile(ex.Name, ex.FolderName, remoteFileInfo.FileId, ex.User, serverTimestamp);
                    }
                }
                catch { }
            };

            hubNodeClient.OnSetPageElementFiles += async (sx, ex) =>
            {
                try
                {
                    MeetingFileServerInfo imageRemoteFileInfo = null;

                    MeetingFileServerInfo pdfRemoteFileInfo = null;

                    // The image file is required: without it the handler returns before touching
                    // the meeting.
                    imageRemoteFileInfo = await hubNodeClient.TrySyncRemoteFileAsync(ex.FileId);

                    if (imageRemoteFileInfo == null)
                        return;

                    // The PDF is optional. An empty PdfFileId, or a PDF sync that returns null,
                    // leaves Guid.Empty in its place while the image is still applied.
                    if (!ex.PdfFileId.IsEmpty())
                        pdfRemoteFileInfo = await hubNodeClient.TrySyncRemoteFileAsync(ex.PdfFileId);

                    DateTimeOffset serverTimestamp = default(DateTimeOffset);

                    try
                    {
                        Lock.EnterWriteLock();

                        var page = Meeting.GetOrAddPage(ex.PageKey);
                        if (page != null)
                            page.SetElementFiles(ex.ElementKey, imageRemoteFileInfo.FileId, pdfRemoteFileInfo != null ? pdfRemoteFileInfo.FileId : Guid.Empty);

                        Meeting.SaveData(throttleInMS: 5000);

                        serverTimestamp = DateTimeOffset.Now;
                    }
                    finally
                    {
                        Lock.ExitWriteLock();
                    }

                    context?.Clients.Group(groupName).OnSetPageElementFiles(ex.PageKey, ex.ElementKey, imageRemoteFileInfo.FileId, pdfRemoteFileInfo != null ? pdfRemoteFileInfo.FileId : Guid.Empty, ex.User, serverTimestamp);
                }
                catch { }
            };

            hubNodeClient.OnSetPageThumb += async (sx, ex) =>
            {
                try
                {
                    var remoteFileInfo = await hubNodeClient.TrySyncRemoteFileAsync(ex.FileId);

                    if (remoteFileInfo != null)
                    {
                        DateTimeOffset serverTimestamp = default(DateTimeOffset);

                        try
                        {
                            Lock.EnterWriteLock();

                            // The thumbnail id is saved only when a page was found, but the
                            // broadcast goes out whenever the sync succeeded.
                            var page = Meeting.GetOrAddPage(ex.PageKey);
                            if (page != null)
                            {
                                page.ThumbFileId = remoteFileInfo.FileId;
                                Meeting.SaveData(throttleInMS: 5000);
                            }

                            serverTimestamp = DateTimeOffset.Now;
                        }
                        finally
                        {
                            Lock.ExitWriteLock();
                        }
                        
                        context?.Clients.Group(groupName).OnSetPageThumb(ex.PageKey, remoteFileInfo.FileId, ex.User, serverTimestamp);
                    }
                }
                catch { }
            };

            hubNodeClient.OnSetPageBackgroundFile += async (sx, ex) =>
            {
                try
                {
                    // Here a failed sync does not stop the handler. A null result sets the
                    // background file to Guid.Empty and broadcasts that, which clears the
                    // background.
                    var remoteFileInfo = await hubNodeClient.TrySyncRemoteFileAsync(ex.FileId);

                    DateTimeOffset serverTimestamp = default(DateTimeOffset);

                    try
                    {
                        Lock.EnterWriteLock();

                        // as yields null for a page that is not a MeetingPage, and then only the
                        // broadcast happens.
                        var page = Meeting.GetOrAddPage(ex.PageKey) as MeetingPage;

                        if (page != null)
                        {
                            page.BackgroundFileId = remoteFileInfo?.FileId ?? Guid.Empty;
                            Meeting.SaveData(throttleInMS: 5000);
                        }

                        serverTimestamp = DateTimeOffset.Now;
                    }
                    finally
                    {
                        Lock.ExitWriteLock();
                    }
                    
                    context?.Clients.Group(groupName).OnSetPageBackgroundFile(ex.PageKey, remoteFileInfo?.FileId ?? Guid.Empty, ex.User, serverTimestamp);
                }
                catch { }
            };

            // Only a read lock is taken, because the handler just collects connection ids from
            // UserInfos and changes nothing.
            hubNodeClient.OnDisconnectUsersHub += (sx, ex) =>
            {
                try
                {
                    List<string> connectionIds = new List<string>();
                    MeetingUserInfo userInfo = null;

                    try
                    {
                        Lock.EnterReadLock();

                        foreach (var uniqueId in ex.DevicesUniqueIds)
                        {
                            if (UserInfos.TryGetValue(uniqueId.ToLower(), out userInfo))
                            {
                                // Every connection id of each listed device is gathered, so a
                                // device with two tabs has both disconnected.
                                connectionIds.AddRange(userInfo.ConnectionIds);
                            }
                        }
                    }
                    finally
                    {
                        Lock.ExitReadLock();
                    }

                    // Unlike the other handlers, this one disconnects the chosen connections only,
                    // not the whole group.
                    if (connectionIds.Count > 0)
                        context?.Clients.Clients(connectionIds).Disconnect();
                }
                catch { }
            };

            // These input handlers pass the work to MeetingHub. context is used without ?., so
            // with no context the call throws and the catch drops it.
            hubNodeClient.OnAskUserHubInputRights += (sx, ex) =>
            {
                try
                {
                    MeetingHub.InternalAskUserInputRights(context.Clients, ID, ex.DeviceUniqueId, ex.CallerUser);
                } catch { }
            };

            hubNodeClient.OnGiveUserHubInputRights += (sx, ex) =>
            {
                try
                {
                    MeetingHub.InternalGiveUserInputRights(context.Clients, ID, ex.DeviceUniqueId, ex.CallerUser);
                } catch { }
            };

            hubNodeClient.OnRemoveUserHubInputRights += (sx, ex) =>
            {
                try
                {
                    MeetingHub.InternalRemoveUserInputRights(context.Clients, ID, ex.DeviceUniqueId, ex.CallerUser);
                } catch { }
            };

            hubNodeClient.OnSetHubInput += (sx, ex) =>
            {
                try
                {
                    // A pointer event for the device, with its point id, position and down state,
                    // goes to MeetingHub together with the calling user.
                    MeetingHub.InternalSetInput(context.Clients, ID, ex.DeviceUniqueId, ex.PointId, ex.Position, ex.IsDown, ex.CallerUser);
                } catch { }
            };

            hubNodeClient.OnSetHubKey += (sx, ex) =>
            {
                try
                {
                    // A key event for the device, with its down state, goes to MeetingHub together
                    // with the calling user.
                    MeetingHub.InternalSetKey(context.Clients, ID, ex.DeviceUniqueId, ex.Key, ex.IsDown, ex.CallerUser);
                } catch { }
            };
        }

        /// <summary>
        /// The folder that the documents the server adds, uploads and poll reports, go into.
        /// </summary>
        private const string DocumentsFolderName = "Documents";

        /// <summary>
        /// The time of the last change. A snapshot of the meeting carries it, so a client can order
        /// the snapshot against the change events it receives.
        /// </summary>
        public DateTimeOffset LastChangeDateTime { get; private set; } = DateTimeOffset.Now;

        /// <summary>
        /// Each connection id with the user it belongs to.
        /// </summary>
        public Dictionary<HubConnectionId, MeetingUserInfo> Connections => UserInfos.Values
            .SelectMany(userInfo => userInfo.ConnectionIds.Select(connectionId => new { connectionId, userInfo }))
            .ToDictionary(connection => connection.connectionId, connection => connection.userInfo);

        /// <summary>
        /// A linear scan over every user's connection ids. It returns the first owner found, or
        /// null. It does not lock, so the caller holds Lock.
        /// </summary>
        public MeetingUserInfo GetUser(HubConnectionId connectionId)
        {
            return UserInfos.Values.FirstOrDefault(userInfo => userInfo.ConnectionIds.Contains(connectionId));
        }

        /// <summary>
        /// Stores and returns the same instant, so a method's out timestamp equals
        /// LastChangeDateTime as it was set.
        /// </summary>
        public DateTimeOffset Changed()
        {
            return LastChangeDateTime = DateTimeOffset.Now;
        }

        /// <summary>
        /// Saves with the same 5000 ms throttle the handlers use, then stamps the change. Its
        /// result is the server timestamp the out-parameter methods hand back.
        /// </summary>
        private DateTimeOffset Saved()
        {
            Meeting.SaveData(throttleInMS: 5000);
            return Changed();
        }

        /// <summary>
        /// A file that the hub node is told of must be there first: it is uploaded, and the change
        /// then names the id the node gave it. The caller does not wait for the upload.
        /// </summary>
        private void SyncToHubNode(Guid fileId, Action<Guid> sendChange)
        {
            // Nothing is sent when there is no node client, when the upload faults or is cancelled
            // (OnlyOnRanToCompletion), or when it returns null. sendChange runs on the
            // continuation's thread, outside any lock.
            HubNodeClient?.TrySyncLocalFileAsync(fileId).ContinueWith(task =>
            {
                if (task.Result != null)
                    sendChange(task.Result.FileId);
            }, TaskContinuationOptions.OnlyOnRanToCompletion);
        }

        /// <summary>
        /// The lock uses the default no-recursion policy, so a caller that already holds Lock gets
        /// a LockRecursionException here.
        /// </summary>
        public bool IsUserInMeeting(MeetingUserDeviceUniqueId deviceUniqueId)
        {
            Lock.EnterReadLock();
            try
            {
                return FindUserInfo(deviceUniqueId) != null;
            }
            finally
            {
                Lock.ExitReadLock();
            }
        }

        /// <summary>
        /// Adds a device with its first connection. A device that joins through a hub device is
        /// listed on that hub device's entry, and the hub node, if any, learns of the user.
        /// </summary>
        public void SetUserConnected(MeetingUser user, MeetingUserDeviceUniqueId hubDeviceUniqueId, HubConnectionId connectionId, string ipAddress)
        {
            Lock.EnterWriteLock();
            try
            {
                // An existing entry for the device is replaced, which drops its earlier connection
                // ids and roles. The hub device id is stored as given, and FindUserInfo lowercases
                // it on each lookup.
                UserInfos[user.DeviceUniqueId.ToLower()] = new MeetingUserInfo(user) { ConnectionIds = { connectionId }, HubDeviceUniqueId = hubDeviceUniqueId };

                // The device is listed on the hub device's entry only when that hub device is
                // found. Otherwise the join goes ahead without the link.
                if (!string.IsNullOrEmpty(hubDeviceUniqueId))
                    FindUserInfo(hubDeviceUniqueId)?.ConnectedDevicesUniqueIds.Add(user.DeviceUniqueId.ToLower());

                Changed();
            }
            finally
            {
                Lock.ExitWriteLock();
            }

            // The node is told after the lock is released, so no lock is held during that call.
            HubNodeClient?.AddUserHub(user, connectionId, ipAddress);
        }

        /// <summary>
        /// Adds another connection, such as a second tab, to a device already in the meeting.
        /// </summary>
        public void AddConnection(MeetingUserDeviceUniqueId deviceUniqueId, HubConnectionId connectionId, string ipAddress)
        {
            // An unknown device changes nothing and sends nothing to the node.
            MeetingUserInfo userInfo;

            Lock.EnterWriteLock();
            try
            {
                userInfo = FindUserInfo(deviceUniqueId);
                // An id already listed is not added twice, but the node is still told of the
                // connection below.
                if (userInfo != null && !userInfo.ConnectionIds.Contains(connectionId))
                    userInfo.ConnectionIds.Add(connectionId);
            }
            finally
            {
                Lock.ExitWriteLock();
            }

            if (userInfo != null)
                HubNodeClient?.AddUserHub(userInfo, connectionId, ipAddress);
        }

        /// <summary>
        /// Returns whether the page size counts as initialized once the given size has been
        /// applied, so a false result means the size did not take.
        /// </summary>
        public bool Initialize(Size size)
        {
            Lock.EnterWriteLock();
            try
            {
                Meeting.InitializePagesSize(size);
                return Meeting.IsPageSizeInitialized;
            }
            finally
            {
                Lock.ExitWriteLock();
            }
        }

        // The changes below run under the write lock that the hub takes for the caller's role
        // check. Each goes to the hub node first, then to the local meeting, which is saved.

        public void PageDraw(string pageKey, StrokeData data)
        {
            // The node hears of the stroke before the local page takes it. GetOrAddPage is used
            // without a null check.
            HubNodeClient?.PageDraw(pageKey, data);
            Meeting.GetOrAddPage(pageKey).AddStroke(data);

            // Only a completed stroke is saved; a stroke in progress changes the page in memory.
            if (data.State == StrokeState.Up)
                Meeting.SaveData(throttleInMS: 5000);

            Changed();
        }

        /// <summary>
        /// A short stroke carries all its points at once: each becomes a stroke point of the page,
        /// and the last one takes the stroke's state.
        /// </summary>
        public void PageDraw(string pageKey, ShortStrokeData data)
        {
            HubNodeClient?.ShortPageDraw(pageKey, data);

            var page = Meeting.GetOrAddPage(pageKey);
            // A Mode of 20 is turned into a Draw stroke with IsHighlighter set. Any other value is
            // converted by ToEnum, with Draw given as the fallback.
            var isHighlighter = data.Mode == 20;
            // With 3 points and State Up, points 0 and 1 are added as Move and point 2 as Up. With
            // no points nothing is added, but an Up state still saves.
            for (int i = 0; i < data.Points.Count; i++)
            {
                page.AddStroke(new StrokeData
                {
                    UID = data.UID,
                    Point = new Point(data.Points[i].X, data.Points[i].Y),
                    PressureFactor = data.Points[i].PressureFactor,
                    Size = data.Rect,
                    State = i == data.Points.Count - 1 ? (StrokeState)data.State : StrokeState.Move,
                    Mode = isHighlighter ? StrokeMode.Draw : data.Mode.ToEnum(StrokeMode.Draw),
                    DrawingAttributes = new DrawingAttributes { IsHighlighter = isHighlighter, Width = data.DrawSize.Width, Height = data.DrawSize.Height, Color = data.DrawColor },
                    Tag = data.Tag
                });
            }

            // The state arrives as a number, so it is compared against StrokeState.Up cast to
            // short.
            if (data.State == (short)StrokeState.Up)
                Meeting.SaveData(throttleInMS: 5000);

            Changed();
        }

        public void PageBackgroundColor(string pageKey, string hexColor)
        {
            HubNodeClient?.SetPageBackground(pageKey, hexColor);
            Meeting.GetOrAddPage(pageKey).Background = hexColor;
            Saved();
        }

        public void SetPageThumb(string pageKey, Guid fileId)
        {
            // The page takes the local file id at once. The node is told of the thumbnail only
            // after the upload finishes, under the id the node returned.
            SyncToHubNode(fileId, remoteFileId => HubNodeClient?.SetPageThumb(pageKey, remoteFileId));
            Meeting.GetOrAddPage(pageKey).ThumbFileId = fileId;
            Saved();
        }

        public void SetPageBackgroundFile(string pageKey, Guid fileId)
        {
            // The same deferred pattern as the thumbnail: the local id is stored now, and the node
            // learns its own id after the upload.
            SyncToHubNode(fileId, remoteFileId => HubNodeClient?.SetPageBackgroundFile(pageKey, remoteFileId));
            Meeting.GetOrAddPage(pageKey).BackgroundFileId = fileId;
            Saved();
        }

        public void SetWebConferenceStatus(bool isActive)
        {
            // The flag goes to the node, then to the local meeting, and the meeting is saved.
            HubNodeClient?.SetWebConferenceStatus(isActive);
            Meeting.WebConferenceActive = isActive;
            Saved();
        }

        public void SetPageGridType(string pageKey, GridType gridType)
        {
            HubNodeClient?.SetPageGridType(pageKey, gridType);
            Meeting.GetOrAddPage(pageKey).GridType = gridType;
            Saved();
        }

        public void SelectPage(string pageKey)
        {
            HubNodeClient?.SelectPage(pageKey);
            // Any key is accepted, as in the matching handler, and nothing checks that the page
            // exists.
            Meeting.SelectedPageKey = pageKey;
            Saved();
        }

        public void DeletePage(string pageKey)
        {
            HubNodeClient?.DeletePage(pageKey);
            Meeting.DeletePage(pageKey);
            Saved();
        }

        public void ClonePage(string pageKey, string newPageKey, out DateTimeOffset serverTimestamp)
        {
            HubNodeClient?.ClonePage(pageKey, newPageKey);
            Meeting.ClonePage(pageKey, newPageKey);
            // The returned timestamp comes from Saved, the time of this change.
            serverTimestamp = Saved();
        }

        public void ClearPage(string pageKey, out DateTimeOffset serverTimestamp)
        {
            HubNodeClient?.ClearPage(pageKey);
            // Clearing goes to the node, then to the local meeting, and the timestamp comes from
            // Saved.
            Meeting.ClearPage(pageKey);
            serverTimestamp = Saved();
        }

        public void RunAction(string pageKey, JsonObject action, out DateTimeOffset serverTimestamp)
        {
            HubNodeClient?.RunAction(pageKey, action);
            // The action object is passed unchanged to the node and to the local page.
            Meeting.GetOrAddPage(pageKey).RunAction(action);
            serverTimestamp = Saved();
        }

        public void AddElementToPage(string pageKey, ElementInfo element, out DateTimeOffset serverTimestamp)
        {
            HubNodeClient?.AddElementToPage(pageKey, element);
            // The element goes to the node, then onto the local page, which GetOrAddPage creates
            // if needed.
            Meeting.GetOrAddPage(pageKey).AddElement(element);
            serverTimestamp = Saved();
        }

        public void DeleteElementFromPage(string pageKey, string elementKey, out DateTimeOffset serverTimestamp)
        {
            HubNodeClient?.DeleteElementFromPage(pageKey, elementKey);
            // The element is removed from the page by its key, and the node is told first.
            Meeting.GetOrAddPage(pageKey).DeleteElement(elementKey);
            serverTimestamp = Saved();
        }

        public void UpdatePageElement(string pageKey, string elementKey, ElementState state, out DateTimeOffset serverTimestamp)
        {
            HubNodeClient?.UpdatePageElement(pageKey, elementKey, state);
            // The same state object is passed to the node and to the local element.
            Meeting.GetOrAddPage(pageKey).UpdateElement(elementKey, state);
            serverTimestamp = Saved();
        }

        public void SetPageElementFiles(string pageKey, string elementKey, Guid fileId, Guid pdfFileId, out DateTimeOffset serverTimestamp)
        {
            // An element without a PDF file goes to the hub node with Guid.Empty in its place.
            SyncToHubNode(fileId, remoteFileId =>
            {
                // The PDF upload starts only once the image upload has finished. If the PDF upload
                // fails, the node is not told at all, not even of the image, while the local page
                // already holds both ids.
                if (pdfFileId.IsEmpty())
                    HubNodeClient?.SetPageElementFiles(pageKey, elementKey, remoteFileId, Guid.Empty);
                else
                    SyncToHubNode(pdfFileId, remotePdfFileId => HubNodeClient?.SetPageElementFiles(pageKey, elementKey, remoteFileId, remotePdfFileId));
            });
            Meeting.GetOrAddPage(pageKey).SetElementFiles(elementKey, fileId, pdfFileId);
            serverTimestamp = Saved();
        }

        public void AddDocument(string name, string folderName, MeetingUser user, out DateTimeOffset serverTimestamp)
        {
            HubNodeClient?.AddDocument(name, folderName);
            // The document is recorded against the device of the user who added it.
            Meeting.GetOrAddDocument(name, folderName, user.DeviceUniqueId);
            serverTimestamp = Saved();
        }

        public void SetFileName(string name, string folderName, Guid fileId, out DateTimeOffset serverTimestamp)
        {
            // The local document points to the file at once. The node gets the file id it returned
            // once the upload completes.
            SyncToHubNode(fileId, remoteFileId => HubNodeClient?.SetDocumentFile(name, folderName, remoteFileId));
            Meeting.SetDocumentFiles(name, folderName, fileId);
            serverTimestamp = Saved();
        }

        public void RemoveFileName(string name, string folderName, out DateTimeOffset serverTimestamp)
        {
            HubNodeClient?.DeleteDocument(name, folderName);
            // The node is told to delete the document before the local meeting drops it.
            Meeting.DeleteDocument(name, folderName);
            serverTimestamp = Saved();
        }

        /// <summary>
        /// Changes nothing in the meeting: no save, and LastChangeDateTime is left as it was. It
        /// only forwards the settings to the node and collects the local connection ids of the
        /// listed devices.
        /// </summary>
        public void SetWebinarSettings(List<string> devicesUniqueIds, WebinarSettingsInfo settings, out List<HubConnectionId> localConnectionsIds, out DateTimeOffset serverTimestamp)
        {
            localConnectionsIds = new List<string>();

            HubNodeClient?.SetWebinarOptions(devicesUniqueIds, settings);

            // A null list gives an empty localConnectionsIds. Null, empty and unknown ids are
            // skipped one by one.
            if (devicesUniqueIds != null)
            {
                foreach (string uniqueId in devicesUniqueIds)
                {
                    MeetingUserInfo userInfo;

                    if (string.IsNullOrEmpty(uniqueId))
                    {
                        continue;
                    }

                    if (!UserInfos.TryGetValue(uniqueId.ToLower(), out userInfo))
                    {
                        continue;
                    }

                    localConnectionsIds.AddRange(userInfo.ConnectionIds);
                }
            }

            serverTimestamp = DateTimeOffset.Now;
        }

        // The server's own changes, the documents it adds and removes, take the lock themselves.

        public void AddDocuments(List<MeetingFileServerInfo> files, out DateTimeOffset serverTimestamp, out bool hasUsers)
        {
            // Runs under the write lock it takes itself, so it must not be called while Lock is
            // already held.
            Lock.EnterWriteLock();
            try
            {
                foreach (var file in files)
                {
                    // For each file the node first hears of the document name, and the file id
                    // follows after the upload finishes.
                    HubNodeClient?.AddDocument(file.Name, DocumentsFolderName);
                    SyncToHubNode(file.FileId, remoteFileId => HubNodeClient?.SetDocumentFile(file.Name, DocumentsFolderName, remoteFileId));
                    Meeting.GetOrAddDocument(file.Name, DocumentsFolderName, file.DeviceUniqueId);
                    Meeting.SetDocumentFiles(file.Name, DocumentsFolderName, file.FileId);
                }

                // A single save and timestamp covers the whole batch. An empty list still saves
                // and stamps.
                serverTimestamp = Saved();
                // Read under the same lock, it reports whether any device, hub devices included,
                // is listed.
                hasUsers = UserInfos.Any();
            }
            finally
            {
                Lock.ExitWriteLock();
            }
        }

        public bool DeleteDocument(string fileName, out DateTimeOffset serverTimestamp, out bool hasUsers)
        {
            Lock.EnterWriteLock();
            try
            {
                // The node is told to delete the document whether or not the local meeting holds
                // it. The returned bool reflects only the local delete.
                HubNodeClient?.DeleteDocument(fileName, DocumentsFolderName);
                var result = Meeting.DeleteDocument(fileName, DocumentsFolderName);

                serverTimestamp = Saved();
                hasUsers = UserInfos.Any();
                return result;
            }
            finally
            {
                Lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// A poll starts when none runs, or replaces the one that the same device started. Earlier
        /// responses are cleared first, and the poll is stored only when that succeeds.
        /// </summary>
        public void TryAddPoll(PollInfo poll, out bool started, out DateTimeOffset serverTimestamp)
        {
            MeetingUser creatorUser;

            Lock.EnterWriteLock();
            try
            {
                // The creator check ignores case. If "ABC" started the running poll, a new poll
                // from "abc" replaces it, while a poll from any other device is refused and
                // started is false.
                started = CurrentPoll == null || string.Equals(CurrentPoll.CreatedByDeviceUniqueId, poll.CreatedByDeviceUniqueId, StringComparison.OrdinalIgnoreCase);
                if (started)
                    CurrentPoll = poll;

                creatorUser = FindUserInfo(poll.CreatedByDeviceUniqueId);
                // The timestamp is renewed even when the poll was refused.
                serverTimestamp = Changed();
            }
            finally
            {
                Lock.ExitWriteLock();
            }

            if (!started)
                return;

            // The service calls run outside the lock and block until done. CurrentPoll is already
            // set by now, and only the service's copy depends on the delete result.
            using (var pollService = ServiceLocator.Default.Resolve<IMeetingPollService>())
            {
                if (pollService.DeleteAllPollResponsesAsync(ID).Result)
                    pollService.SetPollAsync(ID, creatorUser, poll).Wait();
            }
        }

        public void TryStopPoll(Guid pollId, out bool stopped, out DateTimeOffset serverTimestamp)
        {
            Lock.EnterWriteLock();
            try
            {
                // With no poll running, the null id never equals pollId, so stopped is false. The
                // timestamp is renewed either way.
                stopped = CurrentPoll?.PollId == pollId;
                if (stopped)
                    CurrentPoll = null;

                serverTimestamp = Changed();
            }
            finally
            {
                Lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Stores a user's answer to the running poll and gives the device that started the poll,
        /// the one that hears of the answer. With no poll running nothing is stored.
        /// </summary>
        public void SetPollItem(UserPollItemResponse itemResponse, MeetingUser user, out MeetingUserInfo creatorUser, out DateTimeOffset serverTimestamp)
        {
            Lock.EnterReadLock();
            try
            {
                // The creator is looked up under a read lock. If no poll runs, or its creator has
                // left the meeting, creatorUser is null and the response is not stored.
                creatorUser = CurrentPoll == null ? null : FindUserInfo(CurrentPoll.CreatedByDeviceUniqueId);
                serverTimestamp = DateTimeOffset.Now;
            }
            finally
            {
                Lock.ExitReadLock();
            }

            if (creatorUser == null)
                return;

            // The response is stored through the poll service outside the lock, and the call
            // blocks until it finishes.
            using (var pollService = ServiceLocator.Default.Resolve<IMeetingPollService>())
                pollService.SetPollResponseAsync(ID, user, itemResponse).Wait();
        }

        /// <summary>
        /// Fills in the running poll with the user's own answers to it.
        /// </summary>
        public void GetPollItems(UserPollResponseInfo result, MeetingUser user, out DateTimeOffset serverTimestamp)
        {
            // Runs without the lock. It reports LastChangeDateTime, so the result can be ordered
            // against the last change.
            result.Poll = CurrentPoll;
            serverTimestamp = LastChangeDateTime;

            if (result.Poll == null)
                return;

            // The user's earlier answers come from the poll service, and the call blocks until
            // they arrive.
            using (var pollService = ServiceLocator.Default.Resolve<IMeetingPollService>())
                result.UserResponses = pollService.GetPollResponsesAsync(ID, user).Result;
        }

        public void Dispose()
        {
            // A second call returns here, so nothing is disposed twice.
            if (IsDisposed)
                return;

            IsDisposed = true;

            // The node client is disposed first, then the lock and the meeting that its handlers
            // use.
            HubNodeClient?.Dispose();
            Lock?.Dispose();
            Meeting?.Dispose();
        }
    }
}
