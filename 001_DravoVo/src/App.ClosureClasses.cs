/*
 * Prints a screenshot bitmap through a Windows Forms print dialog, and runs the USonic.exe helper
 * process, with small holder classes carrying state between callbacks. gfx builds a landscape,
 * zero-margin PrintDocument whose page handler scales bmpScreenshot to fit the page. While the
 * whiteboard is active and the desktop is not hidden, gfx hides the taskbar during the dialog, and
 * TaskbarRestorer later shows it again and refocuses the LayerWindow. adm.ggd starts USonic.exe
 * with its args, wires output, exit and cancellation callbacks through an adn instance, and blocks
 * until the process exits.
 */
using DravoVo.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
namespace DravoVo
{
	public partial class App : Application, INotifyPropertyChanged
	{
		private sealed partial class adk
		{
			internal void gfx()
			{
				// The taskbar is hidden only in this case; otherwise restoreTaskbar stays null and
				// the finally block does nothing.
				bool hideTaskbar = ((App)Current).IsWhiteboardActive && !ApplicationManager.Default.HideDesktop;
				Action restoreTaskbar = null;
				try
				{
					PrintDocument document = new PrintDocument();
					document.DefaultPageSettings.Landscape = true;
					document.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
					document.PrinterSettings.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
					// The handler is cached in gfv, so repeated calls reuse one delegate instead
					// of creating a new one.
					document.PrintPage += gfv ?? (gfv = new PrintPageEventHandler(PrintScreenshotPage));
					if (hideTaskbar)
					{
						TaskbarRestorer restorer = new TaskbarRestorer();
						restorer.owner = this;
						restorer.taskBarWnd = SystemUtils.FindWindow("Shell_TrayWnd", null);
						// 0 is SW_HIDE. Restore later passes 5 (SW_SHOW) to bring the taskbar
						// back.
						SystemUtils.ShowWindow(restorer.taskBarWnd, 0);
						restoreTaskbar = new Action(restorer.Restore);
					}
					System.Windows.Forms.PrintDialog dialog = new System.Windows.Forms.PrintDialog
					{
						Document = document,
						UseEXDialog = true,
						AllowSomePages = true
					};
					dialog.ShowHelp = true;
					if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
					{
						// A cancelled dialog returns without printing, and any exception is
						// dropped by the empty catch. In every case the finally block still
						// restores a hidden taskbar.
						return;
					}
					document.Print();
				}
				catch
				{
				}
				finally
				{
					if (restoreTaskbar != null)
					{
						restoreTaskbar();
					}
				}
			}

			internal void PrintScreenshotPage(object sender, PrintPageEventArgs e)
			{
				int padding = 10;
				float hardMarginX = e.PageSettings.HardMarginX;
				float hardMarginY = e.PageSettings.HardMarginY;
				Rectangle pageBounds = e.PageBounds;
				SizeF available = new SizeF(pageBounds.Width - hardMarginX * 2f - padding * 2, e.PageBounds.Height - hardMarginY * 2f - padding * 2);
				SizeF imageSize = bmpScreenshot.Size;
				// The scale is capped at 1, so the image is shrunk but never enlarged. Example: a
				// 1100x850 page with hard margins of 25 leaves 1030x760. A 1920x1080 image then
				// gets scale min(0.536, 0.704) = 0.536, giving 1030x579. It is drawn at x 10 and y
				// 10 + (760 - 579) / 2 ≈ 100.
				float scale = Math.Min(1f, Math.Min(available.Width / imageSize.Width, available.Height / imageSize.Height));
				SizeF scaled = new SizeF(imageSize.Width * scale, imageSize.Height * scale);
				e.Graphics.DrawImage(bmpScreenshot, padding + Math.Max(0f, (available.Width - scaled.Width) / 2f), padding + Math.Max(0f, (available.Height - scaled.Height) / 2f), scaled.Width, scaled.Height);
			}

