/*
 * Implements a meeting client as a startable module that connects to the configured server. Start
 * parses ServerUrl once, publishes a join delegate bound to that address and then blocks until the
 * module token is cancelled or the joined server disconnects. While that delegate is non-null,
 * joins can run; it is cleared when Start exits. A power suspend cancels the running process
 * token. A single shared instance is exposed through a resettable lazy, and the bindable
 * properties raise change notifications only when their value actually changes.
 */
using Microsoft.AspNet.SignalR.Client;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Win32;
using Newtonsoft.Json;
using DravoVo.UserControls;
using System;
using System.Collections.ObjectModel;
using System.IO.Compression;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.UI;
using System.Windows;

namespace DravoVo.Utils
{
    #region Server classes

    #region Server Manager

    /// <summary>
    /// A meeting client.
    /// </summary>
    public partial class ClientMeetingManager : StartableModuleBase
    {
        protected override void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            // The mode is recorded on every event, even when not suspending or not started.
            this.powerMode = e.Mode;
            if (e.Mode == PowerModes.Suspend && IsStarted)
            {
                AddLogDataAsync(LanguageDictionary.Default.GetValue("LoggerSystemSuspended"), LogType.Alert);
                // Each use copies the field into a local first, so the null check and the call act
                // on the same object. Cancellation comes before disposal.
                var cts = this.processCancellationToken;
                if (cts != null)
                {
                    cts.TryCancel();
                }
                var source = this.processCancellationToken;
                if (source != null)
                {
                    source.Dispose();
                }
            }
        }
        /// <summary>
        /// Describes one file by id, name, byte length and the unique id of the user it belongs to.
        /// </summary>
        private class MeetingFileInfo
        {
            public Guid FileId { get; set; }
            public string Name { get; set; }
            public long Length { get; set; }
            public string UserUniqueId { get; set; }
        }
        #region Privates

        /// <summary>
        /// Holds a value only while Start is running and is reset to null in its finally block. Its
        /// arguments are user name, meeting id and password, which it passes on to JoinMeeting
        /// reordered as meeting id, password, user name.
        /// </summary>
        private Func<string, string, string, Task<Meeting>> internalJoinToServerMeeting;

        private ObservableCollection<MeetingUser> _Users = new ObservableCollection<MeetingUser>();
        /// <summary>
        /// Meeting Users
        /// </summary>
        [JsonIgnore]
        public ObservableCollection<MeetingUser> Users => _Users;


        /// <summary>
        /// Client initialize function
        /// </summary>
        /// <param name="token"></param>
        /// <param name="moduleStarted"></param>
        protected override void Start(CancellationToken token, Observable<bool> moduleStarted)
        {
            // An already cancelled token returns here before logging, so moduleStarted is never
            // set to true.
            if (token.IsCancellationRequested) return;
            try
            {
                AddLogDataAsync(LanguageDictionary.Default.GetValue("LoggerClientStarted"));
                Uri uri = null;
                // The uri is computed once per Start and captured by every later join.
                RunInContext(() =>
                {
                    uri = Converter.ToUri(ServerUrl);
                    this.IsConnected = false;
                });


                var processAre = new AutoResetEvent(false);
                // Cancelling the module token wakes the waiting thread, the same way a server
                // disconnect does.
                token.Register(() => processAre.Set());

                Action serverDisconnected = null;
                internalJoinToServerMeeting = async (userName, meetingId, password) =>
                {
                    // The disconnect callback is created on the first join and reused afterwards,
                    // so every join signals the same event.
                    var onServerDisconnected = serverDisconnected ?? (serverDisconnected = () => processAre.Set());
                    meetingServerUrl = uri.ToString();
                    return await this.JoinMeeting(meetingId, password, userName, token, onServerDisconnected).ConfigureAwait(false);
                };

                // Raised only after the join delegate exists, so anything waiting on it can join
                // right away.
                moduleStarted.Value = true;

                // Blocks the Start thread until cancellation or a server disconnect sets the
                // event.
                processAre.WaitOne();

                // A wake-up without cancellation means the server disconnected, which is logged as
                // an error.
                if (!token.IsCancellationRequested)
                    AddLogDataAsync(LanguageDictionary.Default.GetValue("LoggerClientExited"), LogType.Error);
            }
            finally
            {
                internalJoinToServerMeeting = null;
            }
        }

