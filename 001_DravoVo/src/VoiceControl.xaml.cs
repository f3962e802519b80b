/*
 * Code-behind for a voice-command panel. Its toggle buttons start or stop the bound PhraseCommand
 * through VoiceManager.Default. Its delete button, after a confirmation prompt, clears a launcher
 * item's voice command and response. Other handlers open system settings or a local folder. The
 * load and unload handlers keep isClosed current, so the delayed delete can stop if the control
 * went away while it waited.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DravoVo.Utils;
using System.Text.RegularExpressions;

namespace DravoVo
{
	public partial class VoiceControl : UserControl
	{
		/// <summary>
		/// Read only after the await in ButtonDelete_Click.
		/// </summary>
		private bool isClosed;

		public VoiceControl()
		{
			InitializeComponent();
		}

		private void Control_Loaded(object sender, EventArgs e)
		{
			isClosed = false;
		}

		private void Control_UnLoaded(object sender, EventArgs e)
		{
			isClosed = true;
		}

		private void ToggleButton_Checked(object sender, RoutedEventArgs e)
		{
			FrameworkElement element = sender as FrameworkElement;

			PhraseCommand phraseCmd = element?.DataContext as PhraseCommand;

			if (phraseCmd != null)
				VoiceManager.Default.StartPhraseCommand(phraseCmd);
		}

		private void ToggleButton_Unchecked(object sender, RoutedEventArgs e)
		{
			FrameworkElement element = sender as FrameworkElement;

			PhraseCommand phraseCmd = element?.DataContext as PhraseCommand;

			if (phraseCmd != null)
				VoiceManager.Default.StopPhraseCommand(phraseCmd);
		}

		private async void ButtonDelete_Click(object sender, RoutedEventArgs e)
		{
			PhraseCommand phraseCmd = (sender as FrameworkElement)?.DataContext as PhraseCommand;

			Guid id = Converter.ToGuid(phraseCmd?.CommandParameter);

			// Only a non-empty id from the bound command's parameter leads to the prompt.
			if (!Converter.IsEmpty(id))
			{
				await Task.Delay(500);

				// The control may have been unloaded during the 500 ms wait; returning then skips
				// the prompt.
				if (isClosed)
					return;

				bool? result = PromptDialog.Prompt(Window.GetWindow(this), LanguageDictionary.Default.GetValue("LauncherItemDelete"));

				if (result == true)
				{
					// SingleOrDefault gives null when no key matches and throws if two items share
					// it.
					LauncherItem launcherItem = LauncherManager.Default.Items.Where(item => item.Key == id).SingleOrDefault();

					if (launcherItem != null)
					{
						// Clearing both values removes the voice binding but leaves the launcher
						// item in the list.
						launcherItem.VoiceCommand = null;
						launcherItem.VoiceResponse = null;
					}
				}
			}
		}

		private void OpenMicrophoneSetting(object sender, RoutedEventArgs e)
		{
			try
			{
				((App)App.Current).IsWhiteboardActive = false;
				// Start failures are swallowed silently.
				System.Diagnostics.Process.Start("control", "mmsys.cpl,,1");
			}
			catch { }
		}

		private void LanguageSetting(object sender, RoutedEventArgs e)
		{
			try
			{
				((App)App.Current).IsWhiteboardActive = false;
				System.Diagnostics.Process.Start("ms-settings:regionlanguage");
			}
			catch { }
		}

		private void HandleRequestNavigate(object sender, RoutedEventArgs e)
		{
			try
			{
				string url = AppDomain.CurrentDomain.BaseDirectory + "\\voice_commands";
				App.Current.IsWhiteboardActive = false;
				System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url));
			}
			catch { }
			// Set even when the launch failed, so the event stops here either way.
			e.Handled = true;
		}

		private void TextBox_OnlyDigitAllowed(object sender, TextCompositionEventArgs e)
		{
			// The pattern matches any non-digit. "5a" is marked handled and rejected, while "42"
			// passes.
			e.Handled = Regex.IsMatch(e.Text, "[^0-9]+");
		}
	}
}
