using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using DravoVo.Utils;
using File = System.IO.File;
using FileUtils = DravoVo.Utils.FileUtils;

namespace DravoVo
{
    /// <summary>
    /// Interaction logic for ConnectToMeetingWindow.xaml
    /// </summary>
    public partial class ConnectToMeetingWindow : BaseWindow
    {
        private bool userClosed;
        private CancellationTokenSource connectCTS, findCTS;
        private int lastFindIndex;
        private ServerConnection startConnection;
        private int cameraIndex, maxCameraIndex;
        private List<string> historyList;

        public ConnectToMeetingWindow()
        {
            InitializeComponent();
            Title = string.Format("{0} - {1}", (App.Current.OwnerCustomizations as OwnerCustomizations)?.AppName, LanguageDictionary.Default.GetValue("ConnectMeetingTitle"));
            this.MakeDragging(null);
        }

        public ConnectToMeetingWindow(ServerConnection connection) : this()
        {
            startConnection = connection;
        }

        protected override void OnLoaded()
        {
            base.OnLoaded();
            TouchUtils.MousePointerDevice.RegisterEvents(this);
            CenterToMainScreen(0);
            ApplicationManager.Default.PropertyChanged += ApplicationManager_PropertyChanged;
            ClientAppsCnt.Visibility = App.Current.IsClient && this.IsModal() ? Visibility.Visible : Visibility.Collapsed;
            ReadHistoryList();
            // Adds the local address on every load, after the stored history has been read.
            AddItemToHistoryList("http://127.0.0.1:8033");
            // Binds to a copy of the list, so later changes to historyList do not reach the combo
            // box until it is rebound.
            ServerUrl.ItemsSource = historyList?.ToList<object>();

#if OTHER_VERSION // another version's smart meeting service: SmartServiceUrl and SmartMeetingServiceAddress exist nowhere and nothing reads them (README)
            if (string.IsNullOrEmpty(ClientMeetingManager.Default.SmartServiceUrl))
                ClientMeetingManager.Default.SetSmartServiceUrl(ApplicationManager.Default.SmartMeetingServiceAddress);
#endif

            if (startConnection != null)
            {
                ClientMeetingManager.Default.ServerUrl = startConnection.ServerUrl;
                ClientMeetingManager.Default.MeetingId = startConnection.MeetingId;
                PIN.SetPassword(startConnection.PIN);
                // With a connection passed to the constructor, joining starts as soon as the
                // window loads and needs no click.
                ConnectAsync(startConnection.ServerUrl, startConnection.MeetingId, startConnection.PIN).Forget(true);
            }
            else
            {
                if (string.IsNullOrEmpty(ClientMeetingManager.Default.ServerUrl))
                    ClientMeetingManager.Default.ServerUrl = "http://127.0.0.1:8033";
                PIN.Focus();
            }

            // Limits the webcam QR scanner to Win32 platform ids and respects the DisableWebCam
            // setting.
            if (Environment.OSVersion.Platform <= PlatformID.Win32NT && !ApplicationManager.Default.DisableWebCam)
            {
                var control = new QrWebCamControl();
                control.DevicesInitialized += QrWebCamControl_DevicesInitialized;
                control.QrDecoded += QrWebCamControl_QrDecoded;
                // Sizes the container to the camera's capture height before the control is
                // attached.
                CamContainer.Height = control.cameraControl.Resolution.Height;
                CamContainer.Child = control;
            }

            Action<string> showMessage = delegate (string message) { ShowMessageDlg(message); };
            Messenger.Default.RegisterAction(this, "AppShowUsonicMessage", new Action<string>(message => showMessage(message)));

            if (this.IsModal())
                Closing += StopClosing;
#if OTHER_VERSION // App.AllowDisconnect exists nowhere and nothing reads it (README)
            App.Current.AllowDisconnect = true;
#endif
        }

