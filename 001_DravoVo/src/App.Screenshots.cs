/*
 * Captures the screen area that ApplicationManager reports and either saves it as a PNG for the
 * current meeting's whiteboard or sends it to the default printer. Both async methods read the
 * screen bounds on the calling thread, then capture and process the image on a thread-pool task.
 * Any exception inside that task is caught and discarded, so callers get no error. The whiteboard
 * path saves the file, announces it through Messenger, and can first show a feedback window on the
 * UI thread.
 */
using DravoVo.Utils;
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace DravoVo
{
    /// <summary>
    /// Die Anwendungsklasse enthlt Anwendungsweite Methoden, Struktur, etc.
    /// </summary>
    public partial class App : Application, INotifyPropertyChanged
    {
        /// <summary>
        /// Does nothing when there is no current meeting or the meeting reports that it cannot be
        /// written to.
        /// </summary>
        public async Task TakeScreenshotAsync(bool showFeedback)
        {
            Meeting meeting = ApplicationManager.Default.CurrentMeeting;
            if (meeting == null || !meeting.CanWrite)
            {
                return;
            }

            // The bounds are read before Task.Run, so the background work uses this captured
            // value.
            Rectangle screenBounds = ApplicationManager.Default.ScreenBounds;

            await Task.Run(() =>
            {
                try
                {
                    // Create filename for screenshot
                    string screenshotFile;
                    // Only the time of day is used, so a shot at 14:05:09 becomes
                    // "screenshot-14.05.09.png", and two shots in the same second start from the
                    // same name, which is passed on for uniqueness.
                    screenshotFile = Path.Combine(Path.GetTempPath(), "screenshot-" + DateTime.Now.ToString("HH.mm.ss") + ".png");

                    screenshotFile = FileUtils.GenerateUniqueFilePath(screenshotFile, "{0}_{1}");

                    // Ensure that directory exists
                    string strDirectory = Path.GetDirectoryName(screenshotFile);
                    if (!Directory.Exists(strDirectory))
                    {
                        Directory.CreateDirectory(strDirectory);
                    }

                    // Save screenshot
                    using (Bitmap bmpScreenshot = GetBitmapScreenshot(screenBounds, true))
                    {
                        bmpScreenshot.Save(screenshotFile, System.Drawing.Imaging.ImageFormat.Png);
                    }
                    // This is sent after the using block has disposed the bitmap, so the PNG has
                    // been written before listeners are told.
                    Messenger.Default.Notify("AppScreencaptureSaved", screenshotFile);

                    if (showFeedback == true)
                    {
                        // The window must be created on the UI thread, and Invoke makes the worker
                        // wait until Show has returned.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            FeedbackScreenshotWindow fbw = new FeedbackScreenshotWindow();
                            // The handler is attached before Show. Adding to the whiteboard then
                            // waits for Loaded plus 600 ms.
                            fbw.Loaded += async (sx, ex) =>
                            {
                                // wait for short time with highlighted screenshot, then add to whiteboard
                                await Task.Delay(600);

                                // The call is not awaited, so the Loaded handler finishes without
                                // waiting for the whiteboard.
                                Messenger.Default.NotifyAsync("AppWhiteboardAddElementFromPath", screenshotFile, null).Forget(true);
                            };
                            fbw.Show();
                        });
                    }
                    else
                    {
                        Messenger.Default.NotifyAsync("AppWhiteboardAddElementFromPath", screenshotFile, null).Forget(true);
                    }
                }
                catch
                {
                }
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Prints the picture on the default printer, on one page, as large as the margins allow
        /// without changing its proportions.
        /// </summary>
        public void PrintBitmap(Bitmap bitmap)
        {
            using (var document = new System.Drawing.Printing.PrintDocument())
            {
                document.PrintPage += (sender, e) =>
                {
                    Rectangle margins = e.MarginBounds;
                    // The smaller ratio keeps the picture within both margins. For example,
                    // 600x800 margins and a 1920x1080 bitmap give min(0.3125, 0.74) = 0.3125, so
                    // it is drawn at 600x337.5.
                    double scale = Math.Min((double)margins.Width / bitmap.Width, (double)margins.Height / bitmap.Height);
                    e.Graphics.DrawImage(bitmap, margins.Left, margins.Top, (float)(bitmap.Width * scale), (float)(bitmap.Height * scale));
                };
                // The bitmap must stay undisposed until Print returns, because PrintPage draws
                // from it.
                document.Print();
            }
        }

        /// <summary>
        /// Unlike TakeScreenshotAsync, this method needs no writable meeting.
        /// </summary>
        public async Task ScreenshotToPrinterAsync()
        {
            Rectangle screenBounds = ApplicationManager.Default.ScreenBounds;

            await Task.Run(() =>
            {
                try
                {
                    using (Bitmap bmpScreenshot = GetBitmapScreenshot(screenBounds, true))
                    {
                        PrintBitmap(bmpScreenshot);
                    }
                }
                catch
                {
                }
            }).ConfigureAwait(false);
        }
    }
}
