/*
 * Handles the window's connection paths and a transient alert. ShowMessageDlg adds a non-clickable
 * message to MainGrid that fades in, stays about four seconds, then fades out and unloads.
 * ConnectToServerAsync splits an absolute URI into base URL, PIN and MeetingId, stores URL and
 * meeting id on ClientMeetingManager.Default, and calls ConnectAsync; the button handler passes
 * the typed fields instead.
 */
using System;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using Artefact.Animation;

using DravoVo.Utils;

namespace DravoVo
{
	/// <summary>ConnectToMeetingWindow.xaml の相互作用ロジック</summary>
	public partial class ConnectToMeetingWindow : BaseWindow
	{
		public void ShowMessageDlg(string content)
		{
			var info = new ContentControl()
			{
				ContentTemplate = TryFindResource("AlertMessage") as DataTemplate,
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Top,
				Margin = new Thickness(30),
				IsHitTestVisible = false,
				Content = content,
				Opacity = 0
			};

			// Artefact.Animation.ArtefactAnimatorExtensions.NormalizeTransformGroup 
			(info).NormalizeTransformGroup();
			// Starting on Loaded means the control is already in the tree; it begins 10 units up
			// and slides into place while fading in over half a second.
			info.Loaded += async (sx, ex) => {
				(info).OffsetTo(0, -10);
				(info).AutoAlphaCollapsedTo(1, 0.5, Artefact.Animation.AnimationTransitions.SineEaseOut);
				(info).OffsetTo(0, 0, 0.5, Artefact.Animation.AnimationTransitions.SineEaseOut);

				// 一定時間表示後に非表示アニメーション。

				await Task.Delay(4000);

				(info).AutoAlphaCollapsedTo(0, 0.5, Artefact.Animation.AnimationTransitions.SineEaseOut)
				.OnComplete((s2, e2) => info.Unload());
			};

			MainGrid.Children.Add(info);
		}

		public async Task<bool> ConnectToServerAsync(Uri uri)
        {
			try
			{
				if(uri == null)
					return false;

				if(!uri.IsAbsoluteUri)
					return false;

				var url = uri.AbsoluteUri;
				var pin = String.Empty;
				var meeting_id = String.Empty;
				var nickname = UserNickname.Text;

				if(!string.IsNullOrEmpty(uri.Query))
				{
					// For a query of ?PIN=12&MeetingId=7 this leaves the URL without the query,
					// with pin 12 and meeting id 7.
					url = url.Replace(uri.Query, String.Empty);
					var parameters = HttpUtility.ParseQueryString(uri.Query);

					pin = parameters["PIN"] ?? String.Empty; //存在しないときは""
					// Unlike PIN, a missing MeetingId stays null.
					meeting_id = parameters["MeetingId"];
					if(!String.IsNullOrEmpty(meeting_id))
						ClientMeetingManager.Default.MeetingId = meeting_id;

					if(!String.IsNullOrEmpty(url))
						ClientMeetingManager.Default.ServerUrl = url;
				}

				return await ConnectAsync(url, meeting_id, pin);
			}
			catch
			{
				// Any exception, including one from ConnectAsync, becomes false.
				return false;
			}
		}

		private async void ConnectToMeetingButton_Click(object sender, RoutedEventArgs e)
        {
			var button = sender as Button;
			try
			{
				(button).IsEnabled = false;

				// The button stays disabled through this pause and the connect call, and finally
				// re-enables it even after a swallowed exception.
				await Task.Delay(500);

				if(isClosing)
					return;

				var server_url = ServerUrl.Text;
				var meeting_id = MeetingId.Text;

				var nickname = UserNickname.Text;
				var pin = PIN.Password;

				await ConnectAsync(server_url, meeting_id, pin);
			}
			catch
			{
			}
			finally
			{
				(button).IsEnabled = true;
			}
		}
    }
}
