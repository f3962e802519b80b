using System;
using System.Collections.Generic;
using System.Windows.Controls;
using DravoVo.Utils;

namespace DravoVo
{
    public partial class LayerWindow
    {
#if OTHER_VERSION // rests on DeleteCropArtifact, which exists nowhere (README)
        private async void DeleteCropButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            await DeleteCropArtifact();
        }
#endif
#if OTHER_VERSION // rests on DrawTemplate and SVGSelector.SVGFile, which exist nowhere (README)
        private void AutoDrawButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                var button = sender as System.Windows.FrameworkElement;
                var contentControl = cropElement.Children[0] as System.Windows.Controls.ContentControl;
                contentControl.UpdateLayout();
                var inputStrokes = (contentControl.Content as System.Windows.Ink.StrokeCollection)?.Clone().Normalize();
                var size = new System.Windows.Size(contentControl.ActualWidth, contentControl.ActualHeight);
                if (cropElement.Children.Count > 0)
                {
                    // Any failure in this handler, including an empty cropElement or content that
                    // is not a ContentControl, is swallowed by the empty catch, so the button just
                    // does nothing.
                    var grid = menuCropTools != null ? DravoVo.Utils.ControlExtensions.FindRecursiveParent<System.Windows.Controls.Grid>(menuCropTools, null, 1000, false) : null;
                    if (grid == null) return;
                    var svgSelector = new SVGSelector();
                    var popup = new PopupMenu()
                    {
                        Child = svgSelector,
                    };
                    // Spanning every row and column lets the popup be positioned anywhere over the
                    // host grid rather than inside one cell.
                    System.Windows.Controls.Grid.SetRowSpan(popup, int.MaxValue);
                    System.Windows.Controls.Grid.SetColumnSpan(popup, int.MaxValue);
                    grid.Children.Add(popup);
                    // The button is disabled while the popup is open and re-enabled only here, so
                    // a popup that never unloads leaves the button disabled.
                    popup.Unloaded += (s, e1) =>
                    {
                        button.IsEnabled = true;
                        menuCropTools?.AllowedOutsideElements?.Remove(popup);
                    };
                    popup.Loaded += (s, e1) =>
                    {
                        popup.Opacity = 1;
                    };
                    // Closing removes the popup from its panel, which raises Unloaded and so
                    // re-enables the button and drops the popup from the allowed outside elements.
                    popup.Closed += (s, e1) =>
                    {
                        var file = svgSelector.SVGFile;
                        // Only the file name of the chosen SVG is passed on; strokes and size were
                        // captured before the popup opened, so later edits to the crop are not
                        // used.
                        if (!string.IsNullOrEmpty(file)) DrawTemplate(System.IO.Path.GetFileName(file), size, inputStrokes);
                        (popup.Parent as System.Windows.Controls.Panel)?.Children.Remove(popup);
                    };
                    var bounds = DravoVo.Utils.ControlExtensions.GetBounds(button, grid);
                    button.IsEnabled = false;
                    // The popup is laid out while fully transparent so its ActualHeight is known
                    // before placement; Loaded makes it visible again.
                    popup.Opacity = 0;
                    popup.Visibility = System.Windows.Visibility.Visible;
                    popup.UpdateLayout();
                    var point = new System.Windows.Point(bounds.Left + bounds.Width / 2, bounds.Top - 10);
                    // The popup opens above the button when it keeps at least 5 pixels clear of
                    // the grid top, otherwise below it. For a button top at 200 and a popup height
                    // of 180, 190 - 180 = 10 > 5, so it opens above.
                    if (point.Y - popup.ActualHeight > 5) popup.ShowAtPoint(point, PopupPosition.CenterTop, 0);
                    else popup.ShowAtPoint(new System.Windows.Point(bounds.Left + bounds.Width / 2, bounds.Bottom + 10), PopupPosition.CenterBottom, 0);
                    // Registering the popup lets taps inside it count as inside the crop tools
                    // menu.
                    if (menuCropTools?.AllowedOutsideElements != null) menuCropTools.AllowedOutsideElements.Add(popup);
                }
            }
            catch(Exception)
            {
            }
        }
