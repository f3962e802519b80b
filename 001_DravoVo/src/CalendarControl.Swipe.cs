using System;
using System.Linq;
using System.Windows;
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Threading;
using DravoVo.Utils;
using System.Windows.Input;
using System.Threading.Tasks;
using System.Windows.Media.Animation;

namespace DravoVo
{
    public partial class CalendarControl : UserControl
    {
        #region User Interface Events

        private async void HandleSwipe(object sender, ManipulationCompletedEventArgs e)
        {
            lastActivityTime = DateTimeOffset.Now;

            ScrollViewerEx pendingScrollViewer = sender as ScrollViewerEx;

            // Hit testing stays off until the snap finishes, and it is always restored after the
            // delay below.
            pendingScrollViewer.IsHitTestVisible = false;

            // Only a drag that was still in progress picks a new month; otherwise the viewer is
            // animated back to the selected month's offset and any overscroll is eased back to
            // zero.
            if (pendingScrollViewer?.IsDragging ?? false)
            {
                // This is the highest valid index, so stepping left or right is clamped to the
                // range 0 to Count - 1.
                int totalMonths = CalendarList.Items.Count - 1;
                double targetIndex;

                // A drag shorter than 10 units counts as a tap and keeps the current month.
                if (Math.Abs(e.TotalManipulation.Translation.X) < 10)
                {
                    targetIndex = CalendarList.SelectedIndex;
                }
                else if ((Math.Abs(e.TotalManipulation.Translation.X) >= 400) || (e.FinalVelocities.LinearVelocity.X <= 0.1))
                {
                    if ((Math.Abs(e.TotalManipulation.Translation.X) >= 400) || (e.FinalVelocities.LinearVelocity.X >= -0.1))
                    {
                        // A long drag, or a release with no clear leftward or rightward velocity,
                        // snaps to the nearest 400-unit page. For example, an offset of 1000
                        // rounds 2.5 to 2 by banker's rounding, and an offset of 1100 rounds 2.75
                        // to 3.
                        targetIndex = Math.Round(pendingScrollViewer.HorizontalOffset / 400);
                    }
                    else
                    {
                        // We're trying to slide left
                        targetIndex = Math.Min(totalMonths, Math.Max(0, CalendarList.SelectedIndex + 1));
                    }
                }
                else
                {
                    // We're trying to slide right
                    targetIndex = Math.Min(totalMonths, Math.Max(0, CalendarList.SelectedIndex - 1));
                }

                CalendarList.SelectedIndex = (int)targetIndex;
            }
            else
            {
                // Each month is 400 units wide, so month 3 sits at offset 1200.
                int targetX = CalendarList.SelectedIndex * 400;

                if (pendingScrollViewer.HorizontalOffset != targetX)
                {
                    ControlExtensions.ScrollHorizontalTo(pendingScrollViewer, targetX, 0.5, Artefact.Animation.AnimationTransitions.SineEaseOut);
                }

                if (pendingScrollViewer.OutboundY > 0)
                {
                    Artefact.Animation.ArtefactAnimator.AddEase(pendingScrollViewer, ScrollViewerEx.OutboundYProperty, 0, 0.3, Artefact.Animation.AnimationTransitions.SineEaseOut);
                }

                if (pendingScrollViewer.OutboundX > 0)
                {
                    Artefact.Animation.ArtefactAnimator.AddEase(pendingScrollViewer, ScrollViewerEx.OutboundXProperty, 0, 0.3, Artefact.Animation.AnimationTransitions.SineEaseOut);
                }
            }

            // The 300 ms wait matches the 0.3 s overscroll ease, so a new swipe cannot start while
            // the viewer is still settling.
            await Task.Delay(300);

            pendingScrollViewer.IsHitTestVisible = true;
        }
        #endregion

        #region Private Methods
#if OTHER_VERSION // another version's password and details overlays: ShowPasswordOrConnectAsync (left out), PointerPosition, ListBoxEx.GetElementByPosition, Config, HighlightedPlannedMeeting, SetResource, ScrollIntoViewEx and FindParent exist nowhere (README)
        private async void OpenCalendarAccountPassword(object sender, RoutedEventArgs e)
        {
            FrameworkElement element = sender as FrameworkElement;

            try
            {
                element.IsHitTestVisible = false;
                // The 250 ms pause lets the button's press feedback play out first. If the control
                // was closed during the pause, the account dialog is not opened.
                await Task.Delay(250);

                if (isClosed) return;

                await ShowPasswordOrConnectAsync(element);
            }
            catch (Exception) { }
            finally
            {
                // The element is re-enabled even when the dialog throws. Exceptions are swallowed
                // so that the async void handler cannot crash the dispatcher.
                element.IsHitTestVisible = true;
            }
        }

        private void ShowMeetingDetails(ListBoxEx listBox, PointerPosition pointerPosition)
        {
            ListBoxItem listItem;

            if ((listItem = listBox.GetElementByPosition<ListBoxItem>(pointerPosition)) != null)
            {
                DisplayEventDetails(listItem);
            }
        }

