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

namespace SOLRITRA.Core.Entities
{
    public class MeetingData : IDisposable
    {
        private bool isDisposed;
        private readonly Guid id;
        private readonly Meeting meeting;
        private readonly ReaderWriterLockSlim rwLock;
        private readonly Dictionary<MeetingUserDeviceUniqueId, MeetingUserInfo> userInfos;
        private IHubNodeClient hubNodeClient;
        private PollInfo currentPoll;

        public bool IsDisposed { get => isDisposed; private set => isDisposed = value; }
        public Guid ID { get => id; }
        public Meeting Meeting { get => meeting; }
        public ReaderWriterLockSlim Lock => rwLock;
        public Dictionary<MeetingUserDeviceUniqueId, MeetingUserInfo> UserInfos => userInfos;
        public IHubNodeClient HubNodeClient { get => hubNodeClient; private set => hubNodeClient = value; }
        public PollInfo CurrentPoll { get => currentPoll; set => currentPoll = value; }

        public MeetingData(Guid meetingId, HubNodeConnection connection = null, IHubContext<IMeetingClient> context = null)
        {
            this.id = meetingId;
            this.meeting = new Meeting(meetingId);
            rwLock = new ReaderWriterLockSlim();
            userInfos = new Dictionary<MeetingUserDeviceUniqueId, MeetingUserInfo>();

            if (connection != null)
            {
                var loadTCS = new TaskCompletionSource<bool>();

                var hubNodeClient = new HubNodeClient(meetingId, connection);

                BindHubNodeClientEvents(hubNodeClient, context);

                hubNodeClient.TryConnectAsync().ContinueWith(t => loadTCS.TrySetResult(t.Result));

                // The constructor blocks here until the connect attempt finishes, so a MeetingData
                // built with a connection is either fully loaded from the upstream node or left
                // empty with no HubNodeClient.
                if (loadTCS.Task.Result)
                {
                    var meetig = hubNodeClient.GetMeetingAsync().Result;

                    // The upstream copy may carry another meeting id, so the meeting and every
                    // page are re-stamped with the local id before the state is copied in.
                    meetig.MeetingId = meetingId;
                    meetig.Pages.Values.ForEach(p => p.MeetingId = meetingId);

                    Lock.EnterWriteLock();
                    try
                    {
                        // The fetched meeting is copied into the local Meeting by a JSON round
                        // trip under the write lock, so readers never see a half-populated
                        // meeting.
                        Meeting.TryPopulateFromJson(JsonConvert.SerializeObject(meetig));
                    }
                    finally
                    {
                        Lock.ExitWriteLock();
                    }

                    // File sync is started without waiting, after the state is populated, so the
                    // constructor does not wait for downloads; files may arrive after the meeting
                    // is already in use.
                    hubNodeClient.TrySyncAllRemoteFilesAsync(meetig).Forget();

                    // HubNodeClient is set only on the success path, so a null HubNodeClient means
                    // the upstream load did not succeed or no connection was given.
                    this.HubNodeClient = hubNodeClient;

                    return;
                }
                else
                {
                    // On a failed connect the client is disposed, but its event handlers were
                    // already bound above; they go away with the disposed client.
                    hubNodeClient?.Dispose();
                    hubNodeClient = null;
                }
            }
        }

        public MeetingUserInfo FindUserInfo(MeetingUserDeviceUniqueId deviceUniqueId)
        {
            // Keys in UserInfos are always stored lower-cased by the handlers below, so lookups
            // must lower-case too; a null id throws here.
            if (UserInfos.TryGetValue(deviceUniqueId.ToLower(), out MeetingUserInfo userInfo))
                return userInfo;
            else
                return null;
        }

