/*
 * Exposes hub events through accessors that attach and detach handlers on private delegate fields,
 * and sends client operations to the hub proxy. AddUserHub and RemoveUserHub start a hub
 * invocation and report only whether starting it threw. TryGetLocalFileAsync works in three steps.
 * If the first stored meeting has a BaseHub, it first synchronizes from the central hub. It then
 * looks up the file record together with its meeting. Finally it downloads the file bytes over
 * HTTP from that meeting's ASP node.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using SOLRITRA.Core.Entities;
using SOLRITRA.Core.Utils;

namespace SOLRITRA.Core.HubsNode
{
    public partial class HubNodeClient : IHubNodeClient, IDisposable
    {
        /// <summary>
        /// Each accessor below combines or removes handlers on its own backing delegate field with
        /// += and -=, so subscribers are stored in that field and any raising code reads the same
        /// field.
        /// </summary>
        public event EventHandler<OnClonePageEventArgs> OnClonePage
        {
            add { bhz += value; }
            remove { bhz -= value; }
        }

        public event EventHandler<OnAddElementToPageEventArgs> OnAddElementToPage
        {
            add { bia += value; }
            remove { bia -= value; }
        }

        public event EventHandler<OnDeleteElementFromPageEventArgs> OnDeleteElementFromPage
        {
            add { bib += value; }
            remove { bib -= value; }
        }

        public event EventHandler<OnUpdatePageElementEventArgs> OnUpdatePageElement
        {
            add { bic += value; }
            remove { bic -= value; }
        }

        public event EventHandler<OnSetPageElementFilesEventArgs> OnSetPageElementFiles
        {
            add { bid += value; }
            remove { bid -= value; }
        }

        public event EventHandler<OnAddDocumentEventArgs> OnAddDocument
        {
            add { bie += value; }
            remove { bie -= value; }
        }

        public event EventHandler<OnSetDocumentFileEventArgs> OnSetDocumentFile
        {
            add { bif += value; }
            remove { bif -= value; }
        }

        public event EventHandler<OnDeleteDocumentEventArgs> OnDeleteDocument
        {
            add { big += value; }
            remove { big -= value; }
        }

        public event EventHandler<OnRunActionEventArgs> OnRunAction
        {
            add { bih += value; }
            remove { bih -= value; }
        }

        public event EventHandler<OnAskUserHubInputRightsEventArgs> OnAskUserHubInputRights
        {
            add { bii += value; }
            remove { bii -= value; }
        }

        public event EventHandler<OnGiveUserHubInputRightsEventArgs> OnGiveUserHubInputRights
        {
            add { bij += value; }
            remove { bij -= value; }
        }

        public event EventHandler<OnRemoveUserHubInputRightsEventArgs> OnRemoveUserHubInputRights
        {
            add { bik += value; }
            remove { bik -= value; }
        }

        public event EventHandler<OnSetHubInputEventArgs> OnSetHubInput
        {
            add { bil += value; }
            remove { bil -= value; }
        }

        public event EventHandler<OnSetHubKeyEventArgs> OnSetHubKey
        {
            add { bim += value; }
            remove { bim -= value; }
        }

        /// <summary>
        /// Unlike the other events, this one uses the non-generic EventHandler, so subscribers
        /// receive plain EventArgs.
        /// </summary>
        public event EventHandler IsConnectedChanged
        {
            add { bin += value; }
            remove { bin -= value; }
        }

        public event EventHandler<OnSetWebConferenceStatusEventArgs> OnSetWebConferenceStatus
        {
            add { bio += value; }
            remove { bio -= value; }
        }

        public event EventHandler<OnDisconnectUsersHubEventArgs> OnDisconnectUsersHub
        {
            add { bip += value; }
            remove { bip -= value; }
        }

        /// <summary>
        /// NoInlining stops the JIT from inlining this method into callers.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool AddUserHub(MeetingUser user, string connectionId, string ipAddress)
        {
            try
            {
                // The returned task is not awaited, so the hub's bool answer is never read. The
                // method returns true when hubProxy is null or when Invoke returns without
                // throwing synchronously.
                hubProxy?.Invoke<bool>(nameof(AddUserHub), user, connectionId, ipAddress).ConfigureAwait(false);
            }
            catch
            {
                return false;
            }

            return true;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool RemoveUserHub(string connectionId)
        {
            try
            {
                // This follows the same pattern as AddUserHub: true unless Invoke throws before
                // returning its task.
                hubProxy?.Invoke<bool>(nameof(RemoveUserHub), connectionId).ConfigureAwait(false);
            }
            catch
            {
                return false;
            }

            return true;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public async Task<Tuple<MeetingFileServerInfo, byte[]>> TryGetLocalFileAsync(Guid fileId)
        {
            // Only the first meeting row decides whether central-hub synchronization runs; a null
            // or empty BaseHub skips it.
            var meeting = dbmeetingServerInfoModel.Meetings.FirstOrDefault();

            if (meeting.BaseHub != null && meeting.BaseHub != "")
            {
                // Synchronization is awaited before the file query below, so the query runs only
                // after it completes.
                await SynchronizeFromCentralHubAsync(fileId.ToString());
            }

            // AsNoTracking reads the row without change tracking. Include loads DbMeeting in the
            // same query, so the node, port and BaseHub checks below use the joined meeting.
            var file = dbmeetingServerInfoModel.MeetingFiles
                .AsNoTracking()
                .Include(x => x.DbMeeting)
                .FirstOrDefault(c => c.FileId == fileId);

            // Null means there is no record for this fileId, or the file's own meeting has no
            // BaseHub; no HTTP request is made in either case.
            if (file == null || file.DbMeeting.BaseHub == "" || file.DbMeeting.BaseHub == null)
                return null;

            // Null ports in the stored meeting become 0 in this server description.
            var entityServer = new SOLRITRA.Core.Entities.MeetingServerInfo
            {
                AspNode = file.DbMeeting.AspNode,
                AspPort = file.DbMeeting.AspPort ?? 0,
                GatewayNode = file.DbMeeting.GatewayNode,
                GatewayPort = file.DbMeeting.GatewayPort ?? 0,
                HubNode = file.DbMeeting.HubNode,
                HubPort = file.DbMeeting.HubPort ?? 0,
            };

            var httpClient = Core.Utils.WebApiService.Instance(entityServer.AspNode, entityServer.AspPort, Core.Utils.ApiType.Asp);

            // The query carries the file's GUID, for example FileID=<guid>, appended to the
            // DownloadFiles path.
            var queryString = String.Format($"FileID={file.FileId}");

            var res = await httpClient.GetAsync("/api/Hub/DownloadFiles?" + queryString);
            // A non-success status throws HttpRequestException here, so callers get an exception
            // rather than null for a failed download.
            res.EnsureSuccessStatusCode();

            var bytes = await res.Content.ReadAsByteArrayAsync();

            // The result pairs the ASP node and port that served the download with the raw file
            // bytes.
            var entity = new Tuple<MeetingFileServerInfo, byte[]>(new MeetingFileServerInfo()
            {
                Node = file.DbMeeting.AspNode,
                Port = (int)file.DbMeeting.AspPort,
            }, bytes);

            return entity;
        }
    }
}
