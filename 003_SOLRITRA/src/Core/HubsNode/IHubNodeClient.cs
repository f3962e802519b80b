/*
 * Declares a disposable client for a hub node. It exposes one event per operation, named after the
 * operation, and a matching set of synchronous calls that return bool. Async methods fetch the
 * meeting, sync files locally or remotely, and connect. Compared with IMeetingHub, the role calls
 * here return bool, not lists. Input handling uses only the caller-aware "UserHub"/"Hub" variants,
 * which take a MeetingUser.
 */
using Microsoft.AspNet.SignalR.Client;

using SOLRITRA.Core.Entities;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;

namespace SOLRITRA.Core.HubsNode
{
    public interface IHubNodeClient : IDisposable
    {
        /// <summary>
        /// OnDisconnect is the only event with no payload type; every other event has its own
        /// EventArgs class.
        /// </summary>
        event EventHandler OnDisconnect;
        event EventHandler<OnAddRoleToUsersEventArgs> OnAddRoleToUsers;
        event EventHandler<OnRemoveRoleFromUsersEventArgs> OnRemoveRoleFromUsers;
        event EventHandler<OnUserConnectEventArgs> OnUserConnect;
        event EventHandler<OnUserDisconnectEventArgs> OnUserDisconnect;
        event EventHandler<OnPageDrawEventArgs> OnPageDraw;
        event EventHandler<OnSetPageThumbEventArgs> OnSetPageThumb;
        event EventHandler<OnSetPageBackgroundEventArgs> OnSetPageBackground;
        event EventHandler<OnSetPageBackgroundFileEventArgs> OnSetPageBackgroundFile;
        event EventHandler<OnSetPageGridTypeEventArgs> OnSetPageGridType;
        event EventHandler<OnSelectPageEventArgs> OnSelectPage;
        event EventHandler<OnDeletePageEventArgs> OnDeletePage;
        event EventHandler<OnClearPageEventArgs> OnClearPage;
        event EventHandler<OnClonePageEventArgs> OnClonePage;
        event EventHandler<OnAddElementToPageEventArgs> OnAddElementToPage;
        event EventHandler<OnSetPageElementFilesEventArgs> OnSetPageElementFiles;
        event EventHandler<OnDeleteElementFromPageEventArgs> OnDeleteElementFromPage;
        event EventHandler<OnUpdatePageElementEventArgs> OnUpdatePageElement;
        event EventHandler<OnAddDocumentEventArgs> OnAddDocument;
        event EventHandler<OnDeleteDocumentEventArgs> OnDeleteDocument;
        event EventHandler<OnSetDocumentFileEventArgs> OnSetDocumentFile;
        event EventHandler<OnRunActionEventArgs> OnRunAction;
        event EventHandler<OnSetWebConferenceStatusEventArgs> OnSetWebConferenceStatus;
        event EventHandler<OnAskUserHubInputRightsEventArgs> OnAskUserHubInputRights;
        event EventHandler<OnGiveUserHubInputRightsEventArgs> OnGiveUserHubInputRights;
        event EventHandler<OnRemoveUserHubInputRightsEventArgs> OnRemoveUserHubInputRights;
        event EventHandler<OnSetHubInputEventArgs> OnSetHubInput;
        event EventHandler<OnSetHubKeyEventArgs> OnSetHubKey;
        event EventHandler<OnDisconnectUsersHubEventArgs> OnDisconnectUsersHub;

        /// <summary>
        /// The client has a Guid identity and also exposes a device id, matching the strings the
        /// user-targeted calls take.
        /// </summary>
        Guid ID { get; }
        string DeviceUniqueId { get; }

        /// <summary>
        /// Disconnect is a separate void call from Dispose, which comes from IDisposable.
        /// </summary>
        void Disconnect();

        bool DisconnectUsers(List<string> devicesUniqueIds);
        /// <summary>
        /// Here the role call returns bool, while IMeetingHub's version returns List&lt;string&gt;.
        /// </summary>
        bool AddRoleToUsers(List<string> devicesUniqueIds, string roleName);
        bool SetWebinarOptions(List<string> devicesUniqueIds, WebinarSettingsInfo settings);
        bool RemoveRoleFromUsers(List<string> devicesUniqueIds, string roleName);

        bool PageDraw(string pageKey, StrokeData data);
        /// <summary>
        /// No event of its own is declared for the short stroke form; OnPageDraw is the only
        /// drawing event.
        /// </summary>
        bool ShortPageDraw(string pageKey, ShortStrokeData data);
        bool SetPageBackground(string pageKey, string hexColor);
        bool SetPageBackgroundFile(string pageKey, Guid fileId);
        bool SetPageGridType(string pageKey, GridType gridType);
        bool SelectPage(string pageKey);
        bool DeletePage(string pageKey);
        bool ClonePage(string pageKey, string newPageKey);
        bool ClearPage(string pageKey);
        bool RunAction(string pageKey, JsonObject action);
        bool AddElementToPage(string pageKey, ElementInfo element);
        bool DeleteElementFromPage(string pageKey, string elementKey);
        bool UpdatePageElement(string pageKey, string elementKey, ElementState state);

        bool AddDocument(string name, string folderName);
        bool DeleteDocument(string name, string folderName);
        bool SetDocumentFile(string name, string folderName, Guid fileId);
        bool SetPageElementFiles(string pageKey, string elementKey, Guid fileId, Guid pdfFileId);
        /// <summary>
        /// SetPageThumb keys a thumbnail file to a page. The event list has a matching
        /// OnSetPageThumb.
        /// </summary>
        bool SetPageThumb(string pageKey, Guid fileId);

        bool AddUserHub(MeetingUser user, string connectionId, string ipAddress);
        bool RemoveUserHub(string connectionId);

        bool SetWebConferenceStatus(bool isActive);

        bool AskUserHubInputRights(string deviceUniqueId, MeetingUser callerUser);
        bool GiveUserHubInputRights(string deviceUniqueId, MeetingUser callerUser);
        bool RemoveUserHubInputRights(string deviceUniqueId, MeetingUser callerUser);
        /// <summary>
        /// These add a callerUser parameter to IMeetingHub's SetInput and SetKey. They match the
        /// OnSetHubInput and OnSetHubKey events.
        /// </summary>
        bool SetHubInput(string deviceUniqueId, int pointId, Point position, bool isDown, MeetingUser callerUser);
        bool SetHubKey(string deviceUniqueId, string key, bool isDown, MeetingUser callerUser);

        /// <summary>
        /// It takes a ServerMeeting, the type that GetMeetingAsync yields.
        /// </summary>
        Task TrySyncAllRemoteFilesAsync(ServerMeeting serverMeeting);
        Task<ServerMeeting> GetMeetingAsync();
        /// <summary>
        /// The local and remote sync calls both take a file id and return MeetingFileServerInfo.
        /// </summary>
        Task<MeetingFileServerInfo> TrySyncLocalFileAsync(Guid fileId);
        Task<MeetingFileServerInfo> TrySyncRemoteFileAsync(Guid fileId);
        /// <summary>
        /// This returns the server info together with the file contents as raw bytes.
        /// </summary>
        Task<Tuple<MeetingFileServerInfo, byte[]>> TryGetLocalFileAsync(Guid fileId);

        /// <summary>
        /// Both parameters are optional: delay defaults to 0 and retry to false. The result reports
        /// success as a bool.
        /// </summary>
        Task<bool> TryConnectAsync(int delay = 0, bool retry = false);
    }
}
