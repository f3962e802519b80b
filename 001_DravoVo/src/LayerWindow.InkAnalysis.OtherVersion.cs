using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using Artefact.Proxies;
using Gma.QrCodeNet.Encoding;
using Newtonsoft.Json;
using DravoVo.Utils;
using Windows.Foundation;
using Windows.UI.Input.Inking.Analysis;
using DateTime = System.DateTime;
using Image = System.Drawing.Image;
using Point = System.Windows.Point;

namespace DravoVo
{
    public partial class LayerWindow : BaseWindow
    {
        private async void SetStateButton_Click(object sender, RoutedEventArgs e)
        {
            await SendPingAsync().ConfigureAwait(true);
        }

        private async void RecapButton_Click(object sender, RoutedEventArgs e)
        {
            if (DravoVo.Data.Instance.CurrentMeeting?.Recaps.Count > 0)
            {
                if (ConferenceRecapsWindow == null)
                {
                    ConferenceRecapsWindow = new ConferenceRecapsWindow(DravoVo.Data.Instance.CurrentMeeting.Id);
                    ConferenceRecapsWindow.IsOnePage = true;
                    ConferenceRecapsWindow.GenerateButton_Click(null, null);
                    ConferenceRecapsWindow.Closed += (_s, _e) =>
                    {
                        ConferenceRecapsWindow = null;
                    };

                    e.Handled = true;
                }
                else
                {
                    ConferenceRecapsWindow.Focus();
                }
            }
            else
            {
                if (DravoVo.Data.Instance.CurrentNetwork != null)
                    UtilsMessage.Notice(DravoVo.Data.Instance.CurrentNetwork.Id, "There is no recap for this meeting");
            }
        }

        private async void OpenDrawMenuButton(object sender, RoutedEventArgs e)
        {
            this.OpenDrawMenu();
        }

        private async void OpenColorsMenuButton_Click(object sender, RoutedEventArgs e)
        {
            this.OpenColorsMenu();
        }

        private async void AddBrowserButton_Click(object sender, RoutedEventArgs e)
        {
            this.AddBrowserToCanvas();
        }

        private async void AddMarkerButton_Click(object sender, RoutedEventArgs e)
        {
            DrawImageMarkerWhiteboard();

            await Task.Delay(500); //Wait for the marker to be created
            this.BringListToFront();
        }

        private async void AddTextButton_Click(object sender, RoutedEventArgs e)
        {
            NoteWindow noteWindow = new NoteWindow();
            noteWindow.logTypesComboBox.SelectedIndex = 1;
            noteWindow.IsFullScreen = true;
            noteWindow.Topmost = true;
            App.Current.Host.Window.Minimize();

            if (noteWindow.ShowDialog() == true)
            {
                this.AddTextBoxToWhiteboardCanvasCenter(noteWindow.TranscribedText);
            }
            noteWindow.IsFullScreen = false;
            noteWindow.Topmost = true;
            App.Current.Host.Window.Show();

        }

        private async void ScreenCaptureButton_Click(object sender, RoutedEventArgs e)
        {
            this.Smart1002017WorkAround();

            await this.ScreenCaptureAsync();
        }

        private async Task ScreenCaptureAsync()
        {
            bool openEditor = true;
            if (DravoVo.Data.Instance.CurrentMeeting == null || DravoVo.Data.Instance.CurrentNetwork == null)
            {
                openEditor = false;
            }
            else
            {
                openEditor = UtilsMessage.YesNo(DravoVo.Data.Instance.CurrentMeeting.Id, $"Do you want to edit your capture?");
            }

            await App.Current.Host.RunAfterDelayAsync(TimeSpan.FromMilliseconds(300), delay: false, async () =>
            {
                try
                {
                    Bitmap bmp = null;
                    string filepath = this.DesktopCapture.ScreenCaptureAutomatic(ref bmp);

                    if (!string.IsNullOrEmpty(filepath))
                    {
                        string filename = filepath.GetFileNameFromUrl();

                        if (this.AppManager.IncludeWhiteboardsWithCapture)
                        {
                            await this.ExecAttachWhiteboardsAsync(bmp);
                        }

                        if (openEditor)
                        {
                            // Open screenshot for edition
                            this.App.SetWindowMaximized(App.Current.Host.Window.Handle);

                            ImageEditor imageEditor = new ImageEditor(bmp, filepath, false, this.AppManager.ShowAutoCropDlg);
                            bool? result = imageEditor.ShowDialog();

                            this.App.SetWindowRegular(App.Current.Host.Window.Handle);
                            if (result == false)
                                return;
                        }

                        Bitmap img = new Bitmap(filepath);
                        await this.AttachFilesAsync(new List<DravoVo.Models.FileItem>() { new DravoVo.Models.FileItem(filename, img) });
                    }
                }
                catch (Exception ex)
                {
                    UtilsMessage.Error(ex.Message);
                }
            }).ConfigureAwait(true);
        }