        protected override void OnUnloaded()
        {
            base.OnUnloaded();
            Closing -= StopClosing;
            ApplicationManager.Default.PropertyChanged -= ApplicationManager_PropertyChanged;

            // Cancels any running hub search and connection attempt before releasing their
            // sources. The fields are cleared so later code cannot touch disposed sources.
            findCTS?.TryCancel();
            findCTS?.Dispose();
            findCTS = null;

            connectCTS?.TryCancel();
            connectCTS?.Dispose();
            connectCTS = null;

            // When this process hosts the meeting and the window goes away without having joined
            // another (the current meeting is still the local one), the client reconnects to its
            // own local server.
            if (ServerMeetingManager.Default.IsRunning && ApplicationManager.Default.CurrentMeeting.IsLocal)
                ClientMeetingManager.Default.CloseRemoteMeeting(false).Forget(true);

#if OTHER_VERSION // App.AllowDisconnect exists nowhere and nothing reads it (README)
            App.Current.AllowDisconnect = false;
#endif
        }

        protected override void OnSizeChanged(SizeChangedEventArgs e)
        {
            base.OnSizeChanged(e);
            if (!this.IsModal())
                return;
            // Keeps a modal window centred while its content resizes: half of each size change
            // goes up or left. For example, growing from 400 to 600 pixels tall moves Top up by
            // 100.
            Top = Top - (e.NewSize.Height - e.PreviousSize.Height) / 2;
            Left = Left - (e.NewSize.Width - e.PreviousSize.Width) / 2;
        }

