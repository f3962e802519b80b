/*
 * Handles a tap on a page-list item. A tap over the item's checkbox is ignored; otherwise the
 * preview's key decides the action. An empty key overlays a copy of the thumbnail in
 * toolsContainer, animated from the thumbnail's on-screen position. A key other than
 * CurrentWhiteboardPageKey opens that page asynchronously. The list ignores hits while this runs,
 * and any exception is swallowed.
 */
using Artefact.Animation;
using Remago.SOLRITRA.Connectors.Entities;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DravoVo.Utils;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace DravoVo
{
  public partial class LayerWindow : BaseWindow
  {
    private async void listPages_TapItemPreview(object sender, TapItemEventArgs e)
    {
			CheckBoxEx ckb = e.Element.FindRecursiveChild<CheckBoxEx>(null, 1000, false);
			// Returning before the try leaves hit testing on the list untouched, so the checkbox
			// handles its own tap.
			if (ckb != null && Gesture.IsTapOverElement(listPages, ckb))
			{
				return;
			}
			listPages.SelectedIndex = -1;
			InkPagePreview iPagePreview = (InkPagePreview)e.Element.DataContext;

			try
			{
				// animation
				listPages.IsHitTestVisible = false;

				if (String.IsNullOrEmpty(iPagePreview.Key))
				{
					Image image = e.Element.FindRecursiveChildByName<Image>("mImg", 1000);
					image.UpdateLayout();

					Rect imageBounds = image.GetBounds(toolsContainer);
					var startMatrix = new Matrix();
					startMatrix.Translate(imageBounds.Left, imageBounds.Top);

					int margin = 0;

					Size containerSize = new Size(mainGrid.ActualWidth - margin * 2, mainGrid.ActualHeight - margin * 2);
					Size imageSize = new Size(image.ActualWidth, image.ActualHeight);
					var endSize = imageSize.TransformSize(containerSize, true);
					// The smaller ratio keeps both dimensions inside the target; e.g. a 200x100
					// image with endSize 800x600 gives min(4, 6) = 4.
					double scale = Math.Min(endSize.Width / imageSize.Width, endSize.Height / imageSize.Height);

					// Centres endSize in the container; e.g. a 1000x800 container and 800x600
					// endSize give (100, 100).
					var endPoint = new Point(margin + (containerSize.Width - endSize.Width) / 2, margin + (containerSize.Height - endSize.Height) / 2);

					var endMatrix = new Matrix();
					// Scaling before translating keeps endPoint in container pixels rather than
					// scaled ones.
					endMatrix.ScaleAt(scale, scale, 0, 0);
					endMatrix.Translate(endPoint.X, endPoint.Y);

					// create preview
					var zoomElement = new Border
					{
						Background = (Brush)"#44000000".ToColorBrush(null, true, true),
						HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
						VerticalAlignment = System.Windows.VerticalAlignment.Top,
						Child = new ImageEx { ImageUri = new Uri(iPagePreview.PreviewUrl), Width = image.ActualWidth, Height = image.ActualHeight, Stretch = Stretch.Fill, ShowAlphaTime = 0.5 },
						RenderTransform = new MatrixTransform(startMatrix),
					};

					// These start as null so the lambdas below can refer to them and unsubscribe
					// themselves.
					EventHandler<TouchEventArgs> previewTouchDown = null;
					RoutedEventHandler loaded = null;

					Action close = () =>
					{
						this.PreviewTouchDown -= previewTouchDown;
						previewTouchDown = null;
						loaded = null;
						// moveToOut runs only when keyboard focus is not inside the list.
						if (!listPages.IsKeyboardFocusWithin)
						{
							moveToOut();
						}
					};

					loaded = (_, __) =>
					{
						var iPageContanierPreview = e.Element.FindRecursiveChildByName<Image>("mImg", 1000);
						if (iPageContanierPreview == null)
						{
							close();
							return;
						}
						Size imageContainerSize = new Size(iPageContanierPreview.ActualWidth, iPageContanierPreview.ActualHeight);
						var newEndSize = imageContainerSize.TransformSize(imageSize, true);
						double newSacle = Math.Min(imageContainerSize.Width/ newEndSize.Width, imageContainerSize.Height/ newEndSize.Height);

						zoomElement.RenderTransform = new MatrixTransform(startMatrix);

						Action animComplete = () => {
							close();
						};
						// The current page animates with a scale-only transform from the
						// re-measured thumbnail; other pages move to the centred endMatrix.
						Transform transform = iPagePreview.Key != CurrentWhiteboardPageKey ? (Transform)new MatrixTransform(endMatrix) : new ScaleTransform
						{
							CenterX = 0,
							CenterY = 0,
							ScaleX = newSacle,
							ScaleY = newSacle,
						};
						zoomElement.Move(transform, null, animComplete, true);
					};

					previewTouchDown = (s, args) =>
					{
						// Need to move it, since a new window is opened
						args.Handled = true;
						// Detaching at once means only the first touch on the window jumps the
						// preview to endMatrix.
						this.PreviewTouchDown -= previewTouchDown;
						zoomElement.Move(endMatrix, null);
					};
					this.PreviewTouchDown += previewTouchDown;

					// Add preview
					zoomElement.Loaded += loaded;
					// The loaded handler runs only after the element enters the visual tree, when
					// its sizes are measured.
					toolsContainer.Children.Add(zoomElement);

					e.Element.Bounce(.9);
				}
				else if (iPagePreview.Key != CurrentWhiteboardPageKey)
				{
					var loadTask = OpenPageAsync(iPagePreview.Key, true);
					menuPages.AutoAlphaCollapsedTo(1);

					// Awaiting keeps the list unhittable until the page finishes opening.
					await loadTask;
				}
			}
			catch { }
			finally
			{
				listPages.IsHitTestVisible = true;
			}
    }
  }
}
