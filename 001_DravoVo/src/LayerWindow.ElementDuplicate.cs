/*
 * Duplicates or sends back the elements listed in the layer window, through two button handlers
 * that share one pattern. Each handler blocks its button's hit-testing, waits 500 ms, then acts
 * only if the element is still alive. Hit-testing is restored in finally, and any exception is
 * silently swallowed. A duplicate copies the element's current stroke page and its image, with a
 * new key and a small random offset, and adds the copy to the current whiteboard page.
 */
namespace DravoVo
{
    using DravoVo.Utils;
    using System;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Threading;

    /// <summary>
    /// Interaction logic for LayerWindow.xaml
    /// </summary>
    public partial class LayerWindow : BaseWindow
    {
        private async void AddButton_Click(object sender, RoutedEventArgs e)
        {
            var addbtn = sender as System.Windows.Controls.Button;
            try
            {
                // Blocking hit-testing during the awaits keeps repeated clicks from starting a
                // second copy of the same element.
                addbtn.IsHitTestVisible = false;
                InkPageElement ipe = (InkPageElement)((FrameworkElement)sender).DataContext;
                ipe.Editable = false;
                await Task.Delay(500);
                // The element can be disposed during the delay, so it is checked again before use.
                if (!ipe.IsDisposed)
                {
                    CloseAllMenu();
                    // The generator returns null when no visual container exists for the item, and
                    // then nothing is copied.
                    var container = pageElements.ItemContainerGenerator.ContainerFromItem(ipe);
                    if (container != null)
                    {
                        Random rnd = new Random(DateTime.Now.Ticks.GetHashCode());
                        MeetingElement pe = this.ToMeetingElement(ipe);
                        pe.Key = StringExtensions.GetShortGuid();
                        // Each axis shifts by a value from -60 to 59, because the upper bound of
                        // Random.Next is exclusive.
                        pe.ManipulationData.X += rnd.Next(-60, 60);
                        pe.ManipulationData.Y -= rnd.Next(-60, 60);

                        // Only the current stroke set survives, re-keyed to 0 to match
                        // CurrentIndex = 0 below. If the current index has no strokes, the copy
                        // gets none.
                        bool found = pe.Strokes.TryGetValue(pe.CurrentIndex, out var value);
                        pe.Strokes.Clear();
                        if (found)
                            pe.Strokes.AddOrUpdate(0, value);

                        var data = await ipe.GetImageDataAsync();
                        if (data == null)
                        {
                            // When the element yields no image data, its rendered content grid is
                            // captured as a PNG instead.
                            var sv = container.FindRecursiveChildByName<Grid>("contentCnt");
                            data = ImageUtils.GetPngImage(sv);
                        }

                        pe.Name = System.IO.Path.GetFileNameWithoutExtension(pe.Name) + ".jpg";
                        pe.CurrentIndex = 0;
                        InkPageElement ipew = GetStateInkPage("inkWhite§" + CurrentWhiteboardPageKey)?.AddElement(pe);
                        await ipew.SetDataAsync(data);
                        Messenger.Default.Notify("AppAddElementToPage", CurrentWhiteboardPageKey, pe, ipew.FileUrl);
                    }
                }
            }
            catch { }
            finally
            {
                addbtn.IsHitTestVisible = true;
            }
        }
        private async void BringNextBtn_Click(object sender, RoutedEventArgs e)
        {
            var bringbtn = sender as System.Windows.Controls.Button;
            try
            {
                bringbtn.IsHitTestVisible = false;
                InkPageElement ipe = bringbtn.DataContext as InkPageElement;
                await Task.Delay(500);
                if (ipe != null && !ipe.IsDisposed)
                {
                    CloseAllMenu();
                    ipe.InFullscreen = false;
                    ipe.Browsable = false;
                    ipe.Editable = false;
                    // The element is sent back only when its list item is generated.
                    ListBoxItem parent = pageElements.ItemContainerGenerator.ContainerFromItem(ipe) as ListBoxItem;
                    if (parent != null)
                        parent.SwapToBack();
                }
            }
            catch { }
            finally
            {
                bringbtn.IsHitTestVisible = true;
            }
        }
    }
}
