/*
 * Plain data holder describing one display: its name, whether it is the primary screen, its full
 * bounds and its working area as System.Drawing rectangles.
 */
namespace DravoVo.Utils
{
    public class ScreenDevice
    {
        #region Attributes
        private string _name;
        private bool _isPrimary;
        private System.Drawing.Rectangle _bounds;
        private System.Drawing.Rectangle _workingArea;

        #endregion

        #region Properties
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public bool IsPrimary
        {
            get { return _isPrimary; }
            set { _isPrimary = value; }
        }

        public System.Drawing.Rectangle Bounds
        {
            get { return _bounds; }
            set { _bounds = value; }
        }

        /// <summary>
        /// Set independently of Bounds; nothing here ties the two rectangles together.
        /// </summary>
        public System.Drawing.Rectangle WorkingArea
        {
            get { return _workingArea; }
            set { _workingArea = value; }
        }
        #endregion
    }
}
