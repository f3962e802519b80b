/*
 * Runs the folder step of the recap window. Each button handler blocks clicks on its button, waits
 * half a second and, unless the window is closing, starts step 4 or recap creation without
 * awaiting it. GoToStep4Async replaces the step's cancellation source, clears any progress
 * indicator and attaches a busy handler to the folder list, which shows a "Folders" indicator
 * while folders load. Cancelling the token detaches the handler and stops loading, and any
 * exception is logged and sends the window back to step 1.
 */
using System;
using System.Data;
using System.Diagnostics.Eventing.Reader;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DravoVo.Utils;

namespace DravoVo
{
	/// <summary>
	/// Interaction logic for RecapWindow.xaml
	/// </summary>
	public partial class RecapWindow : BaseWindow
	{
		#region Events & Delegates
		private async void StartProcessing_Click(object sender, RoutedEventArgs e)
		{
			var b = sender as Button;
			try
			{
				// Repeated clicks are ignored during the delay, and finally restores hit testing
				// even on failure.
				b.IsHitTestVisible = false;
				await Task.Delay(500);

				if (!isClosing)
					GoToStep4Async().Forget();
			}
			catch { }
			finally
			{
				b.IsHitTestVisible = true;
			}
		}

		private async void CreateRecap_Click(object sender, RoutedEventArgs e)
		{
			var b = sender as Button;
			try
			{
				b.IsHitTestVisible = false;
				await Task.Delay(500);

				if (isClosing)
					return;

				CreateRecapAsync(saveFolders.SelectedFolder).Forget();
			}
			catch { }
			finally
			{
				b.IsHitTestVisible = true;
			}
		}
		
		#endregion Events & Delegates
		
		#region Methods
		public async Task GoToStep4Async()
		{
			try
			{
				if (stepCTS != null)
				{
					// Cancelling the previous source runs its registered cleanup, which unhooks
					// that step's handler before this step adds its own.
					stepCTS.TryCancel();
					stepCTS.Dispose();
					stepCTS = null;
				}
				stepCTS = new CancellationTokenSource();

				var token = stepCTS.Token;

				var current = Processing;
				if (current != null)
					current.Dispose();
				Processing = null;

				saveFolders.IsBusyChanged += IsBusyChanged;

				Step = 4;

				token.Register(() =>
				{
					saveFolders.IsBusyChanged -= IsBusyChanged;
					saveFolders.StopLoad();
				});

				await saveFolders.LoadFolders();

				void IsBusyChanged(object sx, DependencyPropertyChangedEventArgs ex)
				{
					// A busy change that arrives after cancellation must not create a new
					// indicator.
					if (token.IsCancellationRequested)
						return;

					if ((bool)ex.NewValue)
					{
						Processing = new Processing("Folders");
						Processing.SetLabel(LanguageDictionary.Default.GetValue("RecapLoadFolders"));
					}
					else
					{
						var pc = Processing;
						if (pc != null)
							pc.Dispose();
						Processing = null;
					}
				}
			}
			catch (Exception ex)
			{
				var log = ServiceLocator.Default.Resolve<ILogger>();
				log?.Error(ex);

				this.GoToStep1Async().Forget();
			}
		}

		
		#endregion Methods
	}
}
