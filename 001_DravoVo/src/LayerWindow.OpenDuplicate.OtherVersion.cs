/*
 * Two click handlers act on the ink page element bound to the clicked button. One opens the
 * element in an external maximized process. The other copies it as a new element on the current
 * whiteboard page. Both turn off hit testing on the button, wait 500 ms, stop if the element was
 * disposed meanwhile, close all menus, and turn hit testing back on in finally.
 */
using Exodrive;
using FaceRecognition;
using FaceRecognition.UI;
using MediaCaptureWPF;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Office.Interop.PowerPoint;
using Newtonsoft.Json;
using NLog;
using Remago.SOLRITRA.Discovery.Data;
using SMART.SDK.Exceptions;
using SMART.SDK.Interfaces;
using SMART.SDK.Utility;
using DravoVo.Utils;
using SharpVectors.Converters;
using SharpVectors.Renderers.Wpf;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Runtime;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using Control = System.Windows.Controls.Control;
using Html2Markdown;
using ElementState = Remago.SOLRITRA.Discovery.Data.ElementState;
using ElementInfo = Remago.SOLRITRA.Discovery.Data.ElementInfo;
using Messenger = DravoVo.Utils.Messenger;
using Rectangle = System.Drawing.Rectangle;
using Task = System.Threading.Tasks.Task;
using System.Windows.Media.Animation;
using SharpVectors.Model;

namespace DravoVo
{
    /// <summary>
    /// Interaction logic for LayerWindow.xaml
    /// </summary>
    public partial class LayerWindow : BaseWindow
    {
        private async void OpenPage(object sender, RoutedEventArgs e)
        {
            Button sourceButton = sender as Button;

            try
            {
                // Turning off hit testing blocks repeat clicks while the async work runs; the
                // finally block restores it on every path, including the early return.
                sourceButton.IsHitTestVisible = false;
                InkPageElement inkPageElement = (InkPageElement)sourceButton.DataContext;

                await Task.Delay(500);

                // The element can be disposed during the 500 ms wait, so work stops here rather
                // than acting on it.
                if (inkPageElement.IsDisposed)
                    return;

                CloseAllMenu();

                string openCommand = null;
                // A string from GetOpenCommandAsync takes precedence; any other result, such as
                // null, falls back to FileUrl.
                if (await inkPageElement.GetOpenCommandAsync() is string command)
                    openCommand = command;
                else
                    openCommand = inkPageElement.FileUrl;

                // When both the command and the URL are null or empty, nothing is launched.
                if (!string.IsNullOrEmpty(openCommand))
                {
                    App.Current.IsWhiteboardActive = false;

                    Process.Start(new ProcessStartInfo(openCommand)
                    {
                        WindowStyle = ProcessWindowStyle.Maximized
                    });
                }

            }
            catch (Exception ex)
            {

            }
            finally
            {
                sourceButton.IsHitTestVisible = true;
            }
        }
        public async void DuplicateClick(object sender, RoutedEventArgs e)
        {
            Button sourceButton = sender as Button;
            try
            {
                InkPageElement inkPageElement = null;
                InkPageElement newInkPageElement = null;

                sourceButton.IsHitTestVisible = false;

                inkPageElement = (InkPageElement)sourceButton.DataContext;

                // Editing is turned off on the source element before copying, and this method does
                // not turn it back on.
                inkPageElement.Editable = false;

                // This method runs as a callback from SetDataAsync and reads newInkPageElement, so
                // it works only after that variable is assigned below. For Office files it copies
                // any existing render.pdf from the source's tile folder into the new element's
                // tile folder.
                void CopyFiles() {
                    if (FileUtils.IsOffice(inkPageElement.FileUrl))
                    {
                        string filePath = System.IO.Path.Combine(MultiScaleImage.GetFolderTiles(inkPageElement.FileUrl), "render.pdf");
                        if (System.IO.File.Exists(filePath))
                        {
                            string targetPath = System.IO.Path.Combine(MultiScaleImage.GetFolderTiles(newInkPageElement.FileUrl), "render.pdf");
                            FileUtils.TryCopy(filePath, targetPath, 2000, true, CancellationToken.None);
                        }
                    }
                }

                await Task.Delay(500);

                if (inkPageElement.IsDisposed)
                    return;

                CloseAllMenu();

                byte[] meetingData = await inkPageElement.GetDataAsync();

                Random random = new Random(DateTime.Now.Ticks.GetHashCode());
                MeetingElement meetingElement = ToMeetingElement(inkPageElement);

                // The copy gets a fresh short key so it does not reuse the source element's key.
                meetingElement.Key = StringExtensions.GetShortGuid();

                // Next(-60, 60) returns -60 to 59. If it returns 25 for X and -10 for Y, X grows
                // by 25 and Y grows by 10, so the copy lands near the original.
                meetingElement.ManipulationData.X += random.Next(-60, 60);
                meetingElement.ManipulationData.Y -= random.Next(-60, 60);

                meetingElement.InFullscreen = false;

                // The page key is "inkWhite§" plus the current page key. If no page is returned,
                // newInkPageElement is null and the await below throws into the catch.
                newInkPageElement = GetStateInkPage("inkWhite§" + CurrentWhiteboardPageKey, true)?.AddElement(meetingElement);

                await newInkPageElement.SetDataAsync(meetingData, CopyFiles);

                SelectedPageElement = newInkPageElement;

                // Listeners receive the page key, the new meeting element and the copy's file URL.
                Messenger.Default.Notify("AppAddElementToPage", CurrentWhiteboardPageKey, meetingElement, newInkPageElement.FileUrl);

            }
            catch (Exception ex) { }
            finally
            {
                sourceButton.IsHitTestVisible = true;
            }
        }
    }
}
