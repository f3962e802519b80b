using DravoVo.Utils;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace DravoVo
{
	/// <summary>
	/// Interaction logic for LayerWindow.xaml
	/// </summary>
	public partial class LayerWindow : BaseWindow
	{
#if OTHER_VERSION // rests on Extensions.RandomInRange, which exists nowhere (README)
		/// <summary>
		/// Adds each dropped item as a page element; the first lands on the drop point, every later
		/// one within 30 units of it on each axis. Items that are not files, web results or
		/// directory entries are skipped.
		/// </summary>
		private async void StartDraggingOnWebResultViewItem(object sender, DragItems dragItems)
		{
			int index = 0;
			foreach (object item in dragItems.Items)
			{
				Point point;
				if (index++ > 0)
				{
					// Seeded from the current tick count for each item, so consecutive items may
					// share a seed and land at the same offset.
					Random random = new Random(DateTime.Now.Ticks.GetHashCode());
					point = new Point(dragItems.Point.X + Extensions.RandomInRange(random, -30, 30), dragItems.Point.Y + Extensions.RandomInRange(random, -30, 30));
				}
				else point = dragItems.Point;

				var file = item as FileManagerItem;
				if (file != null)
				{
					await AddPageElementsToListAsync(file.FullPath, point);
					continue;
				}

				var image = item as WebResult;
				if (image != null)
				{
					await AddPageElementsToListAsync(image, point);
					continue;
				}

				var element = item as ADManagerItem;
				if (element != null) await AddPageElementsToListAsync(element, point);
			}
		}
#endif

#if OTHER_VERSION // rests on OnElementTapCancelled, which exists nowhere (README)
		private async void FilesPreviewList_MouseDown(object sender, TapItemEventArgs e)
		{
			// A new press cancels any pending hold, so only the latest press can open the tools
			// menu.
			elementTapCTS?.TryCancel();
			elementTapCTS?.Dispose();
			elementTapCTS = null;

			ListBoxItem Item = e.Element as ListBoxItem;
			InkPageElement element = Item?.DataContext as InkPageElement;

			if (element == null || element.IsDisposed || !element.Movable) return;

			if (!(e.OriginalSource is DependencyObject obj && obj.CanStartDrag(true)))
				return;

			elementTapCTS = new CancellationTokenSource();
			var token = elementTapCTS.Token;

			// The menu opens only if the press lasts 200 ms without the token being cancelled.
			await Task.Delay(200);

			if (token.IsCancellationRequested) return;

			Point point = Item.TranslatePoint(e.Point, toolsContainer);

			OpenMenuElementTools(Item, new Point(point.X, point.Y - 15), PopupPosition.CenterTop);
			// Registered after the menu opens, so a later cancellation runs OnElementTapCancelled
			// for it.
			token.Register(OnElementTapCancelled);
		}
#endif
	}
}
