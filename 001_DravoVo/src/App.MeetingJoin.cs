using DravoVo.License;
using DravoVo.Utils;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using WF = System.Windows.Forms;

namespace DravoVo
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {

        private Task TryJoinToMeetingAsync(ServerConnection serverConnection, bool skipError, Action<ActionResult<Meeting>> onComplete, System.Threading.CancellationToken skipToken, bool doNotOpenWhiteboard)
        {
            // The "JoinToMeeting" command's argument order.
            return ConnectFromServerConnection(serverConnection, doNotOpenWhiteboard, skipToken, skipError, onComplete);
        }

        /// <summary>
        /// Joins the meeting described by serverConnection and reports the outcome through
        /// onComplete, which is invoked on every path with the meeting (null on failure or cancel)
        /// and a readable error (null when cancelled or not attempted). A null serverConnection
        /// only activates the whiteboard.
        /// </summary>
        private async Task ConnectFromServerConnection(
            ServerConnection serverConnection,
            bool doNotOpenWhiteboard,
            System.Threading.CancellationToken skipToken,
            bool skipError,
            Action<ActionResult<Meeting>> onComplete)
        {
            Meeting meeting = null;
            System.Threading.CancellationToken propagateToken = System.Threading.CancellationToken.None;
            string error = null;
            if (serverConnection == null)
            {
                if (!doNotOpenWhiteboard)
                {
                    IsWhiteboardActive = true;
                }
            }
            else
            {
                bool reconnectToSameServer = false;
                ServerConnection currentServerConnection = ApplicationManager.Default.CurrentMeeting?.SharedConnection;
                if (currentServerConnection != null)
                {
                    // The same meeting means both the server URL and the meeting id match; a
                    // different meeting on the same server still takes the full disconnect and
                    // join path.
                    if (currentServerConnection.ServerUrl == serverConnection.ServerUrl && currentServerConnection.MeetingId== serverConnection.MeetingId)
                    {
                        reconnectToSameServer = true;
                    }
                }

                // Rejoining the meeting already held keeps the live connection and only shows the
                // whiteboard, so unsaved work is neither prompted about nor dropped.
                if (reconnectToSameServer)
                {
                    meeting = ApplicationManager.Default.CurrentMeeting;
                    if (!doNotOpenWhiteboard)
                    {
                        IsWhiteboardActive = true;
                    }
                }
                else
                {
                    bool connect = true;
                    // Unsaved data in the current meeting needs a decision before it is torn down.
                    // A dialog result of null means the user backed out, so connect is cleared and
                    // nothing is stopped or joined.
                    if (LayerWindow.CurrentMeetingHasData().Item1)
                    {
                        EndMeetingWindow endMeetingWindow = new EndMeetingWindow();
                        endMeetingWindow.ShowDialog();
                        if (endMeetingWindow.Result.HasValue)
                        {
                            // The chosen yes/no is stored on the outgoing meeting so that stopping
                            // it below can act on the recap choice.
                            ApplicationManager.Default.CurrentMeeting.CreateRecap = endMeetingWindow.Result;
                        }
                        else
                        {
                            connect = false;
                        }
                    }

                    if (connect)
                    {
                        // Any join still in flight is cancelled before a new source replaces it,
                        // so two joins never race to set CurrentMeeting.
                        meetingCTS?.TryCancel();
                        meetingCTS?.Dispose();
                        // The skip token cancels whatever meetingCTS holds when it fires; the
                        // lambda reads the field at that moment, not the source disposed just
                        // above.
                        skipToken.Register(() => meetingCTS.TryCancel());
                        try
                        {
                            // A running manager is stopped so it clears the old meeting; when it
                            // is not running, the stale meeting is cleared here instead. Failures
                            // while stopping are swallowed so the new join is still attempted.
                            if (ClientMeetingManager.Default.IsRunning)
                            {
                                await ClientMeetingManager.Default.StopAsync();
                            }
                            else
                            {
                                ApplicationManager.Default.CurrentMeeting = null;
                            }
                        }
                        catch { }
                        meetingCTS = new System.Threading.CancellationTokenSource();
                        propagateToken = meetingCTS.Token;
                        try
                        {
                            ClientMeetingManager.Default.ServerUrl = serverConnection.ServerUrl;
                            ClientMeetingManager.Default.MeetingId = serverConnection.MeetingId;
                            string nickname = ClientMeetingManager.Default.UserNickname;
                            // An empty nickname falls back to the account username and is written
                            // back, so later joins reuse it.
                            if (string.IsNullOrEmpty(nickname))
                            {
                                nickname = ApplicationManager.Default.Username;
                                ClientMeetingManager.Default.UserNickname = nickname;
                            }
                            bool started = await ClientMeetingManager.Default.StartAndWait(propagateToken);
                            // Cancellation is checked after each await because StartAndWait and
                            // the join can finish after a skip; without it a skipped join could
                            // still install its meeting.
                            propagateToken.ThrowIfCancellationRequested();
                            if (!started)
                            {
                                throw new Exception("Unable to start ClientMeetingManager");
                            }
                            // A moderator PIN, when present, wins over the ordinary PIN.
                            meeting = await ClientMeetingManager.Default.JoinToServerMeeting(nickname, serverConnection.MeetingId, serverConnection.ModeratorPIN ?? serverConnection.PIN);
                            propagateToken.ThrowIfCancellationRequested();

                            // A null meeting means the server refused. The recap flag is cleared
                            // first so dropping the old meeting does not produce a recap, and
                            // LastJoinError carries the server's coded message into the catch
                            // below.
                            if (meeting == null) {
                                if (ApplicationManager.Default.CurrentMeeting != null)
                                {
                                    ApplicationManager.Default.CurrentMeeting.CreateRecap = false;
                                }
                                ApplicationManager.Default.CurrentMeeting = null;
                                throw new Exception(ClientMeetingManager.Default.LastJoinError ?? "Unable to connect to meeting " + serverConnection.MeetingId);
                            }
                            // Participants are cleared before the meeting is published and
                            // synchronized, so the list is rebuilt from the sync rather than
                            // carried over.
                            meeting.Participants.Clear();
                            ApplicationManager.Default.CurrentMeeting = meeting;
                            meeting.TrySynchronizeAsync().Forget();
                            // The source is released once the join succeeds, so a later skip token
                            // finds meetingCTS null and has nothing to cancel.
                            meetingCTS?.Dispose();
                            meetingCTS = null;
                            if (!doNotOpenWhiteboard)
                            {
                                IsWhiteboardActive = true;
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            meeting = null;
                            error = null;
                        }
                        catch (Exception ex)
                        {
                            meeting = null;

                            // Server errors begin with a code and " -", for example "A14 - ...";
                            // only the prefix picks the localized text, and any unknown code falls
                            // through to the generic connect failure.
                            if (ex.Message.StartsWith("A37 -"))
                            {                    
                                error = LanguageDictionary.Default.GetValue("SOLRITRALicenseError");
                            }
                            else
                            {
                                if (ex.Message.StartsWith("A14 -"))
                                {
                                    error = LanguageDictionary.Default.GetValue("MeetingClosedError");
                                }
                                else
                                {
                                    if (ex.Message.StartsWith("L23 -"))
                                    {
                                        error = LanguageDictionary.Default.GetValue("ClientRemoteServerLicenseError");
                                    }
                                    else
                                    {
                                        if (ex.Message.StartsWith("A39 -"))
                                        {
                                            error = LanguageDictionary.Default.GetValue("MeetingMaxUsersReached");
                                        } else
                                        {
                                            error = LanguageDictionary.Default.GetValue("CalendarUnable2Connect");
                                        }                                
                                    }
                                }
                            }
                        }
                        // The propagate token is reset once the attempt is over, whatever the
                        // outcome.
                        propagateToken = System.Threading.CancellationToken.None;
                    }
                }
            }

            // An error is shown only when the caller did not ask to skip it; it is still passed to
            // onComplete either way.
            if (!skipError && !string.IsNullOrEmpty(error))
            {
                PromptDialog.ShowAlert(null, error, null);
            }
            onComplete?.Invoke(new ActionResult<Meeting>() { Result = meeting, Error = error});
        }

#if OTHER_VERSION // another version's students, on client members that exist nowhere; nothing calls it (README)
        /// <summary>
        /// A slave client can never add a student, whatever the manager would otherwise allow.
        /// </summary>
        public bool CanAddStudent()
        {
            var isSlave = ClientMeetingManager.Default.IsSlave;
            var canAdd = ClientMeetingManager.Default.CanAddStudent();
            if (isSlave)
                return false;
            return canAdd;
        }
#endif



#if OTHER_VERSION // another version's launcher and language, resting on what exists nowhere; nothing calls them (README)
        private bool disableLauncherOnClose = false;

        private IntPtr volumeRegister = IntPtr.Zero;


        /// <summary>
        /// Builds the launcher for the given version. Any entry the version does not enable stays
        /// on the default action, which just closes the launcher.
        /// </summary>
        private void InitLauncher(VersionType versionType)
        {
            ResetLauncherProperty();
            Action openAction = () => CloseWindowAsync<LauncherWindow>(forceClose: true).Forget();
            Action openChooseACollectionAction = () => openAction();
            Action openImportVideoAction = () => openAction();
            Action openMeetingsAction = () => openAction();
            Action openWhiteBoardsAction = () => openAction();
            Action openCalibrateAction = () => openAction();
            Action openSettingsAction = () => openAction();
            Action openSharedProgressAction = () => openAction();
            Action openHistoryAction = () => openAction();
            Action openVideoGalleryAction = () => openAction();

            switch (versionType)
            {
                case VersionType.Brainstorm:
                case VersionType.Convene:
                    openChooseACollectionAction = () => OpenWindowAsync<ChooseACollectionWindow>(
                                windowState: WindowState.Maximized,
                                priority: DispatcherPriority.Normal).Forget();
                    openImportVideoAction = () => OpenWindowAsync<ImportVideosWindow>(
                                windowState: WindowState.Maximized,
                                priority: DispatcherPriority.Normal).Forget();
                    openMeetingsAction = () => OpenWindowAsync<MeetingsWindow>(
                                windowState: WindowState.Maximized,
                                priority: DispatcherPriority.Normal).Forget();
                    openWhiteBoardsAction = () => OpenWindowAsync<WhiteboardsWindow>(
                                windowState: WindowState.Maximized,
                                priority: DispatcherPriority.Normal).Forget();
                    if (versionType == VersionType.Brainstorm)
                    {
                        openSettingsAction = () => OpenWindowAsync<SettingsWindow>(
                                    windowState: WindowState.Maximized,
                                    priority: DispatcherPriority.Normal).Forget();
                    }
                    else
                    {
                        openCalibrateAction = () => OpenWindowAsync<CalibrateTableWindow>(
                                    windowState: WindowState.Maximized,
                                    showInTaskBar: true,
                                    priority: DispatcherPriority.Normal).Forget();
                    }
                    break;
                // Unlike the other versions, this calibrate window opens without an explicit
                // dispatcher priority.
                case VersionType.Collaborate:
                    openCalibrateAction = () => OpenWindowAsync<CalibrateTableWindow>(
                                windowState: WindowState.Maximized,
                                showInTaskBar: true).Forget();
                    openSettingsAction = () => OpenWindowAsync<SettingsWindow>(
                                windowState: WindowState.Maximized,
                                priority: DispatcherPriority.Normal).Forget();
                    openSharedProgressAction = () => OpenWindowAsync<SharedProgressWindow>(
                                windowState: WindowState.Maximized,
                                priority: DispatcherPriority.Normal).Forget();
                    // History opens only when it is enabled; otherwise the entry keeps the
                    // close-only default.
                    if (ApplicationManager.Default.EnableHistory)
                        openHistoryAction = () => OpenWindowAsync<SessionsWindow>(
                                windowState: WindowState.Maximized,
                                priority: DispatcherPriority.Normal).Forget();
                    break;
                case VersionType.Create:
                    openChooseACollectionAction = () => OpenWindowAsync<ChooseACollectionWindow>(
                                windowState: WindowState.Maximized,
                                priority: DispatcherPriority.Normal).Forget();
                    openImportVideoAction = () => OpenWindowAsync<ImportVideosWindow>(
                                windowState: WindowState.Maximized,
                                priority: DispatcherPriority.Normal).Forget();
                    openMeetingsAction = () => OpenWindowAsync<MeetingsWindow>(
                                windowState: WindowState.Maximized,
                                priority: DispatcherPriority.Normal).Forget();
                    openWhiteBoardsAction = () => OpenWindowAsync<WhiteboardsWindow>(
                                windowState: WindowState.Maximized,
                                priority: DispatcherPriority.Normal).Forget();
                    openVideoGalleryAction = () => OpenWindowAsync<SettingsWindow>(
                                windowState: WindowState.Maximized,
                                priority: DispatcherPriority.Normal).Forget();
                    break;
            }

            // COLORMODE is a one-shot request. It saves a display group for the primary screen
            // with a single profile, then clears the flag so later launches only load it as the
            // current mode.
            if (ApplicationManager.Default.COLORMODE)
            {
                DisplayGroup displayGroup = new DisplayGroup(false, System.Windows.Forms.Screen.PrimaryScreen.DeviceName);

                DisplayColorModeProfile colorMode = new DisplayColorModeProfile();
                colorMode.Name = ApplicationManager.Default.COLORMODE_PROFILE;

                displayGroup.ColorModes.Add(colorMode);



                // A missing scheme image falls back to the Light scheme for both the application
                // and the board.
                if (ApplicationManager.Default.ColorModeAppSchemeImg == null)
                    colorMode.ApplicationSchemeImg = ApplicationManager.Default.ConvertTo(Utils.Extensions.ApplicationScheme.Light);
                else colorMode.ApplicationSchemeImg = ApplicationManager.Default.ColorModeAppSchemeImg;

                if (ApplicationManager.Default.ColorModeBoardSchemeImg == null)
                { 
                    colorMode.BoardSchemeImg = ApplicationManager.Default.ConvertTo(Utils.Extensions.BoardScheme.Light);
                }
                else {
                    colorMode.BoardSchemeImg = ApplicationManager.Default.ColorModeBoardSchemeImg;

                    // Video element overrides are collected only when a custom board scheme image
                    // exists; each is added only if the lookup returns a boardSchemeObject.
                    if (ApplicationManager.Default.getBoardSchemeElement("WhiteboardVideoElement") is boardSchemeObject) {
                        boardSchemeObject boardSchemeVideoElement = (boardSchemeObject)ApplicationManager.Default.getBoardSchemeElement("WhiteboardVideoElement");
                        colorMode.boardSchemeObjects.Add(boardSchemeVideoElement);
                    }

                    if (ApplicationManager.Default.getBoardSchemeElement("WhiteboardVideoWebElement") is boardSchemeObject)
                    {
                        boardSchemeObject boardSchemeVideoElement = (boardSchemeObject)ApplicationManager.Default.getBoardSchemeElement("WhiteboardVideoWebElement");
                        colorMode.boardSchemeObjects.Add(boardSchemeVideoElement);
                    }
                    
                   
                }

                // Only the first display path is used, which assumes at least one display is
                // reported.
                WindowsDisplayAPI.DisplayConfig.PathInfo pathInfo = WindowsDisplayAPI.DisplayConfig.PathInfo.getDisplaysInfo()[0];

                colorMode.PathInfo = pathInfo;


                ApplicationManager.Default.SaveDisplayGroup(displayGroup);

                ApplicationManager.Default.COLORMODE = false;

                ApplicationManager.Default.SetcurrentColorMode(true);

                LayerWindow.CloseLayerIfIsOpen();

            }
            else ApplicationManager.Default.SetcurrentColorMode(false);

            // The start page is modal, so the launcher is built only after it closes.
            // disableLauncherOnClose stays true while building and is cleared only on the
            // auto-hide path.
            new StartPage().ShowDialog();
            disableLauncherOnClose = true;
            try
            {
                LauncherWindow launcherWindow = new LauncherWindow(versionType,
                    () => ApplicationManager.Default.CurrentMeeting?.Convert(),
                    () => new HomeWindow(),
                    openChooseACollectionAction,
                    openImportVideoAction,
                    openMeetingsAction,
                    openWhiteBoardsAction,
                    openCalibrateAction,
                    openSettingsAction,
                    openSharedProgressAction,
                    openHistoryAction,
                    myComputerAction: () => System.Diagnostics.Process.Start("explorer.exe", ClassroomTeamworksFolder.ToPath()),
                    autoHide: false,
                    displayValidationError: false,
                    openVideoGalleryAction: openVideoGalleryAction);
                currentLauncherProperty = launcherWindow.LauncherTypeProperty;
                // Brainstorm, or the always-visible setting, opens the launcher directly and skips
                // the version detection hooks and the upload queue setup below.
                if (versionType == VersionType.Brainstorm || ApplicationManager.Default.LauncerAlwaysVisible)
                {
                    OpenWindowAsync(launcherWindow, WindowState.Normal, null, DispatcherPriority.Input).Forget();
                    return;
                }
                else
                {
                    // When a manager detects a version, the launcher state is reset and the window
                    // toggled: closed if it is available, opened otherwise.
                    Action<VersionType> onVersionTypeDetected = (vType) =>
                    {
                        ResetLauncherProperty();
                        if (IsLauncherAvailable)
                        {
                            CloseWindowAsync<LauncherWindow>(priority: DispatcherPriority.Input).Forget();
                        }
                        else
                        {
                            OpenWindowAsync<LauncherWindow>(priority: DispatcherPriority.Input).Forget();
                        }
                    };
                    // Cloud gallery detection is hooked for every version except Collaborate and
                    // Brainstorm, and class detection for every version except Convene and
                    // Brainstorm. A null handler clears any earlier hook.
                    if (versionType != VersionType.Collaborate && versionType != VersionType.Brainstorm)
                    {
                        ApplicationManager.Default.CloudGalleryManager.OnVersionDetected = onVersionTypeDetected;
                    }
                    else
                    {
                        ApplicationManager.Default.CloudGalleryManager.OnVersionDetected = null;
                    }
                    if (versionType != VersionType.Convene && versionType != VersionType.Brainstorm)
                    {
                        ApplicationManager.Default.ClassManager.OnVersionDetected = onVersionTypeDetected;
                    }
                    else
                    {
                        ApplicationManager.Default.ClassManager.OnVersionDetected = null;
                    }
                    disableLauncherOnClose = false;
                    ApplicationManager.Default.ForceToUpdateLicenseCount();
                    UploadQueue.Start();
                    UploadQueue.ObserveItemsFromCollectionContentViewModel();
                    UploadQueue.ObserveItemsFromSearchContentRepository();
                    UploadQueue.ObserveItemsFromClassContentManager();
                    OpenWindowAsync<LauncherWindow>(priority: DispatcherPriority.Input).Forget();
                }
            }
            catch (Exception ex) { }
        }

        string launcherVisibility;

        public void ResetLauncherProperty()
        {
            currentLauncherProperty = null;
            launcherVisibility = null;
        }

        #region Initialize

        /// <summary>
        /// Applies the configured language. An open EditUserWindow is closed and reopened so it
        /// picks up the new strings; returns true only in that case.
        /// </summary>
        public async Task<bool> InitiateUILanguage()
        {
            LanguageDictionary.Default.Language = ApplicationManager.Default.Language;
            var editUserWindow = Application.Current.Windows.OfType<EditUserWindow>().FirstOrDefault();
            if (editUserWindow != null)
            {
                await editUserWindow.CloseAsync();
                await new EditUserWindow(ApplicationManager.Default.CurrentUser).OpenAsync();
                return true;
            }
            return false;
        }

        #endregion
#endif
    }


}
