/*
 * Handles two click actions on calendar entries: joining a planned meeting after checking the
 * moderator PIN typed into its list item, and joining without a meeting. Both disable hit testing
 * on the clicked element, wait half a second, stop if the control has closed, and re-enable hit
 * testing in a finally block. The planned-meeting path finds its overlay, error and progress
 * elements by name inside the enclosing ListBoxItem, sends the join request through Messenger, and
 * clears the meeting's connection fields once the joined meeting is disposed.
 */
#pragma warning disable
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Artefact.Animation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DravoVo;
using DravoVo.Utils;

namespace DravoVo
{
    /// <summary>
    /// Interaction logic for CalendarControl
    /// </summary>
    public partial class CalendarControl
    {
        /// <summary>
        /// If the typed PIN differs from the meeting's ModeratorPin, the error box is shown and the
        /// method returns; otherwise tool windows are closed and the join runs behind a progress
        /// bar.
        /// </summary>
        internal async void JoinPlannedMeetingClick(object sender, RoutedEventArgs e)
        {
            var el = sender as FrameworkElement;
            try
            {
                // Disabling hit testing blocks repeated clicks during the delay and the join; the
                // outer finally restores it on every exit, including the early returns.
                el.IsHitTestVisible = false;
                await Task.Delay(500);
                // Checked after the delay because the control may have closed while waiting.
                if (isClosed)
                    return;

                // Walks up to the ListBoxItem whose DataContext is the PlannedMeeting; its
                // children are then looked up by name, and any that are not found come back null
                // and are skipped by the ?. calls.
                var listItem = el.FindRecursiveParent<ListBoxItem>(null, 1000, false);
                var plannedMeeting = listItem?.DataContext as PlannedMeeting;
                var panel = listItem?.FindRecursiveChildByName<ContentControl>("OverlayGrid", 1000);
                var errorMessage = panel?.FindRecursiveChildByName<TextBlock>("ErrorMessage", 1000);
                var errorBox = panel?.FindRecursiveChildByName<Grid>("ErrorBox", 1000);
                var textBox = panel?.FindRecursiveChildByName<TextBoxEx>("ModeratorPin", 1000);
                var progressBar = listItem?.FindRecursiveChildByName<Border>("ProgressBar", 1000);

                var password = textBox?.Password;
                // String comparison by value; when both the password and ModeratorPin are null,
                // the check passes and the join proceeds.
                if (password != plannedMeeting.ModeratorPin)
                {
                    if (errorMessage != null)
                        errorMessage.Text = LanguageDictionary.Default.GetValue("CalendarUnable2Connect");

                    progressBar?.AutoAlphaCollapsedTo(0);
                    errorBox?.AutoAlphaCollapsedTo(1);

                    // Declared before they are assigned so each lambda can unsubscribe itself; the
                    // error box fades out on the PIN box's next focus or visibility change.
                    RoutedEventHandler gotFocus = null;
                    DependencyPropertyChangedEventHandler visibleChanged = null;

                    var resetErrorBox = new Action(() =>
                    {
                        if (errorBox != null)
                            errorBox?.AutoAlphaCollapsedTo(0);
                    });

                    gotFocus = new RoutedEventHandler((x, obj) =>
                    {
                        textBox.GotFocus -= gotFocus;
                        resetErrorBox();
                    });

                    visibleChanged = new DependencyPropertyChangedEventHandler((x, obj) =>
                    {
                        textBox.IsVisibleChanged -= visibleChanged;
                        resetErrorBox();
                    });

                    textBox.IsVisibleChanged += visibleChanged;
                    textBox.GotFocus += gotFocus;
                    return;
                }

                Messenger.Default.Notify("AppCloseAllToolsWindow");
                // Detached while the join runs and reattached once the join task completes,
                // whether or not it throws.
                ApplicationManager.Default.PropertyChanged -= ApplicationManager_PropertyChanged;

                // The callback receives the joined meeting; when it is disposed, the planned
                // meeting's server URL, short id, shared link, PIN and participants are cleared,
                // so the entry no longer holds that connection.
                var joinTask = Messenger.Default.NotifyAsync("AppJoinPlannedMeeting", plannedMeeting, false, new Action<ActionResult<Utils.Meeting>>(resultAction =>
                   {
                       if (resultAction.Result != null)
                       {
                           resultAction.Result.Disposed += (sx, ex) =>
                           {
                               plannedMeeting.ServerUrl = null;
                               plannedMeeting.ShortId = null;
                               plannedMeeting.SharedLink = null;
                               plannedMeeting.ModeratorPin = null;
                               if (plannedMeeting.Participants != null)
                                   plannedMeeting.Participants = null;

                           };
                       }
                   }));
                // The PIN overlay is hidden while the join runs; the catch below brings it back
                // together with the error text.
                panel?.AutoAlphaCollapsedTo(0);
                progressBar?.AutoAlphaCollapsedTo(1);
                try
                {
                    await joinTask;
                }
                catch
                {
                    if (errorMessage != null)
                        errorMessage.Text = LanguageDictionary.Default.GetValue("CalendarUnable2Connect");
                    panel?.AutoAlphaCollapsedTo(1);
                    errorBox?.AutoAlphaCollapsedTo(1);
                }
                finally
                {
                    // Runs after both success and failure, so the progress bar is hidden either
                    // way.
                    progressBar?.AutoAlphaCollapsedTo(0);
                    ApplicationManager.Default.PropertyChanged += ApplicationManager_PropertyChanged;
                }
            }
            catch { }
            finally
            {
                el.IsHitTestVisible = true;
            }
        }

        /// <summary>
        /// Shares the click guard, delay and closed check of JoinPlannedMeetingClick, then joins
        /// without a meeting.
        /// </summary>
        private async void ConnectToFreeAreaClick(object sender, RoutedEventArgs e)
        {
            var el = sender as FrameworkElement;
            try
            {
                el.IsHitTestVisible = false;
                await Task.Delay(500);
                if (isClosed)
                    return;
                // A free slot: the program's join without a meeting opens the whiteboard here.
                await Messenger.Default.NotifyAsync(ApplicationCommands.JoinToMeeting, (ServerConnection)null);
            }
            catch { }
            finally
            {
                el.IsHitTestVisible = true;
            }
        }
    }
}
