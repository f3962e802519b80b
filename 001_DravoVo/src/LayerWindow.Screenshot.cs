using Artefact.Animation;
using DravoVo.Utils;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Path = System.Windows.Shapes.Path;

namespace DravoVo
{
	public partial class LayerWindow : BaseWindow
	{
		private async Task PrintScreenAsync()
		{
			// Outside whiteboard mode, the app performs the capture itself.
			if (!this.IsWhiteboard)
			{
				await Messenger.Default.NotifyAsync("AppScreencapture");
				return;
			}

			var meeting = ApplicationManager.Default.CurrentMeeting;
			var screenshotsFolder = meeting?.ScreenshotsFolder;

			// Without a current meeting or a screenshot folder, nothing is captured.
			if (string.IsNullOrEmpty(screenshotsFolder)) return;

			var fileName = $"screenshot-{DateTime.Now:HH.mm.ss}-page-{this.CurrentWhiteboardPageKey}.png";
			var screenshotPath = System.IO.Path.Combine(screenshotsFolder, fileName);

			// Listeners can veto the new document before any preview is built or announced.
			var arg = new CancelParamEventArgs<string>(screenshotPath);
			Messenger.Default.Notify("AppBeforeAddDocument", arg);
			if (arg.Cancel)
			{
				screenshotPath = null;
				return;
			}

			var existingPageImg = previewWhiteboardList.Select((item, index) => new { Item = item, Index = index })
				  .FirstOrDefault(x => x.Item.Key == this.CurrentWhiteboardPageKey);

			// The preview goes where the current page already sits in the list, or at the front
			// when that page has no preview yet.
			int existingPagePosition = existingPageImg?.Index ?? 0;

			var previewData = this.GetCurrentPreviewData();

			var imgPreview = new InkPagePreview(screenshotPath);
			await imgPreview.SetPreviewDataAsync(previewData);

			previewWhiteboardList.Insert(existingPagePosition, imgPreview);

			Messenger.Default.Notify("AppAddDocument", screenshotPath);

			ControlUtils.PlayShotAudio(AppDomain.CurrentDomain.BaseDirectory + "\\camera.wav");

			// The flash flies to whichever button lists screenshots under the current setting.
			ButtonEx pagesButton = ApplicationManager.Default.PageScreenshotsPosition ==
				PageScreenshotsPosition.InFileManager ? this.filesButton : this.pagesButton;

			var icon = pagesButton.FindRecursiveChild<Path>(maxRecursion: 1000);
			var bounds = pagesButton.GetBounds(mainGrid);

			Border screenshotAnimation = new Border()
			{
				Background = Converter.ToColorBrush("#44000000"),
				BorderThickness = new Thickness(10),
				BorderBrush = Brushes.White,
				IsHitTestVisible = false
			};

			screenshotAnimation.NormalizeTransformGroup();

			// Sizes are read in Loaded because ActualWidth is zero until the overlay has been laid
			// out. Both axes scale by icon width over overlay width, so the flash shrinks to the
			// icon's width.
			screenshotAnimation.Loaded += (Sender, e) =>
			{
				var transform = screenshotAnimation.RenderTransform as TransformGroup;
				var screenshotAnimationScale = transform?.Children.OfType<ScaleTransform>().FirstOrDefault();
				var screenshotAnimationTranslate = transform?.Children.OfType<TranslateTransform>().FirstOrDefault();

				if (screenshotAnimationScale != null && screenshotAnimationTranslate != null && icon != null)
				{
					var from = new Point(0.5, 0.5);
					var to = bounds.Location;

					Animation.StartPropertyAnimation(screenshotAnimationTranslate, 0, to.X - from.X,
						nameof(screenshotAnimationTranslate.X),
						TimeSpan.FromSeconds(0.125));
					Animation.StartPropertyAnimation(screenshotAnimationTranslate, 0, to.Y - from.Y,
						nameof(screenshotAnimationTranslate.Y),
						TimeSpan.FromSeconds(0.125));

					Animation.StartPropertyAnimation(screenshotAnimationScale, screenshotAnimationScale.ScaleX,
						icon.ActualWidth / screenshotAnimation.ActualWidth, nameof(screenshotAnimationScale.ScaleX),
						TimeSpan.FromSeconds(0.125));
					Animation.StartPropertyAnimation(screenshotAnimationScale, screenshotAnimationScale.ScaleY,
						icon.ActualWidth / screenshotAnimation.ActualWidth, nameof(screenshotAnimationScale.ScaleY),
						TimeSpan.FromSeconds(0.125));
				}

				// Removes the overlay once the 125 ms animations have had time to run. Stopping
				// first makes the tick fire only once.
				var timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
				{
					Interval = TimeSpan.FromMilliseconds(125),
				};

				timer.Tick += (timerTick, eArgs) =>
				{
					timer.Stop();
					mainGrid.Children.Remove(screenshotAnimation);
				};
				timer.Start();
			};

			mainGrid.Children.Add(screenshotAnimation);
		}

		public async void ButtonCamera_Click(object sender, RoutedEventArgs e)
		{
			var btn = sender as Button;

			try
			{
				// Blocks repeat clicks so that a single capture runs per press.
				if (btn != null) btn.IsHitTestVisible = false;

				await Task.Delay(250);

				// The window may have started closing during the delay.
				if (this.isClosing) return;

				Messenger.Default.Notify("AppCloseAllToolsWindow");

				await this.PrintScreenAsync();
			}
			finally
			{
				// Re-enables the button even when the capture throws.
				if (btn != null) btn.IsHitTestVisible = true;
			}
		}

#if OTHER_VERSION // nothing wires it: the overlay has no print button, and as an async Task it can be no Click handler; printing comes through AppPrint (App.WindowCommands.cs, App.Screenshots.cs ScreenshotToPrinterAsync) (README)
		private async Task ButtonPrint_Click(object sender, RoutedEventArgs e)
		{
			// Outside whiteboard mode, the app handles printing; otherwise the current page
			// preview is printed as a bitmap.
			if (!this.IsWhiteboard)
			{
				await Messenger.Default.NotifyAsync("AppPrint");
			}
			else
			{
				System.Drawing.Bitmap bmp;
				using (var memoryStream = new MemoryStream(this.GetCurrentPreviewData()))
				{
					using (var source = new System.Drawing.Bitmap(memoryStream))
					{
						bmp = new System.Drawing.Bitmap(source);
					}
				}
				(App.Current as App)?.PrintBitmap(bmp);
			}
		}
#endif
	}
}
