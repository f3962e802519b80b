using System.Collections.Generic;

namespace DravoVo
{
    /// <summary>
    /// Aktion zum Zeichnen.
    /// </summary>
    public class AddingDrawingAction
    {
        /// <summary>
        /// Holds the enum's zero value until set.
        /// </summary>
        private DrawingActionType actionType;
        /// <summary>
        /// Stays null until a list is assigned, so readers must handle a missing stroke list.
        /// </summary>
        private List<SimpleStrokeCollection> strokes;

        /// <summary>
        /// Art der Aktion.
        /// </summary>
        public DrawingActionType ActionType
        {
            get
            {
                return actionType;
            }
            set
            {
                actionType = value;
            }
        }

        /// <summary>
        /// Linien, die gezeichnet werden sollen.
        /// </summary>
        public List<SimpleStrokeCollection> Strokes
        {
            get
            {
                return strokes;
            }
            // Keeps the caller's list reference, so later edits to that list show up here.
            set
            {
                strokes = value;
            }
        }
    }
}
