using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Threading;
using Microsoft.Exchange.WebServices.Data;
using System.Collections;
using System.Windows.Controls;
using System.Windows.Input;
using DravoVo.Utils;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Interop;
using System.ComponentModel;
using Task = System.Threading.Tasks.Task;

namespace DravoVo
{
    public partial class CalendarControl
    {
        /// <summary>
        /// Reloads the meeting list, selects and scrolls to the current meeting, and may offer to
        /// close the running session when a different scheduled meeting is due. Load failures set
        /// the message text and are rethrown to the caller.
        /// </summary>
        private async Task UpdateData()
        {
            // Stamped before the service lookup, so an attempt that returns early or throws still
            // counts as an update.
            lastListUpdate = DateTimeOffset.Now;
            var service = ServiceLocator.Default.Resolve<ICalendarService>();
            if (service == null)
            {
                return;
            }
            hasSolritraServer = service is SolritraEnterpriseCalendarService;
            IList<PlannedMeeting> meetingList = null;
            try
            {
                meetingList = await service.GetMeetingListAsync(CancellationToken.None);
            }
            catch (ServiceRequestException se)
            {
                // The HTTP status is only found by searching the exception message; a 401 means
                // Exchange refused the credentials.
                if (se.Message.Contains("401"))
                {
                    EmptyMeetingMessage.Text = LanguageDictionary.Default.GetValue("CalendarExchangeNotAuthorized");
                }
                else
                {
                    EmptyMeetingMessage.Text = LanguageDictionary.Default.GetValue("CalendarUnableToConnect");
                }
                // The message is set first so the failure text stays visible after the exception
                // propagates.
                throw;
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("password"))
                {
                    EmptyMeetingMessage.Text = LanguageDictionary.Default.GetValue("CalendarServerNotAuthorized");
                }
                else if (ex.Message.Contains("401"))
                {
                    EmptyMeetingMessage.Text = LanguageDictionary.Default.GetValue("CalendarServerNotAuthorized");
                }
                else
                {
                    EmptyMeetingMessage.Text = LanguageDictionary.Default.GetValue("CalendarUnableToConnect");
                }
                throw;
            }
            // Replaces any earlier error text; it only shows when the filtered list is empty.
            EmptyMeetingMessage.Text = LanguageDictionary.Default.GetValue("CalendarNoMeetings");
            IList<PlannedMeeting> filteredList = FilterCalendarList(meetingList, hasSolritraServer);
            CalendarList.ItemsSource = filteredList;
            // Clears the old selection so a stale index never outlives the new item source.
            CalendarList.SelectedIndex = -1;
            if (filteredList?.Count > 0)
            {
                CalendarList.SelectedIndex = FindCurrentPlannedMeetingFromList();
                //replace the UI with the new meetings
                await CalendarList.WaitContainersGeneratedAsync();

                ScrollViewerEx scrollViewer = CalendarList.FindRecursiveChild<ScrollViewerEx>(null, 1000, false);
                scrollViewer?.ResetScrollAnimations();
                // Each item is taken as 400 units wide, so index 3 scrolls to offset 1200.
                scrollViewer?.ScrollToHorizontalOffset(CalendarList.SelectedIndex * 400);

                PlannedMeeting plannedMeeting = CalendarList.SelectedItem as PlannedMeeting;
                Meeting meeting = ApplicationManager.Default.CurrentMeeting;
                var currentConnection = meeting?.SharedConnection;
                //if there are pending meetings to start, show the popup
                if ((ApplicationManager.Default.ShowPopupStartPlannedMeeting) && (plannedMeeting != null))
                {
                    bool? isFreeTime = plannedMeeting.Scheduled?.IsFreeTime;
                    if ((isFreeTime == false) &&
                        (!skipAutoCancelPlannedMeetingIds.Contains(plannedMeeting.Id)) &&
                        (!string.IsNullOrEmpty(plannedMeeting.ServerUrl)))
                    {
                        if ((currentConnection?.MeetingId != plannedMeeting.ShortId) ||
                            (currentConnection?.ServerUrl != plannedMeeting.ServerUrl))
                        {
                            // Recorded before any popup is shown, so each planned meeting prompts
                            // at most once.
                            skipAutoCancelPlannedMeetingIds.Add(plannedMeeting.Id);
                            // The close offer only appears when the current meeting holds data;
                            // otherwise the whiteboard is just marked inactive.
                            if (LayerWindow.MeetingHasData(ApplicationManager.Default.CurrentMeeting).Item1)
                            {
                                AutoCloseMeetingWindow autoCloseMeeeting = new AutoCloseMeetingWindow();
                                autoCloseMeeeting.Closing += AutoCloseMeeeting_Closing;
                                autoCloseMeeeting.Show();
                            }
                            else
                            {
                                ((App)App.Current).IsWhiteboardActive = false;
                            }
                        }
                    }
                }
            }
            // An empty list takes no touch input.
            CalendarList.IsHitTestVisible = (filteredList?.Count > 0);
            RefreshWhiteboardButtonDataAndVisibility();
        }

        /// <summary>
        /// The answer to the question whether the current session goes on now that another booking
        /// is due: No (or the countdown with ForceEndSessionAfterCountdown) ends the session.
        /// </summary>
        private void AutoCloseMeeeting_Closing(object sender, CancelEventArgs e)
        {
            if ((sender as AutoCloseMeetingWindow)?.Result == false)
                Messenger.Default.Notify(ApplicationCommands.CloseCurrentMeeting);
        }

#if OTHER_VERSION // a second snap after the list's swipe; HandleSwipe (the list's ScrollViewerEx) snaps it
        private async void CalendarList_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            ScrollViewerEx scrollViewer = CalendarList.FindRecursiveChild<ScrollViewerEx>(null, 10, false);
            scrollViewer?.ResetScrollAnimations();
            // Snaps back to the selected item after a swipe, using the same 400-unit item width.
            scrollViewer?.ScrollToHorizontalOffset(CalendarList.SelectedIndex * 400);
            await Task.Delay(20); // to make sure UI is updated
        }
#endif
    }
}
