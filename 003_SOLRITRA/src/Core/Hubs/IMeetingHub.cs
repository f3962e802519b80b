/*
 * Declares the operations a meeting hub offers: reading the meeting, its pages and users, editing
 * pages, elements and documents, and handling chat, polls, input rights and remote input. The
 * three getters return their data paired with a DateTimeOffset. Most calls that change state
 * return a bool. The role calls return a list of strings, and the send calls return the chat
 * message info. Input rights come in two sets: one takes only a device id, and the "UserHub" set
 * also takes the calling MeetingUser.
 */
using SOLRITRA.Core.Entities;

using System;
using System.Collections.Generic;
using System.Windows;

namespace SOLRITRA.Core.Hubs
{
    public interface IMeetingHub
    {
        string Version();

        /// <summary>
        /// Each getter returns a Tuple, so callers get a DateTimeOffset along with the payload.
        /// </summary>
        Tuple<Meeting, DateTimeOffset> GetMeeting();
        Tuple<MeetingPage, DateTimeOffset> GetMeetingPage(string pageKey);
        Tuple<List<MeetingUserInfo>, DateTimeOffset> GetUsers();
        bool DisconnectUsers(List<string> devicesUniqueIds);
        /// <summary>
        /// Unlike DisconnectUsers, the role calls return a List&lt;string&gt; rather than a bool.
        /// </summary>
        List<string> AddRoleToUsers(List<string> devicesUniqueIds, string roleName);
        List<string> RemoveRoleFromUsers(List<string> devicesUniqueIds, string roleName);

        bool PageDraw(string pageKey, StrokeData data);
        /// <summary>
        /// This is the second drawing entry point for the same page key, taking ShortStrokeData
        /// instead of StrokeData.
        /// </summary>
        bool ShortPageDraw(string pageKey, ShortStrokeData data);
        bool SetPageThumb(string pageKey, Guid fileId);
        bool SetPageBackground(string pageKey, string hexColor);
        bool SetPageBackgroundFile(string pageKey, Guid fileId);
        bool SetPageGridType(string pageKey, GridType gridType);
        bool SelectPage(string pageKey);
        bool DeletePage(string pageKey);
        bool ClearPage(string pageKey);
        /// <summary>
        /// The caller supplies the key of the cloned page.
        /// </summary>
        bool ClonePage(string pageKey, string newPageKey);
        bool AddElementToPage(string pageKey, ElementInfo element);
        /// <summary>
        /// An element can hold two file ids at once: a file and a PDF file.
        /// </summary>
        bool SetPageElementFiles(string pageKey, string elementKey, Guid fileId, Guid pdfFileId);
        bool DeleteElementFromPage(string pageKey, string elementKey);
        bool UpdatePageElement(string pageKey, string elementKey, ElementState state);
        /// <summary>
        /// Documents are addressed by a name and folderName pair, not by a page or element key.
        /// </summary>
        bool AddDocument(string name, string folderName);
        bool SetDocumentFile(string name, string folderName, Guid fileId);
        bool DeleteDocument(string name, string folderName);
        bool RunAction(string pageKey, JsonObject action);

        bool SetWebConferenceStatus(bool isActive);

        bool AskUserInputRights(string deviceUniqueId);
        bool GiveUserInputRights(string deviceUniqueId);
        /// <summary>
        /// This call takes no device id, unlike asking for or giving rights.
        /// </summary>
        bool RemoveUserInputRights();

        /// <summary>
        /// Pointer input carries a point id and a down/up flag, with the position as a
        /// System.Windows Point.
        /// </summary>
        bool SetInput(string deviceUniqueId, int pointId, Point position, bool isDown);
        bool SetKey(string deviceUniqueId, string key, bool isDown);

        bool SetWebinarOptions(List<string> devicesUniqueIds, WebinarSettingsInfo settings);

        bool AddUserHub(MeetingUser user, string connectionId, string ipAddress);
        /// <summary>
        /// Removal takes only the connectionId that AddUserHub registered, not the user.
        /// </summary>
        bool RemoveUserHub(string connectionId);
        bool AskUserHubInputRights(string deviceUniqueId, MeetingUser callerUser);
        bool GiveUserHubInputRights(string deviceUniqueId, MeetingUser callerUser);
        bool RemoveUserHubInputRights(string deviceUniqueId, MeetingUser callerUser);

        /// <summary>
        /// fileId is nullable, so a message can be sent without a file.
        /// </summary>
        MeetingChatMessageInfo SendMessage(string message, Guid? fileId);
        MeetingChatMessageInfo SendUserMessage(string deviceUniqueId, string message, Guid? fileId);
        bool DeleteMessage(Guid messageId);
        bool DeleteUserMessage(Guid messageId, string deviceUniqueId);

        bool SetPollItemResponse(UserPollItemResponse itemResponse);
        Tuple<UserPollResponseInfo, DateTimeOffset> GetPoll();
        bool StartPoll(PollInfo poll);
        bool StopPoll(Guid pollId, PollReportTypeRequest reportTypeRequest, bool addToMeetingDocuments);
    }
}
