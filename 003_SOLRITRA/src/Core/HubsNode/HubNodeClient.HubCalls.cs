/*
 * Forwards meeting actions to the SignalR hub through the shared hubProxy field and moves file
 * contents between this server's meeting file server and the hub node. TrySyncRemoteFileAsync
 * fetches a file's info and bytes, then uploads them again with that same info.
 * TrySyncLocalFileAsync reads from the local IMeetingFileServer and uploads by name, returning the
 * info the upload hands back. Every bool-returning method invokes a hub method of its own name,
 * mostly with its own arguments, and none waits for the answer. GetUsersAsync is the only hub call
 * whose reply is awaited.
 */
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Entities;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;

namespace SOLRITRA.Core.HubsNode
{
    public partial class HubNodeClient : IHubNodeClient, IDisposable
    {
        #region 파일 입출력 관련

        /// <summary>
        /// 파일 정보로 부터 파일 내용을 얻어옵니다. 
        /// 로컬의 db에서 얻을 수 있다면 로컬에서 얻습니다.
        /// 로컬에 정보가 없다면 대표 pc로 부터 파일 정보를 가져옵니다.
        /// 꼭 파일에 접근 가능한 상태여야 합니다.
        /// 로컬의 파일들은 스트리밍에서 제외합니다. 이미 로컬의 파일들은 파일이 가지고 있기 때문입니다.
        /// </summary>
        /// <param name="fileId"></param>
        /// <returns></returns>
        private async Task<Tuple<MeetingFileServerInfo, byte[]>> TryGetRemoteFileAsync(Guid fileId)
        {
            // Stays null unless both the info and the bytes arrived, so a half-filled pair is
            // never returned.
            byte[] fileBytes = null;
            // The file is read from the hub node's api/files. The bytes alone are not enough: its
            // info must be there too before a pair is returned; a missing file gives null.
            var remote = await GetFileContentAsync(fileId).ConfigureAwait(false);
            // The null-conditional covers both a null tuple and a tuple with null bytes; either
            // case falls through to the final null.
            var result = remote?.Item2;
            if (result != null)
            {
                var server = remote.Item1;
                if (server != null)
                {
                    fileBytes = result;
                    return new Tuple<MeetingFileServerInfo, byte[]>(server, fileBytes);
                }
            }
            return null;
        }

