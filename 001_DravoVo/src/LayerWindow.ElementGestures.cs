using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DravoVo.Utils;

namespace DravoVo {
	/// <summary>
	/// Interacción lógica para LayerWindow.xaml
	/// </summary>
	public partial class LayerWindow : BaseWindow {

#if OTHER_VERSION // rests on StopManipulation(ManipulationDeltaEventArgs), InkAnalysis, ManipulationUtils.GetZoomLevel, Matrix.ForceTransformToVisual, Point.TransformToVisual, which exist nowhere (README)
		private void ApplyManipulationOptions(FrameworkElement element, ManipulationOptions manipulationOptions,
				Action beforeStarting = null, Func<bool> cancelDelta = null) {
			if (element != null) {
				ManipulationUtils.SetManipulationOptions(element, manipulationOptions);

				FrameworkElement zoomElement = null;
				FrameworkElement container = null;
				FrameworkElement rotateElement = null;
				Point startPoint = new Point();
				Matrix startMatrix = new Matrix();
				bool isOverNewTool = false;
				bool isZooming = false;
				bool isRotating = false;
				EventHandler<ManipulationStartingEventArgs> startingHandler = (s, ex) => {
					container = element;
					beforeStarting?.Invoke();
				};
				EventHandler<ManipulationDeltaEventArgs> deltaHandler = (s, ex) => {
					// When cancelDelta returns true, the container goes back to startMatrix and
					// the manipulation stops. Ink strokes are cleared before any part of this
					// delta is applied.
					if(cancelDelta != null && cancelDelta()) {
						container.BeginInit();
						container.RenderTransform = new MatrixTransform(startMatrix);
						container.EndInit();
						ManipulationUtils.StopManipulation(ex);
						InkAnalysis.ClearInkStrokes();
						return;
					}
					Matrix transform = new Matrix();
					// The delta is built as scale, then rotation, both around the manipulation
					// origin, then translation. Matrix calls append, so this order means
					// translation happens last.
					transform.ScaleAt(ex.DeltaManipulation.Scale.X, ex.DeltaManipulation.Scale.Y, ex.ManipulationOrigin.X, ex.ManipulationOrigin.Y);
					transform.RotateAt(ex.DeltaManipulation.Rotation, ex.ManipulationOrigin.X, ex.ManipulationOrigin.Y);
					transform.Translate(ex.DeltaManipulation.Translation.X, ex.DeltaManipulation.Translation.Y);
					if(isZooming) {
						transform = MathExtensions.TransformToVisual(transform, zoomElement);
					} else {
						transform = MathExtensions.TransformToVisual(transform, container);
					}
					if(isZooming) {
						Point center = zoomElement.TranslatePoint(startPoint, container);
						if(transform.M11 == 1 &&
								transform.M12 == 0 &&
								transform.M21 == 0 &&
								transform.M22 == 1) {
							// Si hay zoom y la matriz es identidad, significa que sólo hay traslación.
							return;
						}

						// Convert this to a matrix that applies to container.MainControl
						Matrix startTransform = MathExtensions.TransformToVisual(startMatrix, container);

						// Create new matrix 
						Matrix resultTransform = transform * startTransform;

						// Convert the new matrix to a matrix to apply to zoomControl.MainControl
						Matrix newZoomMatrix = resultTransform.TransformToVisual(zoomElement);
						// Check its in bounds - calculate the new zoom level (only uses the x coordinate because it should be the same
						// with the y coordinate )
						double newZoom = ManipulationUtils.GetZoomLevel(zoomElement);
						// A zoom level below 1 is undone by scaling by its inverse. For example, a
						// zoom of 0.5 is scaled by 2, so the element never shrinks below its
						// original size.
						if(newZoom < 1) {
							// No dejar que haga zoom lejos del tamaño original
							newZoomMatrix.ScaleAt(1 / newZoom, 1 / newZoom, 0, 0);
						}

						// Apply changes to the control, without changing the center
						var newMatrix = newZoomMatrix.ForceTransformToVisual(center, zoomElement);
						((MatrixTransform)zoomElement.RenderTransform).Matrix = newMatrix;
					} else if(isRotating) {
						// Convert this to a matrix that applies to container
						Matrix startTransform = MathExtensions.TransformToVisual(startMatrix, container);

						// Create new matrix 
						Matrix resultTransform = transform * startTransform;

						// Convert the new matrix to a matrix to apply to zoomControl.MainControl
						Matrix rotateControlTransform = resultTransform.TransformToVisual(rotateElement);
						// Apply changes to the control
						((MatrixTransform)rotateElement.RenderTransform).Matrix = rotateControlTransform;
					} else {
						// BeginInit/EndInit wrap the transform swap so the change is applied as
						// one update.
						container.BeginInit();
						Point newPoint = transform.TransformToVisual(container).Transform(new Point(0, 0));
						(double minX, double minY) minTransform = newPoint.TransformToVisual(drawContainer).GetTranslationToKeepPointInePixelDistance(new Size(500, 500));
						(double maxX, double maxY) maxTransform = newPoint.TransformToVisual(drawContainer).GetTranslationToKeepPointInePixelDistance(new Size(-500, -500));
						// The current matrix is first re-expressed around the container origin,
						// then the delta is applied with the limits above.
						container.RenderTransform = new MatrixTransform(((MatrixTransform)container.RenderTransform).Matrix.ForceTransformToVisual(
							new Point(0, 0),
							container).PerformManipulation(transform, minX: minTransform.minX,
								maxX: maxTransform.maxX,
								minY: minTransform.minY,
								maxY: maxTransform.maxY));
						container.EndInit();
					}
					// Marking the delta handled stops later handlers from moving the element
					// again.
					ex.Handled = true;
				};
				// The handlers are inserted at index 0 so they run before any handler already
				// attached to the element.
				ControlExtensions.InsertRouteEventHandler(element, "ManipulationStarting", startingHandler, 0);
				ControlExtensions.InsertRouteEventHandler(element, "ManipulationDelta", deltaHandler, 0);
			}
		}
#endif


