/*
 * Shows a WPF border as a popup placed at a point, with its alignment chosen by a PopupPosition
 * value, and hides it when a mouse press or touch lands outside it and outside any listed extra
 * elements. ShowAtPoint sets the MatrixTransform offsets and fades the element in. The resulting
 * visibility change attaches window-level preview handlers that watch for outside input and raises
 * Open, while hiding detaches them and raises Closed. After opening, size changes shift the same
 * transform so the anchored side stays put. When AllowDrag is set, one touch at a time can drag
 * the popup by translating that transform.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Artefact.Animation;
using DravoVo.Utils;

namespace DravoVo
{
    public class PopupMenu: Border
    {
        /// <summary>
        /// Open and Closed are raised from the visibility handler, so they follow any change of
        /// IsVisible, including ones not made through ShowAtPoint or Close.
        /// </summary>
        public new event EventHandler Open;
        public new event EventHandler Closed;
        /// <summary>
        /// Closing is raised only by Close, and a handler that sets Cancel keeps the popup open.
        /// </summary>
        public new event CancelEventHandler Closing;
        public event InputEventHandler OutsideInputDown;
        /// <summary>
        /// The property is read-only through the key, so only this class can set IsDragged. It
        /// turns true on the first drag move and false again on the next ShowAtPoint.
        /// </summary>
        public static readonly DependencyPropertyKey IsDraggedPropertyKey = DependencyProperty.RegisterReadOnly("IsDragged", typeof(bool), typeof(PopupMenu), new FrameworkPropertyMetadata(false));
        public static readonly DependencyProperty IsDraggedProperty = IsDraggedPropertyKey.DependencyProperty;
        public bool IsDragged
        {
            get { return (bool)this.GetValue(PopupMenu.IsDraggedProperty); }
            private set { this.SetValue(PopupMenu.IsDraggedPropertyKey, value); }
        }
        
        /// <summary>
        /// Offset holds the requested position minus the position left after the boundary check in
        /// ShowAtPoint, or (0,0) when that check returns false.
        /// </summary>
        public static readonly DependencyPropertyKey OffsetPropertyKey = DependencyProperty.RegisterReadOnly("Offset", typeof(Point), typeof(PopupMenu), new FrameworkPropertyMetadata(new Point()));
        public static readonly DependencyProperty OffsetProperty = OffsetPropertyKey.DependencyProperty;
        public Point Offset
        {
            get { return (Point)this.GetValue(PopupMenu.OffsetProperty); }
            private set { this.SetValue(PopupMenu.OffsetPropertyKey, value); }
        }

        public static readonly DependencyProperty AllowDragProperty = DependencyProperty.Register("AllowDrag", typeof(bool), typeof(PopupMenu), new FrameworkPropertyMetadata(false));
        public bool AllowDrag
        {
            get { return (bool)GetValue(AllowDragProperty); }
            set { SetValue(AllowDragProperty, value); }
        }

        /// <summary>
        /// The metadata default is null, so the constructor gives every instance its own list.
        /// </summary>
        public static readonly DependencyProperty AllowedOutsideElementsProperty = DependencyProperty.Register("AllowedTouchElements", typeof(List<FrameworkElement>), typeof(PopupMenu), new FrameworkPropertyMetadata(null));
        public List<FrameworkElement> AllowedOutsideElements
        {
            get { return (List<FrameworkElement>)GetValue(AllowedOutsideElementsProperty); }
            set { SetValue(AllowedOutsideElementsProperty, value); }
        }

        /// <summary>
        /// Control_SizeChanged reads this to decide which edges stay fixed. It starts as
        /// CenterMiddle until ShowAtPoint stores the caller's choice.
        /// </summary>
        private PopupPosition lastOpenPosition = PopupPosition.CenterMiddle;
        /// <summary>
        /// Device id of the touch currently dragging the popup; null or empty means no drag is in
        /// progress and a new touch may start one.
        /// </summary>
        private string dragId;
        /// <summary>
        /// Last touch point in window coordinates. Each move translates by the distance from here
        /// and then overwrites it, so the deltas are incremental.
        /// </summary>
        private Point dragWindowPosition;
    

        public PopupMenu()
        {
            // The popup starts collapsed, and left and top alignment let the transform offsets
            // position it from the top-left of its layout slot. Later code casts RenderTransform
            // to MatrixTransform, so it must remain one.
            this.Visibility = Visibility.Collapsed;
            this.HorizontalAlignment = HorizontalAlignment.Left;
            this.VerticalAlignment = VerticalAlignment.Top;
            this.RenderTransform = new MatrixTransform();
            AllowedOutsideElements = new List<FrameworkElement>();

            Loaded += Control_Loaded;
            Unloaded += Control_Unloaded;
            IsVisibleChanged += Control_IsVisibleChanged;
        }

        private void Control_Loaded(object sender, EventArgs e)
        {
            Window baseWindow = Window.GetWindow(this);

            // The window found at load time is captured so that unloading removes the
            // outside-input handlers from that same window.
            Unloaded += (sx, ex) =>
            {
                baseWindow.PreviewTouchDown -= Window_PreviewTouchDown;
                baseWindow.PreviewMouseDown -= Window_PreviewMouseDown;
            };
        }

        private void Control_Unloaded(object sender, EventArgs e){
            if (AllowedOutsideElements == null) return;
            // Clear empties the list in place, so a list the caller assigned is emptied as well.
            AllowedOutsideElements.Clear();
        }

        private void Control_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Window window = null;

            window = Window.GetWindow(this);

            // Without a hosting window there is nothing to listen on, so no handlers change and
            // neither Open nor Closed is raised.
            if (window == null) return;

            if (IsVisible == true)
            {
                // The outside-input handlers are inserted through the helper with index 0, while
                // the hidden branch removes them with plain -=. Size tracking is active only while
                // the popup is visible.
                ControlExtensions.InsertRouteEventHandler(window, "PreviewMouseDown", new MouseButtonEventHandler(Window_PreviewMouseDown), 0);
                ControlExtensions.InsertRouteEventHandler(window, "PreviewTouchDown", new EventHandler<TouchEventArgs>(Window_PreviewTouchDown), 0);
                SizeChanged += Control_SizeChanged;

                // Returning here when nobody has subscribed is harmless because the subscriptions
                // above are already done.
                if (Open == null) return;
                Open(this, EventArgs.Empty);
            }
            else
            {
                window.PreviewMouseDown -= Window_PreviewMouseDown;
                window.PreviewTouchDown -= Window_PreviewTouchDown;
                SizeChanged -= Control_SizeChanged;

                if (Closed == null) return;
                Closed(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Keeps the anchored edge fixed when content resizes after opening, using the alignment of
        /// the last ShowAtPoint. Left... grows leftward by the full width change, Center... by
        /// half of it. Example: width 200 to 260 under Center subtracts 30 from OffsetX.
        /// </summary>
        private void Control_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Changes are measured against the previous size, so each event adjusts only by its
            // own step and successive resizes add up. Only the prefix and suffix of the enum name
            // matter.
            double yChange = e.NewSize.Height - e.PreviousSize.Height;
            double xChange = e.NewSize.Width - e.PreviousSize.Width;
            Matrix matrix = this.RenderTransform.Value;
            string currentPosition = Enum.GetName(typeof(PopupPosition), lastOpenPosition);

            if (currentPosition.StartsWith("Left"))
            {
                matrix.OffsetX -= xChange;
            }
            else if (currentPosition.StartsWith("Center"))
            {
                matrix.OffsetX -= xChange / 2d;
            }

            // Vertical handling mirrors the horizontal one: Top subtracts the full height change,
            // Middle subtracts half of it, and any other alignment leaves OffsetY unchanged.
            if (currentPosition.EndsWith("Top"))
            {
                matrix.OffsetY -= yChange;
            }
            else if (currentPosition.EndsWith("Middle"))
            {
                matrix.OffsetY -= yChange / 2d;
            }

            ((MatrixTransform)this.RenderTransform).Matrix =  matrix;
        }

        private void Window_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // A press inside the popup or an allowed element is left alone. Otherwise
            // OutsideInputDown sees the event before Close runs, and a Closing handler can still
            // stop the close.
            if (IsInElement(e) == true) return;

            if(OutsideInputDown != null)
                OutsideInputDown(this, e);

            this.Close();
        }

        private void Window_PreviewTouchDown(object sender, TouchEventArgs e)
        {
            if (IsInElement(e) == false)
            {
                if (OutsideInputDown != null)
                    OutsideInputDown(this, e);
                this.Close();
            }
            return;
        }

        public bool IsInElement(InputEventArgs e)
        {
            // A null list means only the popup itself counts as inside, and the first matching
            // element returns true.
            if (e.IsInElement(this)) { return true; }
            if (AllowedOutsideElements != null)
            {
                foreach (FrameworkElement fe in AllowedOutsideElements)
                {
                    if (e.IsInElement(fe)) return true; ;
                }
            }
            return false;
        }

        public void ShowAtPoint(Point point, PopupPosition position = PopupPosition.CenterMiddle, double delay = 0.0d)
        {
            Rect bounds = new Rect();
            Matrix matrix, appliedMatrix;
            Point requestedOffset, appliedOffset;

            // Clearing the drag state makes a reopened popup start undragged, even if a touch was
            // mid-drag. Stopping the fades keeps a running one from overriding the opacity set
            // below.
            lastOpenPosition = position;
            dragId = null;
            IsDragged = false;
            ArtefactAnimator.StopEase(this, new string[] { "alpha", "autoalpha", "autoalphacollapsed" });

            // A hidden popup is made visible at zero opacity so that UpdateLayout can measure it
            // before it is placed and faded in.
            if (IsVisible == false)
            {
                this.Opacity = 0.0d;
                this.Visibility = Visibility.Visible;
            }

            this.SwapToFront();
            this.UpdateLayout();

            // Example: a point of (500,300) with bounds of 200 by 100 under CenterMiddle gives
            // OffsetX 500-100=400 and OffsetY 300-50=250. RightBottom would give (500,300), and
            // LeftTop (300,200).
            bounds = this.GetBounds(null);
            matrix = this.RenderTransform.Value;
            string position_text = Enum.GetName(typeof(PopupPosition), position);

            if (position_text.StartsWith("Left"))
            {
                matrix.OffsetX = point.X - bounds.Width;
            }
            else if (position_text.StartsWith("Center"))
            {
                matrix.OffsetX = point.X - (bounds.Width / 2d);
            }
            else
            {
                matrix.OffsetX = point.X;
            }

            // Bottom puts the popup's top edge at the point so it hangs below it. Top, the final
            // else, puts its bottom edge there.
            if (position_text.EndsWith("Bottom"))
            {
                matrix.OffsetY = point.Y;
            }
            else if (position_text.EndsWith("Middle"))
            {
                matrix.OffsetY = point.Y - (bounds.Height / 2d);
            }
            else
            {
                matrix.OffsetY = point.Y - bounds.Height;
            }

            ((MatrixTransform)this.RenderTransform).Matrix = matrix;

            // When the boundary helper returns true, the transform is read back and Offset stores
            // requested minus applied. For example, a requested X of 400 read back as 380 gives
            // Offset.X 20.
            if (ManipulationUtils.BringsElementInsideManipulationBoundary(this, 0d, 0, null))
            {
                appliedMatrix = ((MatrixTransform)this.RenderTransform).Matrix;
                requestedOffset = new Point(matrix.OffsetX, matrix.OffsetY);
                appliedOffset = new Point(appliedMatrix.OffsetX, appliedMatrix.OffsetY);
                Offset = new Point(requestedOffset.X - appliedOffset.X, requestedOffset.Y - appliedOffset.Y);
            }
            else
            {
                Offset = new Point(0, 0);
            }

            // The popup fades in only when it is not already fully shown. A delay above zero only
            // selects the call that passes 0.2, a sine ease and a final argument of 0.
            if (this.Opacity < 1.0d || IsVisible == false)
            {
                if(delay > 0d) this.AutoAlphaCollapsedTo(1.0d, 0.2d, AnimationTransitions.SineEaseOut, 0d);
                else this.AutoAlphaCollapsedTo(1.0d);
            }
        }

        public void Close()
        {
            CancelEventArgs beingClosedEvent = new CancelEventArgs();

            // A hidden popup returns before Closing is raised. Collapsing it triggers the
            // visibility handler, which detaches the window handlers and raises Closed.
            if (this.IsVisible == false) return;
            if (this.Closing != null)
                this.Closing(this, beingClosedEvent);

            if (beingClosedEvent.Cancel == true) return;

            ArtefactAnimator.StopEase(this, new string[] { "alpha", "autoalpha", "autoalphacollapsed" });
            this.Opacity = 0;
            this.Visibility = Visibility.Collapsed;
        }

        protected override void OnPreviewTouchDown(TouchEventArgs e)
        {
            Window baseWindow = null;
            base.OnPreviewTouchDown(e);
            // A drag starts only when dragging is allowed, no other touch owns the drag, and the
            // CanStartDrag check passes.
            if (AllowDrag == false) return;

            if (string.IsNullOrEmpty(dragId) == false) return;

            if (e.CanStartDrag(false) == false) return;

            baseWindow = Window.GetWindow(this);
            dragId = (string)e.Device.GetDeviceId();

            // Removing each handler before adding it keeps it attached once, even if a previous
            // drag left it subscribed.
            baseWindow.PreviewTouchMove -= Window_PreviewTouchMove;
            baseWindow.PreviewTouchMove += Window_PreviewTouchMove;
            baseWindow.PreviewTouchUp -= Window_PreviewTouchUp;
            baseWindow.PreviewTouchUp += Window_PreviewTouchUp;
            dragWindowPosition = e.GetPosition(baseWindow);
        }

        protected void Window_PreviewTouchMove(object sender, TouchEventArgs e)
        {
            Point mousePosition;
            Window window = sender as Window;

            if (AllowDrag == false) return;
            // Touches other than the one that started the drag are ignored. Example: a last
            // position of (100,100) and a current one of (110,95) translate the popup by (10,-5).
            if ((string)e.Device.GetDeviceId() != dragId) return;

            mousePosition = e.GetPosition(window);
            Matrix matrix = ((MatrixTransform)this.RenderTransform).Matrix;
            matrix.Translate(mousePosition.X - dragWindowPosition.X, mousePosition.Y - dragWindowPosition.Y);
            ((MatrixTransform)this.RenderTransform).Matrix = matrix;
            dragWindowPosition = mousePosition;
            IsDragged = true;
        }

        protected void Window_PreviewTouchUp(object sender, TouchEventArgs e)
        {
            Window window = sender as Window;

            // With dragging switched off, the handlers are detached and the method returns before
            // the device check.
            if (AllowDrag == false)
            {
                window.PreviewTouchMove -= Window_PreviewTouchMove;
                window.PreviewTouchUp -= Window_PreviewTouchUp;
                return;
            }

            if ((string)e.Device.GetDeviceId() != dragId) return;

            // Only the dragging touch's release reaches this point, and clearing dragId lets a
            // later touch begin a new drag.
            dragId = null;
            window.PreviewTouchMove -= Window_PreviewTouchMove;
            window.PreviewTouchUp -= Window_PreviewTouchUp;
        }
    }
}
