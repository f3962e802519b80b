namespace DravoVo
{
  /// <summary>
  /// Message names are matched by their string values. Const values are copied into each calling
  /// assembly at compile time, so changing one requires rebuilding every user. Most commands pair a
  /// local name with a ServerOn name whose value differs.
  /// </summary>
  public static class ApplicationCommands
  {
    public const string VersionChanged = "AppVersionChanged";
    public const string StatusChanged = "AppStatusChanged";
    public const string CultureChanged = "AppCultureChanged";
    /// <summary>
    /// The value is AppJoinPlannedMeeting, not the member name; keep it when renaming.
    /// </summary>
    public const string JoinToPlannedMeeting = "AppJoinPlannedMeeting";
    /// <summary>
    /// Unlike most members, this value has no App prefix. Listeners match this exact string.
    /// </summary>
    public const string JoinToMeeting = "JoinToMeeting";
    public const string JoinToOnLinePlannedMeeting = "AppJoinOnLinePlannedMeeting";
    public const string UserEndMeeting = "AppUserEndMeeting";
    public const string PcDescriptionChanged = "AppPcDescriptionChanged";
    public const string SettingsSaved = "AppSettingsSaved";
    public const string LinkCopied = "AppLinkCopied";
    public const string PipeCommand = "AppPipeCommand";
    public const string ModulePropertyChanged = "AppModulePropertyChanged";
    public const string LauncherItemPropertyChanged = "AppLauncherItemPropertyChanged";
    public const string AskUserInputRights = "AppAskUserInputRights";
    public const string ServerOnAskUserInputRights = "AppServerOnAskUserInputRights";
    public const string GiveUserInputRights = "AppGiveUserInputRights";
    public const string ServerOnGiveUserInputRights = "AppServerOnGiveUserInputRights";
    public const string RemoveUserInputRights = "AppRemoveUserInputRights";
    public const string ServerOnRemoveUserInputRights = "AppServerOnRemoveUserInputRights";
    public const string SetInput = "AppSetInput";
    public const string ServerOnSetInput = "AppServerOnSetInput";
    public const string SetKey = "AppSetKey";
    public const string ServerOnSetKey = "AppServerOnSetKey";
    public const string BeforeDeleteDocument = "AppBeforeDeleteDocument";
    public const string DeleteDocument = "AppDeleteDocument";
    public const string BeforeAddDocument = "AppBeforeAddDocument";
    public const string AddDocument = "AppAddDocument";
    public const string RunAction = "AppRunAction";
    public const string SpeechRecognizerInitialized = "AppSpeechRecognizerInitialized";
    public const string SpeechRecognizerStarting = "AppSpeechRecognizerStarting";
    public const string SpeechRecognizerDisposed = "AppSpeechRecognizerDisposed";
    /// <summary>
    /// The value is singular (AppDisconnectUser). Listeners match on the string, not the member
    /// name.
    /// </summary>
    public const string DisconnectUsers = "AppDisconnectUser";
    /// <summary>
    /// The value is AppSetUserCanWrite, singular like DisconnectUsers.
    /// </summary>
    public const string SetUsersCanWrite = "AppSetUserCanWrite";
    public const string DrawingStarted = "AppDrawingStarted";
    public const string PageDraw = "AppPageDraw";
    public const string ServerOnPageDraw = "AppServerOnPageDraw";
    public const string ServerOnRunAction = "AppServerOnRunAction";
    /// <summary>
    /// The value names the calendar service, not the member. Listeners compare the string.
    /// </summary>
    public const string CalendarConfigurationChanged = "AppCalendarServiceUpdated";
    public const string CloseAllMenu = "AppCloseAllMenu";
    public const string ServerSyncWhiteboard = "AppServerSyncWhiteboard";
    public const string ClearPage = "AppClearPage";
    public const string ServerOnClearPage = "AppServerOnClearPage";
    public const string SelectPage = "AppSelectPage";
    public const string ServerOnSelectPage = "AppServerOnSelectPage";
    public const string DeletePage = "AppDeletePage";
    public const string ServerOnDeletePage = "AppServerOnDeletePage";
    public const string SetPageThumb = "AppSetPageThumb";
    public const string ServerOnSetPageThumb = "AppServerOnSetPageThumb";
    /// <summary>
    /// The value differs from the member name: AppAddMagocastToPage.
    /// </summary>
    public const string MagocastStarted = "AppAddMagocastToPage";
    public const string StopMagocast = "AppStopMagocast";
    public const string MagocastStopped = "AppMagocastStopped";
    public const string AddElementToPage = "AppAddElementToPage";
    public const string ServerOnAddElementToPage = "AppServerOnAddElementToPage";
    public const string ServerOnSetPageElementFiles = "AppServerOnSetPageElementFiles";
    public const string DeleteElementFromPage = "AppDeleteElementFromPage";
    public const string ServerOnDeleteElementFromPage = "AppServerOnDeleteElementFromPage";
    public const string ServerOnAddDocument = "AppServerOnAddDocument";
    public const string ServerOnDeleteDocument = "AppServerOnDeleteDocument";
    public const string UpdatePageElement = "AppUpdatePageElement";
    public const string ServerOnUpdatePageElement = "AppServerOnUpdatePageElement";
    public const string ClonePage = "AppClonePage";
    public const string ServerOnClonePage = "AppServerOnClonePage";
    public const string SetPageBackground = "AppSetPageBackground";
    public const string ServerOnSetPageBackground = "AppServerOnSetPageBackground";
    public const string SetPageBackgroundFile = "AppSetPageBackgroundFile";
    public const string ServerOnSetPageBackgroundFile = "AppServerOnSetPageBackgroundFile";
    public const string SetPageGridType = "AppSetPageGridType";
    public const string ServerOnSetPageGridType = "AppServerOnSetPageGridType";
    public const string WhiteboardAddElementFromPath = "AppWhiteboardAddElementFromPath";
    public const string WhiteboardAddElementFromWebImage = "AppWhiteboardAddElementFromWebImage";
    public const string DrawingEnded = "AppDrawingEnded";
    public const string WindowOpened = "AppWindowOpened";
    public const string WindowClosed = "AppWindowClosed";
    public const string IsMagocastAvailableChanged = "AppIsMagocastAvailableChanged";
    public const string OpenDocuments = "AppOpenDocuments";
    public const string MeetingDisposed = "AppMeetingDisposed";
    public const string ShowUsonicMessage = "AppShowUsonicMessage";
    public const string ShowAlertMessage = "AppShowAlertMessage";
    public const string DrawingModeStop = "AppDrawingModeStop";
    public const string DrawingModeStart = "AppDrawingModeStart";
    public const string DrawingClear = "AppDrawingClear";
    public const string ScreencaptureStarted = "AppScreencaptureStarted";
    public const string ScreencaptureEnded = "AppScreencaptureEnded";
    public const string ScreencaptureSaved = "AppScreencaptureSaved";
    /// <summary>
    /// The value spells Screencapture with a lowercase c, as do the Started, Ended and Saved
    /// values.
    /// </summary>
    public const string ScreenCapture = "AppScreencapture";
    /// <summary>
    /// The value is AppPrint, not AppPrintScreen.
    /// </summary>
    public const string PrintScreen = "AppPrint";
    public const string MenuHide = "AppMenuHide";
    public const string MenuShow = "AppMenuShow";
    /// <summary>
    /// The value reverses the word order: AppOpenKeyboard.
    /// </summary>
    public const string KeyboardOpen = "AppOpenKeyboard";
    public const string SpeechRecognizerRestart = "AppSpeechRecognizerRestart";
    public const string SpeechRecognizerUpdateAndRestart = "AppSpeechRecognizerUpdateAndRestart";
    public const string DrawingWhiteboard = "AppDrawingWhiteboard";
    /// <summary>
    /// This is the only value with a hyphen and no App prefix.
    /// </summary>
    public const string CustomLauncherItemCommand = "Custom-LauncherItem";
    public const string CloseCurrentMeeting = "AppCloseCurrentMeeting";
    public const string CloseAllToolsWindow = "AppCloseAllToolsWindow";
    public const string NewPage = "AppNewPage";
    public const string ShowRecapDialog = "AppShowRecapDialog";
    /// <summary>
    /// Member and value share the spelling Launcer, so a rename must change both sides.
    /// </summary>
    public const string LauncerAlwaysVisibleChanged = "AppLauncerAlwaysVisibleChanged";
    public const string DesktopMenuTypeChanged = "AppDesktopMenuTypeChanged";
    public const string MeetingProcessChanged = "AppMeetingProcessChanged";
    public const string ShareMeetingOpen = "AppShareMeetingOpen";
  }
}
