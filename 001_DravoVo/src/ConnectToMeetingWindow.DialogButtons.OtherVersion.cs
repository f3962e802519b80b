/*
 * Handles the three dialog buttons of the connect-to-meeting window. Each click handler disables
 * its button, waits half a second, returns early if the window has begun closing, then acts, and
 * re-enables the button in finally. Share opens a modal child window, join drops a non-whiteboard
 * meeting and closes this window, and setup toggles the ultrasonic listening flag. CloseWithDelay
 * closes after a shorter pause unless closing is already under way.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DravoVo.Utils;

namespace DravoVo
{
    /// <summary>
    /// Interaction logic for ConnectToMeetingWindow.xaml
    /// </summary>
    public partial class ConnectToMeetingWindow : BaseWindow
    {
        public ConnectToMeetingWindow()
        {
            InitializeComponent();
        }

        private async void ButtonShareMeeting_Click(object sender, RoutedEventArgs e)
        {
            Button joinButton = sender as Button;
            try
            {
                // Hit testing is turned off to block repeat clicks during the delay and the work
                // after it; the finally block turns it back on after an early return or an
                // exception.
                joinButton.IsHitTestVisible = false;
                await Task.Delay(500);

                if (this.isClosing)
                {
                    return;
                }

                if (ApplicationManager.Default.IsSolritraAccountVerified != true)
                {
                    return;
                }

                ShareMeetingWindow shareMeetingWindow = new ShareMeetingWindow() { Owner = this };
                // While the child dialog is open, every attempt to close this owner window is
                // cancelled; the handler is removed once ShowDialog returns.
                CancelEventHandler onClosing = (s, cne) => { cne.Cancel = true; };

                this.Closing += onClosing;
                shareMeetingWindow.ShowDialog();
                this.Closing -= onClosing;
            }
            catch { }
            finally
            {
                joinButton.IsHitTestVisible = true;
            }
        }


        private async void ButtonJoinMeeting_Click(object sender, RoutedEventArgs e)
        {
            Button joinButton = sender as Button;
            try
            {
                joinButton.IsHitTestVisible = false;
                await Task.Delay(500);

                if (this.isClosing)
                {
                    return;
                }

                if (ApplicationManager.Default.IsSolritraAccountVerified != true)
                {
                    return;
                }

                // A meeting that is already a whiteboard is kept; a meeting of any other type is
                // cleared before whiteboard mode is switched on.
                if(ApplicationManager.Default.CurrentMeeting != null && ApplicationManager.Default.CurrentMeeting.Type != MeetingType.Whiteboard)
                {
                    ApplicationManager.Default.CurrentMeeting = null;
                }
                App.Current.IsWhiteboardActive = true;

                // WPF only allows DialogResult to be set on a window shown as a dialog, so
                // userClosed and the result are set only in that case.
                if (this.IsModal())
                {
                    this.userClosed = true;
                    this.DialogResult = true;
                }
                this.TryClose();
            }
            catch { }
            finally
            {
                joinButton.IsHitTestVisible = true;
            }
        }

        private async void ButtonDuoSetup_Click(object sender, RoutedEventArgs e)
        {
            Button joinButton = sender as Button;
            try
            {
                joinButton.IsHitTestVisible = false;
                await Task.Delay(500);

                if (this.isClosing)
                {
                    return;
                }

                // The USonic.exe process tree is ended on every click, before the flag is toggled.
                Utils.Utils.EndProcessTree("USonic.exe");

                if (ApplicationManager.Default.UltrasonicListeningEnable == true)
                {
                    ApplicationManager.Default.UltrasonicListeningEnable = false;
                }
                else
                {
                    // Only the enabling branch calls UpdateUltrasonic(true).
                    ApplicationManager.Default.UltrasonicListeningEnable = true;
                    App.Current.UpdateUltrasonic(true);
                }
            }
            catch { }
            finally
            {
                joinButton.IsHitTestVisible = true;
            }
        }

        private async void CloseWithDelay()
        {
            this.IsHitTestVisible = false;
            await Task.Delay(250);

            if (!this.isClosing)
            {
                this.userClosed = true;
                this.TryClose();
            }
        }
    }
}
