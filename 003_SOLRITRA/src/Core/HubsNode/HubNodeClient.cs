using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Transports;
using Microsoft.AspNet.SignalR.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SOLRITRA.Core.Entities;
using System;
using System.IO.MemoryMappedFiles;
using System.Runtime.CompilerServices;
using System.Threading;

namespace SOLRITRA.Core.HubsNode
{
    public partial class HubNodeClient : IHubNodeClient, IDisposable
    {

        private IHubProxy hubProxy;

        /// <summary>
        ///  Connection CancellationTokenSource
        /// </summary>
        CancellationTokenSource connectionCTS;

        /// <summary>
        /// Live CancellationTokenSource
        /// </summary>
        private CancellationTokenSource liveCTS;

        /// <summary>
        /// Live CancellationToken
        /// </summary>
        private CancellationToken liveToken ;

        public Guid ID { [MethodImpl(MethodImplOptions.NoInlining)] get { return _id; } }

        public string DeviceUniqueId { [MethodImpl(MethodImplOptions.NoInlining)] get { return _deviceUserId; } }
        /// <summary>
        /// This field is static, so every HubNodeClient in the process shares one DeviceUniqueId
        /// while each keeps its own ID.
        /// </summary>
        static string _deviceUserId;
        private readonly Guid _id;
        private readonly HubNodeConnection _connection;

        /// <summary>
        /// 접속 토큰
        /// </summary>
        private MeetingToken meetingToken = null; 

        private bool _IsConnected;
        
        /// <summary>
        /// 서버와 연결 여부 
        /// </summary>
        public bool IsConnected
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return _IsConnected;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set
            {
                // OnDisconnect fires only when _IsConnected changes from true to false,
                // and setting the current value again raises nothing.
                if (_IsConnected != value)
                {
                    _IsConnected = value;
                    // The handler list is read twice, so a handler removed on another thread
                    // between the check and the call can leave a null delegate to invoke.
                    if (!value && OnDisconnect != null)
                        OnDisconnect(this, EventArgs.Empty);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            // liveCTS is assigned nowhere in this class, so Dispose throws NullReferenceException
            // unless it has been created before the call.
            liveCTS.Cancel();
            liveCTS.Dispose();

            // connectionCTS is cancelled before it is disposed so that work still observing its
            // token sees the cancellation; a second Dispose or Disconnect finds null and skips
            // both steps.
            if (connectionCTS != null)
                connectionCTS.Cancel();

            if (connectionCTS != null)
                connectionCTS.Dispose();
            connectionCTS = null;
        }

        /// <summary>
        /// Hub 연결을 끊는다.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Disconnect()
        {
            // Cancelling the connection token source closes the connection (its registration
            // detaches the state handler first, so no reconnect follows); the live token source
            // is left as it is.
            if (connectionCTS != null)
                connectionCTS.Cancel();
            if (connectionCTS != null)
                connectionCTS.Dispose();
            IsConnected = false;
            // Clearing the field makes a repeated Disconnect or a later Dispose a no-op for the
            // connection token source.
            connectionCTS = null;
        }

        #region SignalR Event

        /// <summary>
        /// 연결 해제 시
        /// </summary>
        public event EventHandler OnDisconnect;

        #region ControlCenter

        /// <summary>
        /// 다른 유저 또는 나의 역할을 참가자 그룹에 추가 할 경우 
        /// </summary>
        public event EventHandler<OnAddRoleToUsersEventArgs> OnAddRoleToUsers;

        /// <summary>
        /// 다른 유저 또는 나의 역할을 해제 할 경우 
        /// </summary>
        public event EventHandler<OnRemoveRoleFromUsersEventArgs> OnRemoveRoleFromUsers;

        /// <summary>
        /// 다른 장치의 장치 접속이 변경 될 경우 
        /// </summary>
        public event EventHandler<OnUserConnectEventArgs> OnUserConnect;

        /// <summary>
        /// 다른 장치의 장치 접속 해제 변경 될 경우 
        /// </summary>
        public event EventHandler<OnUserDisconnectEventArgs> OnUserDisconnect;


        /// <summary>
        /// 페이지의 그림이 변경 되었을 경우
        /// </summary>
        public event EventHandler<OnPageDrawEventArgs> OnPageDraw;

        /// <summary>
        /// 페이지 썸네일이 변경 되었을 경우
        /// </summary>
        public event EventHandler<OnSetPageThumbEventArgs> OnSetPageThumb;


        /// <summary>
        /// 페이지 배경 색상 변경
        /// </summary>
        public event EventHandler<OnSetPageBackgroundEventArgs> OnSetPageBackground;

        /// <summary>
        /// 페이지 배경 이미지 파일 변경
        /// </summary>
        public event EventHandler<OnSetPageBackgroundFileEventArgs> OnSetPageBackgroundFile;

        /// <summary>
        /// 페이지 배경 격자 타입 변경
        /// </summary>
        public event EventHandler<OnSetPageGridTypeEventArgs> OnSetPageGridType;

        /// <summary>
        /// 페이지를 선택 할 경우
        /// </summary>
        public event EventHandler<OnSelectPageEventArgs> OnSelectPage;

        /// <summary>
        /// 페이지를 삭제 할 경우
        /// </summary>
        public event EventHandler<OnDeletePageEventArgs> OnDeletePage;

        /// <summary>
        /// 페이지를 모두 지우기 할 경우
        /// </summary>
        public event EventHandler<OnClearPageEventArgs> OnClearPage;

        public event EventHandler<OnClonePageEventArgs> OnClonePage;
        public event EventHandler<OnAddElementToPageEventArgs> OnAddElementToPage;
        public event EventHandler<OnDeleteElementFromPageEventArgs> OnDeleteElementFromPage;
        public event EventHandler<OnUpdatePageElementEventArgs> OnUpdatePageElement;
        public event EventHandler<OnSetPageElementFilesEventArgs> OnSetPageElementFiles;
        public event EventHandler<OnAddDocumentEventArgs> OnAddDocument;
        public event EventHandler<OnSetDocumentFileEventArgs> OnSetDocumentFile;
        public event EventHandler<OnDeleteDocumentEventArgs> OnDeleteDocument;
        public event EventHandler<OnRunActionEventArgs> OnRunAction;
        public event EventHandler<OnAskUserHubInputRightsEventArgs> OnAskUserHubInputRights;
        public event EventHandler<OnGiveUserHubInputRightsEventArgs> OnGiveUserHubInputRights;
        public event EventHandler<OnRemoveUserHubInputRightsEventArgs> OnRemoveUserHubInputRights;
        public event EventHandler<OnSetHubInputEventArgs> OnSetHubInput;
        public event EventHandler<OnSetHubKeyEventArgs> OnSetHubKey;
        public event EventHandler<OnSetWebConferenceStatusEventArgs> OnSetWebConferenceStatus;
        public event EventHandler<OnDisconnectUsersHubEventArgs> OnDisconnectUsersHub;




        #endregion
        #endregion

    }
}
