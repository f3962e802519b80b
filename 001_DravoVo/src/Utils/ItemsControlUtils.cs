/*
 * Provides an attached boolean that makes an ItemsControl scroll its inner ScrollViewer to the
 * bottom whenever its item containers change. Setting it to true hooks the control right away if
 * it is already loaded, and otherwise waits for its Loaded event, because the ScrollViewer is
 * searched for among the control's children. The hook subscribes to
 * ItemContainerGenerator.ItemsChanged and rereads the property on every change, so scrolling
 * happens only while the property is still true.
 */
using System.Windows;
using System.Windows.Controls;
using Artefact.Animation;

namespace DravoVo.Utils
{
    public class ItemsControlUtils : DependencyObject
    {
        /// <summary>
        /// Set to True if you want ItemsControl to scroll to bottom when new entries are appended.
        /// </summary>
        public static readonly DependencyProperty AutoScrollToBottomProperty = DependencyProperty.RegisterAttached("AutoScrollToBottom", typeof(bool), typeof(ItemsControlUtils),
            new UIPropertyMetadata(false, OnAutoScrollToBottomChanged));

        public static bool GetAutoScrollToBottom(DependencyObject obj)
        {
            return (bool)obj.GetValue(AutoScrollToBottomProperty);
        }

        public static void SetAutoScrollToBottom(DependencyObject obj, bool value)
        {
            obj.SetValue(AutoScrollToBottomProperty, value);
        }

        public static void OnAutoScrollToBottomChanged(DependencyObject s, DependencyPropertyChangedEventArgs e)
        {
            if (s is ItemsControl autoscrolledControl)
            {
                // Turning the property off only drops a pending Loaded hook; an ItemsChanged
                // handler that is already installed stays, but it does nothing because it rechecks
                // the property.
                if (!(bool)e.NewValue)
                {
                    autoscrolledControl.Loaded -= SetAutoScroll;
                    return;
                }
                if (autoscrolledControl.IsLoaded)
                {
                    // Already loaded, so let's setup event hook
                    SetAutoScroll(autoscrolledControl, null);
                }
                else
                {
                    // Wait until loaded, and then setup event hook
                    autoscrolledControl.Loaded -= SetAutoScroll;
                    // Removing before adding keeps one Loaded subscription even if the property is
                    // set to true several times before loading.
                    autoscrolledControl.Loaded += SetAutoScroll;
                }
            }
        }

        // Sets up the event hook for autoscrolling bottom functionality, a.k.a "Follow the Action"
        private static void SetAutoScroll(object sender, System.EventArgs e)
        {
            if (sender is ItemsControl control)
            {
                var scrollViewer = control.FindRecursiveChild<ScrollViewer>();
                // If no ScrollViewer is found among the children, no handler is attached and
                // nothing ever scrolls.
                if (scrollViewer != null)
                {
                    control.ItemContainerGenerator.ItemsChanged += (sx, ex) =>
                    {
                        if (!GetAutoScrollToBottom(control))
                            return;
                        ControlExtensions.ResetScrollAnimations(scrollViewer);
                        // Updating layout first makes ScrollableHeight include the newly added
                        // items before the scroll to it starts.
                        scrollViewer.UpdateLayout();
                        scrollViewer.ScrollVerticalTo(scrollViewer.ScrollableHeight, 0.5, AnimationTransitions.SineEaseOut);
                    };
                }
            }
        }
    }
}
