/*
 * Defines the callbacks that a meeting client receives for users, roles, pages and their elements,
 * documents, remote input, chat and polls. Every callback ends with a server timestamp as a
 * DateTimeOffset. Most of them also carry the MeetingUser who caused the change. Pages and
 * elements are named by string keys, and files by Guid ids. The hub variants name a target device
 * by its unique id and pass the acting user separately as callerUser.
 */
namespace SOLRITRA.Core.Hubs
{
    using Entities;
    using System;
    using System.Collections.Generic;
    using System.Windows;

    public interface IMeetingClient
    {
        void Disconnect();

        /// <summary>
        /// A connect passes the whole MeetingUser, but a disconnect passes only the device unique
        /// id.
        /// </summary>
        void OnUserConnect(MeetingUser user, DateTimeOffset serverTimestamp);

        void OnUserDisconnect(String deviceUniqueId, DateTimeOffset serverTimestamp);


        /// <summary>
        /// The role is a plain string, and MeetingRoles holds the names Moderator, Hub and Writer.
        /// One call covers every listed device.
        /// </summary>
        void OnAddRoleToUsers(List<String> devicesUniqueIds, String roleName, DateTimeOffset serverTimestamp);

        void OnRemoveRoleFromUsers(List<String> devicesUniqueIds, String roleName, DateTimeOffset serverTimestamp);


        /// <summary>
        /// Drawing comes in two forms, with full StrokeData or with ShortStrokeData, and both are
        /// keyed by page.
        /// </summary>
        void OnPageDraw(String pageKey, StrokeData data, MeetingUser user, DateTimeOffset serverTimestamp);

        void OnShortPageDraw(String pageKey, ShortStrokeData data, MeetingUser user, DateTimeOffset serverTimestamp);

        /// <summary>
        /// The thumbnail arrives as a file id rather than as image bytes.
        /// </summary>
        void OnSetPageThumb(String pageKey, Guid fileId, MeetingUser user, DateTimeOffset serverTimestamp);

        /// <summary>
        /// A background is given either as a hex colour string here or as a file id in the next
        /// callback.
        /// </summary>
        void OnSetPageBackground(String pageKey, String hexColor, MeetingUser user, DateTimeOffset serverTimestamp);

        void OnSetPageBackgroundFile(String pageKey, Guid fileId, MeetingUser user, DateTimeOffset serverTimestamp);

        void OnSetPageGridType(String pageKey, GridType gridType, MeetingUser user, DateTimeOffset serverTimestamp);

        void OnSelectPage(String pageKey, MeetingUser user, DateTimeOffset serverTimestamp);

        void OnDeletePage(String pageKey, MeetingUser user, DateTimeOffset serverTimestamp);

        void OnClearPage(String pageKey, MeetingUser user, DateTimeOffset serverTimestamp);

        /// <summary>
        /// Both the source page key and the key of the new copy are given.
        /// </summary>
        void OnClonePage(String pageKey, String newPageKey, MeetingUser user, DateTimeOffset serverTimestamp);

        void OnAddElementToPage(String pageKey, ElementInfo element, MeetingUser user, DateTimeOffset serverTimestamp);

        void OnDeleteElementFromPage(string pageKey, String elementKey, MeetingUser user, DateTimeOffset serverTimestamp);

        void OnUpdatePageElement(String pageKey, String elementKey, ElementState state, MeetingUser user, DateTimeOffset serverTimestamp);

        /// <summary>
        /// An element gets two file ids together: fileId and pdfFileId.
        /// </summary>
        void OnSetPageElementFiles(String pageKey, String elementKey, Guid fileId, Guid pdfFileId, MeetingUser user, DateTimeOffset serverTimestamp);


        /// <summary>
        /// Documents have no id of their own. They are named by the pair of name and folderName.
        /// </summary>
        void OnAddDocument(String name, String folderName, MeetingUser user, DateTimeOffset serverTimestamp);

        void OnSetDocumentFile(String name, String folderName, Guid fileId, MeetingUser user, DateTimeOffset serverTimestamp);

        void OnDeleteDocument(String name, String folderName, MeetingUser user, DateTimeOffset serverTimestamp);


        void OnRunAction(String pageKey, JsonObject action, MeetingUser user, DateTimeOffset serverTimestamp);

        void OnSetWebConferenceStatus(bool status, MeetingUser user, DateTimeOffset serverTimestamp);


        /// <summary>
        /// These callbacks cover asking for, granting and withdrawing input rights, followed by
        /// pointer and key events. A pointer event gives a point id, a System.Windows Point and a
        /// down flag.
        /// </summary>
        void OnAskUserInputRights(MeetingUser user, DateTimeOffset serverTimestamp);

        void OnGiveUserInputRights(MeetingUser user, DateTimeOffset serverTimestamp);

        void OnRemoveUserInputRights(MeetingUser user, DateTimeOffset serverTimestamp);

        void OnSetInput(int pointId, Point position, bool isDown, MeetingUser user, DateTimeOffset serverTimestamp);

        void OnSetKey(string key, bool isDown, MeetingUser user, DateTimeOffset serverTimestamp);

        void OnSetWebinarOptions(WebinarSettingsInfo settings, MeetingUser user, DateTimeOffset serverTimestamp);


        /// <summary>
        /// These mirror the input-rights callbacks above, but each one targets the device given by
        /// deviceUniqueId.
        /// </summary>
        void OnAskUserHubInputRights(String deviceUniqueId, MeetingUser callerUser, DateTimeOffset serverTimestamp);

        void OnGiveUserHubInputRights(String deviceUniqueId, MeetingUser callerUser, DateTimeOffset serverTimestamp);

        void OnRemoveUserHubInputRights(String deviceUniqueId, MeetingUser callerUser, DateTimeOffset serverTimestamp);

        void OnSetHubInput(String deviceUniqueId, int pointId, Point position, bool isDown, MeetingUser callerUser, DateTimeOffset serverTimestamp);

        void OnSetHubKey(String deviceUniqueId, string key, bool isDown, MeetingUser callerUser, DateTimeOffset serverTimestamp);

        void OnDisconnectUsersHub(List<string> devicesUniqueIds, MeetingUser callerUser, DateTimeOffset serverTimestamp);


        /// <summary>
        /// This is the per-user message path, separate from the general chat message below. It
        /// matches CreateChatUserMessageAsync in the chat service.
        /// </summary>
        void OnUserMessageReceived(ChatMessage chatMessage, MeetingUser user, DateTimeOffset serverTimestamp);

        void OnMessageReceived(ChatMessage chatMessage, MeetingUser user, DateTimeOffset serverTimestamp);

        void OnMessageDeleted(Guid messageId, MeetingUser user, DateTimeOffset serverTimestamp);


        void OnSetPollItemResponse(UserPollItemResponse itemResponse, MeetingUser user, DateTimeOffset serverTimestamp);

        /// <summary>
        /// Starting a poll sends the full PollInfo, but stopping it sends only its id. The
        /// reports-complete callback adds a success flag and a list of the report files.
        /// </summary>
        void OnStartPoll(PollInfo poll, MeetingUser user, DateTimeOffset serverTimestamp);

        void OnStopPoll(Guid pollId, MeetingUser user, DateTimeOffset serverTimestamp);

        void OnPollReportsComplete(Guid pollId, bool success, List<PollFileInfo> filesInfo, MeetingUser user, DateTimeOffset serverTimestamp);
    }
}
