/*
 * Handles two buttons that end a crop session in the layer window. One just ends it; the other
 * first puts the cropped content back to the transform and strokes stored in its CropData. Both
 * then call StopCrop and CloseAllMenu, and both stop the clicked button from taking clicks for at
 * least 500 ms.
 */
using Artefact;
using Newtonsoft.Json;
using DravoVo.Utils;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Resources;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Dynamic;
using Windows.UI.Input.Inking.Analysis;
using Windows.Foundation.Collections;
using System.Collections.Concurrent;
using Microsoft.WindowsAPICodePack.Dialogs;
using System.Windows.Automation;
using MessageBox = System.Windows.MessageBox;
using Size = System.Windows.Size;
using Button = System.Windows.Controls.Button;
using System.Drawing;
using Windows.UI.Popups;
using System.Windows.Controls.Ribbon;
using File = System.IO.File;
using RibbonButton = DravoVo.Ribbon.RibbonButton;
using RibbonCheckBox = DravoVo.Ribbon.RibbonCheckBox;
using RibbonButtonMenu = DravoVo.Ribbon2.RibbonButtonMenu;
using System.Runtime.CompilerServices;
using System.Transactions;

namespace DravoVo
{
    /// <summary>
    /// Layer Window (for drawing and saving.)
    /// </summary>
    public partial class LayerWindow : BaseWindow
    {
        private async void Lock_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            button.IsHitTestVisible = false;
            // The delay starts before StopCrop, so the 500 ms overlaps the teardown instead of
            // adding to it.
            var t = Task.Delay(500);

            StopCrop();
            CloseAllMenu();

            // The button comes back only after both the delay and the work above have finished.
            await t;
            button.IsHitTestVisible = true;
        }

        private async void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            try
            {
                button.IsHitTestVisible = false;
                // Here the wait comes before any work, so cancelling takes effect only after 500
                // ms.
                await Task.Delay(500);

                // Only the first child of cropElement is restored; with no children the handler
                // just ends the crop.
                if (0 < cropElement.Children.Count)
                {
                    var cropData = (cropElement.Children[0] as ContentControl).DataContext as CropData;
                    var content = cropElement.Children[0] as ContentControl;
                    content.RenderTransform = new MatrixTransform(cropData.StartMatrix);
                    content.Content = cropData.StartStrokes;
                    content.UpdateLayout();
                }

                StopCrop();
                CloseAllMenu();
            }
            catch
            {
            }
            finally
            {
                // Runs even when the restore throws and the empty catch discards the exception, so
                // the button takes clicks again.
                button.IsHitTestVisible = true;
            }
        }
    }
}
