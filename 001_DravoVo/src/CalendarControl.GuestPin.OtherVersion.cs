/*
 * Joins the planned meeting bound to a calendar list item, or asks for a PIN for it. The method
 * climbs from the given element to its ListBoxItem and reads the PlannedMeeting from that item's
 * DataContext. A meeting with no server URL is joined online directly. A unique-PIN meeting sends
 * a join message and shows a progress bar until it finishes. Otherwise the whiteboard is activated
 * if the current shared connection already matches; if not, a PIN template is slid into the item's
 * overlay, which closes on unselect or on a touch outside it.
 */
using Artefact.Animation;
using DravoVo.Utils;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static DravoVo.Networklayer.MeetingProxy;

namespace DravoVo
{
    /// <summary>
    /// Interaktionslogik für CalendarControl.xaml
    /// </summary>
    public partial class CalendarControl : UserControl
    {
        private async Task SendGuestPinAsync(FrameworkElement element = null)
        {
            var parentListBoxItem = element.FindRecursiveParent<ListBoxItem>(null, 30);
            var plannedMeeting = parentListBoxItem.DataContext as PlannedMeeting;

            // A null or empty server URL skips both PIN branches.
            if (!string.IsNullOrEmpty(plannedMeeting.ServerUrl))
            {
                if (plannedMeeting.UniquePin)
                {
                    ContentControl overlayGrid = parentListBoxItem?.FindRecursiveChildByName<ContentControl>("OverlayGrid");
                    Border progressBar = parentListBoxItem?.FindRecursiveChildByName<Border>("ProgressBar");

                    Messenger.Default.Notify("AppCloseAllToolsWindow");
                    // The handler is detached for the whole join and reattached only after the
                    // awaited task completes.
                    ApplicationManager.Default.PropertyChanged -= ApplicationManager_PropertyChanged;

                    // The callback sends the online-join message only when the join result carries
                    // a meeting.
                    var task = Messenger.Default.NotifyAsync("AppJoinPlannedMeeting", plannedMeeting, false, new Action<ActionResult<Meeting>>(resultAction =>
                    {
                        if (resultAction.Result != null)
                        {
                            Messenger.Default.NotifyAsync("AppJoinOnLinePlannedMeeting", plannedMeeting).Forget();
                        }
                    }));
                    // These fades start before the await, so the progress bar stays visible while
                    // the join runs.
                    overlayGrid?.AutoAlphaCollapsedTo(0);
                    progressBar?.AutoAlphaCollapsedTo(1);
                    await task;

                    progressBar?.AutoAlphaCollapsedTo(0);
                    ApplicationManager.Default.PropertyChanged += ApplicationManager_PropertyChanged;
                }
                else
                {
                    var sharedConnection = ApplicationManager.Default.CurrentMeeting?.SharedConnection;

                    // With no current meeting, a null URL is compared against a non-empty one, so
                    // the PIN overlay is shown.
                    if (sharedConnection?.ServerUrl == plannedMeeting.ServerUrl && sharedConnection?.MeetingId == plannedMeeting.ShortId)
                    {
                        App.Current.IsWhiteboardActive = true;
                    }
                    else
                    {
                        ContentControl overlayGrid = parentListBoxItem?.FindRecursiveChildByName<ContentControl>("OverlayGrid");
                        overlayGrid.ContentTemplate = this.TryFindResource("RequestPINTemplate") as DataTemplate;
                        overlayGrid.Opacity = 0d;
                        overlayGrid.Visibility = Visibility.Visible;

                        overlayGrid.NormalizeTransformGroup();
                        overlayGrid.OffsetTo(0, 10);
                        // Forces the new template to be applied so the ModeratorPin box can be
                        // found inside it.
                        overlayGrid.UpdateLayout();

                        var textBox = overlayGrid?.FindRecursiveChildByName<TextBoxEx>("ModeratorPin");

                        overlayGrid.OffsetTo(0, 0, 0.5, AnimationTransitions.SineEaseOut, 0);
                        // The overlay slides up and fades in over half a second; focus moves to
                        // the PIN box only when the fade completes.
                        ArtefactAnimatorExtensions.OnComplete(overlayGrid.AutoAlphaCollapsedTo(1, 0.5, AnimationTransitions.SineEaseOut, 0), (tse, ea2) =>
                        {
                            textBox?.Focus();
                        });

                        // Declared as null first so the lambda can unsubscribe itself and run only
                        // once.
                        RoutedEventHandler unselected = null;
                        unselected = (s2, e2) =>
                        {
                            parentListBoxItem.Unselected -= unselected;
                            overlayGrid.AutoAlphaCollapsedTo(0);
                        };
                        parentListBoxItem.Unselected += unselected;

                        var window = Window.GetWindow(parentListBoxItem);
                        EventHandler<TouchEventArgs> previewTouchDown = null;

                        previewTouchDown = (ts, te) =>
                        {
                            // Touches inside the overlay leave it open.
                            if (te.OriginalSource is DependencyObject source && overlayGrid.IsAncestorOf(source))
                            {
                                return;
                            }

                            window.PreviewTouchDown -= previewTouchDown;
                            // Deselecting the item raises Unselected, which fades the overlay out
                            // through the handler above.
                            parentListBoxItem.IsSelected = false;
                        };

                        window.PreviewTouchDown += previewTouchDown;
                    }
                }
            }
            else
            {
                // The method awaits this message before returning.
                await Messenger.Default.NotifyAsync("AppJoinOnLinePlannedMeeting", plannedMeeting);
            }
        }
    }
}