		private void ListBoxItem_UpdateZoomAndSize(object sender, SizeChangedEventArgs ex) {
			if(sender is ListBoxItem listBoxItem) {
				// Sizes of 1 pixel or less are ignored, and so are changes that vanish when
				// rounded to one decimal. This avoids rescaling on layout jitter.
				if(ex.NewSize.Width > 1.0 && ex.NewSize.Height > 1.0 &&
						(Math.Round(ex.NewSize.Width, 1) != Math.Round(ex.PreviousSize.Width, 1) ||
						Math.Round(ex.NewSize.Height, 1) != Math.Round(ex.PreviousSize.Height, 1))) {
					// The scale keeps the item's on-screen size after a resize. For example, going
					// from 200x100 to 400x100 gives min(0.5, 1) = 0.5.
					double scale = Math.Min(ex.PreviousSize.Width / ex.NewSize.Width, ex.PreviousSize.Height / ex.NewSize.Height);
					Matrix matrix = ((MatrixTransform)listBoxItem.RenderTransform).Matrix;
					// The offset recentres the rescaled item over its previous footprint, mapped
					// through the current transform.
					Point offset = matrix.Transform(new Point(
						-(ex.NewSize.Width * scale - ex.PreviousSize.Width) / 2,
						-(ex.NewSize.Height * scale - ex.PreviousSize.Height) / 2));
					matrix.OffsetX = offset.X;
					matrix.OffsetY = offset.Y;
					matrix.ScaleAt(scale, scale, offset.X, offset.Y);
					((MatrixTransform)listBoxItem.RenderTransform).Matrix = matrix;
				}
			}
		}

#if OTHER_VERSION // rests on EditMode, ItemTapEventArgs, LayerEditionMode, LayerWindowConsts, LayerWindow_OnMouseUp, TapItemEventArgs.DoubleTap ..., which exist nowhere (README)
		private async void PageElements_ItemTap(object sender, TapItemEventArgs e) {
			// A second tap during the wait cancels the pending token instead of starting another
			// wait.
			if(tapping) {
				elementTapCTS?.Cancel();
				return;
			}
			tapping = true;
			int launchCounter = -1;
			System.Threading.CancellationTokenSource tapCTS = new System.Threading.CancellationTokenSource();
			elementTapCTS = tapCTS;
			// The first tap waits elementTapTimeout to see whether a double tap arrives.
			await Task.Delay(LayerWindowConsts.elementTapTimeout);
			tapping = false;
			// For a double-tap argument, launchCounter ends as 0 on both branches. For a single
			// tap, it is 0 only if the wait was not cancelled.
			if(e is ItemTapEventArgs && e.DoubleTap) {
				if(tapCTS.IsCancellationRequested) {
					launchCounter = tapCTS.IsCancellationRequested ? 0 : 1;
				} else {
					tapCTS.Cancel();
					launchCounter = tapCTS.IsCancellationRequested ? 0 : 1;
				}
			} else {
				launchCounter = tapCTS.IsCancellationRequested ? 1 : 0;
			}
			// The token is disposed here, but elementTapCTS still refers to it until a double tap
			// resets it.
			tapCTS.Dispose();
			if(launchCounter == 0) {
				var listBoxItem = (e.Parent as ListBoxItem);
				if(listBoxItem?.DataContext is InkPageElement element) {
					// Any pending mouse-up handling is run before the menu or fullscreen change.
					LayerWindow_OnMouseUp(null, null);

					if(listBoxItem.DataContext is InkPageElement inkPageElement) {
						// In slideshow mode, a non-editable element toggles fullscreen instead of
						// opening its tool menu.
						if(EditMode == LayerEditionMode.Slideshow && !inkPageElement.Editable) {
							var state = inkPageElement.InFullscreen;
							inkPageElement.InFullscreen = !state;
							e.Handled = true;
							return;
						}
					}

					if(!e.Handled) {
						OpenMenuElementTools(listBoxItem, e.GetPosition(listBoxItem));
					}

					e.Handled = true;
				}
			}
		}
#endif

