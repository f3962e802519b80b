using NLog;
using DravoVo.Utils;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Brushes = System.Windows.Media.Brushes;
using JsonObject = SOLRITRA.Core.Entities.JsonObject;

namespace DravoVo
{
    /// <summary>
    /// LayerWindow.xaml에 대한 상호 작용 논리
    /// </summary>
	public partial class LayerWindow : BaseWindow
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void ResetWindowStyle()
		{
			var clickThrough = false;

			// The overlay is kept topmost only while recording outside whiteboard mode. In every
			// other case the re-assert timer is stopped, not disposed, and the next call reuses
			// it.
#if OTHER_VERSION // the screen recorder (IsRecording) exists nowhere (README)
			this.Topmost = !this.IsWhiteboard && IsRecording();
#else
			this.Topmost = false;
#endif
			if (this.Topmost)
			{
				if (this.topMostTimer == null)
				{
					// Background priority keeps the once-a-second topmost check from competing
					// with input and rendering on the dispatcher.
					this.topMostTimer = new DispatcherTimer(DispatcherPriority.Background);
					this.topMostTimer.Interval = TimeSpan.FromMilliseconds(1000);
					this.topMostTimer.Tick += delegate
					{
						EnsureTop();
					};
				}
				this.topMostTimer.Start();
			}
			else
			{
				if (this.topMostTimer != null)
				{
					this.topMostTimer.Stop();
				}
			}

			if (this.IsWhiteboard)
			{
				toolsContainer.Visibility = Visibility.Visible;
				this.gridImage.Visibility = Visibility.Visible;
				this.backImage.Visibility = Visibility.Visible;

				this.Background = Brushes.Black;
				drawContainer.Background = Brushes.Transparent;
				this.IsHitTestVisible = this.IsEditable;

				Messenger.Default.Notify("AppDrawingModeStart");
			}
			else if (this.IsEditable)
			{
				toolsContainer.Visibility = Visibility.Collapsed;
				this.gridImage.Visibility = Visibility.Collapsed;
				this.backImage.Visibility = Visibility.Collapsed;

				// An alpha of 1 is practically invisible, but it still makes WPF treat the whole
				// surface as hit-testable, so strokes can be drawn over other applications. A null
				// background would let clicks fall through.
				var background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0));
				background.Freeze();
				this.Background = background;
				drawContainer.Background = null;
				this.IsHitTestVisible = true;
			}
			else
			{
				toolsContainer.Visibility = Visibility.Collapsed;
				this.gridImage.Visibility = Visibility.Collapsed;
				this.backImage.Visibility = Visibility.Collapsed;

				this.Background = null;
				drawContainer.Background = null;
				clickThrough = true;
				this.IsHitTestVisible = true;
			}

			// With a layered (AllowsTransparency) window, click-through is handled by the native
			// style, so the window stays visible in every mode. Without it the window can only be
			// hidden outside whiteboard mode.
			if (this.AllowsTransparency)
			{
				this.Visibility = Visibility.Visible;
				if (clickThrough)
				{
					MakeTransparent(this.Handle);
				}
				else
				{
					MakeNormal(this.Handle);
				}
			}
			else
			{
				this.Visibility = this.IsWhiteboard ? Visibility.Visible : Visibility.Hidden;
			}

			this.CloseAllMenu();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private Task MoveOnTopAllSkypeWindows()
		{
			return Task.Run(() =>
			{
				EnsureTop();
			});
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void MakeTransparent(IntPtr hwnd)
		{
			if (hwnd == IntPtr.Zero)
			{
				return;
			}

			// Change the extended window style to include WS_EX_TRANSPARENT and WS_EX_TOOLWINDOW
			uint extendedStyle = SystemUtils.GetWindowLong(hwnd, SystemUtils.GWL_EXSTYLE);
			var newStyle = extendedStyle | 0x20u /* WS_EX_TRANSPARENT */ | 0x80u /* WS_EX_TOOLWINDOW */;
			if (extendedStyle != newStyle)
			{
				SystemUtils.SetWindowLong(hwnd, SystemUtils.GWL_EXSTYLE, newStyle);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void MakeNormal(IntPtr hwnd)
		{
			if (hwnd == IntPtr.Zero)
			{
				return;
			}

			// Change the extended window style to not include WS_EX_TRANSPARENT
			uint extendedStyle = SystemUtils.GetWindowLong(hwnd, SystemUtils.GWL_EXSTYLE);
			// Clears only the transparent bit and keeps WS_EX_TOOLWINDOW, so leaving click-through
			// mode never brings the window back into the taskbar.
			var newStyle = (extendedStyle & ~0x20u /* WS_EX_TRANSPARENT */) | 0x80u /* WS_EX_TOOLWINDOW */;
			if (extendedStyle != newStyle)
			{
				SystemUtils.SetWindowLong(hwnd, SystemUtils.GWL_EXSTYLE, newStyle);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void EnsureTop()
		{
			try
			{
				var hwnd = SystemUtils.GetForegroundWindow();

				if (hwnd == IntPtr.Zero)
				{
					return;
				}

				if (hwnd == this.Handle)
				{
					return;
				}

				var processID = SystemUtils.GetWindowThreadProcessId(hwnd);
				if (processID == this.currProcessID)
				{
					return;
				}

				// only another topmost window (WS_EX_TOPMOST) can cover this one
				if ((SystemUtils.GetWindowLong(hwnd, SystemUtils.GWL_EXSTYLE) & 0x8u) == 0u)
				{
					return;
				}

				// The process ID comes back unsigned and is cast for the lookup. The lookup throws
				// if the process has already exited, and the catch below absorbs that.
				var process = Process.GetProcessById((int) processID);

				if (AlwaysOnTopApplications.Contains(process.ProcessName, StringComparer.OrdinalIgnoreCase))
				{
					return;
				}

				// HWND_TOPMOST, SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE
				SystemUtils.SetWindowPos(Handle, new IntPtr(-1), 0, 0, 0, 0, 19);
			}
			catch
			{
				// no need to handle
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void SetLogLevel(LogLevel logLevel)
		{
			foreach (var loggingRule in LogManager.Configuration.LoggingRules)
			{
				if (!loggingRule.IsLoggingEnabledForLevel(logLevel))
				{
					loggingRule.EnableLoggingForLevel(logLevel);
				}
			}

			LogManager.ReconfigExistingLoggers();
		}

        [MethodImpl(MethodImplOptions.NoInlining)]
		private void RegisterMessengerEvents()
		{
			// The handlers capture this local rather than relying on each lambda's own reference,
			// and they stay registered against this window as the owner.
			var window = this;

			// The sync layer follows the meeting's processing ("Sync"), on the window's thread.
			DravoVo.Utils.Messenger.Default.RegisterAction(this, "AppMeetingProcessChanged", new Func<Processing, Task>(processType => window.UiThreadRunAsync(window.UpdateSyncVisibility)));

#if OTHER_VERSION // the screen recorder (RecordUtilities) exists nowhere (README)
            DravoVo.Utils.Messenger.Default.RegisterAction(this, "ScreenCapture", new Action(() =>
            {
                RecordUtilities.ScreenCapture();
            }));
#endif

#if OTHER_VERSION // PrintTool and SearchImage exist nowhere (README)
			Messenger.Default.RegisterAction(this, "Print", new System.Action(PrintTool));
			Messenger.Default.RegisterAction(this, "SearchImage", new System.Action(SearchImage));
#endif

			Messenger.Default.RegisterAction(this, "DrawingClear", new Action(() =>
			{
				window.ClearStroke();
			}));

			DravoVo.Utils.Messenger.Default.RegisterAction(this, "AppCloseAllMenu", new Action(() =>
			{
				window.CloseAllMenu();
			}));

			DravoVo.Utils.Messenger.Default.RegisterAction(this, "AppDrawingClear", new Func<Task>(async () =>
			{
				window.ClearStroke();
				window.CloseAllMenu();
			}));

            // The snip and the screenshot send it from Task.Run: it runs on the window's thread, and
            // with the whiteboard off JumpToSlide opens it first.
            Messenger.Default.RegisterAction(this, "AppWhiteboardAddElementFromPath", new Action<string, Point?>((path, pos) =>
			{
				window.UiThreadRunAsync(() => window.JumpToSlide(path, pos).Forget()).Forget();
			}));

#if OTHER_VERSION // web image results (WebResult with a result file) belong to another version (README)
			Messenger.Default.RegisterAction(this, "AppWhiteboardAddElementFromWebImage", new Action<WebResult, Point?>(async (webResult, pos) =>
			   {
				   await window.AddElementFromWebImageAsync(webResult, pos);
			   }));
#endif

#if OTHER_VERSION // RecapMsgDialog exists nowhere (README)
            Messenger.Default.RegisterAction(this, "AppShowRecapDialog", new Func<int, Task>(async totalMiliSec =>
            {
                var recapdlg= new RecapMsgDialog(this, totalMiliSec);
                await recapdlg.ShowAsync();
            }));
#endif
			// The recap (the recap button, the file manager, the voice commands) opens RecapWindow at the
			// step the message carries.
			Messenger.Default.RegisterAction(this, "AppShowRecapDialog", new Action<int>(step => window.ShowSummaryRecap(step)));

			// Marshals message boxes onto the application dispatcher, because this message can
			// arrive from a non-UI thread.
			Action<string> showMessage = messager => { System.Windows.Application.Current.Dispatcher.InvokeAsync(() => { this.ShowMessageBox(messager); }); };

			Messenger.Default.RegisterAction(this, "AppShowAlertMessage", new Action<string>(message =>
			{
				showMessage(message);
			}));

#if OTHER_VERSION // UsonicMessageDialog (ultrasonic) exists nowhere (README)
			Messenger.Default.RegisterAction(this, "AppShowUsonicMessage", new Action<string>(async message =>
			{
				UsonicMessageDialog dialog = new UsonicMessageDialog(this);
				await dialog.ShowAsync(message);
			}));
#endif

#if OTHER_VERSION // SetData and the static sLayerWindow belong to another version and exist nowhere (README)
			Messenger.Default.RegisterAction(this, "AppMeetingDisposed", new Action<DravoVo.Utils.Meeting>(meeting =>
				{
					this.SetData(null, true);
					// Clears the static instance once the meeting is disposed, so the next meeting
					// gets a new overlay.
					sLayerWindow = null;
				}));
#endif

#if OTHER_VERSION // LayerViewModel exists nowhere (README)
			Messenger.Default.RegisterAction(this, "AppNewPage", new Action(() =>
			{
				if (DataContext is LayerViewModel viewModel)
				{
					viewModel.IsRemoteActivated = false;
				}
			}));
#endif
			// The pen's and the dongle's new-page button (MarkerManager, from the device's thread) open a
			// new white page, as the pages menu's New page does.
			Messenger.Default.RegisterAction(this, "AppNewPage", new Action(() =>
			{
				window.UiThreadRunAsync(() => window.OpenPageAsync(window.GenerateNewWhitePageName(), true).Forget()).Forget();
			}));

			Messenger.Default.RegisterAction(this, "AppServerSyncWhiteboard", new Func<ServerMeeting, Func<Guid, CancellationToken, Task<Tuple<string, byte[]>>>, CancellationToken, IProgress<string>, Task>(async (serverMeeting, reqFile, ct, p) =>
			{
				await window.SyncPagesAsync(serverMeeting, reqFile, ct, p);
			}));

			Messenger.Default.RegisterAction(this, "AppServerOnAddDocument", new Func<string, Task>(async id =>
			{
				await this.AppServerOnAddDocumentAsync(id);
			}));

			// The same handler serves both server-initiated and locally initiated document
			// deletion.
			Func<string, Task> deleteDocument = async id =>
				{
					await this.AppServerOnDeleteDocumentAsync(id);
				};
			Messenger.Default.RegisterAction(this, "AppServerOnDeleteDocument", deleteDocument);
			Messenger.Default.RegisterAction(this, "AppDeleteDocument", deleteDocument);

			Messenger.Default.RegisterAction(this, "AppServerOnRunAction", new Func<string, JsonObject, Task>(async (id, o) =>
				{
					await this.AppServerOnRunActionAsync(id, o);
				}));
			Messenger.Default.RegisterAction(this, "AppServerOnPageDraw", new Func<string, StrokeData, Task>(async (id, s) =>
			{
				await this.AppServerOnPageDrawAsync(id, s);
			}));
			Messenger.Default.RegisterAction(this, "AppServerOnClearPage", new Func<string, Task>(id => window.UiThreadRunAsync(() =>
				{
					window.ClearPage(id);
					this.SetPageModified();
			   })));

			Messenger.Default.RegisterAction(this, "AppAddMagocastToPage", new Action<MagocastInfo>(magocastInfo =>
			{
				window.AddMagocastAsync(magocastInfo).Forget();
			}));

			Messenger.Default.RegisterAction(this, "AppServerOnSetPageBackground", new Func<string, string, Task>(async (id, bg) =>
			{
				await this.AppServerOnSetPageBackgroundAsync(id, bg);
			}));
			Messenger.Default.RegisterAction(this, "AppServerOnSetPageGridType", new Func<string, int, Task>(async (id, i) =>
				{
					await this.AppServerOnSetPageGridTypeAsync(id, i);
				}));
			Messenger.Default.RegisterAction(this, "AppServerOnSetPageThumb", new Func<string, byte[], Task>(async (id, b) =>
			{
				await this.AppServerOnSetPageThumbAsync(id, b);
			}));
			Messenger.Default.RegisterAction(this, "AppServerOnSelectPage", new Func<string, Task>(async (id) =>
				{
					await this.AppServerOnSelectPageAsync(id);
				}));
			Messenger.Default.RegisterAction(this, "AppServerOnSetPageBackgroundFile", new Func<string, byte[], string, Task>(async (id, bImage, bg) =>
			{
				await this.AppServerOnSetPageBackgroundFileAsync(id, bImage, bg);
			}));
			Messenger.Default.RegisterAction(this, "AppServerOnDeletePage", new Func<string, Task>(async id =>
				{
					await this.AppServerOnDeletePageAsync(id);
				}));
			Messenger.Default.RegisterAction(this, "AppServerOnAddElementToPage", new Func<string, ElementInfo, Task>(async (id, ei) =>
			   {
				   await window.AppServerOnAddElementToPageAsync(id, ei);
			   }));
			Messenger.Default.RegisterAction(this, "AppServerOnSetPageElementFiles", new Func<string, string, byte[], byte[], Task>(async (id, objId, f, t) =>
				{
					await this.AppServerOnSetPageElementFilesAsync(id, objId, f, t);
				}));
			Messenger.Default.RegisterAction(this, "AppServerOnDeleteElementFromPage", new Func<string, string, Task>(async (id, objId) =>
				{
					await this.AppServerOnDeleteElementFromPageAsync(id, objId);
				}));
			Messenger.Default.RegisterAction(this, "AppServerOnUpdatePageElement", new Func<string, string, ElementState, Task>(async (id, objId, state) =>
				{
					await this.AppServerOnUpdatePageElementAsync(id, objId, state);
				}));
			Messenger.Default.RegisterAction(this, "AppServerOnClonePage", new Func<string, string, Task>(async (id, objectId) =>
			   {
				   await this.AppServerOnClonePageAsync(id, objectId);
			   }));
		}

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RedrawBoardGrid(Color gridColor, GridType gridType)
        {
            // No grid type removes any existing grid. The other types build a fresh visual on each
            // call, based on the container's current actual size.
            if (gridType == GridType.None)
            {
                gridImage.Child = null;
                return;
            }

            var drawingVisual = new DrawingVisual();
            var brush = new SolidColorBrush(gridColor);
            brush.Opacity = 0.3;
            // Freezing the semi-transparent brush makes it immutable, which lets the drawing be
            // rendered cheaply.
            brush.Freeze();

            var dotPen = new Pen(brush, 1);

            // The longer side is split into 50 equal cells, giving square cells that fit both
            // dimensions. For example, a 1920x1080 container gives a cellSize of 38.4, about 28
            // horizontal lines and 49 vertical ones. The shorter side gets fewer lines because of
            // the bounds checks.
            var margin = 50d;
            var cellSize = Math.Max(this.drawContainer.ActualWidth / margin, this.drawContainer.ActualHeight / margin);

            using (var dc = drawingVisual.RenderOpen())
            {
                for (var i = 1; i < margin; i++)
                {
                    if (cellSize * i < this.drawContainer.ActualHeight)
                    {
                        dc.DrawLine(dotPen, new Point(0, cellSize * i), new Point(this.drawContainer.ActualWidth, cellSize * i));
                    }
                }

                // Horizontal lines are always drawn. Square additionally adds the vertical lines,
                // so any other type ends up with ruled lines only.
                if (gridType == GridType.Square)
                {
                    for (var j = 1; j < margin; j++)
                    {
                        if (cellSize * j < this.drawContainer.ActualWidth)
                        {
                            dc.DrawLine(dotPen, new Point(cellSize * j, 0), new Point(cellSize * j, this.drawContainer.ActualHeight));
                        }
                    }
                }
            }

            this.gridImage.Child = new VisualHost { Visual = drawingVisual };
        }

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void RedrawBackImage(string filePath)
        {
			// The old image is cleared first, so an unresolvable path leaves no background at all.
			this.backImage.Child = null;
			var _uri = Utils.Converter.ToUri(filePath, null);
			if (_uri != null)
			{
				// The extension match is case-sensitive, so ".SVG" goes down the bitmap path.
				if (string.Equals(Path.GetExtension(filePath), ".svg"))
				{
					this.backImage.Child = new SVGImageEx()
					{
						VerticalAlignment = VerticalAlignment.Center,
						HorizontalAlignment = HorizontalAlignment.Center,
						Stretch = Stretch.Uniform,
						// SVGImageEx is a Viewbox: nothing drawn outside it (another version's AllowDrawingOutsideViewBox = false)
						ClipToBounds = true,
						UriSource = _uri
					};
				}
				else
				{
					this.backImage.Child = new System.Windows.Controls.Image()
					{
						VerticalAlignment = VerticalAlignment.Center,
						HorizontalAlignment = HorizontalAlignment.Center,
						Stretch = Stretch.Uniform,
						Source = DravoVo.Utils.ImageUtils.GetBitmapImageFromUri(_uri, new Size(this.mainGrid.ActualWidth, this.mainGrid.ActualHeight), default(CancellationToken), true, false)
					};
				}
			}
		}
	}
}
