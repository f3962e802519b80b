/*
 * Handles three launcher buttons: voice toggle, add item and edit. Each handler blocks clicks on
 * its sender, waits half a second and stops if the window is closing, and its finally block
 * restores clicks on every path, including that early return. Adding opens an item window owned by
 * this one. When that window closes with a result, the new item goes into the first free slot from
 * the current page onward, and the view moves to that item's page.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using DravoVo.Utils;

namespace DravoVo
{
    /// <summary>
    /// Lógica de interacción para LauncherWindow.xaml
    /// </summary>
    public partial class LauncherWindow
    {
        #region OnToggleListen

        private async void OnToggleListen(object sender, RoutedEventArgs e)
        {
            var senderControl = sender as FrameworkElement;
            try
            {
                // Turning off hit testing during the delay stops repeated clicks from queuing a
                // second toggle.
                if (senderControl != null) senderControl.IsHitTestVisible = false;
                await Task.Delay(500);

                if (isClosing) return;

                VoiceManager.Default.ToggleListenCommand.Execute(null);
            }
            catch
            {
                // ignored
            }
            finally
            {
                if (senderControl != null) senderControl.IsHitTestVisible = true;
            }
        }

        #endregion

        #region OnAddItem

        private async void OnAddItem(object sender, RoutedEventArgs e)
        {
            var senderControl = sender as FrameworkElement;
            try
            {
                if (senderControl != null) senderControl.IsHitTestVisible = false;
                await Task.Delay(500);

                if (isClosing) return;

                // Tool windows are asked to close before the item window opens.
                Messenger.Default.Notify("AppCloseAllToolsWindow");

                var itemWindow = new LauncherItemWindow(null);
                itemWindow.Owner = this;
                itemWindow.DisableOwer();
                itemWindow.Show();

                itemWindow.Closed += (s, ex) =>
                {
                    // The item is added only when the window reports a result and its DataContext
                    // is a LauncherItem.
                    if (!itemWindow.Result) return;

                    // Obtengo el Item de LauncherType
                    var launchItem = itemWindow.DataContext as LauncherItem;
                    if (launchItem == null) return;

                    // Obtengo la primera posición libre 
                    var firstPage = 0;
                    // The tutorial and calendar pages come before the item pages. When the
                    // tutorial is shown, its page is also taken off the index, counted in slots.
                    var itemsInContainer = 0;
                    if (ApplicationManager.Default.ShowTutorial)
                    {
                        firstPage = 1;
                        itemsInContainer = ItemsInPage;
                    }

                    if (ApplicationManager.Default.HasCalendar) ++firstPage;

                    // Example: with tutorial and calendar shown, ItemsInPage 12 and CurrentPage 1,
                    // firstPage is 2 and pageIndex is 2*12-12 = 12.
                    var pageIndex = Math.Max(firstPage, (int)CurrentPage) * ItemsInPage - itemsInContainer;

                    launchItem.Position =
                        LauncherManager.Default.GetFirstFreePositionFromContainer(pageIndex);

                    LauncherManager.Default.Items.Add(launchItem);
                    // Continuing the example, Position 13 gives 13/12+1 = 2, so CurrentPage
                    // becomes 2.
                    CurrentPage = Math.Max(firstPage,
                        launchItem.Position / ItemsInPage +
                        (ApplicationManager.Default.ShowTutorial ? 1 : 0));
                };
            }
            catch
            {
                // ignored
            }
            finally
            {
                if (senderControl != null) senderControl.IsHitTestVisible = true;
            }
        }

        #endregion

        #region OnEditItem

        private async void OnEidtItem(object sender, RoutedEventArgs e)
        {
            var senderControl = sender as FrameworkElement;
            try
            {
                if (senderControl != null) senderControl.IsHitTestVisible = false;
                await Task.Delay(500);

                if (isClosing) return;

                // Editing only sends this message, and its listeners decide what happens.
                Messenger.Default.Notify("LauncherShowStartMenu");
            }
            catch
            {
                // ignored
            }
            finally
            {
                if (senderControl != null) senderControl.IsHitTestVisible = true;
            }
        }

        #endregion
    }
}