        private async void PrintButton_Click(object sender, RoutedEventArgs e)
        {
            await this.PrintScreenAsync();
        }

        private async Task PrintScreenAsync()
        {
            await App.Current.Host.RunAfterDelayAsync(TimeSpan.FromMilliseconds(300), delay: false, async () =>
            {
                try
                {
                    Bitmap bmp = null;
                    string filepath = this.DesktopCapture.ScreenCaptureAutomatic(ref bmp);

                    if (!string.IsNullOrEmpty(filepath))
                    {
                        this.PrintPageImages(filepath.GetFileNameFromUrl());
                    }
                }
                catch (Exception ex)
                {
                    UtilsMessage.Error(ex.Message);
                }
            }).ConfigureAwait(true);
        }

        private void DrawButton_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            try
            {
                //Set hit test visiblity false it is in moving position
                button.IsHitTestVisible = false;

                if (button.Tag != null)
                {
                    //Get mode number from tag of button
                    int modeNumber = StringExtensions.ExtractNumber(button.Tag.ToString());

                    ApplicationManager.Default.DrawingMode = Converter.ToEnum<DrawingMode>(Math.Max(0, modeNumber), DrawingMode.None);
                }
            }
            catch { }
            finally
            {
                button.IsHitTestVisible = true;
            }
        }

        private void ColorsButton_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;

