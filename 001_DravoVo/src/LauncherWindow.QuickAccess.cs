/*
 * Handles three quick-access taps on the launcher. Each handler blocks taps on the tapped element,
 * waits half a second, and, unless the window is closing, either posts a messenger notification
 * (mobile hotspot settings or keyboard) or opens the voice commands window.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Effects;
using DravoVo.Utils;
using System.Windows.Media.Animation;

namespace DravoVo
{
	public partial class LauncherWindow : BaseWindow
	{
		private async void connectionSettings_Tap( object sender, System.Windows.Input.MouseButtonEventArgs e )
		{
			var senderAsElement = sender as FrameworkElement;
			// Keeps repeated taps from queuing duplicate actions during the delay and the awaited
			// work.
			senderAsElement.IsHitTestVisible = false;
			try
			{
				await Task.Delay( 500 );

				// The window may start closing during the wait; returning here skips the action,
				// and finally still re-enables the element.
				if ( isClosing ) return;
				
				Messenger.Default.Notify( "LauncherOpenProgram", "ms-settings:network-mobilehotspot" );
			}
			catch
			{
			}
			finally
			{
				senderAsElement.IsHitTestVisible = true;
			}
		}
		
		private async void virtualKeyboard_Tap( object sender, System.Windows.Input.MouseButtonEventArgs e )
		{
			var senderAsElement = sender as FrameworkElement;
			senderAsElement.IsHitTestVisible = false;
			try
			{
				await Task.Delay( 500 );
				
				if ( isClosing ) return;
				
				Messenger.Default.Notify( "AppOpenKeyboard" );
			}
			catch
			{
			}
			finally
			{
				senderAsElement.IsHitTestVisible = true;
			}
		}
		
		private async void microphone_Tap( object sender, System.Windows.Input.MouseButtonEventArgs e )
		{
			var senderAsElement = sender as FrameworkElement;
			senderAsElement.IsHitTestVisible = false;
			try
			{
				await Task.Delay( 500 );

				if ( isClosing ) return;
				
				// Hit testing stays off until this open task completes, not just until it is
				// requested.
				await App.Current.OpenWindowAsync<VoiceCommandsWindow>( priority: System.Windows.Threading.DispatcherPriority.Input );
			}
			catch
			{
			}
			finally
			{
				senderAsElement.IsHitTestVisible = true;
			}
		}
	}
}
