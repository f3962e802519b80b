/*
 * Keeps the whiteboard's element list control in step with the shown ink page's element
 * collection, and moves the board from one page to another. Change events from the shown page's
 * list clear, add or remove items in pageElements. Adds run one at a time under addElementLocker
 * and can be stopped through pageCTS. A page switch unsubscribes the page being left, optionally
 * pushes its preview, then sets the new key and restores state.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DravoVo.Utils;

namespace DravoVo
{
	/// <summary>
	/// Interaction logic for LayerWindow.xaml
	/// </summary>
	public partial class LayerWindow : BaseWindow
	{
		private async void InkPage_ElementsListChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			// Only the page on show feeds the list: a page left earlier stays subscribed.
			if (!IsWhiteboard || !inkPagesState.TryGetValue($"inkWhite§{CurrentWhiteboardPageKey}", out InkPage shown) || sender != shown.ElementsList)
				return;

			switch (e.Action)
			{
				// A reset empties the control, drops the selection and returns the board to
				// FullDraw.
				case NotifyCollectionChangedAction.Reset:
					pageElements.Items.Clear();
					WhiteboardState = WhiteboardState.FullDraw;
					this.SelectedPageElement = null;
					break;
				case NotifyCollectionChangedAction.Add:
					// Cancelling pageCTS stops the remaining adds partway through the loop.
					var token = pageCTS.Token;
					foreach (InkPageElement element in e.NewItems)
					{
						if (token.IsCancellationRequested)
							return;

						// Awaiting each add keeps the items in event order.
						await AddPageElementToUIAsync(element);
					}
					break;
				case NotifyCollectionChangedAction.Remove:
					foreach (object element in e.OldItems)
					{
						pageElements.Items.Remove(element);
					}

					// As with a reset, an empty list after removal returns the board to FullDraw.
					if (pageElements.Items.Count == 0)
						WhiteboardState = WhiteboardState.FullDraw;
					break;
			}
		}

		private async Task AddPageElementToUIAsync(InkPageElement element)
		{
			var token = pageCTS.Token;
			if (token.IsCancellationRequested)
				return;

			try
			{
				await addElementLocker.WaitAsync(token);

				pageElements.Items.Add(element);

				// Awaiting an empty callback at ContextIdle resumes only after the dispatcher has
				// handled higher-priority work, such as layout and render, for the item just
				// added.
				await Dispatcher.InvokeAsync(new Action(() =>
				{
				}), DispatcherPriority.ContextIdle);
			}
			catch
			{
			}
			finally
			{
				addElementLocker.TryRelease();
			}
		}

		private async Task RestoreCurrentPageStateAsync(bool updateServer, string key)
		{
			if (!IsWhiteboard)
				return;

			EndCurrentPageDrawing();

			if (inkPagesState.TryGetValue($"inkWhite§{CurrentWhiteboardPageKey}", out InkPage inkPage))
			{
				inkPage.ElementsListChanged -= InkPage_ElementsListChanged;

				if (updateServer)
				{
					// The key still points at the page being left, so its preview is the one
					// updated.
					await UpdateCurrentPagePreviewAsync(true, DispatcherPriority.Normal);
				}
			}

			// This is done to set the current whiteboard page.
			CurrentWhiteboardPageKey = key;

			if (updateServer)
			{
				Messenger.Default.Notify("AppSelectPage", CurrentWhiteboardPageKey);
			}

			// Runs last, with the key already pointing at the new page.
			await RestoreFromStateAsync(updateServer);
		}
	}
}