        /// <summary>
        /// Wires every upstream event to the local state and to the SignalR group named after the
        /// lower-cased meeting id. Each handler changes state under the write lock, takes the
        /// server timestamp inside the lock, and calls clients only after the lock is released, so
        /// no client call runs while the lock is held.
        /// </summary>
        private void BindHubNodeClientEvents(IHubNodeClient hubNodeClient, IHubContext<IMeetingClient> context)
        {
            var groupName = hubNodeClient.ID.ToString().ToLower();

            hubNodeClient.OnPageDraw += (sx, ex) =>
            {
                try
                {
                    DateTimeOffset serverTimestamp = default(DateTimeOffset);

                    Lock.EnterWriteLock();
                    try
                    {
                        var meetingPage = Meeting.GetOrAddPage(ex.PageKey);
                        if (meetingPage != null)
                        {
                            meetingPage.AddStroke(ex.Data);
                        }

                        // Only a completed stroke triggers a save; in-progress stroke updates
                        // change memory and are forwarded but not saved on their own.
                        if (ex.Data.State == StrokeState.Completed)
                            Meeting.SaveData(throttleInMS: 5000);

                        // The timestamp is taken inside the lock so its order matches the order in
                        // which changes were applied.
                        serverTimestamp = DateTimeOffset.Now;
                    }
                    finally
                    {
                        Lock.ExitWriteLock();
                    }

                    context?.Clients.Group(groupName)
                        .OnPageDraw(ex.PageKey, ex.Data, (MeetingUser)ex.User, serverTimestamp);
                }
                catch { }
            };

            hubNodeClient.OnUserConnect += (sx, ex) =>
            {
                try
                {
                    bool isAdded = false;
                    DateTimeOffset serverTimestamp = default(DateTimeOffset);

                    var deviceuuid = ex.MeetingUser.DeviceUniqueId.ToLower();

                    Lock.EnterWriteLock();
                    try
                    {
                        // An existing entry is kept as it is, so a repeated connect for the same
                        // device neither resets its roles nor is announced again.
                        UserInfos.AddOrUpdate(deviceuuid,
                            (k) =>
                            {
                                isAdded = true;
                                // A user arriving through the upstream node has no local SignalR
                                // connection, so a fresh Guid stands in as its connection id, and
                                // the entry records which hub device it came through.
                                return new MeetingUserInfo(ex.MeetingUser) { ConnectionIds = { Guid.NewGuid().ToString() }, HubDeviceUniqueId = hubNodeClient.DeviceUniqueId };
                            },
                            (k, v) => v);

                        serverTimestamp = DateTimeOffset.Now;
                    }
                    finally
                    {
                        Lock.ExitWriteLock();
                    }

                    // Hub devices are tracked in UserInfos but are never announced to clients, and
                    // only a first-time add is announced.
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

                    var deviceuuid = (string)ex.DeviceUniqueId.ToLower();

                    Lock.EnterWriteLock();
                    try
                    {
                        MeetingUserInfo userInfo;
                        // A disconnect for an unknown device removes nothing and sends nothing;
                        // only removal of a non-hub user is announced.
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

                        foreach (var deviceUniqueId in ex.DevicesUniqueIds)
                        {
                            // FindUserInfo is called while the write lock is already held; it does
                            // not lock on its own.
                            var userInfo = FindUserInfo(deviceUniqueId);

                            // Unknown devices are skipped, but the event is still forwarded with
                            // the full id list if any known user gained the role.
                            if (userInfo == null)
                                continue;

                            if (userInfo.Roles == null)
                                userInfo.Roles = new List<string>();

                            // Roles compare case-insensitively, so adding "Admin" to a user
                            // holding "admin" changes nothing and, if no one else changed, nothing
                            // is sent.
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
                            // Null or empty ids are skipped here because FindUserInfo would throw
                            // on them.
                            if (!string.IsNullOrEmpty(deviceUniqueId))
                            {
                                var userInfo = FindUserInfo(deviceUniqueId);

                                if (userInfo?.Roles?.Contains(ex.RoleName, StringComparer.OrdinalIgnoreCase) == true)
                                {
                                    // Every case variant of the role is removed, for example both
                                    // "Editor" and "editor".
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
                        
                        // GetOrAddPage creates the page when it is missing, so an element change
                        // for an unseen page key makes that page exist locally.
                        var page = Meeting.GetOrAddPage((string)ex.PageKey);
                        if (page != null)
                            page.UpdateElement(ex.ElementKey, ex.State);

                        // The save is requested even when no page was returned; the throttle keeps
                        // this cheap.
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
                        
                        // Grid type and background are saved only when a page exists, unlike
                        // element changes, which save in every case.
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

                        // The page key is stored as given; whether such a page exists is not
                        // checked here.
                        Meeting.SelectedPageKey = (string)ex.PageKey;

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

                        var page = Meeting.GetOrAddPage((string)ex.PageKey);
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
                try
                {
                    // An upstream disconnect tells every client in this meeting group to
                    // disconnect.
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

                        var page = Meeting.GetOrAddPage((string)ex.PageKey);
                        if (page != null)
                            page.AddElement(ex.Element);

                        Meeting.SaveData(throttleInMS: 5000);

                        serverTimestamp = DateTimeOffset.Now;
                    }
                    finally
                    {
                        Lock.ExitWriteLock();
                    }

                    context?.Clients.Group(groupName).OnAddElementToPage(ex.PageKey, ex.Element, (MeetingUser)ex.User, serverTimestamp);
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

                        // The document is registered under the uploading user's device id and the
                        // entry is reused if it already exists.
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

            // File handlers are async: the file is fetched before the lock is taken, so the lock
            // is never held across the download.
            hubNodeClient.OnSetDocumentFile += async (sx, ex) =>
            {
                try
                {
                    var remoteFileInfo = await hubNodeClient.TrySyncRemoteFileAsync(ex.FileId);

                    // If the file could not be synced, the local meeting is not changed and
                    // clients are not notified.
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

                    imageRemoteFileInfo = await hubNodeClient.TrySyncRemoteFileAsync(ex.FileId);

                    // The image file is required; without it the whole change is dropped, even
                    // when a PDF id was given.
                    if (imageRemoteFileInfo == null)
                        return;

                    // The PDF file is optional; an empty id or a failed sync is passed on as
                    // Guid.Empty.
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

                            var page = Meeting.GetOrAddPage((string)ex.PageKey);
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
                    // Unlike the other file handlers, a failed sync still goes ahead and clears
                    // the background file to Guid.Empty for both the page and the clients.
                    var remoteFileInfo = await hubNodeClient.TrySyncRemoteFileAsync(ex.FileId);

                    DateTimeOffset serverTimestamp = default(DateTimeOffset);

                    try
                    {
                        Lock.EnterWriteLock();

                        var page = Meeting.GetOrAddPage((string)ex.PageKey) as MeetingPage;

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

            hubNodeClient.OnDisconnectUsersHub += (sx, ex) =>
            {
                try
                {
                    List<string> connectionIds = new List<string>();
                    MeetingUserInfo userInfo = null;

                    try
                    {
                        // Only reads are done here, so the read lock lets this run beside other
                        // readers.
                        Lock.EnterReadLock();

                        foreach (var uniqueId in ex.DevicesUniqueIds)
                        {
                            if (UserInfos.TryGetValue(((string)uniqueId).ToLower(), out userInfo))
                            {
                                // Every connection id of each matched device is gathered, so a
                                // device with several open connections is disconnected on all of
                                // them.
                                connectionIds.AddRange(userInfo.ConnectionIds);
                            }
                        }
                    }
                    finally
                    {
                        Lock.ExitReadLock();
                    }

                    // An empty list is not sent, so unknown devices lead to no client call.
                    if (connectionIds.Count > 0)
                        context?.Clients.Clients(connectionIds).Disconnect();
                }
                catch { }
            };

            hubNodeClient.OnAskUserHubInputRights += (sx, ex) =>
            {
                try
                {
                    // Input-rights and input events change no local state; they go straight to the
                    // hub helpers and use context without a null check.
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
                    MeetingHub.InternalSetInput(context.Clients, ID, ex.DeviceUniqueId, ex.PointId, ex.Position, ex.IsDown, (MeetingUser)ex.CallerUser);
                } catch { }
            };

            hubNodeClient.OnSetHubKey += (sx, ex) =>
            {
                try
                {
                    MeetingHub.InternalSetKey(context.Clients, ID, ex.DeviceUniqueId, ex.Key, ex.IsDown, (MeetingUser)ex.CallerUser);
                } catch { }
            };
        }

        /// <summary>
        /// Dispose runs once; later calls return at once. The upstream client goes first so no more
        /// events reach the lock and the meeting after they are disposed.
        /// </summary>
        public void Dispose()
        {
            if (IsDisposed)
                return;

            IsDisposed = true;

            HubNodeClient?.Dispose();
            Lock?.Dispose();
            Meeting?.Dispose();
        }
    }
}
