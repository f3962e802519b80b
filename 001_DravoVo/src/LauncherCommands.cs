namespace DravoVo
{
  /// <summary>
  /// Every value is the member name prefixed with Launcher, so none collides with the App or voice
  /// strings.
  /// </summary>
  public static class LauncherCommands
  {
    public const string OpenProgram = "LauncherOpenProgram";
    public const string OpenMetroProgram = "LauncherOpenMetroProgram";
    public const string DrawingWhiteboard = "LauncherDrawingWhiteboard";
    public const string WindowSettingOpen = "LauncherWindowSettingOpen";
    public const string WindowVoiceCommandsOpen = "LauncherWindowVoiceCommandsOpen";
    public const string WindowDocumentsOpen = "LauncherWindowDocumentsOpen";
    public const string WindowTextNoteOpen = "LauncherWindowTextNoteOpen";
    public const string ApplicationExit = "LauncherApplicationExit";
    public const string ShowStartMenu = "LauncherShowStartMenu";
    public const string ShowApplications = "LauncherShowApplications";
    public const string ConnectToMeeting = "LauncherConnectToMeeting";
    public const string ShowScreencasts = "LauncherShowScreencasts";
    public const string OpenSkype = "LauncherOpenSkype";
  }
}
