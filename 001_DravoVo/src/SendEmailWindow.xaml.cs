/*
 * A WPF window that lets the user write an email with file attachments and send it over SMTP,
 * using the server settings held by ApplicationManager. The constructors chain: the participants
 * overload calls the attachments overload, which calls the parameterless one, and the recipient
 * box is pre-filled from participant emails. The send button checks the recipient and subject,
 * swaps to a progress panel and awaits SendSMTPEmailAsync, which wraps the event-based
 * SmtpClient.SendAsync in a TaskCompletionSource. The outcome goes into Result, and sendCTS is
 * shared between sending and OnUnloaded so unloading can cancel a pending send.
 */
using DravoVo.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace DravoVo
{
    /// <summary>
    /// 會議在會前與會後通知用信視窗
    /// </summary>
    public partial class SendEmailWindow : BaseWindow
    {
        /// <summary>
        /// 郵件參數物件
        /// </summary>
        private class EmailObject
        {
            /// <summary>
            /// 取得或設定收件人
            /// </summary>
            public string EmailTo { get; set; }
            /// <summary>
            /// 取得或設定郵件主旨
            /// </summary>
            public string EmailSubject { get; set; }
            /// <summary>
            /// 取得或設定郵件內容
            /// </summary>
            public string EmailMessage { get; set; }
            /// <summary>
            /// 取得或設定郵件附件
            /// </summary>
            public List<EmailAttachment> EmailAttachment { get; set; }
        }

        /// <summary>
        /// 傳送郵件的取消來源
        /// </summary>
        private CancellationTokenSource sendCTS;

        /// <summary>
        /// 夠參數初始化
        /// </summary>
        /// <param name="attachedItems">附件列表</param>
        /// <param name="participants">參與者列表,如果不適用,可略過參數或指定為null</param>
        public SendEmailWindow(List<EmailAttachment> attachedItems, List<MeetingParticipant> participants) : this(attachedItems)
        {
            // Builds a semicolon-separated list, e.g. participants with "a@x" and "b@y" give "a@x;
            // b@y; ". A null participant or email adds only "; ", which the split in
            // SendSMTPEmailAsync later drops as whitespace.
            string mail = "";
            try
            {
                if (participants != null && participants.Count() > 0)
                {
                    foreach (var participant in participants)
                    {
                        mail += participant?.Email + "; ";
                    }
                }
            }
            catch (Exception)
            {
                // On any exception the box is left empty rather than holding a partial list.
                mail = "";
            }

            EmailTo.Text = mail;
        }

        /// <summary>
        /// 附加檔案列表
        /// </summary>
        List<EmailAttachment> emailAttachment;

        /// <param name="attachedItems">附件列表.可用來處理日程提醒附件.也可來處理會前會後提醒的附件</param>
        public SendEmailWindow(List<EmailAttachment> attachedItems) : this()
        {
            // The list is kept by reference and its Count is read at once, so attachedItems must
            // not be null on this path.
            emailAttachment = attachedItems;
            // E.g. three attachments show "3 " followed by the localized label.
            EmailAttachmentText.Text = emailAttachment.Count.ToString() + " " +
                                       LanguageDictionary.Default.GetValue("SendEmailAttachment");
        }

        /// <summary>
        /// 建構
        /// </summary>
        public SendEmailWindow()
        {
            InitializeComponent();
            // Produces "AppName - localized title".
            Title = string.Format("{0} - {1}", App.Current.OwnerCustomizations.AppName, 
                                  LanguageDictionary.Default.GetValue("SendEmailTitle"));
            this.MakeDragging();
        }

        /// <summary>
        /// 傳送結果
        /// </summary>
        public bool? Result { get; private set; } = null;

        /// <summary>
        /// 載入事件
        /// </summary>
        protected override void OnLoaded()
        {
            base.OnLoaded();
            EmailTo.Focus();
        }

        /// <summary>
        /// Cancellation is requested before Dispose, because a disposed CancellationTokenSource can
        /// no longer be cancelled, so a send still in flight gets its registered cancel callback.
        /// </summary>
        protected override void OnUnloaded()
        {
            base.OnUnloaded();
            sendCTS?.TryCancel();
            if (sendCTS != null)
            {
                sendCTS.Dispose();
            }
           
        }

        /// <summary>
        /// 傳送郵件按鈕點擊
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void ButtonSend_Click(object sender, RoutedEventArgs e)
        {
            // Turning off hit testing blocks repeated clicks during the delay; it is turned back
            // on only on the validation-failure paths.
            var button = sender as Button;

            button.IsHitTestVisible = false;
            await Task.Delay(500);

            // The window may have started closing during the 500 ms wait, in which case nothing is
            // sent.
            if (this.isClosing)
                return;

            // Only checks that some '@' appears anywhere; addresses are filtered one by one in
            // SendSMTPEmailAsync.
            if (!EmailTo.Text.Contains("@"))
            {
                button.IsHitTestVisible = true;
                PromptDialog.ShowAlert(this, LanguageDictionary.Default.GetValue("SendEmailErrorTo"));
                return;
            }

            if (string.IsNullOrEmpty(EmailSubject.Text))
            {
                button.IsHitTestVisible = true;
                PromptDialog.ShowAlert(this, LanguageDictionary.Default.GetValue("SendEmailErrorSubject"));
                return;
            }

            // UpdateLayout applies the panel swap now, so the progress view shows before the send
            // is awaited.
            ProgressCnt.Visibility = Visibility.Visible;
            EmailCnt.Visibility = Visibility.Collapsed;
            this.UpdateLayout();

            try
            {
                var email = new EmailObject();
                email.EmailTo = EmailTo.Text;
                email.EmailMessage = EmailMessage.Text;
                email.EmailSubject = EmailSubject.Text;
                //設定附件
                if (emailAttachment != null && emailAttachment.Count > 0)
                {
                    email.EmailAttachment = this.emailAttachment;
                }

                // A new source is made for each send and kept in the field so OnUnloaded can
                // cancel it.
                sendCTS = new CancellationTokenSource();
                var token = sendCTS.Token;

                bool isOK = false;

                isOK = await SendSMTPEmailAsync(email, token);

                //判斷是否有傳送失敗的郵件
                if (!isOK)
                {
                    // Throwing sends a failed result into the same catch as other errors, so both
                    // set Result to false.
                    throw new Exception("Send error");
                }

                Result = true;

                // The window is hidden before the success prompt, and the finally block then
                // closes it.
                this.TryHide();
                PromptDialog.ShowInfo(this, LanguageDictionary.Default.GetValue("SendEmailSuccess"));
                
            }
            catch
            {
                Result = false;
            }
            finally
            {
                // Runs after success and failure alike, so after a send attempt the window never
                // returns to the edit form.
                this.TryClose();
            }
            
        }

        /// <summary>
        /// 關閉
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            // The whole window stops taking input; if it is not already closing after 250 ms,
            // Result is set to null to mark that nothing was sent.
            this.IsHitTestVisible = false;

            await Task.Delay(250);

            if (!this.isClosing)
            {
                Result = null;
                this.TryClose();
            }
        }

        /// <summary>
        /// 以SMTP伺服器傳送郵件
        /// </summary>
        /// <param name="email">郵件參數</param>
        /// <param name="cancel">取消權杖</param>
        /// <returns>是否傳送成功</returns>
        private async Task<bool> SendSMTPEmailAsync(EmailObject email, CancellationToken cancel = default(CancellationToken))
        {
            SmtpClient smtpClient = null;
            TaskCompletionSource<bool> tcs = null;

            if (cancel.IsCancellationRequested)
                return false;

            string sender = ApplicationManager.Default.EmailSender;
            int port = Converter.ToInteger(ApplicationManager.Default.SMTPPort, 0);
            string password = ApplicationManager.Default.SMTPPassword;
            bool enableSsl = ApplicationManager.Default.SMTPEnalbleSSL;
            string server = ApplicationManager.Default.SMTPServer;

            bool isSent = false;
            MailMessage mailMessage = null;

            try
            {
                smtpClient = new SmtpClient();
                smtpClient.UseDefaultCredentials = false;
                // The configured sender address serves both as the SMTP login name and, below, as
                // the From address.
                smtpClient.Credentials = new NetworkCredential(sender, password);
                smtpClient.Host = server;
                smtpClient.Port = port;
                smtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;
                smtpClient.EnableSsl = enableSsl;
                smtpClient.Timeout = 10000;

                mailMessage = new MailMessage();
                mailMessage.From = new MailAddress(sender);

                //設定收件人
                var addresses = email.EmailTo.Split(new string[] { ";", Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                // Entries come from splitting on ";" and newlines, e.g. "a@x; b@y; " gives "a@x",
                // " b@y" and " ". Blank entries and entries without '@' are skipped silently.
                foreach (var address in addresses)
                {
                    if (string.IsNullOrWhiteSpace(address.Trim()))
                        continue;

                    if (!address.Contains("@"))
                        continue;

                    mailMessage.To.Add(address);
                }

                mailMessage.Subject = email.EmailSubject;
                mailMessage.Body = email.EmailMessage;
                mailMessage.BodyEncoding = Encoding.UTF8;
                // Asks the server for a delivery status notice only when delivery fails.
                mailMessage.DeliveryNotificationOptions = DeliveryNotificationOptions.OnFailure;

                //設定附件
                if (email.EmailAttachment != null && email.EmailAttachment.Count > 0)
                {
                    foreach (var item in email.EmailAttachment)
                    {
                        // Each file is attached with a generic binary content type, and its
                        // display name is replaced by item.FileName.
                        var attachment = new Attachment(item.FilePath, "application/octet-stream");
                        attachment.ContentDisposition.FileName = item.FileName;
                        mailMessage.Attachments.Add(attachment);
                    }
                }

                // The source turns the SendCompleted event into an awaitable task. Both the cancel
                // callback and the event use TrySetResult, so whichever comes first decides the
                // result.
                tcs = new TaskCompletionSource<bool>();
                smtpClient.SendAsync(mailMessage, Guid.NewGuid());

                cancel.Register(() =>
                {
                    // Cancelling the token stops the SMTP send and completes the task with false
                    // at once.
                    smtpClient.SendAsyncCancel();
                    tcs.TrySetResult(false);
                });

                smtpClient.SendCompleted += (s, args) =>
                {
                    // A cancelled send or one with an Error yields false; only a clean completion
                    // yields true.
                    if (args.Cancelled)
                    {
                        tcs.TrySetResult(false);
                        return;
                    }

                    if (args.Error == null)
                    {
                        tcs.TrySetResult(true);
                        return;
                    }

                    tcs.TrySetResult(false);
                };

                await tcs.Task;
                // The task has already completed after the await, so reading Result here does not
                // block.
                isSent = tcs.Task.Result;
            }
            catch (Exception ex)
            {
                // Exceptions after cancellation was requested are expected and are not logged; any
                // exception leaves isSent false.
                if (!cancel.IsCancellationRequested)
                {
                    var logger = ServiceLocator.Default.Resolve<ILogger>();
                    logger?.Error(ex);
                }
            }
            finally
            {
                // Both are disposed only after the task has completed or an exception was caught;
                // disposing the MailMessage also disposes its attachments.
                mailMessage?.Dispose();
                smtpClient?.Dispose();
            }

            return isSent;
        }

        /// <summary>
        /// 視窗尺寸變更事件.若尺寸改變,則置中
        /// </summary>
        /// <param name="e"></param>
        protected override void OnSizeChanged(SizeChangedEventArgs e)
        {
            base.OnSizeChanged(e);
            if (this.IsLoaded)
            {
                // Keeps the window centred on its old centre, e.g. a height growth of 100 moves
                // Top up by 50. IsLoaded skips the resizes made during first layout.
                this.Top = this.Top - (e.NewSize.Height - e.PreviousSize.Height) / 2;
                this.Left = this.Left - (e.NewSize.Width - e.PreviousSize.Width) / 2;
            }
        }
    }
}