			internal void FocusLayerWindow()
			{
				LayerWindow layerWindow = gfu.Windows.Cast<Window>()
					.Where(abf.fvi ?? (abf.fvi = new Func<Window, bool>(abf.ful.fwh)))
					.Select(abf.fvj ?? (abf.fvj = new Func<Window, LayerWindow>(abf.ful.fwi)))
					.FirstOrDefault();
				// If no window matches, nothing is focused.
				if (layerWindow != null)
				{
					ControlExtensions.TryFocus(layerWindow);
				}
			}
		}

		private sealed class TaskbarRestorer
		{
			public IntPtr taskBarWnd;

			public adk owner;

			internal void Restore()
			{
				SystemUtils.ShowWindow(taskBarWnd, 5);
				Action focusLayer = owner.gfw ?? (owner.gfw = new Action(owner.FocusLayerWindow));
				// Focus is queued on the UI dispatcher at Send priority, after the taskbar has
				// been shown again.
				Application.Current.Dispatcher.InvokeAsync(focusLayer, DispatcherPriority.Send);
			}
		}

		private sealed class adm
		{
			public string args;

			public App app;

			internal void ggd()
			{
				adn state = new adn();
				state.process = null;
				// Each run replaces app.ultrasonicCTS with a new source. Cancelling that token
				// runs fub and ggf.
				app.ultrasonicCTS = new CancellationTokenSource();
				CancellationToken token = app.ultrasonicCTS.Token;
				try
				{
					Application.Current.Dispatcher.InvokeAsync(new Action(app.fua), DispatcherPriority.Send);
					token.Register(new Action(app.fub));
					state.process = new Process();
					state.process.StartInfo = new ProcessStartInfo
					{
						FileName = "USonic.exe",
						CreateNoWindow = true,
						UseShellExecute = false,
						Arguments = args,
						RedirectStandardOutput = true,
						WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
					};
					state.output = string.Empty;
					state.stopReceiving = "Received: ";
					state.readOutput = null;
					state.readOutput = new DataReceivedEventHandler(state.OnOutputDataReceived);
					state.process.OutputDataReceived += state.readOutput;
					// Exited is raised only when EnableRaisingEvents is true.
					state.process.EnableRaisingEvents = true;
					state.exitFunc = new EventHandler(app.fud);
					if (state.process != null)
					{
						state.process.Exited += state.exitFunc;
					}
					token.Register(new Action(state.ggf));
					state.process.Start();
					// PriorityClass and BeginOutputReadLine both need a started process, so they
					// must come after Start.
					state.process.PriorityClass = ProcessPriorityClass.BelowNormal;
					ILogger logger = ServiceLocator.Default.Resolve<ILogger>();
					if (logger != null)
					{
						logger.Trace("Ultrasonic Begin Reading Console (RECEIVING MODE)", Array.Empty<KeyValuePair<string, object>>());
					}
					state.process.BeginOutputReadLine();
					// Blocks the calling thread until USonic.exe exits.
					state.process.WaitForExit();
					ILogger endLogger = ServiceLocator.Default.Resolve<ILogger>();
					if (endLogger != null)
					{
						endLogger.Trace("Ultrasonic End Reading Console (RECEIVING MODE)", Array.Empty<KeyValuePair<string, object>>());
					}
				}
				catch (Exception ex)
				{
					ServiceLocator.Default.Resolve<ILogger>()?.Error(ex, Array.Empty<KeyValuePair<string, object>>());
				}
				finally
				{
					// The process is disposed and cleared even when starting it or waiting on it
					// throws.
					if (state.process != null)
					{
						state.process.Dispose();
					}
					state.process = null;
				}
			}
		}

		private sealed partial class adn
		{
			public Process process;

			public string output;

			public string stopReceiving;

			public DataReceivedEventHandler readOutput;

			public EventHandler exitFunc;
		}
	}
}
