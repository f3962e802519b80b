/*
 * Asks the user whether to end the meeting, picking one of two prompts by the first item of the
 * tuple from LayerWindow.CurrentMeetingHasData(). Each button stores a tri-state Result (yes, no
 * or dismissed), waits briefly, then closes the window.
 */
using Newtonsoft.Json;
using DravoVo.Utils;
using NLog;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace DravoVo
{
    public partial class EndMeetingWindow : BaseWindow
    {
		#region Properties

		/// <summary>
		/// Stays null unless the user presses Yes or No; the close button also leaves it null.
		/// </summary>
		public bool? Result { get; private set; } = null;

		#endregion

		public EndMeetingWindow()
		{
			InitializeComponent();
		}

		#region Override Functions

		protected override void OnLoaded()
		{
			// When Item1 is true, the recap variant of the question is shown instead of the plain
			// one.
			var tuple = LayerWindow.CurrentMeetingHasData();
			if (!tuple.Item1)
			{
				EndQuestion.Visibility = Visibility.Visible;
			}
			else
			{
				EndQuestionWithRecap.Visibility = Visibility.Visible;
			}
			base.OnLoaded();
		}

		protected override void OnUnloaded()
		{
			base.OnUnloaded();
		}

		#endregion

		#region Event Handlers

		async void ButtonYes_Click(object sender, RoutedEventArgs e)
        {
			// Disabling hit testing before the await stops a second click from starting another
			// close while the delay runs.
			this.IsHitTestVisible = false;
			await Task.Delay(500);
			// If the window began closing during the delay, Result stays unchanged and TryClose is
			// not called again.
			if (this.isClosing != true)
			{
				Result = true;
				this.TryClose();
			}
        }

        async void ButtonNo_Click(object sender, RoutedEventArgs e)
        {
			this.IsHitTestVisible = false;
			await Task.Delay(500);
			if (this.isClosing != true)
			{
				Result = false;
				this.TryClose();
			}
        }

        async void ButtonClose_Click(object sender, RoutedEventArgs e)
		{
			this.IsHitTestVisible = false;
			await Task.Delay(250);
			if (this.isClosing != true)
			{
				Result = null;
				this.TryClose();
			}
		}

		#endregion
    }
}
