using System;
using System.Windows;
using System.Windows.Controls;
using DravoVo.Utils;

namespace DravoVo
{
    public enum AccessType
    {
        Enabled = 0,
        Limited = 1,
        Disabled = 2
    }
    /// <summary>
    /// The ink page handlers treat -1 as "leave the grid unchanged", so -1 must not become a value
    /// here.
    /// </summary>
    public enum DrawingGridType
    {
        eEmpty = 0,
        eLines = 1,
        eNotes = 2,
        eISO = 4
    }

    /// <summary>
    /// Holds drawing-message operators and per-session access state. The callbacks are only stored
    /// here and are evaluated when a consumer calls them.
    /// </summary>
    public class DrawingAccess
    {
        /// <summary>
        /// Rotate Operator
        /// </summary>
        public const string RotateOperator = "->";

        /// <summary>
        /// Annotate actions
        /// </summary>
        public static string AnnotateAction = "./{0}/{1}/";

        /// <summary>
        /// start Operator
        /// </summary>
        public static string DrawingStartOperator = "#_";

        /// <summary>
        /// End Operator
        /// </summary>
        public static string DrawingEndOperator = "_#";

        /// <summary>
        /// Draw Line Operator for dragging on screen
        /// </summary>
        public const string DrawLineOperator = "t";

        /// <summary>
        /// Draw ink line's end operator drawed by external UI
        /// </summary>
        public const string DrawInkLineOperator = "i";

        /// <summary>
        /// Draw Ink line Start Action
        /// </summary>
        public static string DrawInkStartLineAction = "&I1 this";

        /// <summary>
        /// Draw Ink line End Action
        /// </summary>
        public static string DrawInkEndLineAction = "&I0 this";

        /// <summary>
        /// Draw Start Line Action
        /// </summary>
        public static string DrawStartLineAction = "&D {0},{1} this";

        /// <summary>
        /// Draw Start Line DPI
        /// </summary>
        public static string DrawStartLineActionOnDPI = "&D {0},{1} {2},{3} {4},{5} this";

        /// <summary>
        /// Draw End Line Action
        /// </summary>
        public static string DrawEndLineAction = "&U this";

        /// <summary>
        /// The colors
        /// </summary>
        public static string[] colors = new string[] {"red","green", "blue", "yellow", "orange", "violet", "black", "white",
            "pink","purple", "brown","gray"};

        /// <summary>
        /// Gets a value indicating whether this instance is sd mode.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is during opening drawing mode; otherwise, <c>false</c>.
        /// </value>
        public bool IsSDMode { get; private set; }
        /// <summary>
        /// These setters are private and only the constructor assigns them, so both annotate flags
        /// stay false for the life of the instance.
        /// </summary>
        public bool MinimalAccessAnnotate { get; private set; }
        public bool LimitedAccessAnnotate { get; private set; }
        public bool ScreenOffExit { get; private set; }

        /// <summary>
        /// The constructor does not check these callbacks for null.
        /// </summary>
        public Func<PresenceState> GetMySelfPresenceStateCb { get; private set; }
        public Func<PresenceState> GetActivePresenterPresenceStateCb { get; private set; }
        public Func<AccessType> GetUserAccessTypeForCurrentSessionCb { get; private set; }
        public Func<AccessType> GetAnnotationOpenAccessTypeCb { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="DrawingAccess"/> class.
        /// </summary>
        /// <param name="_getUserAccessTypeForCurrentSessionCb">The get user access type for current session cb.</param>
        /// <param name="_getAnnotationOpenAccessTypeCb">The get annotation open access type cb.</param>
        /// <param name="_GetMySelfPresenceState">State of the get my self presence.</param>
        /// <param name="_GetActivePresenterPresenceState">State of the get active presenter presence.</param>
        /// <param name="_ScreenOffExit">if set to <c>true</c> [screen off exit].</param>
        public DrawingAccess(Func<AccessType> _getUserAccessTypeForCurrentSessionCb, Func<AccessType> _getAnnotationOpenAccessTypeCb,
             Func<PresenceState> _GetMySelfPresenceState,            
             Func<PresenceState> _GetActivePresenterPresenceState,
              bool _ScreenOffExit = false)
        {
            // The chained assignment clears all three flags at once.
            MinimalAccessAnnotate = LimitedAccessAnnotate = IsSDMode = false;
            ScreenOffExit = _ScreenOffExit;
            GetMySelfPresenceStateCb = _GetMySelfPresenceState;
            GetActivePresenterPresenceStateCb = _GetActivePresenterPresenceState;
            GetUserAccessTypeForCurrentSessionCb = _getUserAccessTypeForCurrentSessionCb;
            GetAnnotationOpenAccessTypeCb = _getAnnotationOpenAccessTypeCb;
        }

        /// <summary>
        /// IsSDMode is true between BeginOpenFile and EndOpenFile. No count is kept, so a single
        /// EndOpenFile clears it even after several Begins.
        /// </summary>
        public void BeginOpenFile()
        {
            IsSDMode = true;
        }
        public void EndOpenFile()
        {
            IsSDMode = false;
        }
    }
}