#endif
        private async void ListPages_ItemTap(object sender, TapItemEventArgs e)
        {
            // Single taps are ignored; only a double tap opens the page.
#if OTHER_VERSION // boards (BoardModel, OpenBoard, a tap type) belong to another version (README)
            if (e.TapType != TapType.Double) return;
            await OpenBoard(e.Data as BoardModel);
#else
            // A tapped preview opens its page; a meeting screenshot's preview has no page (no key).
            if (e.Element?.DataContext is InkPagePreview preview && !string.IsNullOrEmpty(preview.Key)) await OpenPageAsync(preview.Key, true);
#endif
        }
#if OTHER_VERSION // another version's: its types don't fit the built ones (README)
        private void RevealOnPage(InkPageElement inkElement)
        {
            WhiteboardState = WhiteboardState.ElementsMove;
            SelectedPageElement = inkElement;
            var listBoxItem = pageElements.ItemContainerGenerator.ContainerFromItem(inkElement) as System.Windows.FrameworkElement;
            listBoxItem.SwapToFront();
            listBoxItem.UpdateLayout();
            var matrix = listBoxItem.RenderTransform.Value;
            var center = listBoxItem.GetBounds(pageElements).Center();
            // The item tips 10 degrees about its centre and the completion callback eases it back
            // by -10, giving a short wobble that ends on the starting transform.
            matrix.RotateAt(10, center.X, center.Y);
            Artefact.Animation.ArtefactAnimator.AddEase(listBoxItem.RenderTransform, System.Windows.Media.MatrixTransform.MatrixProperty, matrix, 0.3, Artefact.Animation.AnimationTransitions.BounceEaseOut, 0)
                .Complete(
                   (easeObject, percent) =>
                   {
                       matrix.RotateAt(-10, center.X, center.Y);
                       Artefact.Animation.ArtefactAnimator.AddEase(listBoxItem.RenderTransform, System.Windows.Media.MatrixTransform.MatrixProperty, matrix, 0.3, Artefact.Animation.AnimationTransitions.BounceEaseOut, 0);
                   });
        }
#endif
#if OTHER_VERSION // rests on DuplicateBoard, which exists nowhere (README)
        private async void DuplicatePageButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            await DuplicateBoard();
        }
#endif
#if OTHER_VERSION // rests on DeleteBoard, which exists nowhere (README)
        private async void DeletePageButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            await DeleteBoard();
        }
#endif
#if OTHER_VERSION // rests on AddBoard, which exists nowhere (README)
        private async void AddPageButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            await AddBoard(sender);
        }
#endif
#if OTHER_VERSION // rests on ReverseAccessEditClientsAll, which exists nowhere (README)
        private async void ToggleAllClientsInWriterModeButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is System.Windows.FrameworkElement toggleButton)
            {
                toggleButton.IsEnabled = false;
                await ReverseAccessEditClientsAll();
                toggleButton.IsEnabled = true;
            }
       }
#endif
#if OTHER_VERSION // rests on LayerWindow.DisconnectFromServer, which exists nowhere (README)
        private async void DisconnectButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender == disconnectButton)
            {
                disconnectButton.IsEnabled = false;
                this.DisconnectFromServer();
                disconnectButton.IsEnabled = true;
            }
        }
#endif
#if OTHER_VERSION // rests on ReverseAccessEditClients, which exists nowhere (README)
        private async void ReadWriteButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender == readWriteButton)
            {
                readWriteButton.IsEnabled = false;
                await ReverseAccessEditClients();
                readWriteButton.IsEnabled = true;
            }
        }
#endif
#if OTHER_VERSION // rests on OpenMenuElement, which exists nowhere (README)
        private async void OpenMenuElementButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            await OpenMenuElement();
        }
#endif
#if OTHER_VERSION // rests on ElementState.Undefined, LayerWindow.svgElementSelector, which exist nowhere (README)
        private async void MoveElementButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender == moveElementButton)
            {
                moveElementButton.IsEnabled = false;
                this.WhiteboardState = WhiteboardState.ElementsMove;
                this.svgElementSelector.SetElementStateCommand(ElementState.Undefined.ToString());
                moveElementButton.IsEnabled = true;
            }
        }
#endif
#if OTHER_VERSION // rests on OpenFileElement, which exists nowhere (README)
        private async void OpenFileElementButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            await OpenFileElement();
        }
