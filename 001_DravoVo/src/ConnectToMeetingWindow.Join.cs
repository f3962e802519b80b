/*
 * Joins a meeting from this window in two ways: a button handler opens the account dialog, and an
 * async routine sends a join request through the messenger, showing a progress panel while it
 * waits. On success the window closes; on failure the connect panel returns, the QR handler is
 * re-attached and the PIN is cleared. connectCTS is shared across calls: each new connect cancels
 * and disposes the previous source before creating its own.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using DravoVo.Utils;
using NLog;
using System.Threading.Tasks;

namespace DravoVo
{
    /// <summary>
    /// Interaction logic for ConnectToMeetingWindow.xaml
    /// </summary>
    public partial class ConnectToMeetingWindow : BaseWindow
    {
        private async void ConnectCnt_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            try
            {
                // Blocks further clicks during the delay and while the dialog is open; the finally
                // restores it even if something throws.
                button.IsHitTestVisible = false;
                await Task.Delay(500);
                // The delay gives the window time to start closing; if it has, no dialog is
                // opened.
                if (isClosing)
                    return;
                // Runs when this window raises Closing while the account dialog is open, and skips
                // a sender that is not a visible window.
                System.ComponentModel.CancelEventHandler closevhdr = delegate (object sx, System.ComponentModel.CancelEventArgs form)
                {
                    Window window = sx as Window;
                    if (window == null || !window.IsVisible)
                        return;
                    window.TryClose();
                };

                SOLRITRAAccountWindow accountDialog = new SOLRITRAAccountWindow
                {
                    Owner = this
                };
                // The handler stays attached only while ShowDialog blocks, and is removed once the
                // dialog returns.
                Closing += closevhdr;
                accountDialog.ShowDialog();
                Closing -= closevhdr;

            }
            catch { }
            finally
            {
                button.IsHitTestVisible = true;
            }
        }

        private async Task<bool> ConnectAsync(string url, string meetingId, string pin)
        {
            var complete = false;
            QrWebCamControl qrWebCam = null;

            if (connectCTS != null)
            {
                connectCTS.TryCancel();
                connectCTS.Dispose();
            }

            try
            {
                // Unsubscribing stops a decoded QR code from starting a second connect while this
                // one runs; the handler is re-added in the finally only on failure.
                qrWebCam = CamContainer.FindRecursiveChild<QrWebCamControl>(null, 1000, false);
                if (qrWebCam is object)
                {
                    qrWebCam.QrDecoded -= QrWebCamControl_QrDecoded;
                }

                if (string.IsNullOrEmpty(url))
                {
                    PromptDialog.ShowAlert(this, LanguageDictionary.Default.GetValue("ConnectMeetingUrlNotValid"));
                    // Returning here still runs the finally, so the panels are reset and the PIN
                    // cleared.
                    return complete;
                }

                connectCTS = new CancellationTokenSource();

                var server = new ServerConnection();
                server.ServerUrl = url;
                server.MeetingId = meetingId;
                server.PIN = pin;

                var ctx = connectCTS.Token;
                // complete becomes true only when the callback reports no error, and the finally
                // reads it after the await.
                var tsk = Messenger.Default.NotifyAsync("JoinToMeeting", server, true, new Action<ActionResult<Meeting>>((resultAction) =>
                {
                    if (!string.IsNullOrEmpty(resultAction.Error))
                    {
                        ConnectCnt.Visibility = Visibility.Visible;
                        SyncCnt.Visibility = Visibility.Collapsed;
                        // Lets the panel swap render before the alert opens.
                        System.Windows.Forms.Application.DoEvents();
                        PromptDialog.ShowAlert(this, resultAction.Error);
                        return;
                    }
                    complete = true;
                    AddItemToHistoryList(url);
                    
                }), ctx);

                ConnectCnt.Visibility = Visibility.Collapsed;
                SyncCnt.Visibility = Visibility.Visible;
                SyncProgressText.Text = LanguageDictionary.Default.GetValue("ConnectMeetingConnecting");
                await tsk;


            }
            catch
            {
                // Any exception, cancellation included, counts as a failed join.
                complete = false;
            }
            finally
            {
                if (complete)
                {
                    // DialogResult is set only when the window was shown modally, with userClosed
                    // set just before it.
                    if (this.IsModal())
                    {
                        userClosed = true;
                        DialogResult = true;
                    }
                    this.TryClose();
                }
                else
                {
                    ConnectCnt.Visibility = Visibility.Visible;
                    SyncCnt.Visibility = Visibility.Collapsed;
                    System.Windows.Forms.Application.DoEvents();

                    if (qrWebCam is object)
                    {
                        qrWebCam.QrDecoded += QrWebCamControl_QrDecoded;
                    }

                    //Cleaining the textbox from the password characters
                    PIN.SetPassword("");
                    PIN.Focus();
                }
            }

            return complete;
        }

    }
}
