/*
 * Holds the window's shared request state: IsBusy and LastErrorMessage are read-only dependency
 * properties that bindings can read, while only this class can write them through the private-set
 * accessors and their keys. Three cancellation sources each track one kind of pending operation
 * (share, connect, email).
 */
using DravoVo.Utils;
using System.Threading;
using System.Windows;

namespace DravoVo
{
	public partial class ShareMeetingWindow : BaseWindow
	{
		public ShareMeetingWindow()
		{
			InitializeComponent();
		}

		public static readonly DependencyPropertyKey IsBusyPropertyKey = DependencyProperty.RegisterReadOnly("IsBusy", typeof(bool), typeof(ShareMeetingWindow), new PropertyMetadata(false));

		public static readonly DependencyProperty IsBusyProperty = IsBusyPropertyKey.DependencyProperty;

		public bool IsBusy
		{
			get
			{
				return (bool)GetValue(IsBusyProperty);
			}
			private set
			{
				SetValue(IsBusyPropertyKey, value);
			}
		}

		public static readonly DependencyPropertyKey LastErrorMessagePropertyKey = DependencyProperty.RegisterReadOnly("LastErrorMessage", typeof(string), typeof(ShareMeetingWindow), new PropertyMetadata(null));

		public static readonly DependencyProperty LastErrorMessageProperty = LastErrorMessagePropertyKey.DependencyProperty;

		public string LastErrorMessage
		{
			get
			{
				return (string)GetValue(LastErrorMessageProperty);
			}
			private set
			{
				SetValue(LastErrorMessagePropertyKey, value);
			}
		}

		static TokenResponse tokenResponse;

		/// <summary>
		/// Each source lives only while its operation runs; StopAllMeetingPendingActions cancels,
		/// disposes and nulls all three, so at most one is active.
		/// </summary>
		CancellationTokenSource shareCTS;

		CancellationTokenSource connectCTS;

		CancellationTokenSource sendEmailCTS;
	}
}
