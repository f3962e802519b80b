namespace DravoVo
{
  /// <summary>
  /// Values equal the member names with no prefix. DrawingWhiteboard here differs from
  /// AppDrawingWhiteboard and LauncherDrawingWhiteboard.
  /// </summary>
  public static class VoiceCommands
  {
    public const string WindowSettingOpen = "WindowSettingOpen";
    public const string WindowDocumentsOpen = "WindowDocumentsOpen";
    public const string WindowVoiceCommandsOpen = "WindowVoiceCommandsOpen";
    public const string CursorInMouseMode = "CursorInMouseMode";
    public const string LauncherOpen = "LauncherOpen";
    public const string DrawingPen = "DrawingPen";
    public const string DrawingHighlighter = "DrawingHighlighter";
    public const string DrawingMarker = "DrawingMarker";
    public const string DrawingEraser = "DrawingEraser";
    public const string DrawingClear = "DrawingClear";
    public const string DrawingWhiteboard = "DrawingWhiteboard";
    public const string DrawingCloseWhiteboard = "DrawingCloseWhiteboard";
    /// <summary>
    /// DrawingColor1 to DrawingColor6 are numbered from 1. Nothing here maps them to colors.
    /// </summary>
    public const string DrawingColor1 = "DrawingColor1";
    public const string DrawingColor2 = "DrawingColor2";
    public const string DrawingColor3 = "DrawingColor3";
    public const string DrawingColor4 = "DrawingColor4";
    public const string DrawingColor5 = "DrawingColor5";
    public const string DrawingColor6 = "DrawingColor6";
    public const string ApplicationExit = "ApplicationExit";
    public const string ScreenCapture = "ScreenCapture";
    public const string WindowTextNoteOpen = "WindowTextNoteOpen";
    public const string WindowTextNoteClose = "WindowTextNoteClose";
    public const string WindowTextNoteSave = "WindowTextNoteSave";
    public const string OpenKeyboard = "OpenKeyboard";
    public const string Print = "Print";
    public const string Clipping = "Clipping";
    public const string SearchImage = "SearchImage";
    /// <summary>
    /// Show and Hide are separate commands, not a toggle.
    /// </summary>
    public const string IconsDesktopShow = "IconsDesktopShow";
    public const string IconsDesktopHide = "IconsDesktopHide";
    public const string MenuShow = "MenuShow";
    public const string MenuHide = "MenuHide";
    public const string CreateRecap = "CreateRecap";
    public const string AirServerStart = "AirServerStart";
    public const string AirServerStop = "AirServerStop";
  }
}
