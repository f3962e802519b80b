using DravoVo.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Media.Effects;

namespace DravoVo
{
	/// <summary>
	/// Interaction logic for CalendarControl.xaml
	/// </summary>
	public partial class CalendarControl : UserControl
	{
#if OTHER_VERSION // a repeat of the ItemsSource dependency property (CalendarControl.xaml.cs), which LauncherWindow sets
		public IList<DravoVo.Utils.LauncherItem> ItemsSource { get; set; }
#endif

        // Auto-Update Calendar

        private void StartAutoUpdateMeetingTimer()
		{
            Func<Task> startCalendarUpdateAsync = async () =>
			{
				// Stop the timer while loading so a tick cannot start a second update; finally
				// always restarts it, even after a failure.
				this.autoUpdateCalendarMeetingTimer?.Stop();
				try
				{
					await this.UpdateData();
				}
				catch(OperationCanceledException) { }
				catch (Exception e)
				{
					// Clearing the source on failure shows the empty-list message instead of stale
					// meetings.
					this.CalendarList.ItemsSource = null;
					ServiceLocator.Default.Resolve<ILogger>()?.Error(e);
				}
				finally
				{
					this.autoUpdateCalendarMeetingTimer?.Start();
				}
			};

			// Fire and forget
			ControlExtensions.Forget(startCalendarUpdateAsync(), true);
		}

		/// <summary>
		/// async void handler: exceptions other than those caught here would escape to the
		/// dispatcher, so both catches must stay.
		/// </summary>
		private async void AutoUpdateCalendarMeetingTimer_Tick(object sx, EventArgs ex)
		{
			// Try to update calendar list when it has not been updated for some time
			var rep = (DateTimeOffset.Now - this.lastActivityTime);
			// Refresh only after more than 10 seconds without user activity, so the list never
			// changes under the user.
			if (rep.TotalSeconds > 10)
			{
				var recovery = (DateTimeOffset.Now - this.lastListUpdate);
				// Reload only once the list is older than CalendarRefreshMinutes; otherwise just
				// move the selection to the current meeting.
				if (recovery.TotalMinutes > ApplicationManager.Default.CalendarRefreshMinutes)
				{
					try
					{
						await this.UpdateData();
					}
					catch(OperationCanceledException) { }
					catch (Exception e)
					{
                        ServiceLocator.Default.Resolve<ILogger>()?.Error(e);
                    }
				}
				else
				{
					this.CalendarList.SelectedIndex = FindCurrentPlannedMeetingFromList();
				}
			}
		}

		private void StopAutoUpdateCalendarMeetingTimer()
		{
			this.autoUpdateCalendarMeetingTimer?.Stop();
			this.skipAutoCancelPlannedMeetingIds.Clear();
		}

		private async void RefreshButton_Click(object sx, RoutedEventArgs ex)
		{
			var btn = sx as Button;
			try
			{
				// Blocking hit testing until finally prevents repeated clicks from starting
				// overlapping reloads.
				btn.IsHitTestVisible = false;
				await Task.Delay(500);
				this.IsBusy = true;
				this.CalendarList.ItemsSource = null;
				await this.UpdateData();
			}
			catch(OperationCanceledException) { }
			catch (Exception ex2)
			{
				this.CalendarList.ItemsSource = null;
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex2);
			}
            finally
            {
                // Enable refresh button and do busy sign
                btn.IsHitTestVisible = true;
                this.IsBusy = false;
            }
		}
	}
}