        /// <summary>
        /// 로컬 db에 정보를 갱신합니다. 
        /// 로컬에 정보가 없다면 대표 pc에 db 및 파일 내용을 갱신합니다.
        /// </summary>
        /// <param name="fileInfo"></param>
        /// <param name="byteArray"></param>
        /// <returns></returns>
        private async Task<bool> TrySetLocalFileAsync(MeetingFileServerInfo fileInfo, byte[] byteArray)
        {
            // Sends the whole info object with the bytes, unlike TrySetRemoteFileAsync, which
            // sends only a name; the bool from UploadFileAsync is passed through unchanged.
            var result = await UploadFileAsync(fileInfo, byteArray).ConfigureAwait(false);
            if (result)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 대표 pc에 db 및 파일 내용을 갱신합니다.
        /// 로컬에 정보가 없다면 대표 pc에 db 및 파일 내용을 갱신합니다.
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="byteArray"></param>
        /// <returns></returns>
        private async Task<MeetingFileServerInfo> TrySetRemoteFileAsync(string fileName, byte[] byteArray)
        {
            // This overload takes only a name, so the info it returns comes from the upload side;
            // null means the upload gave nothing back.
            var fileInfo = await UploadFileAsync(fileName, byteArray).ConfigureAwait(false);
            if (fileInfo != null)
            {
                return fileInfo;
            }
            return null;
        }

        #endregion 파일 입출력 관련

        /// <summary>
        /// 파일 정보를 완전 동기화 시킵니다.
        /// </summary>
        /// <param name="fileId"></param>
        /// <returns></returns>
        public async Task<MeetingFileServerInfo> TrySyncRemoteFileAsync(Guid fileId)
        {
            // If the fetch yields null, no upload is tried and null is returned at once.
            var remoteFile = await TryGetRemoteFileAsync(fileId).ConfigureAwait(false);
            if (remoteFile != null)
            {
                var meetingFileServerInfo = remoteFile.Item1; // 서버 파일 정보
                var byteArray = remoteFile.Item2;             // 서버 파일 바이트

                // The fetched info goes back out unchanged with the bytes; if this upload fails,
                // the result is null even though the bytes were read.
                var result = await TrySetLocalFileAsync(meetingFileServerInfo, byteArray).ConfigureAwait(false);
                if (result)
                {
                    return meetingFileServerInfo;
                }
            }
            return null;
        }

        public async Task<MeetingFileServerInfo> TrySyncLocalFileAsync(Guid fileId)
        {
            // Only the local file's Name and bytes are sent onward, so the remote side assigns its
            // own info, which is what gets returned, not the local one.
            var result = await TryGetLocalFileAsync(fileId).ConfigureAwait(false);

            if (result != null)
            {
                var localMeetingFileServerInfo = result.Item1;
                var localByteArray = result.Item2;

                // The local info supplies only its Name; the rest of it is not sent.
                var remoteMeetingFileServerInfo = await TrySetRemoteFileAsync(localMeetingFileServerInfo.Name, localByteArray).ConfigureAwait(false);
                if (remoteMeetingFileServerInfo != null)
                {
                    return remoteMeetingFileServerInfo;
                }
            }
            return null;
        }

        /// <summary>
        /// A local file is one that this server's meeting file server holds for the meeting.
        /// </summary>
        public async Task<Tuple<MeetingFileServerInfo, byte[]>> TryGetLocalFileAsync(Guid fileId)
        {
            // A fresh IMeetingFileServer is resolved on each call. Because the await sits inside
            // the using, it is disposed only after the read finishes. The tuple is returned as is
            // and may be null, which TrySyncLocalFileAsync checks for.
            using (var meetingFileServer = ServiceLocator.Default.Resolve<IMeetingFileServer>())
                return await meetingFileServer.GetMeetingFileAsync(fileId, ID).ConfigureAwait(false);
        }

        /// <summary>
        /// 회의 참석 사용자들을 가져온다.
        /// </summary>
        /// <returns></returns>
        public async Task<List<MeetingUserInfo>> GetUsersAsync()
        {
            // Awaited, unlike the bool methods below, so a failure from the hub reaches the caller
            // as an exception instead of being swallowed.
            var users = await hubProxy.Invoke<List<MeetingUserInfo>>("GetUsers").ConfigureAwait(false);
            return users;
        }

        /// <summary>
        /// Registers a user connected to this server with the hub node, under its connection id
        /// here, which RemoveUserHub later names.
        /// </summary>
        public bool AddUserHub(MeetingUser user, string connectionId, string ipAddress)
        {
            try
            {
                // The returned task is not awaited, so true means only that the call was started
                // without throwing synchronously. The hub's bool reply is never read, and when
                // hubProxy is null nothing is sent and true is still returned. Every method below
                // follows the same pattern.
                hubProxy?.Invoke<bool>("AddUserHub", user, connectionId, ipAddress).ConfigureAwait(false);
                return true;
            }
            catch { }
            return false;
        }

        public bool RemoveUserHub(string connectionId)
        {
            try
            {
                // Takes the same connectionId string that AddUserHub registered, so both sides
                // must use one id for a given connection.
                hubProxy?.Invoke<bool>("RemoveUserHub", connectionId).ConfigureAwait(false);
                return true;
            }
            catch { }
            return false;
        }


        /// <summary>
        /// 유저를 해당 회의 리스트에서 out 시킵니다.
        /// </summary>
        /// <param name="devicesUniqueIds"></param>
        /// <returns></returns>
        public bool DisconnectUsers(List<string> devicesUniqueIds)
        {
            try
            {
                // The whole list goes in one hub call; an empty list is still sent.
                hubProxy?.Invoke<bool>("DisconnectUsers", devicesUniqueIds).ConfigureAwait(false);
                return true;
            }
            catch { }
            return false;
        }

        #region 제어권 관련
        /// <summary>
        /// 정회원에게 제어권을 요청합니다.
        /// </summary>
        /// <param name="deviceUniqueId"></param>
        /// <param name="callerUser"></param>
        /// <returns></returns>
        public bool AskUserHubInputRights(string deviceUniqueId, MeetingUser callerUser)
        {
            try
            {
                // The device id names the target, and callerUser travels with it as the hub
                // method's second argument.
                hubProxy?.Invoke<bool>("AskUserHubInputRights", deviceUniqueId, callerUser).ConfigureAwait(false);
                return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// 정회원에게 제어권을 부여합니다.
        /// </summary>
        /// <param name="deviceUniqueId"></param>
        /// <param name="callerUser"></param>
        /// <returns></returns>
        public bool GiveUserHubInputRights(string deviceUniqueId, MeetingUser callerUser)
        {
            try
            {
                // Same argument shape as AskUserHubInputRights, sent to the granting hub method.
                hubProxy?.Invoke<bool>("GiveUserHubInputRights", deviceUniqueId, callerUser).ConfigureAwait(false);
                return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// 정회원의 제어권을 회수합니다.
        /// </summary>
        /// <param name="deviceUniqueId"></param>
        /// <param name="callerUser"></param>
        /// <returns></returns>
        public bool RemoveUserHubInputRights(string deviceUniqueId, MeetingUser callerUser)
        {
            try
            {
                // Same argument shape again, sent to the revoking hub method.
                hubProxy?.Invoke<bool>("RemoveUserHubInputRights", deviceUniqueId, callerUser).ConfigureAwait(false);
                return true;
            }
            catch { }
            return false;
        }
        #endregion 제어권 관련

        /// <summary>
        /// position is a System.Windows Point; it reaches the hub as JSON through the SignalR
        /// client's serializer, together with pointId and the isDown flag.
        /// </summary>
        public bool SetHubInput(string deviceUniqueId, int pointId, Point position, bool isDown, MeetingUser callerUser)
        {
            try
            {
                hubProxy?.Invoke<bool>("SetHubInput", deviceUniqueId, pointId, position, isDown, callerUser).ConfigureAwait(false);
                return true;
            }
            catch { }
            return false;
        }

        public bool SetHubKey(string deviceUniqueId, string key, bool isDown, MeetingUser callerUser)
        {
            try
            {
                // The key travels as a string, with isDown telling press from release in the same
                // way as SetHubInput.
                hubProxy?.Invoke<bool>("SetHubKey", deviceUniqueId, key, isDown, callerUser).ConfigureAwait(false);
                return true;
            }
            catch { }
            return false;
        }

        #region 페이지 관련

        public bool PageDraw(string pageKey, StrokeData data)
        {
            try
            {
                // StrokeData goes to PageDraw, while ShortStrokeData uses its own hub method
                // below.
                hubProxy?.Invoke<bool>("PageDraw", pageKey, data).ConfigureAwait(false);
                return true;
            }
            catch { }
            return false;
        }

        public bool ShortPageDraw(string pageKey, ShortStrokeData data)
        {
            try
            {
                // Same page key as PageDraw, but with the ShortStrokeData type.
                hubProxy?.Invoke<bool>("ShortPageDraw", pageKey, data).ConfigureAwait(false);
                return true;
            }
            catch { }
            return false;
        }

        public bool AddRoleToUsers(List<string> devicesUniqueIds, string roleName)
        {
            try
            {
                // A single role name is applied to every listed device in one call;
                // RemoveRoleFromUsers takes the same shape.
                hubProxy?.Invoke<bool>("AddRoleToUsers", devicesUniqueIds, roleName).ConfigureAwait(false);
                return true;
            }
            catch { }
            return false;
        }

        public bool SetWebinarOptions(List<string> devicesUniqueIds, WebinarSettingsInfo settings)
        {
            try
            {
                // One settings object is sent for the whole device list.
                hubProxy?.Invoke<bool>("SetWebinarOptions", devicesUniqueIds, settings).ConfigureAwait(false);
                return true;
            }
            catch { }
            return false;
        }


        public bool RemoveRoleFromUsers(List<string> devicesUniqueIds, string roleName)
        {
            try
            {
                hubProxy?.Invoke<bool>("RemoveRoleFromUsers", devicesUniqueIds, roleName).ConfigureAwait(false);
                return true;
            }
            catch { }
            return false;
        }

        public bool SetPageThumb(string pageKey, Guid fileId)
        {
            try
            {
                // The page key and the Guid file id are both sent as they are.
                hubProxy?.Invoke<bool>("SetPageThumb", pageKey, fileId).ConfigureAwait(false);
                return true;
            }
            catch { }
            return false;
        }

        public bool SetPageBackground(string pageKey, string hexColor)
        {
            try
            {
                // The colour goes as the caller's string, with no format check here.
                hubProxy?.Invoke<bool>("SetPageBackground", pageKey, hexColor).ConfigureAwait(false);
                return true;
            }
            catch { }
            return false;
        }

        public bool SetPageBackgroundFile(string pageKey, Guid fileId)
        {
            try
            {
                // Takes a file id, unlike SetPageBackground, which takes a colour string.
                hubProxy?.Invoke<bool>("SetPageBackgroundFile", pageKey, fileId).ConfigureAwait(false);
                return true;
            }
            catch { }
            return false;
        }

        public bool SetPageGridType(string pageKey, GridType gridType)
        {
            try
            {
                // The GridType value is passed as given.
                hubProxy?.Invoke<bool>("SetPageGridType", pageKey, gridType).ConfigureAwait(false);
                return true;
            }
            catch { }
            return false;
        }

        public bool SelectPage(string pageKey)
        {
            try
            {
                hubProxy?.Invoke<bool>("SelectPage", pageKey).ConfigureAwait(false);
                return true;
            }
            catch { }
            return false;
        }

        public bool DeletePage(string pageKey)
        {
            try
            {
                hubProxy?.Invoke<bool>("DeletePage", pageKey).ConfigureAwait(false);
                return true;
            }
            catch { }
            return false;
        }

        public bool ClonePage(string pageKey, string newPageKey)
        {
            try
            {
                // The caller picks newPageKey; nothing here checks that it is unused.
                hubProxy?.Invoke<bool>("ClonePage", pageKey, newPageKey).ConfigureAwait(false);
                return true;
            }
            catch { }
            return false;
        }

        public bool ClearPage(string pageKey)
        {
            try
            {
                hubProxy?.Invoke<bool>("ClearPage", pageKey).ConfigureAwait(false);
                return true;
            }
            catch { }
            return false;
        }

        #endregion 페이지 관련

        #region 엘리먼트 관련
        /// <summary>
        /// The hub method receives the action object alone as its argument.
        /// </summary>
        public bool RunAction(string pageKey, JsonObject action)
        {
            try
            {
                hubProxy?.Invoke<bool>("RunAction", action).ConfigureAwait(false);
                return true;
            }
            catch { }
            return false;
        }

        public bool AddElementToPage(string pageKey, ElementInfo element)
        {
            try
            {
                // The whole ElementInfo is sent; DeleteElementFromPage and UpdatePageElement then
                // name the element by elementKey.
                hubProxy?.Invoke<bool>("AddElementToPage", pageKey, element).ConfigureAwait(false);
                return true;
            }
            catch { }
            return false;
        }

        public bool DeleteElementFromPage(string pageKey, string elementKey)
        {
            try
            {
                hubProxy?.Invoke<bool>("DeleteElementFromPage", pageKey, elementKey).ConfigureAwait(false);
                return true;
            }
            catch { }
            return false;
        }

        public bool UpdatePageElement(string pageKey, string elementKey, ElementState state)
        {
            try
            {
                // Sends the new ElementState for the element named by elementKey on that page.
                hubProxy?.Invoke<bool>("UpdatePageElement", pageKey, elementKey, state).ConfigureAwait(false);
                return true;
            }
            catch { }
            return false;
        }
        #endregion 엘리먼트 관련

        #region 문서 관련
        public bool AddDocument(string name, string folderName)
        {
            try
            {
                // A document is named by the name and folderName pair, which SetDocumentFile and
                // DeleteDocument take in the same order.
                hubProxy?.Invoke<bool>("AddDocument", name, folderName).ConfigureAwait(false);
                return true;
            }
            catch { }
            return false;
        }

        public bool SetDocumentFile(string name, string folderName, Guid fileId)
        {
            try
            {
                hubProxy?.Invoke<bool>("SetDocumentFile", name, folderName, fileId).ConfigureAwait(false);
                return true;
            }
            catch { }
            return false;
        }

        public bool DeleteDocument(string name, string folderName)
        {
            try
            {
                hubProxy?.Invoke<bool>("DeleteDocument", name, folderName).ConfigureAwait(false);
                return true;
            }
            catch { }
            return false;
        }

        public bool SetPageElementFiles(string pageKey, string elementKey, Guid fileId, Guid pdfFileId)
        {
            try
            {
                // Both file ids go in one call, in the order fileId then pdfFileId.
                hubProxy?.Invoke<bool>("SetPageElementFiles", pageKey, elementKey, fileId, pdfFileId).ConfigureAwait(false);
                return true;
            }
            catch { }
            return false;
        }
        #endregion 문서 관련
    }
}