        /// <summary>
        /// Default instance of ClientMeetingManager
        /// </summary>
        public static ClientMeetingManager Default => defaultInstance.Value;
        /// <summary>
        /// With PublicationOnly, racing first accesses may each build an instance, but only one is
        /// stored and returned to all of them.
        /// </summary>
        private static readonly ResetLazy<ClientMeetingManager> defaultInstance = new ResetLazy<ClientMeetingManager>(() => new ClientMeetingManager(), LazyThreadSafetyMode.PublicationOnly);

        /// <summary>
        /// Forces the instance to be recreated
        /// </summary>
        public static void Revitalize()
        {
            if (defaultInstance.IsValueCreated)
            {
                // After a reset, the next read of Default constructs a fresh instance.
                defaultInstance.Reset();
            }
        }
        /// <summary>
        /// Returns true if Default was created
        /// </summary>
        public static bool IsDefaultCreated()
        {
            return defaultInstance.IsValueCreated;
        }

        /// <summary>
        /// Holds last error message while connecting to meeting.
        /// </summary>
        [JsonIgnore]
        public string LastJoinError { get; private set; }

        private string userMeetingQuoteErrorFormat;
        private string meetingQuoteErrorFormat;
        private string meetingErrorFileFormat;
        #endregion

        /// <summary>
        /// Gets a value indicating the server is running on or not.
        /// </summary>
        [JsonIgnore]
        public bool IsConnected
        {
            get => _IsConnected;
            private set
            {
                // Assigning the current value returns early, so OnPropertyChanged fires only on a
                // real change. The other properties below follow the same pattern.
                if (_IsConnected == value) return;
                _IsConnected = value;
                OnPropertyChanged();
            }
        }
        private bool _IsConnected;

        /// <summary>
        /// Notifies the wpf side to reflect the server meeting's AllClientsInWriterMode
        /// property.
        /// </summary>
        [JsonIgnore]
        public bool AllClientsInWriterMode
        {
            get => _AllClientsInWriterMode;
            set
            {
                if (_AllClientsInWriterMode == value) return;
                _AllClientsInWriterMode = value;
                OnPropertyChanged();
            }
        }
        private bool _AllClientsInWriterMode;

        /// <summary>
        /// Gets or sets server url to start connection.
        /// </summary>
        public string ServerUrl
        {
            get => _serverUrl;
            set
            {
                // String comparison here is ordinal, so a value that differs only in case still
                // counts as a change and raises a notification.
                if (_serverUrl == value) return;
                _serverUrl = value;
                OnPropertyChanged();
            }
        }
        private string _serverUrl;

        /// <summary>
        /// Gets or sets the meeting identifier to connect the server.
        /// </summary>
        public string MeetingId
        {
            get => _meetingId;
            set
            {
                if (_meetingId == value) return;
                _meetingId = value;
                OnPropertyChanged();
            }
        }
        private string _meetingId;

        /// <summary>
        /// Gets or sets nickname of the client to connect the server.
        /// </summary>
        public string UserNickname
        {
            get => _userNickname;
            set
            {
                if (_userNickname == value) return;
                _userNickname = value;
                OnPropertyChanged();
            }
        }
        private string _userNickname;
        [JsonIgnore]
        public override bool AutoStart
        {
            // Always reports false and ignores assignments, so this module never starts
            // automatically and must be started explicitly.
            get => false;
            set { }
        }
        private string maxUploadMessageFormat;
        private string totalUploadExceededMessageFormat;
        private string uploadErrorMessageFormat;
    }
    #endregion
    #endregion
}
