/*
 * Provides two behaviours for page elements. The first is a delayed removal started by a button
 * whose DataContext is the element. The second zooms or rotates an element when a manipulation
 * begins over its "zoomElement" or "rotateElement" child. ElementManipulation keeps state between
 * its starting and delta handlers: the child elements and Canvas it finds on the first start, the
 * mode flags, and the last pointer point with an accumulating matrix. Each delta scales or rotates
 * that matrix about the element's centre and eases RenderTransform toward it.
 */
using Artefact.Animation;
using DravoVo.Utils;

using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

#nullable enable

namespace DravoVo
{
	public partial class LayerWindow : BaseWindow
	{
		#region Events

		private async void OnNewToolClick(object? sender, RoutedEventArgs args)
		{
			var btn = sender as Button;
			// The button is not hit-testable during the wait, so repeated clicks are ignored until
			// the finally block restores it.
			if (btn != null) btn.IsHitTestVisible = false;
			try
			{
				await Task.Delay(500);
				var e = btn?.DataContext as InkPageElement;
				// The element may have been disposed during the 500 ms delay.
				if (e == null || e.IsDisposed) return;
				var item = pageElements.ItemContainerGenerator.ContainerFromItem(e) as ListBoxItem;
				RemoveElementFromCurrentInkPage(item, true);
				CloseAllMenu();
				menuElementTools.Close();
			}
			catch
			{ }
			finally
			{
				if (btn != null) btn.IsHitTestVisible = true;
			}
		}

		#endregion Events

		private sealed class ElementManipulation
		{
			public Action? beforeStarting;
			public FrameworkElement element = null!;
			public ManipulationOptions manipulationOptions;
			public Func<bool>? cancelDelta;
			public FrameworkElement? zoomElement;
			public FrameworkElement? rotateElement;
			public Canvas? container;
			public bool isZooming;
			public bool isRotating;
			public bool isOverNewTool;
			public Point startPoint;
			public Matrix startMatrix;

			public void OnManipulationStarting(object sender, ManipulationStartingEventArgs e)
			{
				beforeStarting?.Invoke();

				if (zoomElement == null)
					zoomElement = ControlExtensions.FindRecursiveChildByName<FrameworkElement>(element, "zoomElement", 1000);
				if (rotateElement == null)
					rotateElement = ControlExtensions.FindRecursiveChildByName<FrameworkElement>(element, "rotateElement", 1000);
				if (container == null)
					container = ControlExtensions.FindRecursiveParent<Canvas>(element, null, 1000, false);

				isZooming = ControlExtensions.IsOverElement(e, zoomElement);
				isRotating = ControlExtensions.IsOverElement(e, rotateElement);
				manipulationOptions = ManipulationUtils.GetManipulationOptions(element);

				// If neither child is under the pointer, the event stays unhandled and every later
				// delta returns early.
				if (!(isZooming | isRotating))
				{
					isOverNewTool = false;
					return;
				}

				isOverNewTool = true;
				startPoint = ControlExtensions.GetPosition(e, container);
				// Matrix is a struct, so this is a copy; each delta keeps changing this copy, not
				// the live transform.
				startMatrix = element.RenderTransform.Value;
				e.Handled = true;
			}

			public void OnManipulationDelta(object sender, ManipulationDeltaEventArgs e)
			{
				if (cancelDelta != null && cancelDelta())
				{
					e.Handled = true;
					return;
				}
				if (!isOverNewTool) return;

				var position = ControlExtensions.GetPosition(e, container);
				// The centre is recomputed in container coordinates on every delta.
				var center = element.TransformToVisual(container).Transform(new Point(element.ActualWidth / 2d, element.ActualHeight / 2d));

				if (isZooming)
				{
					var transformation = MathExtensions.Decompose2D(startMatrix);
					// Example: a start distance of 50 and a current distance of 60 give a scale of
					// 1.2. With a width of 100 and a minimum of 80, a scale of 0.7 would give 70,
					// so it is clamped to 0.8.
					var scale = MathExtensions.GetDistance(position, center) / MathExtensions.GetDistance(startPoint, center);
					var width = element.ActualWidth * transformation.ScaleX;
					if (width * scale < manipulationOptions.MinZoomSize.Width)
						scale = manipulationOptions.MinZoomSize.Width / width;
					if (width * scale > manipulationOptions.MaxZoomSize.Width)
						scale = manipulationOptions.MaxZoomSize.Width / width;

					startMatrix.ScaleAt(scale, scale, center.X, center.Y);
					ArtefactAnimator.AddEase(element.RenderTransform, MatrixTransform.MatrixProperty, startMatrix, manipulationOptions.AnimationTime, AnimationTransitions.SineEaseOut, 0d);
					// Inertia is not applied to zooming or rotating; the manipulation ends at
					// once.
					if (e.IsInertial) e.Complete();
				}
				else if (isRotating)
				{
					var startAngle = Math.Atan2(startPoint.Y - center.Y, startPoint.X - center.X);
					var angle = Math.Atan2(position.Y - center.Y, position.X - center.X);
					// The change is in degrees, wrapped into ±180. Moving from 170° to -170° gives
					// -340, which becomes +20.
					var rotation = 180d * ((angle - startAngle) / Math.PI);
					while (rotation > 180d) rotation -= 360d;
					while (rotation < -180d) rotation += 360d;

					startMatrix.RotateAt(rotation, center.X, center.Y);
					ArtefactAnimator.AddEase(element.RenderTransform, MatrixTransform.MatrixProperty, startMatrix, manipulationOptions.AnimationTime, AnimationTransitions.SineEaseOut, 0d);
					if (e.IsInertial) e.Complete();
				}

				// Each delta is measured from the previous point, so scaling and rotation build up
				// step by step.
				startPoint = position;
				ManipulationUtils.SetManipulationData(element, MathExtensions.Decompose2D(startMatrix));
				e.Handled = true;
			}
		}
	}
}
