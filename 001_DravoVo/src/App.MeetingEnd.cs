using MediaCaptureWPF;
using Newtonsoft.Json;
using DravoVo.Utils;
using System;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using Window = System.Windows.Window;

namespace DravoVo
{
    /// <summary>
    ///     Interaction logic for App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {
        async Task ShutDown()
        {
            try
            {
                if (IsMagoCastActive)
                    Messenger.Default.Notify("AppStopMagocast");

                Messenger.Default.Notify("AppCloseAllToolsWindow");

                // Read before the client stop, so the server is restarted afterwards only if it
                // was running when the meeting ended.
                var isServerRunning = ServerMeetingManager.Default.IsRunning;

                // A running client session is stopped; otherwise the meeting is only dropped from
                // the application state.
                if (ClientMeetingManager.Default.IsRunning)
                {
                    await ClientMeetingManager.Default.StopAsync();
                }
                else
                {
                    ApplicationManager.Default.CurrentMeeting = null;
                }

                // The end-of-meeting notice goes out only after the session is stopped or the
                // meeting is cleared.
                Messenger.Default.Notify("AppUserEndMeeting");

                if (isServerRunning)
                    ServerMeetingManager.Default.StartAsync().Forget();
            }
            catch
            {
            }
        }

        async void ExitApplicationDelayed()
        {
            // Waits 3 seconds, then exits.
            await Task.Delay(3000);

            ExitApplication();
        }


        void OnMagoRequestReceived(MeetingUser user)
        {
            var winPromptTitle = LanguageDictionary.Default.GetValue("MagoRequestPromptTitle");


            // The prompt window is found by a Name equal to its title, so repeated requests while
            // one prompt is open are ignored.
            if (!System.Windows.Application.Current.Windows.OfType<Window>().Any(x => x.Name == winPromptTitle))
            {
                var winPrompt = new PromptDialog(
                    string.Format(LanguageDictionary.Default.GetValue("MagoCastRequestConsent"),
                        user.UserNickname.ToUpper()), winPromptTitle, PromptDialog.IconType.Question,
                    PromptDialog.ButtonsType.YesNo);

                // Consent is read when the prompt unloads, so closing it by the timeout, or by any
                // choice other than yes, grants no input rights.
                winPrompt.Unloaded += (sx, ex) =>
                {
                    if (winPrompt.Result == true)
                        Messenger.Default.NotifyAsync("AppGiveUserInputRights", user.UserUniqueId).Forget();
                };
                winPrompt.Loaded += async (sx, ex) =>
                {
                    // The prompt closes itself 8 seconds after loading if nobody answers.
                    await Task.Delay(8000);
                    winPrompt.TryClose();
                };
                winPrompt.Show();
            }
        }

#if OTHER_VERSION // another version's tool windows (DrawingToolWindow, ChatWindow, ...) exist nowhere (README)
        void CloseAllWindow(Window win)
        {
            var isDialog = win.IsDialog();

            Type[] singleWindowsType =
            {
                typeof(DrawingToolWindow),
                typeof(PresentationActionsWindow),
                typeof(ChatWindow),
                typeof(VoteWindow),
                typeof(IssueReportingWindow),
                typeof(TimerWindow),
                typeof(ReactionsWindow),
                typeof(CountdownWindow),
                typeof(SmartController),
                typeof(TimerControllerWindow),
                typeof(VolumeControl),
                typeof(StreamStatusWindow),
                typeof(CaptureWindow),
                typeof(ScreenDrawingWindow),
                typeof(SettingsWindow),
                typeof(ReactionsWindow),
                typeof(VideoPlayerWindow),
                typeof(WheelSelectorWindow),
                typeof(FeedbackWindow),
                typeof(CountdownWindow),
                typeof(LoadingIndicatorWindow),
                typeof(MyAccountWindow),
                typeof(PauseWindow),
                typeof(AddRatingWindow),
                typeof(AddPersonalNoteWindow),
                typeof(AdjournMeetingWindow),
                typeof(ShareMeetingWindow),
                typeof(AddPersonalNoteWindow)
            };

            // Windows of the same type as the caller are skipped, so the caller stays open.
            foreach (var sWin in Windows
                .Cast<Window>()
                .Where(sWin => win.GetType() != sWin.GetType()))
            {
                // Only the listed tool and meeting window types are closed; any other window stays
                // open.
                if (!singleWindowsType.Contains(sWin.GetType()))
                    continue;

                sWin.UIThread(w =>
                {
                    // Each window is closed through its own UI-thread helper, so a window owned by
                    // another dispatcher is not touched from this thread.
                    w.CloseOnUIThread();
                });
            }
        }
#endif
    }
}