            try
            {
                //Set hit test visiblity false it is in moving position
                button.IsHitTestVisible = false;

                ApplicationManager.Default.SelectedPenWidth = StringExtensions.ExtractNumber(button.Tag.ToString());

                if (ApplicationManager.Default.DrawingMode != DrawingMode.Pen && ApplicationManager.Default.DrawingMode != DrawingMode.Eraser)
                    ApplicationManager.Default.DrawingMode = DrawingMode.Pen; //Auto shift to pen mode 
            }
            catch { }
            finally
            {
                button.IsHitTestVisible = true;
            }
        }

        private async void ApplyCropButton_Click(object sender, RoutedEventArgs e)
        {
            this.OpenDrawMenu();
            this.ContentView.ApplyCrop();
        }

        private async void UndoCropButton_Click(object sender, RoutedEventArgs e)
        {
            this.OpenDrawMenu();
            this.ContentView.UndoCrop();
        }

        private async void TextAnalizerButton_Click(object sender, RoutedEventArgs e)
        {
#if (!DEBUG)
            try
            {
#endif
            try
            {
                // Save the content of the inkcanvas whiteboard
                OpenDrawMenu();

                await App.Current.Host.RunAfterDelayAsync(TimeSpan.FromMilliseconds(300), delay: false,
                    async () =>
                    {
                        // Get BitmapImages of the InkCanvas to process
                        List<System.Windows.Media.Imaging.BitmapImage> strokesImages = await this.GetBitampsOfInkCanvasAsync(this.DrawingSurface, true);

                        string jsonResult = await HandwritingAnalysisAsync.AnalyzeStrokes(strokesImages);

                        if (!jsonResult.IsEmpty())
                        {
                            List<InkRecognitionRoot> recognitionElement = JsonConvert.DeserializeObject<List<InkRecognitionRoot>>(jsonResult);
                            await GetTextNodesFromRecognitionElementAsync(recognitionElement);
                        }
                    });
            }
            catch (Exception ex)
            {
#if (DEBUG)
                throw ex;
#else
                UtilsMessage.Error(Data.Instance.CurrentMeeting.Id, ex);
#endif
            }
#if (!DEBUG)
            }
            catch (Exception ex)
            {
                UtilsMessage.Error(Data.Instance.CurrentMeeting.Id, ex);
            }
#endif
        }

        /// <summary>
        /// Analyzes ink strokes to detect shapes
        /// </summary>
        /// <param name="sender">The event source</param>
        /// <param name="e">Routed event arguments</param>
        private async void ShapeAnalizerButton_Click(object sender, RoutedEventArgs e)
        {
#if (!DEBUG)
            try
            {
#endif
            // Save the content of the inkcanvas whiteboard
            OpenDrawMenu();

            await App.Current.Host.RunAfterDelayAsync(TimeSpan.FromMilliseconds(100), delay: false,
                async () =>
                {
                    // Get BitmapImages of the InkCanvas to process
                    List<System.Windows.Media.Imaging.BitmapImage> strokesImages = await this.GetBitampsOfInkCanvasAsync(this.DrawingSurface, true);
                    string jsonResult = await HandwritingAnalysisAsync.AnalyzeStrokes(strokesImages);

                    if (jsonResult.IsEmpty()) return;

                    List<InkRecognitionRoot> recognitionElement = JsonConvert.DeserializeObject<List<InkRecognitionRoot>>(jsonResult);

                    // Redraw the shapes and texts recived from ink analyzer webserver
                    StrokeCollection recognizedStrokes = new StrokeCollection();
                    foreach (InkRecognitionRoot item in recognitionElement)
                    {
                        if (item.recognizedObject.Equals("drawing", StringComparison.CurrentCultureIgnoreCase))
                        {
                            InkAnalysisInkDrawing shape = (InkAnalysisInkDrawing)item.Data;
                            DrawingAttributes attrs = shape.GetDrawingAttributes();

                            if (attrs.Color.A == 0)
                                continue;

                            attrs.FitToCurve = true;
                            attrs.FitToCurve = false;
                            attrs.IgnorePressure = true;
                            attrs.StylusTip = StylusTip.Ellipse;
                            attrs.StylusTipTransform = new Matrix(1, 0, 0, 1, 0, -1 * attrs.Height / 2);

                            Stroke solidStroke = null;
                            double angle = 0;

                            switch (shape.DrawingKind)
                            {
                                case InkAnalysisDrawingKind.Circle:
                                case InkAnalysisDrawingKind.Ellipse:
                                    solidStroke = DrawEllipse(shape, attrs, out angle);
                                    break;
                                case InkAnalysisDrawingKind.Triangle:
                                case InkAnalysisDrawingKind.Square:
                                case InkAnalysisDrawingKind.Diamond:
                                case InkAnalysisDrawingKind.Rectangle:
                                case InkAnalysisDrawingKind.Parallelogram:
                                    solidStroke = DrawPolygon(shape, attrs, out angle);
                                    break;
                                default:
                                    continue;
                            }
                            recognizedStrokes.Add(solidStroke);
                        }
                        else if (item.recognizedObject.Equals("inktext", StringComparison.CurrentCultureIgnoreCase))
                        {
                            InkAnalysisInkWord textInk = (InkAnalysisInkWord)item.Data;
                        }
                    }

                    if (recognizedStrokes.Count > 0)
                    {
                        App.Current.Dispatcher.Invoke(() =>
                        {
                            // Clear detected shapes container
                            DrawingSurface.Strokes = new StrokeCollection();
#if (DEBUG)
                            DrawingSurface.Strokes = recognizedStrokes;
#else
                        while (DrawingSurface.Strokes.Count != recognizedStrokes.Count)
                        {
                            DrawingSurface.Strokes = recognizedStrokes;
                        }
#endif
                        });
                    }
                });
#if (!DEBUG)
            }
            catch (Exception ex)
            {
                this.App.Log.Error(ex);
            }
#endif
        }

        /// <summary>
        /// Draws an ellipse from a <c>InkAnalysisInkDrawing</c> object, with its transformation
        /// </summary>
        /// <param name="shape">The shape object from ink analysis Windows 10 APIs</param>
        /// <param name="drawingAttributes">Drawing attributes</param>
        /// <param name="angle">The reference to the angle</param>
        /// <returns>The drawn stroke</returns>
        private Stroke DrawEllipse(InkAnalysisInkDrawing shape,
            DrawingAttributes drawingAttributes,
            out double angle)
        {
            double width = MathExtensions.Distance(
                new Point(shape.RotatedBoundingRect[0].X, shape.RotatedBoundingRect[0].Y),
                new Point(shape.RotatedBoundingRect[1].X, shape.RotatedBoundingRect[1].Y));
            double height = MathExtensions.Distance(
                new Point(shape.RotatedBoundingRect[1].X, shape.RotatedBoundingRect[1].Y),
                new Point(shape.RotatedBoundingRect[2].X, shape.RotatedBoundingRect[2].Y));
            angle = -(Math.Atan2(shape.RotatedBoundingRect[0].Y - shape.RotatedBoundingRect[1].Y,
                shape.RotatedBoundingRect[1].X - shape.RotatedBoundingRect[0].X) * 180 / Math.PI);

            Point center = new Point(width / 2, height / 2);

            StylusPointCollection points = new StylusPointCollection();
            for (double a = 0; a < 360; a++)
            {
                StylusPoint stylusPoint = new StylusPoint(
                    center.X + (width / 2) * Math.Cos(a * Math.PI / 180),
                    center.Y + (height / 2) * Math.Sin(a * Math.PI / 180));
                points.Add(stylusPoint);
            }
            points.Add(points.First());

            RotateTransform rotateTransform = new RotateTransform()
            {
                Angle = angle,
                CenterX = center.X,
                CenterY = center.Y
            };
            System.Windows.Rect boundingRect = new System.Windows.Rect(shape.BoundingRect.X, shape.BoundingRect.Y,
                shape.BoundingRect.Width, shape.BoundingRect.Height);
            TranslateTransform translateTransform = new TranslateTransform();
            translateTransform.X = MathExtensions.Center(boundingRect).X - center.X;
            translateTransform.Y = MathExtensions.Center(boundingRect).Y - center.Y;

            TransformGroup transformGroup = new TransformGroup();
            transformGroup.Children.Add(rotateTransform);
            transformGroup.Children.Add(translateTransform);

            StylusPointCollection transformedPoints = new StylusPointCollection();
            points.ForEach(point =>
            {
                Point transformedPoint = transformGroup.Transform(point.ToPoint());
                transformedPoints.Add(new StylusPoint(transformedPoint.X, transformedPoint.Y));
            });
            return new Stroke(transformedPoints, drawingAttributes);
        }

        /// <summary>
        /// Draws an polygon from a <c>InkAnalysisInkDrawing</c> object
        /// </summary>
        /// <param name="shape">The shape object from ink analysis Windows 10 APIs</param>
        /// <param name="drawingAttributes">Drawing attributes</param>
        /// <param name="angle">The reference to the angle</param>
        /// <returns>The drawn stroke</returns>
        private Stroke DrawPolygon(InkAnalysisInkDrawing shape,
            DrawingAttributes drawingAttributes,
            out double angle)
        {
            List<global::Windows.Foundation.Point> polygon = shape.Points.ToList();
            for (int i = 0; i < polygon.Count; i++)
            {
                if (polygon[i].X >= 10000)
                    polygon[i] = new global::Windows.Foundation.Point(0, polygon[i].Y);
                if (polygon[i].Y >= 10000)
                    polygon[i] = new global::Windows.Foundation.Point(polygon[i].X, 0);
            }

            var polygonPoints = new StylusPointCollection();
            polygon.ForEach(x => polygonPoints.Add(new StylusPoint(x.X, x.Y)));
            polygonPoints.Add(polygonPoints.First());

            switch (shape.DrawingKind)
            {
                case InkAnalysisDrawingKind.Quadrilateral:
                case InkAnalysisDrawingKind.Rectangle:
                case InkAnalysisDrawingKind.Square:
                    angle = -(Math.Atan2(
                        shape.Points[0].Y - shape.Points[1].Y,
                        shape.Points[1].X - shape.Points[0].X) * 180 / Math.PI);
                    angle = angle > 90 ? angle - 180 :  angle - 90;
                    break;
                default:
                    angle = 0;
                    break;
            }

            return new Stroke(polygonPoints, drawingAttributes);
        }

        private async void RearrangeShapeButton_Click(object sender, RoutedEventArgs e){
            this.RearrangeShapeButton.IsHitTestVisible = false;
            this.RearrangeShape();
            this.RearrangeShapeButton.IsHitTestVisible = true;
        }
    }
}
