/*
 * Shared enumerations for bounds tests, command feedback, menus, drawing, manipulation,
 * screenshots, taskbar and wallpaper settings, plus the delegate type for bounds-change events.
 */
namespace DravoVo.Utils
{
    public enum BoundingMode
    {
        FullyContains,
        FullyInside,
        PartiallyInside
    }

    public delegate void BoundsChangedEventHandler(object sender, BoundsChangedEventArgs e);

    /// <summary>
    /// None is 0 here, which is also the default of an unset field of this type, so an
    /// uninitialized field reads as no feedback.
    /// </summary>
    public enum CommandFeedback
    {
        None,
        Speech,
        Text
    }

    /// <summary>
    /// None is first and so 0, making no menu the default value.
    /// </summary>
    public enum DesktopMenuType
    {
        None,
        RoundMenu,
        LeftMenu,
        RightMenu,
        IconMenu
    }

    public enum DetectetionStatus
    {
        None,
        InConfidence
    }

    public enum DrawingMode
    {
        None,
        Pen,
        Marker,
        Highlighter,
        Eraser
    }

    public enum DrawingType
    {
        Standard,
        OnlyPens
    }

    public enum ManipulationHandledMode
    {
        Always,
        Never,
        OnChange
    }

    public enum ManipulationScaleMode
    {
        Scale,
        Dimensions
    }

    public enum MenuDirection
    {
        Forward,
        Backward
    }

    public enum PageScreenshotsPosition
    {
        InPagesAndFileManager,
        InPages,
        InFileManager
    }

    public enum TaskbarPosition
    {
        /// <summary>
        /// Unknown is -1 so the four edges keep 0 to 3 and an undetected position never equals an
        /// edge.
        /// </summary>
        Unknown = -1,
        Left = 0,
        Top = 1,
        Right = 2,
        Bottom = 3
    }

    public enum TitleCase
    {
        First,
        All
    }

    public enum WallpaperStyle
    {
        Tiled,
        Centered,
        Stretched
    }
}