        private void QrWebCamControl_DevicesInitialized(object sender, int deviceCount)
        {
            CamContainer.Visibility = deviceCount > 0 ? Visibility.Visible : Visibility.Collapsed;
            // A device count of zero gives -1, so the switch stays hidden. It is shown only when
            // at least two cameras exist.
            maxCameraIndex = deviceCount - 1;
            CameraSwitch.Visibility = maxCameraIndex > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void QrWebCamControl_QrDecoded(object sender, string e)
        {
            // A QR code decoded while the window is closing is ignored rather than starting a new
            // connection.
            if (isClosing)
                return;
            ConnectToServerAsync(e.ToUri()).Forget(true);
        }

        private void StopClosing(object sender, CancelEventArgs e)
        {
            // A modal window may close only after userClosed is set. Any other close request, such
            // as Alt+F4, is cancelled.
            e.Cancel = !userClosed;
        }

#if OTHER_VERSION // other versions' handlers: CheckPin, ConnectToServerAsync with four arguments, WaitingWindow, SignIn, SOLRITRAClient, CreateMeetingAsync, ... exist nowhere (README)
        private async void ButtonConnect_Click(object sender, RoutedEventArgs e)
        {
            if (!sender.CheckAccess())
                return;

            var connection = new ServerConnection
            {
                ServerUrl = ServerUrl.Text,
                MeetingId = MeetingId.Text,
                PIN = PIN.GetPassword(),
            };
            // CheckPin can rewrite or reject the PIN. A rejected PIN stops the attempt before the
            // toolbar is suppressed.
            var pin = connection.PIN;
            if (!CheckPin(ref pin))
                return;
            connection.PIN = pin;

            // A non-modal window hides the toolbar during the attempt and restores it only on
            // failure. On success a waiting window takes over.
            if (!this.IsModal())
                App.Current.SuppressToolbar = true;

            if (await ConnectToServerAsync(connection.ServerUrl, UserNickname.Text, connection.MeetingId, connection.PIN))
            {
                if (!this.IsModal())
                    App.Current.Dispatcher.Invoke(() => waitingWindow = new WaitingWindow());
            }
            else
            {
                if (!this.IsModal())
                    App.Current.SuppressToolbar = false;
            }
        }

        private async void ButtonSOLRITRAAccount_Click(object sender, RoutedEventArgs e)
        {
            if (!sender.CheckAccess())
                return;
            await TrySOLRITRASignIn(Handle);
        }

        private async void ButtonShareMeeting_Click(object sender, RoutedEventArgs e)
        {
            if (!sender.CheckAccess())
                return;

            await SignIn(Handle);
            if (SOLRITRAClient?.IsSignedIn != true)
                return;
            await ClientMeetingManager.Default.CreateMeetingAsync(string.Empty, SOLRITRAClient.Account.Id, ClientMeetingManager.Default.UserNickname);

            ApplicationManager.Default.ClientId = ClientMeetingManager.Default.CurrentClientId;
            App.Current.CreateRestServer(ClientMeetingManager.Default.CurrentClientId.ToString());
            SendMeetingInfo(this,true);
        }

        private async void ButtonConnectToLocal_Click(object sender, RoutedEventArgs e)
        {
            if (!sender.CheckAccess())
                return;
            MMeetingInfo demo = await ClientMeetingManager.Default.CreateMeetingAsync();
            demo.Password = TimeBasedOneTimePassword.GenerateOTPCode(demo.SecretKey);

            // The same value is assigned to both the client manager and the application manager.
            ApplicationManager.Default.ClientId = ClientMeetingManager.Default.CurrentClientId = demo.TimerOffset;

            // Not awaited, so the input-mode and slide switches below run while the connection is
            // still in progress.
            _ = ConnectToServerAsync("http://127.0.0.1:8033", UserNickname.Text, demo.MeetingId, demo.Password);
            if (MeetingManager.Active != ApplicationManager.Default.InputMode)
                App.Current.SwichToRemoteReceiver(); 
            App.Current.SwitchToFirstSlide();
        }

        private async void ButtonUltrasonic_Click(object sender, RoutedEventArgs e)
        {
            if (!sender.CheckAccess())
                return;
            await App.Current.StartDoSomething();
        }

#endif
        private void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            // Guards against a second close request while closing is already under way.
            if (isClosing || userClosed)
                return;
            // The close is the user's, so StopClosing lets a modal dialog close (cancelled).
            userClosed = true;
            ResetExternalReferences();
            Close();
        }

#if OTHER_VERSION // another version's camera switch (cameraWebControl exists nowhere); the switch runs OnCameraDeviceClick (ConnectToMeetingWindow.CameraSwitch)
        private void CameraSwitch_Click(object sender, RoutedEventArgs e)
        {
            if (!sender.CheckAccess())
                return;

            // Cycles through cameras and wraps to 0 after the last one. With three devices,
            // maxCameraIndex is 2 and the sequence runs 0, 1, 2, 0.
            cameraIndex = cameraIndex >= maxCameraIndex ? 0 : ++cameraIndex;
            cameraWebControl?.Dispatcher.Invoke(() => cameraWebControl.StartCaptureFrom(cameraIndex));
        }

#endif
#if OTHER_VERSION // another version's stop of the search; the stop button runs StopFindButton_Click (ConnectToMeetingWindow.ServerSearch)
        private void StopSearchMeetingButton_Click(object sender, RoutedEventArgs e)
        {
            if (!sender.CheckAccess())
                return;

            if (isClosing || userClosed)
                return;
            findCTS.TryCancel();
        }

#endif
        private static async Task<bool> TryCheckHubAvailability(IPAddress hubIP, int hubPort, CancellationToken token)
        {
            using (var tcpClient = new TcpClient())
            {
                try
                {
                    // The token is not passed here, so cancelling does not interrupt a pending
                    // connect. Any connect exception means the hub is reported unavailable.
                    await tcpClient.ConnectAsync(hubIP, hubPort);
                }
                catch
                {
                    return false;
                }

                return true;
            }
        }

        private void ReadHistoryList()
        {
            try
            {
                string json = null;

                var path = JsonFilePath;
                if (File.Exists(path))
                {
                    json = FileUtils.ReadAllText(path);
                    historyList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(json);
                }
            }
            catch
            {
                // An unreadable or malformed history file is ignored. The finally block still
                // supplies an empty list.
                return;
            }
            finally
            {
                if (historyList == null)
                    historyList = new List<string>();
            }
        }
    }
}
