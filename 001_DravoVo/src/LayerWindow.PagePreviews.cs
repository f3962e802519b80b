using CefSharp;
using CefSharp.Wpf;
using Newtonsoft.Json;
using DravoVo.Utils;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Linq;
using System.Threading.Tasks;

namespace DravoVo
{
	using System;
	using System.Windows.Controls;
	using System.Windows.Input;
	using System.Windows.Markup;
	
	
	/// <summary>
	/// LayerWindow
	/// </summary>
	public partial class LayerWindow : BaseWindow, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
	{
		private async void NameButton_Click(object sender, RoutedEventArgs e)
		{
			var button = sender as Button;

			try
			{
				// Blocks repeat clicks during the delay. On success, only the visibility handler
				// turns hit testing back on, and the catch handles failures.
				button.IsHitTestVisible = false;

				await Task.Delay(500);

				// The window may have started closing during the delay.
				if (isClosing) return;

				var bounds = button.GetBounds(mainGrid);
				var center = bounds.Center();
				// Anchors the menu 42 units above the button's center, so it opens just above the
				// button.
				menuUsers.ShowAtPoint(new Point(center.X, center.Y - 42), PopupPosition.CenterTop);
				listUsers.SelectedIndex = -1;

				// Create the handler.
				DependencyPropertyChangedEventHandler visibilityChanged = null;
				visibilityChanged = (sx, ex) =>
				{
					// If the menu is no longer visible (the dropdown has closed), 
					// then remove the handler.
					if (!menuUsers.IsVisible)
					{
						menuUsers.IsVisibleChanged -= visibilityChanged;
					}
					// so we can hit test again
					button.IsHitTestVisible = true;
				};

				// Register to know when the dropdown closes.
				menuUsers.IsVisibleChanged += visibilityChanged;
			}
			catch
			{
				button.IsHitTestVisible = true;
			}
		}

		private async void PagePreview_MouseDown(object sender, MouseButtonEventArgs e)
		{
			Button button = sender as Button;
			try
			{
				button.IsHitTestVisible = false;

				await Task.Delay(500);

				if (isClosing) return;

				// A preview that is not in the list counts as index 0, so the backward search
				// starts from the last entry. Matching uses reference equality on the DataContext.
				int index = previewWhiteboardList.Select((k, i) => new { Value = k, Index = i })
					.FirstOrDefault(kv => kv.Value == button.DataContext as InkPagePreview)?
					.Index ?? 0;

				index--;

				string key = null;

				int remaining = previewWhiteboardList.Count;

				// loop backwards through previews starting before the selected index, wrapping around, and find the first non-empty page
				while (remaining-- > 0)
				{
					// Wraps below zero to the end. For example, with 5 previews and the first one
					// clicked, index -1 becomes 4.
					if (index < 0)
						index = previewWhiteboardList.Count - 1;

					key = previewWhiteboardList[index].Key;

					if (!string.IsNullOrEmpty(key)) break;

					index--;
				}

				if (string.IsNullOrEmpty(key)) return;

				// Not awaited, so the finally re-enables the button before the page has loaded.
				OpenPageAsync(key, true).Forget(true);
			}
			catch
			{
				// abort
			}
			finally
			{
				// This also runs after the early return when closing.
				button.IsHitTestVisible = true;
			}
		}

		private async void PagePreview_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
		{
			Button button = sender as Button;
			try
			{
				button.IsHitTestVisible = false;

				await Task.Delay(500);

				if (isClosing) return;

				int index = previewWhiteboardList.Select((k, i) => new { Value = k, Index = i })
					.FirstOrDefault(kv => kv.Value == button.DataContext as InkPagePreview)?
					.Index ?? 0;

				index++;

				int remaining = previewWhiteboardList.Count;

				// loop through previews starting from the index + 1, wrapping around, and find the first non-empty page
				while (remaining-- > 0)
				{
					// Wraps past the end to the start. For example, with 5 previews and the last
					// one clicked, index 5 becomes 0.
					if (index > previewWhiteboardList.Count - 1)
						index = 0;

					string key = previewWhiteboardList[index].Key;

					if (!string.IsNullOrEmpty(key))
					{
						OpenPageAsync(key, true).Forget(true);
						break;
					}
					else
						index++;
				}
			}
			catch
			{
				// abort
			}
			finally
			{
				button.IsHitTestVisible = true;
			}
		}
	}
}