		private void PageElements_ItemDoubleTap(object sender, TapItemEventArgs e) {
			try {
				// Cancelling the pending tap token makes the waiting tap see the cancellation, and
				// the reference is cleared. Any exception in this handler is swallowed.
				if(elementTapCTS != null) {
					elementTapCTS.Cancel();
				}
				elementTapCTS?.Dispose();
				elementTapCTS = null;
				if(e.Element?.DataContext is InkPageElement element) {
					if(element.IsDisposed) {
						return;
					}
					if(!element.Editable) {
						DependencyObject originalSource = e.OriginalSource as DependencyObject;
						// Fullscreen toggles only when the tapped source reports that it can start
						// a drag.
						if(originalSource != null && originalSource.CanStartDrag(true)) {
							element.InFullscreen = !element.InFullscreen;
						}
					}
				}
			} catch { }
		}

		private void OpenMenuElementTools(System.Windows.Controls.ListBoxItem listBoxItem, Point point, PopupPosition position = PopupPosition.CenterMiddle) {
			InkPageElement element = listBoxItem?.DataContext as InkPageElement;
			if(element == null) {
				return;
			}
			element.InitializeTools(menuElementTools);
			menuElementTools.DataContext = element;
			menuElementTools.ShowAtPoint(point, position, 0);
			EventHandler closed = null;
			closed = (s, args) => {
				menuElementTools.Closed -= closed;
			};
			menuElementTools.Closed += closed;
		}

#if OTHER_VERSION // rests on ResetOpenMenuButtonPosition, which stays out (ManipulationUtils.GetZoomLevel exists nowhere) (README)
		private void OpenMenuButton_Loaded(object sender, RoutedEventArgs e) {
			Button button = sender as Button;
			// These subscriptions are added each time Loaded fires.
			ControlExtensions.FindRecursiveParent<ListBoxItem>(button).SizeChanged += delegate(object itemSender, SizeChangedEventArgs sizeArgs) {
				ResetOpenMenuButtonPosition(button);
			};
			button.IsVisibleChanged += delegate(object buttonSender, DependencyPropertyChangedEventArgs visibleArgs) {
				ResetOpenMenuButtonPosition(button);
			};
			ResetOpenMenuButtonPosition(button);
		}
#endif

#if OTHER_VERSION // rests on ManipulationUtils.GetZoomLevel, which exists nowhere (README)
		private void ResetOpenMenuButtonPosition(Button button) {
			Matrix matrix;
			Rect translationRect;
			if(!button.IsVisible) {
				return;
			}
			ListBoxItem parentItem = ControlExtensions.FindRecursiveParent<ListBoxItem>(button);
			// UpdateLayout makes ActualWidth and ActualHeight current before they are used for
			// placement.
			parentItem.UpdateLayout();
			translationRect = new Rect(drawContainer.RenderSize);
			Transformation2D decomposeMatrix = MathExtensions.Decompose2D(parentItem.RenderTransform);
			double totalScale = ManipulationUtils.GetZoomLevel(parentItem);

			// The button is first placed centred below the item, scaled by the zoom level, then
			// given the item's translation, scale and rotation.
			matrix = new Matrix();
			matrix.ScaleAt(totalScale, totalScale, 0, 0);
			matrix.Translate(parentItem.ActualWidth / 2 - button.Width / 2 * totalScale, parentItem.ActualHeight);
			matrix.Translate(decomposeMatrix.X, decomposeMatrix.Y);
			matrix.ScaleAt(decomposeMatrix.ScaleX, decomposeMatrix.ScaleY, decomposeMatrix.X, decomposeMatrix.Y);
			matrix.Rotate(decomposeMatrix.Rotation);
			RectangleGeometry openMenuGeometry = new RectangleGeometry(new Rect(0, 0, button.Width, button.Height),
				0, 0, new MatrixTransform(matrix));

			// If the button would not lie fully inside drawContainer, or would overlap buttonsBar,
			// it is moved above the item instead.
			if(new RectangleGeometry(translationRect).FillContainsWithDetail(openMenuGeometry) != IntersectionDetail.FullyContains
					|| ControlExtensions.GetBounds(buttonsBar, drawContainer).IntersectsWith(openMenuGeometry.Bounds)) {
				matrix = new Matrix();
				matrix.ScaleAt(totalScale, totalScale, 0, 0);
				matrix.Translate(parentItem.ActualWidth / 2 - button.Width / 2 * totalScale, -button.Height * totalScale);
				matrix.Translate(decomposeMatrix.X, decomposeMatrix.Y);
				matrix.ScaleAt(decomposeMatrix.ScaleX, decomposeMatrix.ScaleY, decomposeMatrix.X, decomposeMatrix.Y);
				matrix.Rotate(decomposeMatrix.Rotation);
				openMenuGeometry = new RectangleGeometry(new Rect(0, 0, button.Width, button.Height),
					0, 0, new MatrixTransform(matrix));
				// CalculateGeometryInsideOffset gives the shift that brings the button back inside
				// drawContainer. A zero offset means no shift is needed.
				Point point = ManipulationUtils.CalculateGeometryInsideOffset(openMenuGeometry, translationRect);
				if(point.X != 0 || point.Y != 0) {
					matrix.Translate(point.X, point.Y);
				}
			}
			// The final matrix is converted into the item's coordinate space, because the button
			// renders inside the item.
			button.RenderTransform = new MatrixTransform(MathExtensions.TransformToVisual(matrix, parentItem));
		}
#endif
	}
}