#endif
#if OTHER_VERSION // rests on DuplicateElement, which exists nowhere (README)
        private async void DuplicateElementButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            await DuplicateElement();
        }
#endif
#if OTHER_VERSION // rests on DuplicateImageElement, which exists nowhere (README)
        private async void DuplicateImageElementButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            await DuplicateImageElement();
        }
#endif
#if OTHER_VERSION // rests on InkPageElement.Parent, which exists nowhere (README)
        private async void SendToBackElementButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Bitmap images stay at the bottom of the panel, so "send to back" places the element
            // just above them. With two bitmap images at indexes 0 and 1 the element goes to index
            // 2.
            if (SelectedPageElement.Parent is System.Windows.Controls.Panel panel)
            {
                var n = 0;
                foreach (var c in panel.Children)
                    if (c is System.Windows.Controls.Image i && i.Source is System.Windows.Media.Imaging.BitmapSource)
                        n++;
                // The count includes the selected element itself when it is a bitmap image, while
                // Insert runs after Remove, so an image moves one slot above the remaining
                // bitmaps.
                var finalIndex = 0 + n;
                panel.Children.Remove(SelectedPageElement);
                panel.Children.Insert(finalIndex, SelectedPageElement);
            }
        }
#endif
#if OTHER_VERSION // rests on AutoRearrangeElement, which exists nowhere (README)
        private async void RearrangeElementButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            await AutoRearrangeElement();
        }
#endif
#if OTHER_VERSION // a Fullscreen whiteboard state exists nowhere (the state is FullDraw or ElementsMove); LayerWindow.ElementTools's Button_ClickFullscreen is wired (README)
        /// <summary>
        /// This only switches the whiteboard state and does not check which element is selected.
        /// </summary>
        private async void FullscreenElementButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
                this.WhiteboardState = WhiteboardState.Fullscreen;
        }
#endif
#if OTHER_VERSION // rests on EmailFileElement, FilePageElement, which exist nowhere (README)
        private async void EmailElementButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // E-mail is offered only for file elements; for any other selection the click does
            // nothing.
            if (SelectedPageElement is FilePageElement) await EmailFileElement();
        }
#endif
        private async void DeleteElementButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            await DeleteElement();
        }
        private void ListBoxItem_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            var listboxitem = DravoVo.Utils.ControlExtensions.FindRecursiveParent<System.Windows.Controls.ListBoxItem>((System.Windows.FrameworkElement)sender, null, 1000, false);
#if OTHER_VERSION // ApplyManipulationOptions and the drag option rest on helpers of another version (README)
            if (listboxitem != null)
            {
                // Zooming is allowed only while the ink element is selected, and only between
                // 150x150 and 550x550; dragging is turned off.
                var inkPageElement = (listboxitem != null ? listboxitem.DataContext : null) as InkPageElement;
                DravoVo.Utils.ManipulationOptions options = new DravoVo.Utils.ManipulationOptions();
                options.AllowDrag = false;
                options.MinZoomSize = new System.Windows.Size(150, 150);
                options.MaxZoomSize = new System.Windows.Size(550, 550);
                ApplyManipulationOptions(listboxitem, options, null, () => { return inkPageElement != null && inkPageElement.IsSelected; });
            }
#else
            // The element moves, scales and rotates by touch and mouse (ManipulationUtils); its
            // place is bound to the element's ManipulationData by the item style.
            if (listboxitem != null)
                DravoVo.Utils.ManipulationUtils.SetManipulationOptions(listboxitem, new DravoVo.Utils.ManipulationOptions { MinZoomSize = new System.Windows.Size(150, 150), MaxZoomSize = new System.Windows.Size(550, 550) });
#endif
            if (listboxitem != null) listboxitem.SizeChanged += ListBoxItem_UpdateZoomAndSize;
#if OTHER_VERSION // Element_PreviewTouchDown rests on FocusTo, which exists nowhere (README)
            if (listboxitem != null) listboxitem.PreviewTouchDown += Element_PreviewTouchDown;
            // Content is created even when no ListBoxItem parent is found, in which case a null
            // item is passed.
            CreateContentAsync(listboxitem).Forget(true);
#else
            SetListBoxItemContent(listboxitem).Forget(true);
#endif
        }
    }
}
