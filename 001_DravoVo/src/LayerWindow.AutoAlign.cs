using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using Windows.UI.Input.Inking;
using Windows.UI.Input.Inking.Analysis;
using DravoVo.Utils;
namespace DravoVo
{

	public partial class LayerWindow : BaseWindow
	{
		private async void AutoAlign_Click(object sender, RoutedEventArgs e)
		{
			Button button = sender as Button;
			try
			{
				// Hit testing stays off until finally, so repeated clicks cannot start overlapping
				// runs.
				button.IsHitTestVisible = false;

				Task delayTask = Task.Delay(500);
				await delayTask;

				CropData resizeItem = button.DataContext as CropData;
				ContentControl frameContent = cropElement.Children[0] as ContentControl;

				if (frameContent != null)
				{
					ManipulationUtils.StopManipulation(frameContent);

					Matrix imageResult = frameContent.RenderTransform.Value;

					// Rotating by the negative stored angle about the frame's centre in
					// cropElement space undoes the current rotation without moving the centre.
					imageResult.RotateAt(-resizeItem.Angle,
						frameContent.GetBounds(cropElement).Center().X,
						frameContent.GetBounds(cropElement).Center().Y);

					ManipulationUtils.ApplyManipulationData(frameContent, imageResult.Decompose2D(), 0.6, null, null);

					// After alignment the stored angle is set to 0, so a second click leaves the
					// frame upright.
					resizeItem.Angle = 0;
				}
			}
			catch { }
			finally
			{
				button.IsHitTestVisible = true;
			}
		}

#if OTHER_VERSION // rests on DrawEllipse and DrawPolygon, whose only copies (LayerWindow.InkAnalysis.OtherVersion) take WinRT ink analysis shapes of another version (README)
		private async void AutoCorrect_Click(object sender, RoutedEventArgs e)
		{
			Button button = sender as Button;
			try
			{
				button.IsHitTestVisible = false;
				await Task.Delay(500);

				if (cropElement.Children.Count <= 0) return;
				ContentControl frameContent = cropElement.Children[0] as ContentControl;
				CropData cropData = frameContent.DataContext as CropData;
				StrokeCollection sc = (frameContent.Content as StrokeCollection);
				// Analysis works on a normalized clone, so the displayed strokes stay untouched
				// until the new collection is assigned.
				StrokeCollection strokeCollectionOrigin = sc?.Clone().Normalize();
				List<InkStroke> mappedSc = strokeCollectionOrigin.ToUIStrokes();
				DrawingAttributes drawingAttributes =
					strokeCollectionOrigin.First().DrawingAttributes;
				StrokeCollection newStrokes = new StrokeCollection();

				InkAnalyzer analyzerShape = new InkAnalyzer();
				analyzerShape.AddDataForStrokes(mappedSc);
				mappedSc.ForEach(stroke => analyzerShape.SetStrokeDataKind(stroke.Id, InkAnalysisStrokeKind.Drawing));

				await analyzerShape.AnalyzeAsync();

				var inkAnalysisNode = analyzerShape.AnalysisRoot.FindNodes(InkAnalysisNodeKind.InkDrawing);
				double angle = 0;

				foreach (InkAnalysisInkDrawing child in inkAnalysisNode)
				{
					Stroke addedStroke;
					switch (child.DrawingKind)
					{
						case InkAnalysisDrawingKind.Circle:
						case InkAnalysisDrawingKind.Ellipse:
							addedStroke = this.DrawEllipse(child, drawingAttributes, out angle);
							// Ellipse angles are reduced modulo 360; polygon angles are stored as
							// returned.
							cropData.Angle = angle % 360;
							newStrokes.Add(addedStroke);
							break;
						case InkAnalysisDrawingKind.Triangle:
						case InkAnalysisDrawingKind.IsoscelesTriangle:
						case InkAnalysisDrawingKind.EquilateralTriangle:
						case InkAnalysisDrawingKind.RightTriangle:
						case InkAnalysisDrawingKind.Quadrilateral:
						case InkAnalysisDrawingKind.Rectangle:
						case InkAnalysisDrawingKind.Square:
						case InkAnalysisDrawingKind.Diamond:
						case InkAnalysisDrawingKind.Trapezoid:
						case InkAnalysisDrawingKind.Parallelogram:
						case InkAnalysisDrawingKind.Pentagon:
						case InkAnalysisDrawingKind.Hexagon:
							addedStroke = this.DrawPolygon(child, drawingAttributes, out angle);
							cropData.Angle = angle;
							newStrokes.Add(addedStroke);
							break;
					}
					// The recognised strokes are dropped from the analyzer once handled;
					// unrecognised strokes are not copied into newStrokes, so they disappear when
					// the content is replaced.
					analyzerShape.RemoveDataForStrokes(child.GetStrokeIds());
				}

				// Several recognised shapes leave no single angle, so the frame angle resets to 0;
				// with exactly one shape it keeps that shape's angle.
				if (inkAnalysisNode.Count() > 1)
				{
					cropData.Angle = 0;
				}

				cropData.IsAnalized = true;
				frameContent.Content = newStrokes;
			}
			catch { }
			finally
			{
				button.IsHitTestVisible = true;
			}
		}
#endif
	}
}
