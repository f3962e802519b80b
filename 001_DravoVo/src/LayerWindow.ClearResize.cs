/*
 * Handles three layer-window tasks: clearing the current ink page after an optional confirmation,
 * filling the meeting connection fields and QR image, and rescaling every stored ink page when the
 * container changes size. The page to clear is found through a key built from whiteboard mode and
 * the current page key, and whiteboard clears are also broadcast through the messenger. Resizing
 * scales each page's strokes and elements by one uniform factor, so every page keeps its aspect
 * ratio.
 */
using Microsoft.WindowsAPICodePack.Shell;
using DravoVo.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Interactivity;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ZXing;

namespace DravoVo
{
    public partial class LayerWindow : BaseWindow
    {
        /// <summary>
        /// Clears the layer
        /// </summary>
        private async void ClearLayer(bool confirm)
        {
            // The prompt appears only in whiteboard mode, when the canvas has strokes and confirm
            // is true; in every other case the page is cleared at once.
            if (IsWhiteboard && inkCanvas.Strokes.Any() && confirm)
            {
                bool? result = PromptDialog.Prompt(this, LanguageDictionary.Default.GetValue("LayerClear"));
                if (result != true)
                    return;

                await Task.Delay(50);
            }

            // The key is "inkNormal" outside whiteboard mode, or "inkWhite§" followed by the page
            // key, so page key "3" gives "inkWhite§3".
            string ink = "ink" + (IsWhiteboard ? "White§" + CurrentWhiteboardPageKey : "Normal");
            InkPage page = GetStateInkPage(ink, true);
            page.Clear();

            if (IsWhiteboard)
                Messenger.Default.Notify("AppClearPage", CurrentWhiteboardPageKey);
        }

        /// <summary>
        /// Updates the QR code and Pin
        /// </summary>
        private async void UpdateServerQR()
        {
            Meeting meeting = ApplicationManager.Default.CurrentMeeting;
            // The fields and QR image are filled only for a moderator with a shared connection.
            if (meeting.CanModerate && meeting.SharedConnection != null)
            {
                ServerUrl.Text = meeting.SharedConnection.ServerUrl;
                MeetingID.Text = (meeting.SharedConnection as ServerConnection).MeetingId;
                Pin.Text = meeting.SharedConnection.PIN;
                // The generated value is treated as a URI string when the bitmap is loaded below.
                object url = Utils.Utils.QRCodeGenerate(meeting.SharedConnection);
                Image image = QrCode;
                BitmapImage bitmap = await ImageUtils.GetBitmapImageFromUriAsync(new Uri((string)url));
                image.Source = bitmap;
            }
            else
            {
                // Without moderation rights or a connection, every field and the QR image are
                // emptied.
                ServerUrl.Text = "";
                MeetingID.Text = "";
                Pin.Text = "";
                QrCode.Source = null;
            }
        }

        #region Resize
        /// <summary>
        /// Returns true if at least one stored page changed size.
        /// </summary>
        private bool OnContainerResized(double newWidth, double newHeight)
        {
            bool result = false;

            // Iterates over a copy of the page dictionary, not over the live state.
            Dictionary<string, InkPage> inkPages = new Dictionary<string, InkPage>(inkPagesState);
            foreach (KeyValuePair<string, InkPage> keyValue in inkPages)
            {
                InkPage inkPage = keyValue.Value;
                Size size = inkPage.Size;

                // For example, a page of 800x600 in a new container of 1600x900 gives factors 2
                // and 1.5; the minimum, 1.5, yields 1200x900, which fits and keeps 4:3.
                double factor = Math.Min(newWidth / size.Width, newHeight / size.Height);
                Size newSize = new Size(factor * size.Width, factor * size.Height);
                if (size != newSize)
                {
                    result = true;
                    inkPage.Size = newSize;

                    if (inkPage.InkCanvas.Strokes.Count > 0)
                    {
                        // Each stroke is rebuilt from scaled points and cloned drawing attributes
                        // scaled by the same factor, while pressure is kept unchanged.
                        Stroke[] list = inkPage.InkCanvas.Strokes.Select(d => {
                            DrawingAttributes attr = (DrawingAttributes)d.DrawingAttributes.Clone();
                            attr.Width *= factor;
                            attr.Height = attr.Height * factor;
                            return new Stroke(
                                new StylusPointCollection(d.StylusPoints.Select(p => new StylusPoint(p.X * factor, p.Y * factor, p.PressureFactor)).ToList()),
                                attr);
                        }).ToArray();
                        inkPage.InkCanvas?.Strokes.Clear();
                        list.ForEach(s => { inkPage.InkCanvas?.Strokes.Add(s); });
                    }
                    if (inkPage.ElementsList?.Count > 0)
                        foreach (InkPageElement element in inkPage.ElementsList)
                        {
                            ElementState newState = ToElementState(element);
                            // ContainerSize holds the size from before this resize, while
                            // inkPage.Size already holds the new one.
                            newState.ContainerSize = size;
                            inkPage.UpdateElement(element.Key, newState);
                        }
                }
            }

            return result;
        }
        #endregion

    }
}
