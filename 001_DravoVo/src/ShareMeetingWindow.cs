/*
 * Runs the window that shares the current meeting. On load it either requests a share through
 * PlannedMeetingService or, when the meeting already has a shared link, shows the participant list
 * and invite controls. Buttons copy an invite text, join the planned meeting, regenerate the
 * share, add participants and mail the link over SMTP. Each network operation first cancels every
 * other one, owns one cancellation source and drives IsBusy. Results and errors are written only
 * while its token is uncancelled. Copying raises "AppLinkCopied" through Messenger, which
 * OnAppLinkCopied handles after OnLoaded registers it.
 */
using Artefact.Animation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DravoVo.TouchUtils;
using DravoVo.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace DravoVo
{
	public partial class ShareMeetingWindow : BaseWindow
	{
		/// <summary>
		/// Carries what SendSMTPEmailAsync reads; EmailTo may hold several addresses separated by
		/// ";" or new lines, and a null EmailAttachment counts as none.
		/// </summary>
		private class EmailObject
		{
			public string EmailTo
			{
				get;
				set;
			}

			public string EmailSubject
			{
				get;
				set;
			}

			string emailMessage;

			public string EmailMessage
			{
				get
				{
					return emailMessage;
				}
				set
				{
					emailMessage = value;
				}
			}

			public List<EmailAttachment> EmailAttachment
			{
				get;
				set;
			}
		}

		/// <summary>
		/// Written only when GetShareMeetingAsync ends uncancelled: true if that failure's message
		/// contained "exceeded", false after any other outcome.
		/// </summary>
		bool hasExceededError;

		/// <summary>
		/// While false, StopClosing cancels every close attempt; ConnectToPlannedMeetingAsync
		/// resets it before joining.
		/// </summary>
		bool userClosed;

		/// <summary>
		/// Runs on the UI thread via Dispatcher.Invoke and removes an earlier copy message, so
		/// repeated copies show one. The new message starts 10 px up, fades and slides in over 0.5
		/// s, stays 2 s, then fades out and unloads.
		/// </summary>
		private void OnAppLinkCopied(object obj)
		{
			Dispatcher.Invoke((Action)delegate
			{
				ContentControl info = mainGrid.FindRecursiveChildByName<ContentControl>("copyLinkMessage", 1000);
				// The delegate captures the variable info, which is reassigned to the new message
				// before it runs, so it unloads the new message.
				EaseObjectHandler onComplete = delegate
				{
					info.Unload();
				};
				if (info != null)
				{
					info.Unload();
				}
				ContentControl message = new ContentControl
				{
					Name = "copyLinkMessage",
					ContentTemplate = TryFindResource("CopyLinkMessage") as DataTemplate,
					HorizontalAlignment = HorizontalAlignment.Center,
					VerticalAlignment = VerticalAlignment.Top,
					Margin = new Thickness(30.0),
					IsHitTestVisible = false,
					Content = LanguageDictionary.Default.GetValue("ShareMeetingCopied"),
					Opacity = 0.0
				};
				info = message;
				info.NormalizeTransformGroup();
				info.Loaded += async delegate
				{
					info.OffsetTo(0.0, -10.0);
					info.AutoAlphaCollapsedTo(1.0, 0.5, AnimationTransitions.SineEaseOut, 0.0);
					info.OffsetTo(0.0, 0.0, 0.5, AnimationTransitions.SineEaseOut, 0.0);
					await Task.Delay(2000);
					info.AutoAlphaCollapsedTo(0.0, 0.5, AnimationTransitions.SineEaseOut, 0.0).OnComplete(onComplete);
				};
				mainGrid.Children.Add(info);
			}, DispatcherPriority.Normal);
		}

		/// <summary>
		/// After a 500 ms pause the invite text is built from a template file named after the
		/// current culture plus ".InviteText.txt". Any exception is swallowed, and finally
		/// re-enables the button.
		/// </summary>
		private async void ButtonCopyShareMeetingLink_Click(object sender, RoutedEventArgs e)
		{
			ButtonEx button = sender as ButtonEx;
			button.IsHitTestVisible = false;
			await Task.Delay(500);
			if (isClosing)
			{
				return;
			}
			try
			{
				// Without a shared link nothing is copied and no message appears.
				if (!string.IsNullOrEmpty(ApplicationManager.Default.CurrentShareMeeting.SharedLink))
				{
					string fileName = (Application.Current as App).CurrentCulture + ".InviteText.txt";
					string path = "{AppFolder}/MailTemplate/" + fileName;
					path = FileUtils.GetAbsolutePath(path);
					string text = null;
					if (File.Exists(path))
					{
						text = FileUtils.ReadAllText(path);
					}
					else
					{
						// With no template file, the clipboard receives only the link.
						text = "{SharedLink}";
					}
					if (!string.IsNullOrEmpty(text))
					{
						text = text.Replace("{SharedLink}", ApplicationManager.Default.CurrentShareMeeting.SharedLink);
						text = text.Replace("{ServerUrl}", ApplicationManager.Default.CurrentShareMeeting.ServerUrl);
						text = text.Replace("{ShortID}", ApplicationManager.Default.CurrentShareMeeting.ShortId);
						text = text.Replace("{ClientPin}", ApplicationManager.Default.CurrentShareMeeting.ClientPin);
					}
					Clipboard.SetText(text);
					Messenger.Default.Notify("AppLinkCopied", this);
				}
			}
			catch
			{
			}
			finally
			{
				button.IsHitTestVisible = true;
			}
		}

		private async void ButtonConnectToShareMeeting_Click(object sender, RoutedEventArgs e)
		{
			ButtonEx button = sender as ButtonEx;
			button.IsHitTestVisible = false;
			await Task.Delay(500);
			if (isClosing)
			{
				return;
			}
			PlannedMeeting plannedMeeting = button.DataContext as PlannedMeeting;
			await ConnectToPlannedMeetingAsync(plannedMeeting);
		}

		/// <summary>
		/// Joins the planned meeting while blocking the window from closing. In finally, closing is
		/// allowed again. Only an uncancelled run clears IsBusy and closes the window; if another
		/// operation or unloading cancelled it, the token callback has already cleared IsBusy and
		/// the window stays open.
		/// </summary>
		async Task ConnectToPlannedMeetingAsync(PlannedMeeting plannedMeeting)
		{
			StopAllMeetingPendingActions();
			connectCTS = new CancellationTokenSource();
			CancellationToken token = connectCTS.Token;
			try
			{
				// Removing before adding keeps a single subscription when this runs more than
				// once.
				Closing -= StopClosing;
				Closing += StopClosing;
				userClosed = false;
				IsBusy = true;
				// Cancellation clears IsBusy at once, without waiting for the join to return.
				token.Register(delegate
				{
					IsBusy = false;
				});
				List<Window> windows = new List<Window>();
				windows.Add(this);
				// A dialog also spares its owner, so closing the tool windows leaves both open.
				if (this.IsDialog() && Owner != null)
				{
					windows.Add(Owner);
				}
				Messenger.Default.Notify("AppCloseAllToolsWindow", windows);
				// The joined meeting takes the share's link, which the window (participants, Invite)
				// and the share buttons read from the current meeting.
				await Messenger.Default.NotifyAsync("AppJoinPlannedMeeting", plannedMeeting, false, new Action<ActionResult<Meeting>>(result => result.Result?.SetSharedLink(plannedMeeting.SharedLink)), token);
			}
			catch
			{
			}
			finally
			{
				Closing -= StopClosing;
				if (!token.IsCancellationRequested)
				{
					IsBusy = false;
					this.TryClose();
				}
			}
		}

		void StopClosing(object sender, CancelEventArgs e)
		{
			e.Cancel = !userClosed;
		}

		/// <summary>
		/// Called before each operation and on unload. Cancelling first runs the registered
		/// callbacks (IsBusy reset, SMTP cancel) before disposal, and nulling lets later ?. calls
		/// skip.
		/// </summary>
		void StopAllMeetingPendingActions()
		{
			shareCTS?.TryCancel();
			shareCTS?.Dispose();
			shareCTS = null;
			connectCTS?.TryCancel();
			connectCTS?.Dispose();
			connectCTS = null;
			sendEmailCTS?.TryCancel();
			sendEmailCTS?.Dispose();
			sendEmailCTS = null;
		}

		protected override async void OnLoaded()
		{
			base.OnLoaded();
			MousePointerDevice.RegisterEvents(this);
			// No link yet: the checkbox is cleared, so the first share is created with
			// createUnique true. A null result leaves CurrentShareMeeting unchanged.
			if (string.IsNullOrEmpty(ApplicationManager.Default.CurrentMeeting.SharedLink))
			{
				ProtectWithModeratorPin.IsChecked = false;
				PlannedMeeting plannedMeeting = await GetShareMeetingAsync();
				if (plannedMeeting != null)
				{
					ApplicationManager.Default.CurrentShareMeeting = plannedMeeting;
				}
			}
			else
			{
				ConnectButton.Visibility = Visibility.Collapsed;
				ProtectGrid.Visibility = Visibility.Collapsed;
				ParticipantsGrid.Visibility = Visibility.Visible;
				// The invite controls show only with complete SMTP settings; the text depends on
				// whether the meeting already has data.
				if (ApplicationManager.Default.IsSMTPSettingComplete)
				{
					bool hasData = LayerWindow.MeetingHasData(ApplicationManager.Default.CurrentMeeting).Item1;
					InviteText.Text = (hasData ? LanguageDictionary.Default.GetValue("ShareMeetingInvite") : LanguageDictionary.Default.GetValue("ShareMeetingInviteAndStart"));
					InviteButton.Visibility = Visibility.Visible;
				}
			}
			listParticipants.SelectAll();
			// This registration comes after the awaited share request.
			Messenger.Default.RegisterAction("AppLinkCopied", new Action<object>(OnAppLinkCopied));
		}

		protected override void OnUnloaded()
		{
			StopAllMeetingPendingActions();
			base.OnUnloaded();
		}

		protected override void OnSizeChanged(SizeChangedEventArgs e)
		{
			base.OnSizeChanged(e);
			// Shifts by half the size change to keep the window centred: growing 100 px taller
			// moves Top up 50 px.
			if (IsLoaded)
			{
				Top = Top - (e.NewSize.Height - e.PreviousSize.Height) / 2.0;
				Left = Left - (e.NewSize.Width - e.PreviousSize.Width) / 2.0;
			}
		}

		/// <summary>
		/// createUnique is the inverse of the checkbox, and sourceId passes the previous share's
		/// source. Errors map to messages by substring checks in order, first match winning. A
		/// message containing both "Expired" and "exceeded" shows the expired text and leaves
		/// hasExceededError false. Any failure returns null.
		/// </summary>
		async Task<PlannedMeeting> GetShareMeetingAsync(string sourceId = null)
		{
			StopAllMeetingPendingActions();
			shareCTS = new CancellationTokenSource();
			CancellationToken token = shareCTS.Token;
			PlannedMeeting plannedMeeting = null;
			bool exceeded = false;
			try
			{
				IsBusy = true;
				token.Register(delegate
				{
					IsBusy = false;
				});
				string subject = "Host meeting from " + ApplicationManager.Default.MeetingRoomName;
				bool createUnique = !ProtectWithModeratorPin.IsChecked.GetValueOrDefault();
				plannedMeeting = await PlannedMeetingService.CreateShareAsync(createUnique, sourceId, subject, token);
				if (plannedMeeting == null)
				{
					// A null result thus takes the error path and ends in
					// "DialogConnectionNotSuccessful".
					throw new NullReferenceException("PlannedMeeting cannot be null");
				}
			}
			catch (Exception ex)
			{
				// A cancelled request is neither logged nor shown, because a newer operation
				// replaced it.
				if (!token.IsCancellationRequested)
				{
					ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
					if (ex.Message?.Contains("License server") == true)
					{
						LastErrorMessage = LanguageDictionary.Default.GetValue("SOLRITRALicenseError");
					}
					else if (ex.Message?.Contains("Expired") == true)
					{
						LastErrorMessage = LanguageDictionary.Default.GetValue("SOLRITRALicenseExpired");
					}
					else if (ex.Message?.Contains("Locked") == true)
					{
						LastErrorMessage = LanguageDictionary.Default.GetValue("SOLRITRAUserLocked");
					}
					else if (ex.Message?.Contains("exceeded") == true)
					{
						exceeded = true;
						LastErrorMessage = LanguageDictionary.Default.GetValue("SOLRITRAExceededMeetings");
					}
					else
					{
						LastErrorMessage = LanguageDictionary.Default.GetValue("DialogConnectionNotSuccessful");
					}
				}
			}
			finally
			{
				if (!token.IsCancellationRequested)
				{
					hasExceededError = exceeded;
					IsBusy = false;
				}
			}
			return plannedMeeting;
		}

		async void ButtonClose_Click(object sender, RoutedEventArgs e)
		{
			// Blocks input on the whole window for the 250 ms pause before closing.
			IsHitTestVisible = false;
			await Task.Delay(250);
			if (!isClosing)
			{
				this.TryClose();
			}
		}

		async void ProtectWithModeratorPin_Click(object sender, RoutedEventArgs e)
		{
			CheckBoxEx checkBox = sender as CheckBoxEx;
			checkBox.IsHitTestVisible = false;
			await Task.Delay(500);
			if (!isClosing)
			{
				// Regenerates the share from the current SourceId; on failure the previous share
				// stays current. The checkbox is re-enabled only when the window is not closing.
				string sourceId = ApplicationManager.Default.CurrentShareMeeting?.SourceId;
				PlannedMeeting plannedMeeting = await GetShareMeetingAsync(sourceId);
				if (plannedMeeting != null)
				{
					ApplicationManager.Default.CurrentShareMeeting = plannedMeeting;
				}
				checkBox.IsHitTestVisible = true;
			}
		}

		private void CheckAll_Checked(object sender, RoutedEventArgs e)
		{
			try
			{
				if (checkAll.IsChecked == true)
				{
					listParticipants.SelectAll();
				}
				else
				{
					listParticipants.UnselectAll();
				}
			}
			catch
			{
			}
		}

		private void AddNewParticipantEmail_Click(object sender, RoutedEventArgs e)
		{
			AddCurrentParticipantEmail();
		}

		/// <summary>
		/// The only check is a non-empty text containing "@": "abc" is discarded, while "a@b" is
		/// accepted. The new participant is added to the meeting, added to and selected in the
		/// list, and scrolled into view. The text box is cleared in every case.
		/// </summary>
		private void AddCurrentParticipantEmail()
		{
			string email = newPartecipantEmail.Text;
			MeetingParticipant participant;
			if (!string.IsNullOrEmpty(email))
			{
				if (email.Contains("@"))
				{
					participant = new MeetingParticipant
					{
						FullName = email
					};
					participant.Email = email;
					participant.IsOptional = false;
				}
				else
				{
					newPartecipantEmail.Text = "";
					return;
				}
			}
			else
			{
				newPartecipantEmail.Text = "";
				return;
			}
			ApplicationManager.Default.CurrentMeeting.Participants.Add(participant);
			(listParticipants.Selected)?.Add(participant);
			listParticipants.SelectedItem = participant;
			listParticipants.FindRecursiveChild<ScrollViewer>(null, 1000)?.ScrollToBottom();
			newPartecipantEmail.Text = "";
		}

		/// <summary>
		/// Mails the shared link to the selected participants through the SMTP settings; a failed
		/// send shows as LastErrorMessage.
		/// </summary>
		private async void InviteButton_Click(object sender, RoutedEventArgs e)
		{
			ButtonEx button = sender as ButtonEx;
			button.IsHitTestVisible = false;
			try
			{
				// Joins the selected participants' addresses with ";": two selected give
				// "a@x;b@y". With none selected or no shared link, it returns early and finally
				// still resets IsBusy and the button.
				string emailTo = string.Join(";", listParticipants.SelectedItems.OfType<MeetingParticipant>().Select(p => p.Email));
				PlannedMeeting shareMeeting = ApplicationManager.Default.CurrentShareMeeting;
				if (string.IsNullOrEmpty(emailTo) || string.IsNullOrEmpty(shareMeeting?.SharedLink))
				{
					return;
				}
				StopAllMeetingPendingActions();
				sendEmailCTS = new CancellationTokenSource();
				IsBusy = true;
				EmailObject email = new EmailObject
				{
					EmailTo = emailTo,
					EmailSubject = "Host meeting from " + ApplicationManager.Default.MeetingRoomName,
					EmailMessage = shareMeeting.SharedLink
				};
				// The error appears only for an uncancelled failure; ?. is needed because another
				// operation may have nulled sendEmailCTS during the await.
				if (!await SendSMTPEmailAsync(email, sendEmailCTS.Token) && sendEmailCTS?.IsCancellationRequested == false)
				{
					LastErrorMessage = LanguageDictionary.Default.GetValue("DialogConnectionNotSuccessful");
				}
			}
			finally
			{
				IsBusy = false;
				button.IsHitTestVisible = true;
			}
		}

		/// <summary>
		/// Builds the client and message from the SMTP settings in ApplicationManager. It keeps
		/// only split entries containing "@", sends the body as HTML and waits on a
		/// TaskCompletionSource. Completion, error, cancel and the token all call TrySetResult, so
		/// the first outcome wins. Any exception is logged unless cancelled and yields false.
		/// Message and client are disposed in every case.
		/// </summary>
		async Task<bool> SendSMTPEmailAsync(EmailObject email, CancellationToken cancel = default)
		{
			if (cancel.IsCancellationRequested)
			{
				return false;
			}
			string host = ApplicationManager.Default.SMTPServer;
			int port = Converter.ToInteger(ApplicationManager.Default.SMTPPort, 0, null);
			bool enableSSL = ApplicationManager.Default.SMTPEnalbleSSL;
			string from = ApplicationManager.Default.EmailSender;
			string pwd = ApplicationManager.Default.SMTPPassword;
			bool success = false;
			SmtpClient smtpClient = null;
			MailMessage mailMessage = null;
			try
			{
				smtpClient = new SmtpClient();
				smtpClient.UseDefaultCredentials = false;
				smtpClient.Credentials = new NetworkCredential(from, pwd);
				smtpClient.Host = host;
				smtpClient.Port = port;
				smtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;
				smtpClient.EnableSsl = enableSSL;
				smtpClient.Timeout = 10000;
				mailMessage = new MailMessage();
				mailMessage.From = new MailAddress(from);
				// Both ";" and new lines split addresses, and empty entries are dropped.
				string[] emails = email.EmailTo.Split(new string[]
				{
					";",
					Environment.NewLine,
				}, StringSplitOptions.RemoveEmptyEntries);
				int i = 0;
				while (i < emails.Length)
				{
					string address = emails[i];
					if (!string.IsNullOrWhiteSpace(address.Trim()) && address.Contains("@"))
					{
						mailMessage.To.Add(address);
					}
					i++;
				}
				mailMessage.Subject = email.EmailSubject;
				mailMessage.Body = email.EmailMessage;
				mailMessage.IsBodyHtml = true;
				mailMessage.BodyEncoding = Encoding.UTF8;
				mailMessage.DeliveryNotificationOptions = DeliveryNotificationOptions.OnFailure;
				foreach (EmailAttachment a in email.EmailAttachment ?? Enumerable.Empty<EmailAttachment>())
				{
					Attachment attc = new Attachment(a.FilePath, "application/octet-stream");
					attc.ContentDisposition.FileName = a.FileName;
					mailMessage.Attachments.Add(attc);
				}
				TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
				SendCompletedEventHandler sendCompleted = delegate(object sender, AsyncCompletedEventArgs e)
				{
					if (e.Cancelled)
					{
						tcs.TrySetResult(false);
					}
					else if (e.Error != null)
					{
						tcs.TrySetResult(false);
					}
					else
					{
						tcs.TrySetResult(true);
					}
				};
				smtpClient.SendAsync(mailMessage, Guid.NewGuid());
				// Token cancellation aborts the send and completes the wait with false.
				cancel.Register(delegate
				{
					smtpClient?.SendAsyncCancel();
					tcs.TrySetResult(false);
				});
				smtpClient.SendCompleted += sendCompleted;
				success = await tcs.Task;
			}
			catch (Exception ex)
			{
				if (!cancel.IsCancellationRequested)
				{
					ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
				}
			}
			finally
			{
				mailMessage?.Dispose();
				smtpClient?.Dispose();
				smtpClient = null;
			}
			return success;
		}
	}
}
