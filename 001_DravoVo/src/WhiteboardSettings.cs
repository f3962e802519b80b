/*
 * Declares whiteboard drawing types: enums for input kind, highlighter variant, color scheme, step
 * direction and background style, and two holders for the current drawing mode and background.
 * WhiteboardSettings and DrawingProperties are empty.
 */
using System;

namespace DravoVo
{
    public class WhiteboardSettings
    {

    }

    public class DrawingProperties
    {

    }

    public enum DrawingType
    {
        MOUSE,
        PHYSICAL_PEN,
        TOUCH,
        ERASE,
        NONE,
    }

    public enum DrawingSubType
    {
        NORMAL,
        HIGHLIGHTER,
        OBSCURING_HIGHLIGHTER,
    }

    public enum ColorMode
    {
        NORMAL,
        WHITE_ON_BLACK,
        BLACK_ON_WHITE,
    }

    public enum DrawingIDType
    {
        NEXT,
        PREVIOUS,
    }

    public class DrawingModeManager
    {
        public DrawingType DrawingType_ { get; set; }
        public DrawingSubType DrawingSubtype_ { get; set; }
        public String Color_ { get; set; }

        /// <summary>
        /// A new manager starts with no drawing input, the normal subtype and black as a hex color
        /// string.
        /// </summary>
        public DrawingModeManager()
        {
            DrawingType_ = DrawingType.NONE;
            DrawingSubtype_ = DrawingSubType.NORMAL;
            Color_ = "#000000";
        }
    }

    public enum BackgroundType
    {
        Regular,
        Lined,
        Spaced,
    }

    /// <summary>
    /// Until they are set, both properties hold their first enum members, Regular and NORMAL.
    /// </summary>
    public class BackgroundManager
    {
        public BackgroundType BackgroundType_ { get; set; }
        public ColorMode BackgroundColorMode_ { get; set; }
    }
}
