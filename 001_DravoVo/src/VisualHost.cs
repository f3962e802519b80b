/*
 * Wraps one Visual so it can sit where a UIElement is needed: setting Visual swaps the registered
 * child and requests a redraw, and the two overrides report that child to WPF.
 */
using System.Windows;
using System.Windows.Media;

namespace DravoVo {
    public class VisualHost : UIElement
    {
        private Visual _visual;
        public Visual Visual
        {
            get
            {
                return _visual;
            }
            set
            {
                // The old visual is detached first, because a Visual can have only one visual
                // parent.
                if (_visual != null)
                {
                    RemoveVisualChild(_visual);
                }
                _visual = value;
                if (_visual != null)
                {
                    AddVisualChild(_visual);
                }
                InvalidateVisual();
            }
        }

        protected override int VisualChildrenCount
        {
            get
            {
                if (Visual == null)
                {
                    return 0;
                }
                else return 1;
            }
        }

        /// <summary>
        /// The index is ignored, since the count is at most one.
        /// </summary>
        protected override Visual GetVisualChild(int index)
        {
            return Visual;
        }

        public VisualHost()
        {
        }
    }
}