        private void DisplayEventDetails(ListBoxItem parentListBoxItem)
        {
            // The overlay opens only for planned meetings, and never in debug mode.
            if ((parentListBoxItem.Content is PlannedMeeting plannedMeeting) && !Config.Debug)
            {
                // An item with no collapsed value is treated as collapsed.
                if ((((bool?)parentListBoxItem.GetValue(GroupBox.IsCollapsedProperty)) ?? true) == true)
                {
                    HighlightedPlannedMeeting = plannedMeeting;

                    Window window = this.FindParent<Window>();
                    ContentControl overlayGrid = (ContentControl)this.FindName("OverlayDetailsGrid");
                    ContentControl detailsWindowContent = (ContentControl)this.FindName("OverlayDetailsContent");
                    ContentControl detailsWindowContentBackground = (ContentControl)this.FindName("OverlayDetailsContentBackgroundGrid");

                    // Joining is requested only when the overlay's action returns a meeting. A
                    // null result means the user dismissed it.
                    Action<ActionResult<Meeting>> joinAction = new Action<ActionResult<Meeting>>((resultAction) =>
                    {
                        if (resultAction.Result != null)
                        {
                            Messenger.Default.NotifyAsync("AppJoinOnLinePlannedMeeting", plannedMeeting).Forget();
                        }
                    });

                    overlayGrid.SetResource("OverlayWindow", window);
                    overlayGrid.SetResource("OverlayListItem", parentListBoxItem);
                    overlayGrid.SetResource("OverlayPlannedMeeting", this.HighlightedPlannedMeeting);
                    overlayGrid.SetResource("OverlayResultAction", joinAction);
                    overlayGrid.SetResource("OverlayGrid", detailsWindowContent);
                    overlayGrid.SetResource("OverlayBackgroundGrid", detailsWindowContentBackground);
                    overlayGrid.ContentTemplate = (DataTemplate)this.FindResource("CalMeetingDetailWpfDataTemplate");

                    ControlExtensions.ScrollIntoViewEx(overlayGrid);

                    TextBoxEx textBox = overlayGrid.FindRecursiveChild<TextBoxEx>();

                    // The text box is focused only after the fade-in completes, so keyboard focus
                    // lands on a visible control.
                    Artefact.Animation.ArtefactAnimator.AddEase(overlayGrid, ContentControl.OpacityProperty, 0.96, 0.2, Artefact.Animation.AnimationTransitions.SineEaseIn).Complete((sx, ex) =>
                    {
                        textBox?.Focus();
                    });

                    EventHandler<TouchEventArgs> previewTouchDown = null;
                    RoutedEventHandler unselected = null;

                    unselected = (sx, ex) =>
                    {
                        // Whichever handler closes the overlay detaches both, so that repeated
                        // openings do not stack handlers on the same item or window.
                        parentListBoxItem.Unselected -= unselected;
                        window.PreviewTouchDown -= previewTouchDown;

                        Artefact.Animation.ArtefactAnimatorExtensions.AutoAlphaCollapsedTo(overlayGrid, 0, 0.2, Artefact.Animation.AnimationTransitions.SineEaseIn);

                        overlayGrid.ContentTemplate = null;
                    };

                    previewTouchDown = (sx, ex) =>
                    {
                        // Touches on a button or text box inside the overlay keep it open. Any
                        // other touch, including one outside the overlay, closes it.
                        if (ex.IsOverElement(overlayGrid))
                        {
                            FrameworkElement src = ex.OriginalSource as FrameworkElement;

                            if (src != null)
                            {
                                ButtonEx button = src.FindRecursiveParent<ButtonEx>();

                                if (button != null) return;
                            }

                            if (src != null)
                            {
                                TextBoxEx parentTextBox = src.FindRecursiveParent<TextBoxEx>();

                                if (parentTextBox != null)
                                    return;
                            }
                        }

                        window.PreviewTouchDown -= previewTouchDown;
                        parentListBoxItem.Unselected -= unselected;

                        Artefact.Animation.ArtefactAnimatorExtensions.AutoAlphaCollapsedTo(overlayGrid, 0, 0.2, Artefact.Animation.AnimationTransitions.SineEaseIn);

                        // Clearing the template drops the overlay content that was bound to this
                        // meeting.
                        overlayGrid.ContentTemplate = null;
                    };

                    parentListBoxItem.Unselected += unselected;
                    window.PreviewTouchDown += previewTouchDown;
                }
            }
        }

        protected async Task HideOverlayGridOnSelection(FrameworkElement element)
        {
            // isClosed stops a pending OpenCalendarAccountPassword from opening a second dialog
            // while this one is running.
            isClosed = true;

            try
            {
                element.IsHitTestVisible = false;
                await ShowPasswordOrConnectAsync(element);
                await Task.Delay(250);
            }
            catch { }
            finally
            {
                if(element != null) element.IsHitTestVisible = true;

                isClosed = false;
            }
        }
#endif
        #endregion
    }
}
