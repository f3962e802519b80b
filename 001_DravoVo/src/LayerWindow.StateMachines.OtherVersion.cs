/*
 * Holds the state and handlers behind several deferred LayerWindow actions. One async state
 * machine disables a button, waits half a second, clears the crop and closes all menus, then
 * re-enables the button. A closure links an SVG search popup to the crop tools menu and cleans the
 * popup up when it closes. A second closure plays a zoom overlay in on load, and back out on the
 * next touch. The zoom closure's loaded and touch handlers are detached in Close, so each zoom
 * runs once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using Artefact.Animation;
using DravoVo.Utils;

namespace DravoVo
{
    public partial class LayerWindow : BaseWindow
    {
        /// <summary>
        /// Runs one async void body as resumable steps: state -1 on first entry, 0 while waiting on
        /// the delay, -1 again after resuming, and -2 once finished.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct CloseCropStateMachine : IAsyncStateMachine
        {
            public int state;

            /// <summary>
            /// Completes the async void call and passes on any exception that escapes the outer
            /// try.
            /// </summary>
            public AsyncVoidMethodBuilder builder;

            public object sender;

            public LayerWindow window;

            private Button button;

            /// <summary>
            /// Keeps the pending delay between the suspending call and the resuming call of
            /// MoveNext.
            /// </summary>
            private TaskAwaiter delayAwaiter;

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(
                IAsyncStateMachine stateMachine
            )
            {
                builder.SetStateMachine(stateMachine);
            }

            void IAsyncStateMachine.MoveNext()
            {
                int currentState = state;
                LayerWindow owner = window;
                try
                {
                    // The button is read from sender only on first entry; on resume it is already
                    // stored in the field.
                    if (currentState != 0)
                    {
                        button = sender as Button;
                    }
                    try
                    {
                        try
                        {
                            TaskAwaiter awaiter;
                            if (currentState != 0)
                            {
                                button.IsHitTestVisible = false;
                                awaiter = Task.Delay(500).GetAwaiter();
                                if (!awaiter.IsCompleted)
                                {
                                    // State is set to 0 before the continuation is registered, so
                                    // the finally below sees 0 and leaves the button disabled for
                                    // the whole wait.
                                    state = currentState = 0;
                                    delayAwaiter = awaiter;
                                    builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                    return;
                                }
                            }
                            else
                            {
                                awaiter = delayAwaiter;
                                delayAwaiter = default(TaskAwaiter);
                                state = currentState = -1;
                            }
                            // Any exception from the delay, ClearCrop or CloseAllMenu is caught
                            // and dropped by the empty catch below, so the button is still
                            // re-enabled.
                            awaiter.GetResult();
                            owner.ClearCrop();
                            owner.CloseAllMenu();
                        }
                        catch
                        {
                        }
                    }
                    finally
                    {
                        // The finally runs on every exit, including the early return, but only
                        // re-enables the button when the body is not suspended.
                        if (currentState < 0)
                        {
                            button.IsHitTestVisible = true;
                        }
                    }
                }
                catch (Exception exception)
                {
                    state = -2;
                    button = null;
                    builder.SetException(exception);
                    return;
                }
                // Marks the machine finished and drops the button reference before completing the
                // builder.
                state = -2;
                button = null;
                builder.SetResult();
            }
        }

        /// <summary>
        /// Shared captured state for the handlers of one SVG popup opened from a button.
        /// </summary>
        private sealed class SvgPopupClosure
        {
            public LayerWindow window;

            public Size size;

            public StrokeCollection inputStrokes;

            public FrameworkElement button;

            public SVGSelector svgSelector;

            public PopupMenu popup;

            internal void FindSvg(object sx, RoutedEventArgs ex)
            {
                svgSelector.FindSVGAsync(size, inputStrokes).Forget(true);
            }

            /// <summary>
            /// Stops the crop tools menu from treating the popup as an allowed outside element, and
            /// does nothing when the menu or its list is null.
            /// </summary>
            internal void RemoveFromCropTools(object sx, RoutedEventArgs ex)
            {
                PopupMenu menuCropTools = window.menuCropTools;
                if (menuCropTools == null)
                {
                    return;
                }
                List<FrameworkElement> allowedOutsideElements = menuCropTools.AllowedOutsideElements;
                if (allowedOutsideElements != null)
                {
                    allowedOutsideElements.Remove(popup);
                }
            }

            /// <summary>
            /// Makes the opening button clickable again and unloads the popup.
            /// </summary>
            internal void OnPopupClosed(object sx, EventArgs ex)
            {
                button.IsHitTestVisible = true;
                popup.Unload();
            }
        }

        /// <summary>
        /// Shared state for one zoom of an image: startMatrix is the image's place and endMatrix
        /// the zoomed place.
        /// </summary>
        private sealed class ZoomClosure
        {
            public LayerWindow window;

            public Border zoomElement;

            public Matrix startMatrix;

            public System.Windows.Controls.Image image;

            public EventHandler<TouchEventArgs> previewTouchDown;

            public RoutedEventHandler loaded;

            public Matrix endMatrix;

            public Action close;

            public Action hiddenHandler;

            /// <summary>
            /// Blocks window input until the fade finishes, animates back to startMatrix over 0.5
            /// s, fades the overlay over 0.7 s and shows the image again.
            /// </summary>
            internal void Close()
            {
                window.IsHitTestVisible = false;
                PopupMenu menuPages = window.menuPages;
                if (menuPages != null)
                {
                    menuPages.AutoAlphaCollapsedTo(1.0);
                }
                if (zoomElement.Child is ImageEx imageEx)
                {
                    imageEx.AutoAlphaTo(0.0);
                }
                ArtefactAnimator.AddEase(zoomElement.RenderTransform, MatrixTransform.MatrixProperty, startMatrix, 0.5, AnimationTransitions.SineEaseOut, 0.0);
                // The hidden handler is created once and cached, so repeated calls pass the same
                // delegate.
                zoomElement.AutoAlphaTo(0.0, 0.7, AnimationTransitions.SineEaseOut, 0.0).OnCompleteOrCancel(hiddenHandler ?? (hiddenHandler = OnZoomHidden));
                image.AutoAlphaTo(1.0, 0.5, AnimationTransitions.SineEaseOut, 0.0);
                window.PreviewTouchDown -= previewTouchDown;
                zoomElement.Loaded -= loaded;
            }

            /// <summary>
            /// Runs when the overlay fade completes or is cancelled, so window input is restored
            /// either way.
            /// </summary>
            internal void OnZoomHidden()
            {
                zoomElement.Unload();
                window.IsHitTestVisible = true;
            }

            /// <summary>
            /// Cross-fades the image out and the overlay in over 0.3 s, brings the overlay to the
            /// front, and eases it to endMatrix over 0.5 s.
            /// </summary>
            internal void OnZoomLoaded(object sx, RoutedEventArgs ex)
            {
                image.AutoAlphaTo(0.0, 0.3, AnimationTransitions.SineEaseOut, 0.0);
                zoomElement.SwapToFront();
                zoomElement.AutoAlphaTo(1.0, 0.3, AnimationTransitions.SineEaseOut, 0.0);
                ArtefactAnimator.AddEase(zoomElement.RenderTransform, MatrixTransform.MatrixProperty, endMatrix, 0.5, AnimationTransitions.SineEaseOut, 0.0);
            }

            internal void OnPreviewTouchDown(object sx, TouchEventArgs ex)
            {
                Action action = close;
                if (action != null)
                {
                    action();
                }
                // Marking the touch handled keeps it from reaching controls under the overlay.
                ex.Handled = true;
            }
        }

        [StructLayout(LayoutKind.Auto)]
        private partial struct TapItemStateMachine : IAsyncStateMachine
        {
            public int state;

            public AsyncVoidMethodBuilder builder;

            public LayerWindow window;

            /// <summary>
            /// Tap arguments carried into the async body across suspensions.
            /// </summary>
            public TapItemEventArgs e;

            /// <summary>
            /// Keeps the pending task between suspension and resume.
            /// </summary>
            private TaskAwaiter awaiter;
        }
    }
}
